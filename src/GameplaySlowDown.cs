/*
 * Slows the player down in a section of gameplay. On activation it caps the player's max speed,
 * blocks sprint, jump and the other ability buttons, unspawns the blox and can zoom the camera;
 * deactivation undoes all of this and restores the saved zoom. Activation comes from this object's
 * own trigger collider, or, when any animation hook or external zone is assigned, from those
 * sources' events instead. It ends on leaving the zone, when an animation finishes, or after
 * deactivationDelay when deactivateAfterDelay is set, and a player death cancels it without
 * unzooming.
 */
using System;
using UnityEngine;

public class GameplaySlowDown : MonoBehaviour {
	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	[Header("General")]
	public float maxMoveSpeed = 5f;
	public float deactivationDelay = 5f;
	public CameraZoomParams zoom = new CameraZoomParams();
	/// <summary>
	/// When true, only the delay timer ends the effect; zone exits and finished animations are
	/// ignored.
	/// </summary>
	public bool deactivateAfterDelay = false;
    /// <summary>
    /// Makes the effect one-shot: once wasActivated is set, later activations are refused until a
    /// death clears it (only when resetOnDeath is set).
    /// </summary>
    public bool disableOnActivation = true;
	public bool resetOnDeath = true;

    [Header("Zone")]
    public bool deactivateOnExitZone = true;
    public string[] collisionTags = new string[] { "Player" };

	[Header("Animation")]
	public AnimateOnContact animOnContact = null;
	public AnimateOnActivation animOnActivation = null;
	public AnimateOnRespawn animOnRespawn = null;

	public CollisionProxy zone = null;

	/// <summary>
	/// Started on every activation, but its callback deactivates only when deactivateAfterDelay is
	/// set.
	/// </summary>
	TimerWrapper deactivationTimer = null;
	bool checkCollisions = false;
	/// <summary>
	/// pixelsPerMeter captured at activation and restored by Deactivate.
	/// </summary>
	float zoomAtStart = 0f;

	//------------------------------------------------------------------//
	// PROPERTIES														//
	//------------------------------------------------------------------//
	public bool isActive { get; private set; }
	public bool wasActivated { get; private set; }

	//------------------------------------------------------------------//
	// GENERIC METHODS													//
	//------------------------------------------------------------------//
	void Awake() {
		// This object's own trigger callbacks are used only when no animation hook and no zone is
		// assigned; otherwise those sources alone drive activation, so the two inputs never both
		// fire.
		checkCollisions = animOnContact == null && animOnActivation == null && animOnRespawn == null && zone == null;
		deactivationTimer = new TimerWrapper();
	}

	void Start() {
		if (animOnContact != null) {
			animOnContact.onAnimate += OnAnimate;
			animOnContact.onAnimationDone += OnAnimationDone;
		}

		if(animOnActivation != null) {
			animOnActivation.onAnimate += OnAnimate;
			animOnActivation.onAnimationDone += OnAnimationDone;
		}

		if(animOnRespawn != null) {
			animOnRespawn.onAnimate += OnAnimate;
			animOnRespawn.onAnimationDone += OnAnimationDone;
		}

		if(zone != null) {
			zone.onTriggerEnter2D += HandleTriggerEnter;
			zone.onTriggerExit2D += HandleTriggerExit;
		}

		Singletons.noxState.onDeathTeleport += ResetOnPlayerDeath;
	}

	void OnDestroy() {
        deactivationTimer.SafeCancel();

		// Restores input, speed and zoom if the object is destroyed while the effect is still
		// active.
		Deactivate();

		if (animOnContact != null) {
			animOnContact.onAnimate -= OnAnimate;
			animOnContact.onAnimationDone -= OnAnimationDone;
		}

		if (animOnActivation != null) {
			animOnActivation.onAnimate -= OnAnimate;
			animOnActivation.onAnimationDone -= OnAnimationDone;
		}

		if (animOnRespawn != null) {
			animOnRespawn.onAnimate -= OnAnimate;
			animOnRespawn.onAnimationDone -= OnAnimationDone;
		}

		if (zone != null) {
			zone.onTriggerEnter2D -= HandleTriggerEnter;
			zone.onTriggerExit2D -= HandleTriggerExit;
		}

		Singletons.noxState.onDeathTeleport -= ResetOnPlayerDeath;
	}

