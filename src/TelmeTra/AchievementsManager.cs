/*
 * Base component that builds the achievement list for one registered user. Awake triggers
 * attribute registration, Start subscribes to user engage and disengage events, and an engaging
 * user becomes registered when no valid one is held or it is the main user. Registration resets
 * and collects each configured achievement's instance, optionally syncs with the platform and
 * hooks the locked ones to gameplay events, then calls OnNewRegisteredUser; a disengaging
 * registered user gets OnRegisteredUserAboutToDisengage before being cleared.
 */
using System.Collections.Generic;

using UnityEngine;

namespace TelmeTra {
    public abstract class AchievementsManager : MonoBehaviour {
        private List<BaseAchievement> achievements;

        public CrossPlatformUser registeredUser { get; private set; }

        #region Abstract
        public abstract bool AutoPrepareAchievementsOnUserEngaged();
        #endregion

        #region Abstract Virtual
        protected abstract void OnRegisteredUserAboutToDisengage();
        protected abstract void OnNewRegisteredUser();
        #endregion

        #region Virtuals
        protected virtual void Awake() {
            InitClassAttributes();
            achievements = new List<BaseAchievement>();
        }

        protected virtual void Start() {
            CrossPlatformUser.onUserEngaged += OnUserEngaged;
            CrossPlatformUser.onUserDisengaged += OnUserDisengaged;
        }

        protected virtual void OnDestroy() {
            CrossPlatformUser.onUserEngaged -= OnUserEngaged;
            CrossPlatformUser.onUserDisengaged -= OnUserDisengaged;
        }
        #endregion

        public void InitClassAttributes() {
            var singletonType = typeof(AchievementAttribute);
            // Reading the attributes runs each AchievementAttribute constructor, which fills the
            // registry; the returned array is not needed.
            this.GetType().GetCustomAttributes(singletonType, true);
        }

        private void OnUserEngaged(CrossPlatformUser user) {
            if (!registeredUser.IsValidSafe() || user.IsMainUser()) { //register if we don't have a valid registered user yet, or if this is the main user
                registeredUser = user;
                InitAchievements();
                if (AutoPrepareAchievementsOnUserEngaged())
                    PrepareAchievementsForGameplay();
                OnNewRegisteredUser();
            }
        }

        private void OnUserDisengaged(CrossPlatformUser user) {
            if (user == registeredUser) {
                OnRegisteredUserAboutToDisengage();
                registeredUser = null;
            }
        }

        public List<BaseAchievement> GetAchievements() { return achievements; }

        /// <summary>
        /// Follows the config order, skips achievements with no registered class and resets each
        /// instance to locked before adding it; relies on InitClassAttributes having run.
        /// </summary>
        public void InitAchievements() {
            achievements.Clear();

            var achIDs = AchievementsConfig.GetAllAchievements();
            for (int i = 0; i < achIDs.Count; i++) {
                AchievementAttribute.Data data = AchievementAttribute.GetData(achIDs[i].achievement);
                if (data == null || data.instance == null)
                    continue;

                data.instance.ResetToLockedState();
                achievements.Add(data.instance);
            }
        }

        public void PrepareAchievementsForGameplay() {
            // Syncing first marks platform-unlocked achievements as unlocked, so the next step
            // hooks events only for those still locked.
            CheckUnlockedAchievementsForCurrentPlatform();
            RegisterLockedAchievementsEvents();
        }

        /// <summary>
        /// Unlocks the already unlocked achievements. Useful to make sure the local state in the game
        /// is synced with the state on the platform.
        /// </summary>
        public void CheckUnlockedAchievementsForCurrentPlatform() {
            for (int i = 0; i < achievements.Count; i++) {
                // Passing false sets the state without raising onUnlocked or running the unlock
                // hook for achievements already earned.
                if (!achievements[i].IsLockedAccordingToPlatform())
                    achievements[i].Unlock(CrossPlatformUser.MainUser, false);
            }
        }

        /// <summary>
        /// Register achievements to gameplay events.
        /// </summary>
        private void RegisterLockedAchievementsEvents() {
            for (int i = 0; i < achievements.Count; i++) {
                if (!achievements[i].isUnlocked)
                    achievements[i].RegisterToEvents();
            }
        }
    }
}
