/*
 * Registers achievement classes through attributes: each AchievementAttribute constructor, run
 * when the attribute is read by reflection, checks that the given type derives from
 * BaseAchievement, creates one instance of it and records the enum value, type and instance in a
 * static list. GetData then finds a record by achievement or by type, returning null when none
 * matches.
 */
using System;
using System.Collections.Generic;

namespace TelmeTra {
    /// <summary>
    /// How to associate the Type that sets stats on an Achievement to the achievement.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class AchievementAttribute : Attribute {

        #region Achievement Data
        public class Data {
            public EAchievement achievement;
            public Type declaringType;
            public BaseAchievement instance;
        }

        private static List<Data> s_Achievements = new List<Data>();
        #endregion

        public AchievementAttribute(EAchievement type, Type achievementClassType) {
            //make sure it derives from BaseAchievement and isn't BaseAchievement itself
            var baseType = typeof(BaseAchievement);
            if (achievementClassType.IsSubclassOf(baseType) && achievementClassType != baseType) {
                // A type or achievement already recorded is skipped, so the first registration for
                // either wins.
                int nFound = s_Achievements.FindIndex(d => d.declaringType == achievementClassType || d.achievement == type);
                if (nFound < 0) {
                    // Needs a public parameterless constructor; the base constructor it reaches
                    // also adds the instance to BaseAchievement's own lookup.
                    BaseAchievement newInstance = (BaseAchievement)Activator.CreateInstance(achievementClassType);
                    if (newInstance != null) {
                        s_Achievements.Add(new Data {
                            achievement = type,
                            declaringType = achievementClassType,
                            instance = newInstance
                        });
                    }
                }
            }
        }

        public static Data GetData(EAchievement achievement) {
            int nFound = s_Achievements.FindIndex(d => d.achievement == achievement);
            if (nFound >= 0)
                return s_Achievements[nFound];
            return null;
        }

        public static Data GetData(Type achievementClassType) {
            int nFound = s_Achievements.FindIndex(d => d.declaringType == achievementClassType);
            if (nFound >= 0)
                return s_Achievements[nFound];
            return null;
        }
    }
}
