/*
 * Shows lore collectibles grouped by act as a vertical stack of tiles, one tile per act that has
 * levels, and lets the owning player move a selection through them. Rows are levels within an act
 * and columns are collectibles within a level. EnsureMapInit builds an act-to-levels multimap from
 * story data once. Start then runs an asynchronous preload that instantiates the tiles over
 * several frames, and selection and scrolling are ignored until Preload_Finish sets isLoadingDone.
 * Input handlers only act while the panel has focus; they shift row or column and call
 * RefreshCurrentSelection, which carries the selection across act boundaries, highlights tiles,
 * tweens the scroll and plays the navigation sound.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using TelmeTra;

public class CollectiblesPanel : MenuComponent
{
	/// <summary>
	/// Gap between tiles; one tile step is yTileOffset plus the initial tile container's height.
	/// </summary>
	public float yTileOffset = 100;
	public ETweenFunctions tweenMethod = ETweenFunctions.QuadEaseOut;
	public float tweenDuration = 1;

	public const int MINIMUM_ACT = 1;

	private const int PRELOAD_WAIT_FRAMES = 5;
	private const int PRELOAD_INSTANCES_PER_FRAME = 1;

	public GameObject actTilePrefab;

	public RectTransform initialTileContainer;

	private bool wasDisplayingUserInfo;

	/// <summary>
	/// One tile per act that has levels, in ascending act order, so a tile index and an act number
	/// differ when acts are skipped.
	/// </summary>
	private List<CollectiblesActTile> tiles;
	
	/// <summary>
	/// Key is the act number; values hold one entry per level, sorted by level number.
	/// </summary>
	private MultiMap<int, LevelAndCollectibleData> levelCollectiblesByAct;
	/// <summary>
	/// Highest act with lore collectibles, or -1 when there are none.
	/// </summary>
	private int maxAct;

	private int currentAct; //This is NOT an index in the tiles list.
	private int currentTileIndex;
	private int row;
	private int column;

	private int oldAct; //Only to use when checking if we should play the navigation sfx. Don't rely on it elsewhere.
	private int oldTile; //same
	private int oldRow; //same
	private int oldColumn; //same

	/// <summary>
	/// Current scroll amount in pixels, driven by the scroll tween; 0 shows the first tile in
	/// place.
	/// </summary>
	private float currentTileOffset;
	private int tweenId;

	/// <summary>
	/// Captured once in Awake; its height is the tile size used for all positioning.
	/// </summary>
	private LightFallRect initTileBounds;

	private bool isMapInit;
	private bool isLoadingDone;
	private int numActsToLoad;

	private int preloadFrame;
	private int preloadId;
	private int preloadTileCount;
	/// <summary>
	/// Set by FinishPreload so the next preload tick creates every remaining tile at once.
	/// </summary>
	private bool doFinishPreloadInOneFrame;

	private AsyncOperation preloadOp;

	public bool hasFocus
	{
		get;
		private set;
	}

	public int selectedCollectibleId
	{
		get;
		private set;
	}

	public class LevelAndCollectibleData
	{
		public LevelConfigData level;
		public List<StoryData.CollectibleData> collectibles;

		public LevelAndCollectibleData()
		{
			this.level = null;
			this.collectibles = new List<StoryData.CollectibleData>();
		}

		public bool IsValid()
		{
			return (this.level != null);
		}
	}

	//Construction
	public CollectiblesPanel() : base(true, true, false)
	{
		this.selectedCollectibleId = -1;
	}

	protected override void Awake()
	{
		base.Awake();

		this.tweenId = -1;

		this.currentTileOffset = 0;

		this.isMapInit = false;
		this.isLoadingDone = false;
		this.doFinishPreloadInOneFrame = false;

		this.preloadOp = new AsyncOperation(this.Preload_Init, this.Preload_Tick, this.Preload_Finish, false, false);
		
		this.tiles = new List<CollectiblesActTile>();
		this.levelCollectiblesByAct = new MultiMap<int, LevelAndCollectibleData>();
		this.maxAct = -1;

		// initialTileContainer must be assigned, since its rect is read here.
		this.initTileBounds = this.initialTileContainer.rect;

		this.EnsureMapInit();
	}
	
	protected override void Start()
	{
		base.Start();

		// The preload has not finished yet, so the refresh below returns early; the first
		// highlight comes from Preload_Finish.
		this.BeginPreload();

		this.currentTileIndex = 0;
		this.row = 0;
		this.column = 0;

		// Matches oldAct to the starting act so the first refresh does not count it as a change.
		this.oldAct = this.currentAct;
		this.oldTile = 0;
		this.oldRow = 0;
		this.oldColumn = 0;

		this.RefreshCurrentSelection(false);
	}

	protected override void OnDestroy()
	{
		// Cancelling the preload and stopping the tween keeps their callbacks from running on a
		// destroyed panel.
		this.preloadOp.SafeCancel();

		if(this.tweenId >= 0)
		{
			Tween.Stop(this.tweenId);
		}

		base.OnDestroy();
	}

	//Map Init
	private void EnsureMapInit()
	{
		if(this.isMapInit)
		{
			return;
		}

		// Only lore collectibles whose assigned level resolves to an act of at least 1 are kept.
		// Example: lore in act 2 level 3, act 2 level 1 and act 4 level 2 gives minAct 2 and
		// maxAct 4, with act 2 holding [level 1, level 3], act 4 holding [level 2], and no entry
		// for act 3.
		int minAct = -1;

		List<StoryData.CollectibleData> collectibles = StoryData.GetAllCollectibles();
		for(int i = 0; i < collectibles.Count; ++i)
		{
			if(collectibles[i].type == ECollectibleType.Lore)
			{
				LevelConfigData levelConfig = ELevelsMap.GetData(collectibles[i].assignedLevel);
				if(levelConfig == null)
				{
					continue;
				}

				int act = levelConfig.Act();
				if(act < 1)
				{
					//Not a story level
					continue;
				}

				if(minAct < 0 || act < minAct)
				{
					minAct = act;
				}

				if(this.maxAct < 0 || act > this.maxAct)
				{
					this.maxAct = act;
				}

				// Looks for an existing entry for this level in the act, so collectibles sharing a
				// level are grouped under one entry.
				int levelIndex = this.levelCollectiblesByAct.FindValue(
					act,
					(LevelAndCollectibleData d) => {
						return d.level.Level() == levelConfig.Level();
					});
				
				if(levelIndex < 0)
				{
					LevelAndCollectibleData data = new LevelAndCollectibleData();
					data.level = levelConfig;
					data.collectibles.Add(collectibles[i]);

					this.levelCollectiblesByAct.AddValue(act, data);
				}
				else
				{
					LevelAndCollectibleData data = this.levelCollectiblesByAct.GetValuesUnchecked(act)[levelIndex];
					data.collectibles.AddIfUnique(collectibles[i]);
				}
			}
		}

		// Selection starts on the lowest act; it stays -1 when nothing qualified, and selection
		// then stays empty.
		this.currentAct = minAct;

		foreach(KeyValuePair<int, List<LevelAndCollectibleData>> kvp in this.levelCollectiblesByAct)
		{
			kvp.Value.Sort((a, b) => {
				// Ascending level order, so row 0 is the lowest level of the act.
				return (int)a.level.Level() - (int)b.level.Level();
			});
		}

		this.isMapInit = true;
	}

	//Input
	protected override void RegisterInputListeners_Internal(int assignedPriority)
	{
		// Each handler is registered with the assigned priority for the owning player only;
		// UnregisterInputListeners_Internal removes the same set.
		base.RegisterInputListeners_Internal(assignedPriority);

		InputController.RegisterToSingleButtonEvent("MenuUp", this.OnInputUp, assignedPriority, this.ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuDown", this.OnInputDown, assignedPriority, this.ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuLeft", this.OnInputLeft, assignedPriority, this.ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuRight", this.OnInputRight, assignedPriority, this.ownerLocalPlayerId);
		InputController.RegisterToSingleButtonEvent("MenuOk", this.OnInputOk, assignedPriority, this.ownerLocalPlayerId);
	}

	protected override void UnregisterInputListeners_Internal()
	{
		InputController.UnregisterFromSingleButtonEvent("MenuUp", this.OnInputUp);
		InputController.UnregisterFromSingleButtonEvent("MenuDown", this.OnInputDown);
		InputController.UnregisterFromSingleButtonEvent("MenuLeft", this.OnInputLeft);
		InputController.UnregisterFromSingleButtonEvent("MenuRight", this.OnInputRight);
		InputController.UnregisterFromSingleButtonEvent("MenuOk", this.OnInputOk);

		base.UnregisterInputListeners_Internal();
	}

	private void OnInputUp(SingleButtonInputEvent e)
	{
		if(this.hasFocus && e.IsButtonDown())
		{
			e.Consume();

			// Going above row 0 is resolved by RefreshCurrentSelection, which moves to the
			// previous act's last level.
			--this.row;

			this.RefreshCurrentSelection();
		}
	}

	private void OnInputDown(SingleButtonInputEvent e)
	{
		if(this.hasFocus && e.IsButtonDown())
		{
			e.Consume();

			++this.row;

			this.RefreshCurrentSelection();
		}
	}

	private void OnInputLeft(SingleButtonInputEvent e)
	{
		if(this.hasFocus && e.IsButtonDown())
		{
			e.Consume();

			--this.column;

			this.RefreshCurrentSelection();
		}
	}

	private void OnInputRight(SingleButtonInputEvent e)
	{
		if(this.hasFocus && e.IsButtonDown())
		{
			e.Consume();

			++this.column;

			this.RefreshCurrentSelection();
		}
	}

	private void OnInputOk(SingleButtonInputEvent e)
	{
		if(this.hasFocus && e.IsButtonDown())
		{
			e.Consume();

			StoryData.CollectibleData current = GetCurrentSelection();
			// Only an unlocked lore collectible opens the popup; anything else plays the invalid
			// sound.
			if(current != null && current.type == ECollectibleType.Lore && Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(current.id))
			{
				Singletons.audio.PlaySound("UI_Confirm");

				LoreCollectiblePopup.Info info = new LoreCollectiblePopup.Info();
				info.localPlayerId = this.ownerLocalPlayerId;
				info.id = (GlobalCollectibleId)current.id;
				info.onClosed = null;

				Singletons.menu.ShowMenu(EMenu.LoreCollectiblePopup, info);
			}
			else
			{
				Singletons.audio.PlaySound("UI_Invalid");
			}
		}
	}

	//Focus
	public void TakeFocus()
	{
		this.hasFocus = true;

		if(Singletons.hud != null)
		{
			// Remembers whether the HUD was showing user info so YieldFocus restores it only in
			// that case.
			this.wasDisplayingUserInfo = Singletons.hud.IsDisplayingUserInfo();

			Singletons.hud.HideUserInfo();
		}
		else
		{
			this.wasDisplayingUserInfo = false;
		}
	}

	public void YieldFocus()
	{
		this.hasFocus = false;
		
		if(this.wasDisplayingUserInfo)
		{
			this.wasDisplayingUserInfo = false;

			if(Singletons.hud != null)
			{
				Singletons.hud.ShowUserInfo();
			}
		}
	}
	
	//Preload
	public bool BeginPreload()
	{
		return this.preloadOp.Run();
	}

	public void FinishPreload()
	{
		// Has no effect once the preload is no longer running.
		if(this.preloadOp.IsRunningSafe())
		{
			this.doFinishPreloadInOneFrame = true;
		}
	}

	private void Preload_Init()
	{
		this.EnsureMapInit();

		this.preloadFrame = 0;
		// Tiles are built by walking act numbers from 1 upward, one act number per iteration,
		// including acts with no levels.
		this.preloadId = CollectiblesPanel.MINIMUM_ACT;
		this.preloadTileCount = 0;
		// Completion counts tiles against acts that exist in the map, not against the act number
		// range.
		this.numActsToLoad = this.levelCollectiblesByAct.GenerateKeysList().Count;

		this.doFinishPreloadInOneFrame = false;
	}

	private bool Preload_Tick(float dt)
	{
		if(this.isLoadingDone)
		{
			return true;
		}

		// Waits PRELOAD_WAIT_FRAMES (5) ticks, then builds from the sixth tick on.
		if(++this.preloadFrame > CollectiblesPanel.PRELOAD_WAIT_FRAMES)
		{
			// Normally runs once per tick, so one act number is handled per frame. With
			// doFinishPreloadInOneFrame set it keeps going until preloadId passes maxAct.
			for(int i = 0; i < CollectiblesPanel.PRELOAD_INSTANCES_PER_FRAME || (this.doFinishPreloadInOneFrame && this.preloadId <= this.maxAct); ++i)
			{
				List<LevelAndCollectibleData> innerValues = this.levelCollectiblesByAct.GetValues(this.preloadId++);
				if(innerValues != null && innerValues.Count > 0)
				{
					GameObject instance = (GameObject)Instantiate(this.actTilePrefab, this.initialTileContainer);
					RectTransform instanceRectTr = (RectTransform)instance.transform;
					
					instanceRectTr.anchorMin = Vector2.zero;
					instanceRectTr.anchorMax = Vector2.one;
					
					//0 : container.offsetMax.y is already set correctly to ignore the initialTile. Set .y to -(offset + initialHeight) * instanceId. 2(offset + initialHeight) for the next one, etc... -(yTileOffset + tileHeight) * index
					float y = -(this.yTileOffset + this.initTileBounds.height) * this.preloadTileCount;
					
					instanceRectTr.offsetMin = new Vector2(0, y);
					instanceRectTr.offsetMax = new Vector2(0, y);
					
					CollectiblesActTile tile = instance.GetComponent<CollectiblesActTile>();
					if(tile != null)
					{
						tile.Refresh(innerValues);

						this.tiles.Add(tile);

						// Only tiles that really carry a CollectiblesActTile count toward
						// completion.
						++this.preloadTileCount;
					}
				}
			}

			return this.preloadTileCount >= this.numActsToLoad;
		}

		return false;
	}

	private bool Preload_Finish(bool wasCanceled)
	{
		// Once loading is done it stays done; a cancel before completion leaves it false.
		this.isLoadingDone = this.isLoadingDone || !wasCanceled;
		// Unity's overloaded null check skips the refresh when the panel has already been
		// destroyed.
		if(this.isLoadingDone && this != null)
		{
			this.RefreshCurrentSelection();
		}

		return this.isLoadingDone;
	}

	//Controls
	private void RefreshCurrentSelection(bool doPlaySfx = true)
	{
		if(!this.isLoadingDone)
		{
			return;
		}

		{
			// Moves row back into range by changing act when it left the current act's levels.
			List<LevelAndCollectibleData> values = this.levelCollectiblesByAct.GetValues(this.currentAct);
			if(values == null)
			{
				return;
			}
			else
			{
				if(this.row < 0)
				{
					if(this.currentAct > CollectiblesPanel.MINIMUM_ACT)
					{
						// Steps down through act numbers until one has levels, skipping acts
						// without tiles. Example: at act 4 row 0 pressing up, act 3 has no levels
						// and act 2 has two, so the selection goes to act 2, row 1, one tile index
						// lower.
						List<LevelAndCollectibleData> nextValues = null;
						do
						{
							this.currentAct--;
							nextValues = this.levelCollectiblesByAct.GetValues(this.currentAct);
						}
						while((nextValues == null || nextValues.Count < 1) && this.currentAct > CollectiblesPanel.MINIMUM_ACT);
						if(nextValues == null || nextValues.Count < 1)
						{
							this.row = 0; //stay there
							this.currentAct = this.oldAct; //Not oldAct-=1 because we're sure oldAct is already valid in this branch
						}
						else
						{
							this.row = (nextValues.Count - 1);

							if(--this.currentTileIndex < 0)
							{
								this.currentTileIndex = 0;
							}
						}
					}
					else
					{
						this.row = 0; //stop there
					}
				}
				else if(this.row >= values.Count)
				{
					// Mirrors the upward case: steps to the next act with levels, lands on row 0
					// and moves to the next tile.
					if(this.currentAct < this.maxAct)
					{
						List<LevelAndCollectibleData> nextValues = null;
						do
						{
							this.currentAct++;
							nextValues = this.levelCollectiblesByAct.GetValues(this.currentAct);
						}
						while((nextValues == null || nextValues.Count < 1) && this.currentAct < this.maxAct);
						if(nextValues == null || nextValues.Count < 1)
						{
							this.row = (values.Count - 1); //stay there
							this.currentAct = this.oldAct; //Not oldAct+=1 because we're sure oldAct is already valid in this branch
						}
						else
						{
							this.row = 0;

							if(++this.currentTileIndex >= this.tiles.Count)
							{
								this.currentTileIndex = (this.tiles.Count - 1);
							}
						}
					}
					else
					{
						this.row = (values.Count - 1); //stop there
					}
				}
			}
		}

		{
			// Clamps the column to the selected level's collectibles. Example: column 5 on a level
			// with 3 collectibles becomes 2, and -1 becomes 0. An empty level returns before any
			// highlight changes.
			List<LevelAndCollectibleData> values = this.levelCollectiblesByAct.GetValues(this.currentAct);
			if(values == null || values.Count <= this.row)
			{
				return;
			}

			List<StoryData.CollectibleData> collectibles = values[this.row].collectibles;
			if(collectibles == null || collectibles.Count < 1)
			{
				return;
			}

			this.column = Mathf.Clamp(this.column, 0, collectibles.Count - 1);
		}

		if(this.oldTile >= 0 && this.oldTile < this.tiles.Count)
		{
			// Clears the previous tile's highlight before setting the new one, since the selection
			// may have moved to another tile.
			this.tiles[this.oldTile].SetSelection(-1, -1);
		}

		if(this.currentTileIndex >= 0 && this.currentTileIndex < this.tiles.Count)
		{
			this.tiles[this.currentTileIndex].SetSelection(this.row, this.column);
		}

		this.ScrollToCurrentTile();
		
		// Only an actual change plays the sound, so pushing against an edge is silent.
		bool anySelectionChanged = (this.currentAct != this.oldAct || this.currentTileIndex != this.oldTile || this.row != this.oldRow || this.column != this.oldColumn);
		if(doPlaySfx && anySelectionChanged)
		{
			Singletons.audio.PlaySound("UI_Navigation");
		}

		// Early returns above skip this, leaving the old values from the last completed refresh.
		this.oldAct = this.currentAct;
		this.oldTile = this.currentTileIndex;
		this.oldRow = this.row;
		this.oldColumn = this.column;
	}

	private void ScrollToCurrentTile()
	{
		if(!this.isLoadingDone)
		{
			return;
		}

		// A running scroll is stopped so the new tween starts from wherever the offset currently
		// is.
		if(this.tweenId >= 0)
		{
			Tween.Stop(this.tweenId);
		}

		if(this.tiles.Count < 1)
		{
			return;
		}

		// Target offset is the tile step times the tile index. Example: a 400 px step with index 2
		// scrolls to 800.
		this.tweenId = Tween.StartTweenUnscaled(
			TweenFunctions.GetFunction(this.tweenMethod),
			this.OnScrollTweenTick,
			this.currentTileOffset,
			(this.yTileOffset + this.initTileBounds.height) * this.currentTileIndex,
			this.tweenDuration,
			this.OnScrollTweenDone
		);
	}

	private void OnScrollTweenTick(AbstractTween tween)
	{
		FloatTween floatTween = tween as FloatTween;
		
		this.currentTileOffset = floatTween.value;
		
		this.UpdateTilePositionsToCurrentOffset();
	}

	private void OnScrollTweenDone(AbstractTween tween)
	{
		// Reset so later code does not stop a tween that already ended.
		this.tweenId = -1;
	}

	private void UpdateTilePositionsToCurrentOffset()
	{
		for(int i = 0; i < this.tiles.Count; ++i)
		{
			RectTransform instanceRectTr = (RectTransform)this.tiles[i].transform;
			
			instanceRectTr.anchorMin = Vector2.zero;
			instanceRectTr.anchorMax = Vector2.one;
			
			//0 : container.offsetMax.y is already set correctly to ignore the initialTile. Set .y to -(offset + initialHeight) * instanceId. 2(offset + initialHeight) for the next one, etc... -(yTileOffset + tileHeight) * index
			float y = this.currentTileOffset - (this.yTileOffset + this.initTileBounds.height) * i;
			
			instanceRectTr.offsetMin = new Vector2(0, y);
			instanceRectTr.offsetMax = new Vector2(0, y);
		}
	}

	public StoryData.CollectibleData GetCurrentSelection()
	{
		// Bounds-checks act, row and column, and returns null when any of them is out of range.
		List<LevelAndCollectibleData> values = this.levelCollectiblesByAct.GetValues(this.currentAct);
		if(values != null && this.row >= 0 && this.row < values.Count && this.column >= 0 && this.column < values[this.row].collectibles.Count)
		{
			return values[this.row].collectibles[this.column];
		}

		return null;
	}
}
