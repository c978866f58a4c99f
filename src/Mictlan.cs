using UnityEngine;
using Camera2D;
using System;
using System.Collections.Generic;
using DarkTonic.MasterAudio;

/// <summary>
/// Boss fight: starts when the player touches it, pulls platforms and the blox toward the swallow
/// point, breaks walls on timers within each phase, and moves to the next phase whenever it is hit;
/// passing the last phase completes the level.
/// </summary>
public class Mictlan : MonoBehaviour {
    private const string WALL_BROKEN_ANIM_PARAM = "IsBroken";
    private const int WALL_ANIM_LAYER = 0;
    private const float CRYSTAL_SPAWN_TIME = 0.8f;

    /// <summary>
    /// Returned when the phase index is out of range; its empty arrays make the wall and platform
    /// loops do nothing.
    /// </summary>
    private static readonly PhaseData DEFAULT_PHASE_DATA = new PhaseData() {
        platforms = new PlatformSpawnData() {
            spawnAmount = new DifficultyDependentMinMaxInt(),
            spawnDelay = new DifficultyDependentMinMax(),
            types = new PlatformWeigthedType[0]
        },
        swallowSpeed = new DifficultyDependentFloat(),
        walls = new WallBreakData[0] 
    };
    private static readonly WallBreakData DEFAULT_WALL_DATA = new WallBreakData() {
        breakDelay = new DifficultyDependentFloat(),
        wallType = new DifficultyDependentWallType() { normal = EWallType.None, hard = EWallType.None }
    };

    #region EVENTS

    public static event Action<Mictlan> onNewPhase;
    public static event Action<Mictlan> onDefeated;

    #endregion

    #region EDITOR TYPES

    /// <summary>
    /// Data about how phases progress. To restart phases, just restart the mictlan.
    /// </summary>
    [Serializable]
    public struct PhaseData {
        /// <summary>
        /// The speed at which blox and siphoned platforms approach the mictlan.
        /// </summary>
        public DifficultyDependentFloat swallowSpeed;
        /// <summary>
        /// Data about how siphonable platforms are spawned in this phase.
        /// </summary>
        public PlatformSpawnData platforms;
        /// <summary>
        /// Data about what walls are broken during this phase and when.
        /// </summary>
        public WallBreakData[] walls;
    }

    /// <summary>
    /// Determines what wall is broken.
    /// </summary>
    public enum EWallType {
        None,
        Shooter,
        Crystal,
    }

    /// <summary>
    /// Sets what wall is broken after a specified amount of time.
    /// </summary>
    [Serializable]
    public struct WallBreakData {
        /// <summary>
        /// The amount of time between the last break and this break.
        /// </summary>
        public DifficultyDependentFloat breakDelay;
        /// <summary>
        /// Which type of wall is broken on this break.
        /// </summary>
        public DifficultyDependentWallType wallType;
    }

    /// <summary>
    /// Sets which type of wall is broken at a specific break.
    /// </summary>
    [Serializable]
    public struct DifficultyDependentWallType {
        /// <summary>
        /// The type of wall broken when the game is set to normal difficulty.
        /// </summary>
        public EWallType normal;
        /// <summary>
        /// The type of wall broken when the game is set to hard difficulty.
        /// </summary>
        public EWallType hard;

        /// <summary>
        /// Gets the wall type, based on the current game mode.
        /// </summary>
        public EWallType Get() {
            return Get(Singletons.gameMode != null ? Singletons.gameMode.difficulty : EDifficulty.Normal);
        }

        /// <summary>
        /// Gets the wall type, based on the specified difficulty.
        /// </summary>
        public EWallType Get(EDifficulty difficulty) {
            switch (difficulty) {
            case EDifficulty.Hard:
                return hard;
            default:
                return normal;
            }
        }
    }

    /// <summary>
    /// Holds any thing relevant to spawning platform whose locked inside a wall.
    /// </summary>
    [Serializable]
    public struct DetachableWallCrysal {
        /// <summary>
        /// The animator to play the detach animation.
        /// </summary>
        public Animator anim;
        /// <summary>
        /// Whats actually being detached.
        /// </summary>
        public MictlanWallCrystal crystal;

