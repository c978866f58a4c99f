// Stand-in for the few UnityEngine 3D physics types the code touches: a Rigidbody that holds its
// velocities (torque changes angular velocity as one step would) and a bare Collider; nothing is simulated.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    /// <summary>A 3D collider: the code only looks one up.</summary>
    public class Collider : Component
    {
    }

    /// <summary>
    /// A 3D body with no simulation. AddRelativeTorque turns the local torque into world space and
    /// changes the angular velocity by what one physics step would, treating the body's inertia as
    /// its mass on every axis; the result is clamped to <see cref="maxAngularVelocity"/>.
    /// </summary>
    public class Rigidbody : Component
    {
        private Vector3 angularSpeed;
        private float maxAngularSpeed = 7f;
        private float bodyMass = 1f;

        public Vector3 velocity { get; set; }

        /// <summary>Radians per second, in world space.</summary>
        public Vector3 angularVelocity
        {
            get { return angularSpeed; }
            set { angularSpeed = ClampAngular(value); }
        }

        public float maxAngularVelocity
        {
            get { return maxAngularSpeed; }
            set { maxAngularSpeed = Mathf.Max(value, 0f); }
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode)
        {
            Vector3 world = transform.rotation * torque;
            Vector3 change;
            switch (mode)
            {
                case ForceMode.Force:
                    change = world / bodyMass * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    change = world * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    change = world / bodyMass;
                    break;
                default:
                    change = world;
                    break;
            }
            angularSpeed = ClampAngular(angularSpeed + change);
        }

        private Vector3 ClampAngular(Vector3 value)
        {
            float magnitude = value.magnitude;
            if (magnitude > maxAngularSpeed && magnitude > 0f)
            {
                return value * (maxAngularSpeed / magnitude);
            }
            return value;
        }
    }
}
