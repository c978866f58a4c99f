/*
 * A water lily that sinks after the player lands on it. A navigation hit sets HasPlayerOnTop, and
 * when the Touched state is reached the touch sound plays and three chained timers run the
 * anticipation, the fall and the return to the surface. The animator's parameters, not fields,
 * record how far the cycle has gone. A death teleport cancels the chain and clears all three
 * parameters.
 */
using TelmeTra;
using TelmeTra.CharacterNavigation;
using DarkTonic.MasterAudio;
using UnityEngine;

public class Nenuphar : MonoBehaviour {
    // Layer 0 = Base Layer
    private const int ANIM_LAYER = 0;

    // Animator State Simple Name
    private const string IDLE_SIMPLE_STATE = "Idle";
    private const string GO_UP_SIMPLE_STATE = "BackUp";
    private const string TOUCHED_SIMPLE_STATE = "Touched";

    // Animator Param Name
    private const string PARAM_IS_TOUCHING_PLAYER = "HasPlayerOnTop";
    private const string PARAM_ANTICIPATE = "Anticipate";
    private const string PARAM_IS_DOWN = "IsDown";


    /// <summary>
    /// Time the nenuphar touches the player before starting the anticipation animation.
    /// </summary>
    public float anticipationDelay;

    /// <summary>
    /// Duration of anticipation, time before moving down.
    /// </summary>
    public float anticipationDuration;

    /// <summary>
    /// Time the nenuphar stays down in the water.
    /// </summary>
    public float fallenDuration;

    public PlayAudioParams touchSound = new PlayAudioParams("WaterLily_Trigger");

    public Animator anim;

    public NavigationHitReceiver proxy;


    private TimerWrapper anticipationDelayTimer;
    private TimerWrapper anticipationDurationTimer;
    private TimerWrapper fallenDurationTimer;

    private UnhandledOperation animWaitOp;


    private void Awake() {
        anticipationDelayTimer = new TimerWrapper();
        anticipationDurationTimer = new TimerWrapper();
        fallenDurationTimer = new TimerWrapper();
    }

    private void Start() {
        proxy.onHit += OnNavigationHit;

        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy() {
        anticipationDelayTimer.SafeCancel();
        anticipationDurationTimer.SafeCancel();
        fallenDurationTimer.SafeCancel();

        animWaitOp.SafeCancel();

        if (proxy != null)
            proxy.onHit -= OnNavigationHit;

        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    private void ResetOnDeath() {
        anticipationDelayTimer.SafeCancel();
        anticipationDurationTimer.SafeCancel();
        fallenDurationTimer.SafeCancel();
        animWaitOp.SafeCancel();
        anim.SetBool(PARAM_IS_TOUCHING_PLAYER, false);
        anim.SetBool(PARAM_IS_DOWN, false);
        anim.SetBool(PARAM_ANTICIPATE, false);
    }

    private void OnNavigationHit(AreaNavigator nav, AreaNavigator.SweepHitWrapper hit) {
        if (!nav.collider.CompareTag("Player")) return;

        // A lily that is already touched or down ignores further hits until GoUp or a death reset
        // clears both parameters.
        if (anim.GetBool(PARAM_IS_TOUCHING_PLAYER) || anim.GetBool(PARAM_IS_DOWN))
            return;

        StartFalling();
    }

    private void StartFalling() {
        animWaitOp.SafeCancel();
        // The wait is registered before the bool is set, so Touched runs when the animator reaches
        // the Touched state.
        animWaitOp = anim.WaitForAnimation(TOUCHED_SIMPLE_STATE, ANIM_LAYER, Touched);
        anim.SetBool(PARAM_IS_TOUCHING_PLAYER, true);
    }


    #region Anim Events

    /// <summary>
    /// Starts the timer chain: with an anticipationDelay of 0.5, an anticipationDuration of 1 and a
    /// fallenDuration of 2, the lily anticipates 0.5 after Touched, goes down at 1.5 and comes back
    /// up at 3.5.
    /// </summary>
    private void Touched() {
        touchSound.PlayFromStart();

        anticipationDelayTimer.StartAutoTimer(anticipationDelay, Anticipation);
    }

    #endregion

    #region Timers Callbacks

    private void Anticipation() {
        anim.SetTrigger(PARAM_ANTICIPATE);

        anticipationDurationTimer.StartAutoTimer(anticipationDuration, Fall);
    }

    private void Fall() {
        anim.SetBool(PARAM_IS_DOWN, true);

        fallenDurationTimer.StartAutoTimer(fallenDuration, GoUp);
    }

    /// <summary>
    /// Clearing all three parameters returns the lily to its untouched state, so the next hit can
    /// start a new cycle.
    /// </summary>
    private void GoUp() {
        anim.SetBool(PARAM_IS_TOUCHING_PLAYER, false);
        anim.SetBool(PARAM_IS_DOWN, false);
        anim.SetBool(PARAM_ANTICIPATE, false);
    }

    #endregion
}
