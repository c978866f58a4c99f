using BishopAssetUtils;
using UnityEngine;

/// <summary>
/// Abstraction of a BloxInteractible which allows the player to alter the specified
/// variable by snapping and updating the variable in the specified update.
///
/// The variable to alter can be any variable which is dependent on time.
/// This includes: clock hands rotation, slider positions, etc. ...
///</summary>
public abstract class SnapAndSpin : BloxSnappable
{	
	#region HELPER CLASSES
	
	/// <summary>
	/// Whether the player is currently in an "interaction state" or not.
	/// You can interact with it only when you're in an "interaction state".
	/// </summary>
	public bool isInteracting { get; private set; }

	/// <summary>
	/// Whether the user has already reached the max number of steps or not.
	/// </summary>
	public bool hasInteracted { get { return currentInteractionStep >= interactionSteps; } }

	/// <summary>
	/// From 0 to interactionSteps, represents the number of times the Blox
	/// has started spinning without being idle for more than the time buffer.
	/// From 0 to interactionSteps
	/// </summary>
	public int currentInteractionStep { get; private set; }

	/// <summary>
	/// Whether to reset the object on player death or not.
	/// </summary>
	public bool doResetOnDeath { get; set; }

	#endregion
	
	#region ATTRIBUTES AND PROPERTIES
	
	/// <summary>
	/// If true, the Blox is unsnapped once the spin that completed the last
	/// interaction step finishes.
	/// </summary>
	protected abstract bool releaseControlOnInteraction { get; }

	/// <summary>
	/// Number of interactions required to complete the action.
	/// </summary>
	[RangeAttribute(1, 50)]
	[Tooltip("Number of interaction steps (each step is a tap), the last step being the actual interaction.")]
	[Header("Spinning")]
	[SerializeField] private int numInteractionSteps = 3;

	/// <summary>
	/// How long after a Spin ends we are leave the "interacting" state.
	/// This allows player a little time between spins while still
	/// counting as being in the "interacting" state.
	/// </summary>
	[RangeAttribute(0.0f, 1.0f)]
	[Tooltip("Buffer of time after a spin ends to trigger another spin without leaving the \"interacting\" state.")]
	[SerializeField] private float interactionTimeBuffer = 0.1f;

	/// <summary>
	/// Whether a specific Spin direction is required for interaction or not.
	/// </summary>
	[Tooltip("Whether to require a spinning direction for interaction or not.")]
	[SerializeField] private bool requireSpinDirection = true;

	/// <summary>
	/// If requiring a specific spin direction for interaction, whether the required
	/// spin direction is Clockwise or Counter-Clockwise.
	/// </summary>
	[Tooltip("If requiring a direction for spinning, whether the required direction is clockwise or counter-clockwise.")]
	[SerializeField] private bool requireClockwiseSpin = true;

	/// <summary>
	/// Whether to remove Blox or not when unsnapping.
	/// By default, we remove Blox.
	/// </summary>
	[Tooltip("Whether to remove Blox or not when unsnapping.")]
	[SerializeField] private bool removeBloxOnUnsnap = true;

	private TimerWrapper interactionBufferTimer;
	#endregion
	
	#region Unity Callbacks

	protected virtual void Awake()
	{
		interactionBufferTimer = new TimerWrapper();
	}

