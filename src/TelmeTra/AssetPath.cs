/*
 * Serializable holder for a single path string, so it can be stored as a field in serialized data.
 */
using System;

namespace TelmeTra {
	[Serializable]
	public class AssetPath {
		public string path;
	}
}
