// Stand-in for the ArabicSupport library's namespace: src imports it without using any of its types
// (DifficultyPopup.cs and SaveSlotPanel.cs), so only a placeholder keeps the using valid.
namespace ArabicSupport
{
    internal static class ArabicSupportNamespacePlaceholder
    {
    }
}
