using UnityEngine;
using TelmeTra.CharacterNavigation;

/// <summary>
/// Script for displaying / playing back a previously recorded ghost's movements and actions while playing the level
/// </summary>
public class NoxGhost : MonoBehaviour
{
	/// <summary>
	/// Is the ghost currently attempting to display?
	/// </summary>
	private static bool s_WantsGhost = true;

	//! Events

	/// <summary>
	/// OnDisplayGhostChanged( doDisplayed )
	/// 
	/// Called when the ghost on/off setting changes
	/// </summary>
	static public event System.Action<bool> onDisplayGhostChanged;

	//! Static

	/// <summary>
	/// Does the player want the ghost to be displayed?
	/// NOTE: Ghost must still be active and running. 
	/// </summary>
	static public bool WantsToDisplayGhost()
	{
		return s_WantsGhost;
	}

	/// <summary>
	/// Sets whether the player wants to see the ghost on screen
	/// NOTE: Ghost must still be active and running. 
	/// </summary>
	static public void SetDisplayGhost(bool doDisplay)
	{
		if (s_WantsGhost != doDisplay)
		{
			s_WantsGhost = doDisplay;
			onDisplayGhostChanged.SafeInvoke(s_WantsGhost);
		}
	}

	//! Inspector Stuff

	/// <summary>
	/// ghost with blox prefabs to spawn when displaying a rival that's been controlling blox
	/// </summary>
	public GameObject bloxGhostPrefab;

	/// <summary>
	/// ghost with rotoblox prefabs to spawn when displaying a rival that's been controlling rotoblox
	/// </summary>
	public GameObject rotoBloxGhostPrefab;

	/// <summary>
	/// Transform pointer for what object we want to use as the source of the y-rotation in the ghost's animation
	/// </summary>
	public Transform rotationTarget;

	/// <summary>
	/// Type of interpolation to apply when ghost movement is lagging behind target position information
	/// </summary>
	public ETweenFunctions movementInterpolation;

	/// <summary>
	/// Particles to play on the ghost whenever it moves and is interpolating position each frame
	/// </summary>
	public ParticleSystem moveParticles;

	/// <summary>
	/// Rate at which the ghost being played back by this object tries to lock onto the position information from the 
	/// target character.
	/// Lower values mean that the ghost playback will be refreshing and checking the real player's position more often
	/// </summary>
	public float positionRefreshRate = 0.25f;

	/// <summary>
	/// What time system to use for tracking time. matches the timer type in the game update class
	/// </summary>
	public GameUpdate.ETimerType timeType = GameUpdate.ETimerType.FixedTime;

	/// <summary>
	/// Whether to automatically target the player's character and animator for position and animation tracking on level entry or not
	/// </summary>
	public bool autoTargetNox = true;

	/// <summary>
	/// Whether to automatically hook itself up to game events and figure things out on level enter
	/// </summary>
	public bool autoHookToEvents = true;

	//! Propeties

	/// <summary>
	/// Animator component attached to this ghost. Cached at Awake
	/// </summary>
	public Animator cachedAnimator { get; private set; }

	/// <summary>
	/// reference to the character whose movement and permanence data we're trying to mirror with this ghost object
	/// </summary>
	public IMovingCharacter targetCharacter { get; private set; }

	/// <summary>
	/// animator component for the character whose animation behavior we're trying to mirror with this ghost object
	/// </summary>
	public Animator targetAnim { get; private set; }

	/// <summary>
	/// Optional completed, serialized rival from the player's previous run on this level.
	/// </summary>
	public GhostDataForLevel rival { get; private set; }

	/// <summary>
	/// Ghost for the local user's current run. Could be either a GhostDataForLevel or GhostCollection with many levels worth of data
	/// </summary>
	public GhostDataWrapper ghostForCurrentRun { get; private set; }

	/// <summary>
	/// whether the ghost playback system is presently actively trying to recreate movements from a recorded run
	/// </summary>
	public bool isRunning { get; private set; }

	/// <summary>
	/// the time at which the present level / run started
	/// </summary>
	public float timeAtStartOfLevel { get; private set; }

	/// <summary>
	/// number of seconds that have elapsed since the start of the active level
	/// </summary>
	public float currentTime { get; private set; }

	//! Details for the run being recorded

	/// <summary>
	/// User whose run is being recorded
	/// </summary>
	private CrossPlatformUser currentUser;

	/// <summary>
	/// Level the current run is being recorded on
	/// </summary>
	private ELevel currentLevel;

	//! Details for a ghost we're displaying directly

	/// <summary>
	/// Position data we're using to place this ghost
	/// </summary>
	private GhostDataForLevel.PositionSyncData activePos;

	/// <summary>
	/// The next position data we have where we will be placing the ghost
	/// </summary>
	private GhostDataForLevel.PositionSyncData activeNextPos;

	/// <summary>
	/// Orientation data to fire off the the ghost so that it will have its forward direction correct
	/// </summary>
	private GhostDataForLevel.OrientationSyncData activeRot;

	/// <summary>
	/// Animation data being applied to the ghost as the level plays
	/// </summary>
	private GhostDataForLevel.AnimationSyncData activeAnim;

	/// <summary>
	/// Data about how to position and animate the ghost blox
	/// </summary>
	private GhostDataForLevel.SpawnBloxData activeBlox;

	/// <summary>
	/// the next blox state in the rival so we know where to glide towards
	/// </summary>
	private GhostDataForLevel.SpawnBloxData activeNextBlox;

	/// <summary>
	/// DATA FOR THE ROTOBLOX!!
	/// </summary>
	private GhostDataForLevel.SpawnBloxData activeRotoBlox;

	/// <summary>
	/// NEXT DATA FOR THE ROTOBLOX!!
	/// </summary>
	private GhostDataForLevel.SpawnBloxData activeNextRotoBlox;

	/// <summary>
	/// Data about how to animate the blox minigame. Null if player is not currently controlling blox
	/// </summary>
	private GhostDataForLevel.BloxAnimationSyncData activeBloxAnim;

	/// <summary>
	/// Transform component of the ghost's blox application prefab
	/// </summary>
	private GameObject ghostBlox;

	/// <summary>
	/// Animator component of the ghost's blox
	/// </summary>
	private Animator ghostBloxAnim;

	/// <summary>
	/// Transform component of the ghost's rotoblox application prefab
	/// </summary>
	private GameObject ghostRotoBlox;

	/// <summary>
	/// animator component of the ghost's rotoblox
	/// </summary>
	private Animator ghostRotoBloxAnim;

	/// <summary>
	/// Time offset for the free control ghost blox it should display at
	/// </summary>
	private float freeControlTime;

	/// <summary>
	/// whether the initial awake and start methods have been called yet for this ghost
	/// </summary>
	private bool isInitialSpawn;

	/// <summary>
	/// Whether the ghost is supposed to be visible or not
	/// </summary>
	private bool isGhostVisible;

	/// <summary>
	/// Whether the relevant piece of blox should be visible or not
	/// </summary>
	private bool isBloxVisible;

	/// <summary>
	/// whether we're restarting our timer to load a new level faster while keeping all of our position tracking data
	/// </summary>
	private bool isReload;

