/*
 * Moves a projectile along direction at speed on each FixedUpdate or Update, optionally turning it
 * to face its motion. When it overlaps the player's blox while the blox is not in free control, it
 * notifies Blox, may unspawn the blox and show a crystal for the cooldown, spawns pooled particles
 * and then calls DisableOrDestroy. DisableOrDestroy halts movement, plays a sound and can wait for
 * a destroy animation before despawning, deactivating or destroying the projectile. The owning
 * SpawnPool is found from a statically cached pool list, which is cleared at level end.
 */
using System;
using UnityEngine;

public class Projectile : MonoBehaviour 
{
	public enum EProjectileType
	{
        SlimeBullet = 0,
		FinalBossBullet,
        FinalBossStalactite,
	}
    public static EInteractionTarget ProjectileTypeToInteractionTarget(EProjectileType type)
    {
        switch (type)
        {
            case EProjectileType.SlimeBullet:
                return EInteractionTarget.Projectile_SlimeBullet;
            case EProjectileType.FinalBossBullet:
                return EInteractionTarget.Projectile_CrystalBullet;
            case EProjectileType.FinalBossStalactite:
                return EInteractionTarget.Projectile_Stalactite;
            default:
                // Any unmapped projectile type falls back to the slime bullet interaction target.
                return EInteractionTarget.Projectile_SlimeBullet;
        }
    }

    private const int ANIM_LAYER = 0;
    /// <summary>
    /// Static, so only the first projectile's Start subscribes the cache-clearing handler; the flag
    /// is never cleared afterwards.
    /// </summary>
    private static bool s_IsRegisteredToLevelEnd = false;
    /// <summary>
    /// Pool list shared by all projectiles. It is filled lazily on the first search and nulled at
    /// level end, so the next level searches again.
    /// </summary>
    private static PathologicalGames.SpawnPool[] s_Pools = null;

	[SerializeField]
	private float 					speed					= 30f;
	[SerializeField]
	private Vector3					direction				= new Vector3(1f, 0f, 0f);

	public bool 					isFixedUpdate 			= true;
	public bool						is2D					= true;
	public bool 					faceForward				= true;
    public float 					rotationSpeed 			= 180f;
    public bool						disableInsteadOfDestroying = true;

    public EProjectileType          interactibleType = EProjectileType.FinalBossBullet;

    public bool destroyOnContactWithBlox = false;
    public bool despawnBloxOnContact = false;
    public bool despawnBloxWithCooldown = true;
    public ParticleSystem particlesOnBloxContactPooledPrefab = null;
    public float particlesOnBloxContactLifetime = 0.5f;
    public GameObject crystalBlox;
    private GameObject crystalInstance;

	public string					destroyAnimTrigger		= string.Empty;
    public PlayAudioParams          destroySFX = new PlayAudioParams();
	
	public PathologicalGames.SpawnPool poolOwner { get; private set; }
	public Collider2D cachedCollider2D { get; private set; }
	public Collider cachedCollider3D { get; private set; }
	public Animator cachedAnimator { get; private set; }
    private bool isPendingDisable = false;
    private UnhandledOperation.Wrapper aniMWaitOp;
    private TimerWrapper crystalTImer;

    private static void OnLevelUnloadedStatic()
    {
        s_Pools = null;
    }

    protected virtual void Awake()
	{
        isPendingDisable = false;
        
		cachedCollider2D = this.GetComponentInHierarchy<Collider2D>();
        cachedCollider3D = this.GetComponentInHierarchy<Collider>();
		cachedAnimator = this.GetComponentInHierarchy<Animator>();
		
		// The pool search runs later, inside this callback, not during Awake.
		EarlyUpdater.DoAtStartOfUpdate(
			delegate()
		{
            if (s_Pools == null)
            {
                s_Pools = UnityEngine.Object.FindObjectsOfType<PathologicalGames.SpawnPool>();
            }
			if(s_Pools != null)
			{
				for(int i = 0; i < s_Pools.Length; ++i)
				{
					// An instance already spawned by a pool is matched directly; otherwise the
					// pool's prefab pool is checked for this transform. The first matching pool
					// wins.
					if(s_Pools[i].IsSpawned(transform) == true)
					{
						poolOwner = s_Pools[i];
						break;
					}
					else
					{
						Transform select = s_Pools[i].GetPrefab(transform);
						if(select != null)
						{
							PathologicalGames.PrefabPool prefabPool =  s_Pools[i].GetPrefabPool(select);
							if(prefabPool != null)
							{
								if(prefabPool.Contains(transform) == true)
								{
									poolOwner = s_Pools[i];
									break;
								}
							}
						}
					}
				}
			}
		});

        aniMWaitOp = new UnhandledOperation.Wrapper();
	}

    protected virtual void Start()
    {
        if (s_IsRegisteredToLevelEnd == false)
        {
            s_IsRegisteredToLevelEnd = true;
            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloadedStatic;
        }
    }

    protected virtual void OnDestroy()
    {
        aniMWaitOp.SafeCancel();
    }

    public Vector3 GetVelocity()
    {
        // For example, direction (1,0,0) at the default speed 30 gives (30,0,0).
        return direction * speed;
    }

    public float GetSpeed()
    {
        return speed;
    }

    public Vector3 GetDirection()
    {
        return direction;
    }
	