        /// <summary>
        /// Kept so a pending break or restore callback can be cancelled when the opposite action
        /// begins; the struct sits in an array and is changed in place through that array.
        /// </summary>
        private UnhandledOperation.Wrapper animWaitOp;

        /// <summary>
        /// Does the detach animation and exposes the platform.
        /// </summary>
        public void BreakWall() {
            Singletons.audio.PlaySound("FallingRock_Explosion");

            // When the animator is already broken, or there is none, the crystal is exposed at
            // once instead of waiting for an animation that will not play.
            if (anim != null && !anim.GetBool(WALL_BROKEN_ANIM_PARAM)) {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                // The wait is set up before the bool changes so the transition that the bool
                // starts is the one that gets caught.
                animWaitOp = anim.WaitForNextAnimation(WALL_ANIM_LAYER, Break_Internal);
                anim.SetBool(WALL_BROKEN_ANIM_PARAM, true);
            } else {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                Break_Internal();
            }
        }

        private void Break_Internal() {
            // A crystal whose shell was already broken is not exposed again.
            if (crystal != null && !crystal.wasShellBroken) {
                crystal.Expose();
            }
        }

        /// <summary>
        /// Does the attach animation and restores the wall.
        /// </summary>
        public void RestoreWall() {
            if (anim != null && anim.GetBool(WALL_BROKEN_ANIM_PARAM)) {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                animWaitOp = anim.WaitForNextAnimation(WALL_ANIM_LAYER, Restore_Internal);
                anim.SetBool(WALL_BROKEN_ANIM_PARAM, false);
            } else {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                Restore_Internal();
            }
        }

        private void Restore_Internal() {
            if (crystal != null)
            {
                crystal.RestoreBehindWall();
            }
        }

        /// <summary>
        /// Only a crystal that is still hidden and whole counts as a target, so one crystal is
        /// never broken twice.
        /// </summary>
        public bool CanBeBroken() {
            return crystal != null && !crystal.isExposed && !crystal.wasShellBroken;
        }
    }

    /// <summary>
    /// Holds any thing relevant to closing a shooter.
    /// </summary>
    [Serializable]
    public struct DetachableWallShooter {
        /// <summary>
        /// The animator to play the detach animation.
        /// </summary>
        public Animator anim;
        /// <summary>
        /// Whats actually being detached.
        /// </summary>
        public Shooter shooter;

        private UnhandledOperation.Wrapper animWaitOp;

        /// <summary>
        /// Does the detach animation and re-opens the shooter.
        /// </summary>
        public void BreakWall() {
            Singletons.audio.PlaySound("FallingRock_Explosion");

            if (anim != null && !anim.GetBool(WALL_BROKEN_ANIM_PARAM)) {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                animWaitOp = anim.WaitForNextAnimation(WALL_ANIM_LAYER, Break_Internal);
                anim.SetBool(WALL_BROKEN_ANIM_PARAM, true);
            } else {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                Break_Internal();
            }
        }

        private void Break_Internal() {
            if (shooter != null && shooter.isClosed) {
                shooter.Activate();
            }
        }

        /// <summary>
        /// Does the attach animation and re-closes the shooter.
        /// </summary>
        public void RestoreWall() {
            if (anim != null && anim.GetBool(WALL_BROKEN_ANIM_PARAM)) {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                animWaitOp = anim.WaitForNextAnimation(WALL_ANIM_LAYER, Restore_Internal);
                anim.SetBool(WALL_BROKEN_ANIM_PARAM, false);
            } else {
                if (animWaitOp != null)
                    animWaitOp.SafeCancel();

                Restore_Internal();
            }
        }

        private void Restore_Internal() {
            if (shooter != null)
            {
                shooter.Deactivate();
            }
        }


        /// <summary>
        /// Only a closed shooter can be broken; an open one is skipped.
        /// </summary>
        public bool CanBeBroken() {
            return shooter != null && shooter.isClosed;
        }
    }

