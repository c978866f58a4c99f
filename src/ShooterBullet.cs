/*
 * Pooled projectile that moves in a straight line through the navigation system and explodes on
 * the first hit, navigation overlap, Blox or player contact, expired lifetime or exceeded travel
 * distance. Init prepares each reuse from the pool with direction, speed and limits. Explode stops
 * the bullet, disables its collider and plays the explosion once; when that animation finishes,
 * DoDestroy returns the bullet to the shared pool. Like the shooter, the pool reference is static
 * and cleared at the level-end fade.
 */
using UnityEngine;
using PathologicalGames;
using TelmeTra.CharacterNavigation;

public class ShooterBullet : NavigationBody
{
    const int BULLET_ANIM_LAYER = 0;
    const string EXPLOSION_ANIM_TRIGGER = "Explode";

    static SpawnPool pool;
    Vector2 direction;
    float speed;
    float maxDistance;
    float distanceTraveled;
    Animator anim;
    TimerWrapper lifeSpanTimer;
    UnhandledOperation.Wrapper explosionOp;

    private static void InitPool()
    {
        if (pool == null)
        {
            pool = GameObject.Find("ShooterPool").GetComponent<SpawnPool>();

            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelEnd;
        }
    }

    // Resets references to other objects in the scene so that they are not leaked
    private static void OnLevelEnd()
    {
        pool = null;
    }

    protected override void Awake()
    {
        base.Awake();
        InitPool();

        lifeSpanTimer = new TimerWrapper();
        explosionOp = new UnhandledOperation.Wrapper();
        anim = this.GetComponentInHierarchy<Animator>();
    }

    protected override void Start()
    {
        base.Start();

        onAABBHit += OnAABBHit;
        onCircleHit += OnCircleHit;
        onAABBOverlap += OnAABBOverlap;
        onCircleOverlap += OnCircleOverlap;
        onFullyInsideArea += OnFullyInsideNavArea;
    }

    public void Init(float angle, float speed, float lifetime, float maxDistance)
    {
        // The angle is in degrees: 0 gives direction (1, 0), and 90 gives (0, 1).
        direction.x = Mathf.Cos(angle * Mathf.Deg2Rad);
        direction.y = Mathf.Sin(angle * Mathf.Deg2Rad);
        this.speed = speed;
        this.maxDistance = maxDistance;
        distanceTraveled = 0;

        // Re-enabled because Explode disables the collider before the bullet goes back to the
        // pool.
        cachedCollider.enabled = true;

        // Explodes when the lifetime runs out, unless an earlier Explode has cancelled this timer.
        lifeSpanTimer.StartAutoTimer(lifetime, Explode);
    }

    private void OnDestroy()
    {
        lifeSpanTimer.SafeCancel();
        explosionOp.SafeCancel();

        onAABBHit -= OnAABBHit;
        onCircleHit -= OnCircleHit;
        onAABBOverlap -= OnAABBOverlap;
        onCircleOverlap -= OnCircleOverlap;
        onFullyInsideArea -= OnFullyInsideNavArea;
    }

    private void FixedUpdate()
    {
        float pace = speed * Time.fixedDeltaTime;
        MoveTo(transform.position + direction.ToVector3() * pace);
        // Distance is summed from pace rather than measured: speed 10 with a 0.02s step adds 0.2
        // per step, so maxDistance 10 is passed after about 50 steps.
        distanceTraveled += pace;

        if (distanceTraveled > maxDistance)
        {
            Explode();
        }
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        HandleCollision(col);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        HandleCollision(col.collider);
    }

    private void HandleCollision(Collider2D col)
    {
        // Trigger colliders are ignored; Blox blocks the bullet and the player is hit, both ending
        // in Explode, while any other solid collider is ignored.
        if (col.isTrigger)
        {
            return;
        }

        if (col.CompareTag("Blox"))
        {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Projectile_SlimeBullet, EInteractionMode.Block);
        }
        else if (!col.CompareTag("Player"))
        {
            return;
        }

        Explode();
    }

    private void OnAABBHit(NavAABBSweepHit hit)
    {
        Explode();
    }

    private void OnCircleHit(NavCircleSweepHit hit)
    {
        Explode();
    }

    private void OnAABBOverlap(System.Collections.Generic.List<NavAABBOverlapHit> overlaps)
    {
        Explode();
    }

    private void OnCircleOverlap(System.Collections.Generic.List<NavCircleOverlapHit> overlaps)
    {
        Explode();
    }

    private void OnFullyInsideNavArea(NavArea area)
    {
        Explode();
    }

    private void Explode()
    {
        cachedCollider.enabled = false;
        lifeSpanTimer.SafeCancel();
        direction = Vector2.zero;
        // Explode can be called many times, from every FixedUpdate past maxDistance and from each
        // hit, but the sound and animation start only while no explosion wait is running.
        if (!explosionOp.IsRunningSafe())
        {
            Singletons.audio.PlaySound("ShooterBullet_Destroyed");

            if (anim != null)
            {
                // DoDestroy runs when the explosion wait completes.
                explosionOp = anim.WaitForNextAnimation(BULLET_ANIM_LAYER, null, DoDestroy);
                anim.SetTrigger(EXPLOSION_ANIM_TRIGGER);
            }
            else
            {
                DoDestroy();
            }
        }
    }

    private void DoDestroy()
    {
        // Returns the bullet to the pool; without a pool, this component is destroyed instead.
        if (pool != null)
        {
            pool.Despawn(transform);
        }
        else
        {
            Destroy(this);
        }
    }
}
