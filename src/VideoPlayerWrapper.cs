using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Base class that provides functionality needed to create a video player. Wraps around whatever implementation
/// underneath that may vary per platform. All logic here should be "bare bones", only enough to maintain a basic
/// video player. How and when to play videos will rely on other scripts.
/// </summary>
public abstract class VideoPlayerWrapper
{
	/// <summary>
	/// The different ways to wrap up a video player. Felt more thorough to let an outside script interact with a video
	/// player and, instead of requesting if a video has stopped, provide ways for a video player to notify when it has
	/// finished or has failed to start.
	/// </summary>
	public enum EResult
	{
		/// <summary>This player hasn't been initialized correctly... please reinitialize.</summary>
		NotProperlyInitialized,
		/// <summary>This player can't use Unity VideoClips, please use a different video player.</summary>
		UnityVideoClipsNotAllowed,
		/// <summary>The video passed in could not be loaded, or has encountered an error.</summary>
		InvalidVideo,
		/// <summary>User has stopped this video manually.</summary>
		Stopped,
		/// <summary>This video has looped once and will continue looping.</summary>
		Loop,
		/// <summary>This video has finished playing.</summary>
		Completed,
		/// <summary>This video player has failed to change the current scene to VideoPlayerScene.</summary>
		FailedToChangeScene,
	}

	/// <summary>
	/// Small wrapper class that provides <see cref="GameObject"/>, <see cref="AudioSource"/>, and <see cref="AudioSourceSyncer"/>
	/// in a simple object.
	/// </summary>
	public class AudioTrack
	{
		/// <summary>The generated GameObject that will play AudioClips. Can be attached to video tracks if needed.</summary>
		public GameObject obj { get; private set; }
		/// <summary>Audio source component found on this track.</summary>
		public AudioSource audio { get; private set; }
		/// <summary>Audio source syncer component will hook up audio tracks and combine various settings.</summary>
		public AudioSourceSyncer sync { get; private set; }

		public AudioTrack(GameObject obj)
		{
			this.obj = obj;

			audio = obj.GetComponentInHierarchy<AudioSource>();
			sync = obj.GetComponentInHierarchy<AudioSourceSyncer>();
		}
	}

	/// <summary>Resource path to find the prefab to use for <see cref="UnityVideoPlayerWrapper"/>.</summary>
	protected const string UNITY_VIDEO_PLAYER_RESOURCE = "VideoUtils/VideoPlayer";
	/// <summary>Resource path to find the prefab to use for generating sound tracks.</summary>
	protected const string AUDIO_TRACK_RESOURCE = "VideoUtils/AudioTrack";

	/// <summary>The video clip that is currently playing, if any.</summary>
	public string currentVideoClip { get; private set; }
	/// <summary>May be null if using some other implementation or not playing a video. The Unity VideoClip that is currently playing (or in queue to play).</summary>
	public VideoClip currentUnityVideoClip { get; private set; }
	/// <summary>The last video that played before stopping.</summary>
	public string lastVideoClip { get; private set; }
	/// <summary>May be null if using some other implementation or not playing a video. The last Unity VideoClip that played before stopping.</summary>
	public VideoClip lastUnityVideoClip { get; private set; }
	/// <summary>True if a video is currently playing but not yet visible to the screen (readying a video).</summary>
	public bool isBuffering { get; private set; }
	/// <summary>True if currently changing scenes to VideoPlayerScene.</summary>
	public bool isChangingScene { get; private set; }
	/// <summary>True if player was initialized properly... if not, call <see cref="ReInitializeIfAppropriate"/> to try again.</summary>
	public bool wasInitialized { get; private set; }

	// Managing reinitialization
	bool canReinitialize;
	bool isInitializing;
	bool isPaused;

	// Callbacks to run once the video has finished/started
	Action<EResult, string> currentCallback;

	Action initCallback;

	LevelManager.LoadSceneOp lsOp;
	TimerWrapper lsDelay;
	// Counts play requests, so the result of an empty-scene load that a stop or a later request
	// replaced is ignored.
	int playRequestId;

	/// <summary>
	/// Starts with canReinitialize true and wasInitialized false, so the call below always runs
	/// Initialize once during construction.
	/// </summary>
	internal VideoPlayerWrapper()
	{
		wasInitialized = false;
		canReinitialize = true;
		isInitializing = false;

		lsDelay = new TimerWrapper();

		ReInitializeIfAppropriate();
	}

