using System;
using UnityEngine;
using DarkTonic.MasterAudio;

public class CinematicPlayer
{

    public const int AUDIO_PRIORITY = 10;

    public event Action onNewCinematicPaying;
    public event Action onSkip;
    private bool triggeredNewCinematicEvent;
    CinematicParams curParams;
    CinematicSkipper skipScreen;
    TimerWrapper voDelayTimer;
    PlaySoundResult videoAmbienceSound;
    Action<VideoPlayerWrapper.EResult, string> callback;
    VoiceOverSequenceData voSequence;

    public void Play(CinematicParams param, bool loop = false, Action<VideoPlayerWrapper.EResult, string> callback = null){
        curParams = param;
        this.callback = callback;
        triggeredNewCinematicEvent = false;

        if(curParams.outro != null){
            GameObject.DontDestroyOnLoad(curParams.outro.gameObject);
        }

        UnregisterSkipping();

        bool isVideoValid = Singletons.videoPlayer.IsValidVideoClip(curParams.cinematic.videoPath);
        Singletons.voiceOverPlayer.SetVoiceOverData(VoiceOverConfig.GetVOData(curParams.cinematic.level));
        voSequence = Singletons.voiceOverPlayer.GetSequence(curParams.cinematic.voKey);

        if(isVideoValid || voSequence != null){
            var duration = Mathf.Max(curParams.snapshotTransitDuration * 2, 2f);
            Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Cutscene, duration, AUDIO_PRIORITY);
            Singletons.videoPlayer.onNewVideoPlaying -= OnVideoStart;
            Singletons.videoPlayer.onNewVideoPlaying += OnVideoStart;
        }
        if(isVideoValid){
            Singletons.videoPlayer.PlayVideo(curParams.cinematic.videoPath, false, (VideoPlayerWrapper.EResult result, string clip) =>
                {
                FinishCinematic(result);
                });
        } else {
            StartAudio();    
            RegiserSkippingIfAllowed();
        }
    }

    void OnVideoStart(VideoPlayerWrapper player){
        player.onNewVideoPlaying -= OnVideoStart;
        TriggerCinematicPlayingEvent();
        StartAudio();
        RegiserSkippingIfAllowed();
    }

    private void TriggerCinematicPlayingEvent(){
        if (triggeredNewCinematicEvent)
        {
            return;
        }
        onNewCinematicPaying.SafeInvoke();
        triggeredNewCinematicEvent = true;
    }

    void StartAudio(){
        var hasAmbience = !string.IsNullOrEmpty(curParams.cinematic.ambience);
        if(hasAmbience){
            TriggerCinematicPlayingEvent();
            videoAmbienceSound = Singletons.audio.PlaySound(curParams.cinematic.ambience);
        }
        if(curParams.manuallySyncAmbienceTiming && videoAmbienceSound.IsPlaysingSafe()){
            Singletons.gameUpdate.onUpdate += OnManuallySyncAmbianceTiming;

        }
        PlayOutroVOAfterDelay();
    }

    void FinishCinematic(VideoPlayerWrapper.EResult result){
        UnregisterSkipping();
        videoAmbienceSound.SafeStop();
        Singletons.gameUpdate.onUpdate -= OnManuallySyncAmbianceTiming;
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Cutscene, false, 0.25f);
        if (voDelayTimer != null) {
            voDelayTimer.SafeCancel();
        }

        if (voDelayTimer != null) {
            voDelayTimer.SafeCancel();
        }

        if (videoAmbienceSound != null) {
            videoAmbienceSound.SafeStop();
        }

        if (callback != null) {
            callback.Invoke(result, curParams.cinematic.videoPath);
        }
    }

	void RegiserSkippingIfAllowed()
    {
		UnregisterSkipping();
		//allow skipping?
		if (curParams.allowSkipping)
		{
			skipScreen = Singletons.menu.ShowMenu(EMenu.CinematicSkipper, new CinematicSkipper.Info { localPlayerId = 0, outroScript = curParams.outro, onSkip = OnSkip }) as CinematicSkipper;
		}
    }

    void OnSkip(){
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Cutscene, false, 0.25f);
        onSkip.SafeInvoke();
        UnregisterSkipping();
        voDelayTimer.SafeCancel();
        if(voSequence != null){
            Singletons.voiceOverPlayer.StopCurrentSequence();
            voSequence = null;
        }
        if(curParams.outro != null){
            curParams.outro.OnSkipOutro();
        }
        Singletons.videoPlayer.StopCurrentVideo();
        videoAmbienceSound.SafeStop();
    }

    void UnregisterSkipping()
    {
		if (skipScreen != null && Singletons.menu != null)
		{
			Singletons.menu.HideMenu(skipScreen);
			skipScreen = null;
		}
    }

    void PlayOutroVOAfterDelay(){
        if(voSequence != null){
            if(voDelayTimer != null){
                voDelayTimer.SafeCancel();
            }
            voDelayTimer = new TimerWrapper();
            voDelayTimer.StartAutoTimer(curParams.cinematic.voDelay, () => Singletons.voiceOverPlayer.PlaySequence(curParams.cinematic.voKey));
        }
    }

    void OnManuallySyncAmbianceTiming(float dt)
    {
        var currentPlaybackTime = Singletons.videoPlayer.GetCurrentPlaybackTime();
        videoAmbienceSound.ActingVariation.JumpToTime(currentPlaybackTime);
    }
}
