/*
 * Base for platforms and objects that Mictlan's siphon can swallow and later return.
 * NotifyOfUpcomingDeactivation plays a vanish sound and, where an animator and disable trigger
 * exist, waits for the vanish animation before invoking the caller's callback.
 * DeactivateSiphonable hides the object, and ActivateSiphonable shows it again with an optional
 * respawn trigger. Subclasses change the behaviour through the protected _Internal hooks and
 * CanBeSiphoned. One stored wait operation is cancelled whenever the object is shown, hidden or
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using TelmeTra.CharacterNavigation;

public class MictlanSiphonObject : DynamicNavigationArea
{
    public const int ANIM_LAYER = 0;

    public enum EType
    {
        RegularPlatform,
        LargePlatform,
        CrystalPlatform,
        SlimyPlatform,
        Other,
    }

    /// <summary>
    /// Cached once; GetValues returns all five members in value order.
    /// </summary>
    public static readonly EType[] s_AllTypes = (EType[])System.Enum.GetValues(typeof(EType));

    public EType platformType;

    public string disableAnimTrigger = string.Empty;
    public string respawnAnimTrigger = string.Empty;
    /// <summary>
    /// Latch that lets NotifyOfUpcomingDeactivation run only once; ActivateSiphonable and
    /// DeactivateSiphonable both clear it.
    /// </summary>
    private bool wasNotifiedOfDeactivation;
    private List<Renderer> renderers;

    private UnhandledOperation.Wrapper animWaitOp;

    public Animator cachedAnimator { get; private set; }

    protected virtual void Awake()
    {
        wasNotifiedOfDeactivation = false;
        cachedAnimator = this.GetComponentInHierarchy<Animator>();
        renderers = this.GetComponentsInHierarchy<Renderer>();
        animWaitOp = new UnhandledOperation.Wrapper();
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnDestroy()
    {
        animWaitOp.SafeCancel();
        base.OnDestroy();
    }

    public LightFallRect GetBounds()
    {
        LightFallRect rect = new LightFallRect();
        // Start at 1 as we assume the 0 index is the root node
        if (renderers.Count > 0)
        {
            // With zero or one renderer, or none enabled, the loop adds nothing and the new
            // LightFallRect is returned unchanged.
            for (int i = 1; i < renderers.Count; i++)
            {
                if (renderers[i] != null && renderers[i].enabled)
                {
                    rect.Encapsulate(renderers[i].bounds);
                }
            }
        }
        return rect;
    }

    public bool WasNotifiedOfDeactivation()
    {
        return wasNotifiedOfDeactivation;
    }

    public virtual bool DamageMictlanOnSwallow() { return false; }

    public virtual bool CanBeSiphoned()
    {
        // Default rule: siphonable only while this component is active and enabled; subclasses may
        // refuse outright.
        return isActiveAndEnabled;
    }

    // When the siphoned entity comes back
    public void ActivateSiphonable()
    {
        wasNotifiedOfDeactivation = false;
        ActivateSiphonable_Internal();
    }

    // When the siphoned entity comes back
    protected virtual void ActivateSiphonable_Internal()
    {
        // Important so that the animation is not messed up by the old wait operations that are still detached
        animWaitOp.SafeCancel();
        // Reactivating first matters: the isActiveAndEnabled check below would fail on an inactive
        // object and the respawn trigger would be skipped.
        gameObject.SetActive(true);
        if (!string.IsNullOrEmpty(respawnAnimTrigger) &&
            cachedAnimator != null && cachedAnimator.isActiveAndEnabled)
        {
            cachedAnimator.SetTrigger(respawnAnimTrigger);
        }
    }

    // When the siphoned entity disappears into the stomach
    public void DeactivateSiphonable()
    {
        wasNotifiedOfDeactivation = false;
        DeactivateSiphonable_Internal();
    }

    // When the siphoned entity disappears into the stomach
    protected virtual void DeactivateSiphonable_Internal()
    {
        animWaitOp.SafeCancel();
        // Cancelling the wait keeps a pending vanish callback from firing for an object that is
        // already hidden.
        gameObject.SetActive(false);
    }

    public void NotifyOfUpcomingDeactivation(System.Action onReadyToDeactivate)
    {
        if (wasNotifiedOfDeactivation)
        {
            return;
        }

        wasNotifiedOfDeactivation = true;

        NotifyOfUpcomingDeactivation_Internal(onReadyToDeactivate);
    }

    protected virtual void NotifyOfUpcomingDeactivation_Internal(System.Action onReadyToDeactivate)
    {
        Singletons.audio.PlaySound("Mictlan_PlatformVanish");

        // Need to start a wait operation to notify when to deactivate
        if (!string.IsNullOrEmpty(disableAnimTrigger) &&
            cachedAnimator != null && cachedAnimator.isActiveAndEnabled)
        {
            // Any earlier wait is cancelled before the new one replaces it in animWaitOp.
            animWaitOp.SafeCancel();
            animWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, onReadyToDeactivate);
            cachedAnimator.SetTrigger(disableAnimTrigger);
        }
        else
        {
            // Without a disable trigger or an active animator, the callback runs immediately, so
            // the caller is notified either way.
            onReadyToDeactivate.SafeInvoke();
        }
    }
}
