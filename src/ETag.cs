/// <summary>
/// Nine compile-time tag strings; PLAYER equals the "Player" literal that StryxStone's trigger
/// handlers compare against.
/// </summary>
public class ETag
{
    public const string UNTAGGED = "Untagged";
    public const string PLAYER = "Player";
    public const string CHECK_POINT = "Checkpoint";
    public const string NO_GRAB = "NoGrab";
    public const string BLOX = "Blox";
    public const string BLOX_SNAP = "BloxSnap";
    public const string DEATH_ZONE = "DeathZone";
    public const string SHIELDABLE = "Shieldable";
    public const string BOUNCE = "Bounce";
}
