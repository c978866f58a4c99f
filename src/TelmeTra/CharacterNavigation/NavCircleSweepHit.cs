using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// Where a swept circle first touches an outline edge: the edge's start point, the contact as a
    /// point of the circle (world holds the contact itself), the contact normal and the squared
    /// distance travelled. The default value is no hit.
    /// </summary>
    public struct NavCircleSweepHit
    {
        public bool hasHit;
        public NavPoint nav;
        public CircleLocalSpacePoint point;
        public Vector2 normal;
        public float sqDistance;

        public NavCircleSweepHit(NavPoint nav, CircleLocalSpacePoint point, Vector2 normal, float sqDistance)
        {
            this.hasHit = nav != null;
            this.nav = nav;
            this.point = point;
            this.normal = normal;
            this.sqDistance = sqDistance;
        }
    }
}