	void ResetOnPlayerDeath() {
		deactivationTimer.SafeCancel();
		// Passes false so the zoom isn't tweened back on the death teleport; speed and buttons are
		// still restored.
		Deactivate(false);
		if (resetOnDeath) {
			wasActivated = false;
		}
	}

	void OnTriggerEnter2D(Collider2D col) {
		if (!checkCollisions)
			return;

		HandleTriggerEnter(col);
	}

	void OnTriggerExit2D(Collider2D col) {
		if (!checkCollisions)
			return;

		HandleTriggerExit(col);
	}

	void HandleTriggerEnter(Collider2D col) {
		if (IsValidCollider(col)) {
			Activate();
		}
	}

	void HandleTriggerExit(Collider2D col) {
		if (deactivateAfterDelay)
			return;

		if (!deactivateOnExitZone)
			return;

		if (IsValidCollider(col)) {
			Deactivate();
		}
	}

	bool IsValidCollider(Collider2D col) {
		// With no tags set, every collider passes, null included; with tags, a collider passes if
		// it matches any one of them.
		if (collisionTags != null && collisionTags.Length > 0) {
			if (col == null)
				return false;

			for (int i = 0; i < collisionTags.Length; ++i) {
				if (col.CompareTag(collisionTags[i]))
					return true;
			}
			return false;
		}
		return true;
	}

	void OnAnimate() {
		Activate();
	}

	void OnAnimationDone() {
		if (deactivateAfterDelay)
			return;

		Deactivate();
	}

	//------------------------------------------------------------------//
	// CONTROLLED METHODS												//
	//------------------------------------------------------------------//
	void Activate() {
		if (Singletons.gameMode.isSpeedRun)
			return;

		if (isActive)
			return;

		// Example: with disableOnActivation true, the first entry activates and sets wasActivated;
		// later entries return here until ResetOnPlayerDeath clears it.
		if (disableOnActivation && wasActivated)
			return;

		isActive = true;
		wasActivated = true;

		// Runs even when deactivateAfterDelay is false, in which case OnDeactivationTimer does
		// nothing.
		deactivationTimer.StartAutoTimer(deactivationDelay, OnDeactivationTimer, true, GameUpdate.ETimerType.Time);

		if (zoom.doZoom) {
			zoomAtStart = Singletons.camera2d.pixelsPerMeter;
			Singletons.camera2d.ZoomTo(zoom.targetZoom, zoom.time, zoom.tween);
		}

		// Applies to local player 0 only.
		EnableAllInputExceptMovement(false, 0);
	}

	void Deactivate(bool unzoom = true) {
		if (!isActive)
			return;

		isActive = false;

		if (unzoom && zoom.doZoom) {
			Singletons.camera2d.ZoomTo(zoomAtStart, zoom.time, zoom.tween);
		}

		EnableAllInputExceptMovement(true, 0);
	}

	void OnDeactivationTimer() {
		if (deactivateAfterDelay)
			Deactivate();
	}

	void EnableAllInputExceptMovement(bool enable, int localPlayerId = 0) {
		// Picks BlockButton or UnblockButton once, then applies it to each button name below.
		var action = enable ? new Action<string>(Singletons.inputController.GetRawInput(localPlayerId).UnblockButton) : new Action<string>(Singletons.inputController.GetRawInput(localPlayerId).BlockButton);

		action("Sprint");
		if (enable) {
			Singletons.noxController.ResetMaxSpeed();
		}
		else {
			Singletons.noxController.OverrideMaxSpeed(maxMoveSpeed);
		}
		action("Jump");

        // The blox is unspawned only when blocking; unblocking does not respawn it.
        if (!enable) {
            Singletons.noxBlox.blox.UnSpawn(false);
        }

		action("FreeControl");
		action("RotoBlox");
		action("Shield");
		action("SpawnBlox");
		action("TeleportLeft");
		action("TeleportRight");
	}
}
