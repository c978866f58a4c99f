/*
 * Counts calls to Activate and, once the count reaches the threshold, activates every target;
 * after that, calls are ignored unless doLoop is set. DoReset clears the progress, and the
 * death-teleport event calls it when doResetOnDeath is set, or in hard difficulty when
 * doResetOnDeathInHardMode is set.
 */
using UnityEngine;

public class ActivateAfterCount : AbstractActivable {

	public int count = 1;
	public bool doResetOnDeath;
	public bool doResetOnDeathInHardMode = true;
	public bool doLoop;

	public TargetData[] targets = new TargetData[0];

	[System.Serializable]
	public class TargetData {
		public AbstractActivable target;
		public bool checkToggle;
		public bool setToggleOn;
		public void Activate() {
			if (target != null) {
				if (checkToggle) {
					var toggle = target as InteractibleToggle;
					if (toggle != null) {
						// A toggle target is activated only when its isInteracting state differs
						// from setToggleOn.
						if (toggle.isInteracting != setToggleOn) {
							toggle.Activate();
						}
					}
					else {
						target.Activate();
					}
				}
				else {
					target.Activate();
				}
			}
		}
	}

	private bool isDone;
	private int current;

	private void Awake() {
		isDone = false;
		current = 0;
	}

	private void Start() {
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy() {
		if (Singletons.noxState != null) {
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	private void ResetOnDeath() {
		if (doResetOnDeath) {
			DoReset();
		}
		else if (doResetOnDeathInHardMode) {
			if (Singletons.gameMode.difficulty == EDifficulty.Hard) {
				DoReset();
			}
		}
	}
	
	public void DoReset() {
		isDone = false;
		current = 0;
	}

	public override void Activate() {
		if (isDone && !doLoop) {
			return;
		}

		// With count 3, the third call fires the targets; with doLoop, current keeps rising, so
		// every later call fires them too.
		if (++current >= count) {
			isDone = true;
			for (var i = 0; i < targets.Length; i++) {
				targets[i].Activate();
			}
		}
	}
}