	protected override void Start()
	{
		base.Start();
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy()
	{
		interactionBufferTimer.SafeCancel();
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;
		Blox.onSpinAnimFinished -= UnsnapOnSpinFinished;
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;
		// Ends a live interaction so subclasses get OnStopInteraction even when destroyed
		// mid-spin.
		if (isInteracting)
		{
			isInteracting = false;
			OnStopInteraction();
		}
	}
   
	#endregion
	
	#region Interaction Methods
	
	protected virtual void ResetOnDeath() 
	{
		if (doResetOnDeath)
		{
			interactionBufferTimer.SafeCancel();
			Blox.onSpinAnimStarted -= OnStartSpinning;
			Blox.onSpinAnimFinished -= OnFinishSpinning;
			Blox.onSpinAnimFinished -= UnsnapOnSpinFinished;
			Singletons.gameUpdate.onUpdate -= InteractionUpdate;
			if (isInteracting)
			{
				isInteracting = false;
				OnStopInteraction();
			}

			currentInteractionStep = 0;
		}
	}
	
	/// <summary>
	/// Artifical delegate to simply forward call to set the "interactionSteps" variable of interact.
	/// This is required by Rotary Clocks as they need to change the "interactionSteps" variable whenever they change.
	/// </summary>
	public int interactionSteps
	{
		get { return numInteractionSteps; }
		// Clamped to the same 1 to 50 range as the inspector, so hasInteracted can never be true
		// at zero steps.
		set { numInteractionSteps = Mathf.Clamp(value, 1, 50); }
	}

	public override void SnapStarted()
	{
		base.SnapStarted();
		isInteracting = false;
		// Each new snap starts counting steps from zero, so partial progress from an earlier snap
		// is lost.
		currentInteractionStep = 0;
		Singletons.camera2d.AddActor(Singletons.noxBlox.blox.actor, 1.0f);
	}

	/// <summary>
	/// Whenever the Blox gets snapped into the Cog.
	/// </summary>
	public override void Snapped()
	{
		base.Snapped();
		Singletons.noxBlox.bloxAsset.canTilt = false;
		Singletons.noxBlox.blox.controlMode = BloxControlMode.StaticSpin;
		// These handlers are removed again in UnSnap, FinishSpinningInteraction, ResetOnDeath and
		// OnDestroy; any new exit path must remove them too.
		Blox.onSpinAnimStarted += OnStartSpinning;
		Blox.onSpinAnimFinished += OnFinishSpinning;
	}

	/// <summary>
	/// Whenever the Blox gets unsnapped from the cog.
	/// </summary>
	protected override void UnSnap() 
	{
		// The flag is cleared before detaching so code run from base.UnSnap sees the unsnapped
		// state.
		isSnapped = false;
		Singletons.noxBlox.blox.transform.parent = null;
		Singletons.noxBlox.bloxAsset.transform.parent = null;
		Singletons.camera2d.RemoveActor(Singletons.noxBlox.blox.actor);
		Singletons.noxBlox.bloxAsset.canTilt = true;
		if (removeBloxOnUnsnap) {
			// UnSpawn removes the Blox entirely; otherwise it stays out as a static block.
			Singletons.noxBlox.blox.UnSpawn();
		}
		else {
			Singletons.noxBlox.blox.controlMode = BloxControlMode.StaticBlock;
		}
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;
		Blox.onSpinAnimFinished -= UnsnapOnSpinFinished;
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;

		base.UnSnap();
	}

	private void OnStartSpinning(bool isClockwise)
	{
		// We're currently spinning.
		// If there are no required spin directions, or if the required spin direction
		// matches the current spinning direction, then we count that as a valid "spin" attempt. 

		// No direction requirement or requirement met:
		if (!requireSpinDirection || isClockwise == requireClockwiseSpin) {
			// First time we start spinning, notify we are interacting.
			if (!isInteracting) {
				NotifyInteractionStart();
			}

			// This is a valid spin attempt, we increment the step.
			if (++currentInteractionStep >= numInteractionSteps) {
				FinishSpinningInteraction();
			} else {
				OnInteractionStep();
			}
		}
	}

	private void OnFinishSpinning(bool isClockwise)
	{
		// Only register the spin as having finished if we were interacting.
		if (isInteracting) {
			// We copy the current step so that if the timer calls the "end interaction" method,
			// if the step has changed, then we can ignore the timer, since the spin buffer has been overridden
			// by another valid spin attempt.
			int stepNumberAtStart = currentInteractionStep;
			System.Action buffer = () =>
			{
				// If the step hasn't changed, we ignore the timer and end the interaction.
				if (stepNumberAtStart >= currentInteractionStep) {
					NotifyInteractionEnd();
				}
				// Otherwise, we "intercepted" the interaction end, and can ignore the timer.
			};
			// Restarting the buffer timer on every spin end means only the latest spin's buffer
			// can end the interaction.
			interactionBufferTimer.StartAutoTimer(interactionTimeBuffer, buffer, true);
		}
	}
	

	/// <summary>
	/// Notifies that the user is now in an "interaction state".
	/// </summary>
	private void NotifyInteractionStart()
	{
		isInteracting = true;
		OnStartInteraction();
		Singletons.gameUpdate.onUpdate += InteractionUpdate;
	}

	/// <summary>
	/// Notifies that the user stopped being in an "interaction state".
	/// </summary>
	private void NotifyInteractionEnd()
	{
		interactionBufferTimer.SafeCancel();
		isInteracting = false;
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;
		OnStopInteraction();
	}

	private void InteractionUpdate(float deltaTime)
	{
		OnInteractionFrame(deltaTime);
	}
	
	private void UnsnapOnSpinFinished(bool wasClockwise)
	{
		Blox.onSpinAnimFinished -= UnsnapOnSpinFinished;
		UnSnap();
	}

	/// <summary>
	/// Specific method used for Cogs. Simply forces the completion of the interaction
	/// as well as no longer listening to the Blox spins.
	/// </summary>
	private void FinishSpinningInteraction()
	{
		// Pinning the step to the target keeps hasInteracted true even if steps changed in
		// between.
		currentInteractionStep = interactionSteps;
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;

		// Interaction is ended before Interact so OnStopInteraction runs ahead of the subclass's
		// final action.
		if (isInteracting)
		{
			NotifyInteractionEnd();
		}

		Interact();
		if (releaseControlOnInteraction) {
			// Subscribed after Interact so the unsnap waits for the current spin animation to
			// finish; the handler removes itself.
			Blox.onSpinAnimFinished += UnsnapOnSpinFinished;
		}
	}

	/// <summary>
	/// Abstract for child classes to specify how they interact once their final step is reached.
	/// </summary>
	protected abstract void Interact();
	#endregion
	

	#region Optional Callbacks

	/// <summary>
	/// Called when the player begins interacting with the object.
	/// </summary>
	protected virtual void OnStartInteraction() {}

	/// <summary>
	/// Called every frame the player is interacting with the object.
	/// This is similar to calling the "Update" method, but is only called
	/// while the player is actually interacting, so it saves precious update time.
	/// </summary>
	/// <param name="deltaTime">The time elapsed since the last frame.</param>
	protected virtual void OnInteractionFrame(float deltaTime) {}

	/// <summary>
	/// Called when the player stops interacting with the object.
	/// </summary>
	protected virtual void OnStopInteraction() {}

	/// <summary>
	/// Called whenever the interaction step is incremented.
	/// </summary>
	protected virtual void OnInteractionStep() {}

	#endregion
}
