/*
 * Groups the action name strings for menu navigation, confirm and cancel, extra actions, the score
 * reset cheats, and the tab and page shortcuts, so callers use a constant instead of the literal.
 */
using UnityEngine;

public class EInputMenu
{
    public const string LEFT = "MenuLeft";
    public const string RIGHT = "MenuRight";
    public const string UP = "MenuUp";
    public const string DOWN = "MenuDown";
    public const string AXIS_X = "MenuAxisX";
    public const string AXIS_Y = "MenuAxisY";

    public const string OK = "MenuOk";
    public const string CANCEL = "MenuCancel";

    public const string EXTRA_ACTION = "MenuExtraAction";
    public const string EXTRA_OPTION = "MenuExtraOption";  

    /// <summary>
    /// The four cheat constants differ only in their last digit, and each names a separate action.
    /// </summary>
    public const string RESTORE_CHEAT_1 = "ResetScoreCheat1";
    public const string RESTORE_CHEAT_2 = "ResetScoreCheat2";
    public const string RESTORE_CHEAT_3 = "ResetScoreCheat3";
    public const string RESTORE_CHEAT_4 = "ResetScoreCheat4";

    // SHORTCUTS

    public const string NEXT_TAB = "MenuNextTab";
    public const string PREV_TAB = "MenuPreviousTab";

    public const string PAGE_DOWN = "MenuPageDown";
    public const string PAGE_UP = "MenuPageUp";
}
