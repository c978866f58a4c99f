/*
 * Runs one collectible gem on an altar: when the player stands on it and gives input, the gem is
 * picked up and a follower copy trails Nox until the gems lock reports a turn-in. Pickup hides the
 * altar's gem, activates the follower, deactivates the altar and subscribes to
 * DivinityGemsLock.onTurnGemsIn. On turn-in, the handler unsubscribes, marks the gem turned in,
 * plays the follower's turn-in animation and then hides it. On death, a gem that was carried but
 * not turned in returns to the altar. Altar animator bools mirror the hover, pickup and turn-in
 * state throughout.
 */
using System;
using UnityEngine;

public class DivinityGemAltar : InputTrigger
{
    private const int ALTAR_ANIM_LAYER = 0;
    private const string START_ANIM_PARAM = "WasStarted";
    private const string HOVERED_ANIM_PARAM = "IsHovered";
    private const string PICKED_UP_ANIM_PARAM = "IsPickedUp";
    private const string TURNED_IN_ANIM_PARAM = "IsTurnedIn";

    /// <summary>
    /// Raised with this altar after a successful pickup, once the follower is set up and the altar
    /// has deactivated itself.
    /// </summary>
    public static event Action<DivinityGemAltar> onGemPickedUp;

    private const int GEM_ANIM_LAYER = 0;
    private const string GEM_TURN_IN_ANIM_TRIGGER = "TurnIn";

    public ELightFallDivinity divinity;
    public Transform gemInHierarchy;
    public GameObject gemFollowerPrefab;

    public Animator altarAnim;

    public bool isEnabledOnStart = true;

    public bool wasGemPickedUp { get; private set; }
    public bool wasGemTurnedIn { get; private set; }
    /// <summary>
    /// The follower is instantiated on the first pickup and then reused: later pickups reactivate
    /// and reposition it, and reset or turn-in only deactivate it.
    /// </summary>
    GameObject gemFollowerGo;
    TargetFollower gemFollowerInstance;
    Animator gemFollowerAnim;
    /// <summary>
    /// Holds the wait for the gem's turn-in animation that OnTurnGemsIn starts; OnDestroy cancels
    /// it.
    /// </summary>
    UnhandledOperation.Wrapper gemAnimWaitOp;

    protected override void Awake()
    {
        base.Awake();

        wasGemPickedUp = false;
        wasGemTurnedIn = false;

        if (altarAnim == null)
        {
            altarAnim = this.GetComponentInHierarchy<Animator>();
        }

        // Created here so OnDestroy can cancel it even if no turn-in ever happened.
        gemAnimWaitOp = new UnhandledOperation.Wrapper();
    }

    protected override void Start()
    {
        base.Start();

        // Enable only if set to enabled on start
        if (!isEnabledOnStart)
        {
            Deactivate();
        }
        else
        {
            Activate();
        }
    }

    protected override void OnDestroy()
    {
        gemAnimWaitOp.SafeCancel();

        base.OnDestroy();
    }

    protected override void ResetOnDeath()
    {
        base.ResetOnDeath();

        // Was pickup never done successfully?
        if (!wasGemTurnedIn)
        {
            // A gem that was carried but not turned in is put back: the altar's gem reappears, the
            // pickup flag and animation clear, and the altar reactivates if it started enabled.
            wasGemPickedUp = false;

            if (altarAnim != null)
            {
                altarAnim.SetBool(PICKED_UP_ANIM_PARAM, false);
            }
            if (gemInHierarchy != null)
            {
                gemInHierarchy.gameObject.SetActive(true);
            }
            if (isEnabledOnStart)
            {
                Activate();
            }
        }

        // Runs whether or not the gem was turned in, so the altar stops listening for the lock and
        // any follower stops trailing Nox and is hidden.
        DivinityGemsLock.onTurnGemsIn -= OnTurnGemsIn;
        if (gemFollowerInstance != null)
        {
            gemFollowerInstance.target = null;
            gemFollowerInstance.isFollowing = false;
        }
        if (gemFollowerGo != null)
        {
            gemFollowerGo.SetActive(false);
        }
    }

    public override void Activate()
    {
        base.Activate();
        // Plays the platform sound right away if Nox is already standing on the altar when it
        // activates.
        if (isHovering)
        {
            Singletons.audio.PlaySound("Divinities_PlatformTrigger_Standalone");
        }
        if (altarAnim != null)
        {
            altarAnim.SetBool(START_ANIM_PARAM, true);
            altarAnim.SetBool(HOVERED_ANIM_PARAM, isHovering);
        }
    }

    public override void Deactivate()
    {
        base.Deactivate();
        if (altarAnim != null)
        {
            altarAnim.SetBool(HOVERED_ANIM_PARAM, false);
            // Once the gem has been picked up or turned in, START stays true so the altar keeps
            // its started look while inactive.
            if (!wasGemPickedUp && !wasGemTurnedIn)
            {
                altarAnim.SetBool(START_ANIM_PARAM, false);
            }
        }
    }

