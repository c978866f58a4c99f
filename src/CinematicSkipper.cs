using TelmeTra;
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CinematicSkipper : AbstractMenu
{
    public class Info : MenuInitInfo
    {
        public AbstractOutro outroScript;
        public System.Action onSkip;
    }

    private const float FADE_DURATION = 0.5f;

    public static readonly int IDLE_ANIM_STATE = Animator.StringToHash("buttonIdle");
    public static readonly int HOLDING_ANIM_STATE = Animator.StringToHash("buttonHold");
    public static readonly int HOLD_END_ANIM_STATE = Animator.StringToHash("buttonHoldEnd");
    public const int ANIM_LAYER = 0;

    public float skipHoldTime = 2.0f;

    public Animator prompt;

    public float initialVisibilityTime = 2.0f;

    public float fadeOutDelay = 1.5f;

    public CanvasGroup toFade;

    public InputActionField[] skipButtons = new InputActionField[0];

    private AbstractOutro outro;

    private bool isDone = false;
    private bool isPlayingHoldAnim = false;
    private bool hasPlayedEndAnim = false;

    private bool isVisible = true;
    private bool isFadingIn = true;
    private float fadeStartAlpha;
    private float fadeTimer;

    private InputPoller input;
    private bool wasInPlayMode;

    private List<string> registered;

    private TimerWrapper fadeDelay;
    private AsyncOperation fadeOp;

    /// <summary>
    /// Event fired when skip is successful.
    /// Note that this should NOT unload the menu. The menu component will do that automatically on component destrution (scene unload)
    /// </summary>
    public event System.Action onSkip;

    /// <summary>
    /// The three base flags are passed straight to AbstractMenu and keep their meaning there.
    /// </summary>
    public CinematicSkipper() : base(false, true, false)
    {
    }

    protected override void Awake()
    {
        isDone = false;
        isPlayingHoldAnim = false;
        hasPlayedEndAnim = false;
        isVisible = true;
        isFadingIn = true;

        // The list records actions already registered, so one listener per action is added even if
        // skipButtons repeats an action.
        registered = new List<string>(skipButtons.Length);

        fadeDelay = new TimerWrapper();

        // The fade is one reusable operation that is reset before each run, so at most one fade is
        // ever active.
        fadeOp = new AsyncOperation(InitFade, TickFade, FinishFade, false, false);

        base.Awake();
    }

    public override void Init(object info)
    {
        base.Init(info);

        Info outroInfo = info as Info;
        if (outroInfo == null)
        {
            outroInfo = new Info();
        }

        outro = outroInfo.outroScript;

        if (outroInfo.onSkip != null)
        {
            onSkip += outroInfo.onSkip;
        }
    }

    protected override void Start()
    {
        base.Start();

        //HACK: We need to make sure that at the start of the cinematic, the input controller is in menu mode.
        //The issue is that if we enter a level and we have a hold-skip-dynamic prompt visible, we are in menu mode.
        //When we enter the cinematic level, such prompt will still be visible. On SplashScreen it would hide because of user restoration.
        //And on the intro cinematic the player will be restored around 5 seconds in (if the cinematic is longer it would cut off).
        //So we have to making sure the input controller is in the correct state, but we don't want to careless switch to menu mode on a level where we don't
        //have a skip cinematic hold prompt active.
        input = Singletons.inputController.GetRawInputQuick();
        if(input != null)
        {
            wasInPlayMode = input.IsInPlayMode();
            if (wasInPlayMode)
            {
                input.EnableMenuMode();
            }
        }
        else
        {
            wasInPlayMode = false;
        }

        // The prompt starts visible, then fades out after initialVisibilityTime unless a hold
        // shows it again first.
        Fade(initialVisibilityTime, false);

    }

    protected override void OnDestroy()
    {
        // Both pending fades are cancelled here so that no callback writes to toFade after
        // destruction.
        fadeDelay.SafeCancel();

        fadeOp.SafeCancel();

        isDone = true;

        //If we switched the input mode in Start() (see the HACK comments)
        if(wasInPlayMode && input != null)
        {
            // Play mode is restored only when Start switched it, so a level that was already in
            // menu mode stays that way.
            input.EnablePlayMode();
        }

        base.OnDestroy();
    }

    protected override void RegisterInputListeners_Internal(int assignedPriority)
    {
        base.RegisterInputListeners_Internal(assignedPriority);

        for (int i = 0; i < skipButtons.Length; ++i)
        {
            if (registered.Contains(skipButtons[i].action))
            {
                continue;
            }

            registered.Add(skipButtons[i].action);
            // The very low priority runs the skip check after almost every other listener, and the
            // event is never fully consumed.
            InputController.RegisterToSingleButtonEvent(skipButtons[i].action, OnInputSkip, int.MinValue + 999, ownerLocalPlayerId);
        }
    }

    protected override void UnregisterInputListeners_Internal()
    {
        base.UnregisterInputListeners_Internal();

        for (int i = 0; i < registered.Count; ++i)
        {
            InputController.UnregisterFromSingleButtonEvent(registered[i], OnInputSkip);
        }

        registered.Clear();
    }

    private void OnInputSkip(SingleButtonInputEvent e)
    {
        // A negative value makes the prompt fall back to idle, which also cancels a visible hold.
        if (isDone || (outro != null && !outro.canSkip) || Singletons.gameMode.isPaused)
        {
            PlayButtonPromptAnim(-1f);
            return;
        }

        if (e.IsButtonCurrentlyPressed())
        {
            // Unscaled time is used so that hold progress keeps counting when the game is slowed.
            float t = e.button.GetPressedTime(GameUpdate.GetTime(GameUpdate.ETimerType.UnscaledTime), true);
            if (t >= skipHoldTime)
            {
                PlayButtonPromptAnim(1f);

                // isDone is set before the event fires, so later presses and OnDestroy see the
                // skip as finished.
                isDone = true;

                UnregisterFromInput();

                onSkip.SafeInvoke();
            }
            else
            {
                // Hold progress maps to 0..1; with skipHoldTime 2 and a 0.5 second hold, the
                // animation plays from 0.25.
                PlayButtonPromptAnim(t / skipHoldTime);
            }
        }
        else
        {
            PlayButtonPromptAnim(-1f);
        }

        e.Consume(false);
    }

    private void PlayButtonPromptAnim(float t)
    {
        if ((prompt == null) || (!prompt.isActiveAndEnabled) || !prompt.isInitialized)
        {
            return;
        }

        // The small tolerance lets values such as 0.9995 count as a complete hold.
        if (LightfallUtilities.IsApproxOrMore(t, 1f, 0.001f))
        {
            isPlayingHoldAnim = true;

            // The end animation plays only once even though input events continue to arrive after
            // completion.
            if (!hasPlayedEndAnim)
            {
                Fade(0f, true);

                hasPlayedEndAnim = true;

                prompt.Play(HOLD_END_ANIM_STATE, ANIM_LAYER);
            }
        }
        else if (LightfallUtilities.IsApproxOrMore(t, 0f, 0.001f))
        {
            Fade(0f, true);

            isPlayingHoldAnim = true;

            prompt.Play(HOLDING_ANIM_STATE, ANIM_LAYER, t);
        }
        else if (isPlayingHoldAnim)
        {
            Fade(fadeOutDelay, false);

            isPlayingHoldAnim = false;

            prompt.Play(IDLE_ANIM_STATE, ANIM_LAYER);
        }
    }

    private void Fade(float delay, bool doShow)
    {
        // A request for the current visibility is ignored, so the pending delay is not restarted
        // on each input event.
        if (doShow == isVisible || toFade == null)
        {
            return;
        }

        isVisible = doShow;

        // Restarting the delay timer replaces any pending delayed fade, so only the most recent
        // request runs.
        fadeDelay.StartAutoTimer(delay, () =>
        {
            fadeOp.SafeReset();

            isFadingIn = doShow;

            fadeOp.Run();

        }, true, GameUpdate.ETimerType.UnscaledTime);
    }

    private void InitFade()
    {
        fadeTimer = 0f;
        fadeStartAlpha = toFade.alpha;
    }

    private bool TickFade(float dt)
    {
        // The dt that was passed in is replaced with unscaled delta time so the fade runs while
        // the game is paused.
        dt = GameUpdate.GetDeltaTime(GameUpdate.ETimerType.UnscaledTime);
        fadeTimer += dt;

        if (fadeTimer >= FADE_DURATION)
        {
            return true;
        }

        float t = fadeTimer / FADE_DURATION;
        if (isFadingIn)
        {
            // Max and Min start the fade from the current alpha, so reversing mid-fade never jumps
            // back; from 0.7 fading in, alpha stays 0.7 until t passes it.
            toFade.alpha = Mathf.Max(fadeStartAlpha, t);
        }
        else
        {
            toFade.alpha = Mathf.Min(fadeStartAlpha, 1f - t);
        }

        return false;
    }

    private bool FinishFade(bool wasCanceled)
    {
        if (!wasCanceled)
        {
            if (isFadingIn)
            {
                toFade.alpha = 1f;
            }
            else
            {
                toFade.alpha = 0f;
            }

            return true;
        }
        else
        {
            return false;
        }
    }
}