	/// <summary>
	/// Invoked when successfully initialized.
	/// </summary>
	public event Action<VideoPlayerWrapper> onInitializationSuccess;

	/// <summary>
	/// Invoked when a video has just started to play, but is not displayed yet.
	/// </summary>
	public event Action<VideoPlayerWrapper> onStartBuffering;

	/// <summary>
	/// Invoked when a new video has started playing and is ready to be seen.
	/// </summary>
	public event Action<VideoPlayerWrapper> onNewVideoPlaying;

	/// <summary>
	/// Invoked when the last video played has finished for any reason. If set once, make sure to set back to 0 to clean up pointers properly!
	/// </summary>
	public event Action<EResult, VideoPlayerWrapper> onPlaybackFinished;

	/// <summary>
	/// Invoked when a current video encounters a failure and can no longer play. Separate from onPlaybackFinished invocation.
	/// </summary>
	public event Action<EResult, VideoPlayerWrapper> onFailedToPlayVideo;

	/// <summary>
	/// Create a new video player wrapper. It will automatically use the appropriate underlying implementation.
	/// </summary>
	/// <returns>New video player wrapper</returns>
	public static VideoPlayerWrapper Create()
	{
		// Always returns the Unity implementation; DummyVideoPlayer is never chosen here.
		return new UnityVideoPlayerWrapper();
	}

	/// <summary>Will wait to invoke callback until initialized.</summary>
	/// <param name="callback">Description of when initialized.</param>
	public void WaitUntilInitialized(Action callback)
	{
		// Callbacks queued here run once on the next successful initialization and are then
		// cleared; a failed initialization leaves them queued.
		if(wasInitialized)
			callback.SafeInvoke();
		else
			initCallback += callback;
	}

	/// <summary>
	/// Attempt to initialize this player if we don't yet know if it's possible to initialize.
	/// </summary>
	public void ReInitializeIfAppropriate()
	{
		// Guards against re-entry while an asynchronous Initialize has not yet reported back.
		if(isInitializing)
			return;

		if(canReinitialize || !wasInitialized)
		{
			// Any running video is stopped with the Stopped callback before the state flags are
			// reset.
			StopCurrentVideo();

			isInitializing = true;
			canReinitialize = false;
			wasInitialized = false;

			// The flags are set before this call because Initialize may report synchronously, as
			// the Unity implementation does.
			Initialize((bool success) => {
				isInitializing = false;
				wasInitialized = success;

				if(wasInitialized)
				{
					onInitializationSuccess.SafeInvoke(this);
					LightfallUtilities.SafeInvokeAndNull(ref initCallback);
				}
			});
		}
	}

	/// <summary>
	/// Marks a player to be ReInitialized next time <see cref="ReInitializeIfAppropriate"/> is called. If the <see cref="wasInitialized"/> is
	/// false, the player will always reinitialize regardless of markAsInvalid.
	/// </summary>
	/// <param name="markAsInvalid">If true, will set wasInitialized to false immediately, otherwise this will remain true until reinitialization.</param>
	public void MarkForReInitialization(bool markAsInvalid = false)
	{
		// Only raises the flag; nothing is reinitialized until ReInitializeIfAppropriate is
		// called.
		canReinitialize = true;

		if(markAsInvalid)
			wasInitialized = false;
	}

	/// <summary>
	/// Finalizers run on the garbage collector thread, so the Unity calls reached through
	/// StopCurrentVideo happen off the main thread.
	/// </summary>
	~VideoPlayerWrapper()
	{
		onNewVideoPlaying -= PauseAfterBuffering;
		onFailedToPlayVideo -= UnregisterPauseAfterFailure;

		if(lsOp != null)
			lsOp.Cancel();

		lsDelay.SafeCancel();
		StopCurrentVideo();
	}

	/// <summary>
	/// Initialize the underlying implementation to prepare for video playback. The result is reported through <paramref name="onResult"/>.
	/// </summary>
	/// <param name="onResult">Was a success.</param>
	protected abstract void Initialize(Action<bool> onResult);

	/// <summary>
	/// Should return whether or not a clip is able to be an option to play.
	/// </summary>
	/// <param name="clip">Some string such as a path or Unity clip name (by themselves do not guarantee existence).</param>
	/// <returns>Represents it was able to find some resource with the name <paramref name="clip"/>.</returns>
	public abstract bool IsValidVideoClip(string clip);

