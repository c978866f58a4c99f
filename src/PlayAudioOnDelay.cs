/*
 * Plays one audio group once, delay seconds after Start, through Unity's Invoke by method name.
 */
using UnityEngine;

public class PlayAudioOnDelay : MonoBehaviour
{
	public float delay;
	public string audioGroup = string.Empty;

	// Use this for initialization
	void Start ()
	{
        Invoke("PlayGroup", delay);
	}

    private void PlayGroup()
    {
        Singletons.audio.PlaySound(audioGroup);
    }
}
