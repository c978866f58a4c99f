/*
 * Tracks the current game mode (difficulty, speed-run flags, detailed HUD) together with the
 * per-level speed-run timer, death count and pause state. SetGameMode sets the mode, and
 * InitGameModePerLevel subscribes once to update and level-manager events. Each level load then
 * resets the timer and deaths, unless a reload was prepared, and binds to the noxState spawn and
 * death events, which resume and pause the timer. runTime grows only while the timer runs. Pausing
 * stops Time.timeScale at once, while unpausing restores it after a short unscaled delay.
 */
using System;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public class GameMode
{
	private ObscuredInt difficultyInternal;
	private bool hasRegisteredGameplayEvents = false;
	private bool isUsingDetailedHUD = false;
	private Checkpoint theCheckpoint = null;
	private bool isTimerRunning = false;
	/// <summary>
	/// Accumulated by OnUpdate and zeroed on each fresh level load and by ResetTimer; read through
	/// elapsedTimeString and currentRunTime.
	/// </summary>
	private ObscuredFloat runTime = 0;
	private ObscuredInt numDeathsForCurrentLevel = 0;
	private const float UNPAUSE_DELAY = 0.1f;
	private const float UNPAUSE_INPUT_DELAY = 0.02f;
	private float timescaleBeforePause = 1f;
	/// <summary>
	/// A pause cancels both pending timers, so an unpause still waiting on its delay cannot restore
	/// time or input after the game was paused again.
	/// </summary>
	private TimerWrapper unpauseTimer = new TimerWrapper();
	private TimerWrapper inputTimer = new TimerWrapper();
	
	// The level difficulty
	public EDifficulty difficulty
	{
		get { return (EDifficulty)(int)difficultyInternal; }
		private set { difficultyInternal = (int)value; }
	}

	public static readonly EDifficulty[] s_Difficulties = (EDifficulty[])Enum.GetValues(typeof(EDifficulty));

	// Is this a speed run
	public bool isSpeedRun { get; private set; }
	
	// Is this speed run single level
	public bool isSingleLevel { get; private set; }

	// Is this run an attempt for a 100%
	public bool isAttempting100Pct { get; private set; }

	public bool isPaused { get; private set; }

	/// <summary>
	/// onChangeHUD is raised only when the value actually changes, so setting the same value twice
	/// notifies once.
	/// </summary>
	public bool useDetailedHUD
	{
		get { return isUsingDetailedHUD; }
		set
		{
			if (value != isUsingDetailedHUD)
			{
				isUsingDetailedHUD = value;
				onChangeHUD.SafeInvoke(isUsingDetailedHUD);
			}
		}
	}

	public Checkpoint checkpoint
	{
		// Searches all Checkpoint objects for the first one that is active and enabled with id 0,
		// and caches it. While none matches, this returns null and searches again on every read.
		get
		{
			if (theCheckpoint == null)
			{
				var checkpointsFound = UnityEngine.Object.FindObjectsOfType<Checkpoint>();
				for (int i = 0; i < checkpointsFound.Length; i++)
				{
					if (checkpointsFound[i].isActiveAndEnabled && checkpointsFound[i].gameObject.activeSelf && checkpointsFound[i].id == 0)
					{
						theCheckpoint = checkpointsFound[i];
						break;
					}
				}
			}
			return theCheckpoint;
		}
	}

	public string currentBestTimeString
	{
		get
		{
			var stats = Singletons.saveGame.GetStatsForLevel(Singletons.levelManager.currentLevel.ToString(), difficulty);
			var time = stats.GetBestSpeedRunTime(!isAttempting100Pct);
			return LightfallUtilities.FormatMs(time, true, false);
		}
	}

	public string elapsedTimeString
	{
		get { return LightfallUtilities.FormatMs(runTime, true, false); }
	}

	public bool IsTimerRunning()
	{
		return isTimerRunning;
	}

	// Last level's speed run time
	public float lastRunTime { get; private set; }

	// Should be the global run time stored as a level time
	public float lastRunBestTime { get; private set; }

	public float currentRunTime { get { return runTime; } }
	public int deathCount { get { return numDeathsForCurrentLevel; } }

	public static event Action<GameMode> onGameModeChanged;
	public static event Action<bool> onPauseStateChanged;
	public static event Action<bool> onChangeHUD;
	public static event Action<ELevel, float, float> onSpeedRunFinished;

	public static event Action onPreGlobalRunStart;
	public static event Action onGlobalRunStarted;
	public static event Action<float, float> onGlobalRunFinished; // time, bestTime

	private bool isReload;

	public static void FinishSpeedRunLevel(ELevel level, float runTime, float bestTime)
	{
		onSpeedRunFinished.SafeInvoke(level, runTime, bestTime);
	}

	public static void StartGlobalRun()
	{
		onPreGlobalRunStart.SafeInvoke();
		onGlobalRunStarted.SafeInvoke();
	}

	public static void FinishGlobalRun(float runTime, float bestTime)
	{
		onGlobalRunFinished.SafeInvoke(runTime, bestTime);
	}

	public void PrepareToReloadFullSpeedRunLevel()
	{
		// The flag makes the next OnLevelLoaded skip ResetGameplayValues, so the run time and
		// death count carry into the restarted level. That one load consumes the flag.
		isReload = true;

		// when the player loads a level again by hitting the restart button,
		//	the time counter must not keep running, so it is stopped here
		PauseTimer();
	}

	public event Action onReset;

	public GameMode()
	{
	}

	~GameMode()
	{
		UnregisterGameplayEvents();
		UnregisterLevelEvents();
	}

	public void InitGameModePerLevel(GameObject hardModePrefab)
	{
		// The hard-mode prefab is spawned at the origin only on Hard. Registration is attempted on
		// every call, but its guard lets it take effect once.
		if (difficulty == EDifficulty.Hard && hardModePrefab != null)
		{
			UnityEngine.Object.Instantiate(hardModePrefab, Vector3.zero, Quaternion.identity);
		}
		RegisterGameplayEvents();
	}

	public void SetGameMode(EDifficulty diff, bool speedRun, bool singleLevel = false, bool attempt100Pct = false)
	{
		difficulty = diff;
		isSpeedRun = speedRun;
		isSingleLevel = singleLevel;
		isAttempting100Pct = attempt100Pct;

		// Only a multi-level speed run whose settings ask for it gets the detailed HUD; a
		// single-level speed run always gets false.
		this.useDetailedHUD = isSpeedRun && !isSingleLevel && Singletons.saveGame.settings.WantsToUseDetailedHud();

		onGameModeChanged.SafeInvoke(this);
	}

	public void StartCurrentProgression(Action onLevelLoaded)
	{
		// Waits for the save to load, then restores the saved slot's difficulty as a non-speed-run
		// mode along with its level start play time. It then loads that level at the saved
		// checkpoint without the speed-run score check.
		Singletons.saveGame.WaitUntilLoaded(() => {
			ELevel level;
			EDifficulty difficulty;
			int checkpoint;
			float levelStartTime;
			Singletons.saveGame.currentProgressionSlot.GetProgression(out level, out difficulty, out checkpoint, out levelStartTime);
			SetGameMode(difficulty, false, false);
			Singletons.saveGame.SetLevelStartPlayTime(levelStartTime);
			Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(level, checkpoint), false, onLevelLoaded);
		});
	}

	public void StartGame (ELevel level, Action onLevelLoaded)
	{
		StartGame(new LoadLevelInfo(level), onLevelLoaded);
	}

	public void StartGame(LoadLevelInfo level, Action onLevelLoaded)
	{
		Singletons.saveGame.WaitUntilLoaded(() => {
			// The score check is requested only for a speed run whose target is SplashScreen, NONE
			// or Max; loading a gameplay level passes false.
			bool isSplashOrMenuLevel = level.level == ELevel.SplashScreen || level.level == ELevel.NONE || level.level == ELevel.Max;
			bool shouldCheckForSpeedrun = isSpeedRun && level != null && isSplashOrMenuLevel;
			Singletons.levelManager.LoadNextLevel(level, shouldCheckForSpeedrun, onLevelLoaded);
		});
	}

	private void ResetGameplayValues()
	{
		isTimerRunning = false;
		runTime = 0;
		numDeathsForCurrentLevel = 0;
		onReset.SafeInvoke();
	}

	private void RegisterGameplayEvents()
	{
		// Guards against adding the handlers twice across repeated InitGameModePerLevel calls. If
		// gameUpdate or levelManager is null on the first call, those handlers are not added later
		// either.
		if (hasRegisteredGameplayEvents)
		{
			return;
		}
		hasRegisteredGameplayEvents = true;
		LevelManager.onReachedLevelEnd += OnReachedLevelEnd;
		onSpeedRunFinished += OnSpeedRunLevelFinished;
		if (Singletons.gameUpdate != null)
		{
			Singletons.gameUpdate.onUpdate += OnUpdate;
		}
		if (Singletons.levelManager != null)
		{
			Singletons.levelManager.onLevelLoaded += OnLevelLoaded;
			Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
		}
	}

	private void UnregisterGameplayEvents()
	{
		LevelManager.onReachedLevelEnd -= OnReachedLevelEnd;
		onSpeedRunFinished -= OnSpeedRunLevelFinished;
		if (Singletons.gameUpdate != null)
		{
			Singletons.gameUpdate.onUpdate -= OnUpdate;
		}
		if (Singletons.levelManager != null)
		{
			Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
			Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
		}
	}

	/// <summary>
	/// Bound on each level load and unbound at the level-end black fade, so the death and spawn
	/// handlers follow the noxState of the loaded level.
	/// </summary>
	private void RegisterLevelEvents()
	{
		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeath += OnNoxDeath;
			Singletons.noxState.onSpawn += OnNoxSpawn;
		}
	}

	private void UnregisterLevelEvents()
	{
		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeath -= OnNoxDeath;
			Singletons.noxState.onSpawn -= OnNoxSpawn;
		}
	}

	private void OnUpdate(float deltaTime)
	{
		if (isTimerRunning)
		{
			runTime = runTime + deltaTime;
		}
	}

	private void OnLevelLoaded()
	{
		// A prepared reload keeps the counters; any other load starts from zero and raises
		// onReset.
		if (isReload)
		{
			isReload = false;
		}
		else
		{
			ResetGameplayValues();
		}
		RegisterLevelEvents();
	}

	private void OnLevelUnloaded()
	{
		UnregisterLevelEvents();
	}

	private void OnReachedLevelEnd()
	{
		PauseTimer();
	}

	private void OnNoxSpawn()
	{
		ResumeTimer();
	}

	private void OnNoxDeath()
	{
		// Each death is counted and stops the clock until the next spawn resumes it. In a
		// single-level Hard speed run a death also zeroes the time and the count, so 40 s with 3
		// deaths becomes 0 s with 0 deaths.
		numDeathsForCurrentLevel = numDeathsForCurrentLevel + 1;
		PauseTimer();

		if (isSpeedRun && isSingleLevel && difficulty == EDifficulty.Hard)
		{
			ResetTimer();
			ResetDeathCount();
		}
	}

	private void OnSpeedRunLevelFinished(ELevel level, float time, float best)
	{
		lastRunTime = time;
		lastRunBestTime = best;
	}

	public void ResumeTimer()
	{
		isTimerRunning = true;
	}

	public void PauseTimer()
	{
		isTimerRunning = false;
	}

	// reset the speed run timer
	public void ResetTimer()
	{
		runTime = 0;
	}

	// reset the death count
	public void ResetDeathCount()
	{
		numDeathsForCurrentLevel = 0;
	}


	public void ResetSpeedRunTimes()
	{
		// Clears the best speed-run time in every level's stats, then saves the stats once, and
		// OnStatsSaved receives the result.
		var statsForLevels = Singletons.saveGame.GetAllStats();
		for (int i = 0; i < statsForLevels.Count; i++)
		{
			statsForLevels[i].ResetBestSpeedRunTime();
		}
		Singletons.saveGame.stats.Save(OnStatsSaved);
	}

	private void OnStatsSaved(TelmeTra.ESaveResult result)
	{
		if (result != TelmeTra.ESaveResult.Success)
		{

		}
	}
	
	public void Pause(bool setInputMode = false, Action onStateChanged = null)
	{
		SetPaused(true, setInputMode, onStateChanged);
	}

	public void Unpause(bool setInputMode = false, Action onStateChanged = null, bool setInputmodeToPlay = true)
	{
		SetPaused(false, setInputMode, onStateChanged);
	}

	public void Resume(bool setInputMode = false, Action onStateChanged = null)
	{
		Unpause(setInputMode, onStateChanged);
	}

	public void SetPaused(bool paused, bool setInputMode = false, Action onStateChanged = null)
	{
		// Asking for the current state does nothing, so pause or unpause effects are not applied
		// twice in a row.
		if (isPaused == paused)
		{
			return;
		}

		isPaused = paused;

		if (isPaused)
		{
			unpauseTimer.SafeCancel();
			inputTimer.SafeCancel();
			Singletons.voiceOverPlayer.PauseCurrentSequence();
			Singletons.videoPlayer.PauseCurrentVideo();
			Singletons.audio.PauseSound("Nox_Death");
			if (setInputMode)
			{
				Singletons.inputController.GetRawInputQuick().EnableMenuMode();
			}
			// The time scale is saved so that an existing slow motion comes back on resume.
			// The scale is 0 only while an earlier unpause is still pending: the saved one is kept.
			if (Time.timeScale > 0f)
			{
				timescaleBeforePause = Time.timeScale;
			}
			Time.timeScale = 0f;
			onStateChanged.SafeInvoke();
			onPauseStateChanged.SafeInvoke(isPaused);
		}
		else
		{
			// isPaused is already false at this point, but time and media resume only after
			// UNPAUSE_DELAY (0.1 s) of unscaled time, which keeps running while timeScale is 0. A
			// 0.5 slow motion that is paused and then unpaused returns to 0.5 after 0.1 real
			// seconds. Play input follows UNPAUSE_INPUT_DELAY later on scaled time, and the
			// callbacks fire only when the delay ends.
			unpauseTimer.StartAutoTimer(UNPAUSE_DELAY, () => {
				Time.timeScale = timescaleBeforePause;
				Singletons.audio.ResumeSound("Nox_Death");
				if (setInputMode)
				{
					inputTimer.StartAutoTimer(UNPAUSE_INPUT_DELAY, () => {
						Singletons.inputController.GetRawInputQuick().EnablePlayMode();
					}, true, GameUpdate.ETimerType.Time);
				}
				Singletons.voiceOverPlayer.ResumeCurrentSequence();
				Singletons.videoPlayer.ResumeCurrentVideo();
				onStateChanged.SafeInvoke();
				onPauseStateChanged.SafeInvoke(isPaused);
			}, true , GameUpdate.ETimerType.UnscaledTime);
		}
	}
}
