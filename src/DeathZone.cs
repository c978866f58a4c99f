/*
 * Kills the player when the player-tagged collider enters this zone, either as a trigger overlap
 * or as a solid collision.
 */
using UnityEngine;

public class DeathZone : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.tag == "Player")
        {
            Singletons.noxState.Kill();
        }
    }

    private void OnCollisionEnter2D(Collision2D other)
    {
        if (other.gameObject.tag == "Player")
        {
            Singletons.noxState.Kill();
        }
    }
}
