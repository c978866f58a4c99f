/*
 * Moves a GameObject only where its collider's nav checks allow, and offers overlap and cast
 * queries built on NavData.Instance. MoveTo takes the circle path or the box path by
 * isColliderCircular: it gathers grid cells covering start and end, collects their nav points,
 * sweeps the shape along the move, then tests overlap at the destination, then optionally tests
 * containment in an area. The first check that fails raises its event and returns false; otherwise
 * the transform is set to the target. Awake fills cachedCollider, which every method checks for
 * null, and the scratch lists are cleared before each reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    public class NavigationBody : MonoBehaviour
    {
        [Header("Navigation Body")]
        public bool isColliderCircular = true;

        /// <summary>
        /// When set, Start overwrites isColliderCircular from the collider's type, so a value set
        /// in the inspector is replaced.
        /// </summary>
        [SerializeField]
        private bool autoResolveColliderShape = true;

        public bool checkContainment;
        public bool drawOverlaps = true;
        public bool drawSweeps = true;

        /// <summary>
        /// Scratch buffers reused by MoveTo and the query methods to avoid allocating per call;
        /// their contents hold only for the call that filled them.
        /// </summary>
        private List<int> aabbOverlapGridCells;
        private List<NavPoint> aabbOverlapPoints;
        private List<int> circleOverlapGridCells;
        private List<NavPoint> circleOverlapPoints;
        private List<NavAABBOverlapHit> aabbOverlaps;
        private List<NavCircleOverlapHit> circleOverlaps;
        private List<NavArea> uniqueAreas;

        public event Action<NavAABBSweepHit> onAABBHit;
        public event Action<NavCircleSweepHit> onCircleHit;
        public event Action<List<NavAABBOverlapHit>> onAABBOverlap;
        public event Action<List<NavCircleOverlapHit>> onCircleOverlap;
        public event Action<NavArea> onFullyInsideArea;

        public Collider2D cachedCollider { get; protected set; }

        protected virtual void Awake()
        {
            cachedCollider = GetComponent<Collider2D>();
        }

        protected virtual void Start()
        {
            if (autoResolveColliderShape && cachedCollider != null)
            {
                // UnityEngine.Object converts to bool as not-null-and-alive, so this is true only
                // for a CircleCollider2D.
                isColliderCircular = cachedCollider as CircleCollider2D;
            }
        }

        /// <summary>
        /// Allocating here keeps every scratch list non-null for all methods, whatever order Unity
        /// calls Awake and Start in.
        /// </summary>
        public NavigationBody()
        {
            aabbOverlapGridCells = new List<int>();
            aabbOverlapPoints = new List<NavPoint>();
            circleOverlapGridCells = new List<int>();
            circleOverlapPoints = new List<NavPoint>();
            aabbOverlaps = new List<NavAABBOverlapHit>();
            circleOverlaps = new List<NavCircleOverlapHit>();
            uniqueAreas = new List<NavArea>();
        }

        /// <summary>
        /// Returns true only when the transform ends at newPosition; a false return after a sweep
        /// hit has still moved the body partway.
        /// </summary>
        public bool MoveTo(Vector2 newPosition)
        {
            if (cachedCollider == null)
            {
                // Without a collider there is nothing to test, so the move is applied unchecked.
                transform.position = newPosition;
                return true;
            }

            // Full displacement, not normalized: from (1,2) to (4,6) it is (3,4).
            Vector2 moveDirection = newPosition - transform.position.ToVector2();

            if (isColliderCircular)
            {
                LightFallRect bounds = cachedCollider.bounds;

                // The circle is centred on the collider bounds with the larger bounds side as
                // radius, so a 2 by 1 box gives radius 2.
                Circle c = new Circle(bounds.center, Mathf.Max(bounds.width, bounds.height));
                LightFallRect locationBounds = bounds;

                circleOverlapGridCells.Clear();
                // Grow the query rect to also cover the circle at its destination, so points at
                // either end of the move fall in the gathered cells.
                locationBounds.Encapsulate(new Circle(c.center + moveDirection, c.radius).GetBounds());
                NavData.Instance.GetGridCellsFromRect(locationBounds, circleOverlapGridCells);
                circleOverlapPoints.Clear();
                NavData.Instance.GetNavPointsForGridCells(circleOverlapGridCells, circleOverlapPoints);

                // The sweep runs against every gathered point; the activity filter applies only to
                // the later overlap test.
                if (NavData.Instance.CircleSweepAgainstPoints(c, moveDirection, circleOverlapPoints, out NavCircleSweepHit sweepHit, drawSweeps))
                {
                    // Move only by the offset toward the hit point rather than to newPosition,
                    // then report the hit to listeners and to the hit point's area.
                    Vector2 addedOffset = LightfallUtilities.OffsetFromColliderToHitTarget(
                        c, sweepHit.point);

                    transform.position += addedOffset.ToVector3();
                    onCircleHit.SafeInvoke(sweepHit);
                    sweepHit.nav.area.PropagateHit(this, sweepHit);

                    return false;
                }
                else
                {
                    circleOverlaps.Clear();
                    // Shift the circle to the destination so the overlap test checks where the
                    // body would end up.
                    c.center += moveDirection;
                    // Keep only non-null, active, currently movable points; the containment pass
                    // below also reads this filtered list, so only their areas are considered.
                    circleOverlapPoints.RemoveAll(np => np == null || !np.isActive || !np.isCurrentlyMovable);

                    if (NavData.Instance.CircleOverlapAgainstPoints(c, circleOverlapPoints, ref circleOverlaps, 0f, drawOverlaps))
                    {
                        onCircleOverlap.SafeInvoke(circleOverlaps);
                        return false;
                    }
                    else
                    {
                        if (checkContainment)
                        {
                            //if we make it this far, we first check if we will be fully contained by an area's
                            //collider. if one is found, we pass the area on via an event. if nothing is found
                            //then we can just move to the desired position
                            uniqueAreas.Clear();

                            for (int i = 0; i < circleOverlapPoints.Count; ++i)
                            {
                                // Several points can share an area; deduplicating tests each
                                // polygon once.
                                uniqueAreas.AddIfUnique(circleOverlapPoints[i].area);
                            }

                            for (int i = 0; i < uniqueAreas.Count; ++i)
                            {
                                ComplexPolygon polygon = uniqueAreas[i].polygon;

                                // The radius is passed squared: radius 0.5 gives 0.25.
                                if (polygon.ContainsButNotOnEdge(c.center, c.radius * c.radius))
                                {
                                    // Only the first containing area is reported, in the order
                                    // areas were first seen.
                                    onFullyInsideArea.SafeInvoke(uniqueAreas[i]);
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                LightFallRect bounds = cachedCollider.bounds;

                aabbOverlapGridCells.Clear();
                // Query cells from the bounds of the swept polygon built from the box and
                // moveDirection, the box counterpart of the circle's encapsulated rect.
                LightFallRect expanded = NavData.Instance.GetAABBSweepingPolygonCCW(bounds, moveDirection).GetBounds();
                NavData.Instance.GetGridCellsFromRect(expanded, aabbOverlapGridCells);
                aabbOverlapPoints.Clear();
                NavData.Instance.GetNavPointsForGridCells(aabbOverlapGridCells, aabbOverlapPoints);

                if (NavData.Instance.AABBSweepAgainstPoints(
                    bounds, moveDirection, aabbOverlapPoints, out NavAABBSweepHit sweepHit, drawSweeps))
                {
                    // As in the circle branch, the body stops at the offset toward the hit instead
                    // of reaching newPosition.
                    Vector2 addedOffset = LightfallUtilities.OffsetFromColliderToHitTarget(
                        bounds, sweepHit.point);

                    transform.position += addedOffset.ToVector3();
                    onAABBHit.SafeInvoke(sweepHit);
                    sweepHit.nav.area.PropagateHit(this, sweepHit);

                    return false;
                }
                else
                {
                    aabbOverlaps.Clear();
                    // Move the local bounds to the destination for the overlap test.
                    bounds.Translate(moveDirection);
                    aabbOverlapPoints.RemoveAll(np => np == null || !np.isActive || !np.isCurrentlyMovable);

                    if (NavData.Instance.AABBOverlapAgainstPoints(bounds, aabbOverlapPoints, ref aabbOverlaps, 0f, drawOverlaps))
                    {
                        onAABBOverlap.SafeInvoke(aabbOverlaps);
                        return false;
                    }
                    else
                    {
                        if (checkContainment)
                        {
                            //if we make it this far, we first check if we will be fully contained by an area's
                            //collider. if one is found, we pass the area on via an event. if nothing is found
                            //then we can just move to the desired position
                            uniqueAreas.Clear();

                            for (int i = 0; i < aabbOverlapPoints.Count; ++i)
                            {
                                uniqueAreas.AddIfUnique(aabbOverlapPoints[i].area);
                            }

                            for (int i = 0; i < uniqueAreas.Count; ++i)
                            {
                                ComplexPolygon polygon = uniqueAreas[i].polygon;

                                // Unlike the circle branch, containment here compares against the
                                // polygon's bounding rect, not the polygon itself, so a box
                                // outside the polygon but inside its rect still counts.
                                if (polygon.GetBounds().Contains(bounds, 0f))
                                {
                                    onFullyInsideArea.SafeInvoke(uniqueAreas[i]);
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when there was no sweep hit, no overlap, and no containing area, or
            // containment checks are off.
            transform.position = newPosition;

            return true;
        }

        /// <summary>
        /// With no collider this returns false before touching overlaps, so a null list stays null;
        /// otherwise the list is created or cleared and filled by AABBOverlapTest, which also
        /// receives the scratch cell and point lists by ref.
        /// </summary>
        public bool AABBOverlaps(ref List<NavAABBOverlapHit> overlaps)
        {
            if (cachedCollider == null)
            {
                return false;
            }

            if (overlaps == null)
            {
                overlaps = new List<NavAABBOverlapHit>();
            }
            else
            {
                overlaps.Clear();
            }

            return NavData.Instance.AABBOverlapTest(
                cachedCollider.bounds.ToRect(),
                ref aabbOverlapGridCells,
                ref aabbOverlapPoints,
                ref overlaps,
                0f,
                drawOverlaps
            );
        }

        public bool CircleOverlaps(ref List<NavCircleOverlapHit> overlaps)
        {
            if (cachedCollider == null)
            {
                return false;
            }

            if (overlaps == null)
            {
                overlaps = new List<NavCircleOverlapHit>();
            }
            else
            {
                overlaps.Clear();
            }

            // Same circle as MoveTo: centred on the bounds with the larger side as radius.
            Rect rect = cachedCollider.bounds.ToRect();

            //Test for any overlapping surfaces/obstacles
            return NavData.Instance.CircleOverlapTest(
                new Circle(rect.center, Mathf.Max(rect.width, rect.height)),
                ref circleOverlapGridCells,
                ref circleOverlapPoints,
                ref overlaps,
                0f,
                drawOverlaps
            );
        }

        /// <summary>
        /// Only the list matching the collider shape is filled; the other is left as passed.
        /// </summary>
        public bool Overlaps(ref List<NavCircleOverlapHit> circleOverlaps, ref List<NavAABBOverlapHit> aabbOverlaps)
        {
            if (isColliderCircular)
            {
                return CircleOverlaps(ref circleOverlaps);
            }

            return AABBOverlaps(ref aabbOverlaps);
        }

        /// <summary>
        /// Same as the layered overload with layers set to -1.
        /// </summary>
        public bool RayCastTo(Vector2 newPosition, ref List<NavRaycastHit> hits)
        {
            return RayCastTo(newPosition, -1, ref hits);
        }

        public bool RayCastTo(Vector2 newPosition, int layers, ref List<NavRaycastHit> hits)
        {
            if (cachedCollider == null)
            {
                return false;
            }

            if (hits == null)
            {
                hits = new List<NavRaycastHit>();
            }
            else
            {
                hits.Clear();
            }

            // Direction comes from the transform position, but the ray starts at the collider
            // bounds centre, which can differ if the collider is offset.
            Vector2 moveDirection = newPosition - transform.position.ToVector2();
            float rayDistance = moveDirection.magnitude;

            //cast to self not allowed
            if (LightfallUtilities.IsApproxOrLess(rayDistance, 0))
            {
                // A zero-length or near-zero move returns false with hits already cleared.
                return false;
            }

            // Normalize by the computed length: moveDirection (3,4) gives distance 5 and direction
            // (0.6,0.8).
            Vector2 raydirection = moveDirection / rayDistance;
            Rect bounds = cachedCollider.bounds.ToRect();

            return NavData.Instance.RaycastAll(ref hits, bounds.center, raydirection, rayDistance, layers, drawOverlaps);
        }

        public bool CircleCastTo(Vector2 newPosition, ref List<NavRaycastHit> hits)
        {
            return CircleCastTo(newPosition, -1, ref hits);
        }

        public bool CircleCastTo(Vector2 newPosition, int layers, ref List<NavRaycastHit> hits)
        {
            if (cachedCollider == null)
            {
                return false;
            }

            if (hits == null)
            {
                hits = new List<NavRaycastHit>();
            }
            else
            {
                hits.Clear();
            }

            Vector2 moveDirection = newPosition - transform.position.ToVector2();
            float rayDistance = moveDirection.magnitude;

            //cast to self not allowed
            if (LightfallUtilities.IsApproxOrLess(rayDistance, 0))
            {
                return false;
            }

            Vector2 raydirection = moveDirection / rayDistance;
            Rect bounds = cachedCollider.bounds.ToRect();
            // The cast circle uses the larger bounds side as radius, matching MoveTo.
            Circle circle = new Circle(bounds.center, Mathf.Max(bounds.width, bounds.height));

            return NavData.Instance.CircleCastAll(ref hits, circle, raydirection, rayDistance, layers, drawOverlaps);
        }
    }
}
