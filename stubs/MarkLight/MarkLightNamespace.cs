// Stand-in for the MarkLight library's namespace: src imports it without using any of its types
// (CelestialPalaceWarper.cs), so only a placeholder keeps the using valid.
namespace MarkLight
{
    internal static class MarkLightNamespacePlaceholder
    {
    }
}