    /// <summary>
    /// Holds the spawn controls for siphonable platforms.
    /// </summary>
    [Serializable]
    public struct PlatformSpawnData {
        /// <summary>
        /// Enumerates what platform are to be spawned and their weight.
        /// </summary>
        public PlatformWeigthedType[] types;

        /// <summary>
        /// The amount of time between consecutive spawns.
        /// </summary>
        public DifficultyDependentMinMax spawnDelay;

        /// <summary>
        /// The amount of platforms to be spawned in a row.
        /// </summary>
        public DifficultyDependentMinMaxInt spawnAmount;
    }

    /// <summary>
    /// Holds data about how often a certain type of siphonable platform is spawned.
    /// </summary>
    [Serializable]
    public struct PlatformWeigthedType {
        /// <summary>
        /// The type of siphonable to be spawned.
        /// </summary>
        public MictlanSiphonObject.EType type;
        /// <summary>
        /// How likely this platform is to be spawned vs a different type.
        /// </summary>
        public DifficultyDependentFloat weight;
    }

    /// <summary>
    /// Holds data about a zone that platform should be spawned at.
    /// </summary>
    [Serializable]
    public struct PlatformSpawner {
        /// <summary>
        /// The center of the zone to spawn things.
        /// </summary>
        public Transform location;
        /// <summary>
        /// The width of the zone, centered on the zone's pivot.
        /// </summary>
        public float zoneWidth;
        /// <summary>
        /// The height of the zone, centered on the zone's pivot.
        /// </summary>
        public float zoneHeight;
        /// <summary>
        /// The amount of zones horizontally (the width). 1 should be default.
        /// </summary>
        public int horzSectors;
        /// <summary>
        /// The amount of zones vertically (the height). At least 2 is recommended.
        /// </summary>
        public int vertSectors;
        /// <summary>
        /// The maximum amount to stagger the x posiiton of a platform.
        /// </summary>
        public float xRandomVariance;
    }

    #endregion

    #region EDITOR FIELDS

    /// <summary>
    /// Where siphonable platform are removed and blox is despawned.
    /// </summary>
    [SerializeField]
    Transform platformSwallowPoint;

    /// <summary>
    /// The starting parent of siphonable platforms.
    /// </summary>
    [SerializeField]
    GameObject platformsCommonParent;

    /// <summary>
    /// What the game switches to after defeating this.
    /// </summary>
    [SerializeField]
    Actor actorOnDefeated;

    /// <summary>
    /// Holds data about when to spawn platform.
    /// </summary>
    [SerializeField]
    PlatformSpawner spawner = new PlatformSpawner() { location = null, zoneWidth = 5, zoneHeight = 10, horzSectors = 1, vertSectors = 4, xRandomVariance = 1 };

    /// <summary>
    /// Determine how platform are spawned.
    /// </summary>
    [SerializeField]
    PhaseData[] phases = new PhaseData[0];

    /// <summary>
    /// Holds platform that are contained inside crystals momentarily before being set free.
    /// </summary>
    [SerializeField]
    DetachableWallCrysal[] crystals = new DetachableWallCrysal[0];

    /// <summary>
    /// Holds platforms in shooters momentarily before being set free.
    /// </summary>
    [SerializeField]
    DetachableWallShooter[] shooters = new DetachableWallShooter[0];

    /// <summary>
    /// Name of the animator int parameter for the phase.
    /// </summary>
    [SerializeField]
    string phaseAnimParam = "Phase";

    /// <summary>
    /// Name of the animator trigger parameter for the completion animation.
    /// </summary>
    [SerializeField]
    string finishAnimTrigger = "Defeat";

    [SerializeField]
    CameraShakeParams hitCameraShake = new CameraShakeParams();

    [SerializeField]
    SimpleCameraBlocker[] cameraWallsToDeactivateOnCompletion = new SimpleCameraBlocker[0];

    [SerializeField]
    float initialPlatformSpawnDelay = 5;

    /// <summary>
    /// Handles the level ending after defeating mictlan.
    /// </summary>
    [SerializeField]
    LoadLevelOnContact levelEnd;

