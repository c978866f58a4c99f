using UnityEngine;

/// <summary>
/// An example for how to use the video player wrapper.
/// </summary>
public class VideoPlayerWrapperSample : MonoBehaviour
{
	VideoPlayerWrapper player;

	public string videoToPlay = "Video/TestVid01";
	public bool loop = true;
	public bool playOnStart = true;

	private void Awake()
	{
		// Created in Awake so the player exists before Start, which may call Play.
		player = VideoPlayerWrapper.Create();
		// A new wrapper plays nothing until it is initialized.
		player.ReInitializeIfAppropriate();
	}

	private void Start()
	{
		if(playOnStart)
			Play();
	}

	public void Play()
	{
		// A looping video reports Loop to OnVideoDone only once, because the callback is cleared
		// after each report.
		player.PlayVideo(videoToPlay, loop, OnVideoDone);
	}

	public void Stop()
	{
		player.StopCurrentVideo();
	}

	void OnVideoDone(VideoPlayerWrapper.EResult result, string clip)
	{
	}
}
