/*
 * Taking focus opens a localized yes/no quit popup owned by the menu's local player. Confirming
 * quits; cancelling returns focus to the main menu.
 */
using UnityEngine;
using TelmeTra;

public class QuitMainMenuPanel : MainMenuPanel
{
    const string QUIT_CONFIRM_LOC_KEY = "MainMenu_ConfirmQuit";

    public override void TakeFocus(System.Action onAnimDone = null)
    {
        base.TakeFocus(onAnimDone);

        var popupInfo = new YesNoPopup.Info
        {
            localPlayerId = parentMenu.ownerLocalPlayerId,
            yesText = LocalizationUtils.LocalizeString("Generic_Ok"),
            noText = LocalizationUtils.LocalizeString("Generic_Cancel"),
            text = LocalizationUtils.LocalizeString(QUIT_CONFIRM_LOC_KEY),
            callback = OnConfirm
        };

        Singletons.menu.ShowMenu(EMenu.YesNoPopup, popupInfo);
    }

    /// <summary>
    /// Application.Quit ends a player build and is ignored in the Unity editor.
    /// </summary>
    void OnConfirm(bool doQuit)
    {
        if (!doQuit)
        {
            menu.SetFocusBackOnMainMenu();
        }
        else
        {
            Application.Quit();
        }
    }
}
