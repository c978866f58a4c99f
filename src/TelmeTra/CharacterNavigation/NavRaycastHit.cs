using UnityEngine;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// A cast hit from either source: an outline edge (nav, the edge's transform, no collider) or a
    /// Physics2D hit (collider and its transform). sqDistance is the squared distance from the cast
    /// origin for both, so they sort together. The default value is no hit.
    /// </summary>
    public struct NavRaycastHit
    {
        public bool hasHit;
        public bool isPhysicsHit;
        public NavPoint nav;
        public Collider2D collider;
        public Transform transform;
        public Vector2 point;
        public float sqDistance;

        public NavRaycastHit(RaycastHit2D hit)
        {
            this.hasHit = hit.collider != null;
            this.isPhysicsHit = true;
            this.nav = null;
            this.collider = hit.collider;
            this.transform = hit.collider != null ? hit.collider.transform : null;
            this.point = hit.point;
            this.sqDistance = hit.distance * hit.distance;
        }

        public NavRaycastHit(NavPoint nav, Vector2 point, float sqDistance)
        {
            this.hasHit = nav != null;
            this.isPhysicsHit = false;
            this.nav = nav;
            this.collider = null;
            this.transform = nav != null ? nav.transform : null;
            this.point = point;
            this.sqDistance = sqDistance;
        }
    }
}
