using UnityEngine;
using System;
using BishopAssetUtils;


/// <summary>
/// Handles game state and object state when the player interacts
/// with a collectible. Collectibles go through 3 states: unlocked, picked up,
/// or destroyed. Unlocked means the player has previously collected
/// the collectible, thus the collectible will go directly into fully unlocked state.
/// Next is picked up which means the player is currently carrying the collectible.
/// Finally a destroyed collectible means the player encountered the collectible,
/// but did not pick it up (e.g. trigger a collectible breaking free but died before actual pickup or
/// clicked on a breakabble collectible before trigger animation ended)
/// </summary>
public class Collectible : AbstractActivable
{
    #region Constants
    const string UNLOCKED_ANIM_PARAM = "IsUnlocked";
    const string PICKED_UP_ANIM_PARAM = "IsPickedUp";

    // Life Orb Collectibles
    const string ORB_FADE_OUT_ANIM_TRIGGER = "TurnIn";
    const int ORB_ANIM_LAYER = 0;
    #endregion

    // Properties
    public LevelCollectibleId id;

    public StoryData.CollectibleData info { get; private set; }

    // States
    public bool isUnlocked { get; private set; }
    public bool isPickedUp { get; private set; }


    [Header("Orb Collectibles")]
    public Transform orb;

    [Header("Kamloops Collectibles")]
    public bool activateKamloopOnPickUp = false;
    public AbstractActivable kamloop;
    public CollectibleSpriteSwapper kamloopSprite;

    Animator puOrbAnim;
    UnhandledOperation.Wrapper puOrbWaitOp; 

    // Cached value, we spawn the pickup sibling when we pick up the collectible
    TargetFollower pickedUpInstance;

    public AnimateOnContact animOnContact;
    public AnimateOnActivation animOnActivation;
    public BreakOnSpin breakable;
    public CollisionProxy trigger;

    // Utility
    public float influenceZone = 10f;

    public bool activateKamloopOnUnlock = true;

    [Header("Auto Activation")]
    public bool atEndOfAnim = true;

    // Event
    public static event Action<Collectible> onPickUp;
    public static event Action<Collectible> onUnlocked;


    // Animator ref - should be placed on root collectible object! Populated on awake
    public Animator anim { get; private set; }

    private void Awake()
    {
        anim = GetComponent<Animator>();
        puOrbWaitOp = new UnhandledOperation.Wrapper();
    }

    /// <summary>
    /// The animator bools are cleared first. The unlock check runs only after end of frame and
    /// after the save has loaded, so one frame always shows the locked state.
    /// </summary>
    void Start()
    {
        info = StoryData.GetCollectible(id.id);

        // By default set unlocked bools - the unlocked prop will update the bool this frame
        if (anim != null)
        {
            anim.SetBool(PICKED_UP_ANIM_PARAM, false);
            anim.SetBool(UNLOCKED_ANIM_PARAM, false);
        }

        if (kamloopSprite != null)
        {
            kamloopSprite.Refresh(id.id);
        }

        // Waiting for progression access to the save game data
        Singletons.gameUpdate.DoAtEndOfFrame(() =>
        {
            Singletons.saveGame.WaitUntilLoaded(() =>
            {
                // In a speed run, earlier progress is ignored and every collectible starts
                // collectable.
                bool isUnlocked = !Singletons.gameMode.isSpeedRun && Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(id.id);

                if (isUnlocked)
                {
                    Unlock(false);
                }
                else
                {
                    // Triggers are hooked up only for collectibles that are not yet unlocked. An
                    // unlocked one has nothing to react to.
                    RegisterTriggers();
                }
            });
        });

        // Track player death, we should eject a collectible from the player
        Singletons.noxState.onDeath += OnPlayerDeath;
    }

