/*
 * Replays the move animation from its start when a Player-tagged collider enters, and returns to
 * Idle on each death teleport.
 */
using UnityEngine;

public class LaserElevator : MonoBehaviour
{
	private Animator anim;

	private int HASH_IDLE = Animator.StringToHash("Idle");

	private int HASH_MOVE = Animator.StringToHash("MovingPlatform-Move");

	private void Start()
	{
		anim = GetComponent<Animator>();
		Singletons.noxState.onDeathTeleport += OnPlayerDeath;
	}

	private void OnDestroy()
	{
		Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
	}

	private void OnPlayerDeath()
	{
		anim.Play(HASH_IDLE);
	}

	private void OnTriggerEnter2D(Collider2D collision)
	{
		if (collision.CompareTag("Player"))
		{
			// Layer 0 at normalized time 0 restarts the move even if it is already playing.
			anim.Play(HASH_MOVE, 0, 0f);
		}
	}
}
