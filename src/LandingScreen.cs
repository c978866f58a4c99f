/*
 * Boot screen that engages a main user and then, in parallel, refreshes that user, optionally
 * updates localization data and loads the save game the first time. When all of that settles, it
 * reports an EResult to the Info callback and to static WaitForCompletion listeners. Progress is
 * not stored; the state property derives it from local flags and global user and save states, and
 * Update relabels on each change. Static fields keep the loaded user and a loaded flag across
 * instances, so a later screen can skip. On failure it disengages the user and either completes
 * with a failure result or, after a cooldown, lets any button press retry.
 */
using TelmeTra;
using System;
using UnityEngine;
using UnityEngine.UI;

public class LandingScreen : AbstractMenu {
	public enum EState {
		None,
		EngagingUser,
		RefreshingLeaderboards,
		LoadingSaveGame,
		UpdatingLocalization
	}

	public enum EResult {
		Success,
		Skipped,
		FailedToEngageUser
	}

	public enum EFailure {
		UserEngagement
	}

	/// <summary>
	/// Options for one boot run. ignoreDelay skips firstEngagementDelay, and goToSplash picks
	/// showing the main menu over just hiding this screen. closeMenuOnFailure completes at once on
	/// failure instead of waiting for a retry, and autoSkipIfAlreadyLoaded completes with Skipped
	/// when a valid user is already loaded.
	/// </summary>
	public class Info {
		public bool ignoreDelay = false;
		public bool goToSplash = true;
		public bool closeMenuOnFailure = false;
		public bool autoSkipIfAlreadyLoaded = false;
		public Action<EResult> callback;

		public Info() {
			ignoreDelay = false;
			goToSplash = true;
			closeMenuOnFailure = false;
			autoSkipIfAlreadyLoaded = false;
		}
	}

	/// <summary>
	/// Animator bool that stays true while loading or after a failure, and turns false only when
	/// manual retry is enabled.
	/// </summary>
	private const string LOADING_ANIM_PARAM = "IsLoading";

	#region Public Data

	/// <summary>
	/// Delays passed to StartAutoTimer: one before the first engagement attempt, one after a
	/// failure before retry input is allowed.
	/// </summary>
	public float firstEngagementDelay = 0.5f;
	public float engagementCooldown = 1f;

	public Text stateInfoLabel = null;
	public Text failInfoLabel = null;

	public static bool wasLoaded => s_WasLoaded;
	public static CrossPlatformUser loadedUser => s_LoadedUser;

	#endregion

	#region Private Data

	/// <summary>
	/// True after the first successful run. It is reset when a different main user is engaged or
	/// the loaded user disengages.
	/// </summary>
	private static bool s_WasLoaded = false;
	private static CrossPlatformUser s_LoadedUser = null;
	/// <summary>
	/// Lets the static disengage handler reach the live screen so it can fail an active load.
	/// </summary>
	private static LandingScreen s_Instance = null;

	/// <summary>
	/// Static listeners queued by WaitForCompletion, invoked and cleared by the next Complete.
	/// </summary>
	private static Action<EResult> onResult = null;

	/// <summary>
	/// True during every attempt. Only EnableManualEngagement clears it, which enables
	/// press-any-button retry.
	/// </summary>
	private bool isInputDisabled = false;
	private bool isRefreshingMainUser = false;
	private bool isLoadingSaveGame = false;
	private bool isUpdatingLocData = false;
	/// <summary>
	/// Keeps late callbacks from an aborted attempt from completing with Success after Fail.
	/// </summary>
	private bool hasFailed = false;

	private EState lastState = EState.None;

	private Info initData = null;
	private TimerWrapper engageDelayTimer = null;
	
	#endregion

	#region Static Interface

	/// <summary>
	/// Returns Success at once if a valid user is already loaded. Otherwise the listener receives
	/// whatever result the next Complete reports, which may be Skipped or a failure.
	/// </summary>
	public static void WaitForCompletion(Action<EResult> onDone) {
		if (s_WasLoaded && s_LoadedUser.IsValidSafe()) {
			onDone.SafeInvoke(EResult.Success);
			return;
		}

		onResult += onDone;
	}

