/*
 * Keeps a player's saved play statistics: per-level records keyed by level name and difficulty,
 * four full-run ghost collections split by Hard versus other difficulty and by any versus complete
 * percentage, and a block of running counters. ResetData builds empty state, and Write and Read
 * move the same fields through a binary stream in one fixed order, gating each block on the
 * version number so older layouts still load. For version 8 and later, Read fills the existing
 * ghost collections in place, so they must already exist, as ResetData creates them. Both Read and
 * Write finish by checking the stored speed-run version and wiping all ghost data when it differs
 * from the application's.
 */
using System;
using UnityEngine;
using TelmeTra;
using System.IO;
using System.Collections.Generic;
public class LightFallStatsData : Savable {

    #region INTERACTED_COUNT_TRACKING
    //When adding an entry to this, add it to the designer data as well (see restart integration)
    public static readonly EInteractionTarget[] INTERACTIBLES_TO_TRACK = new EInteractionTarget[]{
        EInteractionTarget.Enemy_Bat,
        EInteractionTarget.Enemy_Wasp,
        EInteractionTarget.Enemy_Slime,
        EInteractionTarget.Enemy_Shooter,
        EInteractionTarget.Enemy_Drone,
        EInteractionTarget.Enemy_Worms,
        EInteractionTarget.Destructible_WaspNest,
        EInteractionTarget.Enemy_Tears
    };
    #endregion

    #region GHOSTS

    /// <summary>
    /// Chosen by GetFullSpeedRunGhosts and SetFullSpeedRunGhosts: Hard maps to the HM pair, every
    /// other difficulty to the NM pair.
    /// </summary>
    private GhostCollection fullRunGhosts_HM_Any;
    private GhostCollection fullRunGhosts_HM_Complete;
    private GhostCollection fullRunGhosts_NM_Any;
    private GhostCollection fullRunGhosts_NM_Complete;

    #endregion

    #region BLOXMOMULUS

    /// <summary>
    /// Replaced with a new object by ResetData and Read, so callers should not keep the instance
    /// from GetBloxStats across a load.
    /// </summary>
    private BloxStats bloxStats;

    /// <summary>
    /// Plain running counters; the increments below use C#'s default unchecked arithmetic, so a
    /// ulong at its maximum would wrap to zero.
    /// </summary>
    public class BloxStats {
        private ulong platformJumps;
        private ulong wallJumps;
        private ulong shieldBlocks;
        private ulong bloxInteractions;
        //CA-1500
        private ulong totalSnaps;
        private ulong totalAttacks;
        private ulong bushesDestroyed;
        private ulong freeControlSpawns;
        private double freeControlTime;

        public BloxStats() {
            this.platformJumps = 0ul;
            this.wallJumps = 0ul;
            this.shieldBlocks = 0ul;
            this.bloxInteractions = 0ul;
            this.totalSnaps = 0ul;
            this.totalAttacks = 0ul;
            this.bushesDestroyed = 0ul;
            this.freeControlSpawns = 0ul;
            this.freeControlTime = 0d;
        }

        /// <summary>
        /// Parameter order matches the order Read pulls the values from the stream, so it must not
        /// be reordered on its own.
        /// </summary>
        public BloxStats(ulong pJumps, ulong wJumps, ulong blocks, ulong interactions, ulong numSnaps, ulong numAttacks, ulong numBushesDestroyed, ulong fcSpawns, double fcTime) {
            this.platformJumps = pJumps;
            this.wallJumps = wJumps;
            this.shieldBlocks = blocks;
            this.bloxInteractions = interactions;
            this.totalSnaps = numSnaps;
            this.totalAttacks = numAttacks;
			this.bushesDestroyed = numBushesDestroyed;
            this.freeControlSpawns = fcSpawns;
            this.freeControlTime = fcTime;
        }

        public ulong GetNumWallJumps() {
            return this.wallJumps;
        }

        public ulong GetNumPlatformJumps() {
            return this.platformJumps;
        }

        public ulong GetNumShieldBlocks() {
            return this.shieldBlocks;
        }

        public ulong GetNumInteractions() {
            return this.bloxInteractions;
        }

        public ulong GetNumSnaps() {
            return this.totalSnaps;
        }

        public ulong GetNumTotalAttacks() {
            return this.totalAttacks;
        }

