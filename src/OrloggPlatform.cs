using System;
using TelmeTra.CharacterNavigation;
using UnityEngine;

/// <summary>
/// A platform that moves along a trajectory. Controls will change the trajectory.
/// </summary>
public class OrloggPlatform : MonoBehaviour
{
    [Serializable]
    public class Trajectory
    {
        public Vector2 direction;
        public float maxDistance, speed;

        /// <summary>
        /// Denotes whether this trajectory is currently inverted.
        /// </summary>
        internal bool isCurrentlyInverted;

        /// <summary>
        /// Denotes the current distance the platform has on this trajectory.
        /// </summary>
        internal float currentDistance;
    }

    [SerializeField] private Transform bottomLeft;
    [SerializeField] private Trajectory regular = new Trajectory
    {
        direction = Vector3.right,
        maxDistance = 10f,
        speed = 5f
    };
    [SerializeField] private Trajectory inverted = new Trajectory
    {
        direction = Vector3.up,
        maxDistance = 8f,
        speed = 4f
    };

    /// <summary>
    /// Denotes whether the platform moves along the inverted trajectory.
    /// </summary>
    private bool isInverted;

    private Trajectory currentTrajectory
    {
        get
        {
            return isInverted ? inverted : regular;
        }
    }

    private TransformData initialTransform;

    private void Awake()
    {
        initialTransform = new TransformData();
    }


    private void Start()
    {
        // The transform is captured in Start rather than Awake, so the position used for death
        // resets is the one in place once the scene is running.
        initialTransform.SetFromTransform(transform);
        
        // The directions are normalised so that currentDistance and speed are in world units along
        // the path.
        regular.direction.Normalize();
        inverted.direction.Normalize();

        UpdateCurrentDistances();

        OrloggPuzzle.onControlsSwitch += Invert;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy()
    {
        OrloggPuzzle.onControlsSwitch -= Invert;
        Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }
    
    private void ResetOnDeath()
    {
        initialTransform.ApplyToTransform(transform);
        // isInverted is not reset here, so the platform continues on whichever trajectory the
        // controls last selected.
        regular.isCurrentlyInverted = false;
        inverted.isCurrentlyInverted = false;
        UpdateCurrentDistances();
    }
    
    private void FixedUpdate()
    {
        // Get info
        Trajectory cur = currentTrajectory;
        Vector2 velocity = cur.isCurrentlyInverted ? -cur.direction : cur.direction;
        bool wasDirectionChanged = false;

        // Move
        float change = cur.speed * Time.fixedDeltaTime;
        // currentDistance stays between 0 and maxDistance.
        float newDist = cur.currentDistance + (cur.isCurrentlyInverted ? -change : change);

        // Prevent from going further than allowed
        if (newDist >= cur.maxDistance)
        {
            // The final step is shortened to land exactly on the end, and the direction flips
            // afterwards. Example: at 9.9 of 10 with a step of 0.2, the platform moves 0.1.
            change = cur.maxDistance - cur.currentDistance;
            cur.currentDistance = cur.maxDistance;
            wasDirectionChanged = true;
        }
        else if (newDist <= 0f)
        {
            // The change is the remaining distance, and velocity already points backward when
            // inverted. In that case the product is the step back to the start.
            change = cur.currentDistance;
            cur.currentDistance = 0f;
            wasDirectionChanged = true;
        }
        else
        {
            cur.currentDistance = newDist;
        }

        // Apply
        Vector3 newPosition = transform.position;
        newPosition += velocity.ToVector3() * change;
        transform.position = newPosition;

        // Change trajectory direction if we have reach either end of the trajectory
        if (wasDirectionChanged)
        {
            cur.isCurrentlyInverted = !cur.isCurrentlyInverted;
        }
    }

    /// <summary>
    /// Inverts the trajectories of the platform.
    /// </summary>
    /// <param name="inv">If true, the platform will move according to inverted trajectory.
    /// Otherwise it will move according to regular trajectory.</param>
    private void Invert(bool inv)
    {
        isInverted = inv;
        UpdateCurrentDistances();
    }

    private void UpdateCurrentDistances()
    {
        /* This keeps the position of the platform constant and projects it onto
         * both trajectories, so that switching from one trajectory to the other
         * does not move the platform.
         */
        Trajectory cur = currentTrajectory;
        Trajectory other = isInverted ? regular : inverted;

        // Example: with regular along x and inverted along y, and an offset of (3,4), removing the
        // y part gives a regular distance of 3, and removing the x part gives an inverted distance
        // of 4.
        Vector3 vv = transform.position - bottomLeft.position;
        var dot = Vector3.Dot(other.direction, vv);
        Vector3 orthoprojected = transform.position - other.direction.ToVector3() * dot;
        // The magnitude is unsigned, so positions behind bottomLeft along a direction give
        // positive distances.
        cur.currentDistance = (orthoprojected - bottomLeft.position).magnitude;

        orthoprojected = transform.position - cur.direction.ToVector3() * cur.currentDistance;
        other.currentDistance = (orthoprojected - bottomLeft.position).magnitude;
    }
}
