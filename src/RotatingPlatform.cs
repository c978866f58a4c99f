/*
 * Repeatedly turns the object around z by degrees. A countdown runs each physics step, then the
 * curve, read at the elapsed time and scaled by degrees, is applied on top of the starting
 * rotation.
 */
using UnityEngine;

public class RotatingPlatform : MonoBehaviour
{
	public float delay = 2.0f;
	public float degrees = 90.0f;
	public AnimationCurve rotation;

	private float timeUntilRotation;
	private bool isRotating;
	private float currentRotationTime;
	private Quaternion startingRot;

	void Start()
	{
		timeUntilRotation = delay;
	}

	void FixedUpdate()
	{
		// The countdown keeps running during a turn but is reset when the turn ends, so delay is
		// counted from the end of each turn.
		timeUntilRotation -= Time.fixedDeltaTime;
		if(timeUntilRotation < 0 && isRotating == false)
		{
			isRotating = true;
			startingRot = transform.rotation;
			currentRotationTime = 0.0f;
		}

		if (isRotating)
		{
			currentRotationTime += Time.fixedDeltaTime;

			// The turn lasts until the time of the curve's last key.
			if(currentRotationTime > (rotation.length > 0 ? rotation[rotation.length - 1].time : 0.0f))
			{
				isRotating = false;
				timeUntilRotation = delay;
				transform.rotation = startingRot * Quaternion.AngleAxis(degrees, Vector3.forward);
			}
			else
			{
				// A curve value of 0.5 with degrees 90 gives 45 degrees past the start; the final
				// snap always lands on the full turn.
				float amount = rotation.Evaluate(currentRotationTime) * degrees;
				transform.rotation = startingRot * Quaternion.AngleAxis(amount, Vector3.forward);
			}
		}
	}
}
