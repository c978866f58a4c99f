/*
 * An input trigger that reacts only to colliders tagged Player and does nothing extra when the
 * input fires.
 */
using UnityEngine;

public class ShieldTutorial : InputTrigger
{
	protected override bool CanProcessTriggerEnter(Collider2D col)
	{
		return col.CompareTag("Player");
	}

	protected override bool CanProcessTriggerExit(Collider2D col)
	{
		return col.CompareTag("Player");
	}

	protected override void OnInputTrigger()
	{

	}
}
