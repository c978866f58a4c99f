/*
 * A breakable wasp nest that also keeps static per-level counts of nests started and nests
 * destroyed at least once, so other code can ask whether every nest in the level was broken. The
 * counts are zeroed on each level load through a handler that only the first nest to start
 * registers. Each nest adds one to the total in Start and one to the destroyed count on its first
 * Interact.
 */
using UnityEngine;
using System;

public class WaspNest : BreakOnSpin {
    #region PRIVATE VARIABLES

    private static int s_NumWaspNestsDestroyed;
    private static int s_NumWaspNests = 0;
    private static bool s_HasRegisteredToLevelLoad;

    #endregion

    #region HEADER FIELDS

    [Header("Wasp Nest")]
    [SerializeField]
    [Tooltip("Name of the animator trigger for the wasp respawn animation.")]
    private string respawnWaspAnimTrigger = "RespawnWasp";
    [SerializeField]
    [Tooltip("Name of the animator state for the wasp respawn animation.")]
    private string respawnWaspStateName = "Respawn";
    [SerializeField]
    [Tooltip("Index of the layer in the animator for the respawn wasp animation state.")]
    private int respawnWaspAnimLayer;

    #endregion

    private Animator cachedAnimator;
    private bool hasBeenDestroyedOnce;

    #region PROPERTIES

    /// <summary>
    /// A nest stays alive while its object is active and its interaction steps have not yet reached
    /// interactionSteps.
    /// </summary>
    public bool isAlive { get { return gameObject.activeInHierarchy && currentInteractionStep < interactionSteps; } }
    public override EInteractionTarget interactionTargetType { get { return EInteractionTarget.Destructible_WaspNest; } }

    #endregion

    #region UNITY CALLS

    protected override void Start() {
        base.Start();
        cachedAnimator = GetComponent<Animator>();

        // The flag is static, so only the first nest ever started subscribes; the direct call
        // zeroes both counts before this nest adds itself.
        if (!s_HasRegisteredToLevelLoad) {
            s_HasRegisteredToLevelLoad = true;
            Singletons.levelManager.onLevelLoaded += OnLevelLoadedStatic;
            OnLevelLoadedStatic();
        }

        s_NumWaspNests++;
        hasBeenDestroyedOnce = false;
    }

    #endregion

    #region PUBLIC METHODS

    public void PlayRespawnAnimation(System.Action onAnimFinished, bool doPlaySFX = true) {
        if (cachedAnimator != null) {
            // The callback runs once the named respawn state finishes playing; without an animator
            // it runs at once.
            cachedAnimator.WaitForAnimation(respawnWaspStateName, respawnWaspAnimLayer, null, () => {
                onAnimFinished.SafeInvoke();
            });

            cachedAnimator.SetTrigger(respawnWaspAnimTrigger);
        } else {
            onAnimFinished.SafeInvoke();
        }
    }

    #endregion

    #region MODIFY IMPLEMENTATION

    protected override void OnInteractionStep() {
        base.OnInteractionStep();
    }
    protected override void Interact() {
        Singletons.audio.PlaySound("WaspNest_Destroyed");

        base.Interact();

        // hasBeenDestroyedOnce keeps a nest that is interacted with again from being counted
        // twice.
        if (!hasBeenDestroyedOnce) {
            hasBeenDestroyedOnce = true;
            s_NumWaspNestsDestroyed++;
        }
    }

    #endregion

    /// <summary>
    /// With no nests counted this returns true; with 3 nests, 3 destroyed gives true and 2 gives
    /// false.
    /// </summary>
    public static bool WereAllDestroyedInCurrentLevel() {
        if (s_NumWaspNests <= 0)
            return true;

        return s_NumWaspNestsDestroyed >= s_NumWaspNests;
    }
    public static int NumNestsInCurrentLevel() {
        return s_NumWaspNests;
    }

    private static void OnLevelLoadedStatic() {
        s_NumWaspNests = 0;
        s_NumWaspNestsDestroyed = 0;
    }
}
