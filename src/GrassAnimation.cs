/*
 * Makes two new GameObjects follow this object every frame, one closely and one loosely. It then
 * publishes their positions, the fast follower's direction of motion and a normalized speed as
 * global shader vectors.
 */
using UnityEngine;

public class GrassAnimation : MonoBehaviour
{
    GameObject grassTrailMover;
    GameObject grassTrailMoverSlow;

    public float fastMoverDamping = 0.05f;
    public float slowMoverDamping = 0.2f;

    void Awake()
    {
        grassTrailMover = new GameObject("GrassTrailMover");
        grassTrailMoverSlow = new GameObject("GrassTrailMoverSlow");
    }

    // Update is called once per frame
    void Update()
    {
        UpdateTrailMovers();
    }

    void UpdateTrailMovers()
    {
        // Animate trail mover
        Vector3 dummy1 = Vector3.zero;
        Vector3 oldPos = grassTrailMover.transform.position;
        // The velocity passed by ref starts at zero on every frame, so SmoothDamp carries no
        // momentum from one frame to the next.
        grassTrailMover.transform.position = Vector3.SmoothDamp(grassTrailMover.transform.position, this.transform.position, ref dummy1, fastMoverDamping);

        // Animate trail less mover
        Vector3 dummy2 = Vector3.zero;
        grassTrailMoverSlow.transform.position = Vector3.SmoothDamp(grassTrailMoverSlow.transform.position, this.transform.position, ref dummy2, slowMoverDamping);

        Vector2 vel = (grassTrailMover.transform.position - oldPos).normalized;

        // The frame's displacement is divided by the distance the player could cover at max speed
        // in this frame, then clamped to 0..1; for example, moving 0.05 with max speed 5 and
        // deltaTime 0.02 gives 0.05 / 0.1 = 0.5.
        float velocityFactor = Mathf.Clamp01((grassTrailMover.transform.position - oldPos).magnitude / (Singletons.noxController.GetMaxSpeed() * Time.deltaTime));

        // Global shader values
        Shader.SetGlobalVector("_PlayerPosAndRadius", new Vector4(grassTrailMover.transform.position.x, grassTrailMover.transform.position.y, grassTrailMover.transform.position.z, 2));
        Shader.SetGlobalVector("_SlowTrailDirAndVelocity", new Vector4(vel.x, vel.y, 0, velocityFactor));
        Shader.SetGlobalVector("_SlowTrailPos", new Vector4(grassTrailMoverSlow.transform.position.x, grassTrailMoverSlow.transform.position.y, grassTrailMoverSlow.transform.position.z, 0));
    }
}
