/*
 * Caches the LevelOnMap component from the spawned prefab's hierarchy, or null if nothing spawned,
 * and clears it before despawning; navData starts as an empty array rather than null.
 */
using UnityEngine;

public class MapLevelContainerUI : ContainerUI
{
    [Header("Map Level")]

    public ELevel level;

    public MapNavigationData[] navData = new MapNavigationData[0];

    public LevelOnMap obj { get; private set; }

    public override void SpawnPrefab(GameObject prefab, Transform parent)
    {
        base.SpawnPrefab(prefab, parent);

        obj = spawnedObject != null ? spawnedObject.GetComponentInHierarchy<LevelOnMap>() : null;
    }

    public override void DespawnPrefab()
    {
        obj = null;

        base.DespawnPrefab();
    }
}
