using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// Where a swept box first touches an outline edge: the edge's start point, the contact as a
    /// point of the box (world holds the contact itself), the edge normal and the squared distance
    /// travelled. The default value is no hit.
    /// </summary>
    public struct NavAABBSweepHit
    {
        public bool hasHit;
        public NavPoint nav;
        public RectLocalSpacePoint point;
        public Vector2 normal;
        public float sqDistance;

        public NavAABBSweepHit(NavPoint nav, RectLocalSpacePoint point, Vector2 normal, float sqDistance)
        {
            this.hasHit = nav != null;
            this.nav = nav;
            this.point = point;
            this.normal = normal;
            this.sqDistance = sqDistance;
        }

        /// <summary>
        /// The edge from nav to its next point, at their current positions.
        /// </summary>
        public LineSegment GetNavLine()
        {
            return new LineSegment(nav.position, nav.GetNext().position, false);
        }

        /// <summary>
        /// Takes the normal again from the edge, after nav was changed or its area moved.
        /// </summary>
        public void CalculateNormal()
        {
            normal = GetNavLine().normal;
        }

        public void CalculateNormal(out LineSegment line)
        {
            line = GetNavLine();
            normal = line.normal;
        }
    }
}
