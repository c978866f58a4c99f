/*
 * Base behaviour for a trigger zone: while a qualifying collider overlaps it (through its own 2D
 * trigger or a CollisionProxy), it shows input prompts and listens for button events, then calls
 * OnInputTrigger when the configured pattern is completed. Entering calls Hover, which registers
 * the handler matching `type` with InputController, and leaving calls StopHovering, which removes
 * it. There are three patterns: any single action (press or hold), a sequence taken in array order
 * with a timeout between steps, and a simultaneous set that must all finish within a timeout of
 * the first. numButtonsCompleted is the shared progress counter, reset on every registration.
 * canTrigger and playerControlsBlox gate both prompt visibility and input polling, and
 * retriggerDelay decides whether the trigger deactivates after firing and whether a timer turns it
 * back on.
 */
using UnityEngine;
using TelmeTra;
using System;
using UnityEngine.UI;

public abstract class InputTrigger : MonoBehaviour
{
    /// <summary>
    /// Extra renderer and/or UI image switched on and off together with the prompts; either field
    /// may be null and is then skipped.
    /// </summary>
    [Serializable]
    public class LinkedSpriteData
    {
        public SpriteRenderer sprite = null;
        public Image image = null;
    }

    /// <summary>
    /// Priority passed with every InputController registration this class makes.
    /// </summary>
    public const int INPUT_PRIORITY = -51;

    [SerializeField]
    protected CollisionProxy proxy = null;
    /// <summary>
    /// Order matters: sequence types wait for inputActions[i] at step i, and sprites[i] is bound to
    /// inputActions[i] when prompts are shown.
    /// </summary>
    [SerializeField]
    protected InputActionField[] inputActions = new InputActionField[] { new InputActionField("RotoBlox") };
    [SerializeField]
    protected EInputTriggerType type = EInputTriggerType.HoldAny;
    /// <summary>
    /// Seconds a button must be held for the hold types; also the divisor for hold animation
    /// progress, e.g. 0.165 s held of 0.33 plays the hold clip at normalized time 0.5.
    /// </summary>
    [SerializeField]
    protected float holdTime = 0.33f;
    /// <summary>
    /// Seconds allowed between sequence steps, or from the first to the last simultaneous button;
    /// not used by the any-button types.
    /// </summary>
    [SerializeField]
    protected float timeout = 0.33f;
    /// <summary>
    /// For the press types, true fires on release and false fires on press.
    /// </summary>
    [SerializeField]
    protected bool isButtonUp = true;
    /// <summary>
    /// Within 0.001 of zero the trigger stays active after firing; a positive value deactivates it
    /// and reactivates it after that many seconds; a negative value (the default) deactivates it
    /// with no timer, so only an outside Activate call re-enables it.
    /// </summary>
    [SerializeField]
    protected float retriggerDelay = -1f;
    /// <summary>
    /// Deactivate clears this and Activate restores it from initialReset, which captures the
    /// inspector value in Awake.
    /// </summary>
    [SerializeField]
    protected bool resetTriggerOnDeath = true;
    [SerializeField]
    private InputSpriteSwapper[] sprites = new InputSpriteSwapper[0];
    [SerializeField]
    private LinkedSpriteData[] linkedSprites = new LinkedSpriteData[0];
    [SerializeField]
    private Animator inputTriggerAnimator = null;
    /// <summary>
    /// When false, the any-button types never fire; the sequence and simultaneous paths do not
    /// check it.
    /// </summary>
    [SerializeField]
    private bool canComplete = true;
    /// <summary>
    /// When false, events are never consumed, so other listeners on the same actions still receive
    /// them.
    /// </summary>
    [SerializeField]
    private bool canConsumeInput = true;
    /// <summary>
    /// Sent to the animator once, in Start.
    /// </summary>
    [SerializeField]
    private bool canTransitToEnd = true;

