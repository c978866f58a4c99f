/*
 * Turret that fires pooled bullets at a fixed angle on a repeating delay schedule, but only while
 * it is open and Nox is within activationDistance. A spinning Blox hit closes it, and a timer
 * reopens it after closeDuration; the public Activate and Deactivate cancel that timer and force
 * the state. The bullet pool and prefab are static and shared by all shooters, and they are
 * cleared at the level-end fade. Open and close sounds stay muted until a short init delay after
 * Start has passed.
 */
using System;
using UnityEngine;
using PathologicalGames;

public class Shooter : MonoBehaviour
{
    public float[] shootDelays = new float[] { 0.5f };
    public bool doOverrideShootDelay;
    /// <summary>
    /// Used instead of shootDelays when doOverrideShootDelay is set; each entry is read through
    /// Get().
    /// </summary>
    public DifficultyDependentFloat[] overrideDelays = new DifficultyDependentFloat[] { new DifficultyDependentFloat { normal = 1.5f, hard = 1.4f } };
    [Range(0f, 360f)]
    public float angle;
    public float speed;
    public bool doOverrideBulletSpeed;
    public DifficultyDependentFloat overrideBulletSpeed = new DifficultyDependentFloat { normal = 10f, hard = 12.5f };
    public float bulletLifetime = 2f;
    public float bulletMaxDistance = 10f;
    public float activationDistance = 20f;
    public float closeDuration = 3f;
    public Transform muzzle;
    public string closeAnimParam = "IsClosed";
    public string shootAnimTrigger = "Shoot";
    public Animator anim;

    public bool isClosed { get; private set; }

    private static SpawnPool pool;
    private static GameObject bullet;
    private bool isInit;
    /// <summary>
    /// Starts at -1 so that the first GetNextShootDelay call, made in Awake, lands on index 0.
    /// </summary>
    private int currentIndex = -1;
    private float lastShootAttemptTime;
    private float nextShootDelay;
    private TimerWrapper closedTimer;
    private TimerWrapper initTimer;

    private static void InitPool()
    {
        // The pool and bullet prefab are looked up once for all shooters; after OnLevelEnd clears
        // them, the next Awake finds them again and subscribes again.
        if (pool == null || bullet == null)
        {
            pool = GameObject.Find("ShooterPool").GetComponent<SpawnPool>();
            bullet = Resources.Load<GameObject>("Prefabs/A2L03/Bullet");

            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelEnd;
        }
    }

    // Resets references to other objects in the scene so that they are not leaked
    private static void OnLevelEnd()
    {
        pool = null;
        bullet = null;
    }

    private void Awake()
    {
        InitPool();

        isInit = false;

        currentIndex = -1;
        nextShootDelay = GetNextShootDelay();

        closedTimer = new TimerWrapper();
        initTimer = new TimerWrapper();
    }

    private void Start()
    {
        lastShootAttemptTime = Time.time;

        // isInit becomes true 0.1s after Start; until then open and close sounds are muted, so
        // initial state changes are silent.
        initTimer.StartAutoTimer(0.1f, Init);
    }

    private void Init()
    {
        isInit = true;
    }

    private void OnDestroy()
    {
        isInit = false;
        closedTimer.SafeCancel();
        initTimer.SafeCancel();
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        HandleCollisionEnter(col);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        HandleCollisionEnter(col.collider);
    }

    private void OnTriggerStay2D(Collider2D col)
    {
        HandleCollisionStay(col);
    }

    private void OnCollisionStay2D(Collision2D col)
    {
        HandleCollisionStay(col.collider);
    }

    private void HandleCollisionEnter(Collider2D col)
    {
        if (Singletons.noxBlox.blox.IsBloxInstanceSpinning(col) && !isClosed)
        {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Shooter, EInteractionMode.Attack);

            Deactivate_Internal();
            // Reopens automatically after closeDuration unless Activate or Deactivate cancels the
            // timer first.
            closedTimer.StartAutoTimer(closeDuration, Activate_Internal);
        }
    }

    private void HandleCollisionStay(Collider2D col)
    {
        if (!isClosed)
        {
            HandleCollisionEnter(col);
        }
    }

    public void Activate()
    {
        closedTimer.SafeCancel();

        if (isClosed)
        {
            Activate_Internal();
        }
    }

    private void Activate_Internal()
    {
        if (isInit)
        {
            Singletons.audio.PlaySound("Shooter_Open");
        }

        isClosed = false;
        anim.SetBool(closeAnimParam, false);
    }

    public void Deactivate()
    {
        closedTimer.SafeCancel();

        if (!isClosed)
        {
            Deactivate_Internal();
        }
    }

    private void Deactivate_Internal()
    {
        if (isInit)
        {
            Singletons.audio.PlaySound("Shooter_Close");
        }

        isClosed = true;
        anim.SetBool(closeAnimParam, true);
    }

    private bool IsCloseEnough()
    {
        // Squared distances avoid a square root: with activationDistance 20, Nox must be under 400
        // squared units away.
        return Singletons.noxState.transform.position.SqDistanceXY(transform.position) < activationDistance * activationDistance;
    }

    private void Update()
    {
        if (Time.time - lastShootAttemptTime > nextShootDelay)
        {
            // Advancing by the delay instead of snapping to Time.time keeps a fixed schedule: with
            // delays {0.5, 1.0}, attempts fall at 0.5, 1.5, 2.0 and 3.0 seconds after Start. The
            // schedule keeps advancing while the shooter is closed or Nox is out of range.
            lastShootAttemptTime += nextShootDelay;
            nextShootDelay = GetNextShootDelay();

            if (!isClosed && IsCloseEnough())
            {
                Shoot();
            }
        }
    }

    private void Shoot()
    {
        // pool is null after the level-end fade, so shooting stops from then on.
        if (pool == null)
        {
            return;
        }

        Transform spawned = pool.Spawn(bullet, muzzle.position, Quaternion.identity);
        if (spawned == null)
        {
            Debug.LogError("No more bullets available in pool. Increase limit amount in " + pool.name + " or decrease bullets lifetime.");
            return;
        }

        spawned.GetComponent<ShooterBullet>().Init
        (
            angle,
            doOverrideBulletSpeed ? overrideBulletSpeed.Get() : speed,
            bulletLifetime,
            bulletMaxDistance
        );
        anim.SetTrigger(shootAnimTrigger);
        Singletons.audio.PlaySound("Shooter_Attack");
    }

    private float GetNextShootDelay()
    {
        // Pre-increments and wraps, so with two delays the index runs 0, 1, 0, 1; the selected
        // array must hold at least one entry.
        if (++currentIndex >= (doOverrideShootDelay ? overrideDelays.Length : shootDelays.Length))
        {
            currentIndex = 0;
        }

        return doOverrideShootDelay ? overrideDelays[currentIndex].Get() : shootDelays[currentIndex];
    }
}