        public ulong GetNumBushesDestroyed() {
            return this.bushesDestroyed;
        }

        public ulong GetNumFreeControlSpawns() {
            return this.freeControlSpawns;
        }

        public double GetTotalFreeControlTime() {
            return this.freeControlTime;
        }

        public void AddWallJump() {
            ++this.wallJumps;
        }

        public void AddPlatformJump() {
            ++this.platformJumps;
        }

        public void AddShieldBlock() {
            ++this.shieldBlocks;
        }

        public void AddInteraction() {
            ++this.bloxInteractions;
        }

        public void AddToSnapCount() {
            ++this.totalSnaps;
        }

        public void AddToAttackCount() {
            ++this.totalAttacks;
        }

        public void AddFreeControlSpawn() {
            ++this.freeControlSpawns;
        }

        /// <summary>
        /// The float is widened to double before adding, so the total is held at double precision.
        /// </summary>
        public void AddFreeControlTime(float time) {
            this.freeControlTime += time;
        }

        /// <summary>
        /// Only bushes are counted here; any other target leaves every counter unchanged.
        /// </summary>
        public void TrackDestructibleInteraction(EInteractionTarget interactible) {
            if(interactible == EInteractionTarget.Environment_Bush) {
                ++this.bushesDestroyed;
            }
        }

    }
    #endregion

    /// <summary>
    /// At most one entry per level and difficulty when filled through GetStatsForLevel with a
    /// non-empty name; the order is the order entries were added or read.
    /// </summary>
    private List<LevelSpecificStats> statsPerLevel;
    //CA-3059 - Speedrun data for all full runs should be wiped with each new DLC (so, once a month)
    private int speedRunVersion;

    /// <summary>
    /// The constructor body sets no fields; statsPerLevel, the ghosts and the counters are created
    /// by ResetData or Read.
    /// </summary>
    public LightFallStatsData(CrossPlatformUser user) : base(user, 10000UL, includeCheckSum: true) {

    }

    /// <summary>
    /// Returns each non-empty level name once, compared case-insensitively, keeping the first
    /// spelling seen; entries "Forest" on Normal and "forest" on Hard give just "Forest".
    /// </summary>
    public List<string> GetLevels()
    {
        List<string> output = new List<string>(statsPerLevel.Count);
        for(int i = 0; i < statsPerLevel.Count; ++i)
        {
            string level = statsPerLevel[i].GetLevel();
            if (String.IsNullOrEmpty(level))
                continue;
            if(output.FindIndex(obj => level.Equals(obj, StringComparison.OrdinalIgnoreCase)) < 0)
                output.Add(level);
        }
        return output;
    }

    /// <summary>
    /// Returns the list itself, so changes made by the caller go straight into the saved data.
    /// </summary>
    public List<LevelSpecificStats> GetAllStats() {
        return statsPerLevel;
    }

