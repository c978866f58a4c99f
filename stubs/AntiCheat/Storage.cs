// Stand-in for the Anti-Cheat Toolkit's CodeStage.AntiCheat.Storage namespace: src imports it
// (TelmeTra/SharedSavefile.cs) without using any of its types, so only a placeholder keeps the using valid.
namespace CodeStage.AntiCheat.Storage
{
    internal static class StorageNamespacePlaceholder
    {
    }
}
