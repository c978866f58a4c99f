/*
 * Flips the player's movement inversion every controlsSwitchTime seconds while the player stays in
 * the zone. Each flip is mirrored to an animator bool and raised through the static
 * onControlsSwitch event. Contacts come from the assigned CollisionProxy if there is one,
 * otherwise from this object's own physics callbacks. Leaving the zone or a death teleport cancels
 * the timer and, if controls are inverted, flips them back once without arming a new timer.
 */
using System;
using UnityEngine;

public class OrloggPuzzle : MonoBehaviour
{
	private bool areControlsInverted;

	public float controlsSwitchTime = 8f;

	[SerializeField]
	private Animator anim;

	[SerializeField]
	private CollisionProxy trigger;

	[SerializeField]
	private string invertedAnimParam = "IsInverted";

	private bool wasInZoneThisFrame;

	private TimerWrapper invertControlsTimer;

	public bool isActive
	{
		get;
		private set;
	}

	public static event Action<bool> onControlsSwitch;

	private void Awake()
	{
		invertControlsTimer = new TimerWrapper();
	}

	private void Start()
	{
		if (this.anim == null)
		{
			// With no animator assigned, one is searched for in the hierarchy; a null result just
			// skips the animator updates.
			anim = LightfallExtensions.GetComponentInHierarchy<Animator>(this);
		}
		if (trigger != null)
		{
			trigger.onTriggerEnter2D += HandleCollisionEnter;
			trigger.onTriggerExit2D += HandleCollisionExit;
		}
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		invertControlsTimer.SafeCancel();
		if (trigger != null)
		{
			trigger.onTriggerEnter2D -= HandleCollisionEnter;
			trigger.onTriggerExit2D -= HandleCollisionExit;
		}
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		Deactivate();
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		if (this.trigger == null)
		{
			HandleCollisionEnter(col);
		}
	}

	private void OnCollisionEnter2D(Collision2D col)
	{
		if (this.trigger == null)
		{
			HandleCollisionEnter(col.collider);
		}
	}

	private void HandleCollisionEnter(Collider2D col)
	{
		// The isActive guard keeps repeated enters from restarting the timer.
		if (!isActive && col.CompareTag("Player"))
		{
			isActive = true;
			// The first flip comes controlsSwitchTime after entry, 8 seconds by default, and each
			// flip then schedules the next.
			invertControlsTimer.StartAutoTimer(controlsSwitchTime, SwitchControls, true, GameUpdate.ETimerType.Time);
		}
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		if (this.trigger == null)
		{
			HandleCollisionExit(col);
		}
	}

	private void OnCollisionExit2D(Collision2D col)
	{
		if (this.trigger == null)
		{
			HandleCollisionExit(col.collider);
		}
	}

	private void HandleCollisionExit(Collider2D col)
	{
		if (isActive && col.CompareTag("Player"))
		{
			Deactivate();
		}
	}

	private void SwitchControls()
	{
		SwitchControls(true);
	}

	/// <summary>
	/// Deactivate passes false so that restoring normal controls does not arm another flip.
	/// </summary>
	private void SwitchControls(bool startNewTimer)
	{
		areControlsInverted = !areControlsInverted;
		Singletons.noxController.isMovementInverted = areControlsInverted;
		if (anim != null)
		{
			anim.SetBool(invertedAnimParam, areControlsInverted);
		}
		// The event is static, so its subscribers hear the flips of every instance.
		LightfallExtensions.SafeInvoke(OrloggPuzzle.onControlsSwitch, areControlsInverted);
		if (startNewTimer)
		{
			invertControlsTimer.StartAutoTimer(controlsSwitchTime, SwitchControls, true, GameUpdate.ETimerType.Time);
		}
	}

	private void Deactivate()
	{
		invertControlsTimer.SafeCancel();
		isActive = false;
		// Controls are flipped only when inverted, which leaves normal controls as they are.
		if (areControlsInverted)
		{
			SwitchControls(false);
		}
	}
}
