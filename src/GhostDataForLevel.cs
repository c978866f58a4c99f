/*
 * Records one run through a level as timestamped samples and stores it as a versioned binary
 * stream so the run can be replayed as a ghost. The samples cover position, facing, character
 * animator state, spawned and rotating block positions, block animator state and collectible
 * pickups. While recording, the Add methods append samples to per-kind lists in call order. During
 * playback, GetDataAtTime picks the latest sample of each list at a given time (and the following
 * one for positions and blocks), and the nested Apply methods push animation state into a Unity
 * Animator. Write and Read must visit the same fields in the same order for a given version
 * number; ResetData creates or clears the lists and scratch buffers that every other method relies
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelmeTra;
using UnityEngine;

/// <summary>
/// One instance holds the metadata of a single run (player, level, difficulty, completion time,
/// skin and pet) plus seven sample lists; it is filled either by the Add methods or by Read, and
/// serialized through Write.
/// </summary>
public class GhostDataForLevel : ISavable
{
    /// <summary>
    /// A single position sample; in the stream x always stays a 4-byte float, while y becomes a
    /// two-byte half from version 14 on.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Time = {time,nq}, Position = {position,nq}")]
    public class PositionSyncData
    {
        public float time;
        public Vector2 position;

        public PositionSyncData(float t, Vector2 p)
        {
            time = t;
            position = p;
        }
    }

    /// <summary>
    /// A facing sample; from version 14 only one bit per sample is stored, so after a round trip
    /// yRot comes back as either 0 or 180.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Time = {time,nq}, YawRotation = {yRot,nq}")]
    public class OrientationSyncData
    {
        public float time;
        public float yRot;

        public OrientationSyncData(float t, float yaw)
        {
            time = t;
            yRot = yaw;
        }
    }

    /// <summary>
    /// Has two modes chosen by forceAnim: an unforced entry is a snapshot of nine Animator
    /// parameters, a forced entry asks for a direct Play of the state hash in animation. The mode
    /// decides which fields Apply, Equals and Write use.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay(
        "Time = {time,nq}, Running = {isRunning,nq}, JumpUp = {isJumpingUp,nq}, JumpDown = {isJumpingDown,nq}, GrabWall = {isGrabbingWall,nq}, SlideBigSlope = {isSlidingOnBigSlope,nq}, Braking = {isBraking,nq}, Force = {forceAnim,nq}, ForcePlay = {forceAnimPlay,nq}, AnimID = {animation,nq}")]
    public class AnimationSyncData
    {
        /// <summary>
        /// Parameter hashes are computed once per type, so Apply and the NoxAnimations constructor
        /// pass ints instead of strings; each string must match a parameter name in the Animator
        /// controller for the get or set to reach it.
        /// </summary>
        static readonly int HASH_RUNNING = Animator.StringToHash("isRunning");
        static readonly int HASH_JUMPING_UP = Animator.StringToHash("isJumpingUp");
        static readonly int HASH_JUMPING_DOWN = Animator.StringToHash("isJumpingDown");
        static readonly int HASH_GRABBING_WALL = Animator.StringToHash("isGrabbingWall");
        static readonly int HASH_SLDE_BIG_SLOPE = Animator.StringToHash("isSlidingOnBigSlope");
        static readonly int HASH_BRAKING = Animator.StringToHash("isBreaking");
        static readonly int HASH_RUN_SPEED = Animator.StringToHash("runSpeed");
        static readonly int HASH_SPEED_MODIFIER = Animator.StringToHash("MoveSpeedModifier");
        static readonly int HASH_PREP_SPRINT = Animator.StringToHash("WantsToSprint");

        public float time;
        public bool isRunning;
        public bool isJumpingUp;
        public bool isJumpingDown;
        public bool isGrabbingWall;
        public bool isSlidingOnBigSlope;
        public bool isBraking;
        public float runSpeed;
        public float moveSpeedModifier;
        public bool wantsToSprint;
        public bool forceAnim;
        public bool forceAnimPlay;
        public int animation;

        /// <summary>
        /// Builds an unforced entry at time 0 with every parameter at its ResetToDefaultState
        /// value.
        /// </summary>
        public AnimationSyncData()
        {
            time = 0;
            forceAnim = false;
            forceAnimPlay = false;
            animation = 0;
            ResetToDefaultState();
        }

        /// <summary>
        /// Copies six values from the NoxAnimations component and reads the other three straight
        /// from its Animator; a null component gives all defaults, and a null inner Animator gives
        /// false, false and a modifier of 1 for the three read values.
        /// </summary>
        public AnimationSyncData(float t, NoxAnimations anim)
        {
            time = t;
            forceAnim = false;
            forceAnimPlay = false;
            animation = 0;
            if (anim != null)
            {
                isRunning = anim.isRunning;
                isJumpingUp = anim.isJumpingUp;
                isJumpingDown = anim.isJumpingDown;
                isGrabbingWall = anim.isGrabbingWall;
                isBraking = anim.isBraking;
                runSpeed = anim.runSpeed;
                if (anim.anim != null)
                {
                    isSlidingOnBigSlope = anim.anim.GetBool(HASH_SLDE_BIG_SLOPE);
                    moveSpeedModifier = anim.anim.GetFloat(HASH_SPEED_MODIFIER);
                    wantsToSprint = anim.anim.GetBool(HASH_PREP_SPRINT);
                }
                else
                {
                    isSlidingOnBigSlope = false;
                    moveSpeedModifier = 1f;
                    wantsToSprint = false;
                }
            }
            else
            {
                ResetToDefaultState();
            }
        }

        /// <summary>
        /// Used by Read for unforced entries; in the version 14 format the six bools map to bit
        /// indices 0 to 5, and prepSprint maps to bit 6.
        /// </summary>
        public AnimationSyncData(float t, bool running, bool jumpingUp, bool jumpingDown, bool grabbingWall,
            bool slidingOnBigSlope, bool braking, float speed, float speedMod, bool prepSprint)
        {
            time = t;
            forceAnim = false;
            forceAnimPlay = false;
            animation = 0;
            isRunning = running;
            isJumpingUp = jumpingUp;
            isJumpingDown = jumpingDown;
            isGrabbingWall = grabbingWall;
            isSlidingOnBigSlope = slidingOnBigSlope;
            isBraking = braking;
            runSpeed = speed;
            moveSpeedModifier = speedMod;
            wantsToSprint = prepSprint;
        }

        /// <summary>
        /// ResetToDefaultState runs before the force fields are set, so a forced entry still
        /// carries default parameters and serializes and compares consistently.
        /// </summary>
        public AnimationSyncData(float t, bool startedPlayingThisFrame, int animHash)
        {
            time = t;
            ResetToDefaultState();

            forceAnim = true;
            forceAnimPlay = startedPlayingThisFrame;
            animation = animHash;
        }

        /// <summary>
        /// Leaves time and the force fields alone, so each constructor sets those itself;
        /// moveSpeedModifier defaults to 1 and runSpeed to 0.
        /// </summary>
        public void ResetToDefaultState()
        {
            isRunning = false;
            isJumpingUp = false;
            isJumpingDown = false;
            isGrabbingWall = false;
            isSlidingOnBigSlope = false;
            isBraking = false;
            runSpeed = 0;
            moveSpeedModifier = 1f;
            wantsToSprint = false;
        }

        /// <summary>
        /// Does nothing for a null Animator. A forced entry calls Play only when forceAnimPlay is
        /// true, so a forced entry recorded with false changes nothing. An unforced entry writes
        /// all nine parameters on every call, so applying the same sample again leaves the same
        /// parameter values.
        /// </summary>
        public void Apply(Animator anim)
        {
            if (anim != null)
            {
                if (forceAnim)
                {
                    if (forceAnimPlay)
                    {
                        anim.Play(animation);
                    }
                }
                else
                {
                    anim.SetBool(HASH_RUNNING, isRunning);
                    anim.SetBool(HASH_JUMPING_UP, isJumpingUp);
                    anim.SetBool(HASH_JUMPING_DOWN, isJumpingDown);
                    anim.SetBool(HASH_GRABBING_WALL, isGrabbingWall);
                    anim.SetBool(HASH_SLDE_BIG_SLOPE, isSlidingOnBigSlope);
                    anim.SetBool(HASH_BRAKING, isBraking);
                    anim.SetFloat(HASH_RUN_SPEED, runSpeed);
                    anim.SetFloat(HASH_SPEED_MODIFIER, moveSpeedModifier);
                    anim.SetBool(HASH_PREP_SPRINT, wantsToSprint);
                }
            }
        }

        /// <summary>
        /// The branch follows this instance's forceAnim. Forced compares only forceAnimPlay and the
        /// state hash. Unforced compares the seven bools exactly and the two speeds through
        /// IsApproxEqual with 0.001. Any object that is not an AnimationSyncData falls through to
        /// object equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            AnimationSyncData other = obj as AnimationSyncData;
            if (other != null)
            {
                if (forceAnim)
                {
                    return forceAnimPlay == other.forceAnimPlay && animation == other.animation;
                }
                else
                {
                    return isRunning == other.isRunning && isJumpingUp == other.isJumpingUp &&
                           isJumpingDown == other.isJumpingDown && isGrabbingWall == other.isGrabbingWall &&
                           isSlidingOnBigSlope == other.isSlidingOnBigSlope && isBraking == other.isBraking &&
                           LightfallUtilities.IsApproxEqual(runSpeed, other.runSpeed, 0.001f) &&
                           LightfallUtilities.IsApproxEqual(moveSpeedModifier, other.moveSpeedModifier,
                               0.001f) && wantsToSprint == other.wantsToSprint;
                }
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }

    /// <summary>
    /// A block visibility sample: visible entries carry a position and canMove, while despawn
    /// entries are invisible at Vector2.zero and only their time and isVisible reach the stream.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Time = {time,nq}, Position = {position,nq}, IsVisible = {isVisible,nq}")]
    public class SpawnBloxData
    {
        public float time;
        public Vector2 position;
        public bool isVisible;
        public bool canMove;

        /// <summary>
        /// Despawn sample: Write stores only its time and the false visibility flag.
        /// </summary>
        public SpawnBloxData(float t)
        {
            time = t;
            position = Vector2.zero;
            isVisible = false;
            canMove = false;
        }

        /// <summary>
        /// Visible sample; isVisible is always true here, and m becomes canMove.
        /// </summary>
        public SpawnBloxData(float t, Vector2 p, bool m)
        {
            time = t;
            position = p;
            isVisible = true;
            canMove = m;
        }
    }

    /// <summary>
    /// Works like AnimationSyncData with the same forced and unforced modes, but block state mixes
    /// persistent values (free mode, charges, spin direction) with one-shot flags that Apply turns
    /// into triggers.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay(
        "Time = {time,nq}, Activate = {doActivate,nq}, IsFree = {isFreeMode,nq}, NumCharges = {numCharges,nq}, CntdwnStart = {doStartCountdown,nq}, CntdwnEnd = {doEndCountdown,nq}, StaticSpin = {isStaticSpin,nq}, CW = {isSpinningCW,nq}, DoSpin = {doSpin,nq}, Force = {forceAnim,nq}, ForcePlay = {forceAnimPlay,nq}, AnimID = {animation,nq}")]
    public class BloxAnimationSyncData
    {
        static readonly int HASH_ACTIVATE = Animator.StringToHash("Activate");
        static readonly int HASH_FREE_MODE = Animator.StringToHash("IsFreeMode");
        static readonly int HASH_CHARGE_COUNT = Animator.StringToHash("ChargeCount");
        static readonly int HASH_COUNTDOWN_START = Animator.StringToHash("CountdownStart");
        static readonly int HASH_COUNTDOWN_END = Animator.StringToHash("CountdownEnd");
        static readonly int HASH_IS_STATIC_SPIN = Animator.StringToHash("IsStaticSpin");
        static readonly int HASH_IS_CLOCKWISE_SPIN = Animator.StringToHash("IsSpinningCW");
        static readonly int HASH_SPIN = Animator.StringToHash("Spin");

        public float time;
        public bool doActivate;
        public bool isFreeMode;
        public int numCharges;
        public bool doStartCountdown;
        public bool doEndCountdown;
        public bool isStaticSpin;
        public bool isSpinningCW;
        public bool doSpin;
        public bool forceAnim;
        public bool forceAnimPlay;
        public int animation;

        public BloxAnimationSyncData()
        {
            time = 0;
            forceAnim = false;
            forceAnimPlay = false;
            animation = 0;
            ResetToDefaultState();
        }

        /// <summary>
        /// The parameters named ThisFrame are one-shot events that become doActivate,
        /// doStartCountdown, doEndCountdown and doSpin; the rest describe state that stays in place
        /// until the next sample.
        /// </summary>
        public BloxAnimationSyncData(float t, bool wasActivatedThisFrame, bool isInFreeMode, int chargeCount,
            bool enteredFreeModeThisFrame, bool exitedFreeModeThisFrame, bool isSpinStatic,
            bool isClockwiseSpin, bool startedSpinThisFrame)
        {
            time = t;
            forceAnim = false;
            forceAnimPlay = false;
            animation = 0;
            doActivate = wasActivatedThisFrame;
            isFreeMode = isInFreeMode;
            numCharges = chargeCount;
            doStartCountdown = enteredFreeModeThisFrame;
            doEndCountdown = exitedFreeModeThisFrame;
            isStaticSpin = isSpinStatic;
            isSpinningCW = isClockwiseSpin;
            doSpin = startedSpinThisFrame;
        }

        public BloxAnimationSyncData(float t, bool startedPlayingThisFrame, int animHash)
        {
            time = t;
            ResetToDefaultState();

            forceAnim = true;
            forceAnimPlay = startedPlayingThisFrame;
            animation = animHash;
        }

        /// <summary>
        /// The charge count default is 4, not 0, so a forced or fresh entry still reports four
        /// charges to Equals and to Write.
        /// </summary>
        public void ResetToDefaultState()
        {
            doActivate = false;
            isFreeMode = false;
            numCharges = 4;
            doStartCountdown = false;
            doEndCountdown = false;
            isStaticSpin = false;
            isSpinningCW = false;
            doSpin = false;
        }

        /// <summary>
        /// Persistent values (free mode, charge count, spin flags) are set on every call, while
        /// triggers fire only when their one-shot flag is true. A negative
        /// normalizedFreeControlTime (the default -1) skips the countdown seek.
        /// </summary>
        public void Apply(Animator anim, float normalizedFreeControlTime = -1f)
        {
            if (anim != null)
            {
                if (forceAnim)
                {
                    if (forceAnimPlay)
                    {
                        anim.Play(animation);
                    }
                }
                else
                {
                    if (doActivate)
                    {
                        anim.SetTrigger(HASH_ACTIVATE);
                    }

                    anim.SetBool(HASH_FREE_MODE, isFreeMode);
                    anim.SetInteger(HASH_CHARGE_COUNT, numCharges);

                    if (doStartCountdown)
                    {
                        anim.SetTrigger(HASH_COUNTDOWN_START);
                    }

                    if (doEndCountdown)
                    {
                        anim.SetTrigger(HASH_COUNTDOWN_END);
                    }

                    anim.SetBool(HASH_IS_STATIC_SPIN, isStaticSpin);
                    anim.SetBool(HASH_IS_CLOCKWISE_SPIN, isSpinningCW);

                    if (doSpin)
                    {
                        anim.SetTrigger(HASH_SPIN);
                    }

                    // Trace: the default -1 skips the seek, while 0.5 plays the countdown state on
                    // layer 0 from halfway through; this runs after the triggers are set.
                    if (LightfallUtilities.IsApproxOrMore(normalizedFreeControlTime, 0f, 0.001f))
                    {
                        anim.Play("NoxBlocCountDown", 0, normalizedFreeControlTime);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AnimationSyncData.Equals; numCharges is compared as an exact int, and no fields
        /// here need a tolerance.
        /// </summary>
        public override bool Equals(object obj)
        {
            BloxAnimationSyncData other = obj as BloxAnimationSyncData;
            if (other != null)
            {
                if (forceAnim)
                {
                    return forceAnimPlay == other.forceAnimPlay && animation == other.animation;
                }
                else
                {
                    return doActivate == other.doActivate && isFreeMode == other.isFreeMode &&
                           numCharges == other.numCharges && doStartCountdown == other.doStartCountdown &&
                           doEndCountdown == other.doEndCountdown && isStaticSpin == other.isStaticSpin &&
                           isSpinningCW == other.isSpinningCW && doSpin == other.doSpin;
                }
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }

    /// <summary>
    /// A pickup event. IsAnyPercent matches its id against the level's collectible list, and from
    /// version 14 the id is stored in a single byte.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Time = {time,nq}, ID = {id,nq}")]
    public class CollectibleSyncData
    {
        public CollectibleSyncData(float t, int collectibleId)
        {
            time = t;
            id = collectibleId;
        }

        public float time;
        public int id;
    }

    /// <summary>
    /// Starting sizes for the packing scratch objects that ResetData creates once; Write reuses
    /// them for every bit block.
    /// </summary>
    const int DEFAULT_BIT_ARRAY_SIZE = 256;
    const int DEFAULT_BYTE_BUFFER_SIZE = 128;

    /// <summary>
    /// Each unforced animation entry packs seven flags. Read uses BitToByteCount with the same
    /// constant to know how many bytes follow, so the Add order in Write must match the Get indices
    /// in Read.
    /// </summary>
    const int NOX_ANIM_BIT_COUNT = 7;
    const int NOX_ANIM_BYTE_COUNT = 1;
    
    const int BLOX_ANIM_BIT_COUNT = 7;
    const int BLOX_ANIM_BYTE_COUNT = 1;

    /// <summary>
    /// From version 19 Write stores this flag in the stream, and Read uses the stored flag rather
    /// than this constant to decide between two-byte halves and 4-byte floats for every sample
    /// time.
    /// </summary>
    const bool SAVE_TIME_ON_16_BITS = true;

    /// <summary>
    /// Set only by the constructors, CopyFromBuffer, Read and the two setters below; skinId and
    /// petId reach the stream only from version 24.
    /// </summary>
    public string userName { get; private set; }
    public string userUID { get; private set; }
    public ELevel level { get; private set; }
    public EDifficulty difficulty { get; private set; }
    public float completionTime { get; private set; }
    public uint skinId { get; private set; }
    public uint petId { get; private set; }

    /// <summary>
    /// Samples are appended in call order and never sorted. GetDataAtTime uses FindLastIndex(time
    /// &lt;= query), which returns the right sample only when each list is in ascending time order.
    /// </summary>
    List<PositionSyncData> position;
    List<OrientationSyncData> orientation;
    List<AnimationSyncData> animation;
    List<SpawnBloxData> blox;
    List<SpawnBloxData> rotoBlox;
    List<BloxAnimationSyncData> bloxAnim;
    List<CollectibleSyncData> collectibles;

    /// <summary>
    /// Scratch used only by Write to turn flag sequences into bytes; Recycle resets it before each
    /// block.
    /// </summary>
    BitArray bits;
    byte[] byteBuffer;

    /// <summary>
    /// A null user gives the name "Player" and an empty UID, which later makes HasGhostData return
    /// false.
    /// </summary>
    public GhostDataForLevel(CrossPlatformUser user, ELevel level, EDifficulty difficulty)
    {
        if (user != null)
        {
            userName = user.GetDisplayName();
            userUID = user.GetUID();
        }
        else
        {
            userName = "Player";
            userUID = string.Empty;
        }

        this.level = level;
        this.difficulty = difficulty;

        // Creates the empty lists and scratch buffers and zeroes completionTime, skinId and petId.
        ResetData();
    }

    /// <summary>
    /// ResetData must run before Read, because Read calls Clear on each list and would fail on null
    /// lists.
    /// </summary>
    internal GhostDataForLevel(BinaryReader reader, int version)
    {
        ResetData();
        Read(reader, version);
    }

    /// <summary>
    /// For each list, returns the latest sample whose time is at or before the query. Positions and
    /// both block lists also return the sample right after it. Trace with position times 0, 1 and
    /// 2: query 1.5 gives last 1 and next 2, query 2.5 gives last 2 and next null, and query -1
    /// gives null for both.
    /// </summary>
    public void GetDataAtTime(float time, out PositionSyncData lastPos, out PositionSyncData nextPos,
        out OrientationSyncData rot, out AnimationSyncData anim,
        out SpawnBloxData lastBlox, out SpawnBloxData nextBlox, 
        out SpawnBloxData lastRotoBlox, out SpawnBloxData nextRotoBlox,
        out BloxAnimationSyncData bloxAnim)
    {
        int idx = position.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            lastPos = position[idx];
        }
        else
        {
            lastPos = null;
        }

        // The next sample is returned only when a last sample exists, so a query before the first
        // sample never hands back a lone future sample.
        int nextIdx = idx + 1;
        if (idx >= 0 && nextIdx < position.Count)
        {
            nextPos = position[nextIdx];
        }
        else
        {
            nextPos = null;
        }

        // Orientation and both animation lists return only the held sample; it stays in effect
        // until a later sample replaces it.
        idx = orientation.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            rot = orientation[idx];
        }
        else
        {
            rot = null;
        }

        idx = animation.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            anim = animation[idx];
        }
        else
        {
            anim = null;
        }

        // lastBlox may be a despawn entry with isVisible false, in which case its position is zero
        // and should not be drawn.
        idx = blox.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            lastBlox = blox[idx];
        }
        else
        {
            lastBlox = null;
        }

        // nextIdx is computed again from this list's own index; the position index was overwritten
        // by the orientation and animation searches above.
        nextIdx = idx + 1;
        if (idx >= 0 && nextIdx < blox.Count)
        {
            nextBlox = blox[nextIdx];
        }
        else
        {
            nextBlox = null;
        }

        idx = rotoBlox.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            lastRotoBlox = rotoBlox[idx];
        }
        else
        {
            lastRotoBlox = null;
        }

        nextIdx = idx + 1;
        if (idx >= 0 && nextIdx < rotoBlox.Count)
        {
            nextRotoBlox = rotoBlox[nextIdx];
        }
        else
        {
            nextRotoBlox = null;
        }

        idx = this.bloxAnim.FindLastIndex(d => d.time <= time);
        if (idx >= 0)
        {
            bloxAnim = this.bloxAnim[idx];
        }
        else
        {
            bloxAnim = null;
        }
    }

    /// <summary>
    /// Relies on completionTime starting at 0 from ResetData, and treats values at or below 0 (as
    /// judged by IsApproxOrLess with 0.001) as no completion time.
    /// </summary>
    public bool HasCompletionTime()
    {
        return !LightfallUtilities.IsApproxOrLess(completionTime, 0, 0.001f);
    }

    /// <summary>
    /// Usable ghost data needs a name, a UID, a level other than SplashScreen, 0 or Max, and a
    /// completion time; files older than version 12 read back an empty UID and so fail this check.
    /// </summary>
    public bool HasGhostData()
    {
        return !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(userUID) &&
               level != ELevel.SplashScreen && (int)level != 0 && level != ELevel.Max && HasCompletionTime();
    }

    /// <summary>
    /// Returns true as soon as one of the level's collectible ids has no pickup in the list, and
    /// false when every one was picked up or the level lists none. Duplicate pickups of the same id
    /// count once. Example: level ids 3, 5 and 7 with pickups 3 and 7 return true at id 5.
    /// </summary>
    public bool IsAnyPercent()
    {
        List<StoryData.CollectibleData> data = null;
        StoryData.GetCollectibles(level, ref data);
        for (int i = 0; i < data.Count; ++i)
        {
            int idx = collectibles.FindIndex(csd => csd.id == data[i].id);
            if (idx < 0)
            {
                return true;
            }
        }

        return false;
    }

    public void SetSkinId(uint id)
    {
        skinId = id;
    }

    public void SetPetid(uint id)
    {
        petId = id;
    }

    /// <summary>
    /// Appended without sorting or checking for duplicates; the caller supplies times in increasing
    /// order.
    /// </summary>
    public void AddPosition(float time, Vector2 pos)
    {
        position.Add(new PositionSyncData(time, pos));
    }

    /// <summary>
    /// Writes two samples with the same time so playback jumps instead of blending. Trace with
    /// (t0,p0) then a teleport at t: a query in [t0,t) gets last p0 and next from, while a query at
    /// or after t gets last to. With no earlier samples there is nothing to blend from, so only the
    /// destination is stored.
    /// </summary>
    public void AddTeleport(float time, Vector2 from, Vector2 to)
    {
        if (position.Count < 1)
        {
            position.Add(new PositionSyncData(time, to));
        }
        else
        {
            position.Add(new PositionSyncData(time, from));
            position.Add(new PositionSyncData(time, to));
        }
    }

    public void AddRotation(float time, float yRot)
    {
        orientation.Add(new OrientationSyncData(time, yRot));
    }

    /// <summary>
    /// Snapshots the component's current parameters as an unforced entry.
    /// </summary>
    public void AddAnimation(float time, NoxAnimations anim)
    {
        animation.Add(new AnimationSyncData(time, anim));
    }

    /// <summary>
    /// Records a forced state play; startedPlayingThisFrame decides whether Apply will call Play
    /// for this entry.
    /// </summary>
    public void AddAnimation(float time, bool startedPlayingThisFrame, int hash)
    {
        animation.Add(new AnimationSyncData(time, startedPlayingThisFrame, hash));
    }

    public void AddAnimation(AnimationSyncData anim)
    {
        animation.Add(anim);
    }

    /// <summary>
    /// The flag picks the list: rotating-block instances go to rotoBlox, all other blocks to blox.
    /// </summary>
    public void AddBloxVisiblePosition(float time, Vector2 pos, bool canMove, bool isRotoBloxInstance = false)
    {
        if (isRotoBloxInstance)
        {
            rotoBlox.Add(new SpawnBloxData(time, pos, canMove));
        }
        else
        {
            blox.Add(new SpawnBloxData(time, pos, canMove));
        }
    }

    /// <summary>
    /// Records a despawn as an invisible sample in the list chosen by the flag.
    /// </summary>
    public void AddBloxDespawn(float time, bool isRotoBloxInstance = false)
    {
        if (isRotoBloxInstance)
        {
            rotoBlox.Add(new SpawnBloxData(time));
        }
        else
        {
            blox.Add(new SpawnBloxData(time));
        }
    }

    public void AddBloxAnimation(float time, bool startedPlayingThisFrame, int hash)
    {
        bloxAnim.Add(new BloxAnimationSyncData(time, startedPlayingThisFrame, hash));
    }

    public void AddBloxAnimation(BloxAnimationSyncData anim)
    {
        bloxAnim.Add(anim);
    }

    /// <summary>
    /// Looks for the last countdown start and checks whether a countdown end follows it, counting
    /// from that same entry forward. If none does, it appends an entry at the given time that keeps
    /// free mode, charges and spin state from the last entry and raises only doEndCountdown.
    /// Without that end entry, a recording cut off during free control would leave playback with no
    /// end trigger.
    /// </summary>
    public void EnsureFreeControlIsFinished(float time)
    {
        if (bloxAnim.Count > 0)
        {
            int freeControlStart = bloxAnim.FindLastIndex(d => d.doStartCountdown);
            if (freeControlStart >= 0)
            {
                int freeControlEnd = -1;
                for (int i = freeControlStart; i < bloxAnim.Count; ++i)
                {
                    if (bloxAnim[i].doEndCountdown)
                    {
                        freeControlEnd = i;
                        break;
                    }
                }

                if (freeControlEnd < 0)
                {
                    var prev = bloxAnim[bloxAnim.Count - 1];
                    // Only doEndCountdown is true among the one-shot flags, so the appended entry
                    // does not repeat an activation, countdown start or spin.
                    bloxAnim.Add(new BloxAnimationSyncData(time, false, prev.isFreeMode, prev.numCharges, false, true,
                        prev.isStaticSpin, prev.isSpinningCW, false));
                }
            }
        }
    }

    public void AddCollectiblePickUp(float time, int collectibleId)
    {
        collectibles.Add(new CollectibleSyncData(time, collectibleId));
    }

    /// <summary>
    /// Removes every pickup with this id, so a collectible recorded twice is fully removed.
    /// </summary>
    public void RemoveCollectiblePickUp(int collectibleId)
    {
        collectibles.RemoveAll(d => d.id == collectibleId);
    }

    public void RemoveAllCollectibles()
    {
        collectibles.Clear();
    }

    public void SetCompletionTime(float time)
    {
        completionTime = time;
    }

    /// <summary>
    /// Takes the buffer's list references instead of copying their items, so afterwards both
    /// objects share the same lists; ResetData or Read on either one clears the samples of both.
    /// skinId, petId and the scratch buffers are left as they were, and a null buffer changes
    /// nothing.
    /// </summary>
    public void CopyFromBuffer(GhostDataForLevel buffer)
    {
        if (buffer != null)
        {
            userName = buffer.userName;
            userUID = buffer.userUID;
            level = buffer.level;
            difficulty = buffer.difficulty;
            completionTime = buffer.completionTime;

            position = buffer.position;
            orientation = buffer.orientation;
            animation = buffer.animation;
            blox = buffer.blox;
            rotoBlox = buffer.rotoBlox;
            bloxAnim = buffer.bloxAnim;
            collectibles = buffer.collectibles;
        }
    }

    public int GetNumCollectiblesTurnedIn()
    {
        return collectibles.Count;
    }

    public string GetGhostFileName(bool withExt = true)
    {
        string fileName = userName;
        // Each character listed in SaveGameManager.POSSIBLE_PATH_SEPARATORS becomes '_', so the
        // player name cannot add directory levels to the path.
        for (int i = 0; i < SaveGameManager.POSSIBLE_PATH_SEPARATORS.Length; ++i)
        {
            fileName = fileName.Replace(SaveGameManager.POSSIBLE_PATH_SEPARATORS[i], '_');
        }

        // Uses UTC time down to the second, so two names built in the same second for the same
        // player, level and difficulty are identical.
        DateTime timestamp = DateTime.UtcNow;
        fileName = fileName +
                   "_" + level.ToString() +
                   "_" + difficulty.ToString() +
                   "_" + timestamp.ToString("yyyy-MM-dd_HH-mm-ss");

        if (withExt)
        {
            fileName += ".dat";
        }

        return fileName;
    }

    /// <summary>
    /// Writes nothing below version 5. Otherwise it writes the header, then positions,
    /// orientations, character animations, blocks, rotating blocks with block animations (from
    /// version 12) and collectibles (from version 7), each list as an Int32 count followed by its
    /// entries. Read must consume exactly this sequence for the same version.
    /// </summary>
    public void Write(BinaryWriter writer, int version)
    {
        if (version >= 5)
        {
            if (version >= 6)
            {
                writer.Write(userName);
            }

            if (version >= 12)
            {
                writer.Write(userUID);
            }

            writer.Write(completionTime);

            if (version >= 24)
            {
                writer.Write(skinId);
                writer.Write(petId);
            }

            if (version >= 14)
            {
                // Changes the object itself: after a version 14 write, level reads Max no longer
                // but NONE.
                if (level == ELevel.Max)
                {
                    level = ELevel.NONE;
                }

                // From version 14 the level and difficulty take one byte each; enum values above
                // 255 would keep only their low byte.
                writer.Write((byte)level);
                writer.Write((byte)difficulty);
            }
            else
            {
                writer.Write((int)level);
                if (version >= 7)
                {
                    writer.Write((int)difficulty);
                }
            }

            // True for every version from 19 on while the constant stays true; older versions
            // neither write nor read the flag and store times as 4-byte floats.
            bool stateSaveTimeOnBits16 = (version >= 19 && SAVE_TIME_ON_16_BITS);
            if (version >= 19)
            {
                writer.Write(stateSaveTimeOnBits16);
            }

            writer.Write(position.Count);
            for (int i = 0; i < position.Count; ++i)
            {
                if (stateSaveTimeOnBits16)
                {
                    // The half keeps only about three significant decimal digits, so late sample
                    // times lose precision; Read takes back exactly two bytes here.
                    half h = new half(position[i].time);
                    writer.Write(h.GetBinary());
                }
                else
                {
                    writer.Write(position[i].time);
                }

                // x keeps full float precision in all versions, while y becomes a half from
                // version 14.
                writer.Write(position[i].position.x);
                if (version >= 14)
                {
                    half h = new half(position[i].position.y);
                    writer.Write(h.GetBinary());
                }
                else
                {
                    writer.Write(position[i].position.y);
                }
            }

            // Version 14 layout: the count, then all sample times, then one packed block with one
            // bit per sample, so Read must finish reading every time before it reads any bit.
            if (version >= 14)
            {
                bits.Recycle(orientation.Count);
                writer.Write(orientation.Count);
                for (int i = 0; i < orientation.Count; ++i)
                {
                    if (stateSaveTimeOnBits16)
                    {
                        half h = new half(orientation[i].time);
                        writer.Write(h.GetBinary());
                    }
                    else
                    {
                        writer.Write(orientation[i].time);
                    }
                    // Sets the bit when yRot is far from 0 per IsApproxEqual with 90 as its last
                    // argument; Read turns a set bit into 180 and a clear bit into 0, whatever the
                    // recorded angle was.
                    bits.Add(!LightfallUtilities.IsApproxEqual(orientation[i].yRot, 0, 90f));
                }

                // GetData fills byteBuffer, which is passed by ref and so may be replaced, and
                // reports how many bytes hold bits; only those bytes are written, and the
                // last-byte bit count is not needed here.
                bits.GetData(ref byteBuffer, out var writeCntBytes, out var writeCntBitsLast);
                writer.Write(byteBuffer, 0, writeCntBytes);
            }
            else
            {
                writer.Write(orientation.Count);
                for (int i = 0; i < orientation.Count; ++i)
                {
                    writer.Write(orientation[i].time);
                    writer.Write(orientation[i].yRot);
                }
            }

            writer.Write(animation.Count);
            for (int i = 0; i < animation.Count; ++i)
            {
                if (stateSaveTimeOnBits16)
                {
                    half h = new half(animation[i].time);
                    writer.Write(h.GetBinary());
                }
                else
                {
                    writer.Write(animation[i].time);
                }

                // The force flag goes first so Read knows which of the two entry layouts follows.
                writer.Write(animation[i].forceAnim);
                if (animation[i].forceAnim)
                {
                    writer.Write(animation[i].forceAnimPlay);
                    writer.Write(animation[i].animation);
                }
                else if (version >= 14)
                {
                    // Each unforced entry gets its own bit block, after its two speed floats.
                    bits.Recycle(NOX_ANIM_BIT_COUNT);
                    bits.Add(animation[i].isRunning);
                    bits.Add(animation[i].isJumpingUp);
                    bits.Add(animation[i].isJumpingDown);
                    bits.Add(animation[i].isGrabbingWall);
                    bits.Add(animation[i].isSlidingOnBigSlope);
                    bits.Add(animation[i].isBraking);
                    bits.Add(animation[i].wantsToSprint);
                    writer.Write(animation[i].runSpeed);
                    writer.Write(animation[i].moveSpeedModifier);

                    bits.GetData(ref byteBuffer, out var writeCntBytes, out var writeCntBitsLast);
                    writer.Write(byteBuffer, 0, writeCntBytes);
                }
                else
                {
                    writer.Write(animation[i].isRunning);
                    writer.Write(animation[i].isJumpingUp);
                    writer.Write(animation[i].isJumpingDown);
                    writer.Write(animation[i].isGrabbingWall);
                    writer.Write(animation[i].isSlidingOnBigSlope);
                    writer.Write(animation[i].isBraking);
                    writer.Write(animation[i].runSpeed);
                    writer.Write(animation[i].moveSpeedModifier);
                    writer.Write(animation[i].wantsToSprint);
                }
            }

            writer.Write(blox.Count);
            for (int i = 0; i < blox.Count; ++i)
            {
                if (stateSaveTimeOnBits16)
                {
                    half h = new half(blox[i].time);
                    writer.Write(h.GetBinary());
                }
                else
                {
                    writer.Write(blox[i].time);
                }

                writer.Write(blox[i].isVisible);
                if (blox[i].isVisible)
                {
                    writer.Write(blox[i].position.x);
                    if (version >= 14)
                    {
                        half h = new half(blox[i].position.y);
                        writer.Write(h.GetBinary());
                    }
                    else
                    {
                        writer.Write(blox[i].position.y);
                    }
                    if (version >= 12)
                    {
                        writer.Write(blox[i].canMove);
                    }
                }
            }

            if (version >= 12)
            {
                writer.Write(rotoBlox.Count);
                for (int i = 0; i < rotoBlox.Count; ++i)
                {
                    if (stateSaveTimeOnBits16)
                    {
                        half h = new half(rotoBlox[i].time);
                        writer.Write(h.GetBinary());
                    }
                    else
                    {
                        writer.Write(rotoBlox[i].time);
                    }

                    writer.Write(rotoBlox[i].isVisible);
                    if (rotoBlox[i].isVisible)
                    {
                        writer.Write(rotoBlox[i].position.x);
                        if (version >= 14)
                        {
                            half h = new half(rotoBlox[i].position.y);
                            writer.Write(h.GetBinary());
                        }
                        else
                        {
                            writer.Write(rotoBlox[i].position.y);
                        }
                        writer.Write(rotoBlox[i].canMove);
                    }
                }

                // Runs before the count is written, so an appended end-of-countdown entry is
                // included in the stream; it uses the last entry's time, or 0 for an empty list,
                // in which case nothing is added anyway.
                EnsureFreeControlIsFinished(bloxAnim.Count > 0 ? bloxAnim[bloxAnim.Count - 1].time : 0);
                writer.Write(bloxAnim.Count);
                for (int i = 0; i < bloxAnim.Count; ++i)
                {
                    if (stateSaveTimeOnBits16)
                    {
                        half h = new half(bloxAnim[i].time);
                        writer.Write(h.GetBinary());
                    }
                    else
                    {
                        writer.Write(bloxAnim[i].time);
                    }

                    writer.Write(bloxAnim[i].forceAnim);
                    if (bloxAnim[i].forceAnim)
                    {
                        writer.Write(bloxAnim[i].forceAnimPlay);
                        writer.Write(bloxAnim[i].animation);
                    }
                    else if (version >= 14)
                    {
                        bits.Recycle(BLOX_ANIM_BIT_COUNT);
                        bits.Add(bloxAnim[i].doActivate);
                        bits.Add(bloxAnim[i].isFreeMode);
                        bits.Add(bloxAnim[i].doStartCountdown);
                        bits.Add(bloxAnim[i].doEndCountdown);
                        bits.Add(bloxAnim[i].isStaticSpin);
                        bits.Add(bloxAnim[i].isSpinningCW);
                        bits.Add(bloxAnim[i].doSpin);
                        // The charge count goes into one byte before the flag bits; for example,
                        // 300 would be stored as 44.
                        writer.Write((byte)bloxAnim[i].numCharges);

                        bits.GetData(ref byteBuffer, out var writeCntBytes, out var writeCntBitsLast);
                        writer.Write(byteBuffer, 0, writeCntBytes);
                    }
                    else
                    {
                        writer.Write(bloxAnim[i].doActivate);
                        writer.Write(bloxAnim[i].isFreeMode);
                        writer.Write(bloxAnim[i].numCharges);
                        writer.Write(bloxAnim[i].doStartCountdown);
                        writer.Write(bloxAnim[i].doEndCountdown);
                        writer.Write(bloxAnim[i].isStaticSpin);
                        writer.Write(bloxAnim[i].isSpinningCW);
                        writer.Write(bloxAnim[i].doSpin);
                    }
                }
            }

            if (version >= 7)
            {
                writer.Write(collectibles.Count);
                for (int i = 0; i < collectibles.Count; ++i)
                {
                    if (stateSaveTimeOnBits16)
                    {
                        half h = new half(collectibles[i].time);
                        writer.Write(h.GetBinary());
                    }
                    else
                    {
                        writer.Write(collectibles[i].time);
                    }
                    if (version >= 14)
                    {
                        // Ids above 255 keep only their low byte, so for example 256 is read back
                        // as 0 and would then fail to match in IsAnyPercent.
                        byte id8 = (byte)collectibles[i].id;
                        writer.Write(id8);
                    }
                    else
                    {
                        writer.Write(collectibles[i].id);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads in exactly the order Write produces for the same version and fills in defaults for
    /// fields the version lacks. Nothing catches a truncated stream, so BinaryReader's
    /// end-of-stream exception passes to the caller with the lists partly filled.
    /// </summary>
    public void Read(BinaryReader reader, int version)
    {
        if (version >= 5)
        {
            if (version >= 6)
            {
                userName = reader.ReadString();
            }
            else
            {
                userName = string.Empty;
            }

            if (version >= 12)
            {
                userUID = reader.ReadString();
            }
            else
            {
                userUID = string.Empty;
            }

            // completionTime stays a 4-byte float in every version, ahead of the optional skin,
            // pet and level fields.
            completionTime = reader.ReadSingle();

            if (version >= 24)
            {
                skinId = reader.ReadUInt32();
                petId = reader.ReadUInt32();
            }
            else
            {
                skinId = 0;
                petId = 0;
            }

            if (version >= 14)
            {
                level = (ELevel)reader.ReadByte();
                difficulty = (EDifficulty)reader.ReadByte();
            }
            else
            {
                level = (ELevel)reader.ReadInt32();
                if (version >= 7)
                {
                    difficulty = (EDifficulty)reader.ReadInt32();
                }
                else
                {
                    // Files before version 7 carry no difficulty and are read as Hard.
                    difficulty = EDifficulty.Hard;
                }
            }

            // Taken from the stream, not from SAVE_TIME_ON_16_BITS, so files written with either
            // setting read back correctly.
            bool stateSaveTimeOnBits16;
            if (version >= 19)
            {
                stateSaveTimeOnBits16 = reader.ReadBoolean();
            }
            else
            {
                stateSaveTimeOnBits16 = false;
            }

            position.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                if (version >= 14)
                {
                    float time;
                    if (stateSaveTimeOnBits16)
                    {
                        time = new half(reader.ReadBytes(2)).GetSingle();
                    }
                    else
                    {
                        time = reader.ReadSingle();
                    }

                    // C# evaluates arguments left to right, so the float x is read before the
                    // two-byte y, which matches the order Write used.
                    position.Add(new PositionSyncData(time,
                        new Vector2(reader.ReadSingle(), new half(reader.ReadBytes(2)).GetSingle())));
                }
                else
                {
                    position.Add(new PositionSyncData(reader.ReadSingle(),
                        new Vector2(reader.ReadSingle(), reader.ReadSingle())));
                }
            }

            orientation.Clear();
            if (version >= 14)
            {
                count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    float time;
                    if (stateSaveTimeOnBits16)
                    {
                        time = new half(reader.ReadBytes(2)).GetSingle();
                    }
                    else
                    {
                        time = reader.ReadSingle();
                    }

                    orientation.Add(new OrientationSyncData(time, 0));
                }

                // BitToByteCount turns the sample count into the number of bytes Write emitted for
                // the orientation bits; those bytes come right after the last time.
                var byteCount = BitArray.BitToByteCount(count, out var bitsOfLastByte);
                var tempBits = new BitArray(reader.ReadBytes(byteCount), bitsOfLastByte);

                // Both bounds are checked so a bit block shorter than the sample count leaves the
                // remaining samples at yaw 0 instead of failing.
                for (int i = 0; i < count && i < tempBits.GetBitCount(); ++i)
                {
                    if (tempBits.Get(i))
                    {
                        orientation[i].yRot = 180f;
                    }
                }
            }
            else
            {
                count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    orientation.Add(new OrientationSyncData(reader.ReadSingle(), reader.ReadSingle()));
                }
            }

            animation.Clear();
            count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                float time;
                if (stateSaveTimeOnBits16)
                {
                    time = new half(reader.ReadBytes(2)).GetSingle();
                }
                else
                {
                    time = reader.ReadSingle();
                }

                bool force = reader.ReadBoolean();
                if (force)
                {
                    // Left-to-right argument evaluation reads forceAnimPlay, then the Int32 hash,
                    // matching Write.
                    animation.Add(new AnimationSyncData(time, reader.ReadBoolean(), reader.ReadInt32()));
                }
                else if (version >= 14)
                {
                    // The two speed floats come before the flag bytes in the stream, so they must
                    // be read into locals before the bits.
                    var speed = reader.ReadSingle();
                    var speedMod = reader.ReadSingle();
                    var byteCount = BitArray.BitToByteCount(NOX_ANIM_BIT_COUNT, out var bitsOfLastByte);
                    var tempBits = new BitArray(reader.ReadBytes(byteCount), bitsOfLastByte);
                    // Bit indices 0 to 5 go to the six motion flags and bit 6 to wantsToSprint,
                    // matching the Add order in Write.
                    animation.Add(new AnimationSyncData(time,
                        tempBits.Get(0), tempBits.Get(1), tempBits.Get(2), tempBits.Get(3), tempBits.Get(4),
                        tempBits.Get(5), speed, speedMod, tempBits.Get(6)));
                }
                else
                {
                    animation.Add(new AnimationSyncData(time,
                        reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(),
                        reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadBoolean()));
                }
            }

            blox.Clear();
            count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                float time;
                if (stateSaveTimeOnBits16)
                {
                    time = new half(reader.ReadBytes(2)).GetSingle();
                }
                else
                {
                    time = reader.ReadSingle();
                }

                bool visible = reader.ReadBoolean();
                if (visible)
                {
                    blox.Add(new SpawnBloxData(time,
                        new Vector2(reader.ReadSingle(),
                            (version >= 14 ? new half(reader.ReadBytes(2)).GetSingle() : reader.ReadSingle())),
                        version >= 12 ? reader.ReadBoolean() : true));
                }
                else
                {
                    blox.Add(new SpawnBloxData(time));
                }
            }

            // Both lists are cleared before the version check, so files older than version 12
            // leave them empty rather than keeping earlier contents.
            rotoBlox.Clear();
            bloxAnim.Clear();
            if (version >= 12)
            {
                count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    float time;
                    if (stateSaveTimeOnBits16)
                    {
                        time = new half(reader.ReadBytes(2)).GetSingle();
                    }
                    else
                    {
                        time = reader.ReadSingle();
                    }

                    bool visible = reader.ReadBoolean();
                    if (visible)
                    {
                        rotoBlox.Add(new SpawnBloxData(time,
                            new Vector2(reader.ReadSingle(),
                                (version >= 14 ? new half(reader.ReadBytes(2)).GetSingle() : reader.ReadSingle())),
                            version >= 12 ? reader.ReadBoolean() : true));
                    }
                    else
                    {
                        rotoBlox.Add(new SpawnBloxData(time));
                    }
                }

                count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    float time;
                    if (stateSaveTimeOnBits16)
                    {
                        time = new half(reader.ReadBytes(2)).GetSingle();
                    }
                    else
                    {
                        time = reader.ReadSingle();
                    }

                    bool force = reader.ReadBoolean();
                    if (force)
                    {
                        // As for character animations, forceAnimPlay is read before the Int32
                        // state hash.
                        bloxAnim.Add(new BloxAnimationSyncData(time, reader.ReadBoolean(), reader.ReadInt32()));
                    }
                    else if (version >= 14)
                    {
                        // The charge byte comes before the flag bytes, matching Write; bits 0 and
                        // 1 map to activate and free mode, and bits 2 to 6 follow the
                        // constructor's remaining order.
                        var charges = reader.ReadByte();
                        var byteCount = BitArray.BitToByteCount(BLOX_ANIM_BIT_COUNT, out var bitsOfLastByte);
                        var tempBits = new BitArray(reader.ReadBytes(byteCount), bitsOfLastByte);
                        bloxAnim.Add(new BloxAnimationSyncData(time,
                            tempBits.Get(0), tempBits.Get(1), charges,
                            tempBits.Get(2), tempBits.Get(3), tempBits.Get(4),
                            tempBits.Get(5), tempBits.Get(6)));
                    }
                    else
                    {
                        bloxAnim.Add(new BloxAnimationSyncData(time,
                            reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadInt32(),
                            reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(),
                            reader.ReadBoolean(), reader.ReadBoolean()));
                    }
                }
            }

            collectibles.Clear();
            if (version >= 7)
            {
                count = reader.ReadInt32();
                for (int i = 0; i < count; ++i)
                {
                    float time;
                    if (stateSaveTimeOnBits16)
                    {
                        time = new half(reader.ReadBytes(2)).GetSingle();
                    }
                    else
                    {
                        time = reader.ReadSingle();
                    }

                    int id;
                    if (version >= 14)
                    {
                        // One unsigned byte from version 14, so ids read back are always in 0 to
                        // 255.
                        id = reader.ReadByte();
                    }
                    else
                    {
                        id = reader.ReadInt32();
                    }

                    collectibles.Add(new CollectibleSyncData(time, id));
                }
            }
        }
        else
        {
            // Nothing is read below version 5: samples and times are cleared, but the name, UID,
            // level and difficulty keep whatever values they had.
            ResetData();
        }
    }

    /// <summary>
    /// Clears existing lists in place instead of replacing them, so any object that shares them
    /// through CopyFromBuffer is emptied as well; new lists are created only the first time.
    /// </summary>
    public void ResetData()
    {
        if (position == null)
        {
            position = new List<PositionSyncData>();
        }
        else
        {
            position.Clear();
        }

        if (orientation == null)
        {
            orientation = new List<OrientationSyncData>();
        }
        else
        {
            orientation.Clear();
        }

        if (animation == null)
        {
            animation = new List<AnimationSyncData>();
        }
        else
        {
            animation.Clear();
        }

        if (blox == null)
        {
            blox = new List<SpawnBloxData>();
        }
        else
        {
            blox.Clear();
        }

        if (rotoBlox == null)
        {
            rotoBlox = new List<SpawnBloxData>();
        }
        else
        {
            rotoBlox.Clear();
        }

        if (bloxAnim == null)
        {
            bloxAnim = new List<BloxAnimationSyncData>();
        }
        else
        {
            bloxAnim.Clear();
        }

        if (collectibles == null)
        {
            collectibles = new List<CollectibleSyncData>();
        }
        else
        {
            collectibles.Clear();
        }

        // The scratch buffers are created once and kept across resets.
        if (bits == null)
        {
            bits = new BitArray(DEFAULT_BIT_ARRAY_SIZE);
        }

        if (byteBuffer == null)
        {
            byteBuffer = new byte[DEFAULT_BYTE_BUFFER_SIZE];
        }

        // Name, UID, level and difficulty are not reset here; only the completion time and the
        // cosmetic ids return to zero.
        completionTime = 0f;
        skinId = 0;
        petId = 0;
    }
}
