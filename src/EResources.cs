/// <summary>
/// Holds one compile-time constant path string with slash-separated segments.
/// </summary>
public class EResources
{
    public const string SHOOTER_BULLET = "Prefabs/A2L03/Bullet";
}
