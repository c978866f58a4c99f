/*
 * Base for achievements kept in step with Steam user stats, each instance adding itself to a
 * static lookup by achievement type in its constructor. Unlock and ResetToLockedState write to
 * SteamUserStats and store the stats, changing the local flag only when both calls succeed.
 * Subclasses hook gameplay events through the virtual register and unregister methods while the
 * achievement is locked.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Steamworks;

namespace TelmeTra {
    public abstract class BaseAchievement {
        public static event Action<BaseAchievement> onUnlocked;

        private static Dictionary<EAchievement, BaseAchievement> s_Achievements = new Dictionary<EAchievement, BaseAchievement>();

        public EAchievement achievementType { get; private set; }
        public bool isUnlocked { get; private set; }

        public BaseAchievement(EAchievement type) {
            isUnlocked = false;
            achievementType = type;
            // A later instance for the same type replaces the earlier one in the lookup.
            s_Achievements[achievementType] = this;
        }

        public static BaseAchievement Get(EAchievement achievement) {
            if (s_Achievements.ContainsKey(achievement))
                return s_Achievements[achievement];
            return null;
        }

        ~BaseAchievement() {
            UnregisterFromEvents_Internal();
            s_Achievements.Remove(achievementType);
        }

        public bool IsLockedAccordingToPlatform() {
            var data = AchievementsConfig.GetData(achievementType);
            bool unlocked;
            // Counts as locked when the query fails or reports the achievement as not achieved.
            return !SteamUserStats.GetAchievement(data.steamid, out unlocked) || !unlocked;
        }

        public void Unlock(CrossPlatformUser user, bool fireEvent = true) {
            // An already unlocked achievement just drops its event hooks.
            if (isUnlocked) {
                UnregisterFromEvents_Internal();
                return;
            }

            var data = AchievementsConfig.GetData(achievementType);

            bool success = SteamUserStats.SetAchievement(data.steamid) && SteamUserStats.StoreStats();
            if (success) {
                UnregisterFromEvents_Internal();
                isUnlocked = true;
                if (fireEvent) {
                    Unlock_Internal();
                    onUnlocked.SafeInvoke(this);
                }
            }
        }
        
        public void ResetToLockedState() {
            if (!isUnlocked)
                return;

            var data = AchievementsConfig.GetData(achievementType);
            // Clears the platform achievement too, then hooks events again so it can be earned
            // anew.
            bool success = SteamUserStats.ClearAchievement(data.steamid) && SteamUserStats.StoreStats();
            if (success) {
                isUnlocked = false;

                //register to events
                RegisterToEvents();
            }
        }

        public void RegisterToEvents() {
            if (isUnlocked)
                return;

            // Unregistering first means a repeated call re-hooks instead of stacking a second set
            // of hooks.
            UnregisterFromEvents_Internal();
            RegisterToEvents_Internal();
        }

        #region Virtual
        protected virtual void RegisterToEvents_Internal() { }
        protected virtual void UnregisterFromEvents_Internal() { }
        protected virtual void Unlock_Internal() { }
        #endregion
    }
}
