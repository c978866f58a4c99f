/*
 * Runs the main menu's secondary list of cinematics, soundtrack, credits, collectibles and back.
 * Init must run first, since it caches the CanvasGroup used by every fade. Show and Hide fade the
 * list and attach or detach the button handlers. Opening cinematics swaps this list for the
 * cinematic panel and binds MenuCancel until back or cancel returns. Credits and back are raised
 * as events for the owner, and credits re-enables the list through CreditsMainMenuPanel.onClose.
 */
using TelmeTra;
using DG.Tweening;
using Rewired;
using System;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuSideChildPanel : MonoBehaviour
{
    // Store app id opened when the soundtrack folder is missing; set to the real value.
    private const uint SOUNDTRACK_STORE_APP_ID = 0u;

    /// <summary>
    /// Set in Init to a soundtrack folder one level above Application.dataPath, and empty until
    /// then.
    /// </summary>
    private string SOUNDTRACK_FOLDER;

    public MenuButton cinematicsBtn;
    public MenuButton soundtrackBtn;
    public MenuButton creditsBtn;
    public MenuButton collectiblesBtn;
    public MenuButton backBtn;

    public MainMenuButtonsList buttonsList;
       
    public MainMenuCinematicPanel cinematicPanel;

    public event Action onBack;
    public event Action onCredits;
    public event Action onCinematicsShown;
    public event Action onCinematicsHidden;

    private int inputPriority;
    private int playerId;
    private Tweener visibilityTween;
    private CanvasGroup canvasGroup;

    /// <summary>
    /// True only while the cinematic panel is open and no cinematic is playing;
    /// RegisterCancelButton checks it before rebinding cancel.
    /// </summary>
    private bool isListeningForCancel;

    public void Init(int inputPriority, int playerId)
    {
        SOUNDTRACK_FOLDER = Application.dataPath + "/../soundtrack";
            
        this.playerId = playerId;
        this.inputPriority = inputPriority;

        canvasGroup = GetComponent<CanvasGroup>();

        cinematicPanel.Init();
        buttonsList.Init();

        // A zero-length fade, so the panel starts invisible with its buttons disabled.
        Hide(skipFade: true);
    }

    /// <summary>
    /// Removes every handler this class may have attached; removing a C# event handler that was
    /// never added has no effect.
    /// </summary>
    private void OnDestroy()
    {
        cinematicPanel.onBack -= OnCinematicBack;

        CreditsMainMenuPanel.onClose -= OnCreditsClose;

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

        UnregisterButtonEvents();

        if (visibilityTween != null)
        {
            visibilityTween.Kill();
        }

        if (cinematicPanel != null)
        {
            cinematicPanel.onCinematicStart -= OnCinematicStart;
            cinematicPanel.onCinematicStop -= OnCinematicStop;
        }
    }

    public void SetDifficulty(EDifficulty difficulty)
    {
        buttonsList.SetDifficulty(difficulty);
    }

    public void Show()
    {
        RegisterButtonEvents();

        buttonsList.EnableButtons();

        // Slot 0 is enabled only when the cinematic panel has a cinematic; otherwise it is
        // disabled and hover moves to slot 1.
        if (cinematicPanel.hasCinematic)
        {
            buttonsList.buttons[0].Enable();
            buttonsList.buttons[0].Hover();
        }
        else
        {
            buttonsList.buttons[0].Unhover();
            buttonsList.buttons[0].Disable();
            buttonsList.buttons[1].Hover();
        }

        // Killing the running tween stops an earlier fade from fighting the new one over alpha.
        if (visibilityTween != null)
        {
            visibilityTween.Kill();
        }

        visibilityTween = canvasGroup.DOFade(1, 0.1f);
    }

    public void Hide(bool skipFade = false)
    {
        isListeningForCancel = false;

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

        UnregisterButtonEvents();

        buttonsList.DisableButtons();

        if (visibilityTween != null)
        {
            visibilityTween.Kill();
        }

        visibilityTween = canvasGroup.DOFade(0, skipFade ? 0 : 0.1f);
    }

    /// <summary>
    /// Paired with UnregisterButtonEvents, which Hide calls; soundtrackBtn is optional and skipped
    /// when null.
    /// </summary>
    private void RegisterButtonEvents()
    {
        cinematicsBtn.onClick += OnCinematicsClick;
        backBtn.onClick += OnBackClick;
        creditsBtn.onClick += OnCreditsClick;
        collectiblesBtn.onClick += OnCollectiblesClick;

        if (soundtrackBtn != null)
        {
            soundtrackBtn.onClick += OnSoundtrackClick;
        }
    }

    private void UnregisterButtonEvents()
    {
        cinematicsBtn.onClick -= OnCinematicsClick;
        backBtn.onClick -= OnBackClick;
        creditsBtn.onClick -= OnCreditsClick;
        collectiblesBtn.onClick -= OnCollectiblesClick;

        if (soundtrackBtn != null)
        {
            soundtrackBtn.onClick -= OnSoundtrackClick;
        }
    }

    /// <summary>
    /// The side list is hidden first, so its buttons are detached before the cinematic panel and
    /// cancel input take over.
    /// </summary>
    private void OnCinematicsClick(MenuButton btn)
    {
        Hide();

        cinematicPanel.Show();
        cinematicPanel.onCinematicStart += OnCinematicStart;
        cinematicPanel.onCinematicStop += OnCinematicStop;
        cinematicPanel.onBack += OnCinematicBack;

        isListeningForCancel = true;
        InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);

        onCinematicsShown.SafeInvoke();
    }


    /// <summary>
    /// While a cinematic plays, back and MenuCancel are detached so input cannot close the panel
    /// mid-playback; OnCinematicStop restores both.
    /// </summary>
    private void OnCinematicStart()
    {
        cinematicPanel.onBack -= OnCinematicBack;

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

        isListeningForCancel = false;
    }

    private void OnCinematicStop()
    {
        cinematicPanel.onBack += OnCinematicBack;

        InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);

        isListeningForCancel = true;
    }

    /// <summary>
    /// Show runs first so the buttons and hover are back before the cinematic panel hides;
    /// afterwards every cinematic subscription and the cancel binding are dropped.
    /// </summary>
    private void HideCinematics()
    {
        Show();

        cinematicPanel.Hide();

        cinematicPanel.onCinematicStart -= OnCinematicStart;
        cinematicPanel.onCinematicStop -= OnCinematicStop;
        cinematicPanel.onBack -= OnCinematicBack;

        isListeningForCancel = false;

        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);

        onCinematicsHidden.SafeInvoke();
    }

    private void OnCinematicBack()
    {
        HideCinematics();
    }

    /// <summary>
    /// Only the press is handled, so a release or held state does not close the panel again.
    /// </summary>
    private void OnCancelInput(SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown())
        {
            return;
        }

        Singletons.audio.PlaySound("UI_Back");

        HideCinematics();
    }

    private void OnBackClick(MenuButton btn)
    {
        onBack.SafeInvoke();
    }

    /// <summary>
    /// The list stays disabled while credits show; the static subscription is removed again in
    /// OnCreditsClose.
    /// </summary>
    private void OnCreditsClick(MenuButton obj)
    {
        onCredits.SafeInvoke();

        buttonsList.DisableButtons();

        CreditsMainMenuPanel.onClose += OnCreditsClose;
    }

    private void OnCreditsClose()
    {
        CreditsMainMenuPanel.onClose -= OnCreditsClose;

        buttonsList.EnableButtons();
        // Hover returns to slot 2 when the credits close.
        buttonsList.buttons[2].Hover();
    }

    private void OnCollectiblesClick(MenuButton btn)
    {
        Singletons.menu.ShowMenu(EMenu.Collectibles, new CollectiblesMenu.Info()
        {
            localPlayerId = playerId,
            isCalledFromPauseMenu = false,
            onClosed = null,
        });
    }

    /// <summary>
    /// Opens the folder if it exists on disk; otherwise opens a store page in the Steam overlay.
    /// </summary>
    private void OnSoundtrackClick(MenuButton btn)
    {
        if (System.IO.Directory.Exists(SOUNDTRACK_FOLDER))
        {
            OpenSoundtrackFolder();
        }
        else
        {
            Steamworks.SteamFriends.ActivateGameOverlayToStore(new Steamworks.AppId_t(SOUNDTRACK_STORE_APP_ID), Steamworks.EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
        }
    }

    #region Navigation Exceptions

    /// <summary>
    /// Lets other code drop the cancel binding for a while; RegisterCancelButton restores it only
    /// if cinematics were listening.
    /// </summary>
    public void UnregisterCancelButton()
    {
        InputController.UnregisterFromSingleButtonEvent("MenuCancel", OnCancelInput);
    }

    public void RegisterCancelButton()
    {
        if (isListeningForCancel)
        {
            InputController.RegisterToSingleButtonEvent("MenuCancel", OnCancelInput, inputPriority, playerId);
        }
    }

    #endregion

    #region Open Soundtrack Folder

    private void OpenSoundtrackFolder()
    {
        try
        {
            switch (SupportedPlatforms.GetCurrentPlatform())
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    // Explorer gets backslash separators, e.g. "C:/Game/Game_Data/../soundtrack"
                    // becomes "C:\Game\Game_Data\..\soundtrack".
                    string soundtrackFolder = SOUNDTRACK_FOLDER.Replace("/", "\\");
                    System.Diagnostics.Process.Start("explorer.exe", soundtrackFolder);
                    break;
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    string soundTrackFolder = SOUNDTRACK_FOLDER.Replace("\\", "/");
                    // The path is wrapped in quotes for open so that spaces keep it a single
                    // argument.
                    if (!soundTrackFolder.StartsWith("\""))
                    {
                        soundTrackFolder = "\"" + soundTrackFolder;
                    }
                    if (!soundTrackFolder.EndsWith("\""))
                    {
                        soundTrackFolder = soundTrackFolder + "\"";
                    }
                    System.Diagnostics.Process.Start("open", soundTrackFolder);
                    break;
            }
        }
        catch (Exception)
        {

        }
    }

    #endregion
}