	#endregion

	public Animator anim { get; private set; }

	#region Component Interface

	/// <summary>
	/// Besides caching the Animator, applies app-wide timing settings. The frame-rate cap is set
	/// only when the platform's targetFps is above 0.
	/// </summary>
	protected override void Awake() {
		base.Awake();

		s_Instance = this;
		anim = GetComponent<Animator>();
		
		engageDelayTimer = new TimerWrapper();

		if (ApplicationData.GetInstance().forceFixedDeltaTime) {
			Time.fixedDeltaTime = ApplicationData.GetInstance().fixedDeltaTime;
		}

		if (ApplicationData.GetInstance().forceMaxDeltaTime) {
			Time.maximumDeltaTime = ApplicationData.GetInstance().maxDeltaTime;
		}

		int fps = SupportedPlatforms.GetData(SupportedPlatforms.GetCurrentPlatform()).targetFps;
		if (fps > 0) {
			Application.targetFrameRate = fps;
		}
	}

	#endregion

	#region Menu Interface

	public override void Init(object info) {
		base.Init(info);

		initData = info as Info;
		if (initData == null) {
			initData = new Info();
		}
	}

	protected override void Start() {
		base.Start();
		Singletons.inputController.GetRawInputQuick();

		if (stateInfoLabel != null) {
			stateInfoLabel.text = string.Empty;
		}

		if (failInfoLabel != null) {
			failInfoLabel.text = string.Empty;
		}

		// Input is registered but disabled, so OnPreInputUpdate swallows all input while the
		// screen is up.
		isInputDisabled = true;
		RegisterToInput();

		lastState = EState.None;

		if (anim != null) {
			anim.SetBool(LOADING_ANIM_PARAM, true);
		}

		// Start takes one of three paths: skip when already loaded, engage now, or engage after
		// the first delay.
		if (initData.autoSkipIfAlreadyLoaded && s_WasLoaded && s_LoadedUser.IsValidSafe()) {
			Complete(EResult.Skipped);
		}
		else if (initData.ignoreDelay) {
			EngageMainUser();
		}
		else {
			engageDelayTimer.StartAutoTimer(firstEngagementDelay, EngageMainUser);
		}
	}

	protected override void OnDestroy() {
		// Being destroyed mid-load counts as a failure, so the user is disengaged and, with
		// closeMenuOnFailure, listeners still get a result.
		if (state != EState.None) { //We are currently loading...
			Fail(EFailure.UserEngagement);
		}

		engageDelayTimer.SafeCancel();

		if (s_Instance == this) {
			s_Instance = null;
		}

		base.OnDestroy();
	}

	#endregion

	/// <summary>
	/// Waits until no user is refreshing or engaging. It reuses MainUser only when it is valid and
	/// is the cached loaded user. Otherwise it clears the cache, disengages any current main user,
	/// creates and engages a local user, and waits again before OnUserEngaged.
	/// </summary>
	private void EngageMainUser() {
		hasFailed = false;
		isInputDisabled = true;

		if (failInfoLabel != null) {
			failInfoLabel.text = string.Empty;
		}

		CrossPlatformUser.WaitForNoUsersRefreshingOrEngaging(() => {
			if (!CrossPlatformUser.MainUser.IsValidSafe() || CrossPlatformUser.MainUser != s_LoadedUser) {
				s_WasLoaded = false;
				s_LoadedUser = null; //No user, no loaded user

				if (CrossPlatformUser.MainUser != null) {
					CrossPlatformUser.MainUser.DisengagePlayer(true);
				}

				CrossPlatformUser user = CrossPlatformUser.CreateLocalUser();
				user.EngagePlayer(0, (success) => {
					if (success) {
						CrossPlatformUser.WaitForNoUsersRefreshingOrEngaging(() => {
							OnUserEngaged(user);
						});
					}
					else {
						Fail(EFailure.UserEngagement);
					}
				});
			}
			else {
				OnUserEngaged(CrossPlatformUser.MainUser);
			}
		});
	}

