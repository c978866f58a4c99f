// Stand-in for the FullSerializer library's namespace: src imports it without using any of its types
// (AbstractMenu.cs and MenuComponent.cs), so only a placeholder keeps the using valid.
namespace FullSerializer
{
    internal static class FullSerializerNamespacePlaceholder
    {
    }
}
