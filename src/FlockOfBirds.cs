/*
 * Bird-flock enemy on top of BasicAI that records its transform in Start and, whenever Nox's death
 * teleport fires, restores it together with the default facing, which IsGoingLeft reports.
 */
using UnityEngine;
using TelmeTra.CharacterNavigation;

public class FlockOfBirds : BasicAI
{
    public float activationDistance = 20f;
    [Header("Hunt")]
    public float moveSpeed = 12f;
    public float rotationSpeed = 225f;

    [Header("Attack")]
    public float circleRadius = 5f;

    /// <summary>
    /// Facing reported by IsGoingLeft; it starts as facesLeftByDefault and resets to it on death.
    /// </summary>
    private bool wasLastGoingLeft;

    private TransformData initialTransform;

    protected override void Awake()
    {
        base.Awake();

        initialTransform = new TransformData();
    }

    protected override void Start()
    {
        base.Start();

        cachedCollider = this.GetComponentInHierarchy<Collider2D>();
        initialTransform.SetFromTransform(transform, true, true, true);

        wasLastGoingLeft = facesLeftByDefault;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy()
    {
        if (Singletons.noxState != null)
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
    }

    private void ResetOnDeath()
    {
        initialTransform.ApplyToTransform(transform);
        wasLastGoingLeft = facesLeftByDefault;
    }

    protected override bool IsGoingLeft()
    {
        return wasLastGoingLeft;
    }

    private void FixedUpdate()
    {
    }
}
