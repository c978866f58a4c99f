/*
 * Turns an InteractibleToggle on while an object tagged "Player" is inside a trigger zone and off
 * when it leaves. Zone events come from an assigned CollisionProxy or, when none is set, from this
 * object's own trigger callbacks. Those own callbacks are ignored until Start has chosen the
 * source. When noxState raises its death-teleport event and doResetOnDeath is set, the target goes
 * back to isActiveByDefault; Start can also apply that state up front.
 */
using UnityEngine;

public class ActivateWhileInZone : MonoBehaviour
{
	#region Public Variables
	public InteractibleToggle target;
	public CollisionProxy trigger;
	public bool doResetOnDeath;
	public bool setStateOnStart;
	public bool isActiveByDefault;

	/// <summary>
	/// True only when no proxy is assigned, so the proxy and this object's own callbacks never both
	/// drive the target.
	/// </summary>
	private bool doCheckCollisions;
	#endregion

	#region MonoBehaviour

	private void Awake()
	{
		this.doCheckCollisions = false;
	}

	private void Start()
	{
		if(this.setStateOnStart && (this.target != null))
		{
			this.target.SetActiveState(this.isActiveByDefault);
		}

		Singletons.noxState.onDeathTeleport += ResetOnDeath;

		if(this.trigger == null)
		{
			this.doCheckCollisions = true;
		}
		else
		{
			this.doCheckCollisions = false;
			this.trigger.onTriggerEnter2D += HandleTriggerEnter;
			this.trigger.onTriggerExit2D += HandleTriggerExit;
		}
	}

	private void OnDestroy()
	{
		if(Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}

		if(this.trigger != null)
		{
			this.trigger.onTriggerEnter2D -= HandleTriggerEnter;
			this.trigger.onTriggerExit2D -= HandleTriggerExit;
		}
	}

	#endregion

	#region Private
	private void ResetOnDeath()
	{
		if(this.doResetOnDeath)
		{
			this.DoReset();
		}
	}
	#endregion

	#region Public
	public void DoReset()
	{
		if(this.target != null)
		{
			this.target.SetActiveState(this.isActiveByDefault);
		}
	}

	public bool IsActive()
	{
		// Reports the target's isInteracting flag and is false when no target is set, not the last
		// state this component requested.
		return (this.target != null) ? this.target.isInteracting : false;
	}

	void OnTriggerEnter2D(Collider2D col)
	{
		if(this.doCheckCollisions)
		{
			HandleTriggerEnter(col);
		}
	}

	void OnTriggerExit2D(Collider2D col)
	{
		if(this.doCheckCollisions)
		{
			HandleTriggerExit(col);
		}
	}

	void HandleTriggerEnter(Collider2D col)
	{
		if(col.CompareTag("Player") && (this.target != null))
		{
			target.SetActiveState(true);
		}
	}

	void HandleTriggerExit(Collider2D col)
	{
		if(col.CompareTag("Player") && (this.target != null))
		{
			target.SetActiveState(false);
		}
	}
	#endregion
}
