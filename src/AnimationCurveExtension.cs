/*
 * Returns a curve's length in time as its last key's time.
 */
using UnityEngine;

public static class AnimationCurveExtension
{
	public static float GetDuration(this AnimationCurve curve)
	{
		return curve.keys[curve.length - 1].time;
	}
}
