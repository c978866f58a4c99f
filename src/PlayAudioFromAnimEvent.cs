/*
 * Public methods called by animation events. They forward to the shared audio and controller
 * singletons, and one of them can play a sound at this object's position, limited by distance.
 */
using UnityEngine;

public class PlayAudioFromAnimEvent : MonoBehaviour
{
    public float minNoxDistance = -1;

    public void PlayNoxFootstepSFX()
    {
        Singletons.noxController.PlayFootstepSFX();
    }

    public void PlayGroup(string clipName)
    {
        Singletons.audio.PlaySound(clipName);
    }

    public void StopGroup(string clipName)
    {
        Singletons.audio.StopAllOfSound(clipName);
    }

	public void PlaySoundAtPosition (SoundPositionInfo info)
	{
        // A value of -1 means no limit. Otherwise the sound plays only when the noxController is
        // closer than minNoxDistance: with a limit of 5, a distance of 3 plays and a distance of 6
        // does not.
        if (minNoxDistance == -1  ||  Vector2.Distance(Singletons.noxController.transform.position, transform.position.ToVector2()) < minNoxDistance)
        {
            Singletons.audio.PlaySoundAtLocation(info.soundToPlay, transform.position, info.minRadius, info.maxRadius, info.minVolume, info.maxVolume);
        }
	}
}
