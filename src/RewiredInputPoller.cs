/*
 * Implements InputPoller on a Rewired Player: it answers button and axis queries, tracks whether
 * keyboard and mouse or which controller family was used last, and enables only the controller
 * maps that match the current category and layouts. The constructor replaces any earlier poller
 * for the same player id in a static registry, moves the update subscription to itself, loads
 * layouts from saved settings or application overrides, then runs controller detection, a first
 * mode check and a map refresh. Each update re-checks the input mode on frames with a button
 * press, and the filtered button queries consult a per-action block counter.
 */
using TelmeTra;
using Rewired;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This implements the InputPoller abstract base class for the Rewired Input model.
/// </summary>
public class RewiredInputPoller : InputPoller
{
    public const string INPUT_MS_UNIQUE_KEY1 = "x";
    public const string INPUT_MS_UNIQUE_KEY2 = "y";

    public Player player { get; private set; }

    private Vector3 previousMousePosition = Vector3.zero;

    /// <summary>
    /// Maps an action name to a nesting count; while it is above zero, the filtered button queries
    /// report nothing for that action.
    /// </summary>
    private Dictionary<string, int> blockedButtons = null;

    /// <summary>
    /// One poller per player id; a newer poller for the same id takes over the update subscription.
    /// </summary>
    private static Dictionary<int, RewiredInputPoller> s_ActivePollers = new Dictionary<int, RewiredInputPoller>();

    public RewiredInputPoller(int playerId = 0)
    {
        player = ReInput.players.GetPlayer(playerId);
        blockedButtons = new Dictionary<string, int>();

        RewiredInputPoller previousPoller;
        if (s_ActivePollers.TryGetValue(playerId, out previousPoller) && previousPoller != null)
        {
            Singletons.gameUpdate.onUpdate -= previousPoller.OnUpdate;
            // Its finalizer would only remove the same handler again, from the finalizer thread.
            System.GC.SuppressFinalize(previousPoller);
        }
        s_ActivePollers[playerId] = this;

        Singletons.gameUpdate.onUpdate += OnUpdate;

        previousMousePosition = Input.mousePosition;

        // Starting from KeyboardMouse means SetMode raises no event at construction unless a
        // controller is detected.
        inputMode =  EInputMode.KeyboardMouse;
        currentInputMap = EInputMapCategory.Default;
        // Saved settings win once the save is ready; otherwise the application's forced layout is
        // used if its flag is set, else Default. The joystick line follows the same rule.
        currentKeyboardLayout = (Singletons.saveGame != null && Singletons.saveGame.isReady) ? Singletons.saveGame.settings.GetKeyboardLayout() : ((ApplicationData.GetInstance().forceKeyboardLayout)? ApplicationData.GetInstance().keyboardLayout : EKeyboardInputLayout.Default);
        currentJoystickLayout = (Singletons.saveGame != null && Singletons.saveGame.isReady) ? Singletons.saveGame.settings.GetControllerLayout() : ((ApplicationData.GetInstance().forceJoystickLayout) ? ApplicationData.GetInstance().joystickLayout : EJoystickInputLayout.Default);

        hasControllerConnected = false;
        ControllerInit();
        CheckInputType();
        RefreshInputMap();

    }


    ~RewiredInputPoller()
    {
        Singletons.gameUpdate.onUpdate -= OnUpdate;
    }

    /// <summary>
    /// Scans the joysticks and stops at the first MicrosoftController or SonyController; otherwise
    /// the mode ends as the type of the last joystick scanned, or KeyboardMouse if there are none.
    /// </summary>
    void ControllerInit()
    {
        EInputMode inputMode = EInputMode.KeyboardMouse;


        Controller[] controllers = ReInput.controllers.GetControllers(ControllerType.Joystick);
        if (controllers != null)
        {
            foreach (Controller joystick in controllers)
            {
                inputMode = GetControllerType(joystick);
                if (inputMode == EInputMode.MicrosoftController || inputMode == EInputMode.SonyController)
                {
                    break;
                }
            }
        }

        SetMode(inputMode);

    }

    void OnUpdate(float fixedDeltaTime)
    {
        CheckInputType();
	}

    void CheckInputType()
    {
        previousMousePosition = Input.mousePosition;

        // The cursor is visible only with keyboard and mouse while the Menus map is active.
        Cursor.visible = (inputMode == EInputMode.KeyboardMouse && currentInputMap == EInputMapCategory.Menus);

        // Mode changes only on frames with a button down, following the last active controller; a
        // non-joystick controller means keyboard and mouse.
        if (player.GetAnyButtonDown())
        {
            Controller ctrl = player.controllers.GetLastActiveController();

            if (ctrl != null && ctrl.type == ControllerType.Joystick)
            {
                SetMode(GetControllerType(ctrl));
            }
            else
            {
                SetMode(EInputMode.KeyboardMouse);
            }
        }
    }

