/*
 * Lowers the ambient audio volume to volWhenDisabled when the blox contact animation starts, and
 * restores it when that animation finishes or the player is teleported after death.
 */
using UnityEngine;

public class WormElectric : MonoBehaviour
{
	public AnimateOnBloxContact bloxAnim;
	public AmbientAudioSource ambience;
	public float volWhenDisabled = 0.4f;

	private void Start()
	{
		if (bloxAnim != null)
		{
			bloxAnim.onAnimate += OnBloxContact;
			bloxAnim.onAnimationDone += OnBloxAnimDone;
		}

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		if (bloxAnim != null)
		{
			bloxAnim.onAnimate -= OnBloxContact;
			bloxAnim.onAnimationDone -= OnBloxAnimDone;
		}

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	private void ResetOnDeath()
	{
		if (ambience != null)
		{
			ambience.ResetVolume();
		}
	}

	private void OnBloxContact()
	{
		if (ambience != null)
		{
			// Stays lowered until OnBloxAnimDone or ResetOnDeath calls ResetVolume.
			ambience.volume = volWhenDisabled;
		}
	}

	private void OnBloxAnimDone()
	{
		if (ambience != null)
		{
			ambience.ResetVolume();
		}
	}
}