	/// <summary>
	/// value of our timer at the time we called PrepareToReloadFullSpeedRunLevel for transferring the time over to the new level timer later
	/// </summary>
	private float timeAtReloadCall;

	//! Details for tracking global run data with the nox character

	/// <summary>
	/// whether to track the run the player is active at this second or not
	/// </summary>
	private bool isTracking;

	/// <summary>
	/// whether we need to refresh our collection of ghost data for the present run
	/// </summary>
	private bool needsToRefreshGlobalRunGhost;

	/// <summary>
	/// Ghost data collector for the present session
	/// </summary>
	private GhostDataForLevel gdfl;

	/// <summary>
	/// Last known position of the player, for saving ghost data
	/// </summary>
	private Vector2 lastPos;

	/// <summary>
	/// the time since we last updated a new entry for player position information
	/// </summary>
	private float posTimer;

	/// <summary>
	/// the time since we last updated the position of the blox attached of the character
	/// </summary>
	private float bloxTimer;

	/// <summary>
	/// how long it's been since we last update the position of the roto blox disc thing
	/// </summary>
	private float rotoBloxTimer;

	/// <summary>
	/// last recorded y rotation from the target animator component used as the forward of character information
	/// </summary>
	private float lastRotY;

	/// <summary>
	/// Last recorded state of animation used to decide when to update animation events next
	/// </summary>
	private GhostDataForLevel.AnimationSyncData lastAnimState;

	/// <summary>
	/// Last recorded state of the blox controlling animation snapshot so we can flip back and forth between playback and normal as needed
	/// </summary>
	private GhostDataForLevel.BloxAnimationSyncData lastBloxAnimState;

	/// <summary>
	/// pos data from the last blox move
	/// </summary>
	private Vector2 lastBloxPos;

	/// <summary>
	/// What type of blox we're controlling on the last game tick
	/// </summary>
	private BloxControlMode lastBloxControlMode;

	/// <summary>
	/// whether on the last frame we were transitioning from a movable blox mode to not, or if we were just flipping between mobile blox modes
	/// </summary>
	private bool wasLastBloxModeMovable;

	/// <summary>
	/// whether the blox was in a spin attack on the last tick, so we can determine when a spin attack turns on
	/// </summary>
	private bool wasBloxSpinningLastFrame;

	/// <summary>
	/// whether we're tracking the player's roto blox
	/// </summary>
	private bool isTrackingRotoBlox;

	/// <summary>
	/// IDs of all collectibles to remove from the playback data to mirror level state, e.g. if the player died after having picked up a lore collectible during the level
	/// </summary>
	private System.Collections.Generic.List<int> collectiblesToRemove;

	/// <summary>
	/// mesh renderers attached to this game object
	/// </summary>
	private System.Collections.Generic.List<Renderer> renderers;

	//! Methods

	/// <summary>
	/// Awake this instance.
	/// </summary>
	private void Awake()
	{
		// create a list of lore collectibles we picked up this level so we can delete the record of them if the player dies
		collectiblesToRemove = new System.Collections.Generic.List<int>();

		// cache off the animator component for fast animation track update
		cachedAnimator = this.GetComponentInHierarchy<Animator>();

		// cache off the list of renderers attached to this ghost for fast visibility updates
		renderers = this.GetComponentsInHierarchy<Renderer>();
	}

	/// <summary>
	/// initialize the ghost's basic setup
	/// </summary>
	private void Start()
	{
		// start listening for changes to whether we should show the ghost or not
		onDisplayGhostChanged += OnGhostDisplayChanged;

		// automatically hook up to game events on startup if needed
		if (autoHookToEvents)
		{
			// start listening to see when the player completes a level during ANY speedrun (full run or singlelevel)
			GameMode.onSpeedRunFinished += OnFinishSpeedRunLevel;

			// start listening for when we complete a full speedrun to save the generated ghost data
			GameMode.onGlobalRunFinished += OnFullSpeedRunFinished;

			// listen for when the player reaches the end of the present active level so we can stop tracking
			LevelManager.onReachedLevelEnd += OnReachLevelEnd;

			// hook up to level manager to get events for when level loading is finished and we need to set up level gameplay behavior if on
			Singletons.levelManager.onLevelLoaded += OnLevelLoaded;

			// listen for when a level is unloaded at the end of the flow, so we can remove any dynamic subscribers that are attached to game events
			// These events are hooked to the black fade end for proper fkg timing, because of Reasons
			Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;

			// bootstrap state to catch bugs with mid-level initialization
			OnLevelLoaded();
		}

		// attach update method to late update event based on the time type this ghost should track for playing back ghost events
		if (timeType == GameUpdate.ETimerType.FixedTime)
		{
			LateUpdater.onFixedUpdate += OnLateUpdate;
		}
		else
		{
			LateUpdater.onUpdate += OnLateUpdate;
		}
	}

	/// <summary>
	/// When destroyed, unlink events if needed
	/// </summary>
	private void OnDestroy()
	{
		// destroyed, so remove the late update method callback we've attached to fixed and regular updates for playing back events
		LateUpdater.onFixedUpdate -= OnLateUpdate;
		LateUpdater.onUpdate -= OnLateUpdate;

		// remove listener for singlelevel speedrun ghost tracking
		GameMode.onSpeedRunFinished -= OnFinishSpeedRunLevel;

		// remove listener for full speedrun ghost tracking
		GameMode.onGlobalRunFinished -= OnFullSpeedRunFinished;

		// no longer need to listen for when the player reaches the end of the level
		LevelManager.onReachedLevelEnd -= OnReachLevelEnd;

		// remove ghost enter and leave level subscriptions
		if (Singletons.levelManager != null)
		{
			Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
			Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
		}

		// no longer need to listen for changes to whether the ghost should be showing in game or not
		onDisplayGhostChanged -= OnGhostDisplayChanged;

		// unload the level / release attached data in cases where it wasn't removed properly
		OnLevelUnloaded();
	}

	/// <summary>
	/// Called to enable all of the visual components of the ghost character
	/// </summary>
	public void Activate()
	{
		SetVisibility(true, true);
	}

	/// <summary>
	/// Called to disable all the visual components of the ghost character
	/// </summary>
	public void Deactivate()
	{
		SetVisibility(false, true);
	}

