/*
 * Takes player control away when the player enters one trigger and gives it back at a second one.
 * While control is taken, the player is moved toward the first trigger's horizontal centre.
 * isPreventingControl makes each step happen only once, and a player death restores control so it
 * is not left locked.
 */
using UnityEngine;

public class AnimusElevator : MonoBehaviour
{
	public bool isPreventingControl { get; private set; }

	public CollisionProxy loseControl;
	public CollisionProxy restoreControl;

	private void Start()
	{
		// Both proxies are needed; if either is missing, neither trigger is hooked, but the death
		// handler still is.
		if (loseControl != null && restoreControl != null)
		{
			loseControl.onTriggerEnter2D += OnLoseControl;
			restoreControl.onTriggerEnter2D += OnReactivateControl;
		}
		Singletons.noxState.onDeath += OnDeath;
	}

	private void OnDestroy()
	{
		if (loseControl != null) loseControl.onTriggerEnter2D -= OnLoseControl;
		if (restoreControl != null) restoreControl.onTriggerEnter2D -= OnReactivateControl;
		if (Singletons.noxState != null) Singletons.noxState.onDeath -= OnDeath;
	}

	private void OnDeath()
	{
		if (isPreventingControl)
		{
			isPreventingControl = false;
			Singletons.noxController.RestoreControl(PreventNoxControlSource.Elevator);
		}
	}

	private void OnLoseControl(Collider2D col)
	{
		if (isPreventingControl) return;
		if (!col.CompareTag("Player")) return;

		isPreventingControl = true;

		Singletons.noxController.PreventControl(PreventNoxControlSource.Elevator);
		// Falls back to this object's x when loseControl is gone.
		Singletons.noxController.ReachX(loseControl != null ? loseControl.col.bounds.center.x : transform.position.x);
	}

	private void OnReactivateControl(Collider2D col)
	{
		if (!isPreventingControl) return;
		if (!col.CompareTag("Player")) return;

		isPreventingControl = false;
		Singletons.noxController.RestoreControl(PreventNoxControlSource.Elevator);
	}
}
