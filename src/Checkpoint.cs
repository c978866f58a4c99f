/*
 * Turns a trigger zone into a respawn checkpoint that the player activates by touching it, and
 * that also turns in carried collectibles and plays teleport animations. Start disables most
 * checkpoints on Hard, builds a stack of collectible displays under collectiblesSocket, and raises
 * the checkpoint above the ground by an amount that grows with the number of collectibles in the
 * level. Activation runs from OnTriggerEnter2D through TriggerActivationIfAppropriate into
 * Activate, which picks a mode, drives the Animator and tells noxState which checkpoint is the
 * respawn point. Static fields share the highest activated id, the computed height and the sorted
 * collectible list across the checkpoints of a level until OnLevelUnloaded resets them.
 */
using System.Collections.Generic;
using UnityEngine;
using TelmeTra.CharacterNavigation;
using DG.Tweening;
using System;

public class Checkpoint : MonoBehaviour {
	public enum EActivationMode {
		Default,
		Collect,
		Teleport
	}

    /// <summary>
    /// Static events fire for any checkpoint, while instance events concern only this one.
    /// onActivationClap is raised directly for non-default initial activations and otherwise from
    /// the animation's Clap event.
    /// </summary>
    public static event Action<Checkpoint> onInitialActivation;
    public static event Action<Checkpoint> onCollect;
    public event Action onActivationClap;
    public event Action onTeleport;

    /// <summary>
    /// Pairs a collectible's display with the background object it was instantiated under. The
    /// display is reassigned when a slot is reused for a different collectible id.
    /// </summary>
    private class CollectibleInfo {
        public CollectibleLevelDisplay display;
        public GameObject background;

        public CollectibleInfo(CollectibleLevelDisplay d, GameObject bg) {
            display = d;
            background = bg;
        }
    }

    private const float BASE_CHECKPOINT_HEIGHT = -1.5f;
    private const float CHECKPOINT_HEIGHT_CAST_DIST = 100.0f;
    /// <summary>
    /// Shared by the checkpoints of a level: the id of the last checkpoint counted as initial, and
    /// the computed ground height. The starting -2.5 sits below BASE_CHECKPOINT_HEIGHT, so the
    /// first ApplyHeightToCheckpoint recomputes it. OnLevelUnloaded restores both values.
    /// </summary>
    private static int s_HighestCheckpointId = -1;
    private static float s_HeightFromGround = -2.5f;
    /// <summary>
    /// Reused by every ground raycast to avoid allocating lists, and cleared before each cast.
    /// </summary>
    private static List<NavPoint> s_PointsBuffer = new List<NavPoint>();
    private static List<int> s_GridIndicesBuffer = new List<int>();
    public float pixelsPerMeterOnRespawn = 75.0f;
    //Used for calculating the checkpoint's height based on the number of collectibles in the zone. This is multiplied by the number of collectibles in the checkpoint's zone to calculate the height.
    public float yOffsetBetweenCollectibles = -0.5f;
    [HideInInspector]
    public bool canNoxTrigger = true;

    private const int ANIM_LAYER = 0;
    private const string ANIM_ACTIVATION_TRIGGER = "Activate";
    private const string ANIM_COLLECT_TRIGGER = "Collect";
    private const string ANIM_TELEPORT_TRIGGER = "Teleport";
    private const string ANIM_CARRYING_COLLECTIBLE_PARAM = "IsCarryingCollectibles";
    private const string ANIM_WAS_ACTIVATED_PARAM = "WasActivated";

    private static List<StoryData.CollectibleData> s_CollectiblesForLevel = null;
    private static ELevel s_Level;
    private static bool s_IsRegisteredToLevelUnloaded = false;
    private static Checkpoint s_LastActivatedCheckpoint = null;

    public Animator animator;
    public AnimationEventProxy animEventProxy;
    public bool keepInHardMode;
    public int id;
    public bool isTeleporterOnly;
    public Transform collectiblesSocket;
    public float yOffsetFromCollectibleBg;
    public bool doNotRepositionForCollectibles;
    public Transform overrideGroundHeight;
    public bool canReactivate;

