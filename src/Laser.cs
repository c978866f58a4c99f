/*
 * Casts a beam along the object's right axis for a fixed length read from its BoxCollider2D at
 * Start. On each late tick it tests the beam against the enlarged blox bounds and the character's
 * bounds, then shortens it to the nearer hit. A blox hit scales the beam and moves fx to the hit
 * point, while a character hit calls Kill. Both raise onContact. State shared by all lasers
 * includes the bounds and edges, snapshotted once per early tick by whichever laser checks first.
 * It also includes counts and running mean positions of lasers in audio range and blocked, which
 * drive one shared idle loop and one shared blocked loop.
 */
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class Laser : MonoBehaviour
{
    private const float SFX_TOUCH_MIN_RADIUS = 8;
    private const float SFX_TOUCH_MAX_RADIUS = 20;
    /// <summary>
    /// The idle loop's inner radius is the mean beam length plus 5 and its outer radius adds 15
    /// more; the buffer widens the range test in CheckHits.
    /// </summary>
    private const float SFX_DIST_FROM_LASER = 5;
    private const float SFX_FADE_RADIUS = 15;
    private const float SFX_DEACTIVATION_DIST_BUFFER = 1;

    /// <summary>
    /// Passed to Grow on both axes, so the beam stops at a rectangle slightly larger than the blox.
    /// </summary>
    private const float GROW_BLOX_SIZE = 0.2f;

    /// <summary>
    /// Static flags mean only the first laser subscribes the shared handlers. The unload flag is
    /// never cleared, so that subscription is made only once.
    /// </summary>
    private static bool s_IsRegisteredToEarlyUpdate = false;
    private static bool s_IsRegisteredToLevelUnload = false;

    /// <summary>
    /// Cleared at each early tick and set on the first RefreshDataIfNeeded, so all lasers in a tick
    /// share one snapshot.
    /// </summary>
    private static bool s_IsDataValid = false;
    private static LightFallRect s_Blox;
    private static LightFallRect s_Nox;
    private static List<LineSegment> s_BloxEdges = new List<LineSegment>();
    private static List<LineSegment> s_NoxEdges = new List<LineSegment>();

    private static int s_NumLasersInRange = 0;
    private static int s_NumLasersTouching = 0;
    private static Vector3 s_AvgRangePos = Vector3.zero;
    private static Vector3 s_AvgTouchPos = Vector3.zero;
    private static float s_AvgLength = 0;
    private static WorldSound s_IdleSound = null;
    private static WorldSound s_TouchSound = null;

    public GameObject fx;

    private float startLength;
    private Vector3 initialScale;
    private Vector3 defaultFxPosition;
    private bool isInRange;
    private bool isTouching;

    public event System.Action<Laser, Collider2D> onContact;

    /// <summary>
    /// Invalidates the snapshot, then updates the shared loops from the counts collected during the
    /// previous tick.
    /// </summary>
    private static void ResetDataOnEarlyUpdate(float dt)
    {
        s_IsDataValid = false;
        RefreshActiveSounds();
    }

    private static void OnLevelUnloaded()
    {
        // Both update events are unsubscribed because only one of them was used.
        if (s_IsRegisteredToEarlyUpdate)
        {
            s_IsRegisteredToEarlyUpdate = false;
            EarlyUpdater.onFixedUpdate -= ResetDataOnEarlyUpdate;
            EarlyUpdater.onUpdate -= ResetDataOnEarlyUpdate;
        }
    }

    private static void RefreshDataIfNeeded()
    {
        if (!s_IsDataValid)
        {
            s_IsDataValid = true;
            // In RotoBlox mode the spinning navigation area's bounds are used, otherwise the
            // collider's bounds.
            s_Blox = Singletons.noxBlox.blox.controlMode == BloxControlMode.RotoBlox ? Singletons.noxBlox.blox.GetSpinningNavigationArea().area.GetBounds() : Singletons.noxBlox.blox.cachedCollider2D.bounds;
            s_Blox.Grow(GROW_BLOX_SIZE, GROW_BLOX_SIZE);
            s_Blox.GetEdges(ref s_BloxEdges, false);
            s_Nox = Singletons.noxController.cachedCollider.bounds;
            s_Nox.GetEdges(ref s_NoxEdges, false);
        }
    }

    private static void RefreshActiveSounds()
    {
        if (s_NumLasersInRange > 0)
        {
            if (s_IdleSound == null)
            {
                // The radii are fixed when the sound is created; later ticks only restart it if
                // needed and move it to the current mean position.
                s_IdleSound = Singletons.audio.PlaySoundAtLocation("Laser_Idle_Loop", s_AvgRangePos, s_AvgLength + SFX_DIST_FROM_LASER, s_AvgLength + SFX_DIST_FROM_LASER + SFX_FADE_RADIUS);
            }
            else
            {
                if (!s_IdleSound.IsPlaying())
                {
                    s_IdleSound.Play("Laser_Idle_Loop");
                }
                s_IdleSound.transform.position = s_AvgRangePos;
            }
        }
        else if (s_IdleSound != null)
        {
            // Killed and nulled, so the next laser in range creates a fresh sound.
            s_IdleSound.Kill();
            s_IdleSound = null;
        }

        if (s_NumLasersTouching > 0)
        {
            if (s_TouchSound == null)
            {
                s_TouchSound = Singletons.audio.PlaySoundAtLocation("Laser_Blocked_Loop", s_AvgTouchPos, SFX_TOUCH_MIN_RADIUS, SFX_TOUCH_MAX_RADIUS);
            }
            else
            {
                if (!s_TouchSound.IsPlaying())
                {
                    s_TouchSound.Play("Laser_Blocked_Loop");
                }
                s_TouchSound.transform.position = s_AvgTouchPos;
            }
        }
        else if (s_TouchSound != null)
        {
            s_TouchSound.Kill();
            s_TouchSound = null;
        }
    }

    void Start()
    {
        BoxCollider2D boxCollider = GetComponent<BoxCollider2D>();
        // The absolute value keeps the length positive for a flipped scale, for example size 4 and
        // scale -2.5 give 10.
        startLength = Mathf.Abs(boxCollider.size.x * transform.localScale.x);
        initialScale = transform.localScale;
        isInRange = false;
        isTouching = false;

        if (fx != null)
        {
            // Uses the signed length, so with a negative x scale the fx sits on the opposite side.
            defaultFxPosition = transform.position;
            Vector3 direction = transform.rotation * Vector3.right;
            defaultFxPosition += direction * boxCollider.size.x * transform.localScale.x;
            fx.transform.position = defaultFxPosition;
        }

        if (!s_IsRegisteredToLevelUnload)
        {
            s_IsRegisteredToLevelUnload = true;
            Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
        }
        // Ticks follow the same loop as the character controller, fixed or per-frame.
        if (Singletons.noxController.isFixedUpdate)
        {
            LateUpdater.onFixedUpdate += OnLateTick;
            if (!s_IsRegisteredToEarlyUpdate)
            {
                s_IsRegisteredToEarlyUpdate = true;
                EarlyUpdater.onFixedUpdate += ResetDataOnEarlyUpdate;
            }
        }
        else
        {
            LateUpdater.onUpdate += OnLateTick;
            if (!s_IsRegisteredToEarlyUpdate)
            {
                s_IsRegisteredToEarlyUpdate = true;
                EarlyUpdater.onUpdate += ResetDataOnEarlyUpdate;
            }
        }

        // The collider is needed only for its size; hits are computed by hand from the cached
        // edges.
        Object.Destroy(boxCollider);
    }

    void OnDisable()
    {
        // Removes this laser's share at once and updates the loops without waiting for the next
        // early tick.
        ExitAudioRange();
        StopTouchingSound();
        RefreshActiveSounds();
    }

    void OnDestroy()
    {
        LateUpdater.onFixedUpdate -= OnLateTick;
        LateUpdater.onUpdate -= OnLateTick;
    }

    void OnLateTick(float dt)
    {
        if (isActiveAndEnabled)
        {
            CheckHits();
        }
    }

    void CheckHits()
    {
        // The listener is the camera's main actor when there is one, otherwise the camera itself.
        Vector3 listenerPos = Singletons.camera2d != null && Singletons.camera2d.HasMainActor() ? Singletons.camera2d.GetMainActor().transform.position : Singletons.camera2d.transform.position;
        float sqDistFromListener = transform.position.SqDistanceXY(listenerPos);
        // Holds the plain radius first and is squared on the next line, so the test needs no
        // square root. A length of 10 gives 31, then 961.
        float sqRadiusFromListener = startLength + SFX_DIST_FROM_LASER + SFX_FADE_RADIUS + SFX_DEACTIVATION_DIST_BUFFER;
        sqRadiusFromListener *= sqRadiusFromListener;
        // Out of range, the laser leaves the shared sounds, returns to full length and skips hit
        // testing.
        if (sqDistFromListener > sqRadiusFromListener)
        {
            ExitAudioRange();
            StopTouchingSound();
            transform.localScale = initialScale;
            fx.transform.position = defaultFxPosition;
            return;
        }
        EnterAudioRange();
        RefreshDataIfNeeded();

        Vector2 origin = transform.position.ToVector2();
        Vector2 intersectionOnMax = origin + transform.right.ToVector2() * startLength;

        LineSegment ray = new LineSegment(origin, intersectionOnMax, false);

        Vector2 intersectionBlox;
        bool isBlox;
        // When the origin is inside the blox the beam collapses to nothing and the character is
        // not tested.
        if (s_Blox.Contains(origin))
        {
            isBlox = true;
            intersectionBlox = origin;
            HitBlox(intersectionBlox, 0);
            StartTouchingSound();
            return;
        }
        else
        {
            isBlox = false;
            intersectionBlox = Vector2.zero;
        }
        // A ray can cross two edges of a rectangle, so the nearest crossing is kept.
        if (GetClosestHit(origin, s_BloxEdges, ray, out intersectionBlox))
        {
            isBlox = true;
        }

        Vector2 intersectionNox;
        bool isNox;
        // When the origin is inside the character, the kill happens at once.
        if (s_Nox.Contains(origin))
        {
            isNox = true;
            intersectionNox = origin;
            HitNox(intersectionNox, 0);
            StopTouchingSound();
            return;
        }
        else
        {
            isNox = false;
            intersectionNox = Vector2.zero;
        }
        // The loop stops at the first character edge that crosses the ray, not the nearest one.
        for (int i = 0; i < s_NoxEdges.Count && !isNox; i++)
        {
            if (s_NoxEdges[i].Intersects(ray, out intersectionNox))
            {
                isNox = true;
            }
        }

        float? sqDist = null;
        if (isBlox && isNox)
        {
            float sqDistBlox = origin.SqDistance(intersectionBlox);
            float sqDistNox = origin.SqDistance(intersectionNox);
            // On equal distances the blox wins, so it shields the character.
            if (sqDistNox >= sqDistBlox)
            {
                isNox = false;
                sqDist = sqDistBlox;
            }
            else
            {
                isBlox = false;
                sqDist = sqDistNox;
            }
        }

        // The squared distance is reused when it was already computed for the two-hit comparison.
        if (isBlox)
        {
            if (!sqDist.HasValue)
            {
                sqDist = origin.SqDistance(intersectionBlox);
            }
            HitBlox(intersectionBlox, sqDist.Value);
            StartTouchingSound();
        }
        else if (isNox)
        {
            if (!sqDist.HasValue)
            {
                sqDist = origin.SqDistance(intersectionNox);
            }
            HitNox(intersectionNox, sqDist.Value);
            StopTouchingSound();
        }
        else
        {
            // With no hit, the beam returns to full length.
            transform.localScale = initialScale;
            fx.transform.position = defaultFxPosition;
            StopTouchingSound();
        }
    }

    /// <summary>
    /// Returns whether any segment crosses the ray. The out point is the crossing nearest to pos,
    /// or zero when there is none.
    /// </summary>
    bool GetClosestHit(Vector2 pos, List<LineSegment> segments, LineSegment ray, out Vector2 ptBlox)
    {
        ptBlox = Vector2.zero;
        bool hit = false;
        Vector2 intersection;
        float sqDist = float.MaxValue;
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].Intersects(ray, out intersection))
            {
                hit = true;
                float thisSqDist = pos.SqDistance(intersection);
                if (thisSqDist < sqDist)
                {
                    sqDist = thisSqDist;
                    ptBlox = intersection;
                }
            }
        }
        return hit;
    }

    protected virtual void HitBlox(Vector2 intersection, float sqDistance)
    {
        // At zero distance the beam scale goes to zero and fx sits on the origin.
        if (sqDistance.IsApproxEqual(0))
        {
            transform.localScale = Vector3.zero;
            fx.transform.position = transform.position;
        }
        else
        {
            Vector3 scale = initialScale;
            // The x scale shrinks by hit distance over full length: length 10 and a squared
            // distance of 16 give 4 / 10, so 0.4 of the start scale.
            scale.x *= Mathf.Sqrt(sqDistance) / startLength;
            transform.localScale = scale;
            fx.transform.position = intersection;
        }
        onContact.SafeInvoke(this, Singletons.noxBlox.blox.cachedCollider2D);
    }

    protected virtual void HitNox(Vector2 intersection, float distance)
    {
        // Contact is raised before Kill, and no scaling is done.
        onContact.SafeInvoke(this, Singletons.noxController.cachedCollider);
        Singletons.noxState.Kill();
    }

    private void EnterAudioRange()
    {
        if (isInRange)
        {
            return;
        }
        isInRange = true;
        // Running mean: new = old * (n - 1) / n + p / n. For example, a mean of 2 with n becoming
        // 3 and p = 8 gives 2 * 2/3 + 8/3 = 4.
        if (++s_NumLasersInRange > 1)
        {
            float total = s_NumLasersInRange;
            float oldRatio = (s_NumLasersInRange - 1) / total;
            float newRatio = 1 / total;
            s_AvgRangePos = s_AvgRangePos * oldRatio + transform.position * newRatio;
            s_AvgLength = s_AvgLength * oldRatio + startLength * newRatio;
        }
        else
        {
            s_AvgRangePos = transform.position;
            s_AvgLength = startLength;
        }
    }

    private void ExitAudioRange()
    {
        if (isInRange)
        {
            isInRange = false;
            if (--s_NumLasersInRange < 1)
            {
                s_NumLasersInRange = 0;
                s_AvgRangePos = Vector3.zero;
                s_AvgLength = 0;
            }
            else
            {
                // Undoes the mean, with total being the count before removal: (mean - p / total) /
                // (n / total). Removing p = 8 from a mean of 4 with total 3 gives (4 - 8/3) /
                // (2/3) = 2.
                float total = s_NumLasersInRange + 1;
                float oldRatio = s_NumLasersInRange / total;
                float newRatio = 1 / total;
                s_AvgRangePos = (s_AvgRangePos - transform.position * newRatio) / oldRatio;
                s_AvgLength = (s_AvgLength - startLength * newRatio) / oldRatio;
            }
        }
    }

    private void StartTouchingSound()
    {
        if (isTouching)
        {
            return;
        }
        isTouching = true;
        // Same running mean as the range count, using the laser's own position rather than the hit
        // point.
        if (++s_NumLasersTouching > 1)
        {
            float total = s_NumLasersTouching;
            float oldRatio = (s_NumLasersTouching - 1) / total;
            float newRatio = 1 / total;
            s_AvgTouchPos = s_AvgTouchPos * oldRatio + transform.position * newRatio;
        }
        else
        {
            s_AvgTouchPos = transform.position;
        }
    }

    private void StopTouchingSound()
    {
        if (isTouching)
        {
            isTouching = false;
            // Clamped at zero; the mean position resets with the last blocked laser.
            if (--s_NumLasersTouching < 1)
            {
                s_NumLasersTouching = 0;
                s_AvgTouchPos = Vector3.zero;
            }
            else
            {
                float total = s_NumLasersTouching + 1;
                float oldRatio = s_NumLasersTouching / total;
                float newRatio = 1 / total;
                s_AvgTouchPos = (s_AvgTouchPos - transform.position * newRatio) / oldRatio;
            }
        }
    }
}
