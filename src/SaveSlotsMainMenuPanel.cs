/*
 * Save slot menu that, in Awake, spawns a SaveSlotMenuButton into each of up to three containers.
 * It links neighbouring buttons for left and right navigation and appends them to the custom input
 * order before base.Awake runs. The isLoading flag set by SetSaveSlotsMode decides what a click
 * does: load and play the chosen slot, or reset it and start over, asking first when the slot
 * already has progress. Buttons stay disabled until TakeFocus enables them and hovers the first
 * one; YieldFocus unhovers and disables them again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SaveSlotsMainMenuPanel : MainMenuPanel
{
    private const string LOAD_ANIM_PARAM = "IsLoading";
    private const string CONFIRM_NEW_GAME_LOC_KEY = "UI_ConfirmNewGame";

    public Text title;
    public GameObject saveSlotButtonPrefab;
    List<SaveSlotMenuButton> slots;
    public bool isLoading { get; private set; }
    /// <summary>
    /// Containers in navigation order. Null entries are skipped, and a container that yields no
    /// button despawns its prefab.
    /// </summary>
    public ContainerUI[] slotContainersInOrder = new ContainerUI[3];

    public SaveSlotsMainMenuPanel() : base(true, true, false)
    {
    }

    protected override void Awake()
    {
        // Copies the existing customInputOrder so the buttons are added after its entries; the
        // result is written back before base.Awake.
        List<MenuComponent> newInputOrder = new List<MenuComponent>(data.customInputOrder);
        var customDirectionList = new List<InputDirection>();
        SaveSlotMenuButton previousBtn = null;
        SaveSlotMenuButton firstBtn = null;
        slots = new List<SaveSlotMenuButton>();
        for (int i = 0; i < slotContainersInOrder.Length; i++)
        {
            if (slotContainersInOrder[i] == null)
                continue;

            slotContainersInOrder[i].SpawnPrefab(saveSlotButtonPrefab, slotContainersInOrder[i].transform);
            var btn = slotContainersInOrder[i].GetComponentInHierarchy<SaveSlotMenuButton>();
            if (btn != null)
            {
                newInputOrder.Add(btn);
                // Only the first button added becomes the default selection.
                btn.isDefaultSelection = previousBtn == null;    
                btn.Disable();
                // firstBtn trails one button behind previousBtn, so it is previousBtn's left
                // neighbour. With buttons A, B and C: A gets Right to B, B gets Left to A and
                // Right to C, and C gets Left to B.
                if (previousBtn != null)
                {
                    customDirectionList.Clear();
                    if (firstBtn != null)
                    {
                        customDirectionList.Add(new InputDirection(EInputDirection.Left, firstBtn));
                    }
                    customDirectionList.Add(new InputDirection(EInputDirection.Right, btn));
                    previousBtn.directions = customDirectionList.ToArray();
                }
                
                if (i >= slotContainersInOrder.Length - 1 && previousBtn != null)
                {
                    customDirectionList.Clear();
                    customDirectionList.Add(new InputDirection(EInputDirection.Left, previousBtn));
                    btn.directions = customDirectionList.ToArray();
                }

                btn.onClick += OnSaveSlotClick;
                // slotIndex counts only the buttons actually added, so the indices stay contiguous
                // when containers are skipped.
                btn.slotIndex = slots.Count;
                btn.RefreshSlot();
                slots.Add(btn);
                if (previousBtn != null)
                {
                    firstBtn = previousBtn;
                }
                previousBtn = btn;
            }
            else
            {
                slotContainersInOrder[i].DespawnPrefab();

                // If the last container yields no button, the previous button's links are replaced
                // by a single Left link, dropping its Right.
                if (i >= slotContainersInOrder.Length - 1 && previousBtn != null && firstBtn != null)
                {
                    customDirectionList.Clear();
                    customDirectionList.Add(new InputDirection(EInputDirection.Left, firstBtn));
                    previousBtn.directions = customDirectionList.ToArray();
                }
            }
        }
        data.customInputOrder = newInputOrder.ToArray();

        base.Awake();
    }

    protected override void OnDestroy()
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] != null)
            {
                slots[i].onClick -= OnSaveSlotClick;
            }
        }
        base.OnDestroy();
    }

    public override void TakeFocus(System.Action onAnimDone = null)
    {
        base.TakeFocus(onAnimDone);        

        for (int i = 0; i < slots.Count; i++)
        {
            slots[i].Enable();
            // Only the first button is hovered when focus arrives.
            if (i == 0)
                slots[i].Hover();
        }
    }

    public override void YieldFocus(System.Action onAnimDone = null, bool showPreview = true)
    {
        base.YieldFocus(onAnimDone, showPreview);

        for (int i = 0; i < slots.Count; i++)
        {
            slots[i].Unhover();
            slots[i].Disable();
        }
    }

    public void SetSaveSlotsMode(bool isLoading)
    {
        this.isLoading = isLoading;
        // Both the animator and the title are optional here.
        if(anim != null)
            anim.SetBool(LOAD_ANIM_PARAM, this.isLoading);

        if(title != null)
            LocalizationUtils.LocalizeText(ref title, this.isLoading ? "MainMenu_LoadGame" : "MainMenu_NewGame");
    }

    public void RefreshSaveSlots()
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] != null)
            {
                slots[i].RefreshSlot();
            }
        }
    }

    void OnSaveSlotClick(MenuButton button)
    {
        SaveSlotMenuButton btn = (SaveSlotMenuButton)button;
        if(btn == null)
        {
            return;
        }

        // Both branches make the clicked slot active first; loading then plays its progression as
        // it is.
        if(isLoading)
        {
            Singletons.saveGame.progression.SetActiveSlot(btn.slotIndex);
            menu.PlayCurrentProgression();
        }
        else
        {
            Singletons.saveGame.progression.SetActiveSlot(btn.slotIndex);

            var firstLevel = ELevel.A0Prologue;

            var canvasSave = Singletons.saveGame.currentProgressionSlot;
            // Only level and hit are checked. A slot still on the prologue with no hits is reset
            // at once; any other slot asks through a YesNoPopup first.
            canvasSave.GetProgression(out ELevel level, out EDifficulty difficulty, out int hit, out float time);

            // Resets the already-active slot and plays it only after Save calls back; the Save
            // result is not inspected.
            System.Action doResetActiveSlot = () =>
            {
                Singletons.saveGame.currentProgressionSlot.ResetData();
                Singletons.saveGame.progression.Save(result =>
                {
                    menu.PlayCurrentProgression();
                });
            };
            if(level == firstLevel && hit <= 0)
            {
                doResetActiveSlot();
            }
            else
            {
                // A "no" answer (false) does nothing, which leaves the slot active but unchanged.
                Action<bool> yesNoCallback = (success) =>
                {
                    if (success)
                    {
                        doResetActiveSlot();
                    }
                };
                YesNoPopup.Info yesNoPopup = new YesNoPopup.Info()
                {
                    text = LocalizationUtils.LocalizeString(CONFIRM_NEW_GAME_LOC_KEY),
                    yesText = LocalizationUtils.LocalizeString("Generic_Ok"),
                    noText = LocalizationUtils.LocalizeString("Generic_Cancel"),
                    callback = yesNoCallback,
                };
                Singletons.menu.ShowMenu(EMenu.YesNoPopup, yesNoPopup);
            };
        }
    }
}