    public bool isHovering { get; private set; }
    public bool canTrigger { get; private set; }
    /// <summary>
    /// True while the control mode is FreeControl or StaticSpin; while true, prompts are hidden and
    /// CanPollInput rejects every event.
    /// </summary>
    public bool playerControlsBlox { get; private set; }

    private bool initialReset = false;

    private int HOLD_ANIM_HASH = Animator.StringToHash("buttonHold");
    private int IDLE_ANIM_HASH = Animator.StringToHash("buttonIdle");
    private int IDLE_PARAM_HASH = Animator.StringToHash("goIdle");
    private int CAN_TRANSIT_END_PARAM_HASH = Animator.StringToHash("canTransitEnd");
    private int IS_HOLDING_PARAM_HASH = Animator.StringToHash("isHolding");

    /// <summary>
    /// For sequences this is also the index of the action currently awaited; for simultaneous input
    /// it counts buttons already completed.
    /// </summary>
    private int numButtonsCompleted = 0;
    private TimerWrapper retriggerTimer = null;
    private TimerWrapper timeoutTimer = null;

    /// <summary>
    /// Timers are created here rather than in Start so OnDestroy and ResetOnDeath always have
    /// objects to cancel.
    /// </summary>
    protected virtual void Awake()
    {
        canTrigger = true;
        initialReset = resetTriggerOnDeath;

        retriggerTimer = new TimerWrapper();
        timeoutTimer = new TimerWrapper();
    }

