/// <summary>
/// Five string names kept as static fields, not constants, so they can be reassigned.
/// </summary>
public class ELayer
{
    public static string MOVING_PLATFORM = "MovingPlatform";
    public static string BLOX = "Blox";
    public static string BLOX_DONT_HIT_PLAYER = "BloxDontHitPlayer";
    public static string NOX = "Nox";
    public static string ONE_WAY_PLATFORM = "OneWayPlatform";
}