    /// <summary>
    /// Used for detecting when mictlan should start.
    /// </summary>
    [SerializeField]
    CollisionProxy trigger;
    #endregion

    #region PRIVATE FIELDS

    /// <summary>
    /// Index of the next wall break inside the current phase; it goes back to zero at each new
    /// phase.
    /// </summary>
    int currentWallIndex = 0;

    Animator cachedAnimator;
    PlaySoundResult hitSound;

    List<MictlanSiphonObject> activePlatforms;
    MultiMap<MictlanSiphonObject.EType, MictlanSiphonObject> inactivePlatforms;
    List<int> sectors;
    List<MictlanSiphonObject> spawnBuffer;
    List<int> wallIndices;

    TimerWrapper spawnPlatformTimer;
    TimerWrapper wallBreakTimer;

    #endregion

    #region PROPERTIES

    /// <summary>
    /// Was this mictlan defeated?
    /// </summary>
    public static bool wasCompleted { get; private set; }

    /// <summary>
    /// is this mictlan being activated?
    /// </summary>
    public bool isActive { get; private set; }

    /// <summary>
    /// Which phase it is currently on, or -1 if not started.
    /// </summary>
    public int currentPhase { get; private set; }

    #endregion

    #region UNITY CALLS
    void Awake() {
        isActive = false;
        currentPhase = -1;
        cachedAnimator = this.GetComponentInHierarchy<Animator>();

        activePlatforms = new List<MictlanSiphonObject>();
        inactivePlatforms = new MultiMap<MictlanSiphonObject.EType, MictlanSiphonObject>();
        // Capacity is one entry per sector; e.g. the default 1 x 4 grid gives 4.
        sectors = new List<int>(spawner.horzSectors * spawner.vertSectors);
        spawnBuffer = new List<MictlanSiphonObject>();
        wallIndices = new List<int>();

        // Every platform type gets a key up front so the type lists exist before any platform is
        // added to them.
        for (int i = 0; i < MictlanSiphonObject.s_AllTypes.Length; i++) {
            inactivePlatforms.AddKey(MictlanSiphonObject.s_AllTypes[i]);
        }

        spawnPlatformTimer = new TimerWrapper();
        wallBreakTimer = new TimerWrapper();
    }

    /// <summary>
    /// Completion is static so other code can read it; it is cleared here every time a boss loads.
    /// </summary>
    void Start() {
        wasCompleted = false;

        //go and make sure all platform in this board are deactivated.
        var platforms = platformsCommonParent.GetComponentsInHierarchy<MictlanSiphonObject>();
        for (int i = 0; i < platforms.Count; i++) {
            // Platforms of type Other are not pooled; they join the active list only through
            // AddSiphonable.
            if (platforms[i].platformType == MictlanSiphonObject.EType.Other) continue;

            inactivePlatforms.AddValue(platforms[i].platformType, platforms[i]);
            platforms[i].DeactivateSiphonable();
        }

        for (int i = 0; i < crystals.Length; i++) {
            crystals[i].RestoreWall();
        }
        for (int i = 0; i < shooters.Length; i++) {
            shooters[i].RestoreWall();
        }

        MictlanWallCrystal.onShellBroken += OnWallCrystalBroken;

        if (trigger != null) {
            trigger.onTriggerEnter2D += HandleCollisionEnter;
        }

        // Dying resets an unfinished fight so it can be started again from the trigger.
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    void OnDestroy() {
        spawnPlatformTimer.SafeCancel();
        wallBreakTimer.SafeCancel();
        hitCameraShake.Stop();
        hitSound.SafeStop();

        // The boss snapshot and the blox movement flag are undone on destroy too, so they do not
        // stay on after leaving mid-fight.
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);

        if (isActive && Singletons.noxBlox != null && Singletons.noxBlox.blox != null) {
            Singletons.noxBlox.blox.canBeMovedWhileStatic = false;
        }

        MictlanWallCrystal.onShellBroken -= OnWallCrystalBroken;

        if (trigger != null) {
            trigger.onTriggerEnter2D -= HandleCollisionEnter;
        }

        Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    void ResetOnDeath() {
        //reset the fight if it hasn't been won
        if (!wasCompleted) {
            spawnPlatformTimer.SafeCancel();
            wallBreakTimer.SafeCancel();
            hitCameraShake.Stop();
            hitSound.SafeStop();

            Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);

            if (isActive) {
                isActive = false;
                Singletons.noxBlox.blox.canBeMovedWhileStatic = false;
            }

            // Phase and wall index are not reset here; the next start sets the phase to -1 and
            // NextPhase sets the wall index to zero.
            if (cachedAnimator != null)
                cachedAnimator.SetInteger(phaseAnimParam, 0);

            //we have to loop backwards to prevent an error.
            for (int i = activePlatforms.Count - 1; i >= 0; i--) {
                DeactivatePlatform(i);
            }

            for (int i = 0; i < crystals.Length; i++) {
                crystals[i].RestoreWall();
            }
            for (int i = 0; i < shooters.Length; i++) {
                shooters[i].RestoreWall();
            }
        }
    }

