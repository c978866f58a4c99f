/*
 * Mover that eases the target toward the destination with smooth damping, taking roughly damping
 * seconds.
 */
using UnityEngine;

namespace Camera2D
{
    public class SmoothDampMover : AbstractMover
    {
        public float damping;

        /// <summary>
        /// The velocity persists between calls, so each instance should drive only one target.
        /// </summary>
        private Vector3 velocity;

        public override Vector3 Move(AbstractCameraTarget target, Vector3 destination)
        {
            return Vector3.SmoothDamp(target.currentPosition, destination, ref velocity, damping);
        }
    }

}
