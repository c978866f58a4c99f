using System;
using TelmeTra.CharacterNavigation;
using UnityEngine;

/// <summary>
/// Pushes the player along the pad's up direction using a sequence of delayed forces.
/// </summary>
public class JumpPad : InteractibleToggle {
	[Serializable]
	public class DelayedForce {
		public float delay;                    // Delay with which the force will be applied
		public float force;                    // Force to be applied
	}

	private static readonly int ACTIVE_ANIM_PARAM = Animator.StringToHash("IsActive");
	private static readonly int COOLDOWN_ANIM_PARAM = Animator.StringToHash("IsCoolingDown");
	private static readonly int JUMP_ANIM_TRIGGER = Animator.StringToHash("Jump");

	public bool deactivateOnActivation = false;
	public CollisionProxy trigger;		// If a collision proxy is set, will call Jump when triggered.
	/// <summary>
	/// Must hold at least one entry, because Jump and the gizmo read force[0] without checking.
	/// </summary>
	public DelayedForce[] force = new DelayedForce[0];
	public CharacterNavigationController.EForceType type = CharacterNavigationController.EForceType.Movement;	// Type of force to apply
	public CameraShakeParams shake = new CameraShakeParams();
	public string navForceTag = "JumpPad";
	public bool isOffNav = true;
	public bool doOverrideForceForTag = true;
	public float cooldownTime = -1;			// Negative or zero means no cooldown.
	/// <summary>
	/// If false, a death only cancels any pending force and keeps the activation and cooldown
	/// state.
	/// </summary>
	public bool doResetOnDeath = false;	// Should the jump pad be reinitialized when Nox is respawned?

	private Animator anim;				// Animator for the plate

	private bool hasBeenActivated;
	private bool doCheckCollisions;
	private int currentIndex;
	private TimerWrapper forceDelay;
	private TimerWrapper cooldown;

	protected virtual void Awake() {
		anim = this.GetComponentInHierarchy<Animator>();
		hasBeenActivated = false;
		doCheckCollisions = false;
		forceDelay = new TimerWrapper();
		cooldown = new TimerWrapper();
	}

	protected override void Start() {
		base.Start();

		if (trigger != null) {
			doCheckCollisions = false;
			// With a proxy set, this object's own trigger is ignored and only the proxy's enter
			// event counts.
			trigger.onTriggerEnter2D += HandleTriggerEnter;

		} else {
			doCheckCollisions = true;
		}

		// Make sure to be notified if Nox dies in order to reset things if needed.
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy() {
		forceDelay.SafeCancel();
		cooldown.SafeCancel();
		shake.Stop();

		if (trigger != null) {
			trigger.onTriggerEnter2D -= HandleTriggerEnter;
		}

		if (Singletons.noxState != null) {
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	protected virtual void ResetOnDeath() {
		if (doResetOnDeath) {
			DoReset();

		} else {
			forceDelay.SafeCancel();
		}
	}

	public override void DoReset() {
		base.DoReset();
		hasBeenActivated = false;

		forceDelay.SafeCancel();
		FinishCooldown();
	}

	public override void Activate() {
		base.Activate();

		if (anim != null) {
			anim.SetBool(ACTIVE_ANIM_PARAM, isInteracting);
		}
	}

	void OnTriggerEnter2D(Collider2D col) {
		if (doCheckCollisions) {
			HandleTriggerEnter(col);
		}
	}

	void HandleTriggerEnter(Collider2D col) {
		if (col.CompareTag("Player")) {
			// player went over plate. Setup parameters relative to size of charge needed.
			Jump();
		}
	}

	/** Apply some impulses to the player */
	public void Jump() {
		// Deactivate if we've been activated before and only want to handle one activation.
		if (hasBeenActivated && deactivateOnActivation) {
			return;
		}

		// Jump is ignored unless the toggle is interacting and no cooldown is running.
		if (!isInteracting || cooldown.IsRunningSafe()) {
			return;
		}

		hasBeenActivated = true;

		// play animation before actually jumping the player
		if (anim != null) {
			anim.SetTrigger(JUMP_ANIM_TRIGGER);
		}

		// play sound
		Singletons.audio.PlaySound("LevelPortal_Trigger");

		// Do camera shake
		shake.Start();

		// The cooldown starts at the jump, so it overlaps with the force sequence.
		StartCooldown();

		// force element starts at index 0
		currentIndex = 0;

		// Start force timer
		forceDelay.StartAutoTimer(force[currentIndex].delay, ApplyCurrentForce, true, GameUpdate.ETimerType.FixedTime);
	}

	private void ApplyCurrentForce() {
		// Guards against a timer firing after the sequence has ended or has been reset.
		if (currentIndex < 0 || currentIndex >= force.Length) {
			return;
		}

		// Velocities are cleared before every step, so each force replaces the motion instead of
		// adding to it.
		Singletons.noxController.ResetAllVelocities();

		Vector2 forceVector = transform.up * force[currentIndex].force;

		// We want to isolate the gravity related part of the force to apply to it's proper place.
		// GetNavigatorconfig().up and forceVector are in the same space, since both are direction vectors. ("Up" is otherwise relative to Level space)
		float gravityMultiplier = Vector2.Dot(Singletons.noxController.GetNavigatorConfig().up, forceVector);
		Vector2 gravityForce = Singletons.noxController.GetNavigatorConfig().up * gravityMultiplier;

		Vector2 nonGravityForce = forceVector - gravityForce;

		Singletons.noxController.AddTaggedForce(nonGravityForce, type, navForceTag, isOffNav, doOverrideForceForTag);
		Singletons.noxController.AddTaggedForce(
			gravityForce, CharacterNavigationController.EForceType.GravityRelated, navForceTag,
			isOffNav, doOverrideForceForTag);

		// Each step arms the timer for the next one, so delays run one after another, not from the
		// jump.
		if (++currentIndex < force.Length) {
			forceDelay.StartAutoTimer(force[currentIndex].delay, ApplyCurrentForce, true, GameUpdate.ETimerType.FixedTime);
		}
	}

	private void StartCooldown() {
		// A cooldown of about zero or less finishes at once, which also clears the animator flag.
		if (LightfallUtilities.IsApproxOrLess(cooldownTime, 0, 0.001f)) {
			FinishCooldown();
			return;
		}

		cooldown.StartAutoTimer(cooldownTime, FinishCooldown, true, GameUpdate.ETimerType.Time);

		if (anim != null) {
			anim.SetBool(COOLDOWN_ANIM_PARAM, true);
		}
	}

	private void FinishCooldown() {
		cooldown.SafeCancel();

		if (anim != null) {
			anim.SetBool(COOLDOWN_ANIM_PARAM, false);
		}
	}

	void OnDrawGizmosSelected() {
		Gizmos.color = Color.cyan;
		Vector3 pos = Vector3.right;
		Gizmos.DrawLine(
			transform.position + pos, transform.position + transform.up * force[0].force * .15f + pos);
	}
}
