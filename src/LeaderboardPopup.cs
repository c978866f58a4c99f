using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;
using TelmeTra;

using System;
using System.Collections.Generic;

public class LeaderboardPopup : AbstractMenu
{
	public const string LOC_KEY_LEADERBOARD_EMPTY = "Leaderboard_Empty";
	public const string LOC_KEY_LEADERBOARD_NO_CONNECTION = "Leaderboard_NoInternetConnection";
	public const string LOC_KEY_LEADERBOARD_SERVICE_UNAVAILABLE = "Leaderboard_ServiceUnavailable";
	public const string LOC_KEY_FILTER_SELF = "Leaderboard_Filter_Self";
	public const string LOC_KEY_FILTER_FRIENDS = "Leaderboard_Filter_Friends";
	public const string LOC_KEY_FILTER_GLOBAL = "Leaderboard_Filter_Global";

	private const int NUM_PAGES_PER_QUERY = 5;

	public LeaderboardEntryUI[] entries = new LeaderboardEntryUI[0];
	public Text levelText;
	public Text difficultyText;
	public Text pctText;
	public Text filterText;
	public Text errorText;

	public ELevel level { get; private set; }
	public ELeaderboardFilter filter { get; private set; }
	public EDifficulty difficulty { get; private set; }
	public bool isAnyPercent { get; private set; }

	private SpinnerPopup spinner;
	private LeaderboardProfilePopup profilePopup;
	private InfoPopup infoPopup;
	private bool isExiting;
	private bool wasInPlayMode;
	private bool isInitialRefresh;

	// Indicates if any of the entries is currently selected
	private int selection;

	private bool canScrollDown;
	private bool wantsToSelectTopEntry;
	private bool isGlobalRankQuery;
	private int topGlobalRank;
	private int bottomGlobalRank;
	private int currentFriendTopIndex;
	private int currentFriendBottomIndex;
	private List<LeaderboardEntry> allFriends;


	public LeaderboardPopup() : base(false, true, false)
	{
	}

	protected override void Awake()
	{
		base.Awake();

		allFriends = new List<LeaderboardEntry>();
		currentFriendBottomIndex = -1;
		selection = -1;
		isInitialRefresh = true;
	}
	public override void Init(System.Object info)
	{
		base.Init(info);

		// Cast base info data to our own data type
		Info castInfo = info as Info;

		// In case nothing was passed or the info we got passed is not of our type, default it
		if(castInfo == null)
		{
			castInfo = new Info();
		}

		// Configure initial level and filters
		level = castInfo.level;
		filter = castInfo.filter;
		difficulty = castInfo.difficulty;
		isAnyPercent = castInfo.isAnyPercent;
	}
	protected override void Start()
	{
		base.Start();

		InputPoller IP = Singletons.inputController.GetRawInput(ownerLocalPlayerId);

		// Immediately disable play mode since we need input now
		wasInPlayMode = IP.IsInPlayMode();
		// Play mode is only restored in OnDestroy if it was active here, so a caller already in
		// menu mode keeps menu mode.
		if(wasInPlayMode)
		{
			IP.EnableMenuMode();
		}

		// Hide all labels
		HideErrorMessage();

		// populate entries initially
		RefreshLeaderboardFromFilter();

		// Refresh header labels
		RefreshLevelLabel(ELevelsMap.GetData(level));
		RefreshDifficultyLabel();
		RefreshFilterLabel();
	}
	protected override void OnDestroy()
	{
		if(wasInPlayMode)
		{
			Singletons.inputController.GetRawInput(ownerLocalPlayerId).EnablePlayMode();
		}
		
		HideInfoPopup();
		HideSpinnerPopup();
		HideProfilePopup();
		
		base.OnDestroy();
	}

