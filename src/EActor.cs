/// <summary>
/// Three compile-time string constants, grouped under one class for reuse.
/// </summary>
public class EActor
{
    public const string NOX = "Nox";
    public const string BLOX = "Blox";
    public const string MULTI_TARGET = "MultiTarget";
}
