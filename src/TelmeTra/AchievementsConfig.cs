/*
 * Keeps one config asset mapping each achievement to platform ids. GetInstance loads or creates
 * the asset at a fixed path; OnEnable keeps the first enabled instance as the shared one and
 * resizes its data to match the achievement enum. GetData searches that array linearly, and
 * GetAllAchievements returns a copied list, empty when no asset is available.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace TelmeTra {
    [Serializable]
    public class AchievementConfigData {
        [SerializeField] internal EAchievement achievement;

        public string steamid;
        public string xboxOneId;
        public string ps4Id;
        public string nintendoSwitchId;

        public void GetIdForCurrentPlatform(out int intId, out string stringId) {
            intId = -1;
            stringId = steamid;
        }
    }

    public class AchievementsConfig : ScriptableObject {
        private const string ASSET_PATH = "Assets/Resources/Config/Achievements.asset";

        private static AchievementsConfig s_Instance;

        [SerializeField] private AchievementConfigData[] data = new AchievementConfigData[0];

        #region Data
        public static AchievementConfigData GetData(EAchievement achievement) {
            var instance = GetInstance();
            if (instance != null) {
                for (int i = 0; i < instance.data.Length; i++) {
                    if (instance.data[i].achievement == achievement)
                        return instance.data[i];
                }
            }
            return null;
        }

        public static List<AchievementConfigData> GetAllAchievements() {
            var instance = GetInstance();
            if (instance == null)
                return new List<AchievementConfigData>();
            return new List<AchievementConfigData>(instance.data);
        }
        #endregion

        #region Asset
        internal static AchievementsConfig GetInstance() {
            if (s_Instance == null) {
                s_Instance = AssetUtilities.LoadOrCreateAsset<AchievementsConfig>(ASSET_PATH, true);
            }
            return s_Instance;
        }

        private void OnEnable() {
            if (s_Instance == null)
                s_Instance = this;
            else if (s_Instance != this) {
                // A second enabled config is destroyed so the shared instance stays the one used
                // for lookups.
                Destroy(this);
                return;
            }

            EAchievement[] achs = (EAchievement[])Enum.GetValues(typeof(EAchievement));
            // The data is rebuilt only when its length differs from the enum count minus one, and
            // the loop starts at index 1, so the first value GetValues returns gets no entry. For
            // example, with four enum members the array gets three slots and the member at index 2
            // fills slot 1, reusing its old entry when one exists so typed-in ids are kept.
            if (data == null || data.Length != achs.Length - 1) {
                var ndata = data;
                data = new AchievementConfigData[achs.Length - 1];
                for (int i = 1; i < achs.Length; i++) {
                    int di = i - 1;
                    if (ndata != null) {
                        int nFound = ndata.FirstIndex(od => od.achievement == achs[i]);
                        if (nFound >= 0) {
                            data[di] = ndata[nFound];
                            continue;
                        }
                    }
                    data[di] = new AchievementConfigData {
                        achievement = achs[i]
                    };
                }
            }
        }

        private void OnDisable() {
            if (s_Instance == this)
                s_Instance = null;
        }
        #endregion
    }
}