    [Header("Collectible Preview")]
    public ScrollingText collectiblePreviewText;
    public PointOfInterest collectiblePreviewPOI;
    public CollisionProxy collectiblePreviewDeactivationZone;

    /// <summary>
    /// The respawn point sits 3.5 units above the transform, and ApplyHeightToCheckpoint starts its
    /// ground cast from the matching point.
    /// </summary>
    public Vector3 respawnPosition { get { return transform.position + Vector3.up * 3.5f; } }
    public bool wasReactivated { get; private set; }

    private bool isActivated = false;
    private bool hasQueuedCollectibleCheck = false;
    private Vector2 initialPos;
    private Collider2D col;
    private List<CollectibleInfo> collectibles;

    private void Awake() {
        col = GetComponent<Collider2D>();
        // Captured before ApplyHeightToCheckpoint moves the transform, so the ground cast starts
        // from the placed position rather than the adjusted one.
        initialPos = transform.position.ToVector2();
        collectibles = new List<CollectibleInfo>();
    }

    private void Start() {
        // On Hard only checkpoint 0, those flagged keepInHardMode and teleporter-only ones stay;
        // the rest are disabled before any display, placement or event subscription happens.
        if(Singletons.gameMode.difficulty == EDifficulty.Hard && id != 0 && !keepInHardMode && !isTeleporterOnly) {
            gameObject.SetActive(false);
            return;
        }

        RefreshCollectiblesDisplay();
        if (!doNotRepositionForCollectibles) {
            ApplyHeightToCheckpoint();
        }
        DeactivateCollectiblePreview();

        LogInvalidCheckpointIds();

        // The first checkpoint to start subscribes the static unload handler, and this flag is
        // never cleared afterwards.
        if (!s_IsRegisteredToLevelUnloaded) {
            s_IsRegisteredToLevelUnloaded = true;
            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
        }
        animEventProxy.onEvent += OnAnimEvent;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
        Collectible.onPickUp += OnCollectiblePickedUp;
        Collectible.onUnlocked += OnCollectibleUnlocked;
    }