    /// <summary>
    /// The null check on noxState suggests the singleton may already be gone when objects are torn
    /// down.
    /// </summary>
    private void OnDestroy()
    {
        puOrbWaitOp.SafeCancel();

        UnregisterTriggers();

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= OnPlayerDeath;
        }
    }

    private void OnPlayerDeath()
    {
        //Kamloop collectibles is the only one that the player could die with in hand because of the hard difficulty.
        if (Singletons.gameMode.isSpeedRun && Singletons.gameMode.difficulty == EDifficulty.Hard && isUnlocked)
        {
            Singletons.saveGame.DieWithCollectible(this);
            EnablePickUp(); //This will restore any frames that have been deactivated.
            //We have to unregister and register because they both play the content of the collectible.
            UnregisterTriggers();
            RegisterTriggers();
        }
        else if (!isUnlocked)
        {
            // A carried but not yet unlocked collectible is dropped back into its place on death.
            if (isPickedUp)
            {
                Singletons.saveGame.DieWithCollectible(this);
                EnablePickUp();
            }
            else
            {
                // Determine if player was close enough when death occurred
                var myPos = transform.position.ToVector2();
                var noxPos = Singletons.noxController.transform.position.ToVector2();

                // Squared distances avoid a square root. An influenceZone of 10 gives a limit of
                // 100, so a death at distance 10 or less counts.
                var sqInfluenceZone = influenceZone * influenceZone;

                if (LightfallUtilities.IsApproxOrLess(LightfallUtilities.SqDistance(myPos, noxPos), sqInfluenceZone))
                {
                    Singletons.saveGame.DieNearCollectible(this);
                }
            }
        }
    }

    private void RegisterTriggers()
    {
        if (animOnContact != null)
        {
            if (atEndOfAnim)
            {
                animOnContact.onAnimationDone += Activate;
            }
            else
            {
                animOnContact.onAnimate += Activate;
            }
        }

        if (animOnActivation != null)
        {
            if (atEndOfAnim)
            {
                animOnActivation.onAnimationDone += Activate;
            }
            else
            {
                animOnActivation.onAnimate += Activate;
            }
        }

        if (breakable != null)
        {
            breakable.onInteract += OnBreak;
        }

        if (trigger != null)
        {
            trigger.onTriggerEnter2D += HandleTriggerEnter;
        }
    }

    /// <summary>
    /// Both the onAnimationDone and onAnimate subscriptions are removed whichever one atEndOfAnim
    /// chose, so this is correct in either mode.
    /// </summary>
    private void UnregisterTriggers()
    {
        if (animOnContact != null)
        {
            animOnContact.onAnimationDone -= Activate;
            animOnContact.onAnimate -= Activate;
        }

        if (animOnActivation != null)
        {
            animOnActivation.onAnimationDone -= Activate;
            animOnActivation.onAnimate -= Activate;
        }

        if (breakable != null)
        {
            breakable.onInteract -= OnBreak;
        }

        if (trigger != null)
        {
            trigger.onTriggerEnter2D -= HandleTriggerEnter;
        }
    }

    // When player dies with unlocked and picked up, reset to fresh story item, original state, ready to pick up
    private void EnablePickUp()
    {
        isPickedUp = false;
        isUnlocked = false;

        if (anim != null)
        {
            anim.SetBool(PICKED_UP_ANIM_PARAM, false);
            anim.SetBool(UNLOCKED_ANIM_PARAM, false);
        }

        if (animOnContact != null)
        {
            animOnContact.canActivate = true;
            animOnContact.DoReset();
        }

        if (animOnActivation != null)
        {
            animOnActivation.canActivate = true;
            animOnActivation.DoReset();
        }

        if (breakable != null)
        {
            breakable.Activate();
            breakable.DoReset();
        }

        if (trigger != null)
        {
            trigger.enabled = true;
        }

        // "Hide" the sibling (no need to destroy it, we have to restore easier before animation is complete)
        if (pickedUpInstance != null)
        {
            pickedUpInstance.isFollowing = false;
            pickedUpInstance.gameObject.SetActive(false);
        }

        // Life orb needs to reappear
        if (orb != null)
        {
            orb.gameObject.SetActive(true);
        }

        // Restore default state of kamloop
        if (kamloop != null)
        {
            var animOnAct = kamloop as AnimateOnActivation;
            if (animOnAct != null)
            {
                animOnAct.DoReset();
            }
        }
    }

    /// <summary>
    /// The collider on this object handles contact only when no CollisionProxy is assigned, so
    /// entry is not handled twice.
    /// </summary>
    void OnTriggerEnter2D(Collider2D col)
    {
        if (trigger == null)
        {
            HandleTriggerEnter(col);
        }
    }

    private void HandleTriggerEnter(Collider2D col)
    {
        if (col.CompareTag("Player"))
        {
            Activate();
        }
    }

    private void OnBreak(BreakOnSpin obj)
    {
        Activate();
    }


    public override void Activate()
    {
        // Kamloop collectibles skip the carried state and unlock straight away. Other types are
        // only picked up here and are unlocked later through Unlock.
        if (info.type == ECollectibleType.SimplePickUp)
        {
            Singletons.audio.PlaySound("Collectibles_KamloopBreakFree");
            Unlock();

            // Wait for load game data load
            Singletons.saveGame.WaitUntilLoaded(() =>
            {
                Singletons.saveGame.progression.Save(OnCollectiblesSaved);
            });

            // This is called after the Unlock above, which has already called
            // CollectNewCollectible for a new collectible, so a new kamloop reaches it twice in a
            // row.
            Singletons.saveGame.CollectNewCollectible(this, null);
        }
        else
        {
            Singletons.audio.PlaySound("Collectibles_Collect");
            PickUp();
        }
    }

    public void Unlock(bool isNewCollectible = true) 
    {
        Unlock(null, isNewCollectible);
    }

    public void Unlock(Checkpoint turnInCheckpoint, bool isNewCollectible = true)
    {
        // Triggers are removed even when already unlocked, so a repeat call still detaches all
        // input.
        UnregisterTriggers();

        if (isUnlocked)
        {
            return;
        }

        if (isNewCollectible) // Get colllectible Checkpoint set before save
        {
            // In a speed run, a collectible whose id is already recorded in the current
            // progression is not recorded again.
            if (!Singletons.gameMode.isSpeedRun || !Singletons.saveGame.progression.current.IsCollectibleUnlocked(info.id))
            {
                Singletons.saveGame.CollectNewCollectible(this, turnInCheckpoint);
            }
        }

        if (anim != null)
        {
            anim.SetBool(PICKED_UP_ANIM_PARAM, true);
            anim.SetBool(UNLOCKED_ANIM_PARAM, true);
        }

        // When life orb animation ends, hide object, we've transitioned to unlocked state
        if (puOrbAnim != null)
        {
            // puOrbAnim exists only if PickUp spawned the follower, and then pickedUpInstance is
            // set too. The callback hides the follower when the fade-out finishes.
            puOrbAnim.WaitForNextAnimation(ORB_ANIM_LAYER, null, () =>
            {
                pickedUpInstance.gameObject.SetActive(false);
            });
            puOrbAnim.SetTrigger(ORB_FADE_OUT_ANIM_TRIGGER);
            
        }

        // Activate Kamloop - probably some spike animation or turning off particles
        if (kamloop != null && activateKamloopOnUnlock)
        {
            kamloop.Activate();
        }

        // Stop showing, already shown, now detach from player
        StopCheckingForPickUp();

        isPickedUp = false;
        isUnlocked = true;

        // Events
        onUnlocked.SafeInvoke(this);
    }

    // Pick up state (states: Picked Up, Unlocked, Inactive, Default)
    public void PickUp()
    {
        // Picking up twice, or after unlock, does nothing, so the follower and the events are
        // produced only once.
        if (isUnlocked || isPickedUp)
        {
            return;
        }

        if (anim != null)
        {
            anim.SetBool(PICKED_UP_ANIM_PARAM, true);
        }

        {
            var prefab = StoryData.GetStoryData().orbCollectibleFollowerPrefab;

            // Create an orb and make it follow the player
            if (prefab != null && orb != null)
            {
                // The follower is spawned once and reused after a death reset. EnablePickUp only
                // deactivates it.
                if (pickedUpInstance == null)
                {
                    var compoCopy = Instantiate(prefab, orb.position, orb.rotation);
                    pickedUpInstance = compoCopy.GetComponentInHierarchy<TargetFollower>();
                    puOrbAnim = compoCopy.GetComponentInHierarchy<Animator>();
                }
                else
                {
                    pickedUpInstance.gameObject.SetActive(true);
                    pickedUpInstance.transform.position = orb.position;
                    pickedUpInstance.transform.rotation = orb.rotation;
                }

                pickedUpInstance.target = Singletons.noxController.transform;
                pickedUpInstance.isFollowing = true;
            }
        }

        // Activate Kamloop - probably some spike animation or turning off particles
        if (kamloop != null && activateKamloopOnPickUp)
        {
            kamloop.Activate();
        }

        // Show no longer needed - picked up, non-lock, state will release object to last target
        StopCheckingForPickUp();

        // The carried flag is set only after the visuals change, just before onPickUp, so
        // listeners see the final state.
        isPickedUp = true;

        // Events
        onPickUp.SafeInvoke(this);
    }


    void OnCollectiblesSaved(TelmeTra.ESaveResult result)
    {
        if (result != TelmeTra.ESaveResult.Success)
        {
        }
    }

    /// <summary>
    /// The orb is hidden and every pickup path is disabled, so nothing can activate the collectible
    /// again until EnablePickUp.
    /// </summary>
    void StopCheckingForPickUp()
    {
        if (orb != null)
        {
            orb.gameObject.SetActive(false);
        }

        if (animOnContact != null)
        {
            animOnContact.canActivate = false;
        }

        if (animOnActivation != null)
        {
            animOnActivation.canActivate = false;
        }

        if (breakable != null)
        {
            breakable.Deactivate();
        }

        if (trigger != null)
        {
            trigger.enabled = false;
        }
    }
}
