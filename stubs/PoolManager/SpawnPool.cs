// Stand-in for PoolManager's SpawnPool (PathologicalGames): a real pool that keeps despawned instances,
// inactive under the pool, and hands them out again before it instantiates new ones.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathologicalGames
{
    /// <summary>
    /// A named group of prefab pools. It registers itself in PoolManager.Pools under its poolName
    /// while it lives; instances it spawns without a parent of their own are kept under it.
    /// </summary>
    public class SpawnPool : MonoBehaviour
    {
        /// <summary>
        /// The name in PoolManager.Pools; left empty, the GameObject's name is used.
        /// </summary>
        public string poolName = "";

        /// <summary>
        /// Prefab pools set up ahead (as in the inspector); each prefab gets its pool at Awake.
        /// </summary>
        public List<PrefabPool> _perPrefabPoolOptions = new List<PrefabPool>();

        private readonly List<PrefabPool> prefabPools = new List<PrefabPool>();

        /// <summary>
        /// Counts each instance's spawns, so a timed despawn only takes back the spawn it was
        /// asked for, not a later reuse of the same instance.
        /// </summary>
        private readonly Dictionary<Transform, int> spawnGenerations = new Dictionary<Transform, int>();

        private void Awake()
        {
            if (string.IsNullOrEmpty(poolName))
            {
                poolName = name;
            }

            for (int i = 0; i < _perPrefabPoolOptions.Count; i++)
            {
                PrefabPool options = _perPrefabPoolOptions[i];
                if (options != null && options.prefab != null && FindPrefabPool(options.prefab) == null)
                {
                    options.spawnPool = this;
                    prefabPools.Add(options);
                }
            }

            PoolManager.Pools.Register(this);
        }

        private void OnDestroy()
        {
            PoolManager.Pools.Unregister(this);
        }

        #region Spawn

        /// <summary>
        /// Spawns under this pool's transform.
        /// </summary>
        public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot)
        {
            return Spawn(prefab, pos, rot, transform);
        }

        /// <summary>
        /// Spawns under the given parent; a null parent leaves the instance at the scene root.
        /// </summary>
        public Transform Spawn(Transform prefab, Vector3 pos, Quaternion rot, Transform parent)
        {
            PrefabPool pool = FindPrefabPool(prefab);
            if (pool == null)
            {
                pool = new PrefabPool(prefab);
                pool.spawnPool = this;
                prefabPools.Add(pool);
            }

            Transform instance = pool.TakeDespawned();
            if (instance != null)
            {
                instance.SetParent(parent, true);
                instance.position = pos;
                instance.rotation = rot;
                instance.gameObject.SetActive(true);
            }
            else
            {
                GameObject go = InstanceHandler.InstantiatePrefab(prefab.gameObject, pos, rot);
                instance = go.transform;
                instance.SetParent(parent, true);
                instance.position = pos;
                instance.rotation = rot;
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
            }

            pool.AddSpawned(instance);
            spawnGenerations.TryGetValue(instance, out int generation);
            spawnGenerations[instance] = generation + 1;
            return instance;
        }

        public Transform Spawn(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            return Spawn(prefab.transform, pos, rot);
        }

        /// <summary>
        /// Spawns the particle system's object and returns the instance's particle system.
        /// </summary>
        public ParticleSystem Spawn(ParticleSystem prefab, Vector3 pos, Quaternion rot)
        {
            Transform instance = Spawn(prefab.transform, pos, rot);
            return instance.GetComponent<ParticleSystem>();
        }

        #endregion

        #region Despawn

        /// <summary>
        /// Deactivates a spawned instance and keeps it under this pool for reuse.
        /// </summary>
        public void Despawn(Transform instance)
        {
            PrefabPool pool = FindPoolOfSpawned(instance);
            if (pool == null)
            {
                Debug.LogWarning(string.Format("SpawnPool {0}: {1} was not spawned by this pool.", poolName, instance != null ? instance.name : "null"));
                return;
            }

            pool.MoveToDespawned(instance);
            instance.gameObject.SetActive(false);
            instance.SetParent(transform, false);
        }

        /// <summary>
        /// Despawns the instance after the given seconds, unless it was despawned before then.
        /// </summary>
        public void Despawn(Transform instance, float seconds)
        {
            if (instance == null)
            {
                return;
            }

            spawnGenerations.TryGetValue(instance, out int generation);
            StartCoroutine(DespawnAfter(instance, seconds, generation));
        }

        public void DespawnAll()
        {
            List<Transform> all = new List<Transform>();
            for (int i = 0; i < prefabPools.Count; i++)
            {
                all.AddRange(prefabPools[i].spawned);
            }

            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null)
                {
                    Despawn(all[i]);
                }
            }
        }

        private IEnumerator DespawnAfter(Transform instance, float seconds, int generation)
        {
            yield return new WaitForSeconds(seconds);

            if (instance != null && IsSpawned(instance)
                && spawnGenerations.TryGetValue(instance, out int current) && current == generation)
            {
                Despawn(instance);
            }
        }

        #endregion

        #region Queries

        /// <summary>
        /// True while the instance is out of this pool (spawned and not yet despawned).
        /// </summary>
        public bool IsSpawned(Transform instance)
        {
            return FindPoolOfSpawned(instance) != null;
        }

        /// <summary>
        /// The prefab an instance of this pool (spawned or despawned) was made from, or null.
        /// </summary>
        public Transform GetPrefab(Transform instance)
        {
            if (instance == null)
            {
                return null;
            }

            for (int i = 0; i < prefabPools.Count; i++)
            {
                if (prefabPools[i].Contains(instance))
                {
                    return prefabPools[i].prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// The prefab pool of a prefab, or null if this pool has none for it.
        /// </summary>
        public PrefabPool GetPrefabPool(Transform prefab)
        {
            return FindPrefabPool(prefab);
        }

        private PrefabPool FindPrefabPool(Transform prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            for (int i = 0; i < prefabPools.Count; i++)
            {
                if (prefabPools[i].prefab == prefab)
                {
                    return prefabPools[i];
                }
            }

            return null;
        }

        private PrefabPool FindPoolOfSpawned(Transform instance)
        {
            if (instance == null)
            {
                return null;
            }

            for (int i = 0; i < prefabPools.Count; i++)
            {
                if (prefabPools[i].IsSpawned(instance))
                {
                    return prefabPools[i];
                }
            }

            return null;
        }

        #endregion
    }

    /// <summary>
    /// The instances of one prefab in a SpawnPool: those out (spawned) and those kept for reuse
    /// (despawned).
    /// </summary>
    [System.Serializable]
    public class PrefabPool
    {
        public Transform prefab;

        internal SpawnPool spawnPool;

        private readonly List<Transform> spawnedList = new List<Transform>();
        private readonly List<Transform> despawnedList = new List<Transform>();

        public PrefabPool()
        {
        }

        public PrefabPool(Transform prefab)
        {
            this.prefab = prefab;
        }

        internal List<Transform> spawned
        {
            get { return spawnedList; }
        }

        /// <summary>
        /// True for any instance of this prefab pool, spawned or despawned.
        /// </summary>
        public bool Contains(Transform transform)
        {
            return spawnedList.Contains(transform) || despawnedList.Contains(transform);
        }

        internal bool IsSpawned(Transform instance)
        {
            return spawnedList.Contains(instance);
        }

        internal void AddSpawned(Transform instance)
        {
            spawnedList.Add(instance);
        }

        internal void MoveToDespawned(Transform instance)
        {
            spawnedList.Remove(instance);
            despawnedList.Add(instance);
        }

        /// <summary>
        /// Takes a kept instance for reuse, dropping any that were destroyed meanwhile.
        /// </summary>
        internal Transform TakeDespawned()
        {
            spawnedList.RemoveAll(t => t == null);
            while (despawnedList.Count > 0)
            {
                Transform instance = despawnedList[0];
                despawnedList.RemoveAt(0);
                if (instance != null)
                {
                    return instance;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// PoolManager.Pools: the live SpawnPools by name.
    /// </summary>
    public sealed class SpawnPoolsDict : Dictionary<string, SpawnPool>
    {
        internal void Register(SpawnPool pool)
        {
            if (ContainsKey(pool.poolName) && this[pool.poolName] != null && this[pool.poolName] != pool)
            {
                Debug.LogError(string.Format("PoolManager: a pool named {0} already exists.", pool.poolName));
                return;
            }

            this[pool.poolName] = pool;
        }

        internal void Unregister(SpawnPool pool)
        {
            if (pool.poolName != null && TryGetValue(pool.poolName, out SpawnPool registered) && registered == pool)
            {
                Remove(pool.poolName);
            }
        }
    }
}
