/*
 * Each time the player enters the trigger, it either spawns the drone at the spawn point, moving
 * along droneDirection and unable to be pushed off, or orders the drone to retreat, alternating
 * between the two. When a CollisionProxy is assigned, the proxy's trigger events are used and this
 * object's own trigger is ignored.
 */
using UnityEngine;

public class LargeDroneTrigger : MonoBehaviour {

	[SerializeField] private LargeDrone drone;
	[SerializeField] private Transform droneSpawnPoint;
	public Vector2 droneDirection;

	[SerializeField] private CollisionProxy proxy;

	private bool isDroneActive;

	private void Start() {
		if (proxy != null) {
			proxy.onTriggerEnter2D += HandleTriggerEnter;
		}
	}

	private void OnDestroy() {
		if (proxy != null) {
			proxy.onTriggerEnter2D -= HandleTriggerEnter;
		}
	}

	private void OnTriggerEnter2D(Collider2D col) {
		if (proxy == null) {
			HandleTriggerEnter(col);
		}
	}

	private void HandleTriggerEnter(Collider2D col) {
		if (!col.CompareTag("Player")) {
			return;
		}

		if (isDroneActive) {
			RetreatDrone();
		}
		else {
			SpawnDrone();
		}
	}

	private void SpawnDrone() {
		drone.SpawnAt(droneSpawnPoint.position, droneDirection, false);
		isDroneActive = true;
	}

	private void RetreatDrone() {
		drone.Retreat();
		isDroneActive = false;
	}
}