	/// <summary>
	/// Called to make a ghost visible or not in game
	/// </summary>
	public void SetVisibility(bool enable, bool setToInitialPosition = true)
	{
		// are we displaying it, or do we want to completely not display it?
		isGhostVisible = enable && WantsToDisplayGhost();

		// make sure ghost blox were set up if we're trying to enable the ghost
		if (enable)
		{
			if (ghostBlox == null)
			{
				// The z matches the live blox when one exists so the ghost blox renders at the
				// same depth; otherwise zero. The x/y start off-screen until playback positions
				// it.
				ghostBlox = Instantiate(bloxGhostPrefab, new Vector3(-200f, 500f, Singletons.noxBlox != null && Singletons.noxBlox.blox != null ? Singletons.noxBlox.blox.transform.position.z : 0f), Quaternion.identity);
				ghostBloxAnim = ghostBlox.GetComponentInHierarchy<Animator>();
			}
			if (ghostRotoBlox == null)
			{
				ghostRotoBlox = Instantiate(rotoBloxGhostPrefab, new Vector3(-200f, 500f, Singletons.noxBlox != null && Singletons.noxBlox.blox != null ? Singletons.noxBlox.blox.transform.position.z : 0f), Quaternion.identity);
				ghostRotoBloxAnim = ghostRotoBlox.GetComponentInHierarchy<Animator>();
			}
		}

		// set visibility for all children besides the root object
		for (int c = transform.childCount, i = 0; i < c; ++i)
		{
			transform.GetChild(i).gameObject.SetActive(isGhostVisible);
		}

		// set visibility for blox too
		if (ghostBlox != null)
		{
			ghostBlox.SetActive(isGhostVisible && isBloxVisible);
		}

		// Roto blox is always hidden here; only PositionRivalGhost turns it on, and only while a
		// visible roto blox sample is active and the ghost is visible.
		if (ghostRotoBlox != null)
		{
			ghostRotoBlox.SetActive(false);
		}

		// reposition the ghost immediately on activation if needed
		if (enable && setToInitialPosition)
		{
			// Passing zero delta keeps freeControlTime unchanged, so snapping into place never
			// advances the free-control countdown.
			PositionRivalGhost(0);
		}
	}

	/// <summary>
	/// Tell the ghost that we're going to restart the full speedrun, same as calling prepareforlevelreload, but resets data collected at the same time
	/// </summary>
	public void PrepareToReloadFullSpeedRunLevel()
	{
		// Tracking and playback stop until StartLevel runs again; the reload flag makes that call
		// keep the recorded data and shift the timer instead of starting over.
		isReload = true;
		isTracking = false;
		isRunning = false;

		// record the time we reloaded the level to restore the timer to this point on reinit
		timeAtReloadCall = GameUpdate.GetTime(timeType);

		if (gdfl != null)
		{
			gdfl.RemoveAllCollectibles();
		}
	}

	/// <summary>
	/// Start playing this ghost from replay data saved to disk
	/// </summary>
	public void StartLevelSafe(CrossPlatformUser user, ELevel level)
	{
		StartLevel(user, level);
	}

	public void StartLevel(CrossPlatformUser user, ELevel level)
	{
		// start the ghost running and tracking data with the recorded source
		isRunning = true;

		// set our user so we know who we're spawning blox data for
		currentUser = user;

		currentLevel = level;

		// determine if we're doing a full run or a singlelevel to decide how to use the rival data
		if (Singletons.gameMode.isSingleLevel)
		{
			GhostDataForLevel maybeRival;
			// get the "rival" for this singlelevel attempt
			if (GhostReplaysManager.GetRival(out maybeRival))
			{
				rival = maybeRival;
			}
			else
			{
				rival = null;
			}
		}
		else
		{
			GhostDataForLevel maybeRival;
			if (GhostReplaysManager.GetRivalForFullSpeedRun(currentLevel, out maybeRival))
			{
				rival = maybeRival;
			}
			else
			{
				rival = null;
			}
		}

		// A reload keeps gdfl and all last-state trackers as they were; only the level start time
		// is moved forward by the reload gap.
		if (isReload)
		{
			// we're reloading a level after restarting a run. Just unravel everything, set the timers and resume tracking
			isReload = false;

			// transfer the leftover time between reload and finishing relooading into the level timer
			timeAtStartOfLevel += GameUpdate.GetTime(timeType) - timeAtReloadCall;

			// resume tracking data because we just reloaded
			isTracking = true;

			// make sure ghost is seeable
			Activate();
		}
		else
		{
			if (Singletons.gameMode.isSingleLevel)
			{
				needsToRefreshGlobalRunGhost = false;

				// for single-level runs, we have one ghost and need to initialize it, replacing rival data if we have some there
				gdfl = new GhostDataForLevel(currentUser, currentLevel, Singletons.gameMode.difficulty);

				// store off this ghost data into a wrapper for easy serialization on exit
				ghostForCurrentRun = new GhostDataWrapper(gdfl, true);
			}
			else
			{
				// we're doing a full-speed run through the game, so if we don't have global run data, make a new collection and initialize it
				if (ghostForCurrentRun == null || !ghostForCurrentRun.isCollection || ghostForCurrentRun.collection == null || needsToRefreshGlobalRunGhost)
				{
					// A fresh collection is built when there is none, when it holds a single
					// level, or after a full run finished or a menu was loaded set the dirty flag.
					ghostForCurrentRun = new GhostDataWrapper(new GhostCollection(Singletons.gameMode.difficulty), true);
				}

				// already handled the dirty bit
				needsToRefreshGlobalRunGhost = false;

				// check for data on this level and get it if we have some so we don't have to make a new one
				gdfl = ghostForCurrentRun.collection.GetGhost(currentLevel);

				// Each level appears at most once in the collection; a level replayed in the same
				// run reuses its entry after clearing it.
				if (gdfl == null)
				{
					// there's no data for this level in the present run yet, so add a new ghost data for it
					gdfl = new GhostDataForLevel(currentUser, currentLevel, Singletons.gameMode.difficulty);
					ghostForCurrentRun.collection.AddGhost(gdfl);
				}
				else
				{
					// we have a ghost for the level here and are replaying it. since this is a reload, we need to reset the data for the level and get it ready for playback across a new level
					gdfl.ResetData();
				}
			}

			// start tracking now if we just weren't before
			isTracking = true;

			// store time when the player started playing
			timeAtStartOfLevel = GameUpdate.GetTime(timeType);
			currentTime = 0f;

			// set up ghost playback stuff
			freeControlTime = -1f;
			activePos = null;
			activeNextPos = null;
			activeRot = null;
			activeAnim = null;
			activeBlox = null;
			activeNextBlox = null;
			activeRotoBlox = null;
			activeNextRotoBlox = null;
			activeBloxAnim = null;

			lastPos = Vector2.zero;
			// Starting the timers above the refresh rate makes the first tracked tick record a
			// position at once instead of waiting a full interval.
			posTimer = positionRefreshRate + 1;
			bloxTimer = positionRefreshRate + 1; ;
			rotoBloxTimer = positionRefreshRate + 1;
			lastRotY = 0;

			// Default snapshots make the first real animation and blox animation states differ
			// from the last one, so they are always recorded.
			lastAnimState = new GhostDataForLevel.AnimationSyncData();
			lastBloxAnimState = new GhostDataForLevel.BloxAnimationSyncData();

			lastBloxControlMode = BloxControlMode.Nothing;
			wasLastBloxModeMovable = false;
			wasBloxSpinningLastFrame = false;
			isTrackingRotoBlox = false;

			// initialize ghosts to not display blox
			isBloxVisible = false;
			lastBloxPos = Vector2.zero;

			// Activate also snaps the ghost to the rival's first sample through
			// PositionRivalGhost.
			Activate();
		}
	}

