// Stand-in for the FSM library's namespace: src imports it without using any of its types
// (FinalBossAbstractScenario.cs and FinalBossAnimController.cs), so only a placeholder keeps the using valid.
namespace FSM
{
    internal static class FSMNamespacePlaceholder
    {
    }
}
