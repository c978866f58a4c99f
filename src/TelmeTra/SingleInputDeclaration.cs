/*
 * Pairs an input map category with a name for one input.
 */
using UnityEngine;
using Rewired;

namespace TelmeTra
{
	public class SingleInputDeclaration
	{
		public EInputMapCategory mode;
		public string name;
		public SingleInputDeclaration(EInputMapCategory mode, string name)
		{
			this.mode = mode;
			this.name = name;
		}
	}
}