	/// <summary>
	/// Player has completed a level, so tell the ghost to write out its serialized data to disk, if we have data to save
	/// </summary>
	public void FinishLevel(bool isBestTime, float time)
	{
		// don't finish level if we weren't running.
		if(!isRunning)
		{
			// Guards against a second finish event recording or saving the same run twice.
			return;
		}

		isRunning = false;
		if (Singletons.gameMode.isSingleLevel)
		{
			// no longer rival-seeking because we just finished
			GhostReplaysManager.StopRematchingRival();
		}

		if (gdfl != null)
		{
			// set how long it took to complete this level run
			gdfl.SetCompletionTime(time);

			// get the ghost data that we have for the player
			GhostDataWrapper ghost = ghostForCurrentRun != null ? ghostForCurrentRun.isCollection ? new GhostDataWrapper(gdfl, true) : ghostForCurrentRun : null;

			// validate the data is okay
			bool isGhostValidForLocalSave = gdfl.HasGhostData();

			if (isGhostValidForLocalSave)
			{
				if (isBestTime)
				{
					// save ghost data to disk if ninja du is worth it for the level
					var config = ELevelsMap.GetData(gdfl.level);

					// need to run a similar-level comparison to our rival to determine if we just lost to our own rival, so don't save our data
					if (config != null)
					{
						// The level config decides whether this recording beats the stored one;
						// only then is it written to the save.
						isGhostValidForLocalSave = config.CanBeSavedLocally(ghost);
						if (isGhostValidForLocalSave)
						{
							Singletons.saveGame.SetGhostForLevel(gdfl, currentLevel, Singletons.gameMode.difficulty, Singletons.speedRunProgression.IsCurrentLevelAnyPercent());
						}
						else
						{
							// don't save, because we were slower than our  rival
						}
					}
					else
					{
						// no config to compare to, assume we want to save, because this level should have data available to check against. this is a failsafe
						isGhostValidForLocalSave = true;
					}
				}
				else
				{
					// not a best time, so nothing is saved, but the save state is still reported as valid
					isGhostValidForLocalSave = true;
				}
			}
			else
			{
				// no data to save, so just set the validity state because we didn't break something
				isGhostValidForLocalSave = true;
			}

			// singlelevel run, so only save level data
			if (Singletons.gameMode.isSingleLevel)
			{
				// store off the ghost and its save state for the singlelevel results
				Singletons.speedRunProgression.SetLastGhost(ghost);
				Singletons.speedRunProgression.SetLastGhostSaveState(isGhostValidForLocalSave);
			}
			else
			{
				// store off single-level ghost data for later when we return to level select
				Singletons.speedRunProgression.SetLastSingleLevelGhostFromFullRun(ghost);
				Singletons.speedRunProgression.SetLastSingleLevelGhostSaveState(isGhostValidForLocalSave);
			}
		}
	}

	/// <summary>
	/// Store the current target's position to the ghost data being created at the present timestamp during a level
	/// </summary>
	public void SyncPosition(Vector2 pos)
	{
		if (isTracking && gdfl != null)
		{
			// Timestamps are relative to the level start, the same base that currentTime and
			// playback use.
			float time = GameUpdate.GetTime(timeType) - timeAtStartOfLevel;
			gdfl.AddPosition(time, pos);
			// An event-driven sample resets the periodic timer so the next timed sample does not
			// land right after it.
			posTimer = 0;
		}
	}

	/// <summary>
	/// Store when teleport started and stopped on the last tick
	/// </summary>
	public void SyncTeleport(Vector2 from, Vector2 to)
	{
		if (isTracking && gdfl != null)
		{
			float time = GameUpdate.GetTime(timeType) - timeAtStartOfLevel;
			gdfl.AddTeleport(time, from, to);
			posTimer = 0;
		}
	}

	//! Locals / Private methods

	/// <summary>
	/// Hook up local ghost stuff whenever a new level is loaded and needs something to track
	/// </summary>
	private void OnLevelLoaded()
	{
		// record that we just loaded the level for initial ghost spawn override behavior
		isInitialSpawn = true;

		// hide ghost to start animation not accidentally autoplaying
		SetVisibility(false);

		// track this run for validity
		if (Singletons.levelManager.currentLevel == ELevel.SplashScreen || Singletons.startup.isMenuScene)
		{
			// let the ghost know to update its global checked xmls on next request for data
			needsToRefreshGlobalRunGhost = true;
		}

		// set us to track the character and animator for position and animation events if that is switched on
		if (autoTargetNox)
		{
			// The animator is null when the nox animation singleton is missing; rotation then
			// records as zero.
			SetTarget(Singletons.character, Singletons.noxAnim != null ? Singletons.noxAnim.anim : null);
		}

		if (Singletons.noxState != null)
		{
			// These subscriptions are removed in OnLevelUnloaded; loading without unloading first
			// would subscribe the handlers twice.
			Singletons.noxState.onSpawn += OnNoxSpawned;
			Singletons.noxState.onDeath += OnNoxDeath;
		}

		if (Singletons.noxController != null)
		{
			Singletons.noxController.onHit += OnNoxControllerHit;
		}

		// listen for when the player picks up or loses a collectible
		Collectible.onPickUp += OnCollectiblePickUp;
		Collectible.onUnlocked += OnCollectibleUnlocked;
	}

	/// <summary>
	/// Release local ghost stuff whenever a level is unloaded
	/// </summary>
	private void OnLevelUnloaded()
	{
		// no longer tracking
		isTracking = false;

		// unlink events
		if (Singletons.noxState != null)
		{
			Singletons.noxState.onSpawn -= OnNoxSpawned;
			Singletons.noxState.onDeath -= OnNoxDeath;
		}

		if (Singletons.noxController != null)
		{
			Singletons.noxController.onHit -= OnNoxControllerHit;
		}

		// no longer need to listen for the player picks up or loses a collectible
		Collectible.onPickUp -= OnCollectiblePickUp;
		Collectible.onUnlocked -= OnCollectibleUnlocked;
	}

	/// <summary>
	/// Stop tracking whenever the player reaches the end of the level
	/// </summary>
	private void OnReachLevelEnd()
	{
		// when reaching the end of the level, stop tracking data, even if an internal listener didn't remove all dynamic hooks yet (breaks code, i know, unlucky!)
		isTracking = false;
	}

	/// <summary>
	/// event callback when the player completes a singlelevel run
	/// </summary>
	private void OnFinishSpeedRunLevel(ELevel level, float time, float best)
	{
		// update our ghost information for the present level
		// was it a best time? used to determine whether we should save ghost data to disk
		FinishLevel(LightfallUtilities.IsApproxOrLess(best, 0, 0.001f) || time < best, time);
	}