	/// <summary>
	/// Is it currently playing content that is looping? Or is it a one-time finishing video?
	/// </summary>
	/// <returns>True if a video is playing and is looping.</returns>
	public abstract bool IsLooping();

	/// <summary>
	/// Retrieve how much of the video has currently played.
	/// </summary>
	/// <returns>How far in the video we have played.</returns>
	public abstract float GetCurrentPlaybackTime();

	/// <summary>
	/// Retrieve how long the video is in total, valid after ANY video has been played.
	/// </summary>
	/// <returns>Amount in total seconds. Defaults to 1.0f if invalid. Away from 0 to avoid divide by zero problems.</returns>
	public abstract float GetCurrentVideoClipLength();

	/// <summary>Will the implementation allow Unity VideoClips to be played?</summary>
	/// <returns>True if supported, false if not due to target platform.</returns>
	protected abstract bool SupportsUnityVideoClips();
	/// <summary>Will the implementation support audio tracks?</summary>
	/// <returns>True if supported, false if not due to target platform.</returns>
	protected abstract bool SupportsAudioTracks();
	/// <summary>
	/// Set the audio track categories. There should be a one-to-one correspondence
	/// between order and index... you want the first category to correspond to the first track found.
	/// </summary>
	/// <param name="categories">The list of audio categories to use.</param>
	protected abstract void SetAudioTrackCategories_Internal(List<MasterAudioCategory> categories);

	/// <summary>
	/// Directs the implementation to play some video, and notifies if it is about to show a video, or is ready to show a
	/// video. The underlying implementation is forced to figure out what kind of <paramref name="video"/> this is
	/// passed in, and seek the appropriate handling. Everywhere that plays a video should have dedicated code to
	/// prevent fault.
	/// </summary>
	/// <param name="video">Must support having its validity checked via the implementation.</param>
	/// <param name="loop">The video should automatically loop itself if supported, delegating themselves to ensure this behavior.</param>
	/// <param name="onBuffering">Notice when the video has begun to load up and show itself.</param>
	/// <param name="onPlayback">Notice when video is fully ready to be seen.</param>
	/// <param name="onFailed">Whether from validity check, some error, or otherwise could not start to play.</param>
	protected abstract void Play_Internal(string video, bool loop, Action onBuffering, Action onPlayback, Action<EResult> onFailed);

	/// <summary>
	/// Prematurely stop video if it's playing. Should be able to interrupt if API does not allow normal stopping.
	/// </summary>
	protected abstract void Stop_Internal();

	/// <summary>
	/// Attempt to pause any currently playing videos.
	/// </summary>
	protected abstract void Pause_Internal();

	/// <summary>
	/// Attempt to resume any videos that were paused.
	/// </summary>
	protected abstract void Resume_Internal();

	# region Validations

	/// <summary>Check if a valid video playback session exists.</summary>
	/// <returns>True if there is a valid video player playing something (even if it's behind a dialog), false otherwise</returns>
	public bool IsPlaying()
	{
		// Scene loading and buffering both count as readying, so this is true only once frames are
		// visible.
		return IsPlayingOrReadying() && !isBuffering && !isChangingScene;
	}

	/// <summary>Check to see if a video is readying itself and not yet visible on screen.</summary>
	/// <returns>True if a video is buffering, false otherwise</returns>
	public bool IsBuffering()
	{
		return IsPlayingOrReadying() && isBuffering;
	}

	/// <summary>Check to see if currently changing scenes.</summary>
	/// <returns>True if currently changing scenes, false otherwise.</returns>
	public bool IsChangingScene()
	{
		return IsPlayingOrReadying() && isChangingScene;
	}

	/// <summary>Check if a valid video playback session exists, could potentially be readying itself to play something.</summary>
	/// <returns>True if there is a valid video player ready to play or playing something (even if it's behind a dialog), false otherwise</returns>
	public bool IsPlayingOrReadying()
	{
		// A non-empty current clip name is the single marker of an active session; every stop path
		// clears it.
		return !string.IsNullOrEmpty(currentVideoClip);
	}

	/// <summary>Check to see if a player is currently playing, but paused.</summary>
	/// <returns>True if playing, and paused</returns>
	public bool IsPaused()
	{
		return IsPlaying() && isPaused;
	}

	#endregion

