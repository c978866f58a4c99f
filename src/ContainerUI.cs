/*
 * Instantiates a single copy of a prefab during Awake and/or Start, as set by the spawn flags, and
 * exposes it as spawnedObject. The spawned object is parented to parentOverride, to this object,
 * or to nothing, depending on doParent and useParentOverride. DespawnPrefab destroys the copy so a
 * new one can be spawned.
 */
using UnityEngine;
using UnityEngine.UI;
using TelmeTra;

public class ContainerUI : MonoBehaviour
{
	[Header("Settings")]
	public GameObject prefab;

	public bool useParentOverride;
	public Transform parentOverride;

	[Header("Auto Spawn")]
	public bool spawnOnAwake;
	public bool doParent = true;
	
	public bool spawnOnStart = true;

	public bool hasSpawnedObject { get { return this.spawnedObject != null; } }

	public GameObject spawnedObject
	{
		get;
		private set;
	}
	
	protected virtual void Awake()
	{
		if(this.spawnOnAwake)
		{
			this.SpawnPrefab();
		}
	}
	
	protected virtual void Start()
	{
		if(this.spawnOnStart)
		{
			this.SpawnPrefab();
		}
	}

	public void SpawnPrefab()
	{
		Transform parent;
		if(this.doParent)
		{
			if(this.useParentOverride)
			{
				// This object's transform is used when parentOverride is null.
				parent = this.parentOverride ?? this.transform;
			}
			else
			{
				parent = this.transform;
			}
		}
		else
		{
			parent = null;
		}

		this.SpawnPrefab(parent);
	}

	public void SpawnPrefab(Transform parent)
	{
		this.SpawnPrefab(prefab, parent);
	}
	
	public virtual void SpawnPrefab(GameObject prefab, Transform parent)
	{
		// Only one copy exists at a time, so enabling both spawnOnAwake and spawnOnStart spawns
		// once.
		if(this.hasSpawnedObject)
		{
			return;
		}

		if(prefab == null)
		{
			return;
		}

		if(parent == null)
		{
			this.spawnedObject = (GameObject)Instantiate(prefab);
		}
		else
		{
			// Passing false keeps the prefab's local position, rotation and scale relative to the
			// parent.
			this.spawnedObject = (GameObject)Instantiate(prefab, parent, false);
		}
	}
	
	public virtual void DespawnPrefab()
	{
		if(this.hasSpawnedObject)
		{
			DestroyImmediate(this.spawnedObject);
			
			this.spawnedObject = null;
		}
	}
}
