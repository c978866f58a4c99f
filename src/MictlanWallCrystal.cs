/*
 * Crystal hidden in a wall that becomes breakable once Expose is called. A spinning Blox touching
 * an exposed, unbroken crystal breaks its shell, hands it to Mictlan through AddSiphonable, shakes
 * the camera and raises onShellBroken. Enter and stay contacts from triggers and collisions all
 * run the same check. Being swallowed restores it behind the wall instead of hiding it, it reports
 * itself as not siphonable, and it answers the vanish notice at once without animation. Animator
 * bools are re-sent from isExposed and wasShellBroken after every state change.
 */
using UnityEngine;

public class MictlanWallCrystal : MictlanSiphonObject
{
    public const string EXPOSED_ANIM_PARAM = "IsExposed";
    public const string BROKEN_ANIM_PARAM = "IsBroken";

    public static event System.Action<MictlanWallCrystal> onShellBroken;

    public bool isExposed { get; private set; }
    public bool wasShellBroken { get; private set; }

    [SerializeField]
    private CameraShakeParams breakShake = new CameraShakeParams();

    /// <summary>
    /// Static, so every crystal shares the one Mictlan found by the first Start that needs it.
    /// </summary>
    private static Mictlan mictlan;
    private TransformData initialTransform;

    protected override void Awake()
    {
        base.Awake();
        isExposed = false;
        wasShellBroken = false;
        initialTransform = new TransformData();
        // Captured in Awake so that RestoreBehindWall can return the crystal to its placed
        // transform.
        initialTransform.SetFromTransform(transform, true, true, false);
    }

    protected override void Start()
    {
        base.Start();

        if (mictlan == null)
        {
            mictlan = Object.FindObjectOfType<Mictlan>();
        }

        if (cachedAnimator != null)
        {
            cachedAnimator.SetBool(EXPOSED_ANIM_PARAM, isExposed);
            cachedAnimator.SetBool(BROKEN_ANIM_PARAM, wasShellBroken);
        }
    }

    protected override void OnDestroy()
    {
        breakShake.Stop();
        base.OnDestroy();
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        HandleCollisionEnter(col);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        HandleCollisionEnter(col.collider);
    }

    private void HandleCollisionEnter(Collider2D col)
    {
        // Only an exposed crystal with an intact shell can break; later contacts do nothing.
        if (!isExposed || wasShellBroken)
        {
            return;
        }

        if (Singletons.noxBlox.blox.IsBloxInstanceSpinning(col))
        {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Destructible_MictlanCrystal, EInteractionMode.Destroy);

            wasShellBroken = true;
            if (mictlan != null)
            {
                mictlan.AddSiphonable(this);
            }

            if (cachedAnimator != null)
            {
                cachedAnimator.SetBool(EXPOSED_ANIM_PARAM, isExposed);
                cachedAnimator.SetBool(BROKEN_ANIM_PARAM, wasShellBroken);
            }

            breakShake.Start();

            onShellBroken.SafeInvoke(this);
        }
    }

    private void OnTriggerStay2D(Collider2D col)
    {
        HandleCollisionStay(col);
    }

    private void OnCollisionStay2D(Collision2D col)
    {
        HandleCollisionStay(col.collider);
    }

    private void HandleCollisionStay(Collider2D col)
    {
        // Stay contacts run the same check, so a spinning Blox already touching the crystal when
        // it becomes exposed still breaks it.
        HandleCollisionEnter(col);
    }

    public void Expose()
    {
        isExposed = true;

        if (cachedAnimator != null)
        {
            cachedAnimator.SetBool(EXPOSED_ANIM_PARAM, isExposed);
            cachedAnimator.SetBool(BROKEN_ANIM_PARAM, wasShellBroken);
        }
    }

    public void RestoreBehindWall()
    {
        isExposed = false;
        wasShellBroken = false;
        breakShake.Stop();

        initialTransform.ApplyToTransform(transform);

        if (cachedAnimator != null)
        {
            cachedAnimator.SetBool(EXPOSED_ANIM_PARAM, isExposed);
            cachedAnimator.SetBool(BROKEN_ANIM_PARAM, wasShellBroken);
        }
    }

    public override bool DamageMictlanOnSwallow() { return false; }

    public override bool CanBeSiphoned()
    {
        return false;
    }

    protected override void ActivateSiphonable_Internal()
    {
        // Only spit back out when it breaks
    }

    protected override void DeactivateSiphonable_Internal()
    {
        // Being swallowed sends the crystal back behind the wall with its shell restored, ready to
        // be exposed again.
        RestoreBehindWall();
    }

    protected override void NotifyOfUpcomingDeactivation_Internal(System.Action onReadyToDeactivate)
    {
        // No vanish animation or sound here: the callback fires immediately.
        onReadyToDeactivate.SafeInvoke();
    }
}
