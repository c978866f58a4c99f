/*
 * Runs the end-of-level outro sequence and then loads the following level. StartOutro fades SFX
 * out and covers the screen with either a FadingScreen menu or the black fade; when that fade-in
 * ends, it waits for the current voice-over and then PlayOutro starts the cinematic. Once the
 * cinematic is playing, the cover is faded back out and a per-frame operation watches the video,
 * fading to black for the last postOutroFadeDuration seconds. Completion and skip both go through
 * OnChangeLevel, which runs once per outro, picks the next level and hands cleanup to the level
 * load callback.
 */
using System;
using UnityEngine;

public class OutroPlayer {
	//------------------------------------------------------------------//
	// CONSTANTS														//
	//------------------------------------------------------------------//
	public const int INPUT_PRIORITY = -2147482649;

	//------------------------------------------------------------------//
	// MEMBERS															//
	//------------------------------------------------------------------//
	Params args = null;
	FadingScreen fadingScreen = null;
	Action onOutroStartPlaying = null;
	bool hasStartedPlayingOutro = false;

	//------------------------------------------------------------------//
	// PROPERTIES														//
	//------------------------------------------------------------------//
	public bool isDone { get; private set; }

	//------------------------------------------------------------------//
	// CONSTRUCTOR														//
	//------------------------------------------------------------------//
	public OutroPlayer() {
		// Built once and reused: OnCinematicStart resets and reruns it for each outro.
		postOutroFadeInOp = new AsyncOperation(OnVideoOpBegin, OnVideoFrame, OnVideoAlmostDone, false, false);
	}

