/*
 * Checks the game's leaderboards: the LeaderboardManager that SpeedrunWorld.Boot picks
 * (LocalLeaderboards unless SteamAPI.StandInEnabled is set, then SteamLeaderboards), its queue and
 * cache, the Leaderboard screen reached through the speedrun selector, LocalLeaderboardSavedData
 * and LeaderboardExporter. Each test builds its own TestWorld, sets up Steam users, scores or
 * files before booting the calls, then advances frames with world.Run so callbacks fire. The two
 * private helpers drive the menus to the selector and give a user that lacks the leaderboard
 * privilege.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using TelmeTra;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The leaderboard service, its screens, the local table and the exporter.</summary>
    public class LeaderboardTests
    {
        [Fact]
        public void WithoutSteamTheLocalLeaderboardsAnswerEveryOperationAsNotSupported()
        {
            // The world is disposed when the test ends, so no state leaks into the next test.
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            LeaderboardManager leaderboards = LeaderboardManager.GetInstance();
            // With Steam off, boot picks the local implementation.
            Assert.IsType<LocalLeaderboards>(leaderboards);
            List<LeaderboardManager.EResult> results = new List<LeaderboardManager.EResult>();

            // UpdateScore reports twice, once for the score and once for the ghost, so the seven
            // calls here make the eight results counted below.
            leaderboards.UpdateScore(ELeaderboardId.A1L01, 1, 42f, new byte[] { 1 }, (score, ghost) => { results.Add(score); results.Add(ghost); });
            leaderboards.FetchScoresByFilter(ELeaderboardId.A1L01, ELeaderboardFilter.Global, 1, (result, entries) => results.Add(result));
            leaderboards.FetchScoresByFilter(ELeaderboardId.A1L01, ELeaderboardFilter.Self, 1, (result, entries) => results.Add(result));
            leaderboards.FetchScore(ELeaderboardId.A1L01, 1, (result, entry) => results.Add(result));
            leaderboards.FetchScoresForRanks(1, 10, ELeaderboardId.A1L01, 1, (result, entries) => results.Add(result));
            leaderboards.FetchScoresForUsers(new List<CrossPlatformUser> { CrossPlatformUser.MainUser }, ELeaderboardId.A1L01, 1, (result, entries) => results.Add(result));
            leaderboards.DownloadAttachment(ELeaderboardId.A1L01, 1, new LeaderboardEntry(1, CrossPlatformUser.MainUser, 42f, 5ul), (result, data) => results.Add(result), null);
            // One frame is enough for every refusal to arrive.
            world.Run(1);

            Assert.Equal(8, results.Count);
            Assert.All(results, result => Assert.Equal(LeaderboardManager.EResult.FeatureNotSupported, result));
            // No refused call should leave the manager marked busy.
            Assert.False(leaderboards.isBusy);
        }

        [Fact]
        public void AScoreIsUploadedInMillisecondsAndFetchedAroundTheUser()
        {
            using var world = new TestWorld();
            // Set before Boot, so GetInstance returns SteamLeaderboards instead of the local
            // boards.
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            LeaderboardManager leaderboards = LeaderboardManager.GetInstance();
            Assert.IsType<SteamLeaderboards>(leaderboards);
            for (uint i = 1; i <= 5; i++)
            {
                SteamFriends.AddStandInUser(SpeedrunWorld.OtherSteamUser(i), "Runner" + i);
                // Season 2 reads the board "A1L01_V2". Scores are in milliseconds: runner i has
                // 10000 + 1000·i, so runners 1 to 5 hold 11000 to 15000.
                SteamUserStats.AddStandInScore("A1L01_V2", SpeedrunWorld.OtherSteamUser(i), 10000 + 1000 * (int)i);
            }

            LeaderboardManager.EResult uploaded = LeaderboardManager.EResult.MiscFailure;
            // 12.3456 s goes up as 12345 ms, between runner 1 at 11000 and runner 2 at 12000.
            // Three players are below it, so it ranks 3.
            leaderboards.UpdateScore(ELeaderboardId.A1L01, 2, 12.3456f, null, (score, ghost) => uploaded = score);
            world.Run(10);
            Assert.Equal(LeaderboardManager.EResult.Success, uploaded);

            List<LeaderboardEntry> around = null;
            leaderboards.FetchScoresByFilter(2, ELeaderboardId.A1L01, ELeaderboardFilter.Self, 2, (result, entries) => around = entries);
            world.Run(5);
            // The user is at rank 3, and the answer holds one neighbour on each side: ranks 2, 3
            // and 4.
            Assert.Equal(new[] { 2, 3, 4 }, around.ConvertAll(e => e.rank).ToArray());
            // Milliseconds come back as seconds: 12000 gives 12, 12345 gives 12.345 (the dropped
            // 0.0006 s is gone), 13000 gives 13.
            Assert.Equal(new[] { 12f, 12.345f, 13f }, around.ConvertAll(e => e.value).ToArray());
            Assert.Equal(CrossPlatformUser.MainUser.GetUID(), around[1].user.GetUID());
            // Rank 2 is runner 2 at 12000; the name comes from the Steam friend registered above.
            Assert.Equal("Runner2", around[0].user.GetDisplayName());

            LeaderboardManager.CachedData mine;
            // The upload left the user's own entry in the manager's cache, keyed by board and
            // season.
            Assert.True(leaderboards.GetCachedScore(ELeaderboardId.A1L01, 2, out mine));
            Assert.Equal(3, mine.entry.rank);

            // A slower time is not sent: the board keeps the best one.
            LeaderboardManager.EResult slower = LeaderboardManager.EResult.MiscFailure;
            leaderboards.UpdateScore(ELeaderboardId.A1L01, 2, 14f, null, (score, ghost) => slower = score);
            world.Run(10);
            // 14 s is more than the stored 12.345 s, so nothing is sent.
            Assert.Equal(LeaderboardManager.EResult.NoUpdateRequired, slower);
        }

        [Fact]
        public void EachSeasonHasItsOwnBoardAndCache()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            LeaderboardManager leaderboards = LeaderboardManager.GetInstance();
            // A season above zero appends "_V" and its number; season 0 keeps the bare name.
            Assert.Equal("FullRun_HM_V2", ELeaderboardId.FullRun_HM.ToStringForSeason(2));
            Assert.Equal("FullRun_HM", ELeaderboardId.FullRun_HM.ToStringForSeason(0));
            // Season 1's board already holds 5000 ms, which is 5 s, ahead of the 20 s sent next.
            SteamUserStats.AddStandInScore("A1L02_V1", SpeedrunWorld.OtherSteamUser(1), 5000);

            leaderboards.UpdateScore(ELeaderboardId.A1L02, 1, 20f);
            world.Run(10);
            // The next season starts from an empty board, where the same player ranks first.
            leaderboards.UpdateScore(ELeaderboardId.A1L02, 2, 30f);
            world.Run(10);

            LeaderboardManager.CachedData first;
            LeaderboardManager.CachedData second;
            Assert.True(leaderboards.GetCachedScore(ELeaderboardId.A1L02, 1, out first));
            Assert.True(leaderboards.GetCachedScore(ELeaderboardId.A1L02, 2, out second));
            // 20 s is behind the 5 s run, so it ranks 2 on season 1.
            Assert.Equal(2, first.entry.rank);
            Assert.Equal(20f, first.entry.value);
            Assert.Equal(1, second.entry.rank);
            Assert.Equal(30f, second.entry.value);

            List<LeaderboardEntry> seasonOne = null;
            List<LeaderboardEntry> seasonTwo = null;
            // GetScores takes board, season, first rank and count; ranks 1 to 10 cover every entry
            // here.
            LeaderboardCacher.GetScores(ELeaderboardId.A1L02, 1, 1, 10, (result, entries) => seasonOne = entries);
            LeaderboardCacher.GetScores(ELeaderboardId.A1L02, 2, 1, 10, (result, entries) => seasonTwo = entries);
            world.Run(10);
            // Ordered fastest first, season 1 holds the other player's 5 s and then the user's 20
            // s.
            Assert.Equal(new[] { 5f, 20f }, seasonOne.ConvertAll(e => e.value).ToArray());
            Assert.Equal(new[] { 30f }, seasonTwo.ConvertAll(e => e.value).ToArray());

            // Once cleared, the manager asks the board again.
            bool cleared = false;
            leaderboards.ClearCache(done => cleared = done);
            // Asserted with no frame run: when nothing is queued, ClearCache reports at once.
            Assert.True(cleared);
            Assert.False(leaderboards.GetCachedScore(ELeaderboardId.A1L02, 2, out second));
        }

        [Fact]
        public void OperationsRunOneAtATimeAndAQueuedOneCanBeCanceled()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            LeaderboardManager leaderboards = LeaderboardManager.GetInstance();
            for (uint i = 1; i <= 3; i++)
            {
                // Three runs on season 1 of A2L01: 1000, 2000 and 3000 ms.
                SteamUserStats.AddStandInScore("A2L01_V1", SpeedrunWorld.OtherSteamUser(i), 1000 * (int)i);
            }
            List<string> done = new List<string>();

            // FetchScoresForRanks takes first rank, then count: ranks 1 and 2 here, so "first"
            // reports 2 entries.
            leaderboards.FetchScoresForRanks(1, 2, ELeaderboardId.A2L01, 1, (result, entries) => done.Add("first " + result + " " + entries.Count));
            // Rank 3 with a count of 1, so its single entry has rank 3.
            LeaderboardManager.Operation second = leaderboards.FetchScoresForRanks(3, 1, ELeaderboardId.A2L01, 1, (result, entries) => done.Add("second " + result + " " + entries[0].rank));
            LeaderboardManager.Operation third = leaderboards.FetchScoresByFilter(ELeaderboardId.A2L01, ELeaderboardFilter.Global, 1, (result, entries) => done.Add("third " + result));
            bool cleared = false;
            // Queued behind the three fetches, so it reports only after they finish.
            leaderboards.ClearCache(ok => cleared = ok);
            // The first fetch starts at once and keeps the manager busy while the others wait.
            Assert.True(leaderboards.isBusy);
            Assert.True(second.IsInQueue());

            third.CancelQueueOrOperation();
            // A queued operation that is canceled calls its callback at once with Canceled, before
            // any frame runs.
            Assert.Equal(new[] { "third Canceled" }, done.ToArray());
            world.Run(10);

            // The rest end in the order they were queued.
            Assert.Equal(new[] { "third Canceled", "first Success 2", "second Success 3" }, done.ToArray());
            Assert.True(cleared);
            Assert.False(leaderboards.isBusy);
        }

        [Fact]
        public void AUserWithoutTheLeaderboardPrivilegeIsRefused()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            LeaderboardManager leaderboards = LeaderboardManager.GetInstance();
            // Without Steam the default main user is still allowed.
            Assert.True(leaderboards.isAllowed);

            // Engaging this user as player 0 replaces the main user, whose privilege check refuses
            // leaderboards.
            new UserWithoutLeaderboards().EngagePlayer(0);
            Assert.False(leaderboards.isAllowed);
            List<LeaderboardManager.EResult> results = new List<LeaderboardManager.EResult>();
            leaderboards.FetchScoresByFilter(ELeaderboardId.A1L01, ELeaderboardFilter.Friends, 1, (result, entries) => results.Add(result));
            leaderboards.FetchScore(ELeaderboardId.A1L01, 1, (result, entry) => results.Add(result));
            leaderboards.FetchScoresForRanks(1, 5, ELeaderboardId.A1L01, 1, (result, entries) => results.Add(result));
            leaderboards.DownloadAttachment(ELeaderboardId.A1L01, 1, new LeaderboardEntry(1, CrossPlatformUser.MainUser, 1f, 5ul), (result, data) => results.Add(result), null);
            // All four refusals arrive without a frame being run.
            Assert.Equal(4, results.Count);
            Assert.All(results, result => Assert.Equal(LeaderboardManager.EResult.NotAllowed, result));

            // With no user at all, nothing is allowed and no score can be sent.
            CrossPlatformUser.MainUser.DisengagePlayer();
            LeaderboardManager.EResult sent = LeaderboardManager.EResult.Success;
            leaderboards.UpdateScore(ELeaderboardId.A1L01, 1, 10f, null, (score, ghost) => sent = score);
            // UpdateScore with no engaged user fails at once with InvalidUser, before it reaches
            // any board.
            Assert.Equal(LeaderboardManager.EResult.InvalidUser, sent);
            Assert.False(leaderboards.isAllowed);
        }

        [Fact]
        public void TheLeaderboardScreenListsTheSeasonsRunsAndRacesThePickedGhost()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            OpenSpeedrunSelector(world);
            // 55 runs on this season's board; the best carries its ghost, published on the workshop.
            string content = Path.Combine(world.DataPath, "content");
            Directory.CreateDirectory(content);
            // The file carries the name SteamLeaderboards expects for an attachment. It holds a 10
            // s ghost named "Best" for A1L01.
            File.WriteAllBytes(Path.Combine(content, SteamLeaderboards.ATTACHMENT_FILE_NAME), new GhostDataWrapper(SpeedrunWorld.Ghost("Best", ELevel.A1L01, 10f), false).GetBytes());
            // Publishing the folder gives the item id that the first score's details point to.
            ulong item = SteamUGC.AddStandInItem(content, false, false).m_PublishedFileId;
            for (uint i = 1; i <= 55; i++)
            {
                // The 64-bit item id is split into two ints, low half first. An id of
                // 0x0000000200000005 would give { 5, 2 }. Every other run has no ghost.
                int[] details = i == 1 ? new[] { (int)(uint)item, (int)(item >> 32) } : new[] { 0, 0 };
                SteamFriends.AddStandInUser(SpeedrunWorld.OtherSteamUser(i), "Runner" + i);
                // Runner i has 9000 + 1000·i ms: runner 1 is at 10 s, runner 55 at 64 s.
                SteamUserStats.AddStandInScore("A1L01_V1", SpeedrunWorld.OtherSteamUser(i), 9000 + 1000 * (int)i, details);
            }

            // Moves the selector from A1L02 to A1L01, whose season-1 board holds the runs.
            GameBoot.Tap(world, "MenuLeft");
            // Opens the leaderboard and runs 10 frames so the fetch can fill the list.
            GameBoot.Tap(world, "MenuExtraOption", 10);

            Leaderboard board = UnityEngine.Object.FindObjectOfType<Leaderboard>();
            List<LeaderboardRunSlot> runs = new List<LeaderboardRunSlot>(board.scrollingContent.GetComponentsInChildren<LeaderboardRunSlot>());
            // Only 50 of the 55 runs are shown.
            Assert.Equal(50, runs.Count);
            // Runner 1's 10000 ms is shown as minutes:seconds.milliseconds.
            Assert.Equal("1", runs[0].rank.text);
            Assert.Equal("00:10.000", runs[0].time.text);
            Assert.Equal("50", runs[49].rank.text);
            // The remaining runs are reached through this single load-more slot.
            Assert.Single(board.scrollingContent.GetComponentsInChildren<LeaderboardLoadMoreSlot>());
            Assert.False(board.errorContainer.gameObject.activeSelf);

            // Picking the first run downloads its ghost, which becomes the rival of a new run of the level.
            GameBoot.Tap(world, "MenuOk", 120);
            GhostDataForLevel rival;
            // GetRival reads the ghost that the pick made the rival.
            Assert.True(GhostReplaysManager.GetRival(out rival));
            Assert.Equal("Best", rival.userName);
            Assert.Equal(10f, rival.completionTime);
            // The pick starts a single-level speedrun.
            Assert.True(Singletons.gameMode.isSpeedRun && Singletons.gameMode.isSingleLevel);
            Assert.Equal("A1L01", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheLeaderboardScreenTellsWhenTheBoardCannotBeRead()
        {
            using var world = new TestWorld();
            // Steam is left off, so the board the screen asks for cannot be read.
            OpenSpeedrunSelector(world);
            // The filters: 100% on the completion list, which has the focus, then Hard on the difficulty list below.
            GameBoot.Tap(world, "MenuExtraAction");
            GameBoot.Tap(world, "MenuRight");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuRight");
            GameBoot.Tap(world, "MenuOk");

            // Opens the leaderboard for the filtered level and runs 5 frames for the answer.
            GameBoot.Tap(world, "MenuExtraOption", 5);

            Leaderboard board = UnityEngine.Object.FindObjectOfType<Leaderboard>();
            // The header joins level, difficulty and completion in that order. The difficulty is
            // Hard, and LocalizeAnyPercent(false) is the 100% text.
            Assert.Equal(LightFallLocalization.LocalizeLevel(ELevel.A1L02) + " - " + LightFallLocalization.LocalizeDifficulty(EDifficulty.Hard) + " - " + LightFallLocalization.LocalizeAnyPercent(false), board.levelText.text);
            Assert.True(board.errorContainer.gameObject.activeSelf);
            Assert.Equal(LocalizationUtils.LocalizeString(Leaderboard.LOC_KEY_LEADERBOARD_UNAVAILABLE), board.errorMessage.text);
            // No run rows are shown next to the error.
            Assert.Empty(board.scrollingContent.GetComponentsInChildren<LeaderboardRunSlot>());
        }

        [Fact]
        public void TheLocalTableKeepsEachNamesBestScoreInOrderAcrossSaves()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            LocalLeaderboardSavedData table = new LocalLeaderboardSavedData(CrossPlatformUser.MainUser);
            // A name with no score yet is always stored.
            Assert.True(table.SetScore(ELeaderboardId.A1L01, "a", 12.3456f, null));
            // 12.3 is faster than 12.3456, so it replaces it.
            Assert.True(table.SetScore(ELeaderboardId.A1L01, "a", 12.3f, null));
            // 13 is slower than the stored 12.3, so it is refused.
            Assert.False(table.SetScore(ELeaderboardId.A1L01, "a", 13f, null));
            Assert.True(table.SetScore(ELeaderboardId.A1L01, "b", 5f, new byte[] { 7 }));
            // "A" is a different entry from "a": names are compared with case.
            Assert.True(table.SetScore(ELeaderboardId.A1L01, "A", 20f, null));

            List<LocalLeaderboardScore> top = null;
            // GetScores takes first rank and count and fills the list passed by ref.
            Assert.True(table.GetScores(ELeaderboardId.A1L01, 1, 3, ref top));
            // Sorted fastest first: b at 5, a at 12.3, A at 20.
            Assert.Equal(new[] { "b", "a", "A" }, top.ConvertAll(s => s.name).ToArray());
            Assert.Equal(12.3f, top[1].score);
            // A board with no scores yet gives false.
            Assert.False(table.GetScores(ELeaderboardId.A1L02, 1, 1, ref top));
            // A list emptied through the quick getter, which hands out the stored list, still takes its place in the save.
            Assert.True(table.SetScore(ELeaderboardId.A1L02, "c", 1f, null));
            table.GetScoresQuick(ELeaderboardId.A1L02).Clear();

            ESaveResult saved = ESaveResult.BadBufferData;
            table.Save(result => saved = result);
            world.Run(2);
            // Save reports through its callback on a later frame, hence the two frames run.
            Assert.Equal(ESaveResult.Success, saved);
            LocalLeaderboardSavedData loaded = new LocalLeaderboardSavedData(CrossPlatformUser.MainUser);
            ELoadResult read = ELoadResult.FileCorrupted;
            // A new table for the same user reads what Save wrote.
            loaded.Load(result => read = result);
            world.Run(2);
            Assert.Equal(ELoadResult.Success, read);
            List<LocalLeaderboardScore> back = loaded.GetScoresQuick(ELeaderboardId.A1L01);
            Assert.Equal(new[] { "b", "a", "A" }, back.ConvertAll(s => s.name).ToArray());
            // The attachment bytes survive the round trip.
            Assert.Equal(new byte[] { 7 }, back[0].attachment);
        }

        [Fact]
        public void TheExporterFetchesEverySpeedrunBoardOneAfterTheOther()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            // The exporter reads "A1L01", the name ToStringForSeason(0) gives, not a season board.
            SteamUserStats.AddStandInScore("A1L01", SpeedrunWorld.OtherSteamUser(1), 9000);
            List<string> log = new List<string>();
            Action<string, LogType> listen = (text, type) => log.Add(text);
            // The test's only view of the exporter is its Debug log, gathered here.
            Debug.Logged += listen;
            try
            {
                LeaderboardExporter.Instance.ExportAll();
                // 1200 frames of 0.1 s each, 120 s of game time, let every board's fetch finish in
                // turn.
                world.Run(1200, 0.1f);
            }
            finally
            {
                // Unhooked in finally so a failure cannot leave the listener on Debug.Logged.
                Debug.Logged -= listen;
            }

            List<string> boards = log.FindAll(line => line.StartsWith("Adding level", StringComparison.Ordinal));
            // A1L01 on Hard with 100% completion is among the boards exported.
            Assert.Contains("Adding level 'A1L01' diff: 'Hard' isAnyPercent: 'False'", boards);
            // The prologue on Normal, any %, is skipped and logged as such.
            Assert.Contains("Skipping level 'A0Prologue' diff: 'Normal' isAnyPercent: 'True'", log);
            // Each board added has exactly one matching Success line, so all of them ended well.
            Assert.Equal(boards.Count, log.FindAll(line => line == "Exporting has ended with result: Success").Count);
            // The closing line is the last log entry.
            Assert.Equal("##### Exporting done #####", log[log.Count - 1]);
        }

        /// <summary>
        /// Boots with a game saved on A1L03 and opens the speedrun selector from the main menu as a player does (the
        /// season's notice closed), on A1L02, the last level before the best one.
        /// </summary>
        private static void OpenSpeedrunSelector(TestWorld world)
        {
            // Slot 0 starts A1L03 on Normal, which the selector's starting level depends on.
            GameBoot.BootWithSlots(world, progression => progression.GetSlot(0).StartLevel(ELevel.A1L03, EDifficulty.Normal));
            for (int i = 0; i < 7; i++)
            {
                // Seven steps down reach the menu entry that opens the speedrun selector.
                GameBoot.Tap(world, "MenuDown");
            }
            GameBoot.Tap(world, "MenuOk");
            // The second press closes the season's notice.
            GameBoot.Tap(world, "MenuOk");
        }

        /// <summary>A signed-in user whose platform refuses it the leaderboards (as a console account may be).</summary>
        private sealed class UserWithoutLeaderboards : CrossPlatformUser
        {
            public UserWithoutLeaderboards() : base(true)
            {
            }

            protected override void InitializeRemoteData()
            {
            }

            protected override void Engage(Action<bool> onEngaged)
            {
                onEngaged(true);
            }

            protected override void Disengage(bool canLog)
            {
            }

            protected override void CancelEngagement(bool canLog)
            {
            }

            public override int GetPlatformUserId()
            {
                return GetLocalPlayerId();
            }

            public override string GetDisplayName()
            {
                return "Restricted";
            }

            public override string GetOnlineId()
            {
                return "Restricted";
            }

            public override string GetUID()
            {
                return "Restricted";
            }

            protected override bool IsPlatformDataValid()
            {
                return true;
            }

            protected override void RefreshData(Action<bool> onRefreshed)
            {
                onRefreshed(true);
            }

            protected override void CancelRefresh()
            {
            }

            protected override bool HasValidPicture()
            {
                return false;
            }

            protected override Texture2D GetPicture()
            {
                return null;
            }

            public override void HasPrivilege(EUserPrivilege privilege, Action<EUserPrivilege, bool> onPrivilege)
            {
                // Grants every privilege except Leaderboards, which makes the manager report
                // isAllowed false.
                onPrivilege(privilege, privilege != EUserPrivilege.Leaderboards);
            }

            protected override bool SupportsProfileViewer()
            {
                return false;
            }

            protected override void ShowProfile_Internal()
            {
            }
        }
    }
}
