/*
 * Plays one track as an intro clip followed by a looping clip on two AudioSources, with volume
 * fades run by two AsyncOperations. Play fades in sourceA's intro and schedules sourceB's loop on
 * the DSP clock to start when the intro ends; once sourceA's fade-in completes, sourceB is faded
 * in as well. Stop fades both sources out, and the finish callbacks then stop them unless Play has
 * been called again in between. Every volume written is the fade level times the group volume.
 */
using UnityEngine;

using DG.Tweening;

public class MusicPlayerGroup : MonoBehaviour {
	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	public AudioSource sourceA = null;
	public AudioSource sourceB = null;

	Tweener sourceAPlayTween = null;
	Tweener sourceAStopTween = null;
	Tweener sourceBStopTween = null;
	bool wasVolumeEverSet = false;

	//------------------------------------------------------------------//
	// PROPERTIES														//
	//------------------------------------------------------------------//
	public bool isPlaying { get; private set; }
	/// <summary>
	/// Master multiplier applied on top of the fade levels; it defaults to 1 unless AdjustVolume
	/// ran before Awake.
	/// </summary>
	public float volume { get; private set; }

	//------------------------------------------------------------------//
	// GENERIC METHODS													//
	//------------------------------------------------------------------//
	void Awake() {
		if (!wasVolumeEverSet) {
			volume = 1f;
			wasVolumeEverSet = true;
		}

		volumeOpA = new AsyncOperation(null, OnUpdateFadeA, OnFinishFadeA, false, false);
		volumeOpB = new AsyncOperation(null, OnUpdateFadeB, OnFinishFadeB, false, false);
	}

	public void Play(MusicPlayer.MusicData data) {
		isPlaying = true;

		curVolA = 0f;
		sourceA.volume = curVolA;
		// clipsLoaders needs at least two entries: index 0 is the intro, index 1 the loop.
		sourceA.clip = data.clipsLoaders[0].Load() as AudioClip;
		sourceA.Play();
		sourceA.loop = false;
		FadeA(false);

		curVolB = 1f;
		sourceB.volume = curVolB * volume;
		sourceB.clip = data.clipsLoaders[1].Load() as AudioClip;
		sourceB.loop = true;
		// Example: with an intro 12.5 s long and a DSP time of 100 s, the loop is scheduled at
		// 112.5 s, so it follows the intro without a gap.
		double time = AudioSettings.dspTime + sourceA.clip.length;
		sourceB.PlayScheduled(time);
	}

	public void Stop() {
		if (!isPlaying)
			return;

		isPlaying = false;
		FadeA(true);
		FadeB(true);
	}

	public void AdjustVolume(float vol) {
		volume = vol;
		wasVolumeEverSet = true;
		// Applies the new multiplier at once to the current fade levels, so a fade in progress
		// continues at the new scale.
		sourceA.volume = curVolA * volume;
		sourceB.volume = curVolB * volume;
	}

	//------------------------------------------------------------------//
	// CONTROLLED METHODS												//
	//------------------------------------------------------------------//
	AsyncOperation volumeOpA = null;
	AsyncOperation volumeOpB = null;
	bool isFadeOutA = false;

	void FadeA(bool fadeOut) {
		isFadeOutA = fadeOut;

		if (fadeOut) {
			startA = 1f;
			targetA = 0f;
		} else {
			startA = 0f;
			targetA = 1f;
		}

		curVolA = startA;
		sourceA.volume = curVolA * volume;

		timerA = 0f;

		// Resetting before Run restarts a fade already in progress from the new start value.
		volumeOpA.SafeReset();
		volumeOpA.Run();
	}

	void FadeB(bool fadeOut) {
		if (fadeOut) {
			startB = 1f;
			targetB = 0f;
		} else {
			startB = 0f;
			targetB = 1f;
		}

		curVolB = startB;
		sourceB.volume = curVolB * volume;

		timerB = 0f;

		volumeOpB.SafeReset();
		volumeOpB.Run();
	}

	float timerA = 0f;
	float startA = 0f;
	float targetA = 0f;
	float curVolA = 0f;

	float timerB = 0f;
	float startB = 0f;
	float targetB = 0f;
	float curVolB = 0f;

	bool OnUpdateFadeA(float deltaTime) {
		// Returns true once the fade has run its full duration. Example: steps of 0.1 s reach 0.5
		// s after five calls, the last of which writes the target volume; the next call ends the
		// operation.
		if (timerA.IsApproxOrMore(MusicPlayer.FADE_DURATION)) {
			return true;
		}

		timerA += deltaTime;

		curVolA = Mathf.Lerp(startA, targetA, Mathf.Clamp01(timerA / MusicPlayer.FADE_DURATION));

		sourceA.volume = curVolA * volume;

		return false;
	}

	bool OnUpdateFadeB(float deltaTime) {
		if (timerB.IsApproxOrMore(MusicPlayer.FADE_DURATION)) {
			return true;
		}

		timerB += deltaTime;

		curVolB = Mathf.Lerp(startB, targetB, Mathf.Clamp01(timerB / MusicPlayer.FADE_DURATION));
		sourceB.volume = curVolB * volume;

		return false;
	}
	
	bool OnFinishFadeA(bool wasCanceled) {
		// After Stop, isPlaying is false and both sources are halted; if Play ran again before the
		// fade ended, the sources keep playing.
		if (!isPlaying) {
			sourceA.Stop();
			sourceB.Stop();
		} else {
			// Chains sourceB's fade-in only after a completed, uncanceled fade-in of sourceA.
			if (!wasCanceled && !isFadeOutA) {
				FadeB(false);
			}
		}

		return !wasCanceled;
	}

	bool OnFinishFadeB(bool wasCanceled) {
		if (!isPlaying) {
			sourceA.Stop();
			sourceB.Stop();
		}

		return !wasCanceled;
	}
}
