using UnityEngine;

/// <summary>
/// Follows the player in physics steps rather than per frame, so it stays in step with rigidbody
/// motion.
/// </summary>
public class BloxAnchor : MonoBehaviour
{
    private void FixedUpdate()
    {
        // keep position synchronized with @Singletons.noxController
        transform.position = Singletons.noxController.transform.position;
    }
}
