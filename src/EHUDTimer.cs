using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class EHUDTimer
{
	#region [Constants]

	/// <summary>
	/// The default.
	/// </summary>
	public const string DEFAULT = "DEFAULT";

	#endregion
}
