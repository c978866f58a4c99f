/*
 * Moves child platforms on demand. Start gathers the MoveInDirection components of direct children
 * named platformsName and disables them, so Activate and Deactivate work only after Start has run.
 * Those two methods toggle all the platforms together.
 */
using UnityEngine;
using System.Collections.Generic;

public class Elevator : AbstractActivable {
	public string platformsName = "Platform";
	List<MoveInDirection> movers;
	public bool autoActivate = false;

	void Start () {
		movers = new List<MoveInDirection> ();
		foreach (Transform child in this.transform) {
			if (child.name == platformsName) {
				MoveInDirection mover = child.GetComponent<MoveInDirection> ();
				if (mover != null) {
					mover.enabled = false;
					movers.Add (mover);
				}
			}
		}
		if (autoActivate) {
			Activate ();
		}
	}

	public override void Activate() {
		foreach (MoveInDirection mover in movers) {
			mover.enabled = true;
		}
	}

	public void Deactivate() {
		foreach (MoveInDirection mover in movers) {
			mover.enabled = false;
		}
	}
}