    public void SetVelocity(Vector3 velo)
    {
        speed = velo.magnitude;
        // For example, velo (3,4,0) gives speed 5 and direction (0.6,0.8,0). A speed approximately
        // zero within 0.001 gives a zero direction, avoiding a division by nearly zero.
        direction = LightfallUtilities.IsApproxEqual(speed, 0, 0.001f) == false ? velo / speed : Vector3.zero;
    }

    public void SetSpeedAndDirection(Vector3 normalizedDirection, float speed)
    {
        this.speed = speed;
        // Stored as given, so a direction that is not normalized scales the actual velocity.
        this.direction = normalizedDirection;
    }

    public void SetSpeedAndNormalizeDirection(Vector3 directionToNormalize, float speed)
    {
        this.speed = speed;
        this.direction = directionToNormalize.normalized;
    }

    void FixedUpdate()
	{
		// isFixedUpdate decides whether FixedUpdate or Update moves the projectile; exactly one of
		// them does.
		if(isFixedUpdate == true)
		{
            Update_Internal(Time.fixedDeltaTime);
		}
	}
	
	void Update()
	{
		if(isFixedUpdate == false)
		{
			Update_Internal(Time.deltaTime);
		}
	}

    protected virtual void Update_Internal(float deltaTime)
    {
        // While a destroy animation plays, isPendingDisable stops both movement and blox checks.
        if (isActiveAndEnabled == false || isPendingDisable == true)
            return;

        if (destroyOnContactWithBlox == true && CheckCollisionWithBlox() == true)
        {

            Blox.NotifyOfInteraction(this, ProjectileTypeToInteractionTarget(interactibleType), EInteractionMode.Block);
            if (despawnBloxOnContact == true)
            {
                Singletons.noxBlox.blox.UnSpawn(despawnBloxWithCooldown);
                if (despawnBloxWithCooldown == true && crystalBlox != null)
                {
                    // The crystal appears at the blox asset's position and OnCrystalDone destroys
                    // it after the blox cooldownTime.
                    crystalInstance = (GameObject) GameObject.Instantiate(crystalBlox, Singletons.noxBlox.bloxAsset.transform.position, Quaternion.identity);
                    crystalTImer = new TimerWrapper();
                    crystalTImer.StartAutoTimer(Singletons.noxBlox.blox.cooldownTime, OnCrystalDone);
                }
            }
            // Particles spawn only if a pool owner was found and it holds a pool for that prefab;
            // they are despawned after particlesOnBloxContactLifetime.
            if (particlesOnBloxContactPooledPrefab != null && poolOwner != null)
            {
                PathologicalGames.PrefabPool poolPrefab = poolOwner.GetPrefabPool(particlesOnBloxContactPooledPrefab.transform);
                if (poolPrefab != null)
                {
                    ParticleSystem instance = poolOwner.Spawn(particlesOnBloxContactPooledPrefab, transform.position, Quaternion.identity);
                    instance.Play(true);
                    poolOwner.Despawn(instance.transform, particlesOnBloxContactLifetime);
                }
            }

            DisableOrDestroy();

        }
        else
        {
            if (faceForward == true)
            {
                // In 2D the projectile turns about Z by the polar angle of direction; in 3D it
                // looks along direction. Each step is capped at rotationSpeed * deltaTime, for
                // example 180 * 0.02 = 3.6.
                Quaternion rotation = is2D == true ?
                    Quaternion.AngleAxis(LightfallUtilities.PolarAngleNormalized(direction.ToVector2()), Vector3.forward) :
                    Quaternion.LookRotation(direction, Vector3.up);

                transform.RotateTowards(rotation, rotationSpeed * deltaTime);
            }

            transform.position += direction * speed * deltaTime;
        }
    }

    private void OnCrystalDone()
    {
        if (crystalTImer != null)
        {
            crystalTImer.SafeCancel();
            crystalTImer = null;
        }

        GameObject.Destroy(crystalInstance);
    }

    public void DisableOrDestroy()
    {
        //disable the projectile so that it can't hurt anybody anymore
        isPendingDisable = true;

        //can also play a death sfx
        destroySFX.PlayFromStart();

        if (cachedAnimator != null && string.IsNullOrEmpty(destroyAnimTrigger) == false)
        {
            aniMWaitOp.SafeCancel();
            // Cancels any earlier wait so only one completion is pending. The wait is started
            // before the trigger is set, then waits for the next animation on layer 0.
            aniMWaitOp = cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, DisableOrDestroy_Internal);
            cachedAnimator.SetTrigger(destroyAnimTrigger);
        }
        else
        {
            DisableOrDestroy_Internal();
        }
    }

    private void DisableOrDestroy_Internal()
    {
        // Cleared so a pooled instance that is reused moves again.
        isPendingDisable = false;
        if (disableInsteadOfDestroying == true)
        {
            if (poolOwner != null)
            {
                poolOwner.Despawn(transform);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        else
        {
            GameObject.Destroy(gameObject);
        }
    }

    private bool CheckCollisionWithBlox()
    {
        // 3D projectiles, and ones without a 2D collider, never register blox contact.
        if(is2D == false || cachedCollider2D == null)
        {
            return false;
        }

        if (Singletons.noxBlox == null || Singletons.noxBlox.blox == null || Singletons.noxBlox.blox.controlMode == BloxControlMode.FreeControl)
        {
            return false;
        }

        // Compares the bounds of both 2D colliders as LightFallRects and reports whether they
        // overlap.
        LightFallRect bloxBounds = (LightFallRect)Singletons.noxBlox.blox.cachedCollider2D.bounds;
        return ((LightFallRect)cachedCollider2D.bounds).Overlaps(bloxBounds);
    }
}