    /// <summary>
    /// Same-mode calls return early, so the keyboard and controller events fire only on actual
    /// changes; hasControllerConnected follows the mode, not the connected hardware.
    /// </summary>
    void SetMode(EInputMode mode)
    {
        if (mode == inputMode) return;

        inputMode = mode;

        if (mode == EInputMode.KeyboardMouse)
        {
            hasControllerConnected = false;
            onUseKeyboard.SafeInvoke();
        }
        else
        {
            hasControllerConnected = true;
            onUseController.SafeInvoke();
        }
    }

    /// <summary>
    /// Matches vendor keywords as substrings of the lowercased name, tested in this order; an
    /// unmatched joystick is GenericController.
    /// </summary>
    private EInputMode GetControllerType(Controller ctrl)
    {
        if (ctrl == null)
        {
            return EInputMode.KeyboardMouse;
        }
        if (ctrl.type != ControllerType.Joystick)
        {
            return EInputMode.KeyboardMouse;
        }

        string controllerName = ctrl.name.ToLower();

        if (controllerName.Contains("microsoft") || controllerName.Contains("xbox"))
            return EInputMode.MicrosoftController;
        if (controllerName.Contains("sony") || controllerName.Contains("playstation") || controllerName.Contains("dualshock") || controllerName.Contains("dual shock"))
            return EInputMode.SonyController;
        if (controllerName.Contains("nintendo"))
        {
            return EInputMode.NintendoController;
        }

        return EInputMode.GenericController;
    }

    public override bool IsInMenuMode()
    {
        return (currentInputMap == EInputMapCategory.Menus);
    }

    public override bool IsInPlayMode()
    {
        return (currentInputMap == EInputMapCategory.Default);
    }

    public override void EnableMenuMode()
    {
        UpdateInputMap(EInputMapCategory.Menus, currentKeyboardLayout, currentJoystickLayout);
    }

    public override void EnablePlayMode()
    {
        UpdateInputMap(EInputMapCategory.Default, currentKeyboardLayout, currentJoystickLayout);
    }

    public override void RefreshInputMap()
    {
        UpdateInputMap(currentInputMap, currentKeyboardLayout, currentJoystickLayout);
    }

    /// <summary>
    /// Unchanged combinations are skipped here, while RefreshInputMap always reapplies the maps.
    /// </summary>
    public override void SetInputCategoryAndLayout(EInputMapCategory category, EKeyboardInputLayout layout)
    {
        if (category == currentInputMap && layout == currentKeyboardLayout) return;
        UpdateInputMap(category, layout, currentJoystickLayout);
    }

    public override void SetInputCategoryAndLayout(EInputMapCategory category, EJoystickInputLayout layout)
    {
        if (category == currentInputMap && layout == currentJoystickLayout) return;
        UpdateInputMap(category, currentKeyboardLayout, layout);
    }

