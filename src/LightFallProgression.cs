/*
 * Keeps story progress for a set of save slots and serializes all of them in one buffer.
 * LightFallProgression owns an array of StoryProgressionData and an active slot index.
 * SetNumSlots_Internal grows or shrinks that array while keeping existing slots, and Read and
 * ResetData use its per-slot callback to load or reset each slot in order. Each
 * StoryProgressionData records the furthest level reached and the last level played, with
 * difficulty, checkpoint and play time, plus unlocked collectible ids. StartLevel, SetCheckpoint
 * and FinishLevel update these values. Slot data is written and read from inside the parent's
 * Write and Read, so both sides must keep the same field order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using TelmeTra;

public class LightFallProgression : Savable
{
    /// <summary>
    /// Default slot count, used by ResetData and by Read for version 0 buffers, which store no slot
    /// count.
    /// </summary>
    public const int NUM_SLOTS = 3;

    public const ELevel FIRST_STORY_LEVEL           = ELevel.A1L01;
    public const ELevel PROLOGUE_LEVEL              = ELevel.A0Prologue;
    public const ELevel LAST_STORY_LEVEL            = ELevel.A4L04_CelestialPalace;
    /// <summary>
    /// Checkpoint fields use FIRST_CHECKPOINT_ID - 1, that is -1, to mean that no checkpoint has
    /// been reached in the level yet.
    /// </summary>
    public const int FIRST_CHECKPOINT_ID            = 0;

    /// <summary>
    /// Read stores this value without a range check, so current can return null when it lies
    /// outside slots.
    /// </summary>
    int activeSlot;
    /// <summary>
    /// Stays null until ResetData or Read first calls SetNumSlots_Internal, and GetNumSlots and
    /// Write dereference it directly.
    /// </summary>
    StoryProgressionData[] slots;
    
    public LightFallProgression(CrossPlatformUser user) : base(user, 100, true)
    {}
    
    // ------------------------------------------------------------------

    public StoryProgressionData current     { get { return activeSlot >= 0 && activeSlot < slots.Length ? slots[activeSlot] : null; } }

    public int GetActiveSlot()
    {
        return activeSlot;
    }
    /// <summary>
    /// Out-of-range indices are ignored, and the previous active slot is kept.
    /// </summary>
    public void SetActiveSlot(int index)
    {
        if(index >= 0 && index < slots.Length)
            activeSlot = index;
    }

    public StoryProgressionData GetSlot(int index)
    {
        if (index >= 0 && index < slots.Length)
            return slots[index];
        return null;
    }
    public int GetNumSlots()
    {
        return slots.Length;
    }
    /// <summary>
    /// Keeps existing slot objects and creates fresh ones for added indices, without resetting or
    /// reading any of them.
    /// </summary>
    public void SetNumSlots(int numSlots)
    {
        SetNumSlots_Internal(numSlots);
    }

    /// <summary>
    /// Resizes slots by keeping the first min(old, new) entries and creating new slots for the
    /// rest, then passes every resulting slot to doForEach in index order. For example, 3 slots
    /// resized to 5 keeps slots 0 to 2 and creates 3 and 4, while 5 resized to 2 keeps 0 and 1 and
    /// drops the others. A negative count leaves everything unchanged.
    /// </summary>
    void SetNumSlots_Internal(int numSlots, Action<StoryProgressionData> doForEach = null)
    {
        if (numSlots < 0)
            return;
        
        var oldData = slots;
        int copyN;
        if (slots == null)
        {
            copyN = 0;
            slots = new StoryProgressionData[numSlots];
        }
        else
        {
            copyN = slots.Length;
            // When the length already matches, the same array is kept, so the copy branch below
            // just reassigns each entry to itself.
            if (slots.Length != numSlots)
                slots = new StoryProgressionData[numSlots];
        }

        for (int i = 0; i < slots.Length; ++i)
        {
            if (i >= copyN)
            {
                // New slots get save id 101 plus their index and are unregistered from the save
                // game, because their bytes are carried inside this object's buffer.
                slots[i] = new StoryProgressionData(user, i);
                slots[i].UnregisterFromSaveGame();
            }
            else if (oldData != null && i < oldData.Length)
            {
                slots[i] = oldData[i];
            }

            // doForEach runs on kept slots as well as new ones. Read depends on visiting slots 0
            // to n-1 in order, so that each slot consumes its own bytes from the shared reader.
            doForEach.SafeInvoke(slots[i]);
        }
    }

    // ------------------------------------------------------------------

    public override string bufferName
    {
        get { return "Progression"; }
    }
    /// <summary>
    /// Version 1 and later layout is the active slot, then the slot count, then each slot's data.
    /// Read must consume it in this same order.
    /// </summary>
    public override void Write(BinaryWriter writer, int version)
    {
        if (version >= 1)
        {
            writer.Write(activeSlot);
            writer.Write(slots.Length);
            for (int i = 0; i < slots.Length; ++i)
                slots[i].Write(writer, version);
        }
        else
        {
            // Version 0 has no header, so the reader assumes exactly NUM_SLOTS slots.
            for (int i = 0; i < slots.Length; ++i)
                slots[i].Write(writer, version);
        }
    }
    public override void Read(BinaryReader reader, int version)
    {
        if (version >= 1)
        {
            activeSlot = reader.ReadInt32();
            int numSlots = reader.ReadInt32();
            // The slot count from the stream decides how many slot records follow. Existing slot
            // objects are reused and overwritten.
            SetNumSlots_Internal(numSlots, data => { data.Read(reader, version); } );
        }
        else
        {
            SetNumSlots_Internal(NUM_SLOTS, data => { data.Read(reader, version); } );
        }
    }
    public override void ResetData()
    {
        // Resets to slot 0 with exactly NUM_SLOTS slots, resetting kept and new slots alike.
        activeSlot = 0;
        SetNumSlots_Internal(NUM_SLOTS, data => { data.ResetData(); } );
    }
}

/// <summary>
/// Holds the progress of one save slot: the furthest level reached, with its difficulty, checkpoint
/// and time, where the player last was, and the set of unlocked collectible ids.
/// </summary>
public class StoryProgressionData : Savable
{
    EDifficulty maxDifficulty;
    int maxLevelCheckpoint;
    float maxLevelTimeAtCheckpoint;

    ELevel lastPlayedLevel;
    EDifficulty lastPlayedDifficulty;
    int lastPlayedCheckpoint;
    float lastPlayedTimeAtCheckpoint;

    List<int> unlockedCollectibles;

    /// <summary>
    /// The save id is 101 plus the slot index, so slot 0 gets 101 and slot 2 gets 103, next to the
    /// parent's 100.
    /// </summary>
    public StoryProgressionData(CrossPlatformUser user, int slot) : base(user, 101UL + (ulong)slot, true)
    {}

    public bool completedStory          { get; private set; }
    public ELevel maxLevel              { get; private set; }
    
    // -----------------
    
    public void GetProgression(out ELevel level, out EDifficulty difficulty, out int checkpoint, out float playTimeAtCheckpoint)
    {
        level = this.maxLevel;
        difficulty = this.maxDifficulty;
        checkpoint = this.maxLevelCheckpoint;
        playTimeAtCheckpoint = this.maxLevelTimeAtCheckpoint;
    }
    public void GetLastPlayed(out ELevel level, out EDifficulty difficulty, out int checkpoint, out float playTimeAtCheckpoint)
    {
        level = this.lastPlayedLevel;
        difficulty = this.lastPlayedDifficulty;
        checkpoint = this.lastPlayedCheckpoint;
        playTimeAtCheckpoint = this.lastPlayedTimeAtCheckpoint;
    }

    /// <summary>
    /// Records the level as last played with no checkpoint. Outside speed runs, it also raises
    /// maxLevel when the level is at or beyond it. Levels ordered before FIRST_STORY_LEVEL are
    /// ignored entirely.
    /// </summary>
    public void StartLevel(ELevel level, EDifficulty difficulty)
    {
        if (level < LightFallProgression.FIRST_STORY_LEVEL)
            return;

        lastPlayedLevel = level;
        lastPlayedDifficulty = difficulty;
        lastPlayedCheckpoint = -1;

        if (Singletons.gameMode != null && Singletons.gameMode.isSpeedRun)
            return;

        // Replaying the current furthest level on another difficulty overwrites maxDifficulty,
        // while maxLevelCheckpoint is left as it was.
        if(level >= maxLevel)
        {
            maxLevel            = level;
            maxDifficulty       = difficulty;
        }
    }
    /// <summary>
    /// Advances progress to the level after the finished one, as given by ELevelsMap. It does
    /// nothing for levels before the story, in speed runs, or when no next level exists.
    /// </summary>
    public void FinishLevel(ELevel level)
    {
        if (level < LightFallProgression.FIRST_STORY_LEVEL)
            return;
        if (Singletons.gameMode != null && Singletons.gameMode.isSpeedRun)
            return;

        var nextLevelConfig = ELevelsMap.GetNextLevel(level);
        if (nextLevelConfig == null)
            return;
        
        var nextLevel = nextLevelConfig.Level();
        // Finishing the last story level marks the story complete and pins maxLevel there, even if
        // maxLevel already was LAST_STORY_LEVEL.
        if (level == LightFallProgression.LAST_STORY_LEVEL)
        {
            maxLevel = LightFallProgression.LAST_STORY_LEVEL;
            maxLevelCheckpoint = -1;
            completedStory = true;
        }
        else if (nextLevel > maxLevel)
        {
            // A next level beyond the story range also counts as completion and is clamped to
            // LAST_STORY_LEVEL. Difficulty is not changed on either branch.
            if (nextLevel > LightFallProgression.LAST_STORY_LEVEL)
            {
                maxLevel = LightFallProgression.LAST_STORY_LEVEL;
                maxLevelCheckpoint = -1;
                completedStory = true;
            }
            else
            {
                maxLevel = nextLevel;
                maxLevelCheckpoint = -1;
            }
        }

        // The last-played level moves to the next level only when that level is still inside the
        // story range.
        if (nextLevel <= LightFallProgression.LAST_STORY_LEVEL)
        {
            lastPlayedLevel = nextLevel;
            lastPlayedCheckpoint = -1;
        }
    }

    /// <summary>
    /// A checkpoint counts toward the furthest progress only when it is in maxLevel. The
    /// last-played position is updated in every case that passes the guards, but its difficulty is
    /// not.
    /// </summary>
    public void SetCheckpoint(ELevel level, int checkpointId, float currentLevelPlayTime)
    {
        if (level < LightFallProgression.FIRST_STORY_LEVEL)
            return;
        if (Singletons.gameMode != null && Singletons.gameMode.isSpeedRun)
            return;

        if(level == maxLevel)
        {
            maxLevelCheckpoint = checkpointId;
            maxLevelTimeAtCheckpoint = currentLevelPlayTime;
        }
        
        lastPlayedLevel = level;
        lastPlayedCheckpoint = checkpointId;
        lastPlayedTimeAtCheckpoint = currentLevelPlayTime;
    }

    /// <summary>
    /// Keeps ids unique, so a single Remove in LockCollectible fully clears an id.
    /// </summary>
    public void UnlockCollectible(int id)
    {
        if (!unlockedCollectibles.Contains(id))
            unlockedCollectibles.Add(id);
    }
    public bool HasUnlockedAnyCollectible()
    {
        return unlockedCollectibles.Count > 0;
    }
    public void LockCollectible(int id)
    {
        unlockedCollectibles.Remove(id);
    }
    public bool IsCollectibleUnlocked(int id)
    {
        return unlockedCollectibles.Contains(id);
    }

    /// <summary>
    /// Both return false. Slot data is written and read through LightFallProgression.Write and Read
    /// instead.
    /// </summary>
    public override bool CanBeSaved()
    {
        return false;
    }
    public override bool CanBeLoaded()
    {
        return false;
    }
    // ----------------------------------------------------------------------

    public override string bufferName
    {
        get { return "Progression"; }
    }
    /// <summary>
    /// The field order is fixed and must match Read. Difficulties are written from version 10 and
    /// checkpoint times from version 2. These are followed by the collectible count and ids, a
    /// four-int block for versions 10 to 24, and completedStory from version 22.
    /// </summary>
    public override void Write(BinaryWriter writer, int version)
    {
        if (version >= 0)
        {
            writer.Write((int)maxLevel);
            if(version >= 10)
                writer.Write((int)maxDifficulty);
            writer.Write(maxLevelCheckpoint);

            writer.Write((int)lastPlayedLevel);
            if (version >= 10)
                writer.Write((int)lastPlayedDifficulty);
            writer.Write(lastPlayedCheckpoint);

            if(version >= 2)
            {
                writer.Write(maxLevelTimeAtCheckpoint);
                writer.Write(lastPlayedTimeAtCheckpoint);
            }

            writer.Write(unlockedCollectibles.Count);
            for (int i = 0; i < unlockedCollectibles.Count; ++i)
                writer.Write(unlockedCollectibles[i]);

            // Versions 10 to 24 carry four fixed values that Read skips without storing.
            if (version < 25 && version >= 10)
            {
                writer.Write(11);
                writer.Write(0);
                writer.Write(11);
                writer.Write(0);
            }

            if (version >= 22)
            {
                writer.Write(completedStory);
            }
        }
    }
    /// <summary>
    /// Mirrors Write. Fields missing from older versions get defaults: Normal difficulty, zero
    /// times and completedStory false.
    /// </summary>
    public override void Read(BinaryReader reader, int version)
    {
        if (version >= 0)
        {
            maxLevel = (ELevel)reader.ReadInt32();
            if(version >= 10)
                maxDifficulty = (EDifficulty)reader.ReadInt32();
            else
                maxDifficulty = EDifficulty.Normal;
            maxLevelCheckpoint = reader.ReadInt32();

            lastPlayedLevel = (ELevel)reader.ReadInt32();
            if (version >= 10)
                lastPlayedDifficulty = (EDifficulty)reader.ReadInt32();
            else
                lastPlayedDifficulty = EDifficulty.Normal;
            lastPlayedCheckpoint = reader.ReadInt32();

            if (version >= 2)
            {
                maxLevelTimeAtCheckpoint = reader.ReadSingle();
                lastPlayedTimeAtCheckpoint = reader.ReadSingle();
            }
            else
            {
                maxLevelTimeAtCheckpoint = 0;
                lastPlayedTimeAtCheckpoint = 0;
            }

            int numCollectibles = reader.ReadInt32();
            // unlockedCollectibles is only allocated in ResetData, so ResetData must have run
            // before Read or any collectible method.
            unlockedCollectibles.Clear();
            for (int i = 0; i < numCollectibles; ++i)
                unlockedCollectibles.Add(reader.ReadInt32());

            if (version < 25 && version >= 10)
            {
                // Reads and discards the four values. ReadUInt32 consumes the same four bytes as
                // ReadInt32.
                reader.ReadInt32();
                reader.ReadUInt32();
                reader.ReadInt32();
                reader.ReadUInt32();
            }
                

            if (version >= 22)
            {
                completedStory = reader.ReadBoolean();
            }
            else
            {
                completedStory = false;
            }
        }
    }
    /// <summary>
    /// A fresh slot has the prologue as its furthest level, ELevel.NONE as last played and no
    /// checkpoints. The collectible list is reused if it already exists.
    /// </summary>
    public override void ResetData()
    {
        maxLevel = LightFallProgression.PROLOGUE_LEVEL;
        maxDifficulty = EDifficulty.Normal;
        maxLevelCheckpoint = LightFallProgression.FIRST_CHECKPOINT_ID - 1;
        maxLevelTimeAtCheckpoint = 0;

        lastPlayedLevel = ELevel.NONE;
        lastPlayedDifficulty = EDifficulty.Normal;
        lastPlayedCheckpoint = LightFallProgression.FIRST_CHECKPOINT_ID - 1;
        lastPlayedTimeAtCheckpoint = 0;
        
        if (unlockedCollectibles == null)
            unlockedCollectibles = new List<int>();
        else
            unlockedCollectibles.Clear();

        completedStory = false;
    }
}
