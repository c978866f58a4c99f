/*
 * Maps named buttons to the input actions that trigger them and to the sprites shown as prompts
 * for them. EButtonsMap is a ScriptableObject singleton loaded or created from a fixed asset path.
 * GetData looks a button up by name, and GetDataByAction looks it up by any of its menu or play
 * action names; both compare case-insensitively and return the first match. A ButtonData then
 * picks a ButtonDisplayData for an input mode through GetDisplayForControlType. That
 * ButtonDisplayData's GetSprite picks a layout-specific sprite override, or else its base sprite.
 */
using TelmeTra;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ButtonData
{
    public string buttonName;

    public List<InputActionField> playInput;

    public List<InputActionField> menuInput;

    public List<ButtonDisplayData> display;

    /// <summary>
    /// Uses the quick input-mode query, which is not tied to a player; use GetDisplayForPlayer when
    /// a specific player's mode matters.
    /// </summary>
    public ButtonDisplayData GetDisplay()
    {
        return this.GetDisplayForControlType(Singletons.inputController.GetInputModeQuick());
    }

    public ButtonDisplayData GetDisplayForPlayer(int playerId)
    {
        return this.GetDisplayForControlType(Singletons.inputController.GetInputMode(playerId));
    }

    /// <summary>
    /// The first entry whose controlType equals type wins at once. If none matches, the result is
    /// the last KeyboardMouse entry, or else the first non-null entry. Example: [A(other),
    /// B(KeyboardMouse), C(KeyboardMouse)] asked for a missing mode gives A, then B, then C as
    /// fallback, so C is returned. Null entries are skipped, and a null or empty list gives null.
    /// </summary>
    public ButtonDisplayData GetDisplayForControlType(EInputMode type)
    {
        if(this.display != null)
        {
            ButtonDisplayData fallback = null;
            EInputMode defaultMode = EInputMode.KeyboardMouse;
            for(int i = 0; i < this.display.Count; ++i)
            {
                if(this.display[i] != null)
                {
                    if(this.display[i].controlType == type)
                    {
                        return this.display[i];
                    }
                    else if(this.display[i].controlType == defaultMode)
                    {
                        // Later KeyboardMouse entries overwrite earlier ones, so the last one seen
                        // is kept.
                        fallback = this.display[i];
                    }
                    else if(fallback == null)
                    {
                        fallback = this.display[i];
                    }
                }
            }

            return fallback;
        }

        return null;
    }
}

[Serializable]
public class ButtonDisplayData
{
    public EInputMode controlType;
    public Sprite sprite;
    
    public List<ButtonDisplayKeyboardLayoutModifier> kbModifiers;
    public List<ButtonDisplayJoystickLayoutModifier> jsModifiers;
    
    /// <summary>
    /// Layout source in order of priority: the input controller's current layout, then the saved
    /// settings once the save is ready, then the layouts forced in ApplicationData, else Default.
    /// </summary>
    public Sprite GetSprite()
    {
        if(Singletons.inputController != null)
        {
            InputLayoutData data = Singletons.inputController.GetInputLayout();
            return this.GetSprite(data.keyboardLayout, data.joystickLayout);
        }
        else if(Singletons.saveGame != null && Singletons.saveGame.isReady)
        {
            return this.GetSprite(Singletons.saveGame.settings.GetKeyboardLayout(), Singletons.saveGame.settings.GetControllerLayout());
        }

        return this.GetSprite(ApplicationData.GetInstance().forceKeyboardLayout ? ApplicationData.GetInstance().keyboardLayout : EKeyboardInputLayout.Default,
                              ApplicationData.GetInstance().forceJoystickLayout ? ApplicationData.GetInstance().joystickLayout : EJoystickInputLayout.Default);
    }

