/*
 * Removes its game object a set delay after each enable, and at once on the player's death
 * teleport when disableOnDeath is set. Start looks through the SpawnPools found in the scene for
 * the first one that owns this transform. DoDisable then despawns through that pool, deactivates
 * the object when no pool was found, or destroys it when disableInsteadOfDestroying is false. The
 * delay timer is restarted by OnEnable and cancelled on disable, on destroy and in each DoDisable.
 */
using UnityEngine;
using PathologicalGames;

public class AutoDisable : MonoBehaviour
{
    public GameUpdate.ETimerType timerType;

	public float disableDelay = 5f;
	public bool disableOnDeath = true;
	public bool disableInsteadOfDestroying = true;

    public SpawnPool poolOwner { get; private set; }

	private TimerWrapper delayTimer;

	private void Awake()
	{
		delayTimer = new TimerWrapper();
	}

    private void Start()
    {
        SpawnPool[] poolMgrs = FindObjectsOfType<SpawnPool>();
        if (poolMgrs != null)
        {
            for (int mgrIndex = 0; mgrIndex < poolMgrs.Length; mgrIndex++)
            {
                if (poolMgrs[mgrIndex].IsSpawned(transform))
                {
                    poolOwner = poolMgrs[mgrIndex];
                    break;
                }
                else
                {
                    // When IsSpawned does not match, the transform can still belong to this pool
                    // through the prefab pool of its own prefab.
                    Transform prefab = poolMgrs[mgrIndex].GetPrefab(transform);
                    if (prefab != null)
                    {
                        PrefabPool pool = poolMgrs[mgrIndex].GetPrefabPool(prefab);
                        if (pool != null && pool.Contains(transform))
                        {
                            poolOwner = poolMgrs[mgrIndex];
                            break;
                        }
                    }
                }
            }
        }

		// This subscription is paired with the removal in OnDestroy, and noxState may be null, so
		// both sides check it.
		if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport += OnPlayerDeath;
	}

	private void OnDestroy()
	{
		delayTimer.SafeCancel();
		
		if (Singletons.noxState != null)
			Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
	}

	private void OnEnable()
	{
		// The timer restarts on every enable, including a respawn from the pool, so each
		// appearance gets a full disableDelay.
		delayTimer.StartAutoTimer( disableDelay, DoDisable, true, timerType );
	}

	private void OnDisable()
	{
		delayTimer.SafeCancel();
	}

	private void OnPlayerDeath()
	{
		// reset timers & set this object to be disabled
		if (disableOnDeath)
			DoDisable();
	}

	/// <summary>
	/// Executed a delay after being enabled
	/// </summary>
	public void DoDisable()
	{
		// Cancelling first keeps the pending timer from firing a second time when DoDisable is
		// reached early, as through OnPlayerDeath.
		delayTimer.SafeCancel();

		if (disableInsteadOfDestroying)
		{
            // poolOwner is set only in Start, so a call that comes before Start deactivates the
            // object rather than despawning it.
            if (poolOwner != null)
            {
                poolOwner.Despawn(transform);
            }
            else
            {
			    this.transform.gameObject.SetActive(false);
            }
        }
		else
			Destroy(this.gameObject);
	}
}
