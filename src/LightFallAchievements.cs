/*
 * Registers the game's achievement classes through attributes and ties the achievement manager to
 * Steam user stats. When a user is newly registered, RefreshUserStats asks Steam for current
 * stats. The UserStatsReceived_t reply, or a synthetic failure if the request cannot be sent,
 * reaches OnGotUserStats, which prepares achievements for gameplay. The three Steam callback
 * listeners are created in Awake and unregistered in OnDestroy. The store callbacks only build
 * status messages, except that an InvalidParam store failure triggers a new stats request.
 */
using TelmeTra;
using Steamworks;

// Each attribute pairs an EAchievement value with the type that implements it.
[Achievement(EAchievement.WelcomeToNumbra, typeof(WelcomeToNumbraAch))]
[Achievement(EAchievement.LunarPlains, typeof(LunarPlainsAch))]
[Achievement(EAchievement.MarshlandsOfSorrow, typeof(MarshlandsOfSorrowAch))]
[Achievement(EAchievement.ViperasForest, typeof(ViperasForestAch))]
[Achievement(EAchievement.UnknownDepths, typeof(UnknownDepthsAch))]
[Achievement(EAchievement.MasterOfNumbra, typeof(MasterOfNumberAch))]
[Achievement(EAchievement.ImmortalGod, typeof(ImmortalGodAch))]
[Achievement(EAchievement.AMysteriousTool, typeof(AMysteriousToolAch))]
[Achievement(EAchievement.BulliedNoMore, typeof(BulliedNoMoreAch))]
[Achievement(EAchievement.IAmTheBully, typeof(IAmTheBullyAch))]
[Achievement(EAchievement.ACautiousApproach, typeof(ACautiousApproachAch))]
[Achievement(EAchievement.Dizzy, typeof(DizzyAch))]
[Achievement(EAchievement.ProtectMe, typeof(ProtectMeAch))]
[Achievement(EAchievement.TrustMeImAnEngineer, typeof(TrustMeImAnEngineerAch))]
[Achievement(EAchievement.MyKindOfGardening, typeof(MyKindOfGardeningAch))]
[Achievement(EAchievement.TheShadowTrickster, typeof(TheShadowTricksterAch))]
[Achievement(EAchievement.ASpeedrunnerIsBorn, typeof(ASpeedRunnerIsBornAch))]
[Achievement(EAchievement.AmateurSpeedrunner, typeof(AmateurSpeedRunnerAch))]
[Achievement(EAchievement.HardcoreSpeedrunner, typeof(HardcoreSpeedRunnerAch))]
[Achievement(EAchievement.ExpertSpeedrunner, typeof(ExpertSpeedRunnerAch))]
[Achievement(EAchievement.MarathonSpeedrunner, typeof(MarathonSpeedRunnerAch))]
[Achievement(EAchievement.WhoNeedsABoat, typeof(WhoNeedsABoatAch))]
[Achievement(EAchievement.WaspRepellent, typeof(WaspRepellentAch))]
[Achievement(EAchievement.FiveTrialsInOne, typeof(FiveTrialsInOneAch))]
[Achievement(EAchievement.HiddenInTheShadows, typeof(HiddenInTheShadowsAch))]
[Achievement(EAchievement.ADistantMemory, typeof(ADistantMemoryAch))]
[Achievement(EAchievement.CoolStoryBro, typeof(CoolStoryBroAch))]
[Achievement(EAchievement.ARescuedVillager, typeof(ARescuedVillagerAch))]
[Achievement(EAchievement.Liberator, typeof(LiberatorAch))]
[Achievement(EAchievement.StryxsNest, typeof(StryxsNestAch))]
[Achievement(EAchievement.MyKindOfWitch, typeof(MyKindOfWitchAch))]
[Achievement(EAchievement.AMusicalTreasure, typeof(AMusicalTreasureAch))]
[Achievement(EAchievement.AncientTribes, typeof(AncientTribesAch))]
public class LightFallAchievements : AchievementsManager {

