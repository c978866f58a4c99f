/*
 * Input trigger that lets the player reopen the lore popup for the most recently unlocked
 * collectible. It listens to collectible and blox unlock events and records the id of the last
 * unlocked collectible. It switches itself on when the game is not a speed run and at least one
 * collectible has been unlocked. Pressing the input shows that collectible's popup, clears the id
 * and switches the trigger off until the next unlock.
 */
using UnityEngine;

public class CheckpointTeleporter : InputTrigger {
	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	int lastCollectibleId = 0;
	bool wasHoldingInputThisFrame = false;

	//------------------------------------------------------------------//
	// GENERIC MEMBERS													//
	//------------------------------------------------------------------//
	protected override void Awake() {
		base.Awake();
		// -1 means no collectible is pending; trigger enter and the input handler both refuse to
		// act while it is negative.
		lastCollectibleId = -1;
	}

	protected override void Start() {
		base.Start();

		if (!CanActivate()) {
			// Starts off in speed runs or when nothing is unlocked; the switch-off is deferred to
			// the end of the frame.
			Singletons.gameUpdate.DoAtEndOfFrame(Deactivate);
		}

		Collectible.onUnlocked += OnCollectibleUnlocked;
		NoxBlox.onSomethingUnlocked += OnBloxUnlock;
	}

	protected override void OnDestroy() {
		Collectible.onUnlocked -= OnCollectibleUnlocked;
		NoxBlox.onSomethingUnlocked -= OnBloxUnlock;
		base.OnDestroy();
	}

	void ActivateIfAppropriate() {
		// Only activates a trigger that is currently off, so repeated unlocks don't re-run
		// Activate.
		if (!canTrigger && CanActivate()) {
			Activate();
		}
	}

	bool CanActivate() {
		return !Singletons.gameMode.isSpeedRun && Singletons.saveGame.currentProgressionSlot.HasUnlockedAnyCollectible();
	}

	protected override bool CanProcessTriggerEnter(Collider2D col) {
		// A player entering is ignored until a collectible id has been recorded.
		return col.CompareTag("Player") && lastCollectibleId >= 0;
	}

	protected override bool CanProcessTriggerExit(Collider2D col) {
		return col.CompareTag("Player");
	}

	protected override void OnInputTrigger() {
		if (lastCollectibleId < 0)
			return;

		LoreCollectiblePopup.Info info = new LoreCollectiblePopup.Info() {
			localPlayerId = 0,
			id = (GlobalCollectibleId)lastCollectibleId,
			onClosed = null,
		};

		Singletons.menu.ShowMenu(EMenu.LoreCollectiblePopup, info);
		// Clearing the id and deactivating means each unlock is shown once through this trigger.
		lastCollectibleId = -1;

		Deactivate();
	}

	void OnCollectibleUnlocked(Collectible collectible) {
		ActivateIfAppropriate();
		// The id is stored after the activation check and is overwritten by each newer unlock.
		lastCollectibleId = (int)collectible.id;
	}

	void OnBloxUnlock() {
		// Blox unlocks can switch the trigger on but leave lastCollectibleId unchanged.
		ActivateIfAppropriate();
	}

	//------------------------------------------------------------------//
	// CONTROLLED METHODS												//
	//------------------------------------------------------------------//
	class BlockerAndState {
		public Camera2D.SimpleCameraBlocker blocker;
		public bool wasActive = false;

		public BlockerAndState(Camera2D.SimpleCameraBlocker blocker) {
			this.blocker = blocker;
			this.wasActive = blocker.isInteracting;
		}

		public void Disable() {
			blocker.DisableBlocker();
		}

		public void Restore() {
			if (wasActive) {
				blocker.EnableBlocker();
			}
		}
	}
}