	/// <summary>
	/// Starts up to three jobs at once. Each job's callback clears its own flag and calls
	/// CheckIfFinished, so completion happens after whichever job finishes last.
	/// </summary>
	private void OnUserEngaged(CrossPlatformUser user) {
		if (!user.IsValidSafe()) {
			return;
		}

		s_LoadedUser = user;

		// Removing before adding keeps exactly one subscription across repeated engagements.
		CrossPlatformUser.onUserDisengaged -= OnUserDisengaged;
		CrossPlatformUser.onUserDisengaged += OnUserDisengaged;

		// All flags are set before any job starts, so a callback that returns immediately still
		// sees the other jobs pending. For example, a second visit with the same user has
		// s_WasLoaded true and so skips the save game.
		isRefreshingMainUser = true;
		isUpdatingLocData = ApplicationData.GetInstance().updateLocOnBoot;
		isLoadingSaveGame = !s_WasLoaded;

		user.Refresh(OnMainUserRefreshed);
		if (isUpdatingLocData) {
			LocalizationUtils.UpdateLoc(I2.Loc.eSpreadsheetUpdateMode.Merge, OnLocDataUpdated);
		}
		if(isLoadingSaveGame) {
			Singletons.saveGame.WaitUntilLoaded(OnSaveGameReady);
		}
	}

	private void OnMainUserRefreshed(bool success) {
		isRefreshingMainUser = false;
		CheckIfFinished();
	}

	/// <summary>
	/// Applies the saved language if it differs from the current one before checking completion.
	/// </summary>
	private void OnSaveGameReady() {
		isLoadingSaveGame = false;

		string lan = Singletons.saveGame.settings.GetLanguage();
		if (LocalizationUtils.GetLanguage() != lan) {
			LocalizationUtils.SetLanguage(lan);
		}
		CheckIfFinished();
	}

	private void OnLocDataUpdated(bool success) {
		isUpdatingLocData = false;
		CheckIfFinished();
	}

	/// <summary>
	/// Reacts only to the cached loaded user. It unsubscribes, fails any load in progress, and
	/// forgets the user so the next boot engages again.
	/// </summary>
	private static void OnUserDisengaged(CrossPlatformUser user) {
		if (s_LoadedUser != null && user == s_LoadedUser) {
			CrossPlatformUser.onUserDisengaged -= OnUserDisengaged;

			if (s_Instance != null && s_Instance.state != EState.None) {
				s_Instance.Fail(EFailure.UserEngagement);
			}

			s_WasLoaded = false;
			s_LoadedUser = null;
		}
	}
	
	/// <summary>
	/// The state check also covers global engaging, refreshing and save-loading states, not just
	/// this screen's flags.
	/// </summary>
	private void CheckIfFinished() {
		if (hasFailed) {
            return;
        }

		if (state != EState.None) {
			//We are currently loading...
			return;
		}

		Complete(EResult.Success);
	}

	/// <summary>
	/// Only Success sets the loaded flag. Navigation happens before the callbacks, and onResult is
	/// cleared so each waiter is notified once.
	/// </summary>
	private void Complete(EResult result) {
		if (!s_WasLoaded && result == EResult.Success) {
			s_WasLoaded = true;
		}

		if (initData.goToSplash) {
			Singletons.menu.ShowMainMenu(EMenu.MainMenu);
		}
		else {
			Singletons.menu.HideMenu(this);
		}

		initData.callback.SafeInvoke(result);
		LightfallUtilities.SafeInvokeAndNull(ref onResult, result);
	}

