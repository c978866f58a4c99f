using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Simple class that allows the game to print messages at runtime.
/// Use <see cref="Log(string)"/> to print a message
/// Press the previous tab or teleport left button to toggle log showing/hiding.
/// </summary>
public class ReleaseLogger : AbstractMenu
{
    public Text txt;
    private static string text;
    
    private static ReleaseLogger instance;
    private static bool isShown;

    /// <summary>
    /// Listeners are registered once, for player 0, at the highest priority, so the toggle works
    /// regardless of other menus.
    /// </summary>
    static ReleaseLogger()
    {
        text = string.Empty;

        InputController.RegisterToSingleButtonEvent("MenuPreviousTab", OnPrevTabInput, int.MaxValue, 0);
        InputController.RegisterToSingleButtonEvent("TeleportLeft", OnPrevTabInput, int.MaxValue, 0);
    }

    private static void OnPrevTabInput(SingleButtonInputEvent e)
    {
        if (!e.IsButtonDown())
        {
            return;
        }

        if (isShown)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Any existing instance is hidden first so only one logger menu is shown, then it is filled
    /// with all text logged so far.
    /// </summary>
    private static void Show()
    {
        if (instance != null)
        {
            Singletons.menu.HideMenu(instance);
        }

        instance = (ReleaseLogger)Singletons.menu.ShowMenu(EMenu.ReleaseLogger);
        instance.txt.text = text;
        isShown = true;
    }

    private static void Hide()
    {
        if (instance == null)
        {
            return;
        }

        Singletons.menu.HideMenu(instance);
        instance = null;
        isShown = false;
    }

    /// <summary>
    /// Calls to this method are removed unless RELEASE_LOGGER is defined. Text accumulates even
    /// while the logger is hidden.
    /// </summary>
    [System.Diagnostics.Conditional("RELEASE_LOGGER")]
    public static void Log(string str)
    {
        text += "\n" + str;

        if (instance != null)
        {
            instance.txt.text = text;
        }
    }
}