	/// <summary>
	/// Set the audio track categories. There should be a one-to-one correspondence
	/// between order and index... you want the first category to correspond to the first track found.
	/// </summary>
	/// <param name="categories">The list of audio categories to use.</param>
	public void SetAudioTrackCategories(List<MasterAudioCategory> categories)
	{
		// Empty or null lists are ignored, so existing track categories stay as they were.
		if(!SupportsAudioTracks() || !wasInitialized || categories == null || categories.Count < 1)
			return;

		SetAudioTrackCategories_Internal(categories);
	}

	/// <summary>Play specified video from a <paramref name="video"/> clip.</summary>
	/// <param name="video">A valid video clip to play. Check <see cref="IsValidVideoClip(string)"/> to test beforehand.</param>
	/// <param name="loop">Mark it as a looping video.</param>
	/// <param name="callback">Called when the state of the video playback changes even if playback session stops playing. Does not register to global list. Order of invoke based on order of addition/removal.</param>
	public void PlayVideo(string video, bool loop = false, Action<EResult, string> callback = null)
	{
		// Reports the requested name, while the empty-name failure below reports null.
		if(!wasInitialized)
		{
			callback.SafeInvoke(EResult.NotProperlyInitialized, video);
			return;
		}

		// Stopping first fires the previous video's callback with Stopped before this video's
		// callback is registered.
		StopCurrentVideo();

		if(string.IsNullOrEmpty(video))
		{
			callback.SafeInvoke(EResult.InvalidVideo, null);
			onFailedToPlayVideo.SafeInvoke(EResult.InvalidVideo, this);
			return;
		}

		// Uses += so a callback left from an earlier session would also fire; SafeInvokeAndNull
		// clears it after each report.
		currentCallback += callback;
		currentVideoClip = video;
		isBuffering = false;
		// Set before the scene load starts so that StopCurrentVideo waits for the load instead of
		// stopping midway.
		isChangingScene = true;

		// When the empty scene fails to load the session is cleared and FailedToChangeScene is
		// reported.
		int requestId = ++playRequestId;
		LevelManager.LoadEmptySceneAsync((bool isEmptySceneSuccess) => {
			if(!isChangingScene || requestId != playRequestId)
				return;

			if(isEmptySceneSuccess)
			{
				// A half-second delay after the empty scene before loading the video scene.
				lsDelay.StartAutoTimer(0.5f, () => {
					// Cancels any video scene load still pending from an earlier request so only
					// one callback sets lsOp.
					if(lsOp != null)
						lsOp.Cancel();

					lsOp = LevelManager.LoadSceneAsync("VideoPlayer",(bool success) => {
						// Cleared before anything else so a stop during playback does not find a
						// finished load operation.
						lsOp = null;
						isChangingScene = false;

						if(success)
						{
							Play_Internal(video, loop,
								() => { // starting to buffer
									isBuffering = true;
									onStartBuffering.SafeInvoke(this);
								},
								() => {
									isBuffering = false;
									onNewVideoPlaying.SafeInvoke(this);
								},
								(EResult failure) => {
									// Stops without the Stopped report, because the failure result
									// below replaces it.
									StopCurrentVideo_Internal(false);
									LightfallUtilities.SafeInvokeAndNull(ref currentCallback, failure, video);
									onFailedToPlayVideo.SafeInvoke(failure, this);
								});
						}
						else
						{
							StopCurrentVideo_Internal(false);
							LightfallUtilities.SafeInvokeAndNull(ref currentCallback, EResult.FailedToChangeScene, video);
							onFailedToPlayVideo.SafeInvoke(EResult.FailedToChangeScene, this);
						}
					});
				}, true);
			}
			else
			{
				isChangingScene = false;
				StopCurrentVideo_Internal(false);
				LightfallUtilities.SafeInvokeAndNull(ref currentCallback, EResult.FailedToChangeScene, video);
				onFailedToPlayVideo.SafeInvoke(EResult.FailedToChangeScene, this);
			}
		});
	}

	/// <summary>Pause current video if playing.</summary>
	public void PauseCurrentVideo()
	{
		// Only pauses visible playback; during buffering the pause is deferred until the first
		// frame is shown.
		if(IsPlaying())
		{
			if(!isPaused)
				Pause_Internal();

			// Recorded even when already paused, so repeated calls are harmless.
			isPaused = true;
		}
		else if(IsBuffering())
		{
			// failsafe
			onNewVideoPlaying += PauseAfterBuffering;
			// Both handlers are removed together on either outcome, so the deferred pause never
			// outlives one buffering attempt.
			onFailedToPlayVideo += UnregisterPauseAfterFailure;
		}
	}