	/// <summary>
	/// Mark the ghost data list is dirty when we switch things up during the speedrun global levels
	/// </summary>
	private void OnFullSpeedRunFinished(float time, float best)
	{
		// let the ghost know to refresh their global checked xmls when they next need some
		needsToRefreshGlobalRunGhost = true;

		// no longer rematching rival since full speedrun finished
		GhostReplaysManager.StopRematchingRival();

		if (ghostForCurrentRun != null && ghostForCurrentRun.isCollection)
		{
			// set how long it took to complete this level run
			ghostForCurrentRun.collection.SetCompletionTime(time);

			bool isGhostValidForLocalSave;

			// validate the data has real paths
			if (ghostForCurrentRun.HasValidData())
			{
				// save ghost data to disk if ninja du is worth it
				var config = ELevelsMap.GetData(ELevel.NONE);

				// need to run a similar-level comparison to our rival to determine if we just lost to our own rival, so don't save our data
				if (config != null)
				{
					isGhostValidForLocalSave = config.CanBeSavedLocally(ghostForCurrentRun);
					if (isGhostValidForLocalSave)
					{
						Singletons.saveGame.SetFullRunGhost(ghostForCurrentRun.collection, Singletons.gameMode.difficulty, Singletons.speedRunProgression.IsAnyPercentRun());
					}
				}
				else
				{
					// no config to compare to, assume we want to save, because this level should have data available to check against. this is a failsafe
					isGhostValidForLocalSave = true;
				}
			}
			else
			{
				// no data to save, so just set the validity state because we didn't break something
				isGhostValidForLocalSave = true;
			}

			// update that we have saved data or not for the wrapper
			Singletons.speedRunProgression.SetLastGhost(ghostForCurrentRun);
			Singletons.speedRunProgression.SetLastGhostSaveState(isGhostValidForLocalSave);
		}
	}

	/// <summary>
	/// Receive event for the state spawning after a fade in, so we can see how long it took to spawn nox for timing
	/// </summary>
	private void OnNoxSpawned()
	{
		// isInitialSpawn limits this to the first spawn after a load, except on normal
		// single-level runs where it stays set and every respawn restarts the level recording.
		if(Singletons.gameMode.isSpeedRun && isInitialSpawn)
		{
			// kill spawn listening for single-level runs, but not for full speedruns, so we can reboot each level. Later levels won't have time to run, though
			if(!Singletons.gameMode.isSingleLevel || Singletons.gameMode.difficulty == EDifficulty.Hard)
			{
				isInitialSpawn = false;
			}

			// Starts or restarts recording and playback with the main user on the current level.
			StartLevelSafe(CrossPlatformUser.MainUser, Singletons.levelManager.currentLevel);

			if (isTracking && gdfl != null)
			{
				// store off nox's custom skin to aid in displaying the ghost in the actual playthrough data asynchronously
				gdfl.SetSkinId(LightFallCharacterCustomization.GetNoxSkinConfig().GetSkinId());

				// store off the pet too
				gdfl.SetPetid(LightFallCharacterCustomization.GetPetSkinConfig().GetSkinId());

				// log the player's position on the same position as the respawn point
				if (targetCharacter != null)
				{
					Vector2 firstPos = targetCharacter.GetPosition();
					// A teleport from and to the same point gives playback a starting sample with
					// nothing to ease from.
					gdfl.AddTeleport(currentTime, firstPos, firstPos);
					lastPos = firstPos;
					posTimer = 0;
					bloxTimer = 0;
					rotoBloxTimer = 0;

					// log rotation. we use getting the y rotation from the animator root
					float rotY = targetAnim != null ? targetAnim.transform.rotation.eulerAngles.y : 0;
					gdfl.AddRotation(currentTime, rotY);
					lastRotY = rotY;
				}
				else if (Singletons.startup != null && Singletons.startup.spawnCheckpoint != null)
				{
					// try to apply basic initial position in case we don't have a target to try to track from
					Vector2 initialPos = Singletons.startup.spawnCheckpoint.respawnPosition.ToVector2();
					gdfl.AddTeleport(currentTime, initialPos, initialPos);

					// reset initial rotation for the start of the level
					gdfl.AddRotation(currentTime, 0);

					// prefab initial states in the update loop to make it watte for a new update for positions and all that
					lastPos = initialPos;
					posTimer = 0;
					bloxTimer = 0;
					rotoBloxTimer = 0;
					lastRotY = 0;
				}
				else
				{
					// With no position source, the timers are set above the refresh rate so the
					// first update records right away.
					lastPos = Vector2.zero;
					posTimer = positionRefreshRate + 1;
					bloxTimer = positionRefreshRate + 1; ;
					rotoBloxTimer = positionRefreshRate + 1;
					lastRotY = 0;
				}
			}

			// place the ghost at nox's spawn checkpoint because the user activated it and it hasn't had updates yet
			if (Singletons.startup != null && Singletons.startup.spawnCheckpoint != null)
			{
				transform.position = Singletons.startup.spawnCheckpoint.respawnPosition;
			}
			else if(Singletons.noxController != null)
			{
				transform.position = Singletons.noxController.transform.position;
			}

			// anytime the player is on a run, try to display a ghost, so set the visibility from config data on
			// start, because we won't be running this script until we complete our first level of a speedrun, so we want to make sure it hides if needed.
			if (rival == null || !rival.HasGhostData() || !isRunning)
			{
				// Hides the ghost when there is no rival recording to play back, or when
				// StartLevel did not leave the ghost running.
				Deactivate();
			}
		}
	}

	/// <summary>
	/// Callback for when the player hits anything that would set the "last ground" position of their character
	/// Purely for syncing the player's ground position data while ingame
	/// </summary>
	private void OnNoxControllerHit(AreaNavigator.SweepHitWrapper hit)
	{
		// sync the ghost's position only when the controller hits something, and use the hit normal to move the target point back outside of the shape
		Vector2 offset = LightfallUtilities.OffsetFromColliderToHitTarget(Singletons.noxController.cachedCollider.bounds.ToRect(), hit.hit.point);
		SyncPosition(hit.hit.point.world + offset);
	}

	/// <summary>
	/// Sync data when a new lore collectible is grabbed, so we can remove it later if you die
	/// </summary>
	private void OnCollectiblePickUp(Collectible collectible)
	{
		// don't track collectible data for level select
		if (isRunning && isTracking)
		{
			// store off some representation of the collectible the player just picked up to panish later
			if (collectible.info.type == ECollectibleType.Lore)
			{
				// store off the collectible to the data being generated
				if (gdfl != null)
				{
					// Lore pickups are recorded immediately and also queued so a later death can
					// take them back out.
					gdfl.AddCollectiblePickUp(currentTime, collectible.info.id);
				}

				// store off the collectible ID to delete from the ghost data
				collectiblesToRemove.Add(collectible.info.id);
			}
		}
	}

	private void OnCollectibleUnlocked(Collectible collectible)
	{
		if (isRunning && isTracking)
		{
			// lore collectibles are touched upon pickup / 
			if (collectible.info.type == ECollectibleType.Lore)
			{
				// remove the collectible data in case a lore thing got double-picked-up when dying
				collectiblesToRemove.Remove(collectible.info.id);
			}
			else if (collectible.info.type == ECollectibleType.SimplePickUp)
			{
				// upgrade collectibles need to be delayed until unlock because data config is potentially contentious for multiple unlocks in the same place, even in the same process
				if (ghostForCurrentRun != null)
				{
					// Upgrades are only recorded once unlocked, so a death before unlocking never
					// leaves them in the data.
					gdfl.AddCollectiblePickUp(currentTime, collectible.info.id);
				}
			}
		}
	}

