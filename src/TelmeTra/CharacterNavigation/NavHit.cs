using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// Where a line crosses an outline edge: the edge's start point and the crossing. The default
    /// value is no hit.
    /// </summary>
    public struct NavHit
    {
        public bool hasHit;
        public NavPoint navPoint;
        public Vector2 point;

        public NavHit(NavPoint navPoint, Vector2 point)
        {
            this.hasHit = navPoint != null;
            this.navPoint = navPoint;
            this.point = point;
        }
    }
}
