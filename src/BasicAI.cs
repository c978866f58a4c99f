/*
 * Supplies AI characters built on NavigationBody with shared spatial checks: reaching a point or
 * rotation within a tolerance, distance measured along one line, picking the nearest of several
 * transforms, and facing read from the sign of localScale.x. Line of sight to the
 * Singletons.noxController character casts from this body's collider center to that character's
 * collider center through NavData.Instance.RaycastAll. It keeps the first hit FindNonSelfHit
 * accepts, then judges whether that hit belongs to the target. Subclasses must supply IsGoingLeft;
 * IsGoingRight is its negation.
 */
using UnityEngine;
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;

[RequireComponent(typeof(Collider2D))]
public abstract class BasicAI : NavigationBody
{
    [Header("AI")]
    [SerializeField]
    protected LayerMask visionMask = -1;
    [SerializeField]
    protected float closeEnoughDistance = 1f;
    [SerializeField]
    protected float closeEnoughAngle = 2.5f;
    [SerializeField]
    protected float movementCastRadius = 2f;
    [SerializeField]
    protected bool facesLeftByDefault = false;

    /// <summary>
    /// Hit list shared by every line-of-sight check: it is passed by ref to RaycastAll and then
    /// scanned by FindNonSelfHit.
    /// </summary>
    private List<NavRaycastHit> aiHits;

    protected abstract bool IsGoingLeft();

    protected bool IsAt(Vector3 target)
    {
        return IsAt(target, closeEnoughDistance);
    }

    protected bool IsAt(Vector3 target, float tolerance)
    {
        // The clamp matters because the tolerance is squared below; without it, -2 would square to
        // 4 and accept points 2 units away.
        if(tolerance < 0f)
        {
            tolerance = 0f;
        }
        // Compares squared distances to avoid a square root; with tolerance 1 and an offset of
        // (0.6, 0.8), 0.36 + 0.64 = 1.0 still passes.
        return LightfallUtilities.SqDistanceXY(transform.position, target).IsApproxOrLess(tolerance*tolerance);
    }

    protected bool IsRotation(Quaternion target)
    {
        return IsRotation(target, closeEnoughAngle);
    }

    protected bool IsRotation(Quaternion target, float tolerance)
    {
        if(tolerance < 0f)
        {
            tolerance = 0f;
        }
        // Quaternion.Angle is never negative, so a clamped tolerance of 0 accepts only rotations
        // with no measurable angle between them.
        return (Quaternion.Angle(transform.rotation, target) <= tolerance);
    }

    protected bool IsAtAlongLine(Vector3 target, Vector3 normalizedLineDirection)
    {
        return IsAtAlongLine(target, normalizedLineDirection, closeEnoughDistance);
    }

    /// <summary>
    /// Only the component of the offset along the line counts, and sideways offset is ignored; a
    /// target 3 right and 5 up with direction (1,0,0) measures 3. The direction must be unit
    /// length, since (2,0,0) would report 6.
    /// </summary>
    protected bool IsAtAlongLine(Vector3 target, Vector3 normalizedLineDirection, float tolerance)
    {
        if(tolerance < 0f)
        {
            tolerance = 0f;
        }
        Vector3 od = target - transform.position;
        // Dropping z keeps depth differences out of the dot product when the direction has a z
        // component.
        od.z = 0f;
        float distanceAlongLine = Vector3.Dot(od, normalizedLineDirection);
        return(Mathf.Abs(distanceAlongLine).IsApproxOrLess(tolerance));
    }

    public Transform Nearest(params Transform[] tr)
    {
        return Nearest(out float _, tr);
    }

    /// <summary>
    /// Uses planar squared distances and skips null entries. Ties keep the earlier entry because
    /// the test is strict. A null or empty array returns null with sqDistance left at
    /// float.MaxValue. If every entry is null, index stays 0, so tr[0] (null) is returned with the
    /// same distance.
    /// </summary>
    public Transform Nearest(out float sqDistance, params Transform[] tr)
    {
        sqDistance = float.MaxValue;
        if(tr != null && tr.Length > 0)
        {
            Vector2 pos = transform.position.ToVector2();
            int index = 0;
            for(int i = 0; i < tr.Length; ++i)
            {
                if(tr[i] == null)
                {
                    continue;
                }
                float dist = LightfallUtilities.SqDistance(pos, tr[i].position.ToVector2());
                if(dist < sqDistance)
                {
                    sqDistance = dist;
                    index = i;
                }
            }
            return tr[index];
        }
        return null;
    }

