/*
 * Presents a menu listing the cheats that CheatManager reports, lets the player step through them,
 * edit their parameters and run the chosen one. Awake caches the cheat list and wires the four
 * buttons. Start switches the owning player's input to menu mode and remembers whether it was in
 * play mode so OnDestroy can restore it. DisplayCheatAtIndex fills the CheatParameterUI slots in
 * parameter order and rebuilds navigation between the previous and next buttons, the parameter
 * widgets, execute and exit. ExecuteCurrentCheat collects slot values in that same order and
 * invokes the cheat. While its input listeners are registered the menu sets the controller's
 * maximum priority each update, and MenuCancel closes it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Reflection;
using System.Collections.Generic;

namespace TelmeTra
{
	[CheatContainerAttribute(typeof(CheatMenu))]
	public class CheatMenu : AbstractMenu
	{
		private static bool wasAttributeInit = false;

		#region Menu Functions

		public CheatMenu() : base(true, true, false)
		{
			// The attribute lookup happens only on the first construction in the process; the
			// static flag stops later instances from repeating it, and the returned array is not
			// kept.
			if(!wasAttributeInit)
			{
				wasAttributeInit = true;
				this.GetType().GetCustomAttributes(typeof(CheatContainerAttribute), true);
			}
		}
		protected override void Awake()
		{
			base.Awake();

			// Cache the list of cheats available
			this.cheats = CheatManager.GetCheats(false);
			// Holds the slots in use for the cheat on screen, in the same order as that cheat's
			// parameters.
			this.currentParams = new List<CheatParameterUI>();

			#region Menu Button Event Registration
			if(previousCheatBtn != null)
			{
				previousCheatBtn.onClick += this.OnPrevious;
			}
			if(nextCheatBtn != null)
			{
				nextCheatBtn.onClick += this.OnNext;
			}
			if(executeBtn != null)
			{
				executeBtn.onClick += this.OnExecute;
			}
			if(exitBtn != null)
			{
				exitBtn.onClick += this.OnExit;
			}

			#endregion
		}

		protected override void Start()
		{
			base.Start();

			// Set ourselves into menu mode and store whether we need to reset back to play mode when we're done
			InputPoller poller = Singletons.inputController.GetRawInput(this.ownerLocalPlayerId);
			// Read before EnableMenuMode so the stored value reflects the state prior to this menu
			// opening.
			this.wasInPlayMode = poller.IsInPlayMode();
			poller.EnableMenuMode();

			// Start with the first cheat
			if(this.cheats.Count > 0)
			{
				this.currentCheat = 0;
				this.DisplayCheatAtIndex(this.currentCheat);
			}
			else
			{
				// -1 means no cheat is selected; ExecuteCurrentCheat's range check turns execution
				// into a no-op in that case.
				this.currentCheat = -1;
				this.currentParams.Clear();
				for(int i = 0; i < this.paramSlots.Length; ++i)
				{
					this.paramSlots[i].Deactivate();
				}
				// With no cheats, the buttons are linked only to each other because currentParams
				// is empty.
				this.SetupInputDirectionsForButtons();
			}
		}

		protected override void OnDestroy()
		{
			#region Menu Button Event Unregistration
			if(previousCheatBtn != null)
			{
				previousCheatBtn.onClick -= this.OnPrevious;
			}
			if(nextCheatBtn != null)
			{
				nextCheatBtn.onClick -= this.OnNext;
			}
			if(executeBtn != null)
			{
				executeBtn.onClick -= this.OnExecute;
			}
			if(exitBtn != null)
			{
				exitBtn.onClick -= this.OnExit;
			}
			#endregion

			// Reset to play mode if we were in it when we started
			if(this.wasInPlayMode && Singletons.inputController != null)
			{
				Singletons.inputController.GetRawInput(this.ownerLocalPlayerId).EnablePlayMode();
			}

			base.OnDestroy();
		}

		#region Menu Button Callback Functions
		private void OnPrevious(MenuButton btn)
		{
			this.DisplayPreviousCheat();
		}
		private void OnNext(MenuButton btn)
		{
			this.DisplayNextCheat();
		}
		private void OnExecute(MenuButton btn)
		{
			this.ExecuteCurrentCheat();
		}
		private void OnExit(MenuButton btn)
		{
			// Closing goes through the menu singleton rather than destroying this object directly,
			// and it is shared by the exit button and MenuCancel.
			Singletons.menu.HideMenu(this);
		}

		#endregion

		#endregion

		/// <summary>
		/// Parameters are shown in declaration order: a toggle starting off, a float slider over 0
		/// to 1 in 0.05 steps, and an int slider over 0 to 10; the body does nothing.
		/// </summary>
		[CheatAttribute("Test Cheat", defaultBoolValue = false, defaultIntValue = 0
		, defaultFloatValue = 0.0f, defaultStringValue = ""
		, floatIncrementSize = 0.05f, minFloatValue = 0.0f, maxFloatValue = 1.0f, minIntValue = 0, maxIntValue = 10
		)]
		private static void	TestCheat(bool isTrue, float value, int num)
		{
			// Blank
		}

		/// <summary>
		/// The int slider (0 to 20) picks the level id and the float slider (60 to 1000 in steps of
		/// 1) the completion time; the two bools appear as toggles in declaration order.
		/// </summary>
		[CheatAttribute("Push Leaderboard Score", defaultBoolValue = false, defaultIntValue = 1, defaultFloatValue = 120.0f
		, floatIncrementSize = 1.0f, minFloatValue = 60f, maxFloatValue = 1000.0f, minIntValue = 0, maxIntValue = 20
		)]
		private static void	PushLeadboardScore(int level, bool isHardMode, bool isHundredPercent, float seconds)
		{
			ELevel lvl = ELevelsMap.LevelIdToLevel(level);
			EDifficulty mode = isHardMode ? EDifficulty.Hard : EDifficulty.Normal;
			// The leaderboard is looked up with the negation of isHundredPercent, so the
			// hundred-percent toggle selects the other board variant.
			LeaderboardData data = ELeaderboardsMap.GetData(lvl, mode, !isHundredPercent);
			LevelConfigData levelConfig = ELevelsMap.GetData(lvl);
			// Nothing is uploaded unless both a leaderboard and a level config exist for the
			// chosen level and difficulty.
			if((data != null) && (levelConfig != null))
			{
				// A ghost record for the main user is built with the chosen time so the score can
				// carry attachment data like a real run.
				GhostDataWrapper wrapper = new GhostDataWrapper(new GhostDataForLevel(CrossPlatformUser.MainUser, lvl, mode), false);
				wrapper.ghost.SetCompletionTime(seconds);

				EGhostUploadState uploadState;
				byte[] ghostData = levelConfig.GetGhostDataForUpload(wrapper, out uploadState);

				// The completion callback ignores both results, so the cheat reports nothing back
				// to the menu.
				LeaderboardManager.GetInstance().UpdateScore(data.LeaderboardId(), ApplicationData.GetInstance().speedRunVersion, seconds, ghostData, (LeaderboardManager.EResult scoreResult, LeaderboardManager.EResult attachmentResult) => {});
			}
		}

		/// <summary>
		/// Writes straight into ApplicationData; the default of true makes the toggle start
		/// selected.
		/// </summary>
		[CheatAttribute("Set FPS Counter", defaultBoolValue = true)]
		private static void SetFpsCounterState(bool enabled)
		{
			ApplicationData.GetInstance().showFpsCounter = enabled;
		}

		#region UI References
		////////////////////////////////////////////////////////////////////////////////////
		// This section contains references to UI elements in the prefab
		////////////////////////////////////////////////////////////////////////////////////
		[Header("Layout")]
		public Text cheatName;
		/// <summary>
		/// The slot count caps how many parameters a cheat may have before its parameters cannot be
		/// shown.
		/// </summary>
		public CheatParameterUI[] paramSlots = new CheatParameterUI[0];
		public MenuButton previousCheatBtn;
		public MenuButton nextCheatBtn;

		public MenuButton executeBtn;
		public MenuButton exitBtn;
		#endregion

		#region Public Functions

		/// <summary>
		/// Displays the next cheat from the cached list
		/// </summary>
		public void DisplayNextCheat()
		{
			if(this.cheats.Count > 0)
			{
				// Wraps forward: with three cheats, index 2 advances to 0.
				if(++this.currentCheat >= this.cheats.Count)
				{
					this.currentCheat = 0;
				}
				this.DisplayCheatAtIndex(this.currentCheat);
			}
		}

		/// <summary>
		/// Displays the previous cheat from the cached list
		/// </summary>
		public void DisplayPreviousCheat()
		{
			if(this.cheats.Count > 0)
			{
				// Wraps backward: index 0 moves to the last cheat, e.g. 2 when there are three.
				if(--this.currentCheat < 0)
				{
					this.currentCheat = this.cheats.Count - 1;
				}
				this.DisplayCheatAtIndex(this.currentCheat);
			}
		}

		#endregion

		#region Private Functions

		private void DisplayCheatAtIndex(int index)
		{
			// Every slot is cleared and hidden first so no row from the previously displayed cheat
			// remains.
			this.currentParams.Clear();
			for(int i = 0; i < this.paramSlots.Length; ++i)
			{
				this.paramSlots[i].Deactivate();
			}
			CheatAttribute cheat = this.cheats[index];
			this.cheatName.text = cheat.name;
			ParameterInfo[] paramsArr = cheat.GetParams();
			// Returning here leaves the new name shown, every slot hidden and the button
			// navigation from the previous display.
			if(paramsArr.Length > this.paramSlots.Length)
			{
				// not supported
				return;
			}
			// A null slot is skipped but still uses its position, so parameter i always maps to
			// slot i.
			int paramSlot = 0;
			for(int i = 0; i < paramsArr.Length; ++i)
			{
				if(this.paramSlots[paramSlot] != null)
				{
					this.paramSlots[paramSlot].Initialize(this, paramsArr[i], cheat);
					this.currentParams.Add(this.paramSlots[paramSlot]);
				}
				paramSlot += 1;
			}
			// Buttons are linked before the rows because their down and up targets depend on
			// currentParams being filled.
			this.SetupInputDirectionsForButtons();
			
			// With two parameters, row 0 links up to the next-cheat button and down to row 1's
			// widget, while row 1 links up to row 0's widget and down to execute.
			for(int i = 0; i < this.currentParams.Count; ++i)
			{
				MenuButton up;
				if(i > 0)
				{
					up = this.currentParams[i - 1].GetActiveUI();
				}
				else
				{
					if(this.nextCheatBtn != null)
					{
						up = this.nextCheatBtn;
					}
					else if(this.previousCheatBtn != null)
					{
						up = this.previousCheatBtn;
					}
					else
					{
						up = null;
					}
				}
				MenuButton down;
				if(i < (this.currentParams.Count - 1))
				{
					down = this.currentParams[i + 1].GetActiveUI();
				}
				else
				{
					if(this.executeBtn != null)
					{
						down = this.executeBtn;
					}
					else if(this.exitBtn != null)
					{
						down = this.exitBtn;
					}
					else
					{
						down = null;
					}
				}
				this.currentParams[i].SetupInputDirections(up, down);
			}
		}
		/// <summary>
		/// Rebuilds all four buttons' directions. Previous and next point at each other sideways
		/// and down to the first row's widget, else execute, else exit. Execute points up to the
		/// last row, else next, else previous, and down to exit.
		/// </summary>
		private void SetupInputDirectionsForButtons()
		{
			// Decides whether buttons link to parameter widgets or skip straight between each
			// other.
			bool hasCheatParams = (this.currentParams.Count > 0);
			if(this.previousCheatBtn != null)
			{
				InputDirection down;
				InputDirection right = (this.nextCheatBtn != null) ? new InputDirection(EInputDirection.Right, this.nextCheatBtn) : null;
				if(hasCheatParams)
				{
					down = new InputDirection(EInputDirection.Down, this.currentParams[0].GetActiveUI());
				}
				else if(this.executeBtn != null)
				{
					down = new InputDirection(EInputDirection.Down, this.executeBtn);
				}
				else if(this.exitBtn != null)
				{
					down = new InputDirection(EInputDirection.Down, this.exitBtn);
				}
				else
				{
					down = null;
				}

				if(down != null)
				{
					if(right != null)
					{
						// With both targets found the array holds the sideways direction first,
						// then down.
						this.previousCheatBtn.directions = new InputDirection[] {
							right,
							down
						};
					}
					else
					{
						this.previousCheatBtn.directions = new InputDirection[] {
							down
						};
					}
				}
				else if(right != null)
				{
					this.previousCheatBtn.directions = new InputDirection[] {
						right
					};
				}
				else
				{
					this.previousCheatBtn.directions = new InputDirection[0];
				}
			}
			if(this.nextCheatBtn != null)
			{
				InputDirection down;
				InputDirection left = (this.previousCheatBtn != null) ? new InputDirection(EInputDirection.Left, this.previousCheatBtn) : null;
				if(hasCheatParams)
				{
					down = new InputDirection(EInputDirection.Down, this.currentParams[0].GetActiveUI());
				}
				else if(this.executeBtn != null)
				{
					down = new InputDirection(EInputDirection.Down, this.executeBtn);
				}
				else if(this.exitBtn != null)
				{
					down = new InputDirection(EInputDirection.Down, this.exitBtn);
				}
				else
				{
					down = null;
				}

				if(down != null)
				{
					if(left != null)
					{
						this.nextCheatBtn.directions = new InputDirection[] {
							left,
							down
						};
					}
					else
					{
						this.nextCheatBtn.directions = new InputDirection[] {
							down
						};
					}
				}
				else if(left != null)
				{
					this.nextCheatBtn.directions = new InputDirection[] {
						left
					};
				}
				else
				{
					this.nextCheatBtn.directions = new InputDirection[0];
				}
			}

			if(this.executeBtn != null)
			{
				InputDirection up;
				if(hasCheatParams)
				{
					up = new InputDirection(EInputDirection.Up, this.currentParams[this.currentParams.Count - 1].GetActiveUI());
				}
				else if(this.nextCheatBtn != null)
				{
					up = new InputDirection(EInputDirection.Up, this.nextCheatBtn);
				}
				else if(this.previousCheatBtn != null)
				{
					up = new InputDirection(EInputDirection.Up, this.previousCheatBtn);
				}
				else
				{
					up = null;
				}

				InputDirection down = (this.exitBtn != null) ? new InputDirection(EInputDirection.Down, this.exitBtn) : null;

				if(down != null)
				{
					if(up != null)
					{
						this.executeBtn.directions = new InputDirection[] {
							up,
							down
						};
					}
					else
					{
						this.executeBtn.directions = new InputDirection[] {
							down
						};
					}
				}
				else if(up != null)
				{
					this.executeBtn.directions = new InputDirection[] {
						up
					};
				}
				else
				{
					this.executeBtn.directions = new InputDirection[0];
				}
			}

			if(this.exitBtn != null)
			{
				InputDirection up;
				// Exit prefers execute as its up target, since execute sits between the rows and
				// exit.
				if(this.executeBtn != null)
				{
					up = new InputDirection(EInputDirection.Up, this.executeBtn);
				}
				else if(hasCheatParams)
				{
					up = new InputDirection(EInputDirection.Up, this.currentParams[this.currentParams.Count - 1].GetActiveUI());
				}
				else if(this.nextCheatBtn != null)
				{
					up = new InputDirection(EInputDirection.Up, this.nextCheatBtn);
				}
				else if(this.previousCheatBtn != null)
				{
					up = new InputDirection(EInputDirection.Up, this.previousCheatBtn);
				}
				else
				{
					up = null;
				}

				// When no up target is found, exit keeps whatever directions it had before.
				if(up != null)
				{
					this.exitBtn.directions = new InputDirection[] {
						up
					};
				}
			}
		}

		/// <summary>
		/// Runs the selected cheat with the current widget values, in parameter order.
		/// </summary>
		public void ExecuteCurrentCheat()
		{
			if((this.currentCheat >= 0) && (this.currentCheat < this.cheats.Count))
			{
				CheatAttribute cheat = this.cheats[this.currentCheat];

				// A cheat with no parameters receives a null argument array rather than an empty
				// one.
				object[] paramsArr = (this.currentParams.Count > 0) ? new object[this.currentParams.Count] : null;
				for(int i = 0; i < this.currentParams.Count; ++i)
				{
					// Each value is the boxed result of the slot's visible widget, so its type
					// follows what Initialize chose for that parameter.
					paramsArr[i] = this.currentParams[i].GetValue();
				}
				cheat.SafeInvoke(paramsArr);
			}
		}
		#endregion

		#region Private Vars
		/// <summary>
		/// Captured in Start; decides whether OnDestroy switches input back to play mode.
		/// </summary>
		private bool wasInPlayMode;
		/// <summary>
		/// Index into cheats, or -1 when none are available.
		/// </summary>
		private int currentCheat;
		/// <summary>
		/// Filled once in Awake; later changes in CheatManager are not seen by this menu.
		/// </summary>
		private List<CheatAttribute> cheats;
		private List<CheatParameterUI> currentParams;
		#endregion

		#region Input Functions
		////////////////////////////////////////////////////////////////////////////////////
		// This section overrides the input functions from the main menu system - register for specific inputs you care about e.g. InputController.RegisterToPostInputUpdate
		////////////////////////////////////////////////////////////////////////////////////

		protected override void RegisterInputListeners_Internal(int assignedPriority)
		{
			base.RegisterInputListeners_Internal(assignedPriority);
			
			// Before each input update this menu sets the controller's maximum priority to its own
			// input priority.
			InputController.RegisterToPreInputUpdate(this.OnPreInputUpdate, assignedPriority, this.ownerLocalPlayerId);
			InputController.RegisterToSingleButtonEvent("MenuCancel", this.OnInputCancel, assignedPriority, this.ownerLocalPlayerId);
		}

		protected override void UnregisterInputListeners_Internal()
		{
			base.UnregisterInputListeners_Internal();

			InputController.UnregisterFromPreInputUpdate(this.OnPreInputUpdate);
			InputController.UnregisterFromSingleButtonEvent("MenuCancel", this.OnInputCancel);
		}

		private void OnPreInputUpdate(InputController.InputLoopEventData data)
		{
			Singletons.inputController.SetMaximumPriority(this.GetInputPriority());
		}

		private void OnInputCancel(SingleButtonInputEvent e)
		{
			if(e.IsButtonDown())
			{
				// The cancel press is consumed before closing, then the menu exits the same way as
				// the exit button; OnExit ignores its argument, so this works with no exit button
				// assigned.
				e.FullyConsumeAndSkipNextUpdate(-1, true, false);
				this.OnExit(this.exitBtn);
			}
		}

		#endregion
	}
}
