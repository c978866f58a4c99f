/*
 * Drives level changes. LoadNextLevel fades to black; OnLevelEndFadeBlack then pauses the timer,
 * shows a speed-run score screen when due and raises onLevelEnd_BlackFade. Next the loading screen
 * is shown, and LoadNextScene switches to EmptyScene and then, after LOAD_SCENE_DELAY, to the
 * scene named after the target ELevel. LevelLoaded records currentLevel, clears the end flag and
 * raises onLevelLoaded. The nested LoadSceneOp polls a Unity scene load and reports the outcome
 * through its callback.
 */
using UnityEngine;
using System;
using UnityEngine.SceneManagement;

public class LevelManager : MonoBehaviour
{
	public const int LEVEL_COUNT = 3;
	public const string UNITY_SCENE_EXTENSION = ".unity";
	public const float LOAD_SCENE_DELAY = 0.5f;

	public LoadLevelInfo loadData { get; private set; }

	[HideInInspector]
	public ELevel nextLevel;

	[HideInInspector]
	public ELevel levelLoading;

	[HideInInspector]
	public ELevel currentLevel;

	public const string EMPTY_SCENE = "EmptyScene";

	private bool hasReachedEnd = false;
	private bool checkForSpeedrun = false;
	private System.Action onFadeBlackComplete;
	private TimerWrapper delay;
	private TimerWrapper hideDelay;

	public static event System.Action onReachedLevelEnd;
	public event System.Action onLevelEnd_BlackFade;
	public event System.Action onLevelLoaded;

	/// <summary>
	/// The static onReachedLevelEnd fires only on a change from false to true, so setting true
	/// again while already at the end does not fire it a second time.
	/// </summary>
	public bool hasReachedTheEnd
	{
		get
		{
			return hasReachedEnd;
		}
		set
		{
			if(value && !hasReachedEnd)
			{
				hasReachedEnd = value;
				onReachedLevelEnd.SafeInvoke();
			}
			else
			{
				hasReachedEnd = value;
			}
		}
	}

	/// <summary>
	/// Takes the last path segment and cuts it at the last ".unity". With '/' among the separators,
	/// "Scenes/Level1.unity" gives "Level1", a name without the extension is returned unchanged,
	/// and null or empty input gives an empty string.
	/// </summary>
	public static string GetSceneNameFromPath(string path)
	{
		if (!string.IsNullOrEmpty(path))
		{
			string[] names = path.Split(TelmeTra.SaveGameManager.POSSIBLE_PATH_SEPARATORS);
			if (names.Length > 0)
			{
				string nameWithExtension = names[names.Length - 1];
				int lastDot = nameWithExtension.LastIndexOf(UNITY_SCENE_EXTENSION);
				if(lastDot >= 0)
				{
					return nameWithExtension.Remove(lastDot);
				}
				else
				{
					return nameWithExtension;
				}
			}
		}
		return string.Empty;
	}

	public static ELevel FindCurrentLevel()
	{
		// Compares the active scene's name exactly with each ELevel name; a scene that matches
		// none gives NONE.
		ELevel foundLevel = ELevel.NONE;
		var scene = SceneManager.GetActiveScene();
		string sceneName = scene.name;

		// Now we'll try to find what level this scene name corresponds to
		ELevel[] allLevels = (ELevel[])Enum.GetValues(typeof(ELevel));
		for (int i = 0; i < allLevels.Length; i++)
		{
			string levelName = allLevels[i].ToString();
			if (!string.IsNullOrEmpty(levelName) && levelName.Equals(sceneName))
			{
				foundLevel = allLevels[i];
				break;
			}
		}
		return foundLevel;
	}

	public void LoadNextLevel(LoadLevelInfo info, bool checkForSpeedrun = true, System.Action onFadeBlackComplete = null)
	{
		// Only stores the request and starts the fade; the rest runs in OnLevelEndFadeBlack once
		// the screen is opaque.
		loadData = info;
		this.checkForSpeedrun = checkForSpeedrun;
		nextLevel = info.level;
		this.onFadeBlackComplete = onFadeBlackComplete;
		Singletons.blackFade.FadeToOpaque(OnLevelEndFadeBlack);
	}

	private void OnLevelEndFadeBlack()
	{
		Singletons.gameMode.PauseTimer();
		UnhandledOperation.InvalidateAllOperations();
		Singletons.voiceOverPlayer.StopCurrentSequence();

		// A single-level speed run always gets the score screen, while a full run gets it only
		// when the next level is SplashScreen, at the end of the run.
		if(checkForSpeedrun && Singletons.gameMode.isSpeedRun)
		{
			if (Singletons.gameMode.isSingleLevel)
			{
				Singletons.menu.ShowMainMenu(EMenu.SpeedrunScoreScreen, new SpeedrunScoreScreen.InitInfo() { localPlayerId = 0, finishedLevel = currentLevel, isFullSpeedRun = false });
			}
			else if(nextLevel == ELevel.SplashScreen)
			{
				Singletons.menu.ShowMainMenu(EMenu.SpeedrunScoreScreen, new SpeedrunScoreScreen.InitInfo() { localPlayerId = 0, finishedLevel = currentLevel, isFullSpeedRun = true });
			}
		}

		LightfallUtilities.SafeInvokeAndNull(ref onFadeBlackComplete);
		onLevelEnd_BlackFade.SafeInvoke();

		ShowLoadingScreenAndStartLoading();
	}