	/// <summary>
	/// Called when nox dies, so undo any non-permanent items so the ghost data mirrors the state of the level at the time of playback
	/// </summary>
	private void OnNoxDeath()
	{
		if (isRunning && isTracking)
		{
			// remove collectibles that the player picked up without keepign them from their death
			// remove as many collectibles as we have recorded from the active run
			if (gdfl != null)
			{
				// Takes back every lore pickup since the last unlock or death so playback matches
				// a level where they are still present.
				for (int i = 0, c = collectiblesToRemove.Count; i < c; ++i)
				{
					gdfl.RemoveCollectiblePickUp(collectiblesToRemove[i]);
				}
			}

			// clear the list of collectibles to remove
			collectiblesToRemove.Clear();
		}
	}

	/// <summary>
	/// run on late updates to move the ghost and store off player movement data, since we want things to move ~after~ the player character
	/// </summary>
	private void OnLateUpdate(float dt)
	{
		if(isRunning == false)
		{
			return;
		}

		// store off the current progress into the level we're at
		currentTime = GameUpdate.GetTime(timeType) - timeAtStartOfLevel;

		// update the ghost positioning every tick
		PositionRivalGhost(dt);

		// update the ghost data for the run if we're allowed to
		TrackGhostForCurrentRun(dt);
	}