    /// <summary>
    /// The boss's own collider starts the fight only when no separate trigger proxy is assigned, so
    /// the fight never starts from both.
    /// </summary>
    void OnTriggerEnter2D(Collider2D col) {
        if (trigger == null) {
            HandleCollisionEnter(col);
        }
    }

    void OnCollisionEnter2D(Collision2D col) {
        if (trigger == null) {
            HandleCollisionEnter(col.collider);
        }
    }

    void HandleCollisionEnter(Collider2D col) {
        //0. Make sure we can trigger mictlan 
        if (isActive || wasCompleted) return;

        //1. Make sure the collider belongs to nox
        if (!col.CompareTag("Player")) return;

        //2. Start up Mictlan
        isActive = true;
        // Setting -1 makes NextPhase begin at phase 0 and turn on the boss audio snapshot.
        currentPhase = -1;
        Singletons.noxBlox.blox.canBeMovedWhileStatic = true;

        NextPhase();
        spawnPlatformTimer.StartAutoTimer(initialPlatformSpawnDelay, SpawnPlatform);
    }

    #endregion

    #region INFO GETTERS
    PhaseData GetCurrentPhase() {
        // Out-of-range indices, -1 before start or phases.Length after the final hit, give the
        // empty default instead of throwing.
        if (currentPhase < 0 || currentPhase >= phases.Length) return DEFAULT_PHASE_DATA;
        return phases[currentPhase];
    }
    WallBreakData GetCurrentWallData() {
        PhaseData rawPhase = GetCurrentPhase();
        if (currentWallIndex < 0 || currentWallIndex >= rawPhase.walls.Length) return DEFAULT_WALL_DATA;
        return rawPhase.walls[currentWallIndex];
    }
    #endregion

    #region PHASING METHODS
    void NextPhase() {
        if (currentPhase < 0) {
            currentPhase = 0;
            Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Boss, 0.5f, 20);
        } else {
            currentPhase++;
        }

        onNewPhase.SafeInvoke(this);

        if (cachedAnimator != null)
            cachedAnimator.SetInteger(phaseAnimParam, currentPhase);