	/// <summary>Resume current video if paused. If no video is paused, this has no effect.</summary>
	public void ResumeCurrentVideo()
	{
		if(IsPlaying() && isPaused)
		{
			Resume_Internal();
			isPaused = false;
		}
	}

	/// <summary>Stop current video from playback if one is playing.</summary>
	public void StopCurrentVideo()
	{
		StopCurrentVideo_Internal(true);
	}

	/// <summary>
	/// withCallback false is used on failure paths that report their own result.
	/// </summary>
	void StopCurrentVideo_Internal(bool withCallback)
	{
		if(IsPlayingOrReadying())
		{
			// During a scene change the stop is deferred until the load operation ends, then
			// retried with the same flag.
			if(isChangingScene)
			{
				// While the empty scene is still loading or during the half-second delay, lsOp is
				// null, so the delay is cancelled and the stop happens now.
				if(lsOp != null)
				{
					lsOp.SetEndCallback(() => {
						StopCurrentVideo_Internal(withCallback);
					});
				}
				else
				{
					lsDelay.SafeCancel();
					isChangingScene = false;
					StopCurrentVideo_Internal(withCallback);
				}
			}
			else
			{
				isPaused = false;
				// The last clip is saved before clearing so the Stopped callback can report which
				// clip ended.
				lastVideoClip = currentVideoClip;
				lastUnityVideoClip = currentUnityVideoClip;

				Stop_Internal();

				isBuffering = false;
				currentVideoClip = null;
				currentUnityVideoClip = null;

				if(withCallback)
				{
					LightfallUtilities.SafeInvokeAndNull(ref currentCallback, EResult.Stopped, lastVideoClip);
					onPlaybackFinished.SafeInvoke(EResult.Stopped, this);
				}
			}
		}
	}

	#region Helper Methods

	/// <summary>
	/// Removes itself before pausing; the video is now visible, so PauseCurrentVideo pauses
	/// directly and does not register again.
	/// </summary>
	void PauseAfterBuffering(VideoPlayerWrapper obj)
	{
		onNewVideoPlaying -= PauseAfterBuffering;
		onFailedToPlayVideo -= UnregisterPauseAfterFailure;
		PauseCurrentVideo();
	}

	void UnregisterPauseAfterFailure(EResult res, VideoPlayerWrapper obj)
	{
		onNewVideoPlaying -= PauseAfterBuffering;
		onFailedToPlayVideo -= UnregisterPauseAfterFailure;
	}

	/// <summary>
	/// Use within implementations to denote current Unity VideoClip. Only applies if <see cref="SupportsUnityVideoClips"/>
	/// is true, otherwise it is ignored silently.
	/// </summary>
	/// <param name="clip">The clip to mark as current.</param>
	protected void SetUnityVideoClip(VideoClip clip)
	{
		if(SupportsUnityVideoClips())
		{
			currentUnityVideoClip = clip;
		}
	}

	/// <summary>
	/// Invoked to allow all the necessary resets after a video has finished playing on its own.
	/// </summary>
	/// <param name="result">Must be Loop or Completed.</param>
	protected void NotifyOfPlaybackFinished(EResult result)
	{
		// Loop keeps the current clip and session active; any other value is treated as Completed.
		bool shouldLoop = result == EResult.Loop;

		if(shouldLoop)
		{
			// The per-call callback is cleared after the first loop, so later loops reach only
			// onPlaybackFinished subscribers.
			LightfallUtilities.SafeInvokeAndNull(ref currentCallback, EResult.Loop, currentVideoClip);
			onPlaybackFinished.SafeInvoke(EResult.Loop, this);
		}
		else
		{
			// Playback ended naturally, so Stop_Internal is not called here; the implementation
			// handles its own shutdown.
			lastVideoClip = currentVideoClip;
			currentVideoClip = null;

			lastUnityVideoClip = currentUnityVideoClip;
			currentUnityVideoClip = null;

			LightfallUtilities.SafeInvokeAndNull(ref currentCallback, EResult.Completed, lastVideoClip);
			onPlaybackFinished.SafeInvoke(EResult.Completed, this);
		}
	}

	#endregion
}
