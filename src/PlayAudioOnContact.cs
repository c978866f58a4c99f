/*
 * Plays a named sound delay seconds after a collider tagged Player enters, through either a
 * trigger or a collision. The shared timer is cancelled when this object is destroyed.
 */
using UnityEngine;

public class PlayAudioOnContact : MonoBehaviour
{
    public string clipName;

    public float delay;

    private TimerWrapper timer;

    private void Awake()
    {
        timer = new TimerWrapper();
    }

    private void OnDestroy()
    {
        timer.SafeCancel();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.CompareTag("Player"))
        {
           timer.StartAutoTimer(delay, Play);
        }
    }

    private void OnCollisionEnter2D(Collision2D other)
    {
        if (other.collider.CompareTag("Player"))
        {
           timer.StartAutoTimer(delay, Play);
        }
    }
    
    private void Play()
    {
        Singletons.audio.PlaySound(clipName);
    }
}
