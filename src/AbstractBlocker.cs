using UnityEngine;

using Camera2D;

/// <summary>
/// Base for objects that can hold the 2D camera away from an area.
/// </summary>
public abstract class AbstractBlocker : MonoBehaviour
{
	/// <summary>
	/// Use this method to check if blocked
	/// </summary>
	/// <returns>An object containing informations to position the blocked camera.</returns>
    public abstract BlockedInfo IsBlocked (AbstractCameraTarget target);
}
