/*
 * Serializable parameter sets that schedule camera shakes and chains of sound-group playback
 * through TimerWrapper timers. CameraShakeParams waits a delay, starts a shake, then stops it
 * after a duration. PlayAudioParams plays its PlaySoundGroupInfo entries one after another, each
 * entry's timer firing the next, and can hold an audio snapshot from the first sound until the
 * last one finishes. Stop and FadeOut cancel pending timers and the sounds kept in each entry's
 * active field.
 */
using UnityEngine;
using System.Collections.Generic;
using DarkTonic.MasterAudio;

[System.Serializable]
public class CameraShakeParams {
	public bool doShake = false;
	public float duration = 0f;
	public float intensity = 1f;
	public float decreaseMultiplier = 1f;
	public int numShakes = 2;
	public float delay = 0;

	private TimerWrapper delayTimer = new TimerWrapper();
	private TimerWrapper durationTimer = new TimerWrapper();

	/// <summary>
	/// The old duration timer is cancelled first so an earlier run can't end the new shake early.
	/// The duration timer starts only when Shake returns true, so a refused shake leaves nothing to
	/// stop.
	/// </summary>
	public void Start(){
		if(doShake && duration > 0){
			durationTimer.SafeCancel();
			delayTimer.StartAutoTimer(delay, delegate {
				if(Singletons.camera2d.Shake(true, intensity, decreaseMultiplier, numShakes)){
					durationTimer.StartAutoTimer(duration, delegate {
						Singletons.camera2d.StopShake();
					});
				}
			});
		}
	}
	public void Stop(){
		delayTimer.SafeCancel();
		// This check must come before SafeCancel, which nulls the timer. A running duration timer
		// means a shake started here is still going.
		if(durationTimer.IsRunningSafe()){
			Singletons.camera2d.StopShake();
		}
		durationTimer.SafeCancel();
	}
}

[System.Serializable]
public class CameraZoomParams {
	public bool doZoom = false;
	public float time = 1f;

	public ETweenFunctions tween = ETweenFunctions.QuadEaseInOut;
	public float targetZoom = 50;
}

[System.Serializable]
public class PlayAudioFromAnimParams {
	public float volume = 1f;
	public float fade = -1;
}

[System.Serializable]
public class PlaySoundGroupInfo {
	public float delay = 0;
	public string soundGroup;
	public bool modifyVolume = false;
	public float volumeModifier;
	internal PlaySoundResult active = null;
	internal TimerWrapper timer;
	public PlaySoundGroupInfo() : this("Group Name") {}
	public PlaySoundGroupInfo(string group) {
		delay = 0;
		soundGroup = group;
		modifyVolume = false;
		volumeModifier = 1;
		active = null;
		timer = new TimerWrapper();
	}
	/// <summary>
	/// With a delay, the entry's own timer plays it after delay seconds. StartAutoTimer cancels the
	/// old timer by default, so a pending play is replaced.
	/// </summary>
	public void Play(bool withDelay = true){
		if(withDelay){
			timer.StartAutoTimer(delay, Play_Internal);
		} else {
			Play_Internal();
		}
	}
	private void Play_Internal(){//invoke PlaySound!
		if(Singletons.audio != null){
			if(modifyVolume){
				active = Singletons.audio.PlaySound(soundGroup, volumeModifier);
			} else {
				active = Singletons.audio.PlaySound(soundGroup);
			}
		}
	}
	public void Stop(){
		timer.SafeCancel();
		active.SafeStop();
	}
}

[System.Serializable]
public class PlayAudioParams {
	public List<PlaySoundGroupInfo> sounds = new List<PlaySoundGroupInfo>();
	public bool stopOldSounds = true;
	public bool keepPlayingOnDestroy = false;

	public bool useSnapshot = false;
	public EAudioSnapshot audioSnapshot;
	public int snapshotTransitionPriority = 0;
	public float snapshotTransitionDuration = 0.5f;

	private TimerWrapper fadeOutTimer;

	public PlayAudioParams() {
		fadeOutTimer = new TimerWrapper();
	}
	public PlayAudioParams(string audio) : this() {
		sounds.Add(new PlaySoundGroupInfo(audio));
	}

	~PlayAudioParams() {
		fadeOutTimer.SafeCancel();
	}

	public void Play(){
		if(sounds.Count > 0){
			Play(0);	
		}
	}
	public void PlayFromStart(){
		Stop();
		Play();
	}

	/// <summary>
	/// Each entry waits its own delay from when the previous entry started, so delays add up:
	/// delays 0.5 and 1.0 start the second sound 1.5 seconds after Play. The snapshot is added
	/// before the first delay.
	/// </summary>
	public void Play(int index){
		fadeOutTimer.SafeCancel();
		if(stopOldSounds){
			sounds[index].active.SafeStop();
		}
		if(index == 0) { 
			if(useSnapshot){ 
				if(Singletons.audio != null){ 
					Singletons.audio.AddSnapshotTransition(audioSnapshot, snapshotTransitionDuration, snapshotTransitionPriority); 
				}
			}
		}
		
		sounds[index].timer.StartAutoTimer(sounds[index].delay, delegate { 
			sounds[index].Play(false);// safe to asume its has at least one sound
			// The snapshot is released when the last sound raises SoundFinished, or at once if
			// that sound isn't playing.
			if(index == sounds.Count - 1) { 
				if(useSnapshot){ 
					if(Singletons.audio != null){ 
						if(sounds[index].active.IsPlaysingSafe()){
							sounds[index].active.ActingVariation.SoundFinished += OnRemoveSnapShot; 
						} else {
							OnRemoveSnapShot();
						}
					}
				}
			}
			int next = index + 1;
			if(next < sounds.Count){
				Play(next);//start next sound
			}
		});
	}

	public void Stop(bool isCalledFromDestroy = false){
		// Skipped only when called from destroy with keepPlayingOnDestroy set. Handlers are
		// detached before the single OnRemoveSnapShot call, so a later SoundFinished doesn't
		// remove the snapshot a second time.
		if(!(isCalledFromDestroy && keepPlayingOnDestroy)){
			fadeOutTimer.SafeCancel();
			for(int i = 0; i < sounds.Count; ++i){//isn't it cool to call a method using an instance that holds a null?
				if(sounds[i].active.IsValid()){
					sounds[i].active.ActingVariation.SoundFinished -= OnRemoveSnapShot;
				}
				sounds[i].Stop();
			}
			OnRemoveSnapShot();
		}
	}
	/// <summary>
	/// Fades every playing sound to zero over time seconds, then runs Stop. Play cancels this
	/// timer, so starting again during a fade keeps the new playback.
	/// </summary>
	public void FadeOut(float time, bool isCalledFromDestroy = false){
		for(int i = 0; i < sounds.Count; ++i){
			if(sounds[i].active.IsPlaysingSafe()){
				sounds[i].active.ActingVariation.FadeToVolume(0, time);
			}
		}
		fadeOutTimer.StartAutoTimer(time, delegate {
			Stop(isCalledFromDestroy);
		});
	}

	private void OnRemoveSnapShot() {
		if(useSnapshot){ 
			if(Singletons.audio != null){ 
				Singletons.audio.RemoveSnapshotTransition(audioSnapshot, false, 0.25f);
			}
		}
	}
}