	//------------------------------------------------------------------//
	// DESTRUCTOR														//
	//------------------------------------------------------------------//
	~OutroPlayer() {
		postOutroFadeInOp.SafeCancel();

		// The finalizer can run off the game thread, so the audio snapshot removal is posted to
		// the game thread.
		GameUpdate.CallOnGameThread(() => {
			if (Singletons.audio != null) {
				Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);
				Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);
			}
		});

		FadingScreen.onFinishFading -= OnPreOutroFadeInDone;
		FadingScreen.onFinishFading -= OnPreOutroFadeOutDone;

        if (Singletons.cinematicPlayer != null) {
            Singletons.cinematicPlayer.onNewCinematicPaying -= OnCinematicStart;
        }
	}

	//------------------------------------------------------------------//
	// CONTROLLED METHODS												//
	//------------------------------------------------------------------//
	void RemoveFadingScreen() {
		// Unsubscribes both fade handlers before hiding the screen, so neither can fire for it
		// afterwards.
		FadingScreen.onFinishFading -= OnPreOutroFadeInDone;
		FadingScreen.onFinishFading -= OnPreOutroFadeOutDone;
		if (fadingScreen != null) {
			Singletons.menu.HideMenu(fadingScreen);
			fadingScreen = null;
		}
	}

	void PrepareForOutro() {
        Singletons.camera2d.StopShake();

		Singletons.audio.FadeSFXList(0f, args.preOutroFadeDuration);
	}

	void FadeInPreOutro() {
		PrepareForOutro();

		// Clears any screen left from an earlier outro before showing a new one.
		RemoveFadingScreen();

		if (args.useFadingScreen) {
			FadingScreen.onFinishFading += OnPreOutroFadeInDone;
			FadingScreen.FadingParams p = new FadingScreen.FadingParams(args.fadeColor, args.doSetFadeColor, true, args.preOutroFadeDuration, true, args.fadingScreenAnimTrigger, false);
			fadingScreen = Singletons.menu.ShowMenu(EMenu.FadingScreen, p) as FadingScreen;
		} else {
			// Without a FadingScreen, the black fade's own callback advances the sequence.
			Singletons.blackFade.FadeToOpaque(args.preOutroFadeDuration, OnPreOutroFadeInDone);
		}
	}

	void FadeOutForOutro() {
		FadingScreen.onFinishFading -= OnPreOutroFadeInDone;
		FadingScreen.onFinishFading -= OnPreOutroFadeOutDone;

		// fadingScreen is non-null only when useFadingScreen was set; completion of its fade-out
		// then removes it.
		if (fadingScreen != null) {
			FadingScreen.onFinishFading += OnPreOutroFadeOutDone;
			fadingScreen.Fade(new FadingScreen.FadingParams(true, args.preOutroFadeDuration, false, args.fadingScreenAnimTrigger, true));
		}

		if (!args.useFadingScreen) {
			Singletons.blackFade.FadeToTransparent(args.preOutroFadeDuration, OnPreOutroFadeOutDone);
		} else {
			// With a FadingScreen, the black fade is cleared quickly without a callback, since the
			// screen's own fade-out handles removal.
			Singletons.blackFade.FadeToTransparent(0.1f);
		}
	}

	void OnPreOutroFadeInDone(FadingScreen fscr) {
		// onFinishFading is raised for any FadingScreen, so only this outro's screen advances the
		// sequence.
		if (fscr == fadingScreen) {
			FadingScreen.onFinishFading -= OnPreOutroFadeInDone;
			OnPreOutroFadeInDone();
		}
	}

	void OnPreOutroFadeInDone() {
		// PlayOutro waits for the voice-over sequence in progress to finish.
		WaitForCurrentVO(PlayOutro);
	}

	void OnPreOutroFadeOutDone(FadingScreen fscr) {
		if (fscr == fadingScreen) {
			FadingScreen.onFinishFading -= OnPreOutroFadeOutDone;
			OnPreOutroFadeOutDone();
		}
	}

	void OnPreOutroFadeOutDone() {
		RemoveFadingScreen();
	}

	void WaitForCurrentVO(Action onDone) {
		Singletons.voiceOverPlayer.WaitForCurrentSequence(onDone);
	}

    AsyncOperation postOutroFadeInOp = null;

    void OnCinematicStart() {
        Singletons.cinematicPlayer.onNewCinematicPaying -= OnCinematicStart;

        FadeOutForOutro();

		postOutroFadeInOp.SafeReset();
		postOutroFadeInOp.Run();
	}
	
    void OnVideoOpBegin() {
		
	}

    bool OnVideoFrame(float dt) {
        float currentTime = Singletons.videoPlayer.GetCurrentPlaybackTime();
        float secondsRemaining = Singletons.videoPlayer.GetCurrentVideoClipLength() - currentTime;

        // Returns true, ending the polling, once the remaining time is within
        // postOutroFadeDuration. Example: a 30 s clip with a 2 s fade stops polling at 28 s, and
        // the fade to black then covers the final 2 s.
        bool wait = secondsRemaining.IsApproxOrLess(args.postOutroFadeDuration);

        return wait;
    }

    bool OnVideoAlmostDone(bool wasCanceled) {
        // A canceled operation, from a skip or from the level-change callback, does not fade to
        // black.
        if (wasCanceled)
            return false;

		Singletons.blackFade.FadeToOpaque(args.postOutroFadeDuration);
		return true;
	}

	public void StartOutro(Params p, Action onStartPlaying) {
		isDone = false;
		hasStartedPlayingOutro = false;
		args = p;
		onOutroStartPlaying = onStartPlaying;

		FadeInPreOutro();
	}
	
	void PlayOutro() {
        if (args.deactivateCam) {
            Singletons.camera2d.cam.gameObject.SetActive(false);
            Singletons.menu.HideMenu(EMenu.Background);
        }

        if(args.cinematicParams.outro != null) {
            args.cinematicParams.outro.OnStartOutro();
        }
        
        onOutroStartPlaying.SafeInvoke();
        hasStartedPlayingOutro = true;

        // Removing before adding keeps a single subscription if PlayOutro runs more than once.
        Singletons.cinematicPlayer.onNewCinematicPaying -= OnCinematicStart;
        Singletons.cinematicPlayer.onNewCinematicPaying += OnCinematicStart;

        Singletons.cinematicPlayer.onSkip += OnSkip;

        // Whatever result the cinematic reports, its end moves on to the level change.
        Singletons.cinematicPlayer.Play(args.cinematicParams, false, (result, clip) => {
            Singletons.cinematicPlayer.onSkip -= OnSkip;
            OnChangeLevel();
		});
	}

	void OnChangeLevel() {
		OnChangeLevel(args.toLoad, args.cinematicParams.outro);
	}

	public void ChangeLevel(ELevel level, AbstractOutro outro, bool force = true) {
		// force clears isDone, so a caller can run a level change even after one has already run.
		if (force)
			isDone = false;

		OnChangeLevel(level, outro);
	}

    void OnChangeLevel(ELevel next, AbstractOutro outro) {
        // isDone makes the level change run once, whether it is reached by the cinematic ending, a
        // skip or ChangeLevel.
        if (isDone)
            return;

        isDone = true;

        RemoveFadingScreen();

        Singletons.cinematicPlayer.onNewCinematicPaying -= OnCinematicStart;

        Singletons.audio.StopSFXList();
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);
        Singletons.camera2d.StopShake();

        // Passed to LoadNextLevel as its completion callback: it gives control back to the player,
        // stops the video and the fade polling, and finishes and destroys the outro object.
        Action onDone = () => {
            Singletons.noxController.RestoreControl(PreventNoxControlSource.LevelOutro, false);

            postOutroFadeInOp.SafeCancel();
			Singletons.videoPlayer.StopCurrentVideo();

            if (outro != null) {
                outro.OnFinishOutro();
                GameObject.Destroy(outro.gameObject);
            }
        };

        LoadLevelInfo info;
        LevelConfigData levelToLoad;

        // Level choice: SplashScreen loads with a default LoadLevelInfo, and speed runs go to the
        // next speed-run level unless the run is single-level or no level follows. Story mode goes
        // to the next story level, and every case without a target uses a default LoadLevelInfo.
        if (next == ELevel.SplashScreen) {
            levelToLoad = ELevelsMap.GetData(next);
            info = new LoadLevelInfo();
        }
        else if (Singletons.gameMode.isSpeedRun) {
            if (!Singletons.gameMode.isSingleLevel) {
                // When there is no next speed-run level, a default LoadLevelInfo ends the run.
                levelToLoad = ELevelsMap.GetNextSpeedRunLevel(next, false, false);
                if (levelToLoad == null) {
                    info = new LoadLevelInfo();
                } else {
                    info = new LoadLevelInfo(levelToLoad.Level());
                }
            }
            else {
                info = new LoadLevelInfo();
            }
        }
        else {
            levelToLoad = ELevelsMap.GetNextStoryLevel(next, false);
            if (levelToLoad == null) {
                info = new LoadLevelInfo();
            } else {
                info = new LoadLevelInfo(levelToLoad.Level());
            }
        }
        Singletons.levelManager.LoadNextLevel(info, true, onDone);
    }

    void OnSkip() {
        Singletons.cinematicPlayer.onSkip -= OnSkip;

        // Cancels the video polling so no fade to black starts after a skip.
        postOutroFadeInOp.SafeCancel();

        OnChangeLevel();
    }

    //------------------------------------------------------------------//
    // STRUCTS															//
    //------------------------------------------------------------------//
    public class Params {
		public ELevel toLoad;
		public float preOutroFadeDuration;
		public float postOutroFadeDuration;
		public Color fadeColor;
		public bool doSetFadeColor;
		public bool useFadingScreen;
		public string fadingScreenAnimTrigger;
		public bool deactivateCam;
        public CinematicParams cinematicParams;
    }
}
