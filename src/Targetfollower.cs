/*
 * Moves an object after a target transform with lag, dead zones and a sine wobble, and can instead
 * ease it to a fixed point with a tween. Each frame, from Update or FixedUpdate as isFixedUpdate
 * picks, Update_Internal reads the target's velocity and handles each axis separately: it either
 * drifts toward a resting spot beside the target (IdleX/IdleY) or moves by a scaled share of the
 * target's last step (FollowTargetX/Y), then adds the wobble. All followers of one target share a
 * static registry whose order queues them one behind another through registeredOffset. The
 * position without wobble is kept apart in positionWithoutWobble, so the wobble is added on top of
 * it each frame and never builds up inside it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class TargetFollower : MonoBehaviour
{
    private const float QUARTER_CIRCLE = 1.5707964f;
    private const float HALF_CIRCLE = 3.1415927f;
    private const float FULL_CIRCLE = 6.2831855f;
    /// <summary>
    /// Caps the share of the target's step that a reversed follower takes when it is past its far
    /// limit.
    /// </summary>
    private const float MAX_REVERSE_MOVEMENT_MODIFIER_ABOVE_MAX_DIST = 0.9f;
    /// <summary>
    /// Clamp range for the catch-up multiplier: at least 1.01 times and at most 2 times the
    /// target's step.
    /// </summary>
    private const float MIN_MOVEMENT_MODIFIER_ABOVE_MAX_DIST = 1.01f;
    private const float MAX_MOVEMENT_MODIFIER = 2f;
    /// <summary>
    /// Past maxDist, each further half of maxDist adds 1 to the multiplier: with maxDist 6 and
    /// distance 7.5, 1 + 1.5 / 3 = 1.5.
    /// </summary>
    private const float SLOW_DOWN_DIST_MODIFIER = 0.5f;
    /// <summary>
    /// The target counts as idle when its speed is within 5 units per second; per-frame steps are
    /// compared against 5 * deltaTime.
    /// </summary>
    private const float IDLE_VELOCITY_TOLERANCE = 5f;

    /// <summary>
    /// Static and keyed by target, so all followers share it; a follower's place in its target's
    /// list sets its queue offset.
    /// </summary>
    private static MultiMap<Transform, TargetFollower> s_FollowersPerTarget = new MultiMap<Transform, TargetFollower>();

    [Header("Following")]
    public Transform target;

    [Header("Misc")]
    public bool isReversedX;
    public bool isReversedY;
    public bool wobbleWhenNotFollowing;
    public bool isFixedUpdate;
    public bool doScaleForward;

    private bool isFollowingInternal;
    private Transform lastTarget;
    private Vector2 targetLastPos;
    private Vector2 targetLastDir;
    private Vector2 registeredOffset;
    private Rigidbody2D targetBody2D;
    private Rigidbody targetBody;
    private IMovingCharacter targetCharacter;
    private Vector2 positionWithoutWobble;
    private Vector2 currentWobble;
    private Vector2 wobbleOffset;
    private int easeOutTweenId;
    private bool isReadyToWobbleWhileNotFollowing;
    private Action<TargetFollower, bool> easeOutCallback;

    public Vector2 maxDist = new Vector2(6f, 3f);
    public Vector2 noMoveZone = new Vector2(1f, 0.5f);
    public Vector2 offset = new Vector2(0f, 2f);
    public Vector2 queueOffset = new Vector2(1f, 0.1f);

    [Header("Wobble")]
    public Vector2 wobbleStrength = new Vector2(0.25f, 0.5f);
    public Vector2 wobbleDuration = new Vector2(2f, 2f);
    public Vector2 wobbleDelay = new Vector2(1f, 0f);

    [Header("Idle")]
    public float idleDampFactor = 50f;
    public float closeEnoughDampDistance = 0.1f;
    public bool isFacingLeftByDefault = true;

    /// <summary>
    /// Rebuilds every follower's offset from list order, and each step adds half of both
    /// neighbours' queueOffset. With three followers at queueOffset (1, 0.1), the offsets come out
    /// as (0,0), (1,0.1) and (2,0.2).
    /// </summary>
    private static void UpdateAllFollowersForTarget(Transform obj)
    {
        Vector2 currentOffset = Vector2.zero;
        List<TargetFollower> followers = s_FollowersPerTarget.GetValuesSafe(obj);
        for (int i = 0; i < followers.Count; i++)
        {
            followers[i].registeredOffset = currentOffset;
            int next = i + 1;
            if (next < followers.Count)
            {
                currentOffset += followers[i].queueOffset / 2f;
                currentOffset += followers[next].queueOffset / 2f;
            }
        }
    }

    /// <summary>
    /// Appends this follower and computes only its own offset with the same pairwise sum; followers
    /// already queued keep theirs. On its last pass the loop reads followers[index], which is this
    /// follower.
    /// </summary>
    private void RegisterToTarget(Transform obj)
    {
        int index = s_FollowersPerTarget.AddValue(obj, this);
        registeredOffset = Vector2.zero;
        List<TargetFollower> followers = s_FollowersPerTarget.GetValuesUnchecked(obj);
        for (int i = 0; i < index; i++)
        {
            int next = i + 1;
            registeredOffset += followers[i].queueOffset / 2f;
            registeredOffset += followers[next].queueOffset / 2f;
        }
    }

    private void UnregisterFromTarget(Transform obj)
    {
        // Null is skipped so that callers can pass a cleared target or lastTarget; the remaining
        // followers are repacked to close the gap.
        if (obj != null)
        {
            s_FollowersPerTarget.RemoveValue(obj, this);
            UpdateAllFollowersForTarget(obj);
        }
    }

    public bool isFollowing
    {
        get
        {
            return isFollowingInternal;
        }
        set
        {
            if (value != isFollowingInternal)
            {
                // Update_Internal calls UpdateTarget only when target differs from lastTarget, but
                // while not following it left this target's queue, so re-enabling with the same
                // target must re-register here.
                if (value && target != null && target == lastTarget)
                {
                    UpdateTarget();
                }
                else
                {
                    // Clears the flag so the next not-following frame restarts the wobble from the
                    // current position.
                    isReadyToWobbleWhileNotFollowing = false;
                }
                isFollowingInternal = value;
            }
        }
    }

    public bool isEasingOut
    {
        get
        {
            // An id of -1 means no ease-out tween is running.
            return easeOutTweenId >= 0;
        }
    }

    protected virtual void Start()
    {
        // lastTarget starts null, so the first followed frame runs UpdateTarget and registers with
        // the target.
        lastTarget = null;
        targetLastPos = target != null ? Vector3Extension.ToVector2(target.position) : Vector2.zero;
        targetLastDir = Vector2.zero;
        registeredOffset = Vector2.zero;
        positionWithoutWobble = Vector3Extension.ToVector2(transform.position);
        currentWobble = Vector2.zero;
        easeOutTweenId = -1;
        UpdateWobbleOffset();
        // With lastTarget null the setter takes its else branch, so registration waits for
        // Update_Internal.
        isFollowing = true;
    }

    protected virtual void OnDestroy()
    {
        // Ends any tween first, so its callbacks hear false; both targets are then unregistered,
        // because either one may still hold this follower.
        StopEasingOut();
        UnregisterFromTarget(target);
        UnregisterFromTarget(lastTarget);
    }

    public void EaseOutTo(Vector3 finalTarget, Action<TargetFollower, bool> callback, ETweenFunctions tween = ETweenFunctions.Linear, float time = 1f)
    {
        // Callbacks pile up across calls, and this method does not invoke them when it replaces a
        // running tween. Completion invokes them with true and then clears them, while
        // StopEasingOut invokes them with false.
        easeOutCallback += callback;
        if (easeOutTweenId >= 0)
        {
            Tween.Stop(easeOutTweenId);
        }
        // Starts from the current position; while it runs, Update_Internal skips following and
        // wobble.
        easeOutTweenId = Tween.StartTween(TweenFunctions.GetFunction(tween), UpdateEaseOut, transform.position, finalTarget, time, CompleteEaseOut);
    }

    public void StopEasingOut()
    {
        if (isEasingOut)
        {
            Tween.Stop(easeOutTweenId);
            easeOutTweenId = -1;
            LightfallExtensions.SafeInvoke(easeOutCallback, this, false);
        }
    }

    private void UpdateEaseOut(AbstractTween tween)
    {
        Vector3Tween vectorTween = (Vector3Tween)tween;
        Vector3 position = vectorTween.value;
        // Keeps the current z, so the tween moves the object only in x and y.
        position.z = transform.position.z;
        ScaleForward(position.x - transform.position.x);
        transform.position = position;
    }

    private void CompleteEaseOut(AbstractTween tween)
    {
        // Cleared before the callbacks run, so isEasingOut already reads false inside them.
        easeOutTweenId = -1;
        LightfallExtensions.SafeInvoke(easeOutCallback, this, true);
        easeOutCallback = null;
    }

    /// <summary>
    /// Tries the target's IMovingCharacter first, then a 2D body, then a 3D body found in its
    /// hierarchy, then the position change since last frame. A step of 0.1 over 0.02 s gives 5
    /// units/s; when deltaTime is near zero it returns zero rather than dividing.
    /// </summary>
    private Vector2 GetTargetVelocity(float deltaTime)
    {
        if (targetCharacter != null)
        {
            return targetCharacter.GetVelocity();
        }
        if (targetBody2D != null)
        {
            return targetBody2D.velocity;
        }
        if (targetBody != null)
        {
            return Vector3Extension.ToVector2(targetBody.velocity);
        }
        if (target != null && !LightfallUtilities.IsApproxEqual(deltaTime, 0f, 0.001f))
        {
            return (Vector3Extension.ToVector2(target.position) - targetLastPos) / deltaTime;
        }
        return Vector2.zero;
    }

    /// <summary>
    /// Binds to a new target: caches its velocity sources, restarts the wobble from the current
    /// spot, moves this follower to the end of the target's queue, and resets step tracking.
    /// </summary>
    private void UpdateTarget()
    {
        isReadyToWobbleWhileNotFollowing = false;
        targetBody2D = LightfallExtensions.GetComponentInHierarchy<Rigidbody2D>(target);
        targetBody = LightfallExtensions.GetComponentInHierarchy<Rigidbody>(target);
        targetCharacter = target.GetComponent<IMovingCharacter>();
        positionWithoutWobble = Vector3Extension.ToVector2(transform.position);
        currentWobble = Vector2.zero;
        UpdateWobbleOffset();
        UnregisterFromTarget(lastTarget);
        // Also removed from target, so re-registering with the same target does not add this
        // follower twice.
        UnregisterFromTarget(target);
        RegisterToTarget(target);
        targetLastPos = Vector3Extension.ToVector2(target.position);
        targetLastDir = Vector2.zero;
        lastTarget = target;
    }

    private void UpdateWobbleOffset()
    {
        float time = GetTime();
        // Wobble phase counts from now plus each axis's delay, so the x wobble begins
        // wobbleDelay.x seconds later.
        wobbleOffset = new Vector2(time + wobbleDelay.x, time + wobbleDelay.y);
    }

    private float GetTime()
    {
        // Matches the clock to whichever update loop drives this follower.
        return isFixedUpdate ? Time.fixedTime : Time.time;
    }

    /// <summary>
    /// Exactly one of Update and FixedUpdate drives the follower, chosen by isFixedUpdate.
    /// </summary>
    private void Update()
    {
        if (isFixedUpdate)
        {
            return;
        }
        Update_Internal(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (isFixedUpdate)
        {
            Update_Internal(Time.fixedDeltaTime);
        }
    }

    private void Update_Internal(float deltaTime)
    {
        if (!isFollowing || target == null)
        {
            // Not following or without a target: the follower leaves any queue and can wobble in
            // place.
            UnregisterFromTarget(lastTarget);
            UnregisterFromTarget(target);
            registeredOffset = Vector2.zero;
            if (wobbleWhenNotFollowing && !isEasingOut)
            {
                if (!isReadyToWobbleWhileNotFollowing)
                {
                    // First frame of this state: anchor at the current position and restart the
                    // wobble phase.
                    positionWithoutWobble = Vector3Extension.ToVector2(transform.position);
                    currentWobble = Vector2.zero;
                    UpdateWobbleOffset();
                    isReadyToWobbleWhileNotFollowing = true;
                }
                else
                {
                    // Later frames take off last frame's wobble, so changes made to the transform
                    // by other code are kept and the wobble does not build up.
                    positionWithoutWobble = Vector3Extension.ToVector2(transform.position) - currentWobble;
                }
                ApplyWobble(deltaTime);
                Vector3 wobblePosition = transform.position;
                wobblePosition.x = positionWithoutWobble.x + currentWobble.x;
                wobblePosition.y = positionWithoutWobble.y + currentWobble.y;
                transform.position = wobblePosition;
            }
            return;
        }

        if (target != lastTarget)
        {
            UpdateTarget();
        }
        else
        {
            // Keeps the last step on each axis that was not idle, so the idle side remembers the
            // last real movement.
            Vector2 moved = Vector3Extension.ToVector2(target.position) - targetLastPos;
            if (!LightfallUtilities.IsApproxEqual(moved.x, 0f, IDLE_VELOCITY_TOLERANCE * deltaTime))
            {
                targetLastDir.x = moved.x;
            }
            if (!LightfallUtilities.IsApproxEqual(moved.y, 0f, IDLE_VELOCITY_TOLERANCE * deltaTime))
            {
                targetLastDir.y = moved.y;
            }
        }

        // During an ease-out the tween owns the position; only targetLastPos keeps updating.
        if (!isEasingOut)
        {
            Vector2 velocity = GetTargetVelocity(deltaTime);
            // Each axis is decided on its own, so x can follow while y idles.
            if (LightfallUtilities.IsApproxEqual(velocity.x, 0f, IDLE_VELOCITY_TOLERANCE))
            {
                IdleX(deltaTime);
            }
            else
            {
                FollowTargetX(deltaTime);
            }
            if (LightfallUtilities.IsApproxEqual(velocity.y, 0f, IDLE_VELOCITY_TOLERANCE))
            {
                IdleY(deltaTime);
            }
            else
            {
                FollowTargetY(deltaTime);
            }
            ApplyWobble(deltaTime);
            Vector3 position = transform.position;
            position.x = positionWithoutWobble.x + currentWobble.x;
            position.y = positionWithoutWobble.y + currentWobble.y;
            transform.position = position;
        }

        // Stored after moving, so the next frame's step and its fallback velocity are measured
        // from this frame's target position.
        targetLastPos = Vector3Extension.ToVector2(target.position);
    }

    /// <summary>
    /// Picks a resting spot beside the target, set off by the queue offset plus noMoveZone, and
    /// closes 1/idleDampFactor of the gap per call, whatever deltaTime is. With no remembered
    /// direction the follower stays on its current side; otherwise it sits behind the last
    /// movement, or ahead of it when isReversedX is set. Example: target x 10, offset 0, registered
    /// offset 1, noMoveZone 1, last move to the right gives destination 8, and from 6 it moves 2 /
    /// 50 = 0.04.
    /// </summary>
    private void IdleX(float deltaTime)
    {
        float destination;
        if (LightfallUtilities.IsApproxEqual(targetLastDir.x, 0f, 0.001f))
        {
            float side = positionWithoutWobble.x - (target.position.x + offset.x);
            destination = (isReversedX ? side >= 0f : side < 0f)
                ? target.position.x + offset.x - registeredOffset.x - noMoveZone.x
                : target.position.x + offset.x + registeredOffset.x + noMoveZone.x;
        }
        else
        {
            destination = (isReversedX ? targetLastDir.x >= 0f : targetLastDir.x < 0f)
                ? target.position.x + offset.x + registeredOffset.x + noMoveZone.x
                : target.position.x + offset.x - registeredOffset.x - noMoveZone.x;
        }

        float diff = destination - positionWithoutWobble.x;
        // Snaps to the destination once close, since moving a fixed fraction of the gap would
        // otherwise never quite reach it.
        if (Mathf.Abs(diff) < closeEnoughDampDistance)
        {
            positionWithoutWobble.x = destination;
        }
        else
        {
            positionWithoutWobble.x += diff / idleDampFactor;
        }
        // Turns the follower toward its destination.
        ScaleForward(diff);
    }

    /// <summary>
    /// Same rule as IdleX, applied to y, and it never changes the follower's facing.
    /// </summary>
    private void IdleY(float deltaTime)
    {
        float destination;
        if (LightfallUtilities.IsApproxEqual(targetLastDir.y, 0f, 0.001f))
        {
            float side = positionWithoutWobble.y - (target.position.y + offset.y);
            destination = (isReversedY ? side >= 0f : side < 0f)
                ? target.position.y + offset.y - registeredOffset.y - noMoveZone.y
                : target.position.y + offset.y + registeredOffset.y + noMoveZone.y;
        }
        else
        {
            destination = (isReversedY ? targetLastDir.y >= 0f : targetLastDir.y < 0f)
                ? target.position.y + offset.y + registeredOffset.y + noMoveZone.y
                : target.position.y + offset.y - registeredOffset.y - noMoveZone.y;
        }

        float diff = destination - positionWithoutWobble.y;
        if (Mathf.Abs(diff) < closeEnoughDampDistance)
        {
            positionWithoutWobble.y = destination;
        }
        else
        {
            positionWithoutWobble.y += diff / idleDampFactor;
        }
    }

    /// <summary>
    /// Moves by a share of the target's step this frame. Normal mode only moves while the target
    /// heads away from the follower and the follower is outside noMoveZone; inside maxDist the
    /// share rises from 0 at noMoveZone to 1 at maxDist. With maxDist 6, noMoveZone 1 and distance
    /// 3.5 the share is 0.5. Reversed mode runs ahead toward a far limit maxDist beyond the target.
    /// </summary>
    private void FollowTargetX(float deltaTime)
    {
        float delta = target.position.x - targetLastPos.x;
        if (isReversedX)
        {
            float farLimit = target.position.x + offset.x;
            float nearLimit = farLimit;
            if (delta > 0f)
            {
                farLimit += maxDist.x;
                nearLimit += registeredOffset.x + noMoveZone.x;
            }
            else
            {
                farLimit -= maxDist.x;
                nearLimit -= registeredOffset.x + noMoveZone.x;
            }
            float toFar = farLimit - positionWithoutWobble.x;
            float absToFar = Mathf.Abs(toFar);
            // Past the far limit the share falls from 0.9 at the limit to 0 once the follower is
            // noMoveZone beyond it.
            if (toFar < 0f == delta > 0f)
            {
                float modifier = Mathf.Clamp((noMoveZone.x - absToFar) / noMoveZone.x, 0f, MAX_REVERSE_MOVEMENT_MODIFIER_ABOVE_MAX_DIST);
                positionWithoutWobble.x += delta * modifier;
            }
            else
            {
                // Short of the far limit the share is 1 plus the distance to it over the span
                // between the limits, clamped to 1.01–2; with maxDist 6, noMoveZone 1 and no queue
                // offset, the near limit gives 1 + 5 / 5 = 2.
                float modifier = Mathf.Clamp(1f + absToFar / Mathf.Abs(farLimit - nearLimit), MIN_MOVEMENT_MODIFIER_ABOVE_MAX_DIST, MAX_MOVEMENT_MODIFIER);
                positionWithoutWobble.x += delta * modifier;
            }
        }
        else
        {
            float targetX = target.position.x + offset.x;
            if (delta > 0f)
            {
                targetX -= registeredOffset.x;
            }
            else
            {
                targetX += registeredOffset.x;
            }
            float dist = targetX - positionWithoutWobble.x;
            float absDist = Mathf.Abs(dist);
            // True when the target moves toward the follower or the follower is within noMoveZone
            // of the spot, so the follower holds still.
            if (dist > 0f == delta < 0f || LightfallUtilities.IsApproxEqual(absDist, 0f, noMoveZone.x))
            {
                return;
            }
            if (absDist > maxDist.x)
            {
                float modifier = Mathf.Clamp(1f + (absDist - maxDist.x) / (maxDist.x * SLOW_DOWN_DIST_MODIFIER), MIN_MOVEMENT_MODIFIER_ABOVE_MAX_DIST, MAX_MOVEMENT_MODIFIER);
                positionWithoutWobble.x += modifier * delta;
            }
            else
            {
                float modifier = Mathf.Clamp01((absDist - noMoveZone.x) / (maxDist.x - noMoveZone.x));
                positionWithoutWobble.x += modifier * delta;
            }
        }
        ScaleForward(delta);
    }

    /// <summary>
    /// Same scheme as FollowTargetX, applied to y, without changing facing.
    /// </summary>
    private void FollowTargetY(float deltaTime)
    {
        float delta = target.position.y - targetLastPos.y;
        if (isReversedY)
        {
            float farLimit = target.position.y + offset.y;
            float nearLimit = farLimit;
            if (delta > 0f)
            {
                farLimit += maxDist.y;
                nearLimit += registeredOffset.y + noMoveZone.y;
            }
            else
            {
                farLimit -= maxDist.y;
                nearLimit -= registeredOffset.y + noMoveZone.y;
            }
            float toFar = farLimit - positionWithoutWobble.y;
            float absToFar = Mathf.Abs(toFar);
            if (toFar < 0f == delta > 0f)
            {
                float modifier = Mathf.Clamp((noMoveZone.y - absToFar) / noMoveZone.y, 0f, MAX_REVERSE_MOVEMENT_MODIFIER_ABOVE_MAX_DIST);
                positionWithoutWobble.y += delta * modifier;
            }
            else
            {
                // On y the share is only the distance to the far limit over the span, clamped to
                // 1.01–2.
                float modifier = Mathf.Clamp(absToFar / Mathf.Abs(farLimit - nearLimit), MIN_MOVEMENT_MODIFIER_ABOVE_MAX_DIST, MAX_MOVEMENT_MODIFIER);
                positionWithoutWobble.y += delta * modifier;
            }
        }
        else
        {
            float targetY = target.position.y + offset.y;
            if (delta > 0f)
            {
                targetY -= registeredOffset.y;
            }
            else
            {
                targetY += registeredOffset.y;
            }
            float dist = targetY - positionWithoutWobble.y;
            float absDist = Mathf.Abs(dist);
            if (dist > 0f == delta < 0f || LightfallUtilities.IsApproxEqual(absDist, 0f, noMoveZone.y))
            {
                return;
            }
            if (absDist > maxDist.y)
            {
                float modifier = Mathf.Clamp(1f + (absDist - maxDist.y) / (maxDist.y * SLOW_DOWN_DIST_MODIFIER), MIN_MOVEMENT_MODIFIER_ABOVE_MAX_DIST, MAX_MOVEMENT_MODIFIER);
                positionWithoutWobble.y += modifier * delta;
            }
            else
            {
                float modifier = Mathf.Clamp01((absDist - noMoveZone.y) / (maxDist.y - noMoveZone.y));
                positionWithoutWobble.y += modifier * delta;
            }
        }
    }

    /// <summary>
    /// Each axis follows sin(pi * elapsed / wobbleDuration) * wobbleStrength, a wave with a period
    /// of twice wobbleDuration. The wobble is zero before the delay ends, and zero when strength or
    /// duration is near zero, which also avoids a division by zero. Example: duration 2, strength
    /// 0.5 and 1 s elapsed give sin(pi/2) * 0.5 = 0.5.
    /// </summary>
    private void ApplyWobble(float deltaTime)
    {
        float time = GetTime();
        if (LightfallUtilities.IsApproxEqual(wobbleStrength.x, 0f, 0.001f) || LightfallUtilities.IsApproxEqual(wobbleDuration.x, 0f, 0.001f))
        {
            currentWobble.x = 0f;
        }
        else
        {
            float elapsedX = time - wobbleOffset.x;
            if (elapsedX < 0f)
            {
                currentWobble.x = 0f;
            }
            else
            {
                currentWobble.x = Mathf.Sin(elapsedX * HALF_CIRCLE / wobbleDuration.x) * wobbleStrength.x;
            }
        }

        if (LightfallUtilities.IsApproxEqual(wobbleStrength.y, 0f, 0.001f) || LightfallUtilities.IsApproxEqual(wobbleDuration.y, 0f, 0.001f))
        {
            currentWobble.y = 0f;
        }
        else
        {
            float elapsedY = time - wobbleOffset.y;
            if (elapsedY < 0f)
            {
                currentWobble.y = 0f;
            }
            else
            {
                currentWobble.y = Mathf.Sin(elapsedY * HALF_CIRCLE / wobbleDuration.y) * wobbleStrength.y;
            }
        }
    }

    /// <summary>
    /// Mirrors the x scale so the object faces along xDelta. When isFacingLeftByDefault is set, a
    /// positive scale faces left, so moving right flips a positive scale and moving left flips a
    /// negative one. Repeated steps in one direction therefore flip it only once.
    /// </summary>
    private void ScaleForward(float xDelta)
    {
        if (doScaleForward && !LightfallUtilities.IsApproxEqual(xDelta, 0f, 0.001f))
        {
            bool isScaleNegative = transform.localScale.x < 0f;
            bool flip;
            if (xDelta < 0f)
            {
                flip = isFacingLeftByDefault ? isScaleNegative : !isScaleNegative;
            }
            else
            {
                flip = isFacingLeftByDefault ? !isScaleNegative : isScaleNegative;
            }

            if (flip)
            {
                Vector3 scale = transform.localScale;
                scale.x = -scale.x;
                transform.localScale = scale;
            }
        }
    }
}
