/*
 * On activation, sends the controller toward toReach's x and listens for death teleports to stop
 * that reach. The listener is removed on destroy.
 */
using UnityEngine;

public class NoxReachX : AbstractActivable
{
	public Transform toReach;

	private void OnDestroy ()
	{
		Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
	}

	private void OnPlayerDeath ()
	{
		Singletons.noxController.StopReaching ();
	}

	public override void Activate ()
	{
		if (Singletons.noxController != null && toReach != null) {
			Singletons.noxState.onDeathTeleport += OnPlayerDeath;
			Singletons.noxController.ReachX (toReach.position.x);
		}
	}
}
