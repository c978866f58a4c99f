using BishopAssetUtils;
using System;
using UnityEngine;

/// <summary>
/// Abstraction of an object which gets interacted based on
/// how fast it is spinned. This class adds various delegate
/// to allow child classes to override their behavior.
/// </summary>
public abstract class SpinInteractible : MonoBehaviour
{
	#region Attributes & Properties

	/// <summary>
	/// Whether the player is currently in an "interaction state" or not.
	/// </summary>
	public bool isInteracting { get; private set; }

	/// <summary>
	/// Whether the user has already reached the max number of steps or not.
	/// </summary>
	public bool hasInteracted { get { return currentInteractionStep >= interactionSteps; } }

	/// <summary>
	/// Whether the object is currently in collision with the Blox.
	/// </summary>
	public bool isCollidingWithBlox { get; private set; }

	/// <summary>
	/// From 0 to interactionSteps, represents the number of times the Blox
	/// has started spinning without being idle for more than the time buffer.
	/// </summary>
	public int currentInteractionStep { get; private set; }

	/// <summary>
	/// Number of interactions required to complete the action.
	/// </summary>
	[RangeAttribute(1, 50)]
	[Tooltip("Number of interaction steps (each step is a tap), the last step being the actual interaction.")]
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
	/// How long after exiting a collider with the object interacted via blox
	/// do we leave the "interacting" state.
	/// </summary>
	[RangeAttribute(0.0f, 1.0f)]
	[Tooltip("Amount of time after exiting collision with the interactible that we still count as being in collision and can still interact with the object.")]
	[SerializeField] private float collisionTimeBuffer = 0.25f;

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
	/// Whether to reset the object on player death or not.
	/// </summary>
	[Tooltip("Whether to reset the state on death or not.")]
	public bool doResetOnDeath = true; 

	private bool isCollidingRaw;
	private TimerWrapper collisionBufferTimer;
	private TimerWrapper interactionBufferTimer;
	
	#endregion
	#region Unity Callbacks

	protected virtual void Awake()
	{
		collisionBufferTimer = new TimerWrapper();
		interactionBufferTimer = new TimerWrapper();
	}

	protected virtual void Start()
	{
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
		Singletons.noxBlox.blox.onUnspawn += OnBloxUnspawn;
		isInteracting = false;
		isCollidingWithBlox = false;
		currentInteractionStep = 0;
		isCollidingRaw = false;
	}
	protected virtual void OnDestroy()
	{
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		Singletons.noxBlox.blox.onUnspawn -= OnBloxUnspawn;
		collisionBufferTimer.SafeCancel();
		NotifyInteractionEnd();
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;
	}

	#endregion
	#region Interaction Methods

	private void ResetOnDeath()
	{
		// Hard difficulty always resets progress on death, whatever doResetOnDeath says.
		if (doResetOnDeath || Singletons.gameMode.difficulty == EDifficulty.Hard)
		{
			DoReset();
		}
	}

	public virtual void DoReset()
	{
		NotifyInteractionEnd();
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;
		currentInteractionStep = 0;
	}

	/// <summary>
	/// Artifical delegate to simply forward call to set the "interactionSteps" variable of interact.
	/// This is required by Rotary Clocks as they need to change the "interactionSteps" variable whenever they change.
	/// </summary>
	public int interactionSteps
	{
		get { return numInteractionSteps; }
		set { numInteractionSteps = Mathf.Clamp(value, 1, 50); }
	}

	protected virtual void OnBloxUnspawn()
	{
		if (isCollidingRaw)
		{
			// Unspawning gives no exit callback, so collision is ended here at once, without the
			// buffer delay.
			HandleCollisionExit(Singletons.noxBlox.blox.cachedCollider2D, true);
		}
	}

	protected virtual void OnCollisionEnter2D(Collision2D col)
	{
		HandleCollisionEnter(col.collider);
	}

	protected virtual void OnCollisionExit2D(Collision2D col)
	{
		HandleCollisionExit(col.collider);
	}

	protected virtual void OnTriggerEnter2D(Collider2D col)
	{
		HandleCollisionEnter(col);
	}

	protected virtual void OnTriggerExit2D(Collider2D col)
	{
		HandleCollisionExit(col);
	}

