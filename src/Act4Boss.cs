/*
 * Runs a multi-phase boss fight: a Player-tagged collider entering the trigger starts phase 0, and
 * each phase runs a set number of weighted-random attacks (stomp with thrusts, pillar waves,
 * bullet waves, crescent slash) spaced by a cooldown, then a tractor beam that ends when the blox
 * spins into the beam source, which advances the phase. Each attack is a chain of animator
 * triggers, and each step waits for an animation state to end through the single attackAnimWaitOp
 * slot, with timers for the delays between steps. isAttacking, lastAttack and numAttacks carry
 * state between chains, and clearing isAttacking releases callbacks queued by
 * WaitAfterCurrentAttack. Stalactite waves run beside the attacks on their own timer and wait op.
 * A death teleport resets the fight to its starting state, and passing the last phase completes it
 * and forces the level end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using PathologicalGames;
using DarkTonic.MasterAudio;

public class Act4Boss : MonoBehaviour {

    #region Constants

    //  Constants
    // ===========

    private const float BULLET_LIFETIME = 6.0f;
    /// <summary>
    /// Seconds each stalactite lives before the pool takes it back, counted from its spawn in
    /// SpawnStalactite_Internal.
    /// </summary>
    private const float STALACTITE_LIFETIME = 8.0f;

    /// <summary>
    /// Floor for the gap between attacks in QueueNextAttack: a phase delay of 0.2 still waits 0.5
    /// seconds.
    /// </summary>
    private const float MIN_ATTACK_COOLDOWN = 0.5f;
    /// <summary>
    /// Pause after the last pillar wave has spawned, before the attack finishes and the boss
    /// dissipates.
    /// </summary>
    private const float PILLAR_DELAY_AFTER_WARNING = 0.5f;

    // animation
    private const int ANIM_LAYER = 0;

    private const string ANIM_LAYER_NAME_PREFIX = "Base.";

    /// <summary>
    /// Full-path state names are hashed once here; the wait ops compare against these hashes to
    /// know which state must end before a chain moves on, so a renamed animator state has to be
    /// renamed here as well.
    /// </summary>
    private const string INTRO_ANIM_STATE = "Base.BossIntro";
    private static readonly int INTRO_ANIM_HASH = Animator.StringToHash(INTRO_ANIM_STATE);

    private const string GET_HIT_ANIM_STATE = "Base.GetHit.GetHit";
    private static readonly int GET_HIT_ANIM_HASH = Animator.StringToHash(GET_HIT_ANIM_STATE);

    private const string MATERIALIZE_ANIM_STATE = "Base.ShowHide.HumanMaterialize";
    private static readonly int MATERIALIZE_ANIM_HASH = Animator.StringToHash(MATERIALIZE_ANIM_STATE);
    private const string DISSIPATE_ANIM_STATE = "Base.ShowHide.HumanDissipate";
    private static readonly int DISSIPATE_ANIM_HASH = Animator.StringToHash(DISSIPATE_ANIM_STATE);

    private const string TRACTOR_BEAM_IN_ANIM_STATE = "Base.TractorBeam.HumanStartTractorBeam";
    private static readonly int TRACTOR_BEAM_IN_ANIM_HASH = Animator.StringToHash(TRACTOR_BEAM_IN_ANIM_STATE);
    private const string TRACTOR_BEAM_LOOP_ANIM_STATE = "Base.TractorBeam.HumanTractorBeam";
    private static readonly int TRACTOR_BEAM_LOOP_ANIM_HASH = Animator.StringToHash(TRACTOR_BEAM_LOOP_ANIM_STATE);

    private const string STOMP_ANIM_STATE = "Base.StompAndThrust.Stomp";
    private static readonly int STOMP_ANIM_HASH = Animator.StringToHash(STOMP_ANIM_STATE);
    private const string THRUST_MAIN_GROUND_ANIM_STATE = "Base.StompAndThrust.ThrustUp";
    private static readonly int THRUST_MAIN_GROUND_ANIM_HASH = Animator.StringToHash(THRUST_MAIN_GROUND_ANIM_STATE);
    private const string THRUST_UNDERGROUND_ANIM_STATE = "Base.StompAndThrust.ThrustDown";
    private static readonly int THRUST_UNDERGROUND_ANIM_HASH = Animator.StringToHash(THRUST_UNDERGROUND_ANIM_STATE);

    private const string PILLARS_ANIM_STATE = "Base.Pillars";
    private static readonly int PILLARS_ANIM_HASH = Animator.StringToHash(PILLARS_ANIM_STATE);

    private const string SHOOT_FROM_WALLS_ANIM_STATE = "Base.ShootAttack.ShootFromWalls";
    private static readonly int SHOOT_FROM_WALLS_ANIM_HASH = Animator.StringToHash(SHOOT_FROM_WALLS_ANIM_STATE);
    private const string SHOOT_FROM_SELF_ANIM_STATE = "Base.ShootAttack.ShootFromSelf";
    private static readonly int SHOOT_FROM_SELF_ANIM_HASH = Animator.StringToHash(SHOOT_FROM_SELF_ANIM_STATE);

    private const string CRESCENT_SLASH_ANIM_STATE = "Base.CrescentSlash.CrescentSlash";
    private static readonly int CRESCENT_SLASH_ANIM_HASH = Animator.StringToHash(CRESCENT_SLASH_ANIM_STATE);
    private const string CRESCENT_SLASH_LARGE_ANIM_STATE = "Base.CrescentSlash.CrescentSlashLarge";
    private static readonly int CRESCENT_SLASH_LARGE_ANIM_HASH = Animator.StringToHash(CRESCENT_SLASH_LARGE_ANIM_STATE);

    /// <summary>
    /// Animator parameter and trigger names; ResetOnDeath and StopCurrentPhase reset triggers by
    /// these names so one set before a reset does not fire afterwards.
    /// </summary>
    private const string PHASE_ANIM_PARAM = "Phase";
    private const string GET_HIT_ANIM_TRIGGER = "GetHit";
    private const string MATERIALIZE_ANIM_TRIGGER = "Materialize";
    private const string DISSIPATE_ANIM_TRIGGER = "Dissipate";

    /// <summary>
    /// Held true for the whole tractor beam: set in InitTractorBeamOp, cleared in
    /// FinishTractorBeamOp, at Start and on reset.
    /// </summary>
    private const string TRACTOR_BEAM_ANIM_PARAM = "IsChargingBeam";

    private const string STOMP_ANIM_TRIGGER = "Stomp";
    private const string THRUST_MAIN_GROUND_ANIM_TRIGGER = "ThrustUp";
    private const string THRUST_UNDERGROUND_ANIM_TRIGGER = "ThrustDown";

    private const string PILLARS_ANIM_TRIGGER = "Pillars";

    private const string SHOOT_FROM_WALLS_ANIM_TRIGGER = "ShootFromWalls";
    private const string SHOOT_FROM_SELF_ANIM_TRIGGER = "ShootFromSelf";

    private const string CRESCENT_SLASH_ANIM_TRIGGER = "CrescentSlash";
    private const string CRESCENT_SLASH_LARGE_ANIM_TRIGGER = "CrescentSlashLarge";

    private const string INTRO_ANIM_TRIGGER = "PlayIntro";

    /// <summary>
    /// The ceiling animator runs apart from the boss; SpawnStalactite_Internal waits for its shake
    /// state to end before dropping stalactites.
    /// </summary>
    private const int CEILING_ANIM_LAYER = 0;
    private const string CEILING_SHAKE_ANIM_STATE = "Base.CeilingShake";
    private static readonly int CEILING_SHAKE_ANIM_HASH = Animator.StringToHash(CEILING_SHAKE_ANIM_STATE);
    private const string CEILING_SHAKE_ANIM_TRIGGER = "Shake";

    // voice-over
    private const string VO_INTRO = "Sequence01";
    /// <summary>
    /// Keys for voiceOverPlayer.PlaySequence: the intro plays during phase 0's intro, the
    /// post-attack ones from FinishCurrentAttack, the phase-start ones from StartCurrentPhase and
    /// the death one from Complete.
    /// </summary>
    private const string VO_POST_FIRST_ATTACK = "Sequence02";
    private const string VO_POST_SHOCKWAVE_ATTACK = "Sequence03";
    private const string VO_POST_FIRST_HIT_ON_BOSS = "Sequence04";
    private const string VO_START_OF_PHASE_3 = "Sequence05";
    private const string VO_POST_FIRST_ATTACK_PHASE_3 = "Sequence06";
    private const string VO_POST_HIT_ON_BOSS_PHASE_3 = "Sequence07";
    private const string VO_DEATH = "Sequence08";

    #endregion

    #region Inner Types

    // Data types
    // ============

    [Serializable]
    public class DifficultyDependentA4BossBulletPattern : DifficultyDependent<A4BossBulletPattern[]> { }

    /// <summary>
    /// Settings shared by the four rolled attacks: weight is the attack's share in PickNextAttack's
    /// roll, and noBloxZoneActive goes to bloxDisabler.SetActive when the attack starts.
    /// </summary>
    [Serializable]
    public class AttackParams {
        public DifficultyDependentFloat weight;
        public DifficultyDependentBool noBloxZoneActive;
    }

    [Serializable]
    public class StompAndThrustParams : AttackParams {

        /// <summary>
        /// Handed whole to ground.LowerGrounds once the stomp animation has ended.
        /// </summary>
        [Serializable]
        public class GroundParams {
            public DifficultyDependentInt numGroundsToLower = new DifficultyDependentInt() { normal = 4, hard = 4 };
            public DifficultyDependentBool allowCurrentGroundToLower = new DifficultyDependentBool() { normal = true, hard = false };
            public DifficultyDependentBool lowerAtLeastOneAdjacentGround = new DifficultyDependentBool() { normal = true, hard = true };
        }

        [Serializable]
        public class DifficultyDependentThrustLocation : DifficultyDependent<EThrustLocation> { }

        /// <summary>
        /// One thrust step: wait delay seconds on attackDelayTimer, then play ThrustUp or
        /// ThrustDown for the location; a location of None skips the step and its delay.
        /// </summary>
        [Serializable]
        public class DelayedThrust {
            public DifficultyDependentFloat delay;
            public DifficultyDependentThrustLocation location;
        }

        public enum EThrustLocation {
            None,
            MainGround,
            Underground
        }


        public GroundParams ground;
        /// <summary>
        /// When true, the thrusts are copied into thrustsBuffer and sorted there with
        /// ThrustRandomComparer, so this serialized array keeps its order.
        /// </summary>
        public DifficultyDependentBool randomizeThrustOrder = new DifficultyDependentBool() { normal = false, hard = true };
        public DelayedThrust[] thrusts = new DelayedThrust[] { };
    }

    [Serializable]
    public class PillarsParams : AttackParams {

        /// <summary>
        /// One pillar wave: after delay seconds, numPillars distinct pillars from the main or
        /// alternate set spawn with warningTime and pillarLifetime; a count below 1 skips the wave
        /// without waiting.
        /// </summary>
        [Serializable]
        public class Wave {
            public DifficultyDependentFloat delay;
            public DifficultyDependentFloat warningTime;
            public DifficultyDependentInt numPillars;
            public DifficultyDependentBool useAlternatePillars;
            public DifficultyDependentBool useSoldiersAsPillars;
            public DifficultyDependentFloat pillarLifetime;
        }

        public Wave[] waves = new Wave[] { };
    }

    [Serializable]
    public class BulletAttackParams : AttackParams {

        /// <summary>
        /// One bullet wave: after delay, the boss materializes at the Center or Right point,
        /// shoots, fires one pattern picked at random, then dissipates; a None position or an empty
        /// pattern list skips the wave.
        /// </summary>
        [Serializable]
        public class BulletWave {

            [Serializable]
            public class DifficultyDependentAttackPosition : DifficultyDependent<EAttackPosition> { }


            public DifficultyDependentFloat delay;
            public DifficultyDependentAttackPosition position;
            public DifficultyDependentA4BossBulletPattern patterns;
        }

        public enum EAttackPosition {
            None,
            Center,
            Right
        }


        public BulletWave[] waves = new BulletWave[] { };
    }

    [Serializable]
    public class CrescentSlashParams : AttackParams {
        /// <summary>
        /// Picks CrescentSlashLarge over CrescentSlash in Attack_CrescentSlash.
        /// </summary>
        public DifficultyDependentBool isLargeSlash = new DifficultyDependentBool() { normal = true, hard = true };
    }

    /// <summary>
    /// Settings for one phase, indexed by phase: numAttacks rolled attacks run delayBetweenAttacks
    /// apart, and the pick after them is the tractor beam.
    /// </summary>
    [Serializable]
    public class PhaseData {
        public StompAndThrustParams stompAndThrust;
        public PillarsParams pillars;
        public BulletAttackParams bullets;
        public CrescentSlashParams crescentSlash;

        /// <summary>
        /// Pull speed in units per second, ramped up by tractorBeamAccel per second in
        /// TickTractorBeamOp; the vertical lerp time is how long Nox takes to reach the beam
        /// height.
        /// </summary>
        public float tractorBeamSpeed = 25.0f;
        public float tractorBeamAccel = 30.0f;
        public float tractorBeamVerticalLerpTime = 0.5f;

        public DifficultyDependentInt stalactitesPerWave = new DifficultyDependentInt() { normal = 4, hard = 5 };
        /// <summary>
        /// Seconds between stalactite waves; zero or less, the default on both difficulties, means
        /// no waves in this phase.
        /// </summary>
        public DifficultyDependentFloat stalactiteEverySeconds = new DifficultyDependentFloat() { normal = 0.0f, hard = 0.0f };

        public DifficultyDependentInt numAttacks = new DifficultyDependentInt() { normal = 3, hard = 4 };
        /// <summary>
        /// When false, PickNextAttack gives the previous attack zero weight in the next roll.
        /// </summary>
        public DifficultyDependentBool canPickSameAttackTwiceConsecutively = new DifficultyDependentBool() { normal = false, hard = false };
        public DifficultyDependentFloat delayBetweenAttacks = new DifficultyDependentFloat() { normal = 5.0f, hard = 4.0f };
    }

    [Serializable]
    public class BulletSpawnPoint {
        public Transform position;
        public Vector2 direction;

        internal bool wasNormalized = false;
    }

    /// <summary>
    /// TractorBeam is never rolled; it follows numAttacks picks in a phase. None marks no attack
    /// yet, at start and after a reset.
    /// </summary>
    public enum EAttack {
        None,
        StompAndThrust,
        Pillars,
        Bullets,
        CrescentSlash,
        TractorBeam
    }

    /// <summary>
    /// Returns -1 or 1 at random for any pair, so Array.Sort with it orders the thrusts by these
    /// random answers instead of by their data.
    /// </summary>
    public class ThrustRandomComparer : Comparer<StompAndThrustParams.DelayedThrust> {

        public override int Compare(StompAndThrustParams.DelayedThrust a, StompAndThrustParams.DelayedThrust b) {
            int r = UnityEngine.Random.Range(0, 2);
            return r == 0 ? -1 : 1;
        }
    }

    #endregion

    #region Data

    // Data
    // ======

    // locations
    [Header("Locations")]
    public Transform leftAttackPosition;
    /// <summary>
    /// Stomp, pillar and tractor beam attacks use the right point when Nox is left of
    /// centerGroundPoint and the left point otherwise; bullets and the slash use their own points.
    /// </summary>
    public Transform rightAttackPosition;
    public Transform centerBulletsAttackPosition;
    public Transform rightBulletsAttackPosition;
    public Transform crescentSlashAttackPosition;
    /// <summary>
    /// Parking spot while the boss is not attacking; Start, StopCurrentPhase and the
    /// OnTeleportToOffScreen animation event move the boss here.
    /// </summary>
    public Transform offScreenPosition;
    public Transform centerGroundPoint;
    public Transform introPosition;

    // attacks
    [Header("Attacks")]
    public BloxDisabler bloxDisabler;

    private Act4Boss.ThrustRandomComparer thrustRandomCmprer;
    /// <summary>
    /// Points at args.thrusts, or at thrustsBuffer when the order is randomized; the thrust lambdas
    /// read it with currentThrustIndex.
    /// </summary>
    private Act4Boss.StompAndThrustParams.DelayedThrust[] currentThrusts;
    /// <summary>
    /// Scratch array sized in Awake to the longest thrust list of any phase, so CopyTo always has
    /// room.
    /// </summary>
    private Act4Boss.StompAndThrustParams.DelayedThrust[] thrustsBuffer;

    /// <summary>
    /// Starts at -1 so the first nextWave call moves it to wave 0.
    /// </summary>
    private int currentPillarIndex;
    private int numPillarWaves;

    /// <summary>
    /// Same -1 start as currentPillarIndex, for bullet waves.
    /// </summary>
    private int currentBulletWaveIndex;

    /// <summary>
    /// Its bounds give both the height Nox is lifted to and the box the spinning area must overlap
    /// to end the beam.
    /// </summary>
    public BoxCollider2D tractorBeamSource;
    public LowerableGroundGroup ground;

    // projectiles
    [Header("Projectiles")]
    public SpawnPool pool;
    /// <summary>
    /// Pool for stalactites, also handed to bullet patterns; DespawnAll on phase stop, tractor beam
    /// start and destroy clears what it has spawned.
    /// </summary>
    public Transform bulletPooledPrefab;
    public Transform stalactitePooledPrefab;

    // animation
    public Animator bossAnim;
    public Animator ceilingAnimator;

    // phases
    [Header("Phases")]
    public PhaseData[] phases = new PhaseData[] { };
    /// <summary>
    /// When true, FinishCurrentAttack turns the no-blox zone off after each attack;
    /// InitTractorBeamOp turns it off regardless.
    /// </summary>
    public bool deactivateBloxDisablerAfterAttacks = true;
    /// <summary>
    /// Attack_Pillars draws from one of these sets; the tractor beam start hides only the main set,
    /// a death reset hides both.
    /// </summary>
    public A4BossPillar[] pillarsMain = new A4BossPillar[] { };
    public A4BossPillar[] pillarsAlternative = new A4BossPillar[] { };
    public Transform[] stalactitesSpawnPoints = new Transform[] { };

    // visuals
    [Header("Visuals")]
    public bool facesLeftByDefault = true;
    public CameraShakeParams stalactiteShake = new CameraShakeParams();

    [Header("Misc")]
    public CollisionProxy trigger;
    /// <summary>
    /// Optional; when set, Complete forces it to fire once the fight is won.
    /// </summary>
    public LoadLevelOnContact levelEnd;

    // internal
    private EAttack lastAttack;
    /// <summary>
    /// Picks made in the current phase, counting the pick that becomes the tractor beam;
    /// StartCurrentPhase sets it back to 0.
    /// </summary>
    private int numAttacks = 0;

    /// <summary>
    /// Each attack sets this before triggering Materialize, and the OnTeleportToAttackPosition
    /// animation event moves the boss here, so it must be set first.
    /// </summary>
    private Vector2 nextAttackPosition;
    private float currentLerpTimer;
    /// <summary>
    /// Nox's y when the beam starts, and the y that lines its collider center up with the beam
    /// source center.
    /// </summary>
    private float tractorNoxStartHeight;
    private float tractorNoxTargetHeight;
    private float currentTractorSpeed;

    private int currentThrustIndex;
    private int numThrusts;

    /// <summary>
    /// Index pool for drawing spawn points without repeats, shared by pillars and stalactites; each
    /// use clears and refills it before drawing.
    /// </summary>
    private List<int> synchronousIndexBuffer;

    /// <summary>
    /// One-shot voice-over flags; ResetOnDeath clears them so a retry hears the lines again.
    /// </summary>
    private bool hasPlayedFirstAttadckVO;
    private bool hasPlayedShackwaveVO;
    private bool hasPlayedFirstAttackPhase3VO;

    /// <summary>
    /// Looping ambience started on each teleport to an attack position and stopped on teleport off
    /// screen, phase stop and destroy.
    /// </summary>
    private PlaySoundResult ambienceSfx;
    #endregion

    #region Events

    /// <summary>
    /// Raised after each phase is started, from phase 0 on, with this boss as argument; onComplete
    /// is raised from Complete.
    /// </summary>
    public static event Action<Act4Boss> onNewPhase;
    public static event Action<Act4Boss> onComplete;

    #endregion

    #region Accessors

    // Accessors
    // ===========

    public bool wasCompleted { get; private set; }
    /// <summary>
    /// -1 before the fight, an index into phases during it, and phases.Length once the last phase
    /// is passed.
    /// </summary>
    public int phase { get; private set; }

    /// <summary>
    /// 2D position of the animated boss transform; the setter keeps its current z.
    /// </summary>
    public Vector2 pos {
        get { return bossAnim.transform.position.ToVector2(); }
        set {
            float z = bossAnim.transform.position.z;
            bossAnim.transform.position = value.ToVector3(z);
        }
    }

    /// <summary>
    /// Only a true-to-false change hands onAttackDone to SafeInvokeAndNull, which is how callbacks
    /// queued by WaitAfterCurrentAttack run once the running attack ends; setting false twice does
    /// not run them again.
    /// </summary>
    private bool isAttacking {
        get { return isAttackingInternal; }
        set {
            if(isAttackingInternal && !value) {
                isAttackingInternal = value;
                LightfallUtilities.SafeInvokeAndNull(ref onAttackDone);
            } else {
                isAttackingInternal = value;
            }
        }
    }

    #endregion

    #region Lifecycle

    // Lifecycle
    // ===========

    private void Awake() {
        synchronousIndexBuffer = new List<int>();

        // allocate thrusts buffer to use for sorting
        int max = -1;
        // Finds the longest thrust list of any phase; with no phases max stays -1 and the buffer
        // gets length 0.
        phases.ForEach((pd) => {
            if(pd.stompAndThrust.thrusts.Length > max) {
                max = pd.stompAndThrust.thrusts.Length;
            }
        });
        thrustsBuffer = new StompAndThrustParams.DelayedThrust[max >= 0 ? max : 0];

        lastAttack = EAttack.None;

        thrustRandomCmprer = new ThrustRandomComparer();

        hasPlayedFirstAttadckVO = false;
        hasPlayedShackwaveVO = false;
        hasPlayedFirstAttackPhase3VO = false;

        // The tractor beam runs as one reusable operation made of init, per-tick and finish steps;
        // it is reset before each run.
        tractorBeamOp = new AsyncOperation(
            InitTractorBeamOp,
            TickTractorBeamOp,
            FinishTractorBeamOp
        );

        attackCooldownTimer = new TimerWrapper();
        attackDelayTimer = new TimerWrapper();
        stalactiteCooldownTimer = new TimerWrapper();

        // No animation or stalactite wait is live yet; SafeCancel is called on these slots before
        // each new assignment.
        attackAnimWaitOp = null;
        stalactiteWaitOp = null;
    }

    private void Start() {
        // HandleTriggerEnter only starts the fight while phase is below 0.
        phase = -1;
        pos = offScreenPosition.position.ToVector2();
        bossAnim.SetInteger(PHASE_ANIM_PARAM, -1);
        bossAnim.SetBool(TRACTOR_BEAM_ANIM_PARAM, false);
        bloxDisabler.Deactivate();
        // Death teleports reset the fight through ResetOnDeath.
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
        // With a proxy set, its trigger event is used and OnTriggerEnter2D on this object ignores
        // contacts.
        if(trigger != null) {
            trigger.onTriggerEnter2D += HandleTriggerEnter;
        }
    }

    private void OnDestroy() {
        // Stops everything the fight may have left running and removes both subscriptions;
        // noxState is null-checked before unsubscribing.
        pool.DespawnAll();
        ambienceSfx.SafeStop();
        tractorBeamOp.SafeCancel();
        attackCooldownTimer.SafeCancel();
        attackDelayTimer.SafeCancel();
        stalactiteCooldownTimer.SafeCancel();
        attackAnimWaitOp.SafeCancel();
        stalactiteWaitOp.SafeCancel();
        stalactiteShake.Stop();
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss);
        if(Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
        if(trigger != null) {
            trigger.onTriggerEnter2D -= HandleTriggerEnter;
        }
    }

    #endregion

    #region Cycle

    // Reset
    private void ResetOnDeath() {
        // Once the fight is won, a death teleport changes nothing.
        if(wasCompleted) { return; }

        // reset phase
        StopCurrentPhase();
        stalactiteShake.Stop();
        // Returning phase to -1 lets the trigger start the fight again from phase 0.
        phase = -1;
        lastAttack = EAttack.None;
        bloxDisabler.Deactivate();

        hasPlayedFirstAttadckVO = false;
        hasPlayedShackwaveVO = false;
        hasPlayedFirstAttackPhase3VO = false;
        Singletons.voiceOverPlayer.StopCurrentSequence();

        // reset boss presence
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss);

        // Both pillar sets are hidden so none stay over from the failed attempt.
        for(int i = 0; i < pillarsMain.Length; ++i) {
            pillarsMain[i].Hide(true);
        }
        for(int i = 0; i < pillarsAlternative.Length; ++i) {
            pillarsAlternative[i].Hide(true);
        }

        // reset animator
        bossAnim.SetInteger(PHASE_ANIM_PARAM, -1);
        bossAnim.SetBool(TRACTOR_BEAM_ANIM_PARAM, false);
        bossAnim.ResetTrigger(GET_HIT_ANIM_TRIGGER);
        bossAnim.ResetTrigger(MATERIALIZE_ANIM_TRIGGER);
        bossAnim.ResetTrigger(DISSIPATE_ANIM_TRIGGER);
        bossAnim.ResetTrigger(STOMP_ANIM_TRIGGER);
        bossAnim.ResetTrigger(THRUST_MAIN_GROUND_ANIM_TRIGGER);
        bossAnim.ResetTrigger(THRUST_UNDERGROUND_ANIM_TRIGGER);
        bossAnim.ResetTrigger(PILLARS_ANIM_TRIGGER);
        bossAnim.ResetTrigger(SHOOT_FROM_WALLS_ANIM_TRIGGER);
        bossAnim.ResetTrigger(SHOOT_FROM_SELF_ANIM_TRIGGER);

        ceilingAnimator.ResetTrigger(CEILING_SHAKE_ANIM_TRIGGER);
    }

    // Commence
    private void OnTriggerEnter2D(Collider2D col) {
        if(trigger == null) {
            HandleTriggerEnter(col);
        }
    }

    private void HandleTriggerEnter(Collider2D col) {
        // Only a Player-tagged collider starts the fight, only before phase 0 has begun and never
        // after completion.
        if(wasCompleted || phase >= 0) { return; }
        if(col.CompareTag("Player")) {
            NextPhase();
        }
    }

    /// <summary>
    /// Starts the cooldown to the next pick, at least MIN_ATTACK_COOLDOWN long; outside a valid
    /// phase nothing is queued.
    /// </summary>
    private void QueueNextAttack() {
        if(phase >= 0 && phase < phases.Length) {
            attackCooldownTimer.StartAutoTimer(
                Mathf.Max(phases[phase].delayBetweenAttacks.Get(), MIN_ATTACK_COOLDOWN),
                PickNextAttack,
                true
            );
        }
    }

    /// <summary>
    /// Rolls the next attack from cumulative weights: each weight becomes the running total up to
    /// its attack, a value is drawn in [0, total], and the first attack whose total is positive and
    /// at least the value wins.
    /// </summary>
    private void PickNextAttack() {
        if(phase < 0 || phase >= phases.Length) {
            return;
        }

        PhaseData cachedPhase = phases[phase];

        // Counts every pick: with numAttacks 3, picks 1 to 3 are rolled attacks and pick 4 becomes
        // the tractor beam.
        numAttacks += 1;
        if(numAttacks > cachedPhase.numAttacks.Get()) {
            Attack_TractorBeam();
            return;
        }

        bool canPickSameAttackTwice = cachedPhase.canPickSameAttackTwiceConsecutively.Get();

        float weightA = cachedPhase.stompAndThrust.weight.Get();
        float weightB = cachedPhase.pillars.weight.Get();
        float weightC = cachedPhase.bullets.weight.Get();
        float weightD = cachedPhase.crescentSlash.weight.Get();
        float totalWeight;

        // Example with repeats allowed: weights 2, 1, 3, 0 give total 6 and running totals 2, 3,
        // 6, 6; a roll of 4.5 passes 2 and 3 and lands on Bullets.
        if(canPickSameAttackTwice) {
            totalWeight = weightA + weightB + weightC + weightD;

            weightB += weightA;
            weightC += weightB;
            weightD += weightC;
        } else {
            totalWeight = 0.0f;

            // Example without repeats, last attack Pillars, weights 2, 1, 3, 1: Stomp keeps 2,
            // Pillars becomes 0, Bullets 5, Slash 6; Bullets wins for a roll above 2 up to 5.
            if(lastAttack != EAttack.StompAndThrust) { totalWeight += weightA; } else { weightA = 0.0f; }
            if(lastAttack != EAttack.Pillars) { totalWeight += weightB; weightB = totalWeight; } else { weightB = 0.0f; }
            if(lastAttack != EAttack.Bullets) { totalWeight += weightC; weightC = totalWeight; } else { weightC = 0.0f; }
            if(lastAttack != EAttack.CrescentSlash) { totalWeight += weightD; weightD = totalWeight; } else { weightD = 0.0f; }
        }

        // With every weight at zero the total is 0, the roll is 0, no branch passes and the
        // fallback below runs.
        float value = UnityEngine.Random.Range(0.0f, totalWeight);

        if(!weightA.IsApproxOrLess(0.0f) && value <= weightA) {
            Attack_StompAndThrust(cachedPhase.stompAndThrust);
        } else if(!weightB.IsApproxOrLess(0.0f) && value <= weightB) {
            Attack_Pillars(cachedPhase.pillars);
        } else if(!weightC.IsApproxOrLess(0.0f) && value <= weightC) {
            Attack_Bullets(cachedPhase.bullets);
        } else if(!weightD.IsApproxOrLess(0.0f) && value <= weightD) {
            Attack_CrescentSlash(cachedPhase.crescentSlash);
        } else {
            // No attack fits the roll: the pick is dropped and the next one queued, so this pick
            // still counts toward numAttacks.
            CancelCurrentAttack(true);
        }
    }

    // Finish
    private void FinishCurrentAttack() {
        // Grounds lowered by the stomp rise again as soon as the attack finishes, before the
        // dissipate animation.
        if(lastAttack == EAttack.StompAndThrust) {
            ground.RaiseAllGrounds();
        }

        // At most one line plays per finished attack: the first-attack line first, then the first
        // attack of phase index 2, then the shockwave line after a stomp if Nox is alive.
        Action callback = () => {
            if(!hasPlayedFirstAttadckVO) {
                // first VO
                hasPlayedFirstAttadckVO = true;
                Singletons.voiceOverPlayer.PlaySequence(VO_POST_FIRST_ATTACK);
            } else if(phase == 2 && !hasPlayedFirstAttackPhase3VO) {
                // first VO in phase 3
                hasPlayedFirstAttackPhase3VO = true;
                Singletons.voiceOverPlayer.PlaySequence(VO_POST_FIRST_ATTACK_PHASE_3);
            } else if(lastAttack == EAttack.StompAndThrust && !Singletons.noxState.isDead && !hasPlayedShackwaveVO) {
                // first shockwave VO (regardless of the condition, since shockwabe always punish player with instant death)
                hasPlayedShackwaveVO = true;
                Singletons.voiceOverPlayer.PlaySequence(VO_POST_SHOCKWAVE_ATTACK);
            }

            if(deactivateBloxDisablerAfterAttacks) {
                bloxDisabler.Deactivate();
            }

            // The next attack is queued before isAttacking clears, and clearing it runs any
            // callbacks waiting in onAttackDone.
            QueueNextAttack();
            isAttacking = false;
        };

        // Each bullet wave dissipates on its own, so a bullet attack ends without another
        // Dissipate.
        if(lastAttack == EAttack.Bullets) {
            callback();
        } else {
            attackAnimWaitOp.SafeCancel();
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, DISSIPATE_ANIM_HASH, ANIM_LAYER, null, callback);
            bossAnim.SetTrigger(DISSIPATE_ANIM_TRIGGER);
        }
    }

    // Stomp and Thrust
    private void Attack_StompAndThrust(StompAndThrustParams args) {
        // Cancelling first drops any pending cooldown, delay, wait or tractor beam so only this
        // chain is live; lastAttack is then set for the next roll and for FinishCurrentAttack.
        CancelCurrentAttack(false);
        lastAttack = EAttack.StompAndThrust;
        isAttacking = true;

        // cache attacj info
        bloxDisabler.SetActive(args.noBloxZoneActive.Get());

        // The boss appears on the side away from Nox and faces toward it.
        if(IsNoxInTheLeftHalf()) {
            nextAttackPosition = rightAttackPosition.position.ToVector2();
            FaceLeft();
        } else {
            nextAttackPosition = leftAttackPosition.position.ToVector2();
            FaceRight();
        }

        // start attack
        attackAnimWaitOp.SafeCancel();
        // Chain: Materialize ends, then Stomp ends, then the grounds lower and the thrust steps
        // run one after another.
        attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, MATERIALIZE_ANIM_HASH, ANIM_LAYER, null, () => {
            attackAnimWaitOp.SafeCancel();
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, STOMP_ANIM_HASH, ANIM_LAYER, null, () => {
                // lower the ground
                ground.LowerGrounds(args.ground);

                // start the thrust
                numThrusts = args.thrusts.Length;

                // With no thrusts the attack finishes right after the grounds lower.
                if(numThrusts < 1) {
                    FinishCurrentAttack();
                    return;
                }

                // reorder thrusts if needed
                if(args.randomizeThrustOrder.Get()) {
                    // Only the first numThrusts buffer entries are sorted, since later slots can
                    // hold entries from a longer list.
                    args.thrusts.CopyTo(thrustsBuffer, 0);
                    currentThrusts = thrustsBuffer;
                    Array.Sort(currentThrusts, 0, numThrusts, thrustRandomCmprer);
                } else {
                    currentThrusts = args.thrusts;
                }

                currentThrustIndex = -1;

                // Declared as null first so the two lambdas can call each other.
                Action nextThrust = null;
                Action doThrust = null;

                // Example: thrusts (0.5, MainGround), (1, None), (0.2, Underground) wait 0.5 then
                // ThrustUp, skip the second at once, wait 0.2 then ThrustDown, and at index 3
                // finish the attack.
                nextThrust = () => {
                    if(++currentThrustIndex >= numThrusts) {
                        FinishCurrentAttack();
                    } else if(currentThrusts[currentThrustIndex].location.Get() == StompAndThrustParams.EThrustLocation.None) {
                        nextThrust();
                    } else {
                        attackDelayTimer.StartAutoTimer(currentThrusts[currentThrustIndex].delay.Get(), doThrust, true);
                    }
                };

                doThrust = () => {
                    StompAndThrustParams.EThrustLocation location = currentThrusts[currentThrustIndex].location.Get();

                    // The location is read again when the delay ends; a None result goes straight
                    // to the next step.
                    if(location != StompAndThrustParams.EThrustLocation.None) {
                        int animHash;
                        string trigger;

                        if(location == StompAndThrustParams.EThrustLocation.MainGround) {
                            animHash = THRUST_MAIN_GROUND_ANIM_HASH;
                            trigger = THRUST_MAIN_GROUND_ANIM_TRIGGER;
                        } else {
                            animHash = THRUST_UNDERGROUND_ANIM_HASH;
                            trigger = THRUST_UNDERGROUND_ANIM_TRIGGER;
                        }

                        attackAnimWaitOp.SafeCancel();
                        attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, animHash, ANIM_LAYER, null, nextThrust);

                        bossAnim.SetTrigger(trigger);
                    } else {
                        attackAnimWaitOp.SafeCancel();
                        nextThrust();
                    }
                };

                nextThrust();
            });

            bossAnim.SetTrigger(STOMP_ANIM_TRIGGER);
        });

        bossAnim.SetTrigger(MATERIALIZE_ANIM_TRIGGER);
    }

    // Pillars
    private void Attack_Pillars(PillarsParams args) {
        CancelCurrentAttack(false);
        lastAttack = EAttack.Pillars;
        isAttacking = true;

        // cache attacj info
        bloxDisabler.SetActive(args.noBloxZoneActive.Get());

        if(IsNoxInTheLeftHalf()) {
            nextAttackPosition = rightAttackPosition.position.ToVector2();
            FaceLeft();
        } else {
            nextAttackPosition = leftAttackPosition.position.ToVector2();
            FaceRight();
        }

        // start attack
        attackAnimWaitOp.SafeCancel();
        attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, MATERIALIZE_ANIM_HASH, ANIM_LAYER, null, () => {
            attackAnimWaitOp.SafeCancel();
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, PILLARS_ANIM_HASH, ANIM_LAYER, null, () => {
                // With no waves the attack finishes right after the Pillars animation.
                numPillarWaves = args.waves.Length;

                if(numPillarWaves < 1) {
                    FinishCurrentAttack();
                    return;
                }

                currentPillarIndex = -1;

                Action nextWave = null;
                Action<int, PillarsParams.Wave> doPillars = null;

                // Steps through the waves; a wave with fewer than 1 pillar is skipped without its
                // delay, and after the last wave the attack finishes PILLAR_DELAY_AFTER_WARNING
                // later.
                nextWave = () => {
                    if(++currentPillarIndex >= numPillarWaves) {
                        attackDelayTimer.StartAutoTimer(PILLAR_DELAY_AFTER_WARNING, FinishCurrentAttack, true);
                    } else {
                        int numPillars = args.waves[currentPillarIndex].numPillars.Get();

                        if(numPillars < 1) {
                            nextWave();
                        } else {
                            // The count read here is handed to doPillars, so the wave spawns this
                            // count rather than a fresh Get.
                            attackDelayTimer.StartAutoTimer(args.waves[currentPillarIndex].delay.Get(), () => {
                                doPillars(numPillars, args.waves[currentPillarIndex]);
                            }, true);
                        }
                    }
                };

                // Clamps the count to the chosen set: asking for 6 from a set of 4 spawns 4; an
                // empty set spawns none and moves on.
                doPillars = (preComputedNum, cachedWave) => {
                    bool isMain = !cachedWave.useAlternatePillars.Get();
                    A4BossPillar[] availablePillars = isMain ? pillarsMain : pillarsAlternative;

                    preComputedNum = Mathf.Min(preComputedNum, availablePillars.Length);
                    if(preComputedNum < 1) {
                        nextWave();
                        return;
                    }

                    bool canSpawnAsSoldier = cachedWave.useSoldiersAsPillars.Get();
                    float warningTime = cachedWave.warningTime.Get();
                    float lifeTime = cachedWave.pillarLifetime.Get();

                    synchronousIndexBuffer.Clear();
                    for(int i = 0; i < availablePillars.Length; ++i) {
                        synchronousIndexBuffer.Add(i);
                    }

                    // Draws without repeats: with 5 pillars and a count of 3, each draw removes
                    // its index from the buffer, so 3 different pillars spawn.
                    for(int i = 0; i < preComputedNum; ++i) {
                        int indexIndex = UnityEngine.Random.Range(0, synchronousIndexBuffer.Count);
                        int availableIndex = synchronousIndexBuffer[indexIndex];
                        synchronousIndexBuffer.RemoveAt(indexIndex);

                        availablePillars[availableIndex].Spawn(canSpawnAsSoldier, warningTime, lifeTime);
                    }

                    nextWave();
                };
            
                nextWave();
            });

            bossAnim.SetTrigger(PILLARS_ANIM_TRIGGER);
        });

        bossAnim.SetTrigger(MATERIALIZE_ANIM_TRIGGER);
    }

    // Bullets
    private void Attack_Bullets(BulletAttackParams args) {
        CancelCurrentAttack(false);
        lastAttack = EAttack.Bullets;
        isAttacking = true;

        // cache attacj info
        bloxDisabler.SetActive(args.noBloxZoneActive.Get());

        // Bullet attacks have no opening Materialize; each wave materializes, shoots and
        // dissipates on its own.
        currentBulletWaveIndex = -1;

        Action nextWave = null;
        Action<BulletAttackParams.EAttackPosition, BulletAttackParams.BulletWave> fireWave = null;

        // Skips a wave at once when its position is None or it has no patterns; after the last
        // wave the attack finishes.
        nextWave = () => {
            if(++currentBulletWaveIndex >= args.waves.Length) {
                FinishCurrentAttack();
            } else {
                int numPatterns = args.waves[currentBulletWaveIndex].patterns.Get().Length;
                BulletAttackParams.EAttackPosition pos = args.waves[currentBulletWaveIndex].position.Get();

                if(pos == BulletAttackParams.EAttackPosition.None || numPatterns < 1) {
                    nextWave();
                } else {
                    attackDelayTimer.StartAutoTimer(args.waves[currentBulletWaveIndex].delay.Get(), () => {
                        fireWave(pos, args.waves[currentBulletWaveIndex]);
                    }, true);
                }
            }
        };

        fireWave = (preComputedPosition, cachedWave) => {
            if(preComputedPosition == BulletAttackParams.EAttackPosition.None) {
                nextWave();
                return;
            }

            // Center uses centerBulletsAttackPosition and Right uses rightBulletsAttackPosition.
            nextAttackPosition = (preComputedPosition == BulletAttackParams.EAttackPosition.Center ? centerBulletsAttackPosition : rightBulletsAttackPosition).position.ToVector2();

            // Compares Nox with the pos property, the spot where the boss stands when the wave
            // starts.
            if(IsNoxOnLeftOf(pos.x)) {
                FaceLeft();
            } else {
                FaceRight();
            }

            // start attack
            attackAnimWaitOp.SafeCancel();
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, MATERIALIZE_ANIM_HASH, ANIM_LAYER, null, () => {
                int animHash;
                string trigger;

                if(preComputedPosition == BulletAttackParams.EAttackPosition.Center) {
                    animHash = SHOOT_FROM_SELF_ANIM_HASH;
                    trigger = SHOOT_FROM_SELF_ANIM_TRIGGER;
                } else {
                    animHash = SHOOT_FROM_WALLS_ANIM_HASH;
                    trigger = SHOOT_FROM_WALLS_ANIM_TRIGGER;
                }

                attackAnimWaitOp.SafeCancel();
                attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, animHash, ANIM_LAYER, null, () => {
                    // Patterns are read again after the shoot animation; an empty list or a null
                    // pick moves on to the next wave without firing.
                    A4BossBulletPattern[] availablePatterns = cachedWave.patterns.Get();

                    if(availablePatterns.Length < 1) {
                        nextWave();
                        return;
                    }

                    A4BossBulletPattern pattern = availablePatterns[UnityEngine.Random.Range(0, availablePatterns.Length)];
                    if(pattern == null) {
                        nextWave();
                        return;
                    }

                    // When the pattern reports it is done, the boss dissipates and the next wave
                    // starts once that animation ends.
                    pattern.Fire(pool, bulletPooledPrefab, () => {
                        // end attack
                        attackAnimWaitOp.SafeCancel();
                        attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, DISSIPATE_ANIM_HASH, ANIM_LAYER, null, () => {
                            nextWave();
                        });

                        bossAnim.SetTrigger(DISSIPATE_ANIM_TRIGGER);
                    });
                });

                bossAnim.SetTrigger(trigger);
            });

            bossAnim.SetTrigger(MATERIALIZE_ANIM_TRIGGER);
        };

        nextWave();
    }

    // Crescent Slash
    private void Attack_CrescentSlash(CrescentSlashParams args) {
        CancelCurrentAttack(false);
        lastAttack = EAttack.CrescentSlash;
        isAttacking = true;

        // cache attacj info
        bloxDisabler.SetActive(args.noBloxZoneActive.Get());

        // The slash always uses the one fixed point, so only the facing follows Nox's half.
        nextAttackPosition = crescentSlashAttackPosition.position.ToVector2();

        if(IsNoxInTheLeftHalf()) {
            FaceLeft();
        } else {
            FaceRight();
        }

        // start attack
        attackAnimWaitOp.SafeCancel();
        attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, MATERIALIZE_ANIM_HASH, ANIM_LAYER, null, () => {
            int animHash;
            string trigger;

            if(args.isLargeSlash.Get()) {
                animHash = CRESCENT_SLASH_LARGE_ANIM_HASH;
                trigger = CRESCENT_SLASH_LARGE_ANIM_TRIGGER;
            } else {
                animHash = CRESCENT_SLASH_ANIM_HASH;
                trigger = CRESCENT_SLASH_ANIM_TRIGGER;
            }

            attackAnimWaitOp.SafeCancel();
            // The slash animation's end goes straight to FinishCurrentAttack, which then
            // dissipates the boss.
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, animHash, ANIM_LAYER, null, FinishCurrentAttack);

            bossAnim.SetTrigger(trigger);
        });

        bossAnim.SetTrigger(MATERIALIZE_ANIM_TRIGGER);
    }

    // Tractor Beam
    private void Attack_TractorBeam() {
        // The beam waits until any running attack has ended; if none is running it starts now.
        WaitAfterCurrentAttack(() => {
            CancelCurrentAttack(false);
            lastAttack = EAttack.TractorBeam;
            isAttacking = true;

            // cache attacj info
            bloxDisabler.Activate();

            if(IsNoxInTheLeftHalf()) {
                nextAttackPosition = rightAttackPosition.position.ToVector2();
                FaceLeft();
            } else {
                nextAttackPosition = leftAttackPosition.position.ToVector2();
                FaceRight();
            }

            // start attack
            attackAnimWaitOp.SafeCancel();
            // Once materialized, the operation is reset and run again from InitTractorBeamOp.
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, MATERIALIZE_ANIM_HASH, ANIM_LAYER, null, () => {
                tractorBeamOp.SafeReset();
                tractorBeamOp.Run();
            });

            bossAnim.SetTrigger(MATERIALIZE_ANIM_TRIGGER);
        });
    }

    /// <summary>
    /// Sets up the pull: zeroes speed and lerp timer, records the heights, turns off the no-blox
    /// zone, stops stalactites, clears projectiles and main pillars, and takes over Nox's control
    /// and physics.
    /// </summary>
    private void InitTractorBeamOp() {
        currentTractorSpeed = 0.0f;
        currentLerpTimer = 0.0f;

        tractorNoxStartHeight = Singletons.noxController.transform.position.y;
        // Example: Nox at y 2 with collider center 2.5 and beam center 6 gives a target of 2 + 6 -
        // 2.5 = 5.5, which puts the collider center at 6.
        tractorNoxTargetHeight = tractorNoxStartHeight + tractorBeamSource.bounds.center.y - Singletons.noxController.cachedCollider.bounds.center.y;

        bloxDisabler.Deactivate();
        bossAnim.SetBool(TRACTOR_BEAM_ANIM_PARAM, true);

        stalactiteCooldownTimer.SafeCancel();
        stalactiteWaitOp.SafeCancel();

        pool.DespawnAll();

        for(int i = 0; i < pillarsMain.Length; ++i) {
            pillarsMain[i].Hide(true);
        }

        Singletons.noxController.PreventControl(PreventNoxControlSource.Act4BossTractorBeam);
        Singletons.noxController.DisablePhysics();

        Singletons.noxBlox.blox.canBeMovedWhileStatic = true;
        Singletons.noxBlox.checkInputWhileDisabled = true;
        // The blox spin direction is forced from the boss's facing.
        Singletons.noxBlox.ForceSpinDirection(IsFacingLeft());
    }

    /// <summary>
    /// One frame of the pull: returns true once the spinning blox area overlaps the beam source,
    /// which ends the operation; otherwise moves Nox and maybe the blox and returns false.
    /// </summary>
    private bool TickTractorBeamOp(float deltaTime) {
        // Example with accel 30 and speed 25: after 0.5 seconds speed is 15, and it stays at 25
        // from about 0.83 seconds on.
        currentTractorSpeed = Mathf.Clamp(currentTractorSpeed + (phases[phase].tractorBeamAccel * deltaTime), 0.0f, phases[phase].tractorBeamSpeed);

        float deltaX = currentTractorSpeed * deltaTime;

        Vector2 targetPos = Singletons.noxController.transform.position.ToVector2();
        BloxControlMode mode = Singletons.noxBlox.blox.controlMode;
        // The blox is dragged along only in these three control modes.
        bool shouldMoveBlox = (mode == BloxControlMode.FreeControl || mode == BloxControlMode.StaticBlock || mode == BloxControlMode.RotoBlox);

        // Facing left pulls toward +x, facing right toward -x.
        if(!IsFacingLeft()) {
            deltaX = -deltaX;
        }

        targetPos.x += deltaX;

        // A dynamic body is moved with MovePosition; otherwise the active transform is shifted
        // directly.
        if(shouldMoveBlox) {
            Rigidbody2D rb = Singletons.noxBlox.blox.GetActiveBody();
            if(rb != null && rb.bodyType == RigidbodyType2D.Dynamic) {
                Vector3 rbPos = rb.position;
                rbPos.x += deltaX;
                rb.MovePosition(rbPos);
            } else {
                Transform bloxTrans = Singletons.noxBlox.blox.GetActiveTansform();
                Vector3 bloxPos = bloxTrans.position;
                bloxPos.x += deltaX;
                bloxTrans.position = bloxPos;
            }
        }

        // Linear rise: with lerp time 0.5, at 0.25 seconds Nox is halfway to the target height; a
        // lerp time of 0 snaps on the first tick, since the timer is already at least 0.
        currentLerpTimer += deltaTime;
        if(currentLerpTimer >= phases[phase].tractorBeamVerticalLerpTime) {
            targetPos.y = tractorNoxTargetHeight;
        } else {
            targetPos.y = tractorNoxStartHeight + (tractorNoxTargetHeight - tractorNoxStartHeight) * currentLerpTimer / phases[phase].tractorBeamVerticalLerpTime;
        }

        Singletons.noxController.TeleportTo(targetPos);

        if(Singletons.noxBlox.blox.isSpinning) {
            LightFallRect spinningArea = Singletons.noxBlox.blox.GetSpinningNavigationArea().area.GetBounds();
            LightFallRect boxArea = (LightFallRect)tractorBeamSource.bounds.ToRect();

            if(spinningArea.Overlaps(boxArea)) {
                return true;
            }
        }

        // If Nox has died, the pull is cancelled.
        if(Singletons.noxState.isDead) {
            tractorBeamOp.Cancel();
        }

        return false;
    }

    /// <summary>
    /// Returns control to Nox on both paths; the completed path alone re-enables physics, reports
    /// the hit and advances the phase, while a cancel returns false.
    /// </summary>
    private bool FinishTractorBeamOp(bool wasCanceled) {
        bossAnim.SetBool(TRACTOR_BEAM_ANIM_PARAM, false);

        Singletons.noxController.RestoreControl(PreventNoxControlSource.Act4BossTractorBeam);
        Singletons.noxBlox.blox.canBeMovedWhileStatic = false;
        Singletons.noxBlox.checkInputWhileDisabled = false;
        Singletons.noxBlox.StopForcingSpinDirection();

        if(!wasCanceled) {
            Singletons.noxController.EnablePhysics();
            Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_FinalBoss, EInteractionMode.Attack);

            // On the last phase the GetHit trigger fires, isAttacking clears and NextPhase goes on
            // to Complete without waiting for the animation.
            if(phase + 1 >= phases.Length) {
                attackAnimWaitOp.SafeCancel();
                bossAnim.SetTrigger(GET_HIT_ANIM_TRIGGER);
                isAttacking = false;

                NextPhase();
            } else {
                // Otherwise GetHit, then Dissipate, must end before the next phase begins.
                attackAnimWaitOp.SafeCancel();
                attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, GET_HIT_ANIM_HASH, ANIM_LAYER, null, () => {
                    attackAnimWaitOp.SafeCancel();
                    attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, DISSIPATE_ANIM_HASH, ANIM_LAYER, null, () => {
                        isAttacking = false;

                        NextPhase();
                    });

                    bossAnim.SetTrigger(DISSIPATE_ANIM_TRIGGER);
                });

                bossAnim.SetTrigger(GET_HIT_ANIM_TRIGGER);
            }

            return true;
        }

        return false;
    }

    // Stalactites
    private void InitStalactitesForCurrentPhase() {
        if(phase < 0 || phase >= phases.Length) {
            return;
        }

        SpawnStalactiteAfterDelay();
    }

    /// <summary>
    /// Reschedules itself through SpawnStalactite_Internal, so waves repeat until the timer is
    /// cancelled; a cooldown of zero or less cancels the timer instead.
    /// </summary>
    private void SpawnStalactiteAfterDelay() {
        float stalactiteCooldown = phases[phase].stalactiteEverySeconds.Get();
        if(!stalactiteCooldown.IsApproxOrLess(0.0f)) {
            stalactiteCooldownTimer.StartAutoTimer(stalactiteCooldown, SpawnStalactite_Internal, true);
        } else {
            stalactiteCooldownTimer.SafeCancel();
        }
    }

    /// <summary>
    /// Shakes the ceiling, plays the rock sound and starts the camera shake; the stalactites drop
    /// only after the shake state ends, and only if a phase is still running.
    /// </summary>
    private void SpawnStalactite_Internal() {
        // Spawn
        stalactiteWaitOp.SafeCancel();
        stalactiteWaitOp = LightfallExtensions.WaitForEndOfAnimation(ceilingAnimator, CEILING_SHAKE_ANIM_HASH, CEILING_ANIM_LAYER, null, () => {
            if(phase < 0 || phase >= phases.Length) { return; }

            // fill Buffer with indicies of stalacties
            synchronousIndexBuffer.Clear();
            for(int i = 0; i < stalactitesSpawnPoints.Length; ++i) {
                synchronousIndexBuffer.Add(i);
            }

            // slice indices to those that are actually spawned
            int num = Mathf.Min(phases[phase].stalactitesPerWave.Get(), synchronousIndexBuffer.Count);
            // Example: with 6 spawn points and 4 per wave, 4 different points each get a
            // stalactite.
            for(int i = 0; i < num; ++i) {
                int indexIndex = UnityEngine.Random.Range(0, synchronousIndexBuffer.Count);
                int availableIndex = synchronousIndexBuffer[indexIndex];
                synchronousIndexBuffer.RemoveAt(indexIndex);

                // spawn
                Vector3 position = stalactitesSpawnPoints[availableIndex].position;
                Transform t = pool.Spawn(stalactitePooledPrefab, position, Quaternion.identity, null);
                // Each spawned stalactite goes back to the pool STALACTITE_LIFETIME seconds later.
                pool.Despawn(t, STALACTITE_LIFETIME);
            }

            // enqueue spawning of and other wave
            SpawnStalactiteAfterDelay();
        });

        // Start Animation and sfx
        ceilingAnimator.SetTrigger(CEILING_SHAKE_ANIM_TRIGGER);
        Singletons.audio.PlaySound("FallingRock_Explosion");

        // Shake
        stalactiteShake.Start();
    }

    // Phase management
    private void NextPhase() {
        // Moving past the last phase completes the fight instead of starting a phase.
        ++phase;

        if(phase >= phases.Length) {
            Complete();
        } else {
            StartCurrentPhase();
            onNewPhase.SafeInvoke(this);
        }
    }

    /// <summary>
    /// Resets the pick count and, after phase 0's intro or straight away for later phases, plays
    /// the phase line, sets the animator phase, starts stalactites and makes the first pick with no
    /// cooldown.
    /// </summary>
    private void StartCurrentPhase() {
        // reset number of attacks per phase
        numAttacks = 0;

        // init phase data
        Action callback = () => {
            // Phase indices 1, 2 and 3 each have a start line; phase 0 has the intro instead.
            if(phase == 1) {
                Singletons.voiceOverPlayer.PlaySequence(VO_POST_FIRST_HIT_ON_BOSS);
            } else if(phase == 2) {
                Singletons.voiceOverPlayer.PlaySequence(VO_START_OF_PHASE_3);
            } else if(phase == 3) {
                Singletons.voiceOverPlayer.PlaySequence(VO_POST_HIT_ON_BOSS_PHASE_3);
            }

            bossAnim.SetInteger(PHASE_ANIM_PARAM, phase);

            InitStalactitesForCurrentPhase();

            PickNextAttack();
        };

        // we have a different intro for phase 0
        if(phase == 0) {
            // Phase 0 starts at the intro point and adds the boss audio snapshot, which
            // ResetOnDeath, OnDestroy and Complete remove.
            pos = introPosition.position.ToVector2();
            Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Boss, 0.5f, 20);

            // let el capitan intro himself
            attackAnimWaitOp.SafeCancel();
            // The intro line goes in the first callback slot, left null in every other wait; when
            // the intro state ends the boss dissipates and the phase setup runs.
            attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(
                bossAnim, INTRO_ANIM_HASH, ANIM_LAYER,
                () => {
                    Singletons.voiceOverPlayer.PlaySequence(VO_INTRO);
                },
                () => {
                    attackAnimWaitOp.SafeCancel();
                    attackAnimWaitOp = LightfallExtensions.WaitForEndOfAnimation(bossAnim, DISSIPATE_ANIM_HASH, ANIM_LAYER, null, callback);
                    bossAnim.SetTrigger(DISSIPATE_ANIM_TRIGGER);
                }
            );

            // start intro for his physical form
            bossAnim.SetInteger(PHASE_ANIM_PARAM, 0);
            bossAnim.SetTrigger(INTRO_ANIM_TRIGGER);
        } else {
            callback();
        }
    }

    /// <summary>
    /// Stops all live work of the current phase and parks the boss off screen.
    /// </summary>
    private void StopCurrentPhase() {
        pool.DespawnAll();

        pos = offScreenPosition.position.ToVector2();

        // Clearing onAttackDone before isAttacking drops a waiting tractor beam instead of running
        // it.
        onAttackDone = null;
        isAttacking = false;

        ambienceSfx.SafeStop();

        tractorBeamOp.SafeCancel();
        attackCooldownTimer.SafeCancel();
        attackDelayTimer.SafeCancel();
        stalactiteCooldownTimer.SafeCancel();
        attackAnimWaitOp.SafeCancel();
        stalactiteWaitOp.SafeCancel();

        bossAnim.SetBool(TRACTOR_BEAM_ANIM_PARAM, false);
        bossAnim.ResetTrigger(GET_HIT_ANIM_TRIGGER);
        bossAnim.ResetTrigger(MATERIALIZE_ANIM_TRIGGER);
        bossAnim.ResetTrigger(DISSIPATE_ANIM_TRIGGER);
        bossAnim.ResetTrigger(STOMP_ANIM_TRIGGER);
        bossAnim.ResetTrigger(THRUST_MAIN_GROUND_ANIM_TRIGGER);
        bossAnim.ResetTrigger(THRUST_UNDERGROUND_ANIM_TRIGGER);
        bossAnim.ResetTrigger(PILLARS_ANIM_TRIGGER);
        bossAnim.ResetTrigger(SHOOT_FROM_WALLS_ANIM_TRIGGER);
        bossAnim.ResetTrigger(SHOOT_FROM_SELF_ANIM_TRIGGER);
    }

    // Post-complete
    private void Complete() {
        // The fight does not complete while Nox is dead or missing, and completes only once.
        if(Singletons.noxState == null || Singletons.noxState.isDead) { return; }
        if(wasCompleted) { return; }

        wasCompleted = true;

        // As in StopCurrentPhase, waiters are dropped before isAttacking clears.
        onAttackDone = null;
        isAttacking = false;

        ambienceSfx.SafeStop();

        tractorBeamOp.SafeCancel();
        attackCooldownTimer.SafeCancel();
        attackDelayTimer.SafeCancel();
        stalactiteCooldownTimer.SafeCancel();
        attackAnimWaitOp.SafeCancel();
        stalactiteWaitOp.SafeCancel();

        Singletons.voiceOverPlayer.PlaySequence(VO_DEATH);

        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss);

        onComplete.SafeInvoke(this);

        if(levelEnd != null) {
            // Credits are flagged only outside speed runs and only when the save slot has not
            // completed the story.
            if(!Singletons.gameMode.isSpeedRun && !Singletons.saveGame.currentProgressionSlot.completedStory) {
                MainMenu.showCreditsOnNextShow = true;
            }

            levelEnd.ForceTrigger();
        }
    }

    #endregion

    #region Attack util

    // Attack util
    // =============

    private void WaitAfterCurrentAttack(Action callback) {
        // Queues the callback on onAttackDone while an attack runs; otherwise runs it now.
        if(isAttacking) {
            onAttackDone += callback;
        } else {
            callback.SafeInvoke();
        }
    }

    /// <summary>
    /// Stops the running attack; true queues the next pick, false cancels any queued one. Clearing
    /// isAttacking runs callbacks waiting in onAttackDone.
    /// </summary>
    public void CancelCurrentAttack(bool doQueueNextAttack) {
        if(doQueueNextAttack) {
            QueueNextAttack();
        } else {
            attackCooldownTimer.SafeCancel();
        }

        tractorBeamOp.SafeCancel();
        attackDelayTimer.SafeCancel();
        attackAnimWaitOp.SafeCancel();

        isAttacking = false;
    }

    #endregion

    #region Animation util

    // Animation util
    // ================

    // Animation events
    public void OnTeleportToOffScreen(AnimationEvent e) {
        // Animation event: the boss leaves the arena and its ambience loop stops.
        ambienceSfx.SafeStop();
        pos = offScreenPosition.position.ToVector2();
    }

    public void OnTeleportToAttackPosition(AnimationEvent e) {
        // Animation event: the ambience loop starts and the boss moves to the point its attack
        // chose.
        ambienceSfx = Singletons.audio.PlaySound("Ambience_FinalBoss_Loop");
        pos = nextAttackPosition;
    }

    // Animator direction controller
    public bool IsNoxInTheLeftHalf() {
        // Without a noxController this is false, so the boss takes the left point and faces right.
        return Singletons.noxController != null && Singletons.noxController.transform.position.x < centerGroundPoint.position.x;
    }

    public bool IsNoxOnLeftOf(float x) {
        return Singletons.noxController != null && Singletons.noxController.transform.position.x < x;
    }

    public bool IsFacingLeft() {
        // Positive x scale is the default facing: with facesLeftByDefault and scale.x -1 the boss
        // faces right; a scale of 0 counts as facing left either way.
        return facesLeftByDefault ? bossAnim.transform.localScale.x >= 0.0f : bossAnim.transform.localScale.x <= 0.0f;
    }

    public void FaceLeft() {
        if(!IsFacingLeft()) {
            InvertHumanXScale();
        }
    }

    public void FaceRight() {
        if(IsFacingLeft()) {
            InvertHumanXScale();
        }
    }

    private void InvertHumanXScale() {
        Vector3 scale = bossAnim.transform.localScale;
        scale.x = -scale.x;
        bossAnim.transform.localScale = scale;
    }
    #endregion

    #region Cached Components
    /// <summary>
    /// Backing field for isAttacking; write it only through that property so onAttackDone fires.
    /// </summary>
    private bool isAttackingInternal;

    /// <summary>
    /// Created once in Awake, then reset and run again for each tractor beam.
    /// </summary>
    private AsyncOperation tractorBeamOp;

    private TimerWrapper attackCooldownTimer;
    private TimerWrapper attackDelayTimer;
    private TimerWrapper stalactiteCooldownTimer;

    /// <summary>
    /// Single slot for the boss animation wait; every chain step cancels it before storing a new
    /// one, so only one wait is live at a time.
    /// </summary>
    private AsyncOperation attackAnimWaitOp;
    /// <summary>
    /// Kept apart from attackAnimWaitOp so a ceiling shake does not cancel an attack chain, nor the
    /// reverse.
    /// </summary>
    private AsyncOperation stalactiteWaitOp;

    /// <summary>
    /// Callbacks waiting for the running attack to end, run when isAttacking changes from true to
    /// false.
    /// </summary>
    private Action onAttackDone;
    #endregion
}
