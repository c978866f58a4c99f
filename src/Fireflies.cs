/*
 * Keeps the fireflies trailing the player character and, when a point of interest of the Fireflies
 * type activates, either attaches them to it directly or eases them toward it. When that point of
 * interest completes, they go back to following the player. Start records the inspector follow
 * zone and offset so that FollowNox can restore them after a point of interest has zeroed them.
 * Every state change goes through the state property, which updates the animator bools only when
 * the value actually differs. Touching the Player tag while following plays an interact trigger,
 * throttled by a cooldown timer.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Fireflies : TargetFollower
{
    #region Const Fields

    private const string IS_MOVING_TO_POI_ANIM_PARAM = "IsMovingToPOI";
    private const string IS_AT_POI_ANIM_PARAM = "IsAtPOI";

    private const string INTERACT_WITH_NOX_ANIM_TRIGGER = "Interact";

    #endregion

    #region Types

    public enum EState
    {
        FollowNox, MovingToPOI, AtPOI
    }

    #endregion

    #region Inspector Variables
    [Header("Fireflies")]
    public float noxInteractionCooldown = 2f;
    public ETweenFunctions poiInterpolationMethod = ETweenFunctions.QuadEaseOut;
    public float poiInterpolationTime = 1f;

    public bool followPOI = false;
    #endregion

    #region Non-Inspector Variables

    private EState stateInternal = EState.FollowNox;
    private Vector2 initialNoMoveZone;
    private Vector2 initialOffet;
    private TimerWrapper interactionCooldown;

    #endregion

    #region Properties

    /// <summary>
    /// The setter skips the animator refresh when the value is unchanged, so code that writes
    /// stateInternal directly must call RefreshAnimationBasedOnCurrentState itself.
    /// </summary>
    public EState state {
        get {
            return stateInternal;
        }

        protected set {
            if(value != stateInternal) {
                stateInternal = value;
                RefreshAnimationBasedOnCurrentState();
            }
        }
    }

    public Animator cachedAnimator { get; private set; }

    #endregion

    #region Main Methods

    protected virtual void Awake()
    {
        cachedAnimator = LightfallExtensions.GetComponentInHierarchy<Animator>(this);

        interactionCooldown = new TimerWrapper();
    }

	protected override void Start()
	{
		base.Start();
        // These copies are the only source FollowNox restores from, because OnActivatePOI with
        // followPOI overwrites noMoveZone and offset with zero.
        initialNoMoveZone = noMoveZone;
        initialOffet = offset;
        
        // Writing the field directly makes FollowNox's state assignment a no-op, so the explicit
        // refresh below is what syncs the animator on startup.
        stateInternal = EState.FollowNox;
        StopFollowingAndMoveToNox();
        FollowNox();
        RefreshAnimationBasedOnCurrentState();

        Singletons.noxState.onDeathTeleport += ResetOnDeath;

        // These events are static, so every Fireflies instance hears every point of interest, and
        // the type check in each handler filters them.
        PointOfInterest.onActivation += OnActivatePOI;
        PointOfInterest.onCompletion += OnCompletePOI;
	}

    protected override void OnDestroy()
    {
        interactionCooldown.SafeCancel();

        // Guarded because noxState may already be null at teardown, whereas Start subscribes
        // without a check.
        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;

        PointOfInterest.onActivation -= OnActivatePOI;
        PointOfInterest.onCompletion -= OnCompletePOI;

        base.OnDestroy();
    }

    /// <summary>
    /// Snaps to the player's position and resumes following, dropping any pending interaction
    /// cooldown and any queued interact trigger.
    /// </summary>
    private void ResetOnDeath()
    {
        interactionCooldown.SafeCancel();

        StopFollowingAndMoveToNox();
        FollowNox();

        if (cachedAnimator != null && cachedAnimator.isActiveAndEnabled)
            cachedAnimator.ResetTrigger(INTERACT_WITH_NOX_ANIM_TRIGGER);
    }

    private void OnActivatePOI(PointOfInterest poi)
    {
        if(poi.type == EPointOfInterestType.Fireflies) {
            // Attaches straight to the point of interest with zero zone and offset and skips
            // MovingToPOI entirely.
            if(followPOI) {
                target = poi.transform;
                noMoveZone = Vector2.zero;
                offset = Vector2.zero;
                isFollowing = true;

                state = EState.AtPOI;
            } else {
                var metaData = poi.metaData as FirefliesPOIMetaData;
                // A FirefliesPOIMetaData lerpTime overrides the inspector time, and any other or
                // absent metadata falls back to poiInterpolationTime.
                float usedLerpTime = metaData != null ? metaData.lerpTime : poiInterpolationTime;
                EaseOutTo(poi.transform.position, OnReachedPOI, poiInterpolationMethod, usedLerpTime);
                isFollowing = false;

                state = EState.MovingToPOI;
            }
        }
    }

    private void OnCompletePOI(PointOfInterest poi)
    {
        if(poi.type == EPointOfInterestType.Fireflies) {
            // Completion is ignored while already following the player, but it is accepted for any
            // Fireflies point of interest, not only the one being visited.
            if(state == EState.MovingToPOI || state == EState.AtPOI) {
                StopEasingOut();
                FollowNox();
            }
        }
    }

    private void OnReachedPOI(TargetFollower obj, bool success)
    {
        // A failed ease leaves the state at MovingToPOI until a completion or a death reset.
        if(success) {
            state = EState.AtPOI;
        }        
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        // Interaction happens only while following the player and outside the cooldown window
        // started by InteractWithNox.
        if (state == EState.FollowNox &&
            !interactionCooldown.IsRunningSafe() &&
            col.CompareTag("Player")) {
            InteractWithNox();
        }
    }

    private void InteractWithNox()
    {
        if (cachedAnimator != null && cachedAnimator.isActiveAndEnabled)
            cachedAnimator.SetTrigger(INTERACT_WITH_NOX_ANIM_TRIGGER);

        // While this timer runs, IsRunningSafe makes OnTriggerEnter2D skip further interactions
        // for noxInteractionCooldown seconds.
        interactionCooldown.StartAutoTimer(noxInteractionCooldown, null, true, GameUpdate.ETimerType.Time);
    }

    private void StopFollowingAndMoveToNox()
    {
        isFollowing = false;
        Vector3 newPos = Singletons.noxController.transform.position;
        // Keeps the fireflies' own depth and copies only the player's x and y.
        newPos.z = transform.position.z;
        transform.position = newPos;
    }

    private void FollowNox()
    {
        target = Singletons.noxController.transform;
        noMoveZone = initialNoMoveZone;
        offset = initialOffet;
        isFollowing = true;

        state = EState.FollowNox;
    }

    private void RefreshAnimationBasedOnCurrentState()
    {
        if (cachedAnimator != null && cachedAnimator.isActiveAndEnabled) {
            cachedAnimator.SetBool(IS_MOVING_TO_POI_ANIM_PARAM, state == EState.MovingToPOI);
            // IsAtPOI is also true while moving, so during MovingToPOI both bools are set.
            cachedAnimator.SetBool(IS_AT_POI_ANIM_PARAM, state == EState.AtPOI || state == EState.MovingToPOI);
        }
    }

    #endregion
}
