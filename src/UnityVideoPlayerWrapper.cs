/*
 * Plays Unity VideoClips from Resources on a VideoPlayer instantiated from a prefab and kept
 * across scene loads. Play_Internal resolves the clip, reusing the one IsValidVideoClip last
 * loaded for the same path, and PlayUnityVideoClip wires the player and audio tracks, then
 * prepares. VideoPlayer events drive the rest: prepareCompleted starts playback, loopPointReached
 * reports Loop or Completed to the base class, errorReceived reports InvalidVideo. Stopping
 * disables the player after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Expose underlying Unity VideoPlayer to be managed by my video player wrapper for ease.
/// </summary>
public class UnityVideoPlayerWrapper : VideoPlayerWrapper
{
	/// <summary>
	/// Indexed like the clip's audio tracks; the list only grows, and EnsureValidPlayer repairs
	/// entries in place.
	/// </summary>
	List<AudioTrack> audio;
	GameObject playerObject;
	VideoPlayer player;

	string cachedVideoClipPath;
	VideoClip cachedVideoClip;

	/// <summary>
	/// Held until prepare or error; an error nulls playbackCallback so no success follows a
	/// failure.
	/// </summary>
	Action playbackCallback;
	Action<EResult> failureCallback;

	TimerWrapper disableTimer;

	internal UnityVideoPlayerWrapper()
	{
		audio = new List<AudioTrack>();
		disableTimer = new TimerWrapper();
	}

	~UnityVideoPlayerWrapper()
	{
		disableTimer.SafeCancel();
		DisablePlayerCallback();
	}

	protected override void Initialize(Action<bool> onResult)
	{
		onResult.SafeInvoke(true);
	}

	public override bool IsValidVideoClip(string clip)
	{
		cachedVideoClipPath = clip;

		cachedVideoClip = UnityEngine.Resources.Load<VideoClip>(clip);
		return cachedVideoClip != null;
	}

	public override bool IsLooping()
	{
		return player != null ? player.isLooping : false;
	}

	public override float GetCurrentPlaybackTime()
	{
		return player != null && player.isPlaying ? (float)player.time : 0;
	}

	public override float GetCurrentVideoClipLength()
	{
		return player != null && player.clip != null ? (float)player.clip.length : 1;
	}

	protected override bool SupportsUnityVideoClips()
	{
		return true;
	}

	protected override bool SupportsAudioTracks()
	{
		return true;
	}

	protected override void SetAudioTrackCategories_Internal(List<MasterAudioCategory> categories)
	{
		// Guarantees at least categories.Count tracks exist, keeping audio[i] in range below.
		EnsureValidPlayer(categories.Count);

		for(int i = 0; i < categories.Count; ++i)
		{
			if(audio[i].sync != null)
				audio[i].sync.SetCategory(categories[i]);
		}
	}

	protected override void Play_Internal(string video, bool loop, Action onBuffering, Action onPlayback, Action<EResult> onFailed)
	{
		// Handle differently depending on if this is a valid Unity VideoClip
		VideoClip clip;
		if(cachedVideoClipPath == video)
			clip = cachedVideoClip;
		else
			clip = UnityEngine.Resources.Load<VideoClip>(video);

		if(clip == null)
		{
			onFailed.SafeInvoke(EResult.InvalidVideo);
		}
		else
		{
			PlayUnityVideoClip(clip, loop, onBuffering, onPlayback, onFailed);
		}
	}

	private void PlayUnityVideoClip(VideoClip clip, bool loop, Action onBuffering, Action onPlayback, Action<EResult> onFailed)
	{
		EnsureValidPlayer(clip.audioTrackCount);

		SetUnityVideoClip(clip);

		playbackCallback = onPlayback;
		failureCallback = onFailed;

		// onBuffering fires at once; onPlayback waits for OnVideoClipPrepared.
		onBuffering.SafeInvoke();
		player.isLooping = loop;
		player.clip = clip;

		// Routes clip track i to audio[i]; a clip with 2 tracks uses audio[0] and audio[1].
		for(ushort i = 0; i < clip.audioTrackCount; ++i)
		{
			player.EnableAudioTrack(i, true);
			player.SetTargetAudioSource(i, audio[i].audio);
		}

		player.Prepare();
	}

	protected override void Stop_Internal()
	{
		DisablePlayerAfterDelay();
	}

	protected override void Pause_Internal()
	{
		if(player != null)
			player.Pause();
	}

	protected override void Resume_Internal()
	{
		if(player != null)
			player.Play();
	}

	void OnVideoClipPrepared(VideoPlayer source)
	{
		source.Play();
		LightfallUtilities.SafeInvokeAndNull(ref playbackCallback);
	}

	void OnVideoFullPlayback(VideoPlayer source)
	{
		// Non-looping clips schedule shutdown and report Completed, which clears the current clip
		// in the base class; looping ones keep playing and report Loop each pass.
		if(source.isLooping)
		{
		   NotifyOfPlaybackFinished(EResult.Loop);
		}
		else
		{
			DisablePlayerAfterDelay();
			NotifyOfPlaybackFinished(EResult.Completed);
		}
	}

	void OnVideoError(VideoPlayer source, string error)
	{
		playbackCallback = null;
		LightfallUtilities.SafeInvokeAndNull(ref failureCallback, EResult.InvalidVideo);
	}

	void DisablePlayerAfterDelay()
	{
		// After 0.05 seconds the player stops and its camera turns off, unless EnablePlayer
		// cancels the timer because a new video reuses the player.
		disableTimer.StartAutoTimer(0.05f, DisablePlayerCallback, true);
	}

	void DisablePlayerCallback()
	{
		if(player != null)
		{
			player.Stop();

			if(player.targetCamera != null)
				player.targetCamera.enabled = false;
		}
	}

	void EnablePlayer()
	{
		disableTimer.SafeCancel();

		if(player.targetCamera != null)
			player.targetCamera.enabled = true;
	}

	void EnsureValidPlayer(int numAudioTracks)
	{
		// Rebuilds when the prefab instance or its VideoPlayer is gone; otherwise re-enables the
		// existing player.
		if(playerObject == null || player == null)
		{
			// destroy existing player in case it had some problems 'n stuff
			if(player != null)
			{
				player.prepareCompleted -= OnVideoClipPrepared;
				player.loopPointReached -= OnVideoFullPlayback;
				player.errorReceived -= OnVideoError;

				GameObject.DestroyImmediate(player.gameObject);
			}

			if(playerObject != null)
				GameObject.DestroyImmediate(playerObject);

			// Tracks are children of playerObject and go with it; list entries remain, and the
			// loop below replaces each one whose obj is then null.
			for(int i = 0; i < audio.Count; ++i)
			{
				if(audio[i].obj != null)
					GameObject.DestroyImmediate(audio[i].obj);
			}

			GameObject prefab = Resources.Load<GameObject>(UNITY_VIDEO_PLAYER_RESOURCE);
			playerObject = UnityEngine.Object.Instantiate(prefab);
			GameObject.DontDestroyOnLoad(playerObject);
			player = playerObject.GetComponentInHierarchy<VideoPlayer>();

			player.prepareCompleted += OnVideoClipPrepared;
			player.loopPointReached += OnVideoFullPlayback;
			player.errorReceived += OnVideoError;
		}
		else
		{
			EnablePlayer();
		}

		// generate audio tracks as needed... always remember the audio tracks in case we want to generate audio sourcecontrollers
		// so we don't have to move stuff around
		for(int i = 0; i < numAudioTracks; ++i)
		{
			// Adds missing tracks, replaces destroyed ones and rebuilds any that lost their
			// AudioSource; tracks beyond numAudioTracks are kept untouched.
			if(i >= audio.Count)
				audio.Add(InstantiateAudioTrack());
			else if(audio[i].obj == null)
				audio[i] = InstantiateAudioTrack();
			else if(audio[i].audio == null)
			{
				GameObject.DestroyImmediate(audio[i].obj);
				audio[i] = InstantiateAudioTrack();
			}
		}
	}

	AudioTrack InstantiateAudioTrack()
	{
		GameObject prefab = Resources.Load<GameObject>(AUDIO_TRACK_RESOURCE);
		// Parented under playerObject, so tracks share its lifetime across scene loads.
		GameObject newObj = UnityEngine.Object.Instantiate(prefab, playerObject.transform);

		AudioTrack newTrack = new AudioTrack(newObj);
		return newTrack;
	}
}
