using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// To be used in cases where we have to ensure a video player exists, but where target platform does not support videos.
/// </summary>
public class DummyVideoPlayer : VideoPlayerWrapper
{
	internal DummyVideoPlayer()
	{
	}

	protected override void Initialize(Action<bool> onResult)
	{
		// Always reports failure, so wasInitialized stays false and PlayVideo answers
		// NotProperlyInitialized.
		onResult.SafeInvoke(false);
	}

	public override bool IsValidVideoClip(string clip)
	{
		return false;
	}

	public override bool IsLooping()
	{
		return false;
	}

	public override float GetCurrentPlaybackTime()
	{
		return 0f;
	}

	public override float GetCurrentVideoClipLength()
	{
		return 1f;
	}

	protected override bool SupportsUnityVideoClips()
	{
		return false;
	}

	protected override bool SupportsAudioTracks()
	{
		return false;
	}

	protected override void SetAudioTrackCategories_Internal(List<MasterAudioCategory> categories)
	{
		// Do nothing, we don't currently support audio controllers/sources.
	}

	protected override void Play_Internal(string video, bool loop, Action onBuffering, Action onPlayback, Action<EResult> onFailed)
	{
		// Not reached through PlayVideo, because initialization never succeeds.
		onFailed.SafeInvoke(EResult.NotProperlyInitialized);
	}

	protected override void Stop_Internal()
	{
		// Do nothing, this video player can stop instantly.
	}

	protected override void Pause_Internal()
	{
		// Do nothing, we don't support pausing.
	}

	protected override void Resume_Internal()
	{
		// Do nothing, we don't support resuming because we don't support pausing.
	}
}
