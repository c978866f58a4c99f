using UnityEngine;

namespace Camera2D
{
    /// <summary>
    /// Keeps a point trailing the actor within radius and reports blocked whenever the actor plus
    /// offset is farther than radius from it.
    /// </summary>
    public class SphereBlocker : AbstractBlocker
    {
        private Vector3 position;

        public float radius;
        public Vector3 offset;
        public Actor actor;
        public bool drawGizmos = true;

        // Update is called once per frame
        void Update()
        {
            // Target position is the actor position plus offset
            Vector3 target = actor.transform.position + offset;
            // Distance is measured from the same actor plus offset target the point moves toward.
            float distance = Vector3.Distance(target, position);

            if (distance > radius)
            {
                // Move towards the target by the amount we're out of bounds
                position += (target - position).normalized * (distance - radius);
            }
        }

        // Gets if you are blocking us
        public override BlockedInfo IsBlocked(AbstractCameraTarget target)
        {
            BlockedInfo info = new BlockedInfo();
            // Fallback is the unchanged requested position, so this blocker only flags the block;
            // CameraTarget decides the response.
            info.fallbackPosition = target.nextPosition;

            float distance = Vector3.Distance(actor.transform.position + offset, position);
            info.isBlocked = distance > radius;

            return info;
        }
    }

}
