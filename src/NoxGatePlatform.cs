/*
 * Switches one gate platform on while the helper object's navigation bounds overlap its
 * materialisation trigger, and off again after a delay once they no longer do. FixedUpdate drives
 * the state: Activate cancels any pending delayed deactivation, and ActivateInternal holds off
 * while Nox overlaps the platform, retrying each fixed step. Every real change goes through
 * HandleStateChange, which plays a sound and flips the animator flag. When the next animation
 * exits, or at once with no animator, it runs OnStateChanged to toggle the nav area and notify
 * listeners such as the parent group.
 */
using System;
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class NoxGatePlatform : MonoBehaviour
{
    #region Event
    public event Action<NoxGatePlatform> onStateChanged;
    #endregion

    #region Public Fields
    [Header("Nox Platform")]
    public float deactivationDelay = 5f;
    /// <summary>
    /// When false, isBloxInRange is never refreshed here, so FixedUpdate keeps acting on its last
    /// value.
    /// </summary>
    public bool checkBloxEveryFrame = true;
    #endregion

    #region Serialized Fields
    [SerializeField] private BoxCollider2D materializationTrigger;
    #endregion

    #region Animation Constants
    private const int ANIM_LAYER = 0;
    private const string ACTIVE_ANIM_PARAM = "IsActive";
    #endregion

    #region Properties
    public bool isPlatformActive { get; private set; }
    public bool isBloxInRange { get; private set; }
    #endregion

    #region Cached Components
    public Animator cachedAnimator { get; private set; }
    public DynamicNavigationArea cachedNavArea { get; private set; }
    public NoxGatePlatformGroup parent { get; private set; }
    #endregion

    #region Private Fields
    /// <summary>
    /// Set when activation was requested while Nox overlapped the platform; FixedUpdate then
    /// retries ActivateInternal every step instead of checking range.
    /// </summary>
    private bool isWaitingForNoxToStopOverlapping;
    private TimerWrapper deactivationTimer;
    private UnhandledOperation.Wrapper animOp;
    #endregion

    #region Unity Events
    private void Awake()
    {
        cachedAnimator = this.GetComponentInHierarchy<Animator>();
        cachedNavArea = this.GetComponentInHierarchy<DynamicNavigationArea>();
        parent = this.GetParent<NoxGatePlatformGroup>();

        deactivationTimer = new TimerWrapper();
        animOp = new UnhandledOperation.Wrapper();
    }

    private void Start()
    {
        // isPlatformActive starts false, so this only clears the waiting flag; the nav area is
        // switched off explicitly below because no state change runs.
        Deactivate(false);
        if (cachedNavArea != null)
        {
            cachedNavArea.SetActive(false);
        }
        
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }
    
    private void OnDestroy()
    {
        deactivationTimer.SafeCancel();
        animOp.SafeCancel();

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }
    #endregion

    private void ResetOnDeath()
    {   
        deactivationTimer.SafeCancel();
        animOp.SafeCancel();
        Deactivate(false);
    }

    private void CheckIfBloxIsInRange()
    {
        if (Singletons.noxBlox == null || Singletons.noxBlox.blox == null || cachedNavArea == null || materializationTrigger == null)
        {
            isBloxInRange = false;
            return;
        }

        // While the helper object is in Nothing mode it never materialises platforms.
        if (Singletons.noxBlox.blox.controlMode == BloxControlMode.Nothing)
        {
            isBloxInRange = false;
            return;
        }
        
        LightFallRect bloxBounds = Singletons.noxBlox.blox.navArea.area.GetBounds();
        isBloxInRange = bloxBounds.Overlaps((LightFallRect)materializationTrigger.bounds, 0f);
    }

    private void FixedUpdate()
    {
        if (isWaitingForNoxToStopOverlapping)
        {
            ActivateInternal();
        }
        else
        {
            if (checkBloxEveryFrame) CheckIfBloxIsInRange();

            if (isBloxInRange)
                Activate();
            else
                Deactivate(true);
        }
    }
    
    public void Activate()
    {
        // Cancelling first means that coming back into range during the deactivation delay keeps
        // the platform on.
        deactivationTimer.SafeCancel();
        // Don't activate twice in a row
        if (isPlatformActive)
            return;
        
        ActivateInternal();
    }

    private void ActivateInternal()
    {
        if (OverlapsWithNox())
        {
            isWaitingForNoxToStopOverlapping = true;
            isPlatformActive = false;
        }
        else
        {
            isWaitingForNoxToStopOverlapping = false;
            isPlatformActive = true;
            HandleStateChange();
        }
    }

    public void Deactivate()
    {
        Deactivate(false);
    }

    private void Deactivate(bool withTimer)
    {
        // Clearing this before the early return also aborts an activation that was waiting for Nox
        // to move away, even though the platform is still inactive.
        isWaitingForNoxToStopOverlapping = false;
        // Don't deactivate twice in a row
        if (!isPlatformActive)
            return;

        if (withTimer)
        {
            // Don't restart a running timer
            if (deactivationTimer.IsRunningSafe())
                return;

            // The timer is started only once per out-of-range spell, so with deactivationDelay 5
            // the platform turns off 5 seconds after the first step the blox left range, unless
            // Activate cancels it first.
            deactivationTimer.StartAutoTimer(deactivationDelay, DeactivateInternal, true, GameUpdate.ETimerType.Time);
        }
        else
        {
            deactivationTimer.SafeCancel();            
            DeactivateInternal();
        }
    }
    
    private void DeactivateInternal()
    {
        isPlatformActive = false;
        isWaitingForNoxToStopOverlapping = false;
        HandleStateChange();
    }


    private void HandleStateChange()
    {
        // Cancelling the previous wait stops an earlier transition's exit callback from firing a
        // second OnStateChanged.
        animOp.SafeCancel();

        //Play/Stop SFXS
        if (isPlatformActive)
        {
            Singletons.audio.PlaySound("NoxPlatform_Spawn");
        }
        else
        {
            Singletons.audio.PlaySound("NoxPlatform_Despawn");
        }

        if (cachedAnimator != null)
        {
            // The wait is registered before the parameter changes, and OnStateChanged runs on its
            // exit.
            animOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, onExit: OnStateChanged);
            cachedAnimator.SetBool(ACTIVE_ANIM_PARAM, isPlatformActive);
        }
        else
            OnStateChanged();
    }
    
    private void OnStateChanged()
    {
        if (cachedNavArea != null)
        {
            // A platform inside a group only switches its own nav area off; turning it on is left
            // to the group's combined area, which listens to onStateChanged.
            if (parent == null || !isPlatformActive)
            {
                cachedNavArea.SetActive(isPlatformActive);
            }
        }
        
        onStateChanged.SafeInvoke(this);
    }

    /// <summary>
    /// Returns whether Nox's collider overlaps the area of the platform.
    /// </summary>
    /// <returns></returns>
    public bool OverlapsWithNox()
    {
        if (cachedNavArea.wasInit && cachedNavArea.area != null)
        {
            LightFallRect noxRect = (LightFallRect)Singletons.noxController.cachedCollider.bounds;
            LightFallRect platRect = cachedNavArea.area.GetBounds();

            return noxRect.Overlaps(platRect, 0f);
        }
        return false;
    }
}