	protected override void RegisterInputListeners_Internal(int assignedPriority)
	{
		base.RegisterInputListeners_Internal(assignedPriority);

		InputController.RegisterToPreInputUpdate(OnPreInput, assignedPriority, ownerLocalPlayerId);
		
		// Register to inputs we need
		InputController.RegisterToSingleButtonEvent("MenuUp",			OnInputUp,			assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuDown",			OnInputDown,		assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuNextTab",		OnInputNextTab,		assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuPreviousTab",	OnInputPrevTab,		assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuPageUp",		OnInputPageUp,		assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuPageDown",		OnInputPageDown,	assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuExtraAction",	OnInputExtraAction, assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuCancel", 		OnInputCancel,		assignedPriority, ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuOk", 			OnInputOk, 			assignedPriority, ownerLocalPlayerId);
	}
	protected override void UnregisterInputListeners_Internal()
	{
		base.UnregisterInputListeners_Internal();

		InputController.UnregisterFromPreInputUpdate(OnPreInput);

		// Unregister from the input events
		InputController.UnregisterFromSingleButtonEvent("MenuUp",			OnInputUp);
		InputController.UnregisterFromSingleButtonEvent("MenuDown",			OnInputDown);
		InputController.UnregisterFromSingleButtonEvent("MenuNextTab",		OnInputNextTab);
		InputController.UnregisterFromSingleButtonEvent("MenuPreviousTab",	OnInputPrevTab);
		InputController.UnregisterFromSingleButtonEvent("MenuPageUp",		OnInputPageUp);
		InputController.UnregisterFromSingleButtonEvent("MenuPageDown",		OnInputPageDown);
		InputController.UnregisterFromSingleButtonEvent("MenuExtraAction",	OnInputExtraAction);
		InputController.UnregisterFromSingleButtonEvent("MenuCancel",		OnInputCancel);
		InputController.UnregisterFromSingleButtonEvent("MenuOk",			OnInputOk);
	}

	// ============================================
	// Input response
	// ============================================
	private void OnPreInput(InputController.InputLoopEventData e)
	{
		// While exiting, all input is consumed and the input controller is stopped.
		if(isExiting)
		{
			e.FullyConsume();
			Singletons.inputController.Stop(true, true);
		}
		else
		{
			// Raises the input priority each frame so this popup receives input ahead of menus
			// under it.
			Singletons.inputController.SetMaximumPriority(GetInputPriority());
		}
	}
	private void OnInputOk(SingleButtonInputEvent e)
	{
		// selection stays -1 until the first result is drawn, so OK does nothing before that.
		if(selection >= 0 && entries[selection].HasValidData())
		{
			DisplayProfilePopup(
				new LeaderboardProfilePopup.Info()
				{
					localPlayerId	= ownerLocalPlayerId,
					entry			= entries[selection].rawData,
					parent			= this,
					level			= level,
					difficulty		= difficulty,
					isAnyPct		= isAnyPercent
				});
		}
	}
	private void OnInputCancel(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		e.FullyConsume();
		ClosePopup();
	}
	private void OnInputExtraAction(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		LoopFilter(+1);
	}
	private void OnInputPageDown(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		LoopLevel(+1);
	}
	private void OnInputPageUp(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		LoopLevel(-1);
	}
	private void OnInputPrevTab(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		LoopDifficultyAndCompletionType(-1);
	}
	private void OnInputNextTab(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		LoopDifficultyAndCompletionType(+1);
	}
	private void OnInputDown(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		ChangeSelection(+1);
	}
	private void OnInputUp(SingleButtonInputEvent e)
	{
		// Ignore inputs while exiting
		if(isExiting) return;

		// Cycle
		e.Consume();
		ChangeSelection(-1);
	}

