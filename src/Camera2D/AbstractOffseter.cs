/*
 * Offsetters may supply a 2D offset for a camera target. Returning false leaves the offset out of
 * the target's average. LookAhead holds expand, retract and distance settings.
 */
using UnityEngine;

namespace Camera2D
{
    public abstract class AbstractOffseter : MonoBehaviour
    {
        public abstract bool Offset(AbstractCameraTarget target, out Vector2 offset);
    }

    public partial class LookAhead : AbstractOffseter
    {
        public float expandSpeed = 0.2f;
        public float retractSpeed = 0.1f;
        public float maxDistanceAhead = 5f;

        private float currentDistanceAhead;

        // Use this for initialization
        void Start()
        {

        }
    }
}
