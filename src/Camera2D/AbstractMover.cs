/*
 * Movers turn a camera target's current position and a destination into its new position.
 * LinearMover steps toward the destination at a fixed speed per physics tick.
 */
using UnityEngine;

namespace Camera2D
{
    public abstract class AbstractMover : MonoBehaviour
    {
        public abstract Vector3 Move(AbstractCameraTarget target, Vector3 destination);
    }

    public class LinearMover : AbstractMover
    {
        public float speed;

        public override Vector3 Move(AbstractCameraTarget target, Vector3 destination)
        {
            // Uses fixedDeltaTime, so the step assumes a FixedUpdate caller. For example, speed 10
            // with 0.02 s ticks moves at most 0.2 units.
            return Vector3.MoveTowards(target.currentPosition, destination, speed * Time.fixedDeltaTime);
        }
    }
}
