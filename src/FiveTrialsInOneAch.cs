/*
 * Unlocks FiveTrialsInOne when a DivinityGemsLock reports one turn-in of at least as many gems as
 * its DIVINITIES array has entries.
 */
using TelmeTra;

public class FiveTrialsInOneAch : BaseAchievement
{
    public FiveTrialsInOneAch() : base(EAchievement.FiveTrialsInOne) { }



    protected override void RegisterToEvents_Internal()
    {
        DivinityGemsLock.onTurnGemsIn += OnTurnGemsIn;
    }
    protected override void UnregisterFromEvents_Internal()
    {
        DivinityGemsLock.onTurnGemsIn -= OnTurnGemsIn;
    }



    private void OnTurnGemsIn(DivinityGemsLock obj, int numGemsTurnedIn)
    {
        if (numGemsTurnedIn >= DivinityGemsLock.DIVINITIES.Length)
        {
            Unlock(CrossPlatformUser.MainUser, true);
        }
    }
}
