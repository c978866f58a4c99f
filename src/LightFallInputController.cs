/*
 * Declares the game's fixed axis and button input names, grouped into default and menu categories,
 * for the base InputController, and offers shortcuts to player 0's raw input. It also listens for
 * every controller disconnecting and opens a popup, but only during gameplay and only for the main
 * user's player.
 */
using BishopAssetUtils;
using TelmeTra;
using System.Collections.Generic;


public class LightFallInputController : InputController
{
    #region Const Fields

    /// <summary>
    /// The player id used by the quick getters below.
    /// </summary>
    public const int PLAYER_ID = 0;

	private static readonly List<SingleInputDeclaration> AXIS_INPUTS = new List<SingleInputDeclaration> {
        // Default
		new SingleInputDeclaration(EInputMapCategory.Default, "MoveX"), new SingleInputDeclaration(EInputMapCategory.Default, "MoveY"),
		// Menu
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuAxisX"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuAxisY"),
	};

	private static readonly List<SingleInputDeclaration> BUTTON_INPUTS = new List<SingleInputDeclaration> {
        // Default
        new SingleInputDeclaration(EInputMapCategory.Default, "FreeControl"), new SingleInputDeclaration(EInputMapCategory.Default, "Jump"),
        new SingleInputDeclaration(EInputMapCategory.Default, "PauseMenu"), new SingleInputDeclaration(EInputMapCategory.Default, "RotoBlox"),
        new SingleInputDeclaration(EInputMapCategory.Default, "Shield"), new SingleInputDeclaration(EInputMapCategory.Default, "SpawnBlox"),
        new SingleInputDeclaration(EInputMapCategory.Default, "Sprint"),
        // Menu
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuCancel"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuDown"),
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuExtraAction"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuExtraOption"),
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuLeft"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuNextTab"),
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuOk"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuPageDown"),
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuPageUp"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuPreviousTab"),
		new SingleInputDeclaration(EInputMapCategory.Menus, "MenuRight"), new SingleInputDeclaration(EInputMapCategory.Menus, "MenuUp")
	};

	#endregion

    #region Construction

    public LightFallInputController() 
        : base(true, true, true, true, false, true)
    {
        // Subscribed for the object's lifetime to the static event, and removed again in the
        // finalizer.
        InputController.onAllControllersDisconnected += OnAllControllersDisconnected;
	}

    ~LightFallInputController()
    {
        InputController.onAllControllersDisconnected -= OnAllControllersDisconnected;
    }

    #endregion

    #region Protected Methods

    protected override void GetAxisInputs(ref List<SingleInputDeclaration> buffer)
    {
        // The buffer ends up referring to the shared static list rather than a copy, so any change
        // made through it alters the declarations for every instance; the same applies to the
        // button list.
        buffer = AXIS_INPUTS;
    }

	protected override void GetButtonInputs(ref List<SingleInputDeclaration> buffer) 
	{
        buffer = BUTTON_INPUTS;
	}

    #endregion

    #region Private Methods

    public InputPoller GetRawInputQuick()
    {
        return GetRawInput(PLAYER_ID);
    }

    public EInputMode GetInputModeQuick()
    {
        // Reads the input mode from player 0's poller.
        return GetRawInputQuick().inputMode;
    }

    private void OnAllControllersDisconnected(int playerId, RewiredInputPoller playerInput)
    {
        // Each guard in order suppresses the popup: landing screen not yet loaded, startup missing
        // or in the menu scene, no main user, or a different local player.
        if (!LandingScreen.wasLoaded)
            return;

        // NOTE: No popup during app startup or in the menu scene
        if (Singletons.startup == null || Singletons.startup.isMenuScene)            
            return;

        if (CrossPlatformUser.MainUser == null)
            return;

        // NOTE: We only react to changes coming from OUR player
        if (playerId != CrossPlatformUser.MainUser.GetLocalPlayerId())
            return;

        // NOTE: We verify on the state since we can not go back to normal gameplay with no controller connected
        if (Singletons.menu != null && !ControllerDisconnectedPopup.IsDisplayed())
            Singletons.menu.ShowMenu(EMenu.ControllerDisconnectedPopup, new MenuInitInfo { localPlayerId = playerId });
    }

    #endregion
}