	/// <summary>
	/// Clearing the flags lets state return to None. hasFailed then blocks CheckIfFinished from
	/// reporting Success.
	/// </summary>
	private void Fail(EFailure cause) {
		isRefreshingMainUser = false;
		isLoadingSaveGame = false;
		isUpdatingLocData = false;
		hasFailed = true;

		if (s_LoadedUser != null) {
			s_LoadedUser.DisengagePlayer(true);
		}

		if (anim != null) {
			anim.SetBool(LOADING_ANIM_PARAM, true);
		}

		if (failInfoLabel != null) {
			failInfoLabel.text = "Failed to load the user data (cause: " + cause.ToString() + ").";
		}

		// With closeMenuOnFailure, the failure is reported through Complete. Otherwise a retry is
		// offered after the cooldown, unless this screen is already destroyed.
		if (initData.closeMenuOnFailure) {
			Complete(FailureToResult(cause));
		}
		else if(!LightfallExtensions.WasDestroyed(this)) {
			engageDelayTimer.StartAutoTimer(engagementCooldown, EnableManualEngagement);
		}
	}

	/// <summary>
	/// Every failure cause currently maps to FailedToEngageUser.
	/// </summary>
	private EResult FailureToResult(EFailure cause) {
		switch (cause) {
			case EFailure.UserEngagement: default: {
				return EResult.FailedToEngageUser;
			}
		}
	}

	private void EnableManualEngagement() {
		isInputDisabled = false;
		if (anim != null) {
			anim.SetBool(LOADING_ANIM_PARAM, false);
		}
	}

	protected override void OnStartUsingController() {
		base.OnStartUsingController();
	}

	protected override void OnStartUsingKeyboard() {
		base.OnStartUsingKeyboard();
	}

	protected override void RegisterInputListeners_Internal(int assignedPriority) {
		base.RegisterInputListeners_Internal(assignedPriority);

		InputController.RegisterToPreInputUpdate(OnPreInputUpdate, assignedPriority, ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal() {
		base.UnregisterInputListeners_Internal();

		InputController.UnregisterFromPreInputUpdate(OnPreInputUpdate);
	}

	private void OnPreInputUpdate(InputController.InputLoopEventData data) {
		// A retry starts only when retry is enabled, no other listener fully consumed the event,
		// and some button went down. Every update is then consumed, whether or not it started a
		// retry.
		if (!isInputDisabled && !data.WasAnyEventFullyConsumed() && data.rawInput.GetAnyButtonDown()) {
			EngageMainUser();
		}

		data.FullyConsume();
		Singletons.inputController.Stop(true, false);
	}
	/// <summary>
	/// Order sets priority. For example, with a user refresh and a save load both pending, the
	/// result is LoadingSaveGame.
	/// </summary>
	public EState state {
		get {
			if(CrossPlatformUser.isEngagingAnyUser) {
				return EState.EngagingUser;
			}

			if(isLoadingSaveGame || SaveGameManager.state == SaveGameManager.EState.Loading) {
				return EState.LoadingSaveGame;
			}

			if(isUpdatingLocData) {
				return EState.UpdatingLocalization;
			}

			if(isRefreshingMainUser || CrossPlatformUser.isRefreshingAnyUser) {
				return EState.EngagingUser;
			}

			return EState.None;
		}
	}

	/// <summary>
	/// lastState starts as None, so the label is first set when some state other than None appears.
	/// </summary>
	protected virtual void Update() {
		EState current = state;
		if (current != lastState) {
			OnStateChanged(lastState, current);
			lastState = current;
		}
	}
	
	protected virtual void OnStateChanged(EState old, EState current) {
		if (stateInfoLabel != null) {
			switch (current) {
				case EState.EngagingUser:		stateInfoLabel.text = "Loading user..."; break;
				case EState.LoadingSaveGame:	stateInfoLabel.text = "Loading saved game..."; break;
				case EState.RefreshingLeaderboards: stateInfoLabel.text = "Caching leaderboards..."; break;
				case EState.UpdatingLocalization: stateInfoLabel.text = "Updating localization data..."; break;
				default: case EState.None:		stateInfoLabel.text = string.Empty; break;
			}
		}
	}
}