	private void HandleCollisionEnter(Collider2D col)
	{
		// If the collider has the "Blox" tag,
		// then we consider this a "Collision" rather than a regular collision.
		if (col.CompareTag("Blox"))
		{
			// isCollidingRaw tracks actual contact, while isCollidingWithBlox stays true through
			// the exit buffer.
			isCollidingRaw = true;
			isCollidingWithBlox = true;
			// Handlers are removed before being added so entering again without an exit in between
			// keeps a single subscription.
			Blox.onSpinAnimStarted -= OnStartSpinning;
			Blox.onSpinAnimFinished -= OnFinishSpinning;
			Blox.onSpinAnimStarted += OnStartSpinning;
			Blox.onSpinAnimFinished += OnFinishSpinning;

			// If Blox is already spinning, we immediately start interacting with it.
			if (Singletons.noxBlox.blox.IsBloxInstanceSpinning(col)) {
				OnStartSpinning(Singletons.noxBlox.blox.isSpinningClockwise);
			}
		}
	}

	private void HandleCollisionExit(Collider2D col, bool withNoDelay = false)
	{
		// If the collider has the "Blox" tag,
		// then we consider this a "Collision" rather than a regular collision.
		if (col.CompareTag("Blox"))
		{
			isCollidingRaw = false;
			if (withNoDelay)
			{
				isCollidingWithBlox = false;
				NotifyInteractionEnd();
				Blox.onSpinAnimStarted -= OnStartSpinning;
				Blox.onSpinAnimFinished -= OnFinishSpinning;
			}
			else
			{
				// Exit is delayed by collisionTimeBuffer in fixed time; the callback ends contact
				// only if the Blox has not come back.
				collisionBufferTimer.StartAutoTimer(collisionTimeBuffer, () =>
				{
					// Did not recollide, end the collision...
					if (!isCollidingRaw)
					{
						isCollidingWithBlox = false;
						NotifyInteractionEnd();
						Blox.onSpinAnimStarted -= OnStartSpinning;
						Blox.onSpinAnimFinished -= OnFinishSpinning;
					}
				}, true, GameUpdate.ETimerType.FixedTime);
			}
		}
	}

	private void OnStartSpinning(bool isClockwise)
	{
		// We're currently spinning.
		// If there are no required spin directions, or if the required spin direction
		// matches the current spinning direction, then we count that as a valid "spin" attempt. 

		if (!requireSpinDirection || isClockwise == requireClockwiseSpin)
		{
			// First time we start spinning, notify we are interacting.
			if (!isInteracting)
			{
				NotifyInteractionStart();
			}

			// This is a valid spin attempt, we increment the step.
			if (++currentInteractionStep >= numInteractionSteps)
			{
				FinishSpinningInteraction();
			}
			else
			{
				OnInteractionStep();
			}
		}
	}

	private void OnFinishSpinning(bool isClockwise)
	{
		// Only register the spin as having finished if we were interacting.
		if (isInteracting)
		{
			// We copy the current step so that if the timer calls the "end interaction" method,
			// if the step has changed, then we can ignore the timer, since the spin buffer has been overridden
			// by another valid spin attempt.
			int stepNumberAtStart = currentInteractionStep;
			Action buffer = () =>
			{
				// If the step hasn't changed, we ignore the timer and end the interaction.
				if (stepNumberAtStart >= currentInteractionStep){
					NotifyInteractionEnd();
				}
				// Otherwise, we "intercepted" the interaction end, and can ignore the timer.
			};
			interactionBufferTimer.StartAutoTimer(interactionTimeBuffer, buffer, true, GameUpdate.ETimerType.FixedTime);
		}
	}

	/// <summary>
	/// Notifies that the user is now in an "interaction state".
	/// </summary>
	private void NotifyInteractionStart()
	{
		// Guarded so the update handler is never added twice.
		if (!isInteracting)
		{
			isInteracting = true;
			OnStartInteraction();
			Singletons.gameUpdate.onUpdate += InteractionUpdate;
		}
	}

	/// <summary>
	/// Notifies that the user stopped being in an "interaction state".
	/// </summary>
	private void NotifyInteractionEnd()
	{
		// The interaction timer is cancelled so a pending buffer cannot end a later interaction.
		interactionBufferTimer.SafeCancel();
		Singletons.gameUpdate.onUpdate -= InteractionUpdate;
		if (isInteracting)
		{
			isInteracting = false;
			OnStopInteraction();
		}
	}

	private void InteractionUpdate(float deltaTime)
	{
		OnInteractionFrame(deltaTime);
	}

	/// <summary>
	/// Specific method used for Cogs. Simply forces the completion of the interaction
	/// as well as no longer listening to the Blox spins.
	/// </summary>
	private void FinishSpinningInteraction()
	{
		currentInteractionStep = interactionSteps;
		// The interaction is ended and spins unsubscribed before Interact, so nothing more is
		// counted after completion.
		NotifyInteractionEnd();
		Blox.onSpinAnimStarted -= OnStartSpinning;
		Blox.onSpinAnimFinished -= OnFinishSpinning;
		Interact();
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
