// Stand-in for I2 Localization's ResourceManager: a singleton on a hidden GameObject that finds localized
// assets by name (its own Assets, then Resources) and caches what it loaded until a clean is allowed.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public class ResourceManager : MonoBehaviour
    {
        /// <summary>Seconds after a load before the cache of loaded resources is cleaned.</summary>
        const float CLEAN_DELAY = 0.1f;

        static ResourceManager mInstance;

        public static ResourceManager pInstance
        {
            get
            {
                if (mInstance == null)
                {
                    mInstance = FindObjectOfType<ResourceManager>();
                }

                if (mInstance == null)
                {
                    var go = new GameObject("I2ResourceManager");
                    go.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(go);
                    mInstance = go.AddComponent<ResourceManager>();
                }

                return mInstance;
            }
        }

        /// <summary>Assets always at hand, found by name before Resources is asked.</summary>
        public List<Object> Assets = new List<Object>();

        readonly Dictionary<string, Object> mResourcesCache = new Dictionary<string, Object>();
        bool mCleanPending;
        float mCleanTime;
        bool mCanClean = true;

        /// <summary>
        /// While false, the cache of loaded resources is kept (a clean that falls due is put off); set
        /// back to true, the put-off clean runs shortly after.
        /// </summary>
        public bool canClean
        {
            get { return mCanClean; }
            set
            {
                mCanClean = value;
                if (mCanClean && mCleanPending)
                {
                    ScheduleClean();
                }
            }
        }

        /// <summary>The asset named Name: Assets first, then the cache, then Resources.Load (cached). Null when none.</summary>
        public T GetAsset<T>(string Name) where T : Object
        {
            if (string.IsNullOrEmpty(Name))
            {
                return null;
            }

            for (int i = 0; i < Assets.Count; ++i)
            {
                if (Assets[i] is T asset && asset != null && asset.name == Name)
                {
                    return asset;
                }
            }

            string key = typeof(T).FullName + ":" + Name;
            Object cached;
            if (mResourcesCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached as T;
            }

            T loaded = Resources.Load<T>(Name);
            mResourcesCache[key] = loaded;
            mCleanPending = true;
            ScheduleClean();
            return loaded;
        }

        void ScheduleClean()
        {
            mCleanTime = Time.unscaledTime + CLEAN_DELAY;
        }

        void Update()
        {
            if (mCleanPending && mCanClean && Time.unscaledTime >= mCleanTime)
            {
                mResourcesCache.Clear();
                mCleanPending = false;
            }
        }
    }
}
