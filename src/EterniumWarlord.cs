/*
 * Runs a multi-phase boss fight that starts when an object tagged as the player enters a trigger.
 * Each phase plays one attack drawn from a pool without repeats: the attack's pattern starts, its
 * targets are activated and watched for breaking, and its platforms spawn. When every target of
 * the attack is broken, or the attack has none, the next phase begins after a delay. Passing
 * numPhases completes the fight, plays the end sequence and forces the level end. A death teleport
 * stops the current attack and reopens the door, and may also rewind the fight to its start.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class EterniumWarlord : MonoBehaviour { 
    /// <summary>
    /// Parameter and state names are hashed once, so the Animator calls below take ints instead of
    /// strings.
    /// </summary>
    public static readonly int DONE_ANIM_PARAM = Animator.StringToHash("IsDone");
    public static readonly int PHASE_ANIM_PARAM = Animator.StringToHash("Phase");
    public static readonly int CRYSTAL_ACTIVE_ANIM_PARAM = Animator.StringToHash("IsActive");
    /// <summary>
    /// State hashes used with Animator.Play in SetDoorState to jump straight to the open or closed
    /// door state.
    /// </summary>
    public static readonly int DOOR_OPEN_ANIM_STATE = Animator.StringToHash("Base.DoorIdle");
    public static readonly int DOOR_CLOSED_ANIM_STATE = Animator.StringToHash("Base.DoorClose");
    /// <summary>
    /// One attack: the crystal state and pattern it shows, the targets that must all break to end
    /// it, the behaviour those targets get on activation, and the platforms it spawns.
    /// </summary>
    [Serializable] public class AttackData { 
        public EAttack attack;
        public bool areCrystalsActive;
        public ActivationPattern pattern;
        public EterniumPincerBug.BehaviorParams targetsBehavior;
        public EterniumPincerBug[] targets;
        public EterniumPlatformPattern[] platforms;
    }
    public enum EAttack { 
        Lasers,
        RotatingLasers,
        Sentries,
        Worms,
        IntervalPlatforms
    }
    /// <summary>Event invoked once Turaqus is defeated.</summary>
    public static event Action<EterniumWarlord> onComplete;

    /// <summary>
    /// Static, so it is shared by every instance; each Awake sets it back to false.
    /// </summary>
    public static bool wasCompleted { get; private set; }
    /// <summary>
    /// True from the player entering the trigger until the next death teleport; while it is true,
    /// further trigger entries are ignored.
    /// </summary>
    public bool isActive { get; private set; } 
    /// <summary>
    /// -1 before the fight, then 0 up to numPhases - 1; it is mirrored into the animator's Phase
    /// parameter.
    /// </summary>
    public int phase { get; private set; }

    private const string VO_INTRO = "Sequence01";
    private const string VO_POST_FIRST_ATTACK = "Sequence02";         // After the first phase attack finished
    private const string VO_POST_SHOCKWAVE_ATTACK = "Sequence03";
    private const string VO_POST_FIRST_HIT_ON_BOSS = "Sequence04"; 
    private const string VO_START_OF_PHASE_3 = "Sequence05";
    private const string VO_POST_FIRST_ATTACK_PHASE_3 = "Sequence06";
    private const string VO_POST_HIT_ON_BOSS_PHASE_3 = "Sequence07";
    private const string VO_DEATH = "Sequence08"; 

    public Animator anim;
    public Animator door;
    public CollisionProxy trigger;
    public LoadLevelOnContact levelEnd;
    public int numPhases = 5;
    /// <summary>
    /// Number of picks between pool refills; values at or below zero refill before every pick, and
    /// each refill clamps the value to the attack count.
    /// </summary>
    public int resetAttacksPoolEvery = 5; 
    public AttackData[] attacks = new AttackData[0];
    public Animator[] crystals = new Animator[0];
    public bool areCrystalsActiveByDefault;
    public float delayBetweenPhases = 2;
    public bool resetPhaseOnDeath;

    /// <summary>
    /// Picks made since the pool was last refilled, not counting the pick that caused the refill.
    /// </summary>
    private int numAttacksSinceLastReset;
    /// <summary>
    /// Targets of the current attack that must break, and how many have broken so far; OnBroken
    /// compares the two.
    /// </summary>
    private int numToBreak;
    private int numBroken;
    /// <summary>
    /// True only when no trigger proxy is set, so the object's own collider starts the fight
    /// instead.
    /// </summary>
    private bool doCheckCollisions;
    private AttackData current;
    /// <summary>
    /// Indices into attacks still available before the next refill; each pick removes one.
    /// </summary>
    private List<int> indices;
    private TimerWrapper phaseDelayTimer;

    private void Awake() {
        isActive = false;
        phase = -1;
        numAttacksSinceLastReset = 0;
        numToBreak = 0;
        numBroken = 0;
        // Any animator assigned in the inspector is replaced by the one found in this object's
        // hierarchy.
        anim = this.GetComponentInHierarchy<Animator>();
        current = null;
        indices = new List<int>();
        phaseDelayTimer = new TimerWrapper();
        // Cleared here because the flag is static and would otherwise carry an earlier completion
        // into this instance.
        wasCompleted = false;
    }

    private void Start() { 
        SetCrystalsState(areCrystalsActiveByDefault);
        SetDoorState(true);
        if (anim != null) {
            anim.SetInteger(PHASE_ANIM_PARAM, phase);
        }
        if (trigger != null) {
            doCheckCollisions = false;
            trigger.onTriggerEnter2D += HandleTriggerEnter;
        } else {
            doCheckCollisions = true;
        }
        // Subscribed in Start and removed in OnDestroy, where noxState is null-checked first.
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy() { 
        // Cancels a pending SelectNextAttack so it cannot fire after this object is gone.
        phaseDelayTimer.SafeCancel();
        if (trigger != null) {
            trigger.onTriggerEnter2D -= HandleTriggerEnter;
        }
        if (Singletons.noxState != null) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    /// <summary>
    /// After completion nothing is reset. Otherwise the fight stops and the door reopens so the
    /// trigger can start it again. Without resetPhaseOnDeath the phase is kept, and the next entry
    /// draws a fresh attack for that phase. With it, the phase returns to -1, the pending timer is
    /// cancelled, the pool is rebuilt, and every attack's targets and platforms are cleared.
    /// </summary>
    private void ResetOnDeath() {
        if (wasCompleted) {
            return;
        }
        // Cleared first so a phase timer that is still pending returns at SelectNextAttack's guard
        // instead of starting an attack.
        isActive = false;
        StopCurrentAttack();
        SetDoorState(true);
        if (resetPhaseOnDeath) {
            phaseDelayTimer.SafeCancel();
            phase = -1;
            ResetAttacksPool();
            if (anim != null) {
                anim.SetInteger(PHASE_ANIM_PARAM, phase);
            }
            for (int a = 0; a < attacks.Length; ++a) {
                for (int b = 0; b < attacks[a].targets.Length; ++b) {
                    if (attacks[a].targets[b] != null) {
                        attacks[a].targets[b].Deactivate();
                    }
                }
                for (int b = 0; b < attacks[a].platforms.Length; ++b) {
                    attacks[a].platforms[b].DespawnAllPlatforms();
                }
            }
        }
    }

    /// <summary>
    /// Only used when no trigger proxy is set; otherwise the proxy's event calls HandleTriggerEnter
    /// directly.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D col) {
        if (doCheckCollisions) {
            HandleTriggerEnter(col);
        }
    }

    private void HandleTriggerEnter(Collider2D col) {
        if (wasCompleted || isActive) {
            return;
        }
        if (col.CompareTag(ETag.PLAYER)) { 
            isActive = true;
            SetDoorState(false);
            // A phase below zero means the fight has not begun, so NextPhase moves it to 0.
            // Otherwise a death left the phase in place, and a new attack is drawn for it at once.
            if (phase < 0) {
                NextPhase();
            } else {
                SelectNextAttack();
            }
        }
    }
    
    /// <summary>
    /// Example with numPhases 5: the trigger moves phase from -1 to 0, and each finished attack
    /// moves it on, so the fifth finished attack takes it from 4 to 5 and completes the fight.
    /// Otherwise the next attack is scheduled after delayBetweenPhases, and SelectNextAttack
    /// rechecks wasCompleted and isActive when the timer fires.
    /// </summary>
    private void NextPhase() {
        if (wasCompleted || !isActive) { 
            return;
        }
        StopCurrentAttack();
        if (++phase >= numPhases) {
            // Done
            Complete();
        } else { 
            // Update anim to push forward the current phase... 
            if (anim != null) {
                anim.SetInteger(PHASE_ANIM_PARAM, phase);
            }
            // ...then make a new attack in a sec 
            phaseDelayTimer.StartAutoTimer( 
                delayBetweenPhases, 
                SelectNextAttack,
                isRealtime: true
            );
        }
    }

    private void Complete() { 
        // A fight that ends while noxState is missing or reports death does not complete; the flag
        // stays false and nothing else runs.
        if (Singletons.noxState == null || Singletons.noxState.isDead) {
            return;
        }
        if (wasCompleted) {
            return;
        }
        wasCompleted = true;

        if (anim != null) {
            anim.SetBool(DONE_ANIM_PARAM, true);
        }
        
        Singletons.voiceOverPlayer.PlaySequence(VO_DEATH);
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);
        
        onComplete.SafeInvoke(this);
        if (levelEnd != null) {
            // Credits are flagged for the main menu only outside speed runs and only when the
            // current save slot has not completed the story.
            if (!Singletons.gameMode.isSpeedRun && !Singletons.saveGame.currentProgressionSlot.completedStory) {
                MainMenu.showCreditsOnNextShow = true;
            }
            levelEnd.ForceTrigger();
        }
    } 

    /// <summary>
    /// Pool example with four attacks and resetAttacksPoolEvery 2: the first pick finds the pool
    /// empty and refills it, the next two picks raise the count to 1 and 2, and the fourth pick
    /// refills again, so three of the four attacks play per cycle. With resetAttacksPoolEvery 4,
    /// the pool empties first and each attack plays once per cycle.
    /// </summary>
    private void SelectNextAttack() {
        if (wasCompleted || !isActive) {
            return;
        }
        if (resetAttacksPoolEvery <= 0 || numAttacksSinceLastReset >= resetAttacksPoolEvery || indices.Count < 1) {
            ResetAttacksPool();
        } else {
            ++numAttacksSinceLastReset;
        }
        // Removing the chosen index keeps an attack from repeating until the next refill.
        int i = UnityEngine.Random.Range(0, indices.Count);
        int index = indices[i];
        indices.RemoveAt(i);
        current = attacks[index];
        SetCrystalsState(current.areCrystalsActive);
        current.pattern.Activate();

        numBroken = 0;
        numToBreak = 0;
        for (int a = 0; a < current.targets.Length; ++a) {
            // Null targets are skipped and do not count toward numToBreak.
            if (current.targets[a] == null) {
                continue;
            }
            current.targets[a].Activate(current.targetsBehavior);
            // Removing before adding keeps each target at one OnBroken subscription, even when the
            // same attack is drawn again.
            current.targets[a].onBroken -= OnBroken;
            current.targets[a].onBroken += OnBroken;
            ++numToBreak;
        }

        for (int a = 0; a < current.platforms.Length; ++a) {
            current.platforms[a].Spawn();
        }

        if (numToBreak <= 0) {
            // Used for attacks that have no one target to break... 
            NextPhase();
        }
    }

    private void ResetAttacksPool() { 
        numAttacksSinceLastReset = 0;
        indices.Clear();
        for (int a = 0; a < attacks.Length; ++a) { 
            indices.Add(a);
        }
        // Clamping against the attack count keeps the refill interval within what the pool can
        // hold; for example, 5 with three attacks becomes 3.
        resetAttacksPoolEvery = Mathf.Clamp(resetAttacksPoolEvery, 0, indices.Count);
    }

    private void SetCrystalsState(bool active) { 
        for (int a = 0; a < crystals.Length; ++a) {
            // Only crystals that exist, are active and enabled, and whose animator is initialized
            // receive the parameter.
            if (crystals[a] != null && crystals[a].isActiveAndEnabled && crystals[a].isInitialized) {
                crystals[a].SetBool(CRYSTAL_ACTIVE_ANIM_PARAM, active);
            }
        }
    }

    private void SetDoorState(bool open) { 
        if (door != null) {
            door.Play(open ? DOOR_OPEN_ANIM_STATE : DOOR_CLOSED_ANIM_STATE);
        }
    }

    private void OnBroken(EterniumPincerBug obj) {
        // NextPhase runs when the count reaches numToBreak; for example, an attack with three
        // targets needs three OnBroken calls.
        if (++numBroken >= numToBreak) { 
            NextPhase();
        }
    }

    /// <summary>
    /// Returns the crystals to their default state, then clears every other attack's subscriptions,
    /// platforms and pattern animation. For the current attack it also unsubscribes the targets
    /// and, only when not all of them broke (such as after a death), resets and deactivates them.
    /// </summary>
    private void StopCurrentAttack() { 
        SetCrystalsState(areCrystalsActiveByDefault);
        for (int a = 0; a < attacks.Length; ++a) {
            if (attacks[a] == current) {
                continue;
            }
            for (int b = 0; b < attacks[a].targets.Length; ++b) {
                if (attacks[a].targets[b] != null) {
                    attacks[a].targets[b].onBroken -= OnBroken;
                }
            }
            for (int b = 0; b < attacks[a].platforms.Length; ++b) {
                attacks[a].platforms[b].DespawnAllPlatforms();
            }
            attacks[a].pattern.ResetToDefaultAnimation();
        }
        if (current != null) {
            // Computed before any target is touched; a fully broken attack leaves its targets as
            // they are.
            bool hasBroken = numBroken >= numToBreak;
            for (int a = 0; a < current.targets.Length; ++a) {
                if (current.targets[a] == null) {
                    continue;
                }
                current.targets[a].onBroken -= OnBroken;
                if (!hasBroken) { 
                    current.targets[a].ResetBreakable();
                    current.targets[a].Deactivate();
                }
            }
            for (int a = 0; a < current.platforms.Length; ++a) { 
                current.platforms[a].DespawnAllPlatforms();
            }
            current.pattern.ResetToDefaultAnimation();
            // Clearing current makes a later call skip this block.
            current = null;
        }
    }
}