    protected override void Hover()
    {
        // The sound plays only when the altar can trigger and isHovering was false, read before
        // base.Hover is called.
        if (canTrigger && !isHovering)
        {
            Singletons.audio.PlaySound("Divinities_PlatformTrigger_Standalone");
        }
        base.Hover();
        if (altarAnim != null)
        {
            // The hover highlight shows only while the altar can currently trigger.
            altarAnim.SetBool(HOVERED_ANIM_PARAM, canTrigger);
        }
    }

    protected override void StopHovering()
    {
        base.StopHovering();
        if (altarAnim != null)
        {
            altarAnim.SetBool(HOVERED_ANIM_PARAM, false);
        }
    }

    protected override bool CanProcessTriggerEnter(Collider2D col)
    {
        // Pickup needs a Player contact while the lock is still open and this altar's gem is
        // neither carried nor turned in.
        return !DivinityGemsLock.wasDone && !wasGemTurnedIn && !wasGemPickedUp && col.CompareTag("Player");
    }

    protected override bool CanProcessTriggerExit(Collider2D col)
    {
        return col.CompareTag("Player");
    }

    protected override void OnInputTrigger()
    {
        // Same guard as CanProcessTriggerEnter, applied again when the input arrives.
        if (DivinityGemsLock.wasDone || wasGemPickedUp || wasGemTurnedIn)
        {
            return;
        }

        wasGemPickedUp = true;
        Singletons.audio.PlaySound("DivinityGem_PickUp");
        MakeGemFollowNox();

        // Disable on pickup, to avoid possibly turning it on and off repeatedly
        Deactivate();

        // Listen to turn-in event
        DivinityGemsLock.onTurnGemsIn += OnTurnGemsIn;

        onGemPickedUp.SafeInvoke(this);
    }

    private void MakeGemFollowNox()
    {
        // Without both a follower prefab and the altar's gem, no follower appears and the gem
        // stays visible, although the caller still sets wasGemPickedUp.
        if (gemFollowerPrefab != null && gemInHierarchy != null)
        {
            if (gemFollowerGo == null)
            {
                gemFollowerGo = Instantiate(gemFollowerPrefab, gemInHierarchy.transform.position, gemInHierarchy.transform.rotation);
                gemFollowerInstance = gemFollowerGo.GetComponentInHierarchy<TargetFollower>();
                gemFollowerAnim = gemFollowerGo.GetComponentInHierarchy<Animator>();
            }
            else
            {
                gemFollowerGo.SetActive(true);
                gemFollowerGo.transform.position = gemInHierarchy.transform.position;
                gemFollowerGo.transform.rotation = gemInHierarchy.transform.rotation;
            }

            if (gemFollowerInstance != null)
            {
                gemFollowerInstance.target = Singletons.noxController.transform;
                gemFollowerInstance.isFollowing = true;
            }

            gemInHierarchy.gameObject.SetActive(false);
            if (altarAnim != null)
            {
                altarAnim.SetBool(PICKED_UP_ANIM_PARAM, true);
            }
        }
    }

    /// <summary>
    /// A repeated call returns at the wasGemTurnedIn check; numGemsTurnedIn is not read.
    /// </summary>
    private void OnTurnGemsIn(DivinityGemsLock obj, int numGemsTurnedIn)
    {
        // Whether the gem was turned in by this altar's gem or not, deactivate this altar once this is called
        DivinityGemsLock.onTurnGemsIn -= OnTurnGemsIn;

        if (wasGemTurnedIn)
        {
            return;
        }

        wasGemTurnedIn = true;

        if (altarAnim != null)
        {
            altarAnim.SetBool(TURNED_IN_ANIM_PARAM, true);
        }

        // Hides the follower rather than destroying it, so MakeGemFollowNox can reuse it.
        System.Action DestroyGem = () =>
        {
            if (gemFollowerInstance != null)
            {
                gemFollowerInstance.target = null;
                gemFollowerInstance.isFollowing = false;
            }
            if (gemFollowerGo != null)
            {
                gemFollowerGo.SetActive(false);
            }
        };

        // Make gem go away
        if (gemFollowerAnim != null)
        {
            // The wait is registered before the trigger is set, and DestroyGem runs when it
            // completes; without an animator the gem is hidden at once.
            gemAnimWaitOp = gemFollowerAnim.WaitForNextAnimation(GEM_ANIM_LAYER, null, DestroyGem);
            gemFollowerAnim.SetTrigger(GEM_TURN_IN_ANIM_TRIGGER);
        }
        else
        {
            DestroyGem();
        }
    }
}