    protected bool IsFacingLeft()
    {
        // A scale of exactly 0 counts as facing left when facesLeftByDefault is set and as facing
        // right otherwise.
        return (facesLeftByDefault) ? (transform.localScale.x >= 0f) : (transform.localScale.x < 0f);
    }

    protected bool IsFacingRight()
    {
        return !IsFacingLeft();
    }

    protected bool IsGoingRight()
    {
        return !IsGoingLeft();
    }

    /// <summary>
    /// Returns the first hit in array order with a collider that is neither this body's cached
    /// collider nor a trigger. With no such hit it returns a default RaycastHit2D, whose collider
    /// is null.
    /// </summary>
    protected virtual RaycastHit2D FindNonSelfHit(RaycastHit2D[] hits)
    {
        if(hits != null)
        {
            for(int i = 0; i < hits.Length; ++i)
            {
                RaycastHit2D hit = hits[i];
                if(hit.collider != null && hit.collider != cachedCollider && !hit.collider.isTrigger)
                {
                    return hit;
                }
            }
        }
        return new RaycastHit2D();
    }

    /// <summary>
    /// Physics hits are filtered as in the array overload. Non-physics hits are skipped when their
    /// transform is under this one per IsParentOf. With no match it returns a new NavRaycastHit.
    /// </summary>
    protected virtual NavRaycastHit FindNonSelfHit(List<NavRaycastHit> hits)
    {
        if(hits != null)
        {
            for(int i = 0; i < hits.Count; ++i)
            {
                NavRaycastHit hit = hits[i];
                if(hit.hasHit)
                {
                    if(hit.isPhysicsHit)
                    {
                        if(hit.collider != cachedCollider && !hit.collider.isTrigger)
                        {
                            return hit;
                        }
                    }
                    else
                    {
                        if(!transform.IsParentOf(hit.transform))
                        {
                            return hit;
                        }
                    }
                }
            }
        }
        return new NavRaycastHit();
    }

    protected float GetCastRadius()
    {
        // The pattern match checks only the type; the extra != null uses Unity's overloaded
        // comparison so a destroyed collider falls back to movementCastRadius. The 0.001 margin
        // widens the cast slightly beyond the collider's own unscaled radius.
        if(cachedCollider is CircleCollider2D circleCollider && circleCollider != null)
        {
            return circleCollider.radius + 0.001f;
        }
        return movementCastRadius;
    }

    protected Vector2 GetColliderOffset()
    {
        return (cachedCollider != null) ? cachedCollider.offset : Vector2.zero;
    }

    protected bool HasLineOfSigntOnNox()
    {
        return HasLineOfSigntOnNox(out Vector2 _);
    }

    protected NavRaycastHit CheckLineOfSightWithNox()
    {
        return CheckLineOfSightWithNox(out Vector2 _);
    }

    protected bool HasLineOfSigntOnNox(out Vector2 toNox)
    {
        // No hit means the path is clear. A physics hit counts only if tagged "Player", and any
        // other hit only if its transform is at or under the Nox controller's transform.
        NavRaycastHit nhit = CheckLineOfSightWithNox(out toNox);
        if(nhit.hasHit)
        {
            if(nhit.isPhysicsHit)
            {
                if(!nhit.collider.CompareTag("Player"))
                {
                    return false;
                }
            }
            else if(!nhit.transform.IsChildOf(Singletons.noxController.transform))
            {
                return false;
            }
        }
        return true;
    }

    protected NavRaycastHit CheckLineOfSightWithNox(out Vector2 toNox)
    {
        // Starting from the bounds center rather than the pivot makes the ray leave from the body
        // itself even when the collider is offset.
        Vector2 origin = (cachedCollider != null) ? cachedCollider.bounds.center.ToVector2() : transform.position.ToVector2();
        Vector2 noxPosition = Singletons.noxController.cachedCollider.bounds.center.ToVector2();
        toNox = noxPosition - origin;
        // The small margin keeps rounding from ending the ray just short of the target's center.
        NavData.Instance.RaycastAll(ref aiHits, origin, toNox, toNox.magnitude + 0.001f, visionMask.value, drawOverlaps);
        return FindNonSelfHit(aiHits);
    }
}
