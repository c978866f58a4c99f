/*
 * A popup for a player whose controller disconnected. It pauses the game while shown and restores
 * the earlier pause state when destroyed. A controller reconnect for the owning player, or any
 * button press on that player's raw input, starts a three-second countdown. At the end of the
 * countdown the menu hides itself, and the countdown is cancelled if all that player's controllers
 * disconnect again. s_Instance keeps one popup displayed at a time; a later instance closes itself
 * on Awake.
 */
using UnityEngine;
using TelmeTra;
using UnityEngine.UI;

public class ControllerDisconnectedPopup : AbstractMenu
{
    private static readonly int IS_CONNECTED_ANIM_PARAM = Animator.StringToHash("HasController");
    public const float COUNTDOWN_TIME = 3;
    private const string ZERO_COUNTDOWN_STRING = "0";

    private static ControllerDisconnectedPopup s_Instance = null;

    public Animator controllerAnim;
    public Text countdown;

    private InputPoller input;
    private float countdownTimer;
    
    private bool wasPaused;
    private bool isExiting;
    private bool isCountingDown;

    public ControllerDisconnectedPopup() : base(false, false, false){}

    public static bool IsDisplayed()
    {
        return (s_Instance != null);
    }

    protected override void Awake()
    {
        base.Awake();

        if(s_Instance == null)
        {
            s_Instance = this;
        }
        else
        {
            // A second popup hides itself at once and leaves the first one as the registered
            // instance.
            this.Close(false);
        }
    }

    protected override void Start()
    {
        base.Start();

        this.input = Singletons.inputController.GetRawInput(this.ownerLocalPlayerId);

        // Records whether the game was already paused so OnDestroy unpauses only what this popup
        // paused.
        this.wasPaused = Singletons.gameMode.isPaused;
        Singletons.gameMode.Pause();

        if(this.countdown != null)
        {
            this.countdown.text = string.Empty;
        }
        
        InputController.onControllerConnected += this.OnControllerConnected;
        InputController.onAllControllersDisconnected += this.OnAllControllersDisconnected;
    }
    
    protected override void OnDestroy()
    {
        // Set first so Update and Close ignore any call made during teardown.
        this.isExiting = true;

        if(s_Instance == this)
        {
            s_Instance = null;
        }

        if(!this.wasPaused)
        {
            Singletons.gameMode.Unpause(false, null, true);
        }

        InputController.onControllerConnected -= this.OnControllerConnected;
        InputController.onAllControllersDisconnected -= this.OnAllControllersDisconnected;

        base.OnDestroy();
    }

    private void Update()
    {
        if(this.isExiting)
        {
            return;
        }

        if(this.isCountingDown)
        {
            // Uses unscaled time clamped to the maximum frame delta, so the countdown runs
            // regardless of time scale and one long frame cannot skip most of it.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0, ApplicationData.GetInstance().forceMaxDeltaTime ? ApplicationData.GetInstance().maxDeltaTime : Time.maximumDeltaTime);
            this.countdownTimer -= dt;
            
            // Reaching 0 within 0.001 shows "0" and hides the menu; otherwise the display rounds
            // up, so 2.4 seconds left shows "3".
            if(LightfallUtilities.IsApproxOrLess(this.countdownTimer, 0, 0.001f))
            {
                if(this.countdown != null)
                {
                    LocalizationUtils.LocalizeFont(ref this.countdown, ZERO_COUNTDOWN_STRING, "Font_UI-Numbers");
                }
                
                this.Close(false);
            }
            else
            {
                if(this.countdown != null)
                {
                    LocalizationUtils.LocalizeFont(ref this.countdown, Mathf.CeilToInt(this.countdownTimer).ToString(), "Font_UI-Numbers");
                }
            }
        }
        else
        {
            if(this.input != null && this.input.GetAnyButtonDown())
            {
                // Close defaults to the countdown, so a button press starts the countdown rather
                // than hiding immediately.
                this.Close();
            }
        }
    }

    //Controllers
    private void OnControllerConnected(int playerId, RewiredInputPoller input)
    {
        if(playerId == this.ownerLocalPlayerId)
        {
            this.Close();
        }
    }

    private void OnAllControllersDisconnected(int playerId, RewiredInputPoller input)
    {
        if(playerId == this.ownerLocalPlayerId)
        {
            this.CancelCountdown();
        }
    }

    //Close
    public void Close(bool withCountdown = true)
    {
        if(this.isExiting)
        {
            return;
        }

        if(withCountdown)
        {
            // A second request during a countdown does not restart the timer.
            if(this.isCountingDown)
            {
                return;
            }

            this.isCountingDown = true;

            if(this.controllerAnim != null)
            {
                // Switches the animation to the connected state for the duration of the countdown.
                this.controllerAnim.SetBool(ControllerDisconnectedPopup.IS_CONNECTED_ANIM_PARAM, true);
            }

            this.countdownTimer = ControllerDisconnectedPopup.COUNTDOWN_TIME;
        }
        else
        {
            // Closing without a countdown is final; isExiting blocks every later Close.
            this.isExiting = true;

            Singletons.menu.HideMenu(this);
        }
    }

    public void CancelCountdown()
    {
        // Restores the disconnected display and leaves the popup waiting for another reconnect or
        // button press.
        if(this.isCountingDown)
        {
            this.isCountingDown = false;

            if(this.countdown != null)
            {
                this.countdown.text = string.Empty;
            }

            if(this.controllerAnim != null)
            {
                this.controllerAnim.SetBool(ControllerDisconnectedPopup.IS_CONNECTED_ANIM_PARAM, false);
            }
        }
    }
}
