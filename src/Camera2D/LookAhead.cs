using UnityEngine;

namespace Camera2D
{
    public partial class LookAhead : AbstractOffseter
    {
        private Vector2 lookDirection;
        private Vector2 lastActorPosition;
        private bool hasLastActorPosition;

        /// <summary>
        /// Leads the camera ahead of the actor in the direction it moves. The speeds are distances
        /// per call, and the target calls its offseters once per FixedUpdate: moving grows the
        /// distance by expandSpeed up to maxDistanceAhead, standing still shrinks it by
        /// retractSpeed. Turning back first retracts to nothing before growing the other way, so
        /// the look-ahead never jumps across the actor.
        /// </summary>
        public override bool Offset(AbstractCameraTarget target, out Vector2 offset)
        {
            offset = Vector2.zero;
            if (target.actor == null)
            {
                return false;
            }

            Vector2 actorPosition = target.actor.transform.position.ToVector2();
            // The first call has no previous position, so it counts as standing still.
            Vector2 movement = hasLastActorPosition ? (actorPosition - lastActorPosition) : Vector2.zero;
            lastActorPosition = actorPosition;
            hasLastActorPosition = true;

            if (!LightfallUtilities.IsApproxEqual(movement, Vector2.zero))
            {
                Vector2 movingDirection = movement.normalized;
                if (currentDistanceAhead > 0f && Vector2.Dot(movingDirection, lookDirection) < 0f)
                {
                    currentDistanceAhead = Mathf.Max(0f, currentDistanceAhead - retractSpeed);
                }
                else
                {
                    lookDirection = movingDirection;
                    currentDistanceAhead = Mathf.Min(maxDistanceAhead, currentDistanceAhead + expandSpeed);
                }
            }
            else
            {
                currentDistanceAhead = Mathf.Max(0f, currentDistanceAhead - retractSpeed);
            }

            // A fully retracted look-ahead has no offset, so it stays out of the target's average.
            if (currentDistanceAhead <= 0f)
            {
                return false;
            }

            offset = lookDirection * currentDistanceAhead;
            return true;
        }
    }
}