        // Moving past the last phase ends the fight; e.g. with 3 phases the third hit pushes
        // currentPhase to 3 and calls Complete.
        if (currentPhase >= phases.Length) {
            Complete();
        }
        //else should be handled elsewhere
        else if ((currentWallIndex = 0) < GetCurrentPhase().walls.Length) {
            wallBreakTimer.StartAutoTimer(GetCurrentWallData().breakDelay.Get(), BreakWall);
        }
    }

    void Complete() {
        // No completion while the player is dead, so a death and a final hit in the same moment do
        // not end the level.
        if (Singletons.noxState == null || Singletons.noxState.isDead) return;

        if (!wasCompleted) {
            wasCompleted = true;
            spawnPlatformTimer.SafeCancel();
            wallBreakTimer.SafeCancel();

            Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);

            Singletons.noxBlox.blox.canBeMovedWhileStatic = false;

            if (actorOnDefeated != null) {
                Singletons.camera2d.SetMainActor(actorOnDefeated, 1);
            }
            //because blox ON TOP of platforms throw them off
            Singletons.noxAnim.Hide();
            // Each active platform is warned before the level ends; with the player sprite hidden
            // the blox does not stay on a platform that is leaving.
            for (int i = 0; i < activePlatforms.Count; i++) {
                activePlatforms[i].NotifyOfUpcomingDeactivation(null);
            }
            if (cameraWallsToDeactivateOnCompletion != null && cameraWallsToDeactivateOnCompletion.Length > 0) {
                for (int i = 0; i < cameraWallsToDeactivateOnCompletion.Length; i++) {
                    cameraWallsToDeactivateOnCompletion[i].DisableBlocker();
                }
            }

            if (cachedAnimator != null)
                cachedAnimator.SetTrigger(finishAnimTrigger);

            onDefeated.SafeInvoke(this);

            if (levelEnd != null) {
                levelEnd.ForceTrigger();
            }
        }
    }
    #endregion

    #region WALL METHODS
    /// <summary>
    /// Runs from the wall timer; each call uses the wall entry at currentWallIndex and then
    /// schedules the next one in this phase.
    /// </summary>
    void BreakWall() {
        //1. Get the correct wall type
        WallBreakData wallData = GetCurrentWallData();
        EWallType wallType = wallData.wallType.Get();

        //2. Break the wall based on the wall type
        if (wallType != EWallType.None) {
            switch (wallType) {
            case EWallType.Shooter: {

                    //Find a random shooter to break
                    wallIndices.Clear();
                    for (int i = 0; i < shooters.Length; i++) {
                        if (shooters[i].CanBeBroken()) wallIndices.Add(i);
                    }

                    // When no shooter can still be broken the break is skipped, but the schedule
                    // still moves on.
                    if (wallIndices.Count > 0) {
                        int index = wallIndices[UnityEngine.Random.Range(0, wallIndices.Count)];
                        shooters[index].BreakWall();
                    }
                }
                break;
            case EWallType.Crystal: {
                    /**
                     * Make sure break them in consecutive order.
                     * This both looks nicer and make it so that the level is doable in normal and potentially close to doable in speed run.
                     */
                    if (Singletons.gameMode.isSpeedRun) {
                        // In speed runs crystals break in array order, so the order is the same on
                        // every attempt.
                        for (int i = 0; i < crystals.Length; i++) {
                            if (crystals[i].CanBeBroken()) {
                                crystals[i].BreakWall();
                                break;
                            }
                        }
                    } else {
                        wallIndices.Clear();
                        for (int i = 0; i < crystals.Length; i++) {
                            if (crystals[i].CanBeBroken()) wallIndices.Add(i);
                        }

                        if (wallIndices.Count > 0) {
                            int index = wallIndices[UnityEngine.Random.Range(0, wallIndices.Count)];
                            crystals[index].BreakWall();
                        }
                    }
                }
                break;
            }
        }

        //3. Move to the next stage
        if ((++currentWallIndex) < GetCurrentPhase().walls.Length) {
            wallBreakTimer.StartAutoTimer(GetCurrentWallData().breakDelay.Get(), BreakWall);
        }
    }
    #endregion

    #region DAMAGE METHODS

    void OnWallCrystalBroken(MictlanWallCrystal crystal) {
        GetHit();
    }

    public void GetHit() {
        // Hits before the fight starts, after it ends, or after a reset are ignored, so no phase
        // is skipped.
        if (!isActive || currentPhase < 0 || currentPhase >= phases.Length)
            return;

        TakeDamage_Internal();
    }

    void TakeDamage_Internal() {
        hitCameraShake.Start();
        hitSound.SafeStop();
        hitSound = Singletons.audio.PlaySound("Mictlan_GetHit");
        NextPhase();
    }

    #endregion

    #region SPAWN CONTROL METHODS

    void FixedUpdate() {
        //only do something if active
        if (!isActive) return;
        // Nothing moves before the first phase or after the last one, even though isActive stays
        // true once the fight is complete.
        if (currentPhase < 0 || currentPhase >= phases.Length) return;

        float offset = GetCurrentPhase().swallowSpeed.Get() * Time.fixedDeltaTime;

        //move siphonables
        for (int i = activePlatforms.Count - 1; i >= 0; i--) {
            if (!activePlatforms[i].CanBeSiphoned()) continue;

            //var to optimize local access time.
            MictlanSiphonObject platform = activePlatforms[i];

            //move the platform
            Vector3 newpos = platform.transform.position;
            // Pulling only raises x, so the swallow point must sit to the right of the spawn zone.
            newpos.x += offset;
            platform.transform.position = newpos;

            //deactivate the platform if necessary
            if (platform.transform.position.x > platformSwallowPoint.position.x) {
                // Once past the swallow point, the platform reports whether it damages the boss
                // and goes back to its pool only after its deactivation finishes.
                platform.NotifyOfUpcomingDeactivation(() => {
                    bool wasHurting = platform.DamageMictlanOnSwallow();
                    DeactivatePlatform(platform);

                    if (wasHurting) {
                        TakeDamage_Internal();
                    }
                });
            }
        }

        // The blox is pulled only in free-control or static modes and is unspawned once its left
        // edge passes the swallow point.
        if (Singletons.noxBlox.blox.controlMode == BloxControlMode.FreeControl || Singletons.noxBlox.blox.controlMode == BloxControlMode.StaticBlock) {
            //move blox 
            Vector3 newpos = Singletons.noxBlox.blox.transform.position;
            newpos.x += offset;
            Singletons.noxBlox.blox.transform.position = newpos;

            //blox deactivate on swallow
            if (Singletons.noxBlox.blox.cachedCollider2D.bounds.min.x > platformSwallowPoint.position.x) {
                Singletons.noxBlox.blox.UnSpawn();
            }

            //now lets worry about nox hooking and stuff

            if (Singletons.noxController.IsTouchingBlox() && !Singletons.noxController.IsHookedToMovableNavigation()) {
                Singletons.noxController.HookToMovableNavigation();
            }
        }
    }

    void SpawnPlatform() {
        //short var for current phase data.
        PhaseData curPhase = GetCurrentPhase();

        //1. Determine max and random spawn
        int sectorCount = spawner.horzSectors * spawner.vertSectors;
        // The spawn count is capped at the sector count so every platform gets its own sector.
        int spawnCount = Mathf.Min(curPhase.platforms.spawnAmount.Get().random, sectorCount);

        //2. Reset the sectors list 
        sectors.Clear();
        for (int i = 0; i < sectorCount; i++) {
            sectors.Add(i);
        }

        //3. Decide what platforms to spawn
        float max = 0;
        // The total uses only types that still have pooled platforms, which keeps the random draw
        // in range of the types that can be picked.
        for (int i = 0; i < phases[currentPhase].platforms.types.Length; i++) {
            //short var for speed 
            PlatformWeigthedType curType = phases[currentPhase].platforms.types[i];

            //dont worry about it here
            if (curType.type == MictlanSiphonObject.EType.Other) continue;

            //ignore categories with nothing inside.
            if (inactivePlatforms.GetValuesSafe(curPhase.platforms.types[i].type).Count < 1) continue;

            //get the max by adding all the right values
            max += curPhase.platforms.types[i].weight.Get();
        }

        spawnBuffer.Clear();

        //add the first platform in spawnBuffer for nox to pick up.
        List<MictlanSiphonObject> first = inactivePlatforms.GetValues(MictlanSiphonObject.EType.RegularPlatform);
        if (first != null && first.Count > 0) {
            spawnBuffer.Add(first[0]);
            first.RemoveAt(0);
        }

        //getting a random platform for the remaining spots
        for (int j = 0, count = spawnCount - spawnBuffer.Count; j < count; j++) {
            //get random number in range of max
            float value = UnityEngine.Random.Range(0, max);

            //go till it matches
            float sum = 0;
            for (int i = 0; i < curPhase.platforms.types.Length; i++) {
                //short var for speed
                PlatformWeigthedType curType = curPhase.platforms.types[i];

                //dont worry about it here
                if (curType.type == MictlanSiphonObject.EType.Other) continue;

                //get group for the chance
                List<MictlanSiphonObject> newGroup = inactivePlatforms.GetValues(curType.type);
                if (newGroup == null || newGroup.Count < 1) continue;

                float tempWeight = curType.weight.Get();//avoid multiple calls.
                sum += tempWeight;

                // Roulette pick: e.g. weights 2 and 1 give max 3, and a draw of 2.5 lands on the
                // second type; when a type's pool runs out its weight leaves max.
                if (value <= sum) {
                    spawnBuffer.Add(newGroup[0]);
                    newGroup.RemoveAt(0);

                    //re-weigh if its empty now.
                    if (newGroup.Count < 1) {
                        max -= tempWeight;
                    }

                    break;
                }
            }
        }

        //go and spawn
        for (int i = 0; i < spawnBuffer.Count; i++) {
            //random index of sectors
            int index = UnityEngine.Random.Range(0, sectors.Count);
            int sector = sectors[index];
            sectors.RemoveAt(index);

            //convert sector into x and y
            int x = sector % spawner.horzSectors, y = sector / spawner.horzSectors;
            spawnBuffer[i].ActivateSiphonable();
            activePlatforms.Add(spawnBuffer[i]);

            Vector3 pos = GetSectorCenter(x, y);
            pos.x += UnityEngine.Random.Range(-spawner.xRandomVariance, spawner.xRandomVariance);
            spawnBuffer[i].transform.position = pos;
        }

        // After spawning, the next round is scheduled using this phase's delay range.
        float newDelayTime = curPhase.platforms.spawnDelay.Get().random;
        spawnPlatformTimer.StartAutoTimer(newDelayTime, SpawnPlatform);
    }

    /// <summary>
    /// Gets a location of a given zone sector. 0, 0 is upper left
    /// </summary>
    /// <returns>The sector</returns>
    Vector3 GetSectorCenter(int x, int y) {
        // Sector 0,0 is the upper-left; e.g. width 5 and 1 column puts the center x at the zone's
        // center.
        if (spawner.location == null) return Vector3.zero;

        //get the upper left of the sector thing
        Vector3 post = this.spawner.location.position;
        post.x -= spawner.zoneWidth / 2;
        post.y += spawner.zoneHeight / 2;

        //determine the sector dimensions
        float sectorWidth = spawner.zoneWidth / spawner.horzSectors;
        float sectorHeight = spawner.zoneHeight / spawner.vertSectors;

        //move from the corner to the center of this sector.
        post.x += sectorWidth / 2;
        post.y -= sectorHeight / 2;

        //move to the correct sector based on x and y
        return post + new Vector3(x * sectorWidth, -y * sectorHeight, 0);
    }
    #endregion

    #region SIPHONABLE MANAGEMENT
    public void AddSiphonable(MictlanSiphonObject obj) {
        // Only platforms of type Other are taken here; pooled types come in through SpawnPlatform.
        if (obj != null && obj.platformType == MictlanSiphonObject.EType.Other) {
            activePlatforms.Add(obj);
        }
    }
    /*
     * Since the internal lists are kept seperate we deffer this to the function with the index parameter.
     */
    void DeactivatePlatform(MictlanSiphonObject obj) {
        int index = activePlatforms.IndexOf(obj);
        if (index >= 0) DeactivatePlatform(index);
    }
    /*
     * Since the internal lists are kept seperate we have to extract data from
     * both lists at the same time and appropriately.
     */
    void DeactivatePlatform(int index) {
        // Platforms of type Other are dropped, not pooled, so they never spawn again.
        if (activePlatforms[index].platformType != MictlanSiphonObject.EType.Other) {
            inactivePlatforms.AddValue(activePlatforms[index].platformType, activePlatforms[index]);
        }

        activePlatforms[index].DeactivateSiphonable();
        activePlatforms.RemoveAt(index);
    }
    #endregion
}