	// ============================================
	// Behaviour
	// ============================================
	private void LoopFilter(int add)
	{
		ELeaderboardFilter[] filterValues = (ELeaderboardFilter[])Enum.GetValues(typeof(ELeaderboardFilter));
		if(add > 0)
		{
			// Assumes ELeaderboardFilter values run from 0 without gaps, so the value cast to int
			// is the index.
			int storedIndex = (int)filter;
			storedIndex = (storedIndex + add) % filterValues.Length;
			
			filter = (ELeaderboardFilter)storedIndex;
		}
		else if(add < 0)
		{
			int storedIndex = (int)filter;
			// C# % keeps the sign, so a negative result is wrapped by hand below: for 3 filters,
			// index 0 with add -1 becomes 2.
			storedIndex = (storedIndex + add) % filterValues.Length;
			if(storedIndex < 0)
			{
				storedIndex = filterValues.Length + storedIndex;
			}

			filter = (ELeaderboardFilter)storedIndex;
		}
		else
		{
			return;
		}

		// Refresh leaderboards
		RefreshLeaderboardFromFilter();

		// Refresh labels
		RefreshFilterLabel();
	}
	private void LoopLevel(int add)
	{
		if(add > 0)
		{
			// First moves to the next level, then from there to a speed-run level. If either step
			// gives null, the level and the board stay unchanged.
			LevelConfigData nextLevelScore = ELevelsMap.GetNextLevel(level, true);
			if(nextLevelScore != null)
			{
				nextLevelScore = ELevelsMap.GetNextSpeedRunLevel(nextLevelScore.Level(), true);
				if(nextLevelScore != null)
				{
					level = nextLevelScore.Level();

					// Refresh score entries
					RefreshLeaderboardFromFilter();

					// Refresh label
					RefreshLevelLabel(nextLevelScore);
				}
			}
		}
		else if(add < 0)
		{
			LevelConfigData prevLevelScore = ELevelsMap.GetPreviousLevel(level, true);
			if(prevLevelScore != null)
			{
				prevLevelScore = ELevelsMap.GetPreviousSpeedRunLevel(prevLevelScore.Level(), true);
				if(prevLevelScore != null)
				{
					level = prevLevelScore.Level();

					// Refresh score entries
					RefreshLeaderboardFromFilter();

					// Refresh label
					RefreshLevelLabel(prevLevelScore);
				}
			}
		}
	}
	/// <summary>
	/// Both the difficulty and the Any%/100% flag are cycled by one control. Forward goes X Any%
	/// -&gt; X 100% -&gt; next difficulty Any%. Backward goes the reverse way.
	/// </summary>
	private void LoopDifficultyAndCompletionType(int add)
	{
		// Early out to prevent any kind of recursion error
		if(add == 0) return;

		// Step through the combinations of difficulty and %, one step per unit of add
		if(add > 0)
		{
			if(isAnyPercent)
			{
				isAnyPercent = false;
			}
			else
			{
				isAnyPercent = true;

				EDifficulty[] diffValues = (EDifficulty[])Enum.GetValues(typeof(EDifficulty));
				// Assumes EDifficulty values run from 0 without gaps, so the cast back from the
				// index gives a real value.
				int index = ((int)difficulty + 1) % diffValues.Length;
				difficulty = (EDifficulty)index;
			}
			add--;
		}
		else
		{
			if(isAnyPercent)
			{
				isAnyPercent = false;

				EDifficulty[] diffValues = (EDifficulty[])Enum.GetValues(typeof(EDifficulty));
				// C# % keeps the sign, so -1 stays -1 here, and the else branch below handles the
				// wrap.
				int index = ((int)difficulty - 1) % diffValues.Length;
				if(index >= 0)
				{
					difficulty = (EDifficulty)index;
				}
				else
				{
					// The backward wrap is fixed to Hard and does not use the last value of the
					// enum.
					difficulty = EDifficulty.Hard;
				}
			}
			else
			{
				isAnyPercent = true;
			}
			add++;
		}

		// Loop this function until all steps are used up
		if(add != 0)
		{
			// Recursion goes one level per step of add; the leaderboard refresh only runs once all
			// steps are done.
			LoopDifficultyAndCompletionType(add);
		}
		// Once done we can move on to refreshing the leaderboard
		else
		{
			RefreshLeaderboardFromFilter();
			RefreshDifficultyLabel();
		}
	}
	/// <summary>
	/// Moving past either edge clamps the selection and scrolls. The scroll either reselects the
	/// clamped row or loads a new page, whose result sets the selection again.
	/// </summary>
	private void ChangeSelection(int add)
	{
		// Deselecting first keeps only one row highlighted, because the index may change or a new
		// page may load.
		DeselectCurrentEntry();

		selection += add;
		if(selection >= entries.Length)
		{
			selection = entries.Length - 1;
			ScrollDown();
		}
		else if(selection < 0)
		{
			selection = 0;
			ScrollUp();
		}
		else
		{
			entries[selection].Select();
		}
	}
	private void ScrollDown()
	{
		// Handle friend case
		if(filter == ELeaderboardFilter.Friends)
		{
			// currentFriendBottomIndex starts at -1 and is only set by a friends result, so this
			// rejects scrolling before any friend data was shown.
			if(allFriends != null && allFriends.Count > 0 && currentFriendBottomIndex >= 0)
			{
				// The next page starts right after the last shown friend; if none remain, only the
				// highlight is restored.
				int newFriendTopIndex = currentFriendBottomIndex + 1;
				if(newFriendTopIndex >= allFriends.Count)
				{
					SelectCurrentEntry();
				}
				else
				{
					currentFriendTopIndex = newFriendTopIndex;
					ProcessLeaderboardEntries(LeaderboardManager.EResult.NoUpdateRequired, allFriends);
				}
			}
			else
			{
				DisplayFailedToRetrieveData(LeaderboardManager.EResult.MiscFailure);
			}
		}
		else
		{
			if(!canScrollDown)
			{
				SelectCurrentEntry();
			}
			else
			{
				// Requests from the rank just below the current bottom row and highlights the top
				// row of the new page.
				int newTopRank = bottomGlobalRank + 1;
				wantsToSelectTopEntry = true;
				RefreshLeaderboardForGlobalRank(newTopRank);
			}
		}
	}
	private void ScrollUp()
	{
		// Handle friend case
		if(filter == ELeaderboardFilter.Friends)
		{
			if(allFriends != null && allFriends.Count > 0 && currentFriendBottomIndex >= 0)
			{
				if(currentFriendTopIndex <= 0)
				{
					SelectCurrentEntry();
				}
				else
				{
					// Moves back one full page and clamps at 0, so the first page is shown even
					// when fewer than a page of friends lie above it.
					currentFriendTopIndex = Mathf.Max(0, currentFriendTopIndex - entries.Length);
					ProcessLeaderboardEntries(LeaderboardManager.EResult.NoUpdateRequired, allFriends);
				}
			}
			else
			{
				DisplayFailedToRetrieveData(LeaderboardManager.EResult.MiscFailure);
			}
		}
		else
		{
			// Just up a tick if we are still on the page and if we are not on page 1
			int minRank = LeaderboardManager.GetInstance().RanksStartAt0() ? 0 : 1;
			if(topGlobalRank <= minRank)
			{
				SelectCurrentEntry();
			}
			else
			{
				// Clamped at 0; RefreshLeaderboardForGlobalRank then raises it to
				// LeaderboardManager.MinRank().
				int newTopRank = Mathf.Max(topGlobalRank - entries.Length, 0);
				// Highlights the bottom row of the new page, which sits directly above the page
				// that was left.
				wantsToSelectTopEntry = false;
				RefreshLeaderboardForGlobalRank(newTopRank, false);
			}
		}
	}

