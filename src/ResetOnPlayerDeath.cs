/*
 * Snapshots an object's transform, animator state and 2D rigidbody settings at Start. It restores
 * them whenever NoxState.onDeathTeleport fires, that is, when the player is moved back after a
 * death. Targets that are left unassigned default to components on this GameObject.
 */
using UnityEngine;

public class ResetOnPlayerDeath : MonoBehaviour
{
    public bool resetTransform = true;
    public bool resetAnim;
    public bool resetCollider = true;
    public bool resetRigidbody = true;

    public Transform otherTransform;
    public Animator otherAnimator;
    public Rigidbody2D otherRigidbody;

    int startAnimHash;
    
    Vector3 startPosition;
    Vector3 startScale;
    Quaternion startRotation;

    float startMass;
    float startLinearDrag;
    float startAngularDrag;
    float startGravityScale;
    RigidbodyConstraints2D startConstraints;
    RigidbodyType2D startBodyType;

    AnimateOnContact animOnContact;
    ParticlesOnContact particleOnContact;
    
    void Start()
    {
        otherTransform = (otherTransform == null) ? transform : otherTransform;
        otherAnimator = (otherAnimator == null) ? GetComponent<Animator>() : otherAnimator;
        otherRigidbody = (otherRigidbody == null) ? GetComponent<Rigidbody2D>() : otherRigidbody;

        animOnContact = GetComponent<AnimateOnContact>();
        particleOnContact = GetComponent<ParticlesOnContact>();

        // Animator and rigidbody resets are turned off when no such component is found, so
        // OnPlayerDeath can use them without null checks.
        resetAnim &= otherAnimator != null;
        if (otherAnimator != null)
            startAnimHash = otherAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;

        resetRigidbody &= otherRigidbody != null;
        if (resetRigidbody)
        {
            startMass = otherRigidbody.mass;
            startLinearDrag = otherRigidbody.drag;
            startAngularDrag = otherRigidbody.angularDrag;
            startGravityScale = otherRigidbody.gravityScale;
            startConstraints = otherRigidbody.constraints;
            startBodyType = otherRigidbody.bodyType;
        }

        // Position and rotation are captured in world space, and scale as local scale.
        this.startPosition = otherTransform.position;
        this.startScale = otherTransform.localScale;
        this.startRotation = otherTransform.rotation;

        // Requires Singletons.noxState to exist by Start, and OnDestroy removes the same handler.
        Singletons.noxState.onDeathTeleport += OnPlayerDeath;
    }
    void OnDestroy()
    {
        Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
    }
    void OnPlayerDeath()
    {
        if(resetTransform)
        {
            otherTransform.position = startPosition;
            otherTransform.localScale = startScale;
            otherTransform.rotation = startRotation;
        }
    
        // The collider is looked up on this GameObject, not on otherTransform.
        if (resetCollider && GetComponent<Collider2D>() != null)
            GetComponent<Collider2D>().enabled = true;

        if(resetAnim)
        {
            // Restarts the recorded state on layer 0 from its beginning.
            otherAnimator.Play(startAnimHash, 0, 0);
            if (animOnContact != null)
                animOnContact.DoReset();
            if (particleOnContact != null)
                particleOnContact.DoReset();
        }

        if(resetRigidbody)
        {
            otherRigidbody.mass = startMass;
            otherRigidbody.drag = startLinearDrag;
            otherRigidbody.angularDrag = startAngularDrag;
            otherRigidbody.gravityScale = startGravityScale;
            otherRigidbody.constraints = startConstraints;
            otherRigidbody.bodyType = startBodyType;
            // Velocity is cleared only for kinematic bodies, and other body types keep their
            // velocity.
            if (otherRigidbody.bodyType == RigidbodyType2D.Kinematic)
                otherRigidbody.velocity = Vector2.zero;
        }
    }
}