	private void ShowLoadingScreenAndStartLoading()
	{
		Singletons.menu.ShowMenu(EMenu.LoadingScreen);
		Singletons.blackFade.FadeToTransparent(0.15f, LoadNextScene);
	}

	private LoadSceneOp lsOp;

	private static LoadSceneOp s_EmptySceneOp = null;

	private void LoadNextScene()
	{
		if(lsOp != null)
		{
			lsOp.Cancel();
		}

		levelLoading = nextLevel;

		// Loading EmptyScene first takes down the old level before the target loads, and if that
		// step fails nothing further happens. The loading screen is hidden after the target load
		// ends, whether or not it succeeded.
		LoadEmptySceneAsync((isEmptySceneSuccess) => {
			if (isEmptySceneSuccess)
			{
				delay.StartAutoTimer(LOAD_SCENE_DELAY, () => {
					lsOp = LoadSceneAsync(nextLevel.ToString(), (isSuccess) => {
						lsOp = null;
						HideLoadingScreenAfterDelay();
					});
				}, true, GameUpdate.ETimerType.UnscaledTime);
			}
		});
	}

	private void HideLoadingScreenAfterDelay()
	{
		hideDelay.StartAutoTimer(0.25f, () => {
			Singletons.menu.HideMenu(EMenu.LoadingScreen);
		},true, GameUpdate.ETimerType.UnscaledTime);
	}

	public void LevelLoaded()
	{
		// levelLoading is NONE when LevelLoaded has already run since the last LoadNextScene; the
		// level then comes from the active scene name.
		if (levelLoading == ELevel.NONE)
		{
			currentLevel = FindCurrentLevel();
		}
		else
		{
			currentLevel = levelLoading;
		}

		levelLoading = ELevel.NONE;
		hasReachedTheEnd = false;
		
		// Raised after currentLevel is set, so GameMode's reset and noxState binding happen with
		// the new level in place.
		onLevelLoaded.SafeInvoke();

		HideLoadingScreenAfterDelay();
	}

	private void Awake()
	{
		currentLevel = FindCurrentLevel();
		// Starting in an unlisted scene is treated as SplashScreen.
		if(currentLevel == ELevel.NONE)
		{
			currentLevel = ELevel.SplashScreen;
		}

		levelLoading = currentLevel;
		loadData = new LoadLevelInfo(currentLevel);
		delay = new TimerWrapper();
		hideDelay = new TimerWrapper();
	}

	private void Start()
	{
	}

	private void OnDestroy()
	{
		delay.SafeCancel();
		hideDelay.SafeCancel();
		if(lsOp != null)
		{
			lsOp.Cancel();
		}
	}

	public class LoadSceneOp
	{
		private UnityEngine.AsyncOperation op;
		private AsyncOperation async;
		private Action<bool> onResult;
		private Action endCallback;

		/// <summary>
		/// If the wrapped operation fails to start, the callback gets false at once. Otherwise Tick
		/// polls op.isDone, and Finish reports success unless canceled, then runs the end callback.
		/// </summary>
		public LoadSceneOp(UnityEngine.AsyncOperation op, Action<bool> callback)
		{
			this.op = op;
			this.onResult = callback;

			async = new AsyncOperation(Init, Tick, Finish, false, false);

			if (!async.Run())
			{
				callback.SafeInvoke(false);
			}
		}

		public void SetEndCallback(Action callback)
		{
			endCallback = callback;
		}

		public bool Cancel()
		{
			return async.Cancel();
		}

		private void Init()
		{
			// A null Unity operation is cancelled right away, so it ends as canceled.
			if (op == null)
			{
				async.Cancel();
			}
		}

		private bool Tick(float dt)
		{
			return op.isDone;
		}

		private bool Finish(bool wasCanceled)
		{
			var success = !wasCanceled;
			onResult.SafeInvoke(success);
			endCallback.SafeInvoke();
			return success;
		}
	}

	public static void LoadEmptyScene(Action callback)
	{
		SceneManager.LoadScene(EMPTY_SCENE, LoadSceneMode.Single);
		callback.SafeInvoke();
	}

	public static void LoadEmptySceneAsync(Action<bool> onLoaded)
	{
		// Only one empty-scene load is tracked, and a newer request cancels the older one.
		if (s_EmptySceneOp != null)
		{
			s_EmptySceneOp.Cancel();
		}

		s_EmptySceneOp = new LoadSceneOp(SceneManager.LoadSceneAsync(EMPTY_SCENE, LoadSceneMode.Single), (isSuccess) => {
			s_EmptySceneOp = null;
			onLoaded.SafeInvoke(isSuccess);
		});
	}

	public static void LoadSceneSync(string scene)
	{
		SceneManager.LoadScene(scene, LoadSceneMode.Single);
	}

	public static LoadSceneOp LoadSceneAsync(string scene, Action<bool> onLoaded)
	{
		return new LoadSceneOp(SceneManager.LoadSceneAsync(scene, LoadSceneMode.Single), (isSuccess) => {
			onLoaded.SafeInvoke(isSuccess);
		});
	}
}