    /// <summary>
    /// KeyboardMouse looks only in kbModifiers; every other mode looks in jsModifiers. The first
    /// modifier whose layout equals the current one wins, and if none matches, the unmodified
    /// sprite is used.
    /// </summary>
    public Sprite GetSprite(EKeyboardInputLayout currentKeyboardLayout, EJoystickInputLayout currentJoystickLayout)
    {
        if(this.controlType == EInputMode.KeyboardMouse)
        {
            if(this.kbModifiers != null)
            {
                for(int i = 0; i < this.kbModifiers.Count; ++i)
                {
                    if(this.kbModifiers[i].layout == currentKeyboardLayout)
                    {
                        return this.kbModifiers[i].sprite;
                    }
                }
            }
        }
        else
        {
            if(this.jsModifiers != null)
            {
                for(int i = 0; i < this.jsModifiers.Count; ++i)
                {
                    if(this.jsModifiers[i].layout == currentJoystickLayout)
                    {
                        return this.jsModifiers[i].sprite;
                    }
                }
            }
        }

        return this.sprite;
    }
}

[Serializable]
public class ButtonDisplayKeyboardLayoutModifier
{
    public EKeyboardInputLayout layout;
    public Sprite sprite;
}

[Serializable]
public class ButtonDisplayJoystickLayoutModifier
{
    public EJoystickInputLayout layout;
    public Sprite sprite;
}

public class EButtonsMap : ScriptableObject
{
    private const string ASSET_PATH = "Assets/Resources/Config/Buttons.asset";

    private static EButtonsMap s_Instance = null;

    [SerializeField]
    private List<ButtonData> buttons = new List<ButtonData>();

    /// <summary>
    /// Loads lazily on first use and keeps the result in s_Instance until OnDisable clears it.
    /// </summary>
    internal static EButtonsMap GetInstance()
    {
        if(s_Instance == null)
        {
            s_Instance = AssetUtilities.LoadOrCreateAsset<EButtonsMap>(ASSET_PATH, true);
        }

        return s_Instance;
    }

    /// <summary>
    /// Linear scan; null or empty names return null, and entries whose buttonName is null never
    /// match.
    /// </summary>
    public static ButtonData GetData(string buttonName)
    {
        if(string.IsNullOrEmpty(buttonName))
        {
            return null;
        }

        EButtonsMap button = EButtonsMap.GetInstance();
        if(button == null)
        {
            return null;
        }

        for(int i = 0; i < button.buttons.Count; ++i)
        {
            if(buttonName.Equals(button.buttons[i].buttonName, StringComparison.OrdinalIgnoreCase))
            {
                return button.buttons[i];
            }
        }

        return null;
    }

    /// <summary>
    /// For each button the menu actions are checked before the play actions. The first button with
    /// a match in either enabled list is returned, whatever list it matched in. Disabling both
    /// lists always yields null.
    /// </summary>
    public static ButtonData GetDataByAction(string inputActionName, bool checkMenuInput = true, bool checkPlayInput = true)
    {
        if(string.IsNullOrEmpty(inputActionName))
        {
            return null;
        }

        if(!checkMenuInput && !checkPlayInput)
        {
            return null;
        }

        EButtonsMap buttons = EButtonsMap.GetInstance();
        if(buttons == null)
        {
            return null;
        }

        for(int i = 0; i < buttons.buttons.Count; ++i)
        {
            if(checkMenuInput && buttons.buttons[i].menuInput != null)
            {
                for(int j = 0; j < buttons.buttons[i].menuInput.Count; ++j)
                {
                    // The InputActionField is converted to its string form so it can be compared
                    // to the action name.
                    if(inputActionName.Equals((string)buttons.buttons[i].menuInput[j], StringComparison.OrdinalIgnoreCase))
                    {
                        return buttons.buttons[i];
                    }
                }
            }

            if(checkPlayInput && buttons.buttons[i].playInput != null)
            {
                for(int j = 0; j < buttons.buttons[i].playInput.Count; ++j)
                {
                    if(inputActionName.Equals((string)buttons.buttons[i].playInput[j], StringComparison.OrdinalIgnoreCase))
                    {
                        return buttons.buttons[i];
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The first enabled instance becomes the singleton; any other instance is destroyed, so
    /// lookups see one asset.
    /// </summary>
    private void OnEnable()
    {
        if(s_Instance == null)
        {
            s_Instance = this;
        }
        else if(s_Instance != this)
        {
            Destroy(this);
        }
    }
    
    private void OnDisable()
    {
        // Cleared so the next GetInstance loads the asset again instead of returning a disabled
        // object.
        if(s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
