/*
 * Converts bounds to a 2D rect, dropping the z axis.
 */
using UnityEngine;

public static class BoundsExtension
{
	public static Rect ToRect(this Bounds bounds)
	{
		return new Rect(new Vector2(bounds.min.x, bounds.min.y), bounds.size);
	}
}
