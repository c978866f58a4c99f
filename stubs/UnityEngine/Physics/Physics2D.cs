// Stand-in for UnityEngine's 2D physics: Rigidbody2D holds its body settings and velocities (forces
// change velocity as one step would, nothing moves by itself), Physics2D queries find nothing, and
// the hit/contact types carry what they are given.
namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2
    }

    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4
    }

    public enum ForceMode2D
    {
        Force = 0,
        Impulse = 1
    }

    /// <summary>
    /// A 2D body with no simulation. Its position is its transform's. AddForce/AddTorque change the
    /// velocities of a dynamic body by what one physics step would add (an impulse at once, a force
    /// over Time.fixedDeltaTime), honouring the frozen axes.
    /// </summary>
    public class Rigidbody2D : Component
    {
        private Vector2 linearVelocity;
        private float angularSpeed;
        private float bodyMass = 1f;
        private float linearDrag;
        private float rotationalDrag = 0.05f;
        private float gravity = 1f;
        private RigidbodyType2D type = RigidbodyType2D.Dynamic;
        private RigidbodyConstraints2D frozen = RigidbodyConstraints2D.None;

        public Vector2 velocity
        {
            get { return linearVelocity; }
            set { linearVelocity = value; }
        }

        /// <summary>Degrees per second.</summary>
        public float angularVelocity
        {
            get { return angularSpeed; }
            set { angularSpeed = value; }
        }

        public float mass
        {
            get { return bodyMass; }
            set { bodyMass = Mathf.Max(value, 0.0001f); }
        }

        public float drag
        {
            get { return linearDrag; }
            set { linearDrag = Mathf.Max(value, 0f); }
        }

        public float angularDrag
        {
            get { return rotationalDrag; }
            set { rotationalDrag = Mathf.Max(value, 0f); }
        }

        public float gravityScale
        {
            get { return gravity; }
            set { gravity = value; }
        }

        public RigidbodyType2D bodyType
        {
            get { return type; }
            set
            {
                type = value;
                if (value == RigidbodyType2D.Static)
                {
                    linearVelocity = Vector2.zero;
                    angularSpeed = 0f;
                }
            }
        }

        public RigidbodyConstraints2D constraints
        {
            get { return frozen; }
            set { frozen = value; }
        }

        public Vector2 position
        {
            get
            {
                Vector3 p = transform.position;
                return new Vector2(p.x, p.y);
            }
            set
            {
                Vector3 p = transform.position;
                transform.position = new Vector3(value.x, value.y, p.z);
            }
        }

        /// <summary>Unity moves the body there on the next physics step; with no steps here it moves now.</summary>
        public void MovePosition(Vector2 position)
        {
            this.position = position;
        }

        public void AddForce(Vector2 force)
        {
            AddForce(force, ForceMode2D.Force);
        }

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (type != RigidbodyType2D.Dynamic)
            {
                return;
            }
            Vector2 change = force / bodyMass;
            if (mode == ForceMode2D.Force)
            {
                change *= Time.fixedDeltaTime;
            }
            if ((frozen & RigidbodyConstraints2D.FreezePositionX) != 0)
            {
                change.x = 0f;
            }
            if ((frozen & RigidbodyConstraints2D.FreezePositionY) != 0)
            {
                change.y = 0f;
            }
            linearVelocity += change;
        }

        /// <summary>
        /// With no collider shapes to derive inertia from, the body's rotational inertia is taken
        /// as its mass (a unit-radius body).
        /// </summary>
        public void AddTorque(float torque, ForceMode2D mode)
        {
            if (type != RigidbodyType2D.Dynamic || (frozen & RigidbodyConstraints2D.FreezeRotation) != 0)
            {
                return;
            }
            float change = torque / bodyMass * Mathf.Rad2Deg;
            if (mode == ForceMode2D.Force)
            {
                change *= Time.fixedDeltaTime;
            }
            angularSpeed += change;
        }
    }

    /// <summary>
    /// One hit of a cast. A default hit has no collider and converts to false. Queries here find
    /// nothing; the constructor is for a caller that delivers a hit of its own.
    /// </summary>
    public struct RaycastHit2D
    {
        public RaycastHit2D(Collider2D collider, Vector2 point, Vector2 normal, float distance, float fraction)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            this.fraction = fraction;
        }

        public Collider2D collider { get; }
        public Vector2 point { get; }
        public Vector2 normal { get; }
        public float distance { get; }

        /// <summary>The hit's distance as a fraction of the cast's length.</summary>
        public float fraction { get; }

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }

        public static implicit operator bool(RaycastHit2D hit)
        {
            return hit.collider != null;
        }
    }

    /// <summary>One point of a 2D contact.</summary>
    public struct ContactPoint2D
    {
        public ContactPoint2D(Vector2 point, Vector2 normal, Collider2D collider)
        {
            this.point = point;
            this.normal = normal;
            this.collider = collider;
        }

        public Vector2 point { get; }
        public Vector2 normal { get; }

        /// <summary>The incoming collider (the one the receiving object touched).</summary>
        public Collider2D collider { get; }
    }

    /// <summary>
    /// What OnCollision*2D receives. Nothing is simulated, so the engine never raises one by
    /// itself; a caller that delivers a contact builds one with the constructor.
    /// </summary>
    public class Collision2D
    {
        private readonly ContactPoint2D[] contactPoints;

        /// <param name="collider">The incoming collider (the other object's).</param>
        /// <param name="contacts">The contact points, whose normals point away from the incoming collider.</param>
        public Collision2D(Collider2D collider, ContactPoint2D[] contacts)
        {
            this.collider = collider;
            contactPoints = contacts != null ? (ContactPoint2D[])contacts.Clone() : new ContactPoint2D[0];
        }

        public Collider2D collider { get; private set; }

        public GameObject gameObject
        {
            get { return collider != null ? collider.gameObject : null; }
        }

        public ContactPoint2D[] contacts
        {
            get { return (ContactPoint2D[])contactPoints.Clone(); }
        }
    }

    /// <summary>The 2D physics world's settings and queries. Nothing is simulated, so every query finds nothing.</summary>
    public static class Physics2D
    {
        public const int AllLayers = -1;


        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance)
        {
            return new RaycastHit2D();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return new RaycastHit2D();
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance)
        {
            return new RaycastHit2D[0];
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return new RaycastHit2D[0];
        }

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return 0;
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return 0;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return new Collider2D[0];
        }
    }
}
