/*
 * Moves this object with a quadratic ease-in from where it was when Throw was called toward a
 * point 1.5 units above a target, then calls the completion callback once the duration has passed.
 */
using UnityEngine;

public class A1L01_ThrowRock : MonoBehaviour
{
	private System.Action onComplete;

	private static EasingDelegate tl = TweenFunctions.QuadEaseIn;


	private Transform target;
	private Vector3 throwFrom;
	private float throwStartTime;

	private bool isThrowing = false;
	private float throwDuration;


	public void Throw(Transform toHit, float duration, System.Action complete)
	{
		this.target = toHit;
		this.isThrowing = true;
		this.throwDuration = duration;

		// Set throw info
		this.throwFrom = transform.position;
		this.throwStartTime = Time.time;
		this.onComplete = complete;
	}
		
	void FixedUpdate()
	{
		if(!this.isThrowing)
			return;

		// The end point is read on every step, so the rock follows a target that moves.
		Vector3 to = target.position + Vector3.up * 1.5f;
		transform.position = TweenUtil.Ease(tl, this.throwFrom, to, Time.time - this.throwStartTime, this.throwDuration);

		if((Time.time - this.throwStartTime) > this.throwDuration)
		{
			isThrowing = false;

			if(onComplete != null)
				onComplete();
		}
	}
}
