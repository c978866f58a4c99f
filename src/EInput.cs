/*
 * Groups the action name strings for gameplay controls, so callers use a constant instead of
 * repeating the literal.
 */
using UnityEngine;

public class EInput
{
    // PLAY CONTROLS

    public const string MOVE_X = "MoveX";
    public const string MOVE_Y = "MoveY";

    public const string SPRINT = "Sprint";
    public const string JUMP = "Jump";

    public const string TP_RIGHT = "TeleportRight";
    public const string TP_LEFT = "TeleportLeft";

    public const string SPAWN_BLOX = "SpawnBlox";

    public const string FREE_CONTROL = "FreeControl";
    public const string ROTOBLOX = "RotoBlox";
    public const string SHIELD = "Shield";

    public const string PAUSE_MENU = "PauseMenu";

    // PLAY CONTROLS
}
