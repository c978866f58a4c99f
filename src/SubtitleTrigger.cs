/*
 * Plays a named voice-over sequence when the player enters the trigger or when the object is
 * activated while active. It can disable itself afterwards, and it raises onBeginVO.
 */
using UnityEngine;
using System;

public class SubtitleTrigger : AbstractActivable
{
    public const string DEFAULT_VALUE = "Change me";

    public bool autoDeactivate = true;
    public string sequenceName = DEFAULT_VALUE;

    public event Action onBeginVO;


    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.CompareTag("Player"))
        {
            PlayVOWrapper();
        }
    }


    public override void Activate()
    {
        if(isActiveAndEnabled)
            PlayVOWrapper();
    }


    void PlayVOWrapper()
    {
        PlayVO();
    }


    void PlayVO()
    {
        Singletons.voiceOverPlayer.PlaySequence(sequenceName);

        // Deactivating the object stops later trigger contacts from replaying the sequence.
        if (autoDeactivate)
        {
            gameObject.SetActive(false);
        }

        onBeginVO.SafeInvoke();
    }
}