    /// <summary>
    /// For every category and layout pair, only the pair matching the current state is enabled,
    /// done separately for joysticks and keyboards. With 2 categories and 3 joystick layouts that
    /// is 6 joystick calls, exactly 1 of them enabling. The name arrays are read by the same index
    /// as the value arrays.
    /// </summary>
    void UpdateInputMap(EInputMapCategory map, EKeyboardInputLayout keyboard, EJoystickInputLayout joystick)
    {
        EInputMapCategory prevMap = currentInputMap;
        EKeyboardInputLayout prevKeyboard = currentKeyboardLayout;
        EJoystickInputLayout prevJoystick = currentJoystickLayout;

        currentInputMap = map;
        currentKeyboardLayout = keyboard;
        currentJoystickLayout = joystick;



        int sizeMaps = RewiredExtensions.s_MapCategories.Length;
        int sizeJoy  = RewiredExtensions.s_JoystickLayouts.Length;
        int sizeKey  = RewiredExtensions.s_KeyboardLayouts.Length;

        for (int i = 0; i < sizeMaps; i++)
        {


            for (int j = 0; j < sizeJoy; j++)
            {
                if (currentInputMap == RewiredExtensions.s_MapCategories[i] && currentJoystickLayout == RewiredExtensions.s_JoystickLayouts[j])
                {
                    int enabledMapsCount = player.controllers.maps.SetMapsEnabled(true, ControllerType.Joystick, RewiredExtensions.s_MapCategoryNames[i], RewiredExtensions.s_JoystickLayoutNames[j]);
                }
                else
                {
                    player.controllers.maps.SetMapsEnabled(false, ControllerType.Joystick, RewiredExtensions.s_MapCategoryNames[i], RewiredExtensions.s_JoystickLayoutNames[j]);
                }
            }

            for (int k = 0; k < sizeKey; k++)
            {
                if (currentInputMap == RewiredExtensions.s_MapCategories[i] && currentKeyboardLayout == RewiredExtensions.s_KeyboardLayouts[k])
                {
                    int enabledMapsCount = player.controllers.maps.SetMapsEnabled(true, ControllerType.Keyboard, RewiredExtensions.s_MapCategoryNames[i], RewiredExtensions.s_KeyboardLayoutNames[k]);
                }
                else
                {
                    player.controllers.maps.SetMapsEnabled(false, ControllerType.Keyboard, RewiredExtensions.s_MapCategoryNames[i], RewiredExtensions.s_KeyboardLayoutNames[k]);
                }
            }

        }


        if (currentInputMap != prevMap)
        {
            // Clear any pending input
            InputPoller poller;
            AxisInputEvent axisInput;
            ButtonInputEvent buttonInput;
            Singletons.inputController.GetRawData(player.id, out poller, out axisInput, out buttonInput);

            // Sets every bit except the new category's, e.g. category value 1 gives ~2, so pending
            // input from other categories is consumed.
            int excludedCategories = ~(1 << (int)currentInputMap);
            axisInput.ConsumeAllInputs(excludedCategories, false, true, false);
            buttonInput.ConsumeAllInputs(excludedCategories, false, true, false);
        }



        // Listeners hear only about layout changes; a category change alone does not notify them.
        if (currentKeyboardLayout != prevKeyboard || currentJoystickLayout != prevJoystick)
        {
            // Notify listeners
            onLayoutChanged.SafeInvoke(currentKeyboardLayout, currentJoystickLayout);
        }
    }

    public override bool GetAnyButton()
    {
        return player.GetAnyButton();
    }

    public override bool GetAnyButtonUp()
    {
        return player.GetAnyButtonUp();
    }

    public override bool GetAnyButtonDown()
    {
        return player.GetAnyButtonDown();
    }

    public override float GetAxisRaw(string actionName)
    {
        return player.GetAxisRaw(actionName);
    }

    public override float GetAxisRawPrev(string actionName)
    {
        return player.GetAxisRawPrev(actionName);
    }

    public override bool GetButtonDown(string actionName)
    {
        // Null or empty names skip the block check and go straight to the player; the Raw variants
        // bypass blocking entirely.
        if (!string.IsNullOrEmpty(actionName) && blockedButtons.ContainsKey(actionName) && blockedButtons[actionName] > 0) return false;
        return GetButtonDownRaw(actionName);
    }

    public override bool GetButtonUp(string actionName)
    {
        if (!string.IsNullOrEmpty(actionName) && blockedButtons.ContainsKey(actionName) && blockedButtons[actionName] > 0) return false;
        return GetButtonUpRaw(actionName);
    }

    public override bool GetButton(string actionName)
    {
        if (!string.IsNullOrEmpty(actionName) && blockedButtons.ContainsKey(actionName) && blockedButtons[actionName] > 0) return false;
        return GetButtonRaw(actionName);
    }

    public override float GetButtonTimePressed(string actionName)
    {
        if (!string.IsNullOrEmpty(actionName) && blockedButtons.ContainsKey(actionName) && blockedButtons[actionName] > 0) return 0;
        return GetButtonTimePressedRaw(actionName);
    }

    /// <summary>
    /// Blocks nest: two BlockButton calls need two UnblockButton calls before the action reports
    /// input again.
    /// </summary>
    public override void BlockButton(string actionName)
    {
        if (!string.IsNullOrEmpty(actionName))
        {
            if (!blockedButtons.ContainsKey(actionName))
            {
                blockedButtons.Add(actionName, 0);
            }
            ++blockedButtons[actionName];
        }
    }

    public override void UnblockButton(string actionName)
    {
        if (!string.IsNullOrEmpty(actionName) && blockedButtons.ContainsKey(actionName))
        {
            // Clamped at zero so extra unblocks cannot pre-cancel a later block.
            if (--blockedButtons[actionName] < 0) blockedButtons[actionName] = 0;
        }
    }

    public override bool GetButtonDownRaw(string actionName)
    {
        return player.GetButtonDown(actionName);
    }

    public override bool GetButtonUpRaw(string actionName)
    {
        return player.GetButtonUp(actionName);
    }

    public override bool GetButtonRaw(string actionName)
    {
        return player.GetButton(actionName);
    }

    public override float GetButtonTimePressedRaw(string actionName)
    {
        return player.GetButtonTimePressed(actionName);
    }
}