	/// <summary>
	/// Per-frame update method for moving the ghost around to interpolate between position updates being fired from the rival object
	/// </summary>
	private void PositionRivalGhost(float deltaTime)
	{
		// Without a rival nothing moves, but recording still continues in TrackGhostForCurrentRun.
		if (rival == null || !rival.HasGhostData())
		{
			return;
		}

		// get position data we're syncing to and the next position if it's there for interpolation
		rival.GetDataAtTime(currentTime, out activePos, out activeNextPos, out GhostDataForLevel.OrientationSyncData activeRotNew, out GhostDataForLevel.AnimationSyncData activeAnimNew, out activeBlox, out activeNextBlox, out activeRotoBlox, out activeNextRotoBlox, out GhostDataForLevel.BloxAnimationSyncData activeBloxAnimNew);

		// timestamps need to be paired in both points or else we're pickup up incomplete information, we should only move if we have two points to lerp between
		if (activePos != null)
		{
			Vector2 destPos;
			if (activeNextPos != null)
			{
				// get deltatime
				float deltaPosTime = activeNextPos.time - activePos.time;

				// check for a valid deltatime in case client didn't have a chance to push new data for us yet
				if (deltaPosTime > 0 && currentTime.IsApproxOrMore(activePos.time, 0.001f) && currentTime.IsApproxOrLess(activeNextPos.time, 0.001f))
				{
					// lerp between the two points as the animation track playback is moving.
					// having only one position makes the nox ghost move less fluidly, because it captures a teleport or some other type of move
					float elapsedTime = currentTime - activePos.time;

					// dt will always increase through progress of the present level
					EasingDelegate activeFunc = TweenFunctions.GetFunction(movementInterpolation);

					// place the ghost with position data being applied now as well as last frame's position information
					destPos = TweenUtil.Ease(activeFunc, activePos.position, activeNextPos.position, elapsedTime, deltaPosTime);
				}
				else
				{
					// snap to the frame's position because we're outside of the range for timestamps into the level for these points
					destPos = activePos.position;
				}
			}
			else
			{
				// snap to the frame's position because there is only one position timestamp from the recorded run
				destPos = activePos.position;
			}

			// snap in the position because it looks better to be snappy than lagged like this with vsync and hardware interpolation turned on
			transform.position = destPos.ToVector3(transform.position.z);
		}

		// skip any null orientation updates to avoid snapping rotations to identity. this is because a lot of updates won't have new orientation information,
		// so we need to keep track of when the orientation has been modified in order to rotate the ghost properly
		if (activeRotNew != activeRot)
		{
			activeRot = activeRotNew;
			if (activeRot != null)
			{
				if (rotationTarget == null)
				{
					// Falls back to this transform the first time a rotation is needed without an
					// assigned target.
					rotationTarget = transform;
				}
				Vector3 rot = rotationTarget.rotation.eulerAngles;
				// Only the y angle comes from the recording; x and z keep their current values.
				rotationTarget.rotation = Quaternion.Euler(rot.x, activeRot.yRot, rot.z);
			}
		}

		// update animation data if we were able to find something. note the playback rate will have actual
		// current time in level state, so ghost animation and position are at least dt in sync with the player's actions
		if (activeAnimNew != activeAnim)
		{
			activeAnim = activeAnimNew;
			if (activeAnim != null)
			{
				activeAnim.Apply(this.cachedAnimator);
			}
		}

		// update the blox presence in 
		if (activeBlox != null)
		{
			isBloxVisible = activeBlox.isVisible;

			// the user is controlling blox and is one of the main users, so show the blox attached to nox
			if (ghostBlox != null)
			{
				bool isBloxShown = isGhostVisible && isBloxVisible;

				// use this flag to avoid setting the state of the blox ghost every frame we use this logic, because blox information is stored in a different pipeline
				if (ghostBlox.activeSelf != isBloxShown)
				{
					ghostBlox.SetActive(isBloxShown);
				}

				// update presentation data if the blox ghost is active and visible
				if (isBloxShown)
				{
					Vector2 destPos;
					// Easing to the next blox point happens only if the current one can move and
					// the next one is visible; otherwise it snaps.
					if (activeBlox.canMove && activeNextBlox != null && activeNextBlox.isVisible)
					{
						// get deltatime
						float deltaPosTime = activeNextBlox.time - activeBlox.time;

						// check for a valid deltatime in case client didn't have a chance to push new data for us yet
						if (deltaPosTime > 0 && currentTime.IsApproxOrMore(activeBlox.time, 0.001f) && currentTime.IsApproxOrLess(activeNextBlox.time, 0.001f))
						{
							// lerp between the two points as the animation track playback is moving.
							// having only one position makes the nox ghost move less fluidly, because it captures a teleport or some other type of move
							float elapsedTime = currentTime - activeBlox.time;

							// dt will always increase through progress of the present level
							EasingDelegate activeFunc = TweenFunctions.GetFunction(movementInterpolation);

							// place the ghost with position data being applied now as well as last frame's position information
							destPos = TweenUtil.Ease(activeFunc, activeBlox.position, activeNextBlox.position, elapsedTime, deltaPosTime);
						}
						else
						{
							// snap to the frame's position because we're outside of the range for timestamps into the level for these points
							destPos = activeBlox.position;
						}
					}
					else
					{
						// snap to the frame's position because there is only one position timestamp from the recorded run
						destPos = activeBlox.position;
					}

					// inspector tuning is set for Blox's Z position relative to the main camera, so use that if we have it, or our z setting if we're missing the blox
					float destZ = Singletons.noxBlox != null && Singletons.noxBlox.blox != null ? Singletons.noxBlox.blox.transform.position.z : ghostBlox.transform.position.z;

					// snap in the position because it looks better to be snappy than lagged like this with vsync and hardware interpolation turned on
					ghostBlox.transform.position = destPos.ToVector3(destZ);
				}
			}
		}
		else
		{
			isBloxVisible = false;

			if (ghostBlox != null)
			{
				ghostBlox.SetActive(false);
			}
		}

		// The roto blox shows only while the sample is visible and the ghost itself is visible.
		if (activeRotoBlox != null && activeRotoBlox.isVisible && isGhostVisible)
		{
			// the player is spinning blox and is one of the main users so warp them around
			if(ghostRotoBlox != null)
			{
				// The spin trigger fires only on the frame the roto blox becomes active, not each
				// frame.
				if(!ghostRotoBlox.activeSelf)
				{
					ghostRotoBlox.SetActive(isGhostVisible);
					// Spin direction comes from whether the next visible point lies to the right;
					// with no next visible point it defaults to clockwise.
					bool spinningCW = activeNextRotoBlox == null || !activeNextRotoBlox.isVisible ? true : activeNextRotoBlox.position.x >= activeRotoBlox.position.x;
					ghostRotoBloxAnim.SetBool("IsStaticSpin", false);
					ghostRotoBloxAnim.SetBool("IsSpinningCW", spinningCW);
					ghostRotoBloxAnim.SetTrigger("Spin");
				}

				// update presentation data if the blox ghost is active and visible
				Vector2 destPos;
				if (activeRotoBlox.canMove && activeNextRotoBlox != null && activeNextRotoBlox.isVisible)
				{
					// get deltatime
					float deltaPosTime = activeNextRotoBlox.time - activeRotoBlox.time;

					// check for a valid deltatime in case client didn't have a chance to push new data for us yet
					if (deltaPosTime > 0 && currentTime.IsApproxOrMore(activeRotoBlox.time, 0.001f) && currentTime.IsApproxOrLess(activeNextRotoBlox.time, 0.001f))
					{
						// lerp between the two points as the animation track playback is moving.
						// having only one position makes the nox ghost move less fluidly, because it captures a teleport or some other type of move
						float elapsedTime = currentTime - activeRotoBlox.time;

						// dt will always increase through progress of the present level
						EasingDelegate activeFunc = TweenFunctions.GetFunction(movementInterpolation);

						// place the ghost with position data being applied now as well as last frame's position information
						destPos = TweenUtil.Ease(activeFunc, activeRotoBlox.position, activeNextRotoBlox.position, elapsedTime, deltaPosTime);
					}
					else
					{
						// snap to the frame's position because we're outside of the range for timestamps into the level for these points
						destPos = activeRotoBlox.position;
					}
				}
				else
				{
					// snap to the frame's position because there is only one position timestamp from the recorded run
					destPos = activeRotoBlox.position;
				}

				float destZ = ghostRotoBlox.transform.position.z;

				// snap in the position because it looks better to be snappy than lagged like this with vsync and hardware interpolation turned on
				ghostRotoBlox.transform.position = destPos.ToVector3(destZ);
			}
		}
		else if (ghostRotoBlox != null)
		{
			ghostRotoBlox.SetActive(false);
		}

		// update animation state when parameters change. operates opposite rematch printout system - playback is largely actionable by being tristate / atomic, and the rematch just feeds raw data back in from local client runs
		if (activeBloxAnimNew != activeBloxAnim)
		{
			activeBloxAnim = activeBloxAnimNew;
			if (activeBloxAnim != null)
			{
				// if we're updating the animation for blox but it's ending or it's starting, flip the free control mode on and off for the count
				bool isFreeControlMode;
				// End countdown turns free control off and resets the time to -1; start countdown
				// sets it to 0; a time of 0 or more means free control is still running and the
				// time grows by the frame delta.
				if (activeBloxAnim.doEndCountdown)
				{
					isFreeControlMode = false;
					freeControlTime = -1f;
				}
				else if (activeBloxAnim.doStartCountdown)
				{
					isFreeControlMode = true;
					freeControlTime = 0f;

				}
				else if (freeControlTime.IsApproxOrMore(0.0f, 0.001f))
				{
					isFreeControlMode = true;
					freeControlTime += deltaTime;
				}
				else
				{
					isFreeControlMode = false;
				}

				if (isFreeControlMode && Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
				{
					// The blox animation gets progress as a fraction of the free-move duration; -1
					// means not in free control.
					activeBloxAnim.Apply(ghostBloxAnim, freeControlTime / Singletons.noxBlox.blox.freeMoveDuration);
				}
				else
				{
					activeBloxAnim.Apply(ghostBloxAnim, -1f);
				}
			}
		}
	}

	/// <summary>
	/// Run during game updates to monitor the player's references to track input from and update data presently being recorded for the current playthrough
	/// </summary>
	private void TrackGhostForCurrentRun(float deltaTime)
	{
		// not tracking data or don't have an file to write, so don't continue
		if (gdfl == null || !isTracking)
		{
			return;
		}

		posTimer += deltaTime;

		// Position is sampled at most once per refresh interval and only when it moved, which
		// keeps recordings small.
		if (posTimer >= positionRefreshRate)
		{
			// in case there's a tween running hardware interpolation, store off the destination position instead of the real one, so ghost animation-track playback will look smooth
			Vector2 currentPos = GetTargetPosition();

			// only store data if we need to
			if(!LightfallUtilities.IsApproxEqual(currentPos, lastPos))
			{
				lastPos = currentPos;
				gdfl.AddPosition(currentTime, currentPos);
			}
			posTimer = 0;
		}

		// update rotation as the player changes their forward vector per the game's basic movement cycle
		float rotY = targetAnim != null ? targetAnim.transform.rotation.eulerAngles.y : 0;
		// Rotation is checked every tick, not on a timer, and recorded only when the angle changes
		// beyond 0.001.
		if(!rotY.IsAngleEqual(lastRotY, 0.001f))
		{
			lastRotY = rotY;
			gdfl.AddRotation(currentTime, rotY);
		}


		// Update the animation state tracker
		GhostDataForLevel.AnimationSyncData currentState = new GhostDataForLevel.AnimationSyncData(currentTime, Singletons.noxAnim);

		// only record the animation state when it changed since the last update
		if (!currentState.Equals(lastAnimState))
		{
			lastAnimState = currentState;
			gdfl.AddAnimation(currentState);
		}

		// bail out if the blox component isn't ready for whatever reason
		if (Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
		{
			BloxControlMode controlMode = Singletons.noxBlox.blox.controlMode;
			bool craftsMobileBlox = Blox.IsMobileMode(controlMode);
			bool isProcessedBloxAnim = false;

			if (controlMode == BloxControlMode.Nothing)
			{
				// track when blox control mode ends to turn off all blox-related ghost data
				if (!lastBloxControlMode.Equals(BloxControlMode.Nothing))
				{
					// clear playback data when the player turn off their blox. this is forgiving behavior in case the user went a long time without updated mode state
					gdfl.AddBloxDespawn(currentTime);

					// exit rotoblox gait if needed
					if (isTrackingRotoBlox)
					{
						isTrackingRotoBlox = false;
						gdfl.AddBloxDespawn(currentTime, true);
					}
				}
			}
			else
			{
				// if we're currently tracking nox's rotoblox position, reset stuff to settle in with new history of motion or other positional behavior
				if (isTrackingRotoBlox)
				{
					// are we still spinning? if not, reset to user tracking
					if (!Singletons.noxBlox.blox.isSpinning)
					{
						isTrackingRotoBlox = false;
						gdfl.AddBloxVisiblePosition(currentTime, Singletons.noxBlox.blox.GetSpinningTransform().position.ToVector2(), true, true);
						gdfl.AddBloxDespawn(currentTime, true);
					}
					else
					{
						// Roto blox is sampled at two thirds of the refresh interval. Example:
						// 0.25s gives about 0.167s.
						float rotoFreq = positionRefreshRate * 0.667f;
						rotoBloxTimer += deltaTime;

						if(rotoBloxTimer >= rotoFreq)
						{
							gdfl.AddBloxVisiblePosition(currentTime, Singletons.noxBlox.blox.GetSpinningTransform().position.ToVector2(), true, true);
							rotoBloxTimer = 0f;
						}
					}
				}

				// switch from a blox mode to another blox mode. critical for if the player entered rotoblox
				if (lastBloxControlMode != controlMode)
				{
					// we're switching from another mode to RotoBlox, so stop tracking mobile blox position and track the spinning position of blox!
					if (controlMode == BloxControlMode.RotoBlox)
					{
						// Coming from another blox mode, the mobile blox gets a final hidden point
						// and a despawn before spin tracking begins.
						if (!lastBloxControlMode.Equals(BloxControlMode.Nothing))
						{
							// store off the present last position of the blox transform
							gdfl.AddBloxVisiblePosition(currentTime, Singletons.noxBlox.blox.transform.position.ToVector2(), false, false);
							gdfl.AddBloxDespawn(currentTime, false);
						}

						// we're now tracking / playing back the spin on rotoblox, then
						isTrackingRotoBlox = true;
						gdfl.AddBloxVisiblePosition(currentTime, Singletons.noxBlox.blox.GetSpinningTransform().position.ToVector2(), true, true);
						rotoBloxTimer = 0;
					}
					else
					{
						// track the mobile blox's last active position as a visible blox
						Vector2 bloxPos = Singletons.noxBlox.blox.GetActiveTansform().position.ToVector2();
						lastBloxPos = bloxPos;
						gdfl.AddBloxVisiblePosition(currentTime, bloxPos, craftsMobileBlox);
						bloxTimer = 0;

						// wherever the blox animation sync data changed, update the animation presentation data the ghost is tracking to show it on playback, ** including flipping to and from rotoblox animations in the animator!!! **
						bool isFreeControlMode = controlMode == BloxControlMode.FreeControl;
						// Flags describe the new mode: free control and its start countdown, an
						// end countdown when leaving free control, static spin, direction, and the
						// spin start on roto entry or on the first spinning tick of static spin.
						GhostDataForLevel.BloxAnimationSyncData bloxAnimationState = new GhostDataForLevel.BloxAnimationSyncData(currentTime, isFreeControlMode || controlMode == BloxControlMode.Platform || controlMode == BloxControlMode.Shield, isFreeControlMode, Singletons.noxBlox.blox.chargeCount, isFreeControlMode, !isFreeControlMode && lastBloxControlMode.Equals(BloxControlMode.FreeControl), (controlMode == BloxControlMode.StaticSpin), Singletons.noxBlox.blox.isSpinningClockwise, controlMode == BloxControlMode.RotoBlox || (!wasBloxSpinningLastFrame && Singletons.noxBlox.blox.isSpinning && controlMode == BloxControlMode.StaticSpin));
						if (!bloxAnimationState.Equals(lastBloxAnimState))
						{
							isProcessedBloxAnim = true;
							lastBloxAnimState = bloxAnimationState;
							gdfl.AddBloxAnimation(bloxAnimationState);
						}
					}
				}
				else if (craftsMobileBlox && controlMode != BloxControlMode.RotoBlox)
				{
					// if the controlmode for blox has been the same across two ticks and it's a mobile mode, update the mobile mode position
					float maxDelay = controlMode == BloxControlMode.FreeControl ? positionRefreshRate * 0.5f : positionRefreshRate;

					bloxTimer += deltaTime;

					if (bloxTimer >= maxDelay)
					{
						bloxTimer = 0;
						Vector2 bloxPos = Singletons.noxBlox.blox.transform.position.ToVector2();

						// don't add new points if the blox position hasn't changed
						if (!LightfallUtilities.IsApproxEqual(bloxPos, lastBloxPos))
						{
							lastBloxPos = bloxPos;
							gdfl.AddBloxVisiblePosition(currentTime, bloxPos, craftsMobileBlox);
						}
					}
				}
			}

			// store off the animation state for spinning into the next level if it changed.
			if (!isProcessedBloxAnim && controlMode == BloxControlMode.StaticSpin && Singletons.noxBlox.blox.isSpinning && !wasBloxSpinningLastFrame)
			{
				isProcessedBloxAnim = true;
				GhostDataForLevel.BloxAnimationSyncData bloxAnimationState = new GhostDataForLevel.BloxAnimationSyncData(currentTime, false, false, Singletons.noxBlox.blox.chargeCount, false, false, true, Singletons.noxBlox.blox.isSpinningClockwise, true);
				lastBloxAnimState = bloxAnimationState;
				gdfl.AddBloxAnimation(bloxAnimationState);
			}

			// These last-tick values must be stored after all checks above, which compare against
			// the previous tick.
			lastBloxControlMode = controlMode;
			wasLastBloxModeMovable = craftsMobileBlox;
			wasBloxSpinningLastFrame = Singletons.noxBlox.blox.isSpinning;
		}
	}

	//! Getters for the ghost character. These values will give info about the present level or the one we're mirroring when populated,
	//!  using the targets we're assigning in the inspector as the ghost's focus automatically

	/// <summary>
	/// Set the character movement component and animation component to use as the source of playback tracking for this ghost's playback
	/// </summary>
	public void SetTarget(IMovingCharacter character, Animator anim)
	{
		targetCharacter = character;
		targetAnim = anim;
	}

	/// <summary>
	/// locate the player's position
	/// </summary>
	public Vector2 GetTargetPosition()
	{
		if(targetCharacter != null)
		{
			return targetCharacter.GetPosition();
		}
		return Vector2.zero;
	}

	/// <summary>
	/// Locate the player's velocity
	/// </summary>
	public Vector2 GetTargetVelocity()
	{
		if (targetCharacter != null)
		{
			return targetCharacter.GetVelocity();
		}
		return Vector2.zero;
	}

	/// <summary>
	/// Retrieve the target character's animation state name, if possible
	/// </summary>
	public int GetTargetAnimationState()
	{
		// Returns 0 when there is no animator or it is disabled.
		if(targetAnim != null && targetAnim.isActiveAndEnabled)
		{
			// mlugg the animated state this frame into a hash for comparison to a recorded hash value
			return targetAnim.GetCurrentAnimatorStateInfo(0).fullPathHash;
		}
		return 0;
	}

	/// <summary>
	/// run when the user toggles ghosts on / off in the settings menu
	/// </summary>
	private void OnGhostDisplayChanged(bool doDisplay)
	{
		// Toggling from settings does not reset the position, so the ghost stays in step with
		// playback.
		SetVisibility(doDisplay, false);
	}

}
