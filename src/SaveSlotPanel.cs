/*
 * Drives the save slot screen. It spawns one slot item per save slot, moves the highlight and
 * slides the container between slots on up and down, and on OK either activates an existing save
 * or opens a difficulty popup to start a new game. curMode is the shared state that routes input:
 * normal navigation, erase mode (which steps over new-game slots), or difficulty selection, where
 * up, down, OK and cancel go to the popup. TakeFocus spawns the slots and registers the input
 * handlers, and YieldFocus and OnDestroy remove them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TelmeTra;
using ArabicSupport;

public class SaveSlotPanel : MainMenuPanel
{
    public enum SaveSlotPanelMode
    {
        NormalMode,
        EraseMode,
        DifficultySelection,
    }

    /// <summary>
    /// Number of slot items spawned. slotAnchors needs at least this many entries, and slots, which
    /// is sized from slotAnchors.Length, gets one item per index below this count.
    /// </summary>
    public const int SLOTS_COUNT = 3;


    public RectTransform slotsContainer;

    public RectTransform[] slotAnchors;

    /// <summary>
    /// Container positions, one per slot index. MoveToSlot moves slotsContainer to the chosen
    /// slot's entry.
    /// </summary>
    public RectTransform[] slideAnchors;

    public Text actionButtonText;

    public GameObject eraseButton;

    public GameObject saveSlotPrefab;

    public GameObject newGameSlotPrefab;

    [Header("Difficulty Assets")]

    public Text screenTitle;

    public Color normalColor;

    public Color hardColor;
    /// <summary>
    /// Set by the first SpawnSlots call, so later TakeFocus calls reuse the existing slot items.
    /// </summary>
    bool isSpawned;
    /// <summary>
    /// True while at least one slot is a SaveSlotItem; OnExtraOption will not enter erase mode
    /// without it.
    /// </summary>
    bool canErase;
    SaveSlotPanelMode curMode;
    AbstractSlotItem curSlot;
    AbstractSlotItem prevSlot;
    AbstractSlotItem[] slots;
    int curSlotIndex;
    /// <summary>
    /// The running slide, which is killed before a new move starts so two tweens do not drive the
    /// container at once.
    /// </summary>
    Tweener moveSlotTween;
    DifficultyPopup difficultyPopup;
    EDifficulty selectedDifficulty;


    public override void TakeFocus(Action onAnimDone = null)
    {
        base.TakeFocus(onAnimDone);
        curMode = SaveSlotPanelMode.NormalMode;
        SpawnSlots();
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i].Unselect();
        }
        // curSlot is set before MoveToSlot because MoveToSlot copies it into prevSlot and
        // unselects it. Here both are the same slot, which is unselected and then selected again,
        // and skipTween snaps the container into place.
        curSlotIndex = Singletons.saveGame.progression.GetActiveSlot();
        curSlot = slots[curSlotIndex];
        MoveToSlot(curSlotIndex, skipTween: true);
        UpdateActionButtonText();
        InputController.RegisterToSingleButtonEvent(EInputMenu.UP, OnUpInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent(EInputMenu.DOWN, OnDownInput, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent(EInputMenu.EXTRA_OPTION, OnExtraOption, GetInputPriority(), ownerLocalPlayerId);
        InputController.RegisterToSingleButtonEvent(EInputMenu.OK, OnOkInput, GetInputPriority(), ownerLocalPlayerId);
        // Cancel is registered at GetInputPriority() - 1, one below the other four inputs.
        InputController.RegisterToSingleButtonEvent(EInputMenu.CANCEL, OnCancelInput, GetInputPriority() - 1, ownerLocalPlayerId);

        // Set every slot based on difficulty
        var progress = Singletons.saveGame.currentProgressionSlot;
        // Of the last-played data only the difficulty is used; it colors the title and every slot.
        progress.GetLastPlayed(out ELevel lastPlayedLevel, out EDifficulty lastPlayedDifficulty, out int lastPlayedHit, out float lastPlayedTime);
        SetDifficultyAssets(lastPlayedDifficulty);
    }

    void SetDifficultyAssets(EDifficulty difficulty)
    {
        screenTitle.color = difficulty == EDifficulty.Hard ? hardColor : normalColor;
        for (int i = 0; i < slots.Length; i++)
            slots[i].RefreshDifficultyAssets(difficulty);
    }


    public override void YieldFocus(Action onAnimDone = null, bool showPreview = true)
    {
        base.YieldFocus(onAnimDone, showPreview);
        RemoveInput();
    }


    protected override void OnDestroy()
    {
        base.OnDestroy();
        RemoveInput();
    }

    void RemoveInput()
    {
        TelmeTra.InputController.UnregisterFromSingleButtonEvent(EInputMenu.UP, OnUpInput);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent(EInputMenu.DOWN, OnDownInput);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent(EInputMenu.EXTRA_OPTION, OnExtraOption);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent(EInputMenu.CANCEL, OnCancelInput);
        TelmeTra.InputController.UnregisterFromSingleButtonEvent(EInputMenu.OK, OnOkInput);
    }

    void SpawnSlots()
    {
        if (isSpawned)
            return;

        isSpawned = true;

        slots = new AbstractSlotItem[slotAnchors.Length];
        for (int i = 0; i < SLOTS_COUNT; i++)
        {
			StoryProgressionData slot = Singletons.saveGame.progression.GetSlot(i);
            // A slot whose furthest level is still the prologue gets the new-game prefab; every
            // other slot gets the save prefab.
            GameObject prefab = slot.maxLevel == ELevel.A0Prologue ? newGameSlotPrefab : saveSlotPrefab;
            GameObject newSlot = Instantiate(prefab, slotAnchors[i].position, Quaternion.identity, slotsContainer);
            newSlot.GetComponent<RectTransform>().AnchorsToCorners();
            slots[i] = newSlot.GetComponent<AbstractSlotItem>();
            slots[i].Init(i);
        }

        RefreshEraseButtonDisplay();
    }

    void OnUpInput(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e))
            return;

        // During difficulty selection the press goes to the popup instead of moving between slots.
        if (curMode == SaveSlotPanelMode.DifficultySelection)
        {
            difficultyPopup.OnUp(e);
            return;
        }

        // Going up from 0 clamps back to 0 without the navigation sound. ValidateNewIndexForMode
        // receives curSlotIndex + 1 as the old index.
        curSlotIndex--;
        if (curSlotIndex < 0)
        {
            curSlotIndex = 0;
        }
        else
        {
            Singletons.audio.PlaySound("UI_Navigation");
        }

        curSlotIndex = ValidateNewIndexForMode(curSlotIndex, curSlotIndex + 1);
        MoveToSlot(curSlotIndex);
    }

    void OnDownInput(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e))
            return;

        if (curMode == SaveSlotPanelMode.DifficultySelection)
        {
            difficultyPopup.OnDown(e);
            return;
        }

        // Going down past the last slot clamps without the sound; the old index passed on is
        // curSlotIndex - 1.
        curSlotIndex++;
        if (curSlotIndex > slots.Length - 1)
        {
            curSlotIndex = slots.Length - 1;
        }
        else
        {
            Singletons.audio.PlaySound("UI_Navigation");
        }

        curSlotIndex = ValidateNewIndexForMode(curSlotIndex, curSlotIndex - 1);
        MoveToSlot(curSlotIndex);
    }

    void OnCancelInput(SingleButtonInputEvent e)
    {
        // Uses no CanProcessInput check, so in normal mode the event is left unconsumed.
        if (!e.IsButtonDown())
            return;

        // SetEraseMode(false) returns curMode to normal, so the difficulty branch below cannot
        // also run on the same press.
        if (curMode == SaveSlotPanelMode.EraseMode)
        {
            Singletons.audio.PlaySound("UI_Back");
            e.FullyConsumeAndSkipNextUpdate();
            SetEraseMode(isErase: false);
        }

        if (curMode == SaveSlotPanelMode.DifficultySelection)
        {
            Singletons.audio.PlaySound("UI_Back");
            e.FullyConsumeAndSkipNextUpdate();
            HideDifficultyPopup();
        }
    }

    void OnExtraOption(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e))
            return;

        if (!canErase)
            return;

        Singletons.audio.PlaySound("UI_ExtraOption");
        SetEraseMode(isErase: true);
        // Entering erase mode moves the highlight off a new-game slot to the nearest save.
        curSlotIndex = FindFirstValidSlot(curSlotIndex);
        MoveToSlot(curSlotIndex);
    }

    void OnOkInput(SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown())
            return;

        // The confirm sound plays on every OK press, including presses that end up activating
        // nothing.
        Singletons.audio.PlaySound("UI_Confirm");

        if (curMode == SaveSlotPanelMode.DifficultySelection)
        {
            // The chosen difficulty is stored before the popup closes. The slot is then made
            // active, currentProgressionSlot is reset and started on the prologue, and the level
            // plays only once Save's callback runs.
            selectedDifficulty = difficultyPopup.GetDifficulty();
            HideDifficultyPopup();
            Singletons.saveGame.progression.SetActiveSlot(curSlotIndex);

            ELevel firstLevel = ELevel.A0Prologue;

            Singletons.saveGame.currentProgressionSlot.ResetData();
            Singletons.saveGame.currentProgressionSlot.StartLevel(firstLevel, selectedDifficulty);
            Singletons.saveGame.progression.Save(result =>
            {
                menu.PlayStoryLevel(firstLevel, selectedDifficulty);
            });

            e.FullyConsumeAndSkipNextUpdate();
        }
        else
        {
            e.FullyConsumeAndSkipNextUpdate();

            ActivateSlot();
        }
    }

    bool CanProcessInput(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.Consume(true);
            return true;
        }

        return false;
    }

    void UpdateActionButtonText()
    {
        LocalizationUtils.LocalizeText(ref actionButtonText, curMode == SaveSlotPanelMode.EraseMode ? "Generic_Erase" : "Generic_Play");
    }

    /// <summary>
    /// Outside erase mode the index is returned unchanged. In erase mode a new-game slot is
    /// replaced by the first non-new-game slot at or after it, otherwise by the nearest one before
    /// it, otherwise kept. Example: with slots [save, new, new] starting at 1, the forward search
    /// finds nothing and the backward search returns 0.
    /// </summary>
    int FindFirstValidSlot(int newIndex)
    {
        if (curMode != SaveSlotPanelMode.EraseMode)
            return newIndex;

        if (!(slots[newIndex] is NewGameSlotItem))
            return newIndex;

        // Erase next
        for (int i = newIndex; i < slots.Length; i++)
        {
            if (!(slots[i] is NewGameSlotItem))
                return i;
        }

        // Erase prev
        for (int i = newIndex; i >= 0; i--)
        {
            if (!(slots[i] is NewGameSlotItem))
                return i;
        }

        return newIndex;
    }

    /// <summary>
    /// In erase mode, walks from newIndex in the direction of travel (newIndex - oldIndex) over
    /// new-game slots. Example: at slot 2, pressing up with [save, new, save] gives newIndex 1 and
    /// step -1; slot 1 is new-game, so the walk returns 0.
    /// </summary>
    int ValidateNewIndexForMode(int newIndex, int oldIndex)
    {
        if (curMode != SaveSlotPanelMode.EraseMode)
            return newIndex;

        if (oldIndex < 0)
            return newIndex;

        if (oldIndex >= slots.Length)
            return newIndex;

        bool isNewGame = slots[newIndex] is NewGameSlotItem;
        if (!isNewGame)
            return newIndex;

        int step = newIndex - oldIndex;
        int i = newIndex;
        while (true)
        {
            if (!(slots[i] is NewGameSlotItem))
                return i;

            // If either end is reached without finding a save, oldIndex is returned so the
            // highlight does not move.
            if (i >= (slots.Length - 1))
                return oldIndex;

            if (i <= 0)
                return oldIndex;

            i += step;
        }
    }


    void MoveToSlot(int slotIndex, bool skipTween = false)
    {
        if (moveSlotTween != null)
            moveSlotTween.Kill();

        // prevSlot is unselected before curSlot is selected, so when both are the same slot it
        // ends up selected.
        prevSlot = curSlot;
        curSlot = slots[slotIndex];
        prevSlot.Unselect();
        curSlot.Select();

        if (!skipTween)
        {
            // DOTween moves the container's world position to the anchor over 0.2 seconds.
            moveSlotTween = DOTween.To(() => slotsContainer.position, (Vector3 newPos) => { slotsContainer.position = newPos; }, slideAnchors[slotIndex].position, 0.2f);
        }
        else
        {
            slotsContainer.position = slideAnchors[slotIndex].position;
        }
    }

    /// <summary>
    /// Does not move curSlotIndex; OnExtraOption repositions the highlight after calling this.
    /// </summary>
    public void SetEraseMode(bool isErase)
    {
        curMode = isErase ? SaveSlotPanelMode.EraseMode : SaveSlotPanelMode.NormalMode;
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i].SetEraseMode(isErase);
        }

        UpdateActionButtonText();
        RefreshEraseButtonDisplay();
    }

    public void SelectSlot(int slotIndex)
    {
        slots[slotIndex].Select();
    }

    /// <summary>
    /// Replaces one slot with a fresh new-game item at the same position and makes it curSlot.
    /// canErase and the erase button are not refreshed here, and the new item is not selected.
    /// </summary>
    public void SetSlotToNewGame(int slotIndex)
    {
        Vector3 anchor = slots[slotIndex].transform.position;
        Destroy(slots[slotIndex].gameObject);
        GameObject newSlot = Instantiate(newGameSlotPrefab, anchor, Quaternion.identity, slotsContainer);
        newSlot.GetComponent<RectTransform>().AnchorsToCorners();
        slots[slotIndex] = newSlot.GetComponent<AbstractSlotItem>();
        slots[slotIndex].Init(slotIndex);
        curSlot = slots[slotIndex];
    }

    void RefreshCanErase()
    {
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] is SaveSlotItem)
            {
                canErase = true;
                return;
            }
        }

        canErase = false;
    }

    void RefreshEraseButtonDisplay()
    {
        RefreshCanErase();

        if (curMode == SaveSlotPanelMode.EraseMode)
        {
            eraseButton.SetActive(false);
        }
        else
        {
            eraseButton.SetActive(canErase);
        }
    }

    /// <summary>
    /// A SaveSlotItem activates itself with the menu and returns true. Any other slot opens the
    /// difficulty popup, but only in normal mode.
    /// </summary>
    bool ActivateSlot()
    {
        if (curSlot is SaveSlotItem)
        {
            curSlot.Activate(menu);
            return true;
        }
        else if (curMode == SaveSlotPanelMode.NormalMode)
        {
            ShowDifficultyPopup();
            return false;
        }
        return false;
    }

    void ShowDifficultyPopup()
    {
        // curMode switches here, so the next up, down, OK and cancel presses are routed to the
        // popup.
        curMode = SaveSlotPanelMode.DifficultySelection;
        difficultyPopup = Singletons.menu.ShowMenu(EMenu.DifficultyPopup, null) as DifficultyPopup;
    }

    void HideDifficultyPopup()
    {
        curMode = SaveSlotPanelMode.NormalMode;
        Singletons.menu.HideMenu(difficultyPopup);
        difficultyPopup = null;
    }
}