    private void OnDestroy() {
        if(animEventProxy != null) {
            animEventProxy.onEvent -= OnAnimEvent;
        }
        if(Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
        Collectible.onPickUp -= OnCollectiblePickedUp;
        Collectible.onUnlocked -= OnCollectibleUnlocked;
    }

    private void ResetOnDeath() {
        // Clears the carrying pose on every death, but only speedruns on Hard also reset each
        // collectible display's animation.
        animator.SetBool(ANIM_CARRYING_COLLECTIBLE_PARAM, false);

		if(Singletons.gameMode.isSpeedRun && Singletons.gameMode.difficulty == EDifficulty.Hard) {
            for(int i = 0; i < collectibles.Count; i++) {
                collectibles[i].display.RefreshAnim(false);
            }
        }
    }

    /// <summary>
    /// Puts the shared static state back to its pre-level values, so the next level reloads its
    /// collectible list and recomputes the height.
    /// </summary>
    private static void OnLevelUnloaded() {
        s_HighestCheckpointId = -1;
        s_HeightFromGround = -2.5f;
        s_Level = ELevel.NONE;
        s_CollectiblesForLevel = null;
        s_LastActivatedCheckpoint = null;
    }

    /// <summary>
    /// Decides whether a touch moves the respawn point and whether it counts as a reactivation. A
    /// fresh checkpoint counts only if its id exceeds the highest so far. A passed checkpoint that
    /// isn't the current respawn counts if canReactivate is set, or if the current one was itself
    /// reactivated and has a lower id. For example, after checkpoint 3 is reactivated while 5 was
    /// the highest, touching 4 again counts.
    /// </summary>
    private bool IsInitialActivation(out bool isReactivation) {
        if(isTeleporterOnly) {
            isReactivation = false;
            return false;
        }
        if(!isActivated && id > s_HighestCheckpointId) {
            isReactivation = false;
            return true;
        } else if(!Singletons.noxState.IsActiveCheckpoint(this)) {
            if(canReactivate) {
                isReactivation = true;
                return true;
            }
            var prevActivatedCheckpoint = Singletons.noxState.GetActiveCheckpoint();
            if(prevActivatedCheckpoint != null && prevActivatedCheckpoint.wasReactivated && id > prevActivatedCheckpoint.id) {
                isReactivation = true;
                return true;
            }
        }

		isReactivation = false;
		return false;
	}

	private void OnTriggerEnter2D(Collider2D other) {
		// Only the player's collider counts, and only while the player is spawned.
		if(!other.CompareTag("Player")) {
			return;
		} if(!Singletons.noxState.isSpawned) {
			return;
		}
        TriggerActivationIfAppropriate();
	}

    public void TriggerActivationIfAppropriate() {
        // Carrying collectibles forces Collect mode even on a checkpoint already passed. Activate
        // then decides whether the touch also counts as initial.
        if(Singletons.saveGame.IsCarryingCollectibles()) {
            Activate(EActivationMode.Collect);
        } else if(IsInitialActivation(out bool _)) {
            Activate(EActivationMode.Default);
		}
    }

	public virtual void Activate(EActivationMode mode = EActivationMode.Default) {
		// Disabled checkpoints ignore activation, and teleporter-only ones accept only Teleport
		// mode.
		if(!isActiveAndEnabled) {
			return;
        } else if(isTeleporterOnly && mode != EActivationMode.Teleport) {
            return;
        }

		s_LastActivatedCheckpoint = this;
		animator.SetBool(ANIM_WAS_ACTIVATED_PARAM, true);
		// Must run before isActivated and s_HighestCheckpointId are updated below, because
		// IsInitialActivation reads both of them.
		bool isInitialActivation = IsInitialActivation(out bool isReactivation);
		wasReactivated = isReactivation;
		// Collect and Teleport don't trigger the activation animation, so the clap is raised here.
		// In Default mode it comes from the animation event instead.
		if(isInitialActivation && mode != EActivationMode.Default) {
			isActivated = true;
			if(!isTeleporterOnly) {
                onActivationClap.SafeInvoke();
            }
        }

		switch(mode) {
		case EActivationMode.Collect:
			DoCollect();
			Singletons.audio.PlaySound("Checkpoint_TurnIn");
			break;
		case EActivationMode.Teleport:
			animator.SetTrigger(ANIM_TELEPORT_TRIGGER);
			break;
		default:
			isActivated = true;
			Singletons.audio.PlaySound("Checkpoint_Trigger");
			animator.SetTrigger(ANIM_ACTIVATION_TRIGGER);
			break;
		}
		// Initial activations and reactivations both make this the respawn checkpoint. A
		// reactivation can lower s_HighestCheckpointId, for example from 5 to 3.
		if(isInitialActivation) {
			Singletons.noxState.SetCheckpoint(this);
			s_HighestCheckpointId = id;
            onInitialActivation.SafeInvoke(this);
		}
	}

    private void OnAnimEvent(string eventName) {
        // Event names are matched without regard to case, and the teleport event shares its name
        // with the Teleport trigger.
        if(string.Equals(eventName, "Clap", System.StringComparison.OrdinalIgnoreCase)) {
            if(!isTeleporterOnly) {
                onActivationClap.SafeInvoke();
            }
        } else if(string.Equals(eventName, ANIM_TELEPORT_TRIGGER, System.StringComparison.OrdinalIgnoreCase)) {
            onTeleport.SafeInvoke();
        } else if(string.Equals(eventName, ANIM_COLLECT_TRIGGER, System.StringComparison.OrdinalIgnoreCase)) {
        }
    }

    /// <summary>
    /// Sets the activated state and plays the activation animation without sound, without events
    /// and without changing the respawn checkpoint. Repeat calls do nothing.
    /// </summary>
    public void MarkAsActivated() {
        if(!isActivated) {
            isActivated = true;
            if(animator != null) {
                animator.SetBool(ANIM_WAS_ACTIVATED_PARAM, true);
                animator.SetTrigger(ANIM_ACTIVATION_TRIGGER);
            }
        }
    }

    private void RefreshHeightForCurrentLevel() {
        if(s_CollectiblesForLevel == null || s_Level == ELevel.NONE) {
            RefreshCollectiblesForCurrentLevel();
        }
        // The height grows by the offset's magnitude for each collectible in the level. With 4
        // collectibles and the default -0.5, the result is -1.5 + 4 * 0.5 = 0.5.
        s_HeightFromGround = BASE_CHECKPOINT_HEIGHT + (s_CollectiblesForLevel.Count * Mathf.Abs(yOffsetBetweenCollectibles));
    }

    private void ApplyHeightToCheckpoint() {
        // A computed height is never below the base, so this recomputes only while the shared
        // value still holds the -2.5 reset. Later checkpoints reuse the stored value.
        if(!LightfallUtilities.IsApproxOrMore(s_HeightFromGround, BASE_CHECKPOINT_HEIGHT)) {
            RefreshHeightForCurrentLevel();
        }

        Vector2 castCenter;
        if(overrideGroundHeight == null) {
            // Starts the cast 3.5 units above the checkpoint's placed position and looks 100 units
            // straight down through the navigation data.
            var lightFallCenter = initialPos + (respawnPosition - transform.position).ToVector2();
            var end = lightFallCenter + (Vector2.down * CHECKPOINT_HEIGHT_CAST_DIST);
            s_PointsBuffer.Clear();
            s_GridIndicesBuffer.Clear();

            NavHit hit = NavData.Instance.RaycastLine(lightFallCenter, end, s_PointsBuffer, s_GridIndicesBuffer);
            if(hit.hasHit) {
                castCenter = hit.point;
                castCenter.y += s_HeightFromGround;
            } else {
                // When no ground is found, the checkpoint keeps its current position and the
                // height offset is not applied.
                castCenter = transform.position.ToVector2();
            }
        } else {
            // An override transform replaces the cast and marks the ground level directly.
            castCenter = overrideGroundHeight.position.ToVector2();
            castCenter.y += s_HeightFromGround;
        }

        if(col != null) {
            // Shifts the collider opposite to the move so it stays at the same world position.
            // Moving from y 12 to y 10 gives yOffset -2 and raises the collider offset by 2.
            float yOffset = castCenter.y - transform.position.y;
            Vector2 offsetCopy = col.offset;
            offsetCopy.y -= yOffset;
            col.offset = offsetCopy;
        }

        transform.position = castCenter.ToVector3(transform.position.z);
    }

    private void RefreshCollectiblesForCurrentLevel() {
        s_Level = Singletons.levelManager.currentLevel;
        StoryData.GetCollectibles(s_Level, ref s_CollectiblesForLevel);
        // Lore entries come first, then lower ids. The display slots and their stack positions
        // follow this order.
        s_CollectiblesForLevel.Sort((c0, c1) => {
            if(c0.type != c1.type) {
                //Lore first
                return c0.type == ECollectibleType.Lore ? -1 : 1;
            }
            return (int)c0.id - (int)c1.id;
        });
    }

    public void RefreshCollectiblesDisplay() {
        if(s_CollectiblesForLevel == null || s_Level == ELevel.NONE) {
            RefreshCollectiblesForCurrentLevel();
        }

        GameObject orbPrefab = StoryData.GetStoryData().orbCollectiblePrefab;
        GameObject suitPrefab = StoryData.GetStoryData().kamloopCollectiblePrefab;
        GameObject bgPrefab = StoryData.GetStoryData().checkpointCollectibleBackgroundPrefab;
        // Walks the sorted level list by index, matching display slot i to list entry i. Missing
        // slots are created, and slots holding another id are rebound to the new id while keeping
        // their existing object.
        for(int i = 0; i < s_CollectiblesForLevel.Count; i++) {
            GameObject collectiblePrefab = null;
            // Lore uses the orb prefab, and every other type falls back to the suit prefab.
            switch(s_CollectiblesForLevel[i].type) {
            case ECollectibleType.Lore:
                collectiblePrefab = orbPrefab;
                break;
            case ECollectibleType.SimplePickUp:
            default:
                collectiblePrefab = suitPrefab;
                break;
            }

            if(i >= collectibles.Count) {
                //create new
                if(collectiblePrefab == null) {
                    continue;
                }

                // Each background is stacked yOffsetBetweenCollectibles further from the socket,
                // so with -0.5 the third entry (i = 2) sits 1 unit below it. The collectible is
                // placed yOffsetFromCollectibleBg above its background and 1 unit along negative
                // z, parented to that background.
                var pos = collectiblesSocket.position + (Vector3.up * i * yOffsetBetweenCollectibles);
                var bg = Instantiate(bgPrefab, pos, Quaternion.identity, collectiblesSocket);
                collectibles.Add(new CollectibleInfo(new CollectibleLevelDisplay(s_CollectiblesForLevel[i].id, Instantiate(collectiblePrefab, pos + (Vector3.up * yOffsetFromCollectibleBg) - (Vector3.forward * 1.0f), Quaternion.identity, bg.transform)), bg));
            } else if(collectibles[i].display.id != s_CollectiblesForLevel[i].id) {
                //Reuse display for speedrun
                var originalInfo = collectibles[i].display;
                collectibles[i].display = new CollectibleLevelDisplay(s_CollectiblesForLevel[i].id, originalInfo.obj);
            }
        }
    }

	private void DoCollect() {
        // Defers the carrying check to the end of the frame instead of reading the save game now.
        Singletons.gameUpdate.DoAtEndOfFrame(RefreshIsCarryingCollectibles);
		animator.SetTrigger(ANIM_COLLECT_TRIGGER);

        onCollect.SafeInvoke(this);
    }

    private void OnCollectiblePickedUp(Collectible obj) {
        // Several pickups or unlocks in one frame queue a single end-of-frame refresh, and the
        // flag is cleared when that refresh runs.
        if(isTeleporterOnly || hasQueuedCollectibleCheck) {
            return;
        }
        hasQueuedCollectibleCheck = true;
        Singletons.gameUpdate.DoAtEndOfFrame(RefreshIsCarryingCollectibles);
    }

    private void OnCollectibleUnlocked(Collectible obj) {
        if(isTeleporterOnly || hasQueuedCollectibleCheck) {
            return;
        }
        hasQueuedCollectibleCheck = true;
        Singletons.gameUpdate.DoAtEndOfFrame(RefreshIsCarryingCollectibles);
    }

    private void RefreshIsCarryingCollectibles() {
        hasQueuedCollectibleCheck = false;
        animator.SetBool(ANIM_CARRYING_COLLECTIBLE_PARAM, Singletons.saveGame.IsCarryingCollectibles());
    }

    private void DeactivateCollectiblePreview() {
        // Calls Activate on the preview point of interest only while it reports an interaction in
        // progress.
        if(collectiblePreviewPOI != null && collectiblePreviewPOI.isInteracting) {
            collectiblePreviewPOI.Activate();
        }

        if(collectiblePreviewText != null) {
            collectiblePreviewText.StopScrolling();
            // Stops and empties the preview text before hiding it.
            collectiblePreviewText.SetText(string.Empty, true, "Font_UI-Text");
            if(collectiblePreviewText.isActiveAndEnabled) {
                collectiblePreviewText.gameObject.SetActive(false);
            }
        }
    }

    private void LogInvalidCheckpointIds() {
        if(id < 0) {
        }
    }
}
