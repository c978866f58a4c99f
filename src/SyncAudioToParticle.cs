/*
 * Plays sound groups at set points in a particle system's cycle while it is playing and emitting.
 * Each frame, it wraps the system's time into its duration. It then plays the first sfx entry
 * whose delay lies after last frame's time and at or before this frame's. The time is in seconds
 * or, with useNormalizedTime, a fraction of the duration.
 */
using UnityEngine;

public class SyncAudioToParticle : MonoBehaviour
{
    public ParticleSystem particles;

    public bool useNormalizedTime = true;
    public bool keepPlayingOnDestroy = true;

    public PlaySoundGroupInfo[] sfx = new PlaySoundGroupInfo[0];

    private float lastTime;
    private float lastNormalizedTime;



	private void Start()
	{
        lastTime = 0;
        lastNormalizedTime = 0;
	}
    
    private void OnDestroy()
    {
        if (keepPlayingOnDestroy == false)
        {
            sfx.ForEach(psgi => psgi.Stop());
        }
    }

    private void Update()
    {
        if (IsParticleSystemPlaying() == false)
        {
            return;
        }

        float duration = particles.main.duration;
        if (duration.IsApproxOrLess(0))
        {
            return;
        }

        // Example: a duration of 2 and a time of 5 give a curTime of 1 and a normalized time of
        // 0.5.
        float curTime = particles.time % duration;
        float curNormalizedTime = curTime / duration;

        float curTimeToUse;
        float lastTimeToUse;
        if (useNormalizedTime)
        {
            curTimeToUse = curNormalizedTime;
            lastTimeToUse = lastNormalizedTime;
        }
        else
        {
            curTimeToUse = curTime;
            lastTimeToUse = lastTime;
        }

        // Only the first matching entry plays in a frame, so an entry whose delay is also crossed
        // in that frame is not played.
        int soundIndex = sfx.FirstIndex(psgi => curTimeToUse >= psgi.delay  &&  lastTimeToUse < psgi.delay);
        Play(soundIndex);

        lastTime = curTime;
        lastNormalizedTime = curNormalizedTime;
    }

    public bool IsParticleSystemPlaying()
    {
        return particles != null  &&  particles.isPlaying  &&  particles.isEmitting;
    }

    public void Play(int index)
    {
        // Any index outside sfx is ignored, so a frame without a match plays nothing.
        if (index < 0  ||  index >= sfx.Length)
        {
            return;
        }

        sfx[index].Play();
    }
}
