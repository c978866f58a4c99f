using PathologicalGames;
using UnityEngine;

/// <summary>
/// Defines a bullet that can be spawned by calling the Spawn() function at any time.
/// </summary>
public class A4BossBulletSpawn : MonoBehaviour
{
	/// <summary>
	/// How long is the gizmo ray we draw 
	/// </summary>
	public const float GIZMO_LENGTH = 2f;

	/// <summary>
	/// How big is the sphere we drop at the end of the ray
	/// </summary>
	public const float GIZMO_SELECTED_RADIUS = 1f;

	/// <summary>
	/// Direction that the bullet should fire in. Will be normalized in Awake().
	/// </summary>
	[SerializeField]
	private Vector2 direction;

	/// <summary>
	/// How long the spawned bullet should stay for
	/// </summary>
	public float lifetime = 6f;

	/// <summary>
	/// The bullet that was last spawned
	/// </summary>
	private Transform bullet = null;

	/// <summary>
	/// True if the bullet was normalized in Awake
	/// </summary>
	private bool wasNormalized = false;

	/// <summary>
	/// The projectile component of the last spawned bullet.
	/// </summary>
	private Projectile projectile;

	/// <summary>
	/// Only an off-unit direction is normalized here; one already within 0.001 of unit length is
	/// kept as entered.
	/// </summary>
	private void Awake()
	{
		// The normalized vector was raw inputted by the user
		if (direction.sqrMagnitude.IsApproxEqual(1f, 0.001f))
		{
			wasNormalized = true;
		}
		// The vector input by the user was denormalized, so normalize it and cache that
		else
		{
			wasNormalized = false;
			GetDirection();
		}
	}

	/// <summary>
	/// Normalizes the direction, can be called in the prefab script through the inspector.
	/// </summary>
	[ContextMenu("Normalize Direction")]
	public void NormalizeDir()
	{
		direction.Normalize();
	}

	/// <summary>
	/// Gets the vector to use when firing, normalizes it if necessary. Use this in lieu
	/// of Vector3.normalized.
	/// </summary>
	public Vector2 GetDirection()
	{
		// Normalizes lazily at most once, so later calls return the cached unit vector.
		if (!wasNormalized)
		{
			wasNormalized = true;
			direction.Normalize();
		}

		return direction;
	}

	/// <summary>
	/// The last object that was spawned by calling Spawn().
	/// </summary>
	public Transform GetLastSpawnedObject()
	{
		// Refers to the most recent bullet only; earlier ones from this spawn are no longer
		// tracked.
		return bullet;
	}

	public Projectile GetLastSpawnedProjectile()
	{
		return projectile;
	}

	/// <summary>
	/// Same as Spawn().
	/// </summary>
	public void Fire(SpawnPool pool, Transform pooledPrefab, float speed)
	{
		Spawn(pool, pooledPrefab, speed);
	}

	/// <summary>
	/// Spawn the bullet from the specified ObjectPool.
	/// </summary>
	/// <param name="pool">The object pool to spawn a prefab from.</param>
	public void Spawn(SpawnPool pool, Transform pooledPrefab, float speed)
	{
		if (!pool || !pooledPrefab)
		{
			return;
		}

		Vector3 dir = GetDirection().ToVector3();
		// The rotation comes from the direction's polar angle about the Z axis, so the sprite
		// faces its travel direction.
		bullet = pool.Spawn(pooledPrefab, transform.position, Quaternion.AngleAxis(LightfallUtilities.PolarAngleNormalized(dir), Vector3.forward));
		// The projectile may sit on a child object; without one the bullet keeps whatever motion
		// its prefab has.
		projectile = bullet.GetComponentInHierarchy<Projectile>();
		if (projectile)
		{
			projectile.SetSpeedAndDirection(dir, speed);
		}
		// Despawn is scheduled right away, so the pool takes the bullet back after lifetime
		// seconds whatever happens to it.
		pool.Despawn(bullet, lifetime);
	}
}