    // Kept in fields so each Steam callback handle lives until OnDestroy calls Unregister on it.
    private Callback<UserStatsReceived_t> statsReceivedListener;
    private Callback<UserStatsStored_t> statsStoredListener;
    private Callback<UserAchievementStored_t> achievementStoredListener;

    protected override void Awake() {
        base.Awake();

        statsReceivedListener = Callback<UserStatsReceived_t>.Create(OnGotUserStats);
        statsStoredListener = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        achievementStoredListener = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
    }

    protected override void Start() {
        base.Start();
    }

    protected override void OnDestroy() {
        statsReceivedListener.Unregister();
        statsStoredListener.Unregister();
        achievementStoredListener.Unregister();
        base.OnDestroy();
    }

    private void RefreshUserStats() {
        // When RequestCurrentStats returns false, no request was sent. A failed result with a zero
        // game id and a nil user is then handed straight to OnGotUserStats, so preparation goes
        // ahead anyway.
        if (!SteamUserStats.RequestCurrentStats()) {
            OnGotUserStats(new UserStatsReceived_t {
                m_nGameID = 0,
                m_eResult = EResult.k_EResultFail,
                m_steamIDUser = CSteamID.Nil
            });
        }
    }

    private void OnGotUserStats(UserStatsReceived_t stats) {
        // OK and AdministratorOK both count as success; any other result only builds a message
        // with the result, the user id and the game id.
        if (stats.m_eResult != EResult.k_EResultOK && stats.m_eResult != EResult.k_EResultAdministratorOK) {
            BishopString message = BishopStringUtilities.GetGameThreadSharedString("Failed to fetch user stats with result ", true);
            message.Append(stats.m_eResult);
            message.Append(" (Steam user id: ");
            message.Append(stats.m_steamIDUser.m_SteamID);
            message.Append(", game server id: ");
            message.Append(stats.m_nGameID);
            message.Append(").");
        }
        // Runs whatever the result, so achievements are prepared even when stats could not be
        // fetched; in this class it is the only call that starts preparation.
        PrepareAchievementsForGameplay();
    }

    private void OnUserStatsStored(UserStatsStored_t stats) {
        if (stats.m_eResult != EResult.k_EResultOK && stats.m_eResult != EResult.k_EResultAdministratorOK) {
            // InvalidParam is the one store failure that re-requests stats, and the reply then
            // runs OnGotUserStats again.
            if (stats.m_eResult == EResult.k_EResultInvalidParam) {
                RefreshUserStats();
            }
            BishopString message = BishopStringUtilities.GetGameThreadSharedString("Failed to send user stats with result ", true);
            message.Append(stats.m_eResult);
            message.Append(" (game server id: ");
            message.Append(stats.m_nGameID);
            message.Append(").");
        }
    }

    private void OnAchievementStored(UserAchievementStored_t achv) {
        // Reports the achievement name, whether it is grouped, and its current progress over its
        // maximum.
        BishopString message = BishopStringUtilities.GetGameThreadSharedString("Sent user achievement data for achievement ", true);
        message.Append(achv.m_rgchAchievementName);
        message.Append(" (grouped: ");
        message.Append(achv.m_bGroupAchievement);
        message.Append(", progress: ");
        message.Append(achv.m_nCurProgress);
        message.Append(" / ");
        message.Append(achv.m_nMaxProgress);
        message.Append(", game server id: ");
        message.Append(achv.m_nGameID);
        message.Append(").");
    }

    public override bool AutoPrepareAchievementsOnUserEngaged() {
        // Returning false leaves preparation to OnGotUserStats after the Steam stats reply,
        // instead of running it on user engagement.
        return false;
    }

    protected override void OnNewRegisteredUser() {
        // Starts the stats request that leads to PrepareAchievementsForGameplay for this user.
        RefreshUserStats();
    }

    protected override void OnRegisteredUserAboutToDisengage() {
    }

}
