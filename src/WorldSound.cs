/*
 * Plays a MasterAudio sound and, every frame, scales its volume by the distance between this
 * object and the camera's main actor. It subscribes to the playing variation's finish event, which
 * calls Kill. Kill unsubscribes, stops the sound and, with autoDestroy, destroys this GameObject;
 * OnDestroy also unsubscribes.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public class WorldSound : MonoBehaviour
{
	public float minVolume;
	public float minRadius = 10;
	public float maxRadius = 20;
	public float maxVolume = 1;
	public bool autoDestroy = true;

	PlaySoundResult result;

    public PlaySoundResult Play(string clip)
	{
		result = MasterAudio.PlaySound(clip);

        if (result.IsValid())
		{
            result.ActingVariation.SoundFinished += OnSoundFinished;
		}

        // Applies the distance-based volume at once instead of waiting for the next Update.
        SetVolume();

		return result;
	}

    public bool IsPlaying()
    {
        return result.IsPlaysingSafe();
    }
	
    void OnDestroy()
    {
		if (result.IsValid())
        {
            result.ActingVariation.SoundFinished -= OnSoundFinished;
        }
	}

    private void OnSoundFinished()
    {
        Kill();
    }

	void Update()
	{
		SetVolume();
	}

	void SetVolume()
	{
        if (result.IsValid())
		{
            float volume;
			if (Singletons.camera2d == null  ||  Singletons.camera2d.HasMainActor() == false)
			{
                // With no camera or no main actor, the sound is kept silent.
                volume = 0;
			}
            else
            {
                float distance = Vector2.Distance(Singletons.camera2d.GetMainActor().transform.position.ToVector2(), transform.position.ToVector2());
                if (distance < minRadius)
                {
                    volume = maxVolume;
                }
                else if (distance > maxRadius)
                {
                    volume = minVolume;
                }
                else
                {
                    // Linear from maxVolume at minRadius down to minVolume at maxRadius. Example:
                    // radii 10 and 20 with volumes 0 and 1 at distance 15 give (1 - 0.5) * 1 + 0 =
                    // 0.5.
                    volume = (1 - (distance - minRadius) / (maxRadius - minRadius)) * (maxVolume - minVolume) + minVolume;
                }
            }

            result.ActingVariation.AdjustVolume(volume);
		}
	}

	public void Kill()
	{
        if (result.IsValid())
        {
            result.ActingVariation.SoundFinished -= OnSoundFinished;
        }

        // The sound is stopped whether or not the result is valid; autoDestroy then decides
        // whether this object goes with it.
        result.SafeStop();

		if (autoDestroy)
		{
			Destroy(gameObject);
		}
	}
}