    /// <summary>
    /// Find-or-create: a match needs the same difficulty and a case-insensitive name match;
    /// otherwise a new entry is appended, and a null or empty name always appends another one.
    /// </summary>
    public LevelSpecificStats GetStatsForLevel(string level, EDifficulty difficulty) {
        if (!String.IsNullOrEmpty(level)) {
            int index = this.statsPerLevel.FindIndex(entry => entry.GetDifficulty() == difficulty && level.Equals(entry.GetLevel(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0) {
                return this.statsPerLevel[index];
            }
        }

        LevelSpecificStats newStats = new LevelSpecificStats(this.user, level, difficulty);
        this.statsPerLevel.Add(newStats);
        return newStats;
    }

    /// <summary>
    /// Any difficulty other than Hard, Normal included, falls to the NM collections.
    /// </summary>
    public GhostCollection GetFullSpeedRunGhosts(EDifficulty difficulty, bool isAnyPct) {
        switch(difficulty) {
            case EDifficulty.Hard: return isAnyPct ? fullRunGhosts_HM_Any : fullRunGhosts_HM_Complete;
            default: return isAnyPct ? fullRunGhosts_NM_Any : fullRunGhosts_NM_Complete;
        }
    }

    public void SetFullSpeedRunGhosts(GhostCollection collection, EDifficulty difficulty, bool isAnyPct) {
        switch (difficulty) {
            case EDifficulty.Hard: if (isAnyPct) { fullRunGhosts_HM_Any = collection; } else { fullRunGhosts_HM_Complete = collection; } break;
            default: if (isAnyPct) { fullRunGhosts_NM_Any = collection; } else { fullRunGhosts_NM_Complete = collection; } break;
        }
    }

    /// <summary>
    /// If the stored version is 3 and the application reports 4, all four full-run collections and
    /// every level's two ghosts are reset and 4 is stored, so a second call does nothing.
    /// </summary>
    private void ResetGhostsIfOldSeason() {
        if (speedRunVersion != ApplicationData.GetInstance().speedRunVersion) {
            speedRunVersion = ApplicationData.GetInstance().speedRunVersion;
            fullRunGhosts_HM_Any.ResetData();
            fullRunGhosts_HM_Complete.ResetData();
            fullRunGhosts_NM_Any.ResetData();
            fullRunGhosts_NM_Complete.ResetData();
            for (int i = 0; i < statsPerLevel.Count; ++i) {
                statsPerLevel[i].ResetGhosts();
            }
         }
    }

    /// <summary>
    /// Reads completionTime from the collection chosen by the same difficulty and percentage rules.
    /// </summary>
    public float GetBestGlobalRunTime(EDifficulty difficulty, bool isAnyPct) {
        return GetFullSpeedRunGhosts(difficulty, isAnyPct).completionTime;
    }

    public BloxStats GetBloxStats() {
        return this.bloxStats;
    }

    /// <summary>
    /// Every attack raises the attack count; a bush target also raises the bush count.
    /// </summary>
    public void TrackAttack(EInteractionTarget interactible) {
        bloxStats.AddToAttackCount();
        bloxStats.TrackDestructibleInteraction(interactible);
    }

    public class LevelSpecificStats {
		private string level;
        private EDifficulty difficulty;
        private GhostDataForLevel ghostAnyPct;
        private GhostDataForLevel ghost100Pct;

        private bool wasCompletedInStory;
        private bool wasCompletedDeathless;

        /// <summary>
        /// Gives ghosts with no user and level NONE; both completion flags keep the default false.
        /// </summary>
        public LevelSpecificStats()
        {
			this.level = string.Empty;
            this.difficulty = EDifficulty.Normal;
            ghostAnyPct = new GhostDataForLevel(null, ELevel.NONE, EDifficulty.Normal);
            ghost100Pct = new GhostDataForLevel(null, ELevel.NONE, EDifficulty.Normal);
        }

        public LevelSpecificStats(CrossPlatformUser user, string levelName, EDifficulty difficulty)
        {
            wasCompletedInStory = false;
            wasCompletedDeathless = false;
            RefreshLevelAndGhost(user, levelName, difficulty);
        }

        private void RefreshLevelAndGhost(CrossPlatformUser user, string levelName, EDifficulty difficulty) {
            this.level = levelName;
            this.difficulty = difficulty;
            var cfg = ELevelsMap.StringToLevel(this.level);
            // A name that ELevelsMap does not recognise yields level 0 for the ghosts.
            ELevel enumLvl = cfg == null ? 0 : cfg.Level();
            ghostAnyPct = new GhostDataForLevel(user, enumLvl, difficulty);
            ghost100Pct = new GhostDataForLevel(user, enumLvl, difficulty);
        }

		public string GetLevel()
		{
			return this.level;
		}

        public EDifficulty GetDifficulty() {
            return this.difficulty;
        }

		public void SetLevel(CrossPlatformUser user, string levelName, EDifficulty difficulty)
		{
            RefreshLevelAndGhost(user, levelName, difficulty);
		}

        public GhostDataForLevel GetGhost(bool isAnyPct) {
            return isAnyPct ? ghostAnyPct : ghost100Pct;
        }

        public void SetGhost(GhostDataForLevel ghost, bool isAnyPct) {
            if (isAnyPct) { ghostAnyPct = ghost; } else { ghost100Pct = ghost; }
        }

        public float GetBestSpeedRunTime(bool isAnyPct) {
            return GetGhost(isAnyPct).completionTime;
        }

        /// <summary>
        /// Same effect as ResetGhosts: both percentage ghosts lose their data.
        /// </summary>
        public void ResetBestSpeedRunTime() {
            ghostAnyPct.ResetData();
            ghost100Pct.ResetData();
        }

        public void ResetGhosts() {
            ghostAnyPct.ResetData();
            ghost100Pct.ResetData();
        }

        public void ResetBestSpeedRunTimeForCompletionPct(bool isAnyPct) {
            GetGhost(isAnyPct).ResetData();
        }

        public bool WasCompletedInStory() {
            return wasCompletedInStory;
        }

        public bool WasCompletedDeathless() {
            return wasCompletedDeathless;
        }

        /// <summary>
        /// Both flags only move from false to true: a story clear with 2 deaths sets story only,
        /// and a later non-story clear with 0 deaths sets deathless while story stays true.
        /// </summary>
        public void CompleteLevel(int deaths, bool isStory) {
            if(!wasCompletedDeathless) {
                wasCompletedDeathless = deaths <= 0;
            }
            if(!wasCompletedInStory) {
                wasCompletedInStory = isStory;
            }
        }

        /// <summary>
        /// Used by Read to restore the saved flag directly, bypassing CompleteLevel's one-way rule.
        /// </summary>
        internal void SetWasCompletedInStory(bool val) {
            wasCompletedInStory = val;
        }

        internal void SetWasCompletedDeathless(bool val) {
            wasCompletedDeathless = val;
        }
    }

    #region READ-WRITE
    public override string bufferName {
        get {
            return "Stats";
        }
    }

    /// <summary>
    /// Field order here must match Read exactly, version gates included, or every later value is
    /// misread.
    /// </summary>
    public override void Write(BinaryWriter writer, int version) {
        if(version >= 0) {
            if(version >= 31) { // CA-3059 - Speedrun data for all full runs should be wiped with each new DLC (so, once a month)
                // A value below zero marks data built by ResetData; adopting the current version
                // first keeps the next line from wiping fresh ghosts.
                if (speedRunVersion < 0) {
                    speedRunVersion = ApplicationData.GetInstance().speedRunVersion;
                }
                ResetGhostsIfOldSeason();
                writer.Write(speedRunVersion);
            }
            writer.Write(statsPerLevel.Count);
            // Always written as false, so Read never takes its legacy skip block for data written
            // here.
            bool dummyBool = false;
            writer.Write(dummyBool);
            for(int i = 0; i < statsPerLevel.Count; ++i) {
                writer.Write(statsPerLevel[i].GetLevel());
                if(version >= 4) {
                    writer.Write((int)(statsPerLevel[i].GetDifficulty()));
                }
                if (version >= 4) {
                    statsPerLevel[i].GetGhost(true).Write(writer, version);
                    statsPerLevel[i].GetGhost(false).Write(writer, version);
                } else {
                    // Layouts before version 4 keep only the any-percent best time as a single
                    // float.
                    writer.Write(statsPerLevel[i].GetBestSpeedRunTime(true));
                }
                if(version >= 25) {
                    writer.Write(statsPerLevel[i].WasCompletedInStory());
                    writer.Write(statsPerLevel[i].WasCompletedDeathless());
                }
            }
            if(version >= 8) {
                fullRunGhosts_HM_Any.Write(writer, version);
                fullRunGhosts_HM_Complete.Write(writer, version);
                fullRunGhosts_NM_Any.Write(writer, version);
                fullRunGhosts_NM_Complete.Write(writer, version);
            }
            if(version >= 10) {
                if(version < 25) {
                    // Writes a zero count so that Read's pre-25 branch finds an empty list of
                    // pairs to skip.
                    writer.Write(0);
                }
                writer.Write(bloxStats.GetNumPlatformJumps());
                writer.Write(bloxStats.GetNumWallJumps());
                writer.Write(bloxStats.GetNumShieldBlocks());
                writer.Write(bloxStats.GetNumInteractions());
                if(version >= 25) {
                    writer.Write(bloxStats.GetNumSnaps());
                    writer.Write(bloxStats.GetNumTotalAttacks());
                    writer.Write(bloxStats.GetNumBushesDestroyed());
                    writer.Write(bloxStats.GetNumFreeControlSpawns());
                }
                writer.Write(bloxStats.GetTotalFreeControlTime());
            }
        }

    }

    /// <summary>
    /// Rebuilds statsPerLevel from scratch, then reads or recreates the ghosts and counters
    /// according to the version.
    /// </summary>
    public override void Read(BinaryReader reader, int version) {
        if(version >= 0) {
            if(version >= 31) { // CA-3059 - Speedrun data for all full runs should be wiped with each new DLC (so, once a month)
                speedRunVersion = reader.ReadInt32();
            } else {
                // Pre-31 data gets 0, so the check at the end wipes its ghosts unless the
                // application's current version is also 0.
                speedRunVersion = 0;
            }
            int count = reader.ReadInt32();
            statsPerLevel = new List<LightFallStatsData.LevelSpecificStats>(count);
            bool dummyBool = reader.ReadBoolean();
            for(int i = 0; i < count; ++i) {
                // The level name is read before the difficulty; layouts before version 4 carry no
                // difficulty and default to Normal.
                LevelSpecificStats stats = new LevelSpecificStats(user, reader.ReadString(), version >= 4 ? (EDifficulty)(reader.ReadInt32()) : EDifficulty.Normal);
                // Skips a legacy block: a count of floats, then a count of float pairs, all
                // discarded.
                if (dummyBool) {
                    int arLen = reader.ReadInt32();
                    for (int j = 0; j < arLen; ++j) {
                        reader.ReadSingle();
                    }
                    arLen = reader.ReadInt32();
                    for (int j = 0; j < arLen; ++j) {
                        reader.ReadSingle(); reader.ReadSingle();
                    }
                }
                if (version >= 4) {
                    stats.GetGhost(true).Read(reader, version);
                    stats.GetGhost(false).Read(reader, version);
                } else {
                    // Both ghosts are cleared, and then only the any-percent one gets the stored
                    // time.
                    stats.GetGhost(true).ResetData();
                    stats.GetGhost(true).SetCompletionTime(reader.ReadSingle());
                    stats.GetGhost(false).ResetData();
                }
                if(version >= 25) {
                    stats.SetWasCompletedInStory(reader.ReadBoolean());
                    stats.SetWasCompletedDeathless(reader.ReadBoolean());
                }
                statsPerLevel.Add(stats);
            }
            if(version >= 8) {
                fullRunGhosts_HM_Any.Read(reader, version);
                fullRunGhosts_HM_Complete.Read(reader, version);
                fullRunGhosts_NM_Any.Read(reader, version);
                fullRunGhosts_NM_Complete.Read(reader, version);
            } else {
                // Pre-8 layouts have no full-run ghosts, so empty collections are made with the
                // matching difficulty.
                fullRunGhosts_HM_Any = new GhostCollection(EDifficulty.Hard);
                fullRunGhosts_HM_Complete = new GhostCollection(EDifficulty.Hard);
                fullRunGhosts_NM_Any = new GhostCollection(EDifficulty.Normal);
                fullRunGhosts_NM_Complete = new GhostCollection(EDifficulty.Normal);
            }
            if(version >= 10) {
                if(version < 25) {
                    // Skips a counted list of int and uint pairs that is no longer kept.
                    int howMany = reader.ReadInt32();
                    for(int i = 0; i < howMany; ++i) {
                        reader.ReadInt32(); reader.ReadUInt32();
                    }
                    // Older layouts hold only the four jump, block and interaction counters and
                    // the time; the four newer counters start at zero.
                    bloxStats = new BloxStats(reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), 0, 0, 0, 0, reader.ReadDouble());
                } else {
                    bloxStats = new BloxStats(reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadDouble());
                }
            } else {
                this.bloxStats = new BloxStats();
            }
            // Runs after everything is loaded so the level ghosts being reset already exist.
            ResetGhostsIfOldSeason();
        }
    }

    /// <summary>
    /// Clears the existing list in place, so a list reference taken earlier from GetAllStats is
    /// emptied too.
    /// </summary>
    public override void ResetData() {
        if(statsPerLevel == null) {
            statsPerLevel = new List<LevelSpecificStats>();
        } else {
            statsPerLevel.Clear();
        }
        fullRunGhosts_HM_Any = new GhostCollection(EDifficulty.Hard);
        fullRunGhosts_HM_Complete = new GhostCollection(EDifficulty.Hard);
        fullRunGhosts_NM_Any = new GhostCollection(EDifficulty.Normal);
        fullRunGhosts_NM_Complete = new GhostCollection(EDifficulty.Normal);
        bloxStats = new BloxStats();
        // Minus one marks "no version yet"; Write replaces it with the application's current
        // version before comparing.
        speedRunVersion = -1;
    }
    #endregion
}