	/// <summary>
	/// Refreshes the leaderboard based off of the filter.
	/// </summary>
	public void RefreshLeaderboardFromFilter(bool selectTopEntry = true)
	{
		// In case we don't have a valid leaderboard id, just return
		LeaderboardData levelNData = ELeaderboardsMap.GetData(level, difficulty, isAnyPercent);
		// With no leaderboard data the spinner is not shown and the rows keep what they last
		// showed.
		if(levelNData == null)
		{
			return;
		}

		DisplaySpinnerPopup();
		wantsToSelectTopEntry = selectTopEntry;
		isGlobalRankQuery = false;
		LeaderboardCacher.GetScoresByFilter(levelNData.LeaderboardId(),
											filter,
											ApplicationData.GetInstance().speedRunVersion,
											-1,
											OnGotLeaderboardEntries);
	}
	public void RefreshLeaderboardForGlobalRank(int topRank, bool selectTopEntry = true)
	{
		// In case we don't have a valid leaderboard id, just return
		LeaderboardData levelNData = ELeaderboardsMap.GetData(level, difficulty, isAnyPercent);
		if(levelNData == null)
		{
			return;
		}

		DisplaySpinnerPopup();
		wantsToSelectTopEntry = selectTopEntry;
		isGlobalRankQuery = true;

		// Highest page is rank is 1
		// Max rank available on a given page is determined by NUM_PAGES_PER_QUERY
		int minRank = LeaderboardManager.MinRank();
		if(topRank < minRank)
		{
			topRank = minRank;
		}

		LeaderboardCacher.GetScores(levelNData.LeaderboardId(),
									ApplicationData.GetInstance().speedRunVersion,
									topRank,
									entries.Length * NUM_PAGES_PER_QUERY,
									OnGotLeaderboardEntries);
	}
	private void OnGotLeaderboardEntries(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
	{
		ProcessLeaderboardEntries(result, entries);
	}
	private void ProcessLeaderboardEntries(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
	{
		HideSpinnerPopup();

		// Fail state
		if((result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired) || entries == null)
		{
			// Only display this on the initial popup refresh. Mid-stream system updates should not lead to emptied lists.
			if(isInitialRefresh)
			{
				DisplayEmptyEntriesList();
			}

			DisplayFailedToRetrieveData(result);
			return;
		}

		// Empty state
		if(entries.Count < 1)
		{
			DisplayEmptyLeaderboard();
			return;
		}

		isInitialRefresh = false;

		// Now that we have scores, hide the error message
		HideErrorMessage();

		// Now do the truncation and get fill UI entries using only the ones we plan to display
		int topIndex;
		if(filter == ELeaderboardFilter.Friends)
		{
			// The full friend list is kept so friend scrolling can page through it locally.
			allFriends = entries;
			// When the friend window would run past the list, snap it to the last full page. With
			// 12 friends, 5 rows and top index 9, 9+4 > 12, so top becomes 7.
			if(currentFriendTopIndex + this.entries.Length - 1 > entries.Count)
			{
				topIndex = Mathf.Max(0, entries.Count - this.entries.Length);
			}
			else
			{
				topIndex = currentFriendTopIndex;
			}
		}
		else if(isGlobalRankQuery)
		{
			// A rank query starts at the requested rank, so the page is shown from the head of the list
			canScrollDown = entries.Count > this.entries.Length;
			topIndex = 0;
		}
		else
		{
			// Trim down the entry list, if we can, to show the local player's score in the center
			int halfwayPoint = ((entries.Count - this.entries.Length) / 2) + this.entries.Length;
			// Filter query results are always shown from the tail of the fetched list: with 20
			// fetched and 5 rows, halfwayPoint is 12, so rows show indices 15-19. Only a list
			// shorter than halfwayPoint, or shorter than one page, clears canScrollDown.
			if(entries.Count < halfwayPoint)
			{
				canScrollDown = false;
				topIndex = Mathf.Max(0, entries.Count - this.entries.Length);
			}
			else
			{
				canScrollDown = true;
				topIndex = entries.Count - this.entries.Length;
			}
		}
		// Inclusive index of the last filled row, which can be less than topIndex plus the row
		// count when fewer entries came back.
		int bottomIndex = Mathf.Min(entries.Count, topIndex + this.entries.Length) - 1;

		// Store state info
		if(filter == ELeaderboardFilter.Friends)
		{
			currentFriendTopIndex = topIndex;
			currentFriendBottomIndex = bottomIndex;
		}
		else
		{
			// Ranks come from the entries themselves, so later scrolls request by rank rather than
			// by list index.
			topGlobalRank = entries[topIndex].rank;
			bottomGlobalRank = entries[bottomIndex].rank;
		}

		// Process entries array
		for(int j = 0; j < this.entries.Length; j++)
		{
			int index = topIndex + j;
			if(index < entries.Count)
			{
				this.entries[j].Refresh(entries[index]);
			}
			else
			{
				this.entries[j].Refresh(null);
			}
		}

		// Indicate top score (obviously if the current top score was actually scored)
		DeselectCurrentEntry();
		if(wantsToSelectTopEntry)
		{
			selection = 0;
		}
		else
		{
			// Scrolling up lands on the last filled row, which is the row directly above where the
			// selection left the page.
			selection = Mathf.Min(this.entries.Length - 1, bottomIndex - topIndex);
		}
		// Both branches give a value from 0 to entries.Length - 1, so this assumes at least one
		// row exists in the entries array.
		this.entries[selection].Select();
	}

	public void DisplayEmptyEntriesList()
	{
		for(int j = 0; j < entries.Length; j++)
		{
			entries[j].Refresh(null);
		}
	}
	public void DisplayInfoPopup(InfoPopup.Info data)
	{
		HideInfoPopup();

		// Spawn the popup
		infoPopup = (InfoPopup)Singletons.menu.ShowMenu(EMenu.InfoPopup, data);
	}
	private void HideInfoPopup()
	{
		if(infoPopup != null)
		{
			Singletons.menu.HideMenu(infoPopup);
			infoPopup = null;
		}
	}
	private void DisplaySpinnerPopup()
	{
		HideSpinnerPopup();

		// Spawn popup
		spinner = (SpinnerPopup)Singletons.menu.ShowMenu(EMenu.SpinnerPopup, null);
	}
	private void HideSpinnerPopup()
	{
		if(spinner != null)
		{
			Singletons.menu.HideMenu(spinner);
			spinner = null;
		}
	}
	private void DisplayProfilePopup(LeaderboardProfilePopup.Info data)
	{
		HideProfilePopup();

		// Spawn popup
		profilePopup = (LeaderboardProfilePopup)Singletons.menu.ShowMenu(EMenu.LeaderboardProfilePopup, data);
	}
	private void HideProfilePopup()
	{
		if(profilePopup != null)
		{
			profilePopup.Close();
			profilePopup = null;
		}
	}
	private void HideErrorMessage()
	{
		if(errorText != null)
		{
			errorText.gameObject.SetActive(false);
		}
	}
	private void DisplayEmptyLeaderboard()
	{
		DisplayEmptyEntriesList();

		// Show the message in the score label
		if(errorText != null)
		{
			errorText.text = LocalizationUtils.LocalizeString(LOC_KEY_LEADERBOARD_EMPTY);
			errorText.gameObject.SetActive(true);
		}

		DisplayInfoPopup(new InfoPopup.Info()
		{
			localPlayerId	= ownerLocalPlayerId,
			text			= LocalizationUtils.LocalizeString(LOC_KEY_LEADERBOARD_EMPTY),
			dismiss			= LocalizationUtils.LocalizeString("Generic_Ok"),
			callback		= null
		});
	}
	private bool DisplayFailedToRetrieveData(LeaderboardManager.EResult result)
	{
		// A platform that reports no network also counts, even when the result was a different
		// failure.
		bool noNetworkConnection = result == LeaderboardManager.EResult.NoConnection
									|| (Singletons.platformManager != null
									&& Singletons.platformManager.platform != null
									&& !Singletons.platformManager.platform.HasNetworkConnection());

		// In the case where there is no network connection, which is pretty easy to ID, tell the player nicely
		if(noNetworkConnection)
		{
			// Show the message in the score label
			if(errorText != null)
			{
				errorText.text = LocalizationUtils.LocalizeString(LOC_KEY_LEADERBOARD_NO_CONNECTION);
				errorText.gameObject.SetActive(true);
			}

			DisplayInfoPopup(new InfoPopup.Info()
			{
				localPlayerId	= ownerLocalPlayerId,
				text			= LocalizationUtils.LocalizeString(LOC_KEY_LEADERBOARD_NO_CONNECTION),
				dismiss			= LocalizationUtils.LocalizeString("Generic_Ok"),
				callback		= null
			});
		}

		// Always returns false, and other failures show no message here.
		return false;
	}
	public void RefreshLevelLabel(LevelConfigData lcd)
	{
		if(levelText != null && lcd != null)
		{
			LocalizationUtils.LocalizeText(ref levelText, lcd.FriendlyName(), "Font_Default");
		}
	}
	public void RefreshDifficultyLabel()
	{
		if(difficultyText != null)
		{
			if(difficulty == EDifficulty.Normal)
			{
				LocalizationUtils.LocalizeText(ref difficultyText, "Difficulty_Normal", "Font_Default");
			}
			else if(difficulty == EDifficulty.Hard)
			{
				LocalizationUtils.LocalizeText(ref difficultyText, "Difficulty_Hard", "Font_Default");
			}
		}

		if(pctText != null)
		{
			if(isAnyPercent)
			{
				LocalizationUtils.LocalizeText(ref pctText, "Difficulty_AnyPct", "Font_Default");
			}
			else
			{
				LocalizationUtils.LocalizeText(ref pctText, "Difficulty_100Pct", "Font_Default");
			}
		}
	}
	public void RefreshFilterLabel()
	{
		if(filterText != null)
		{
			string key;
			switch(filter)
			{
				case ELeaderboardFilter.Global:
								key = LOC_KEY_FILTER_GLOBAL;
								break;
				case ELeaderboardFilter.Friends:
								key = LOC_KEY_FILTER_FRIENDS;
								break;
				case ELeaderboardFilter.Self:
				default:
								key = LOC_KEY_FILTER_SELF;
								break;
			}
			LocalizationUtils.LocalizeText(ref filterText, key, "Font_Default");
		}
	}
	private void SelectCurrentEntry()
	{
		if(selection >= 0)
		{
			entries[selection].Select();
		}
	}
	private void DeselectCurrentEntry()
	{
		if(selection >= 0)
		{
			entries[selection].Deselect();
		}
	}
	public void ClosePopup()
	{
		// Guards against running twice, which would hide this menu twice.
		if(isExiting) return;
		isExiting = true;

		// Unregistering first keeps input callbacks from reaching the child popups while they
		// close.
		UnregisterFromInput();

		// Make sure no other popups are opened
		HideInfoPopup();
		HideSpinnerPopup();
		HideProfilePopup();

		// Order other menus to close
		Singletons.menu.HideMenu(this);
	}


	/// <summary>
	/// With no Info given, the popup defaults to level A1L01, the friends filter, Any% and
	/// EDifficulty's default value.
	/// </summary>
	public class Info : MenuInitInfo
	{
		public ELevel level = ELevel.A1L01;
		public ELeaderboardFilter filter = ELeaderboardFilter.Friends;
		public EDifficulty difficulty;
		public bool isAnyPercent = true;
		public Info() : base() {}
	}
}
