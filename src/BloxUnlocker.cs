/*
 * When activated, unlocks the one Blox ability chosen by the unlock field by calling the matching
 * method on Singletons.noxBlox; an enum value with no case does nothing.
 */
using UnityEngine;

public class BloxUnlocker : AbstractActivable
{
    public enum UnlockType
    {
        Platform,
        FreeMove,
        Rotoblox,
        WallJump,
        SocketRotation
    }

    /// <summary>
    /// Set per instance; each activation repeats the same unlock call.
    /// </summary>
    public UnlockType unlock;

    public override void Activate()
    {
        switch (unlock)
        {
            case UnlockType.Platform:
                Singletons.noxBlox.UnlockPlatform();
                break;
            case UnlockType.FreeMove:
                Singletons.noxBlox.UnlockFreeMove();
                break;
            case UnlockType.Rotoblox:
                Singletons.noxBlox.UnlockRotoblox();
                break;
            case UnlockType.WallJump:
                Singletons.noxBlox.UnlockWallJump();
                break;
            case UnlockType.SocketRotation:
                Singletons.noxBlox.UnlockSocketRotation();
                break;
            default:
                break;
        }
    }
}
