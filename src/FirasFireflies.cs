/*
 * Fireflies that appear at their starting spot when the riddle fails and fly straight at the
 * player. Activate restores the stored transform. When an animator exists, it fires the respawn
 * trigger and waits for the next animation before movement starts. FixedUpdate then steps toward
 * the player until close enough, and a death teleport or riddle completion hides the object again.
 */
using UnityEngine;

public class FirasFireflies : MonoBehaviour
{
    private const int ANIM_LAYER = 0;
    private const string RESPAWN_ANIM_TRIGGER = "Respawn";
    
    private CircleCollider2D cachedCollider;
    private Animator cachedAnimator;

    private bool canMove;
    private TransformData initialTransform;

    public float moveSpeed = 20f;

    private void Awake()
    {
        cachedCollider = this.GetComponentInHierarchy<CircleCollider2D>();
        cachedAnimator = this.GetComponentInHierarchy<Animator>();
        initialTransform = new TransformData();
    }

    private void Start()
    {
        initialTransform.SetFromTransform(this.transform, false, false, true);

        Deactivate();
        Singletons.noxState.onDeathTeleport += Deactivate;
        FirasEnigma.onEnigmaCompleted += Deactivate;
        FirasEnigma.onEnigmaFailed += Activate;
    }

    private void OnDestroy()
    {
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= Deactivate;
        }

        FirasEnigma.onEnigmaCompleted -= Deactivate;
        FirasEnigma.onEnigmaFailed -= Activate;
    }

    private void FixedUpdate()
    {
        if (!canMove) 
            return;

        Vector3 delta = Singletons.noxController.transform.position - transform.position;
        float distance = delta.magnitude;

        if (!LightfallUtilities.IsApproxEqual(distance, 0f, 0.001f))
        {
            // Turns the offset into a unit direction; at a near-zero distance the tiny raw vector
            // is kept, so the step is negligible.
            delta /= distance;
        }

        
        if (cachedCollider != null)
        {
            // Sets the stop flag, but this frame's step still runs. With a collider the threshold
            // is its radius; without one it is one maximum-length frame of travel, so a speed of
            // 20 and a 0.1-second maximum delta give 2 units.
            if (distance <= cachedCollider.radius)
            {
                canMove = false;
            }
        }
        else if (distance < moveSpeed * Time.maximumDeltaTime)
        {
            canMove = false;
        }

        // Each physics step moves moveSpeed * fixedDeltaTime, for example 20 * 0.02 = 0.4 units.
        transform.position += delta * moveSpeed * Time.fixedDeltaTime;
    }

    private void Activate()
    {
        gameObject.SetActive(true);
        this.initialTransform.ApplyToTransform(this.transform);

        if (cachedAnimator != null)
        {
            canMove = false;
            cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, () =>
            {
                canMove = true;
            });
            
            cachedAnimator.SetTrigger(RESPAWN_ANIM_TRIGGER);
        }
        else
        {
            canMove = true;
        }
    }

    private void Deactivate()
    {
        // Disabling the object stops FixedUpdate, but the static subscriptions stay, so
        // onEnigmaFailed can still reach Activate.
        gameObject.SetActive(false);
    }
}
