/*
 * Stores which achievements are unlocked in the "Achievements" save buffer. Write emits a count,
 * then each achievement's enum value as an int followed by its unlocked flag. Read walks the same
 * layout and unlocks every flagged achievement for the buffer's user.
 */
using TelmeTra;
using System.Collections.Generic;
using System.IO;

public class AchievementsSaveData : Savable {

    private AchievementsManager parent;

    public AchievementsSaveData(CrossPlatformUser user, AchievementsManager manager) : base(user, 20000, true) {
        parent = manager;
    }

    public override string bufferName { get { return "Achievements"; } }

    public override void Read(BinaryReader reader, int version) {
        // Data saved with a version below 25 is not read, so every achievement keeps its current
        // state.
        if (version < 25) {
            return;
        }

        if (version >= 13) {
            int achievementCount = reader.ReadInt32();
            for (int i = 0; i < achievementCount; ++i) {
                EAchievement achievement = (EAchievement)reader.ReadInt32();
                // The short-circuit keeps the stream aligned: Write stores no flag after a None
                // entry, so none is read here either.
                if (achievement != EAchievement.None && reader.ReadBoolean()) {
                    BaseAchievement baseAch = BaseAchievement.Get(achievement);
                    if (baseAch != null) {
                        baseAch.Unlock(user, false);
                    }
                }
            }
        }
    }

    public override void Write(BinaryWriter writer, int version) {
        if (version >= 13) {
            List<BaseAchievement> achievements = parent.GetAchievements();
            writer.Write(achievements.Count);
            for (int i = 0; i < achievements.Count; ++i) {
                writer.Write((int)achievements[i].achievementType);
                if (achievements[i].achievementType != EAchievement.None) {
                    writer.Write(achievements[i].isUnlocked);
                }
            }
        }
    }

    public override void ResetData() {

    }

}