    protected virtual void Start()
    {
        HideInputSprite();
        transform.rotation = Quaternion.identity;

        // Start needs an animator: it falls back to one on this object before setting the
        // end-transition parameter.
        if (inputTriggerAnimator == null) inputTriggerAnimator = GetComponent<Animator>();
        inputTriggerAnimator.SetBool(CAN_TRANSIT_END_PARAM_HASH, canTransitToEnd);

        if (proxy != null)
        {
            proxy.onTriggerEnter2D += ProxyTriggerEnter2D;
            proxy.onTriggerExit2D += ProxyTriggerExit2D;
        }

        Blox.onControlModeChanged += OnBloxControlModeChanged;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    protected virtual void OnDestroy()
    {
        retriggerTimer.SafeCancel();
        timeoutTimer.SafeCancel();

        if (proxy != null)
        {
            proxy.onTriggerEnter2D -= ProxyTriggerEnter2D;
            proxy.onTriggerExit2D -= ProxyTriggerExit2D;
        }

        Blox.onControlModeChanged -= OnBloxControlModeChanged;

        // Only the death-teleport unsubscribe is guarded against a missing noxState.
        if (Singletons.noxState != null) Singletons.noxState.onDeathTeleport -= ResetOnDeath;

        // Removes all three handler kinds from every action, regardless of the current `type`.
        UnregisterAllFromInput();
    }

    /// <summary>
    /// Cancels any running step timeout; the retrigger timer is cancelled and the trigger
    /// re-enabled only when resetTriggerOnDeath is still set, which is false after Deactivate.
    /// </summary>
    protected virtual void ResetOnDeath()
    {
        timeoutTimer.SafeCancel();

        if (resetTriggerOnDeath)
        {
            retriggerTimer.SafeCancel();
            canTrigger = true;
        }

        if (isHovering)
        {
            StopHovering();
        }
    }

    /// <summary>
    /// The object's own trigger callbacks are used only when no proxy is assigned; otherwise the
    /// proxy's events reach the same handlers.
    /// </summary>
    void OnTriggerEnter2D(Collider2D col)
    {
        if (proxy == null)
        {
            ProxyTriggerEnter2D(col);
        }
    }

    void OnTriggerExit2D(Collider2D col)
    {
        if (proxy == null)
        {
            ProxyTriggerExit2D(col);
        }
    }

    void ProxyTriggerEnter2D(Collider2D col)
    {
        if (CanProcessTriggerEnter(col))
        {
            Hover();
        }
    }

    void ProxyTriggerExit2D(Collider2D col)
    {
        if (CanProcessTriggerExit(col))
        {
            StopHovering();
        }
    }

    /// <summary>
    /// Prompts change only on a real transition while hovering an active trigger, e.g. leaving
    /// StaticSpin for a non-controlling mode brings them back.
    /// </summary>
    void OnBloxControlModeChanged(BloxControlMode old, BloxControlMode current)
    {
        bool prevControl = playerControlsBlox;
        playerControlsBlox = current == BloxControlMode.FreeControl || current == BloxControlMode.StaticSpin;

        if (playerControlsBlox)
        {
            if (canTrigger && !prevControl && isHovering)
            {
                HideInputSprite();
            }
        }
        else
        {
            if (canTrigger && prevControl && isHovering)
            {
                ShowInputSprite();
            }
        }
    }

    /// <summary>
    /// Prompts are re-shown only when coming from the inactive state while hovering and not
    /// controlling, so repeated calls do not re-show them.
    /// </summary>
    public virtual void Activate()
    {
        if (!canTrigger && !playerControlsBlox && isHovering)
        {
            ShowInputSprite();
        }

        canTrigger = true;
        resetTriggerOnDeath = initialReset;
    }

    /// <summary>
    /// Handlers stay registered; clearing canTrigger makes CanPollInput reject events until
    /// Activate, and the progress counter restarts from zero.
    /// </summary>
    public virtual void Deactivate()
    {
        if (canTrigger && !playerControlsBlox && isHovering)
        {
            HideInputSprite();
        }

        ResetInputData();
        canTrigger = false;
        resetTriggerOnDeath = false;
        retriggerTimer.SafeCancel();
    }

    /// <summary>
    /// Registration happens even when prompts are hidden, so a later Activate or control-mode
    /// change works without the collider leaving and re-entering.
    /// </summary>
    protected virtual void Hover()
    {
        isHovering = true;

        if (canTrigger && !playerControlsBlox)
        {
            ShowInputSprite();
        }
        else
        {
            HideInputSprite();
        }

        RegisterForInputPolling();
    }

    protected virtual void StopHovering()
    {
        isHovering = false;
        timeoutTimer.SafeCancel();
        // Returns the animator to idle so a partly charged hold animation does not stay on screen.
        inputTriggerAnimator.Play(IDLE_ANIM_HASH);
        HideInputSprite();
        UnregisterFromInputPolling();
    }

    protected abstract bool CanProcessTriggerEnter(Collider2D col);
    protected abstract bool CanProcessTriggerExit(Collider2D col);
    protected abstract void OnInputTrigger();

    /// <summary>
    /// Called with the index of the newly awaited action after each completed step except the last.
    /// </summary>
    protected virtual void OnNextInSequence(int newInputIndex)
    {
    }

    /// <summary>
    /// Called on each event while a hold is below holdTime; inputIndex is 0 for any-button and
    /// simultaneous input and the current step for sequences.
    /// </summary>
    protected virtual void OnTickHoldInput(int inputIndex, float activeTime)
    {
    }

    private void ShowInputSprite()
    {
        // Pairs sprites with actions up to the shorter array; each swapper's action is reassigned
        // on every show, and surplus swappers stay hidden.
        for (int i = 0; i < sprites.Length && i < inputActions.Length; i++)
        {
            sprites[i].action = inputActions[i];
            sprites[i].Show();
            sprites[i].UpdateSprite();
        }

        for (int j = 0; j < linkedSprites.Length; j++)
        {
            if (linkedSprites[j].sprite != null)
            {
                linkedSprites[j].sprite.enabled = true;
            }

            if (linkedSprites[j].image != null)
            {
                linkedSprites[j].image.enabled = true;
            }
        }
    }

    private void HideInputSprite()
    {
        // Hides every swapper, not only the ones paired with an action.
        for (int i = 0; i < sprites.Length; i++)
        {
            sprites[i].Hide();
        }

        for (int j = 0; j < linkedSprites.Length; j++)
        {
            if (linkedSprites[j].sprite != null)
            {
                linkedSprites[j].sprite.enabled = false;
            }

            if (linkedSprites[j].image != null)
            {
                linkedSprites[j].image.enabled = false;
            }
        }
    }

    private void RegisterForInputPolling()
    {
        // Progress restarts from zero on every registration, including the re-registration after a
        // trigger fires.
        ResetInputData();

        switch (type)
        {
            case EInputTriggerType.SequencePress:
            case EInputTriggerType.SequenceHold:
                InitiateSequenceInput();
                break;
            case EInputTriggerType.SimultaneousPress:
            case EInputTriggerType.SimultaneousHold:
                InitiateSimultaneousInput();
                break;
            // Covers PressAny, HoldAny and any other value not listed above.
            default:
                InitiateAnyButtonInput();
                break;
        }
    }

    /// <summary>
    /// Removes only the handler kind chosen by the current `type` from each action.
    /// </summary>
    private void UnregisterFromInputPolling()
    {
        switch (type)
        {
            case EInputTriggerType.SequencePress:
            case EInputTriggerType.SequenceHold:
                for (int i = 0; i < inputActions.Length; i++)
                {
                    InputController.UnregisterFromSingleButtonEvent(inputActions[i], OnInputSequenceButton);
                }
                break;
            case EInputTriggerType.SimultaneousPress:
            case EInputTriggerType.SimultaneousHold:
                for (int i = 0; i < inputActions.Length; i++)
                {
                    InputController.UnregisterFromSingleButtonEvent(inputActions[i], OnInputSimultaneous);
                }
                break;
            default:
                for (int i = 0; i < inputActions.Length; i++)
                {
                    InputController.UnregisterFromSingleButtonEvent(inputActions[i], OnInputAnyButton);
                }
                break;
        }
    }

    private void UnregisterAllFromInput()
    {
        InputController.UnregisterFromSingleButtonEvent(OnInputAnyButton);
        InputController.UnregisterFromSingleButtonEvent(OnInputSequenceButton);
        InputController.UnregisterFromSingleButtonEvent(OnInputSimultaneous);
    }

    private bool CanPollInput()
    {
        // An empty inputActions array means no event can ever be processed.
        if (!canTrigger || playerControlsBlox || inputActions.Length < 1) return false;
        if (!Singletons.noxController.CanControl()) return false;

        return true;
    }

    private void ResetInputData()
    {
        numButtonsCompleted = 0;
    }

    /// <summary>
    /// Order matters: the completing path has already unregistered what it completed, so
    /// re-registering here restores exactly one handler set with progress reset; it runs before any
    /// Deactivate, so the handlers remain in place and polling resumes once Activate runs while
    /// still hovering.
    /// </summary>
    private void InternalInputTrigger()
    {
        timeoutTimer.SafeCancel();
        OnInputTrigger();
        RegisterForInputPolling();

        // With retriggerDelay 2, the trigger deactivates and Activate runs 2 s later; with -1 it
        // deactivates and stays off.
        if (!LightfallUtilities.IsApproxEqual(retriggerDelay, 0f, 0.001f))
        {
            Deactivate();

            if (retriggerDelay > 0f)
            {
                retriggerTimer.StartAutoTimer(retriggerDelay, Activate, true, GameUpdate.ETimerType.Time);
            }
        }
    }

    /// <summary>
    /// PressAny fires on the chosen edge; the hold types run on every event while the button is
    /// down, drive the hold animation, and fire once pressTime reaches holdTime. Example with
    /// holdTime 0.33: pressTime 0.1 ticks OnTickHoldInput(0, 0.1) and passes false to Consume,
    /// while pressTime 0.4 fires and passes true.
    /// </summary>
    private void OnInputAnyButton(SingleButtonInputEvent e)
    {
        if (!CanPollInput())
        {
            // Clears the holding animation flag whenever input is refused, e.g. after deactivation
            // mid-hold.
            inputTriggerAnimator.SetBool(IS_HOLDING_PARAM_HASH, false);
            return;
        }
        bool updatedHoldState = false;

        if (type == EInputTriggerType.PressAny)
        {
            if (isButtonUp ? e.IsButtonUp() : e.IsButtonDown())
            {
                HandleAnyButtonComplete();
                if (canConsumeInput)
                {
                    e.Consume(true);
                }
            }
        }
        else
        {
            if (e.IsButtonCurrentlyPressed())
            {
                float pressTime = e.button.GetPressedTime(Singletons.inputController.GetTime(), false);
                if (inputTriggerAnimator != null)
                {
                    updatedHoldState = true;
                    // The first held event starts the hold clip from the beginning; later events
                    // scrub it to pressTime / holdTime.
                    if (inputTriggerAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != HOLD_ANIM_HASH)
                    {
                        inputTriggerAnimator.Play(HOLD_ANIM_HASH);
                    }
                    else
                    {
                        inputTriggerAnimator.Play(HOLD_ANIM_HASH, 0, pressTime / holdTime);
                    }

                }

                bool consumeInput = pressTime >= holdTime;

                if (consumeInput)
                {
                    updatedHoldState = false;
                    HandleAnyButtonComplete();
                }
                else
                {
                    OnTickHoldInput(0, pressTime);
                }

                if (canConsumeInput)
                {
                    e.Consume(consumeInput);
                }
            }
            else
            {
                // Any event that is not a held press sends the animator its idle trigger.
                if (inputTriggerAnimator != null)
                {
                    inputTriggerAnimator.SetTrigger(IDLE_PARAM_HASH);
                }
            }
        }
        // The flag stays true only while a hold is charging with an animator present; it is false
        // after completion or release.
        inputTriggerAnimator.SetBool(IS_HOLDING_PARAM_HASH, updatedHoldState);
    }

    /// <summary>
    /// Unregistering from every action before firing makes one completion fire OnInputTrigger once,
    /// even if several actions are held.
    /// </summary>
    private void HandleAnyButtonComplete()
    {
        if (!canComplete) return;
        for (int i = 0; i < inputActions.Length; i++)
        {
            InputController.UnregisterFromSingleButtonEvent(inputActions[i], OnInputAnyButton);
        }

        InternalInputTrigger();
    }

    private void InitiateAnyButtonInput()
    {
        for (int i = 0; i < inputActions.Length; i++)
        {
            InputController.RegisterToSingleButtonEvent(inputActions[i], OnInputAnyButton, INPUT_PRIORITY, 0);
        }
    }

    /// <summary>
    /// Registered only on the action of the current step, so other actions in the array do not
    /// advance or break the sequence.
    /// </summary>
    private void OnInputSequenceButton(SingleButtonInputEvent e)
    {
        if (!CanPollInput())
        {
            return;
        }

        if (type == EInputTriggerType.SequencePress)
        {
            if (isButtonUp ? e.IsButtonUp() : e.IsButtonDown())
            {
                HandleNextInputInSequence();
                if (canConsumeInput) e.Consume(true);
            }
        }
        else
        {
            if (e.IsButtonCurrentlyPressed())
            {
                float pressTime = e.button.GetPressedTime(Singletons.inputController.GetTime(), false);

                bool consumeInput = pressTime >= holdTime;

                if (consumeInput)
                {
                    HandleNextInputInSequence();
                }
                else
                {
                    OnTickHoldInput(numButtonsCompleted, pressTime);
                }
                if (canConsumeInput) e.Consume(consumeInput);
            }
        }
    }

    /// <summary>
    /// Example with three actions: completing step 0 sets the counter to 1, registers
    /// inputActions[1], starts the timeout and calls OnNextInSequence(1); after step 2 the counter
    /// reaches 3 and the trigger fires.
    /// </summary>
    private void HandleNextInputInSequence()
    {
        InputController.UnregisterFromSingleButtonEvent(inputActions[numButtonsCompleted], OnInputSequenceButton);
        if (++numButtonsCompleted >= inputActions.Length)
        {
            InternalInputTrigger();
        }
        else
        {
            InitiateSequenceInput();
            OnNextInSequence(numButtonsCompleted);
        }
    }

    /// <summary>
    /// The timeout runs only from the second step on, so the first action can wait indefinitely.
    /// </summary>
    private void InitiateSequenceInput()
    {
        if (numButtonsCompleted > 0)
        {
            timeoutTimer.StartAutoTimer(timeout, OnSequenceTimeout, true, GameUpdate.ETimerType.Time);
        }
        else
        {
            timeoutTimer.SafeCancel();
        }

        InputController.RegisterToSingleButtonEvent(inputActions[numButtonsCompleted], OnInputSequenceButton, INPUT_PRIORITY, 0);
    }

    /// <summary>
    /// Drops the current step's handler and restarts the sequence at inputActions[0].
    /// </summary>
    private void OnSequenceTimeout()
    {
        InputController.UnregisterFromSingleButtonEvent(inputActions[numButtonsCompleted], OnInputSequenceButton);

        ResetInputData();
        InitiateSequenceInput();
    }

    private void OnInputSimultaneous(SingleButtonInputEvent e)
    {
        if (!CanPollInput()) return;

        if (type == EInputTriggerType.SimultaneousPress)
        {
            if (isButtonUp ? e.IsButtonUp() : e.IsButtonDown())
            {
                HandleNextSimultaneousButton(e.button.name);
                if (canConsumeInput)
                {
                    e.Consume(true);
                }
            }
        }
        else
        {
            if (e.IsButtonCurrentlyPressed())
            {
                float pressTime = e.button.GetPressedTime(Singletons.inputController.GetTime(), false);

                bool consumeInput = pressTime >= holdTime;

                if (consumeInput)
                {
                    HandleNextSimultaneousButton(e.button.name);
                }
                else
                {
                    OnTickHoldInput(0, pressTime);
                }

                if (canConsumeInput)
                {
                    e.Consume(consumeInput);
                }
            }
        }
    }

    /// <summary>
    /// The completing button is unregistered by name so further events from it are not counted
    /// again. The post-increment compares the old count, so the timeout starts with the first
    /// button. With two actions, A starts the timer and B fires the trigger if it arrives before
    /// the timeout; otherwise the timeout resets progress.
    /// </summary>
    private void HandleNextSimultaneousButton(string completedButton)
    {
        InputController.UnregisterFromSingleButtonEvent(completedButton, OnInputSimultaneous);
        if (numButtonsCompleted++ <= 0)
        {
            timeoutTimer.StartAutoTimer(timeout, OnSimultaneousButtonsTimeout, true, GameUpdate.ETimerType.Time);
        }
        if (numButtonsCompleted >= inputActions.Length)
        {
            InternalInputTrigger();
        }
    }

    private void InitiateSimultaneousInput()
    {
        for (int i = 0; i < inputActions.Length; i++)
        {
            InputController.RegisterToSingleButtonEvent(inputActions[i], OnInputSimultaneous, INPUT_PRIORITY, 0);
        }
    }

    /// <summary>
    /// Unregisters and re-registers every action so buttons completed before the timeout are
    /// listened to again from a zero count.
    /// </summary>
    private void OnSimultaneousButtonsTimeout()
    {
        for (int i = 0; i < inputActions.Length; i++)
        {
            InputController.UnregisterFromSingleButtonEvent(inputActions[i], OnInputSimultaneous);
        }
        ResetInputData();
        InitiateSimultaneousInput();
    }
}
