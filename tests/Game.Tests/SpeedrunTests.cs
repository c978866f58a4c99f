/*
 * Tests for the speedrun layer: the run timer, splits across the story levels, collectibles
 * counted in a run, saved ghosts and leaderboard uploads, the results and detailed HUD panels, the
 * season notice, and how stats from an older season are read back. Each test builds its own
 * TestWorld, boots the game through SpeedrunWorld and enters levels through it. Time passes only
 * through world.Run, one frame per call at 1/60 s, so frame counts turn straight into the seconds
 * the assertions expect. Tests that change shared data, such as the speedrun config or the
 * application's season, put it back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Steamworks;
using TelmeTra;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The run timer, run progression, finishing a run, the results screens and seasons.</summary>
    public class SpeedrunTests
    {
        [Fact]
        public void TimerRunsFromSpawnAndAHardSingleLevelDeathStartsItOver()
        {
            // Frames are 1/60 s, so 30 frames are 0.5 s, 60 frames are 1 s, and so on; every time
            // range below comes from that.
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Hard, true);
            GameMode mode = Singletons.gameMode;
            // Half a second passes before the spawn and is not counted, so the timer starts at
            // onSpawn and not when the level is entered.
            world.Run(30);
            Assert.Equal(0f, mode.currentRunTime);

            nox.onSpawn();
            world.Run(60);
            // 60 frames after the spawn give about 1 s; the range allows for one frame more or
            // less.
            Assert.InRange(mode.currentRunTime, 0.95f, 1.05f);
            Assert.True(Singletons.hud.speedrunContainer.activeSelf);
            // The label reads minutes, seconds and three digits of milliseconds, so after about 1
            // s it shows 00:00.xxx or 00:01.xxx.
            Assert.Matches(@"^00:0[01]\.\d{3}$", Singletons.hud.timeLabel.text);

            // On Hard in a single-level run, a death stops the timer and sets the time and the
            // death count back to zero, so the run starts over at the next spawn.
            nox.onDeath();
            world.Run(10);
            Assert.False(mode.IsTimerRunning());
            Assert.Equal(0f, mode.currentRunTime);
            Assert.Equal(0, mode.deathCount);

            nox.onSpawn();
            world.Run(30);
            // The timer runs for 0.5 s after the new spawn and stops at the end of the level; the
            // 30 frames run after that do not add to the time, which stays about 0.5 s.
            Singletons.levelManager.hasReachedTheEnd = true;
            world.Run(30);
            Assert.False(mode.IsTimerRunning());
            Assert.InRange(mode.currentRunTime, 0.45f, 0.55f);
        }

        [Fact]
        public void ANormalDeathCountsAndTheTimeSpentDeadIsNotTimed()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            // On Normal a death does not start the run over: it adds to the death count and the
            // time so far is kept.
            nox.onSpawn();
            world.Run(60);
            nox.onDeath();
            world.Run(60);

            Assert.Equal(1, Singletons.gameMode.deathCount);
            // The 60 frames spent dead add nothing, so the time is still about 1 s.
            Assert.InRange(Singletons.gameMode.currentRunTime, 0.95f, 1.05f);
            nox.onSpawn();
            world.Run(30);
            // The timer restarts at the new spawn: 1 s before the death plus 0.5 s after it gives
            // about 1.5 s.
            Assert.InRange(Singletons.gameMode.currentRunTime, 1.45f, 1.55f);
        }

        [Fact]
        public void AFullRunKeepsASplitPerLevelAndFinishesOnTheLastStoryLevel()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            List<float> runs = new List<float>();
            // Filled only when the whole story run ends; one entry is expected, after the
            // fourteenth level.
            GameMode.onGlobalRunFinished += (time, best) => runs.Add(time);
            SpeedRunProgression progression = Singletons.speedRunProgression;
            int levels = progression.GetNumSpeedRunStoryLevels();
            Assert.Equal(14, levels);

            float sum = 0f;
            for (int i = 0; i < levels; i++)
            {
                // The last argument is false, so the levels are chained into one run, unlike the
                // single-level tests.
                NoxState nox = SpeedrunWorld.EnterLevel(world, progression.GetSpeedRunStoryLevelAtIndex(i).Level(), EDifficulty.Normal, false);
                // Before level i starts, exactly i splits are kept and the run time equals the sum
                // of the earlier splits, added in the same order as here.
                Assert.Equal(i, progression.GetNumTimesInGlobalRun());
                Assert.Equal(sum, progression.GetCurrentGlobalRunTime());
                // Every collectible of the story is taken on the way: the run ends at 100%.
                List<Collectible> taken = PlaceCollectibles(progression.GetSpeedRunStoryLevelAtIndex(i).Level());
                nox.onSpawn();
                // Each level lasts a different number of frames, 10 on the first and 23 on the
                // fourteenth, so the splits differ from one another.
                world.Run(10 + i);
                taken.ForEach(collectible => collectible.Unlock());
                Singletons.levelManager.hasReachedTheEnd = true;
                world.Run(1);
                // The split kept for this level is added to the total that the next pass checks.
                sum += progression.GetTimeAtGlobalRunIndex(i);
            }

            Assert.Equal(sum, progression.GetCurrentGlobalRunTime());
            // The global-run event fired once, with the total of all fourteen splits.
            Assert.Equal(new[] { sum }, runs.ToArray());
            Assert.True(progression.Is100PercentRun());
            GhostDataWrapper last;
            bool saved;
            EGhostUploadState upload;
            // The ghost kept at the end of a full run is a collection of one ghost per level.
            Assert.True(progression.GetLastGhost(out last, out saved, out upload));
            Assert.True(last.isCollection);
            Assert.Equal(sum, Singletons.saveGame.GetBestGlobalRunTime(EDifficulty.Normal, false));
            // The collection keeps each level's split: its fourth level has the time of run index
            // 3.
            Assert.Equal(progression.GetTimeAtGlobalRunIndex(3), last.GetCompletionTimeForLevel(progression.GetSpeedRunStoryLevelAtIndex(3).Level()));
        }

        [Fact]
        public void AHardDeathTakesBackTheLevelsCollectiblesFromTheRun()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            SpeedRunProgression progression = Singletons.speedRunProgression;
            // The run starts on the first level, then goes on to A1L02.
            SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Hard, false).onSpawn();
            Singletons.levelManager.hasReachedTheEnd = true;
            world.Run(1);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L02, EDifficulty.Hard, false);
            List<Collectible> taken = PlaceCollectibles(ELevel.A1L02);
            // Two frames let the placed collectibles start, since they read their data as they
            // start.
            world.Run(2);
            nox.onSpawn();
            taken.ForEach(collectible => collectible.Unlock());

            // The level's three of the story's nine.
            Assert.True(progression.IsCurrentLevel100Percent());
            Assert.Equal(3f / 9f, progression.GetRunProgressionPercentage());
            Assert.True(progression.IsAnyPercentRun());

            // The Hard death takes the level's three collectibles back: the level is no longer at
            // 100% and the run falls from 3/9 to 0, as A1L01 added none.
            nox.onDeath();
            Assert.False(progression.IsCurrentLevel100Percent());
            Assert.Equal(0f, progression.GetRunProgressionPercentage());
        }

        [Fact]
        public void ALevelEndKeepsTheBestGhostAndUploadsTheScoreWithItForTheSeason()
        {
            using var world = new TestWorld();
            // Steam is turned on for this test, since TestWorld starts with it off, so the score
            // and the ghost can be uploaded.
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            List<float> finished = new List<float>();
            // Records the previous best passed with each finished level; no time for A1L01 was
            // kept before this run.
            GameMode.onSpeedRunFinished += (level, time, best) => finished.Add(best);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            nox.onSpawn();
            world.Run(20);
            // Records a ghost position part way through the run, so the kept ghost holds more than
            // its start.
            Singletons.ghost.SyncPosition(new Vector2(3f, 1f));
            world.Run(100);
            Singletons.levelManager.hasReachedTheEnd = true;
            // 20 + 100 frames after the spawn give about 2 s; the 30 frames after the end are not
            // timed.
            world.Run(30);

            float time = Singletons.gameMode.lastRunTime;
            Assert.InRange(time, 1.9f, 2.1f);
            // The previous best is passed as 0, as no time was kept before.
            Assert.Equal(new[] { 0f }, finished.ToArray());
            // The ghost saved for the level holds this run's exact time.
            GhostDataForLevel kept = Singletons.saveGame.GetGhostForLevel(ELevel.A1L01, EDifficulty.Normal, false);
            Assert.Equal(time, kept.completionTime);
            GhostDataWrapper last;
            bool saved;
            EGhostUploadState upload;
            Assert.True(Singletons.speedRunProgression.GetLastGhost(out last, out saved, out upload));
            Assert.True(saved);
            Assert.Equal(EGhostUploadState.CanAttemptToUpload, upload);
            LeaderboardManager.EResult scoreResult = LeaderboardManager.EResult.MiscFailure;
            LeaderboardManager.EResult ghostResult = LeaderboardManager.EResult.MiscFailure;
            Singletons.speedRunProgression.GetLastGhostUploadResult((score, ghost) => { scoreResult = score; ghostResult = ghost; });
            Assert.Equal(LeaderboardManager.EResult.Success, scoreResult);
            Assert.Equal(LeaderboardManager.EResult.Success, ghostResult);

            // The board of this season holds the time in whole milliseconds, with the ghost attached.
            List<LeaderboardEntry> board = null;
            LeaderboardManager.GetInstance().FetchScoresForRanks(1, 10, ELeaderboardId.A1L01_Complete, 1, (result, entries) => board = entries);
            world.Run(5);
            Assert.Single(board);
            // The board keeps the time cut to whole milliseconds: 2.0166 s becomes 2016, read back
            // as 2.016.
            Assert.Equal((int)(time * 1000) / 1000f, board[0].value);
            byte[] attachment = null;
            LeaderboardManager.GetInstance().DownloadAttachment(ELeaderboardId.A1L01_Complete, 1, board[0], (result, data) => attachment = (byte[])data, null);
            world.Run(5);
            // The attachment decodes back to the ghost, which keeps the full time, not the one cut
            // to milliseconds.
            GhostDataWrapper uploaded = new GhostDataWrapper(attachment);
            Assert.Equal(ELevel.A1L01, uploaded.ghost.level);
            Assert.Equal(time, uploaded.GetCompletionTime());
        }

        [Fact]
        public void TheResultsScreenSetsMyRunAgainstTheRivalsAndTellsTheUploadOutcome()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            // The rival's ghost for A1L01 finishes in 3 s, so this run of about 2 s is faster.
            GhostReplaysManager.SetRival(SpeedrunWorld.Ghost("Rival", ELevel.A1L01, 3f));
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            nox.onSpawn();
            world.Run(120);
            Singletons.levelManager.hasReachedTheEnd = true;
            world.Run(1);
            float mine = Singletons.gameMode.lastRunTime;

            // The level's end leaves a single-level run as the level's outro does.
            Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(), true);
            world.Run(150);

            SpeedrunScoreScreen screen = UnityEngine.Object.FindObjectOfType<SpeedrunScoreScreen>();
            Assert.NotNull(screen);
            Assert.Equal(LightfallUtilities.FormatMs(mine), screen.myResult.time.text);
            // The difference is this run minus the rival's, about -1 s, shown with its sign and in
            // the colour used for a faster time.
            Assert.Equal(LightfallUtilities.FormatMs(mine - 3f, true, true), screen.myResult.timeDifference.text);
            Assert.Equal(screen.myResult.positiveColor, screen.myResult.timeDifference.color);
            Assert.Equal("00:03.000", screen.opponentResult.time.text);
            // The rival's row shows its time but no difference of its own.
            Assert.False(screen.opponentResult.timeDifference.gameObject.activeSelf);
            // No Steam: the local leaderboards take no score, so the upload is reported as failed.
            Assert.Equal("The score could not be uploaded.", screen.infoText.text);

            // Back to the menu: A1L01 holds no collectible, so the run counts as 100%, and the mode follows it.
            GameBoot.Tap(world, "MenuCancel");
            Assert.True(Singletons.gameMode.isSpeedRun && Singletons.gameMode.isSingleLevel && Singletons.gameMode.isAttempting100Pct);
        }

        [Fact]
        public void TheDetailedRunPanelColoursEachSplitAgainstTheRivals()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            // The detailed HUD is turned on, so the run panel is shown during a full run.
            Singletons.saveGame.settings.SetUseDetailedHud(true);
            SpeedRunProgression progression = Singletons.speedRunProgression;
            // The rival's splits: 1 s on the first level, 0.2 s on the second and third, 5 s on the rest.
            float[] rivalSplits = { 1f, 0.2f, 0.2f };
            GhostCollection rival = new GhostCollection(EDifficulty.Normal);
            for (int i = 0; i < progression.GetNumSpeedRunStoryLevels(); i++)
            {
                // The story has more levels than rivalSplits, so every level after the third gets
                // a rival split of 5 s.
                rival.AddGhost(SpeedrunWorld.Ghost("Rival", progression.GetSpeedRunStoryLevelAtIndex(i).Level(), i < rivalSplits.Length ? rivalSplits[i] : 5f));
            }
            rival.SetCompletionTime(80f);
            GhostReplaysManager.SetRivalsForFullSpeedRun(rival);

            Host.PrefabBuilder b = new Host.PrefabBuilder();
            // The panel prefab gets six rows spaced 40 units apart, enough for the three splits
            // checked below.
            GameObject prefab = b.Prefab("SpeedRunDetails", true, typeof(SpeedRunDetailsPanel));
            for (int i = 0; i < 6; i++)
            {
                b.Child(prefab, "Row" + i, typeof(SpeedRunPanelEntry)).transform.localPosition = new Vector3(0f, -40f * i, 0f);
            }
            b.FillTree(prefab);
            SpeedRunDetailsPanel.SpeedRunGradientColor colors = new SpeedRunDetailsPanel.SpeedRunGradientColor
            {
                incomplete = new GradientColors { defaultColor = Color.gray },
                lowScore = new GradientColors { defaultColor = Color.red },
                closeScore = new GradientColors { defaultColor = Color.yellow },
                highScore = new GradientColors { defaultColor = Color.green }
            };
            Host.PrefabBuilder.Set(prefab.GetComponent<SpeedRunDetailsPanel>(), "colors", colors);
            // A level slower than the rival by at most 0.5 s counts as close.
            Host.PrefabBuilder.Set(prefab.GetComponent<SpeedRunDetailsPanel>(), "closeTimeThreshold", 0.5f);
            // The panel is part of the HUD, which lives for the whole launch.
            SpeedRunDetailsPanel panel = ((GameObject)UnityEngine.Object.Instantiate(prefab, Singletons.hud.transform)).GetComponent<SpeedRunDetailsPanel>();
            world.Run(1);

            // Faster than the rival, a little slower, much slower; then the fourth level starts.
            int[] frames = { 36, 30, 60 };
            for (int i = 0; i < frames.Length; i++)
            {
                NoxState nox = SpeedrunWorld.EnterLevel(world, progression.GetSpeedRunStoryLevelAtIndex(i).Level(), EDifficulty.Normal, false);
                Assert.True(panel.gameObject.activeSelf);
                nox.onSpawn();
                world.Run(frames[i]);
                Singletons.levelManager.hasReachedTheEnd = true;
                world.Run(1);
            }
            // The fourth level is entered but not played, and 120 frames give the panel time to
            // show the three finished splits.
            SpeedrunWorld.EnterLevel(world, progression.GetSpeedRunStoryLevelAtIndex(3).Level(), EDifficulty.Normal, false);
            world.Run(120);

            Color[] expected = { Color.green, Color.yellow, Color.red };
            SpeedRunPanelEntry[] rows = panel.GetComponentsInChildren<SpeedRunPanelEntry>(true);
            for (int i = 0; i < expected.Length; i++)
            {
                float split = progression.GetTimeAtGlobalRunIndex(i);
                // Rows are found by the split they show, since the order in which the panel fills
                // them is not checked here.
                SpeedRunPanelEntry row = Array.Find(rows, r => r.currentTime.text == split.FormatMs());
                Assert.NotNull(row);
                Assert.Equal(expected[i], row.currentTime.color);
                // The difference is this run's split minus the rival's split for the same level.
                Assert.Equal(LightfallUtilities.FormatMs(split - rivalSplits[i], false, true), row.deltaTime.text);
                Assert.Equal(expected[i], row.deltaTime.color);
                Assert.Equal(rivalSplits[i].FormatMs(), row.bestTime.text);
            }
        }

        [Fact]
        public void TheBestTimeShowsItsTierAndTheCachedRank()
        {
            using var world = new TestWorld();
            // Steam is turned on so the rank can be read from the leaderboard.
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            SpeedRunConfigData config = SpeedRunConfig.GetData();
            Sprite gold = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), Vector2.zero);
            // The gold tier icon is set on the shared speedrun config, so the finally block below
            // clears it again.
            config.goldTierIcon = gold;
            try
            {
                GhostDataForLevel best = SpeedrunWorld.Ghost("Player", ELevel.A1L01, 150f);
                Singletons.saveGame.SetGhostForLevel(best, ELevel.A1L01, EDifficulty.Normal, true);
                // Scores are in milliseconds and lower is better: another player holds 100 s and
                // this player 150 s, which makes this player second.
                SteamUserStats.AddStandInScore("A1L01_V1", SpeedrunWorld.OtherSteamUser(6), 100000);
                SteamUserStats.AddStandInScore("A1L01_V1", SteamUser.GetSteamID(), 150000);
                SpeedRunBestTimeUI ui = new GameObject("BestTime").AddComponent<SpeedRunBestTimeUI>();
                ui.setOnStart = false;
                ui.tierIcon = ui.gameObject.AddComponent<Image>();
                ui.rank = new GameObject("Rank").AddComponent<Text>();
                ui.time = new GameObject("Time").AddComponent<Text>();
                ui.timeForCurrentTier = new GameObject("Tier").AddComponent<Text>();
                ui.timeForNextTier = new GameObject("NextTier").AddComponent<Text>();

                // The tier and time are shown at once, while the rank waits for the leaderboard:
                // until then it shows NO_RANK_LABEL.
                ui.RefreshBestTimeForLevel(ELevel.A1L01, EDifficulty.Normal, true);
                Assert.Equal(SpeedRunBestTimeUI.NO_RANK_LABEL, ui.rank.text);
                // Five frames let the rank arrive from the leaderboard.
                world.Run(5);

                Assert.Same(gold, ui.tierIcon.sprite);
                // The kept best of 150 s shows as 02:30.000; 03:00 and 02:00 are the limits shown
                // for its tier and for the next.
                Assert.Equal("02:30.000", ui.time.text);
                Assert.Equal("03:00.000", ui.timeForCurrentTier.text);
                Assert.Equal("02:00.000", ui.timeForNextTier.text);
                Assert.Equal("2", ui.rank.text);
            }
            finally
            {
                config.goldTierIcon = null;
            }
        }

        [Fact]
        public void ANewSeasonIsAnnouncedOnceAndRecordedAsSeen()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            // The live season of the shipped data is speedRunVersion 1, shown as season 2.
            Singletons.saveGame.settings.SetLastSpeedrunPlayed(0);
            // The speedrun selector shows the notice when the season seen last is not the live one.
            NewSeasonMenu menu = (NewSeasonMenu)Singletons.menu.ShowMenu(EMenu.NewSeasonMenu);
            // Counts each close, so the test can check that the notice closes exactly once.
            int closed = 0;
            menu.onClose += m => closed++;
            world.Run(2);
            Assert.Equal("Season 2", menu.title.text);
            Assert.Equal("A new speedrun season has begun: the leaderboards start again from zero.", menu.description.text);

            // The button is held for one frame and released, so the menu sees a whole press.
            InputSource.Press("MenuOk");
            world.Run(1);
            InputSource.Release("MenuOk");
            world.Run(2);

            Assert.Equal(1, closed);
            // Closing records the live season as the one seen last, so the notice is not shown
            // again.
            Assert.Equal(1, Singletons.saveGame.settings.GetLastSpeedrunPlayed());
            Assert.False(Singletons.menu.IsMenuShown(EMenu.NewSeasonMenu));
        }

        [Fact]
        public void StatsOfAnOlderSeasonLoseTheirGhostsButKeepTheirCompletions()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            ApplicationData application = ApplicationData.GetInstance();
            int season = application.speedRunVersion;
            // The application's season is changed below, so it is set back in the finally block.
            try
            {
                LightFallStatsData stats = new LightFallStatsData(CrossPlatformUser.MainUser);
                stats.ResetData();
                LightFallStatsData.LevelSpecificStats level = stats.GetStatsForLevel("A1L01", EDifficulty.Normal);
                // The ghost gives the level a best speedrun time of 42 s.
                level.SetGhost(SpeedrunWorld.Ghost("Player", ELevel.A1L01, 42f), true);
                level.CompleteLevel(0, true);
                // Written with the current save version and the current season.
                byte[] saved = Write(stats, TelmeTra.SaveGameManager.VERSION);

                LightFallStatsData sameSeason = Read(saved, TelmeTra.SaveGameManager.VERSION);
                Assert.Equal(42f, sameSeason.GetStatsForLevel("A1L01", EDifficulty.Normal).GetBestSpeedRunTime(true));

                // The next season: the same bytes, read again, now count as an older season.
                application.speedRunVersion = season + 1;
                LightFallStatsData nextSeason = Read(saved, TelmeTra.SaveGameManager.VERSION);
                LightFallStatsData.LevelSpecificStats wiped = nextSeason.GetStatsForLevel("A1L01", EDifficulty.Normal);
                // The ghost's time is dropped, but the completion in the story and the deathless
                // completion stay.
                Assert.Equal(0f, wiped.GetBestSpeedRunTime(true));
                Assert.True(wiped.WasCompletedInStory());
                Assert.True(wiped.WasCompletedDeathless());

                // Data written before seasons existed counts as season 0, an older one.
                LightFallStatsData beforeSeasons = Read(Write(sameSeason, 30), 30);
                Assert.Equal(0f, beforeSeasons.GetStatsForLevel("A1L01", EDifficulty.Normal).GetBestSpeedRunTime(true));
            }
            finally
            {
                application.speedRunVersion = season;
            }
        }

        /// <summary>The level's collectibles of the story, placed in it (they read their data as they start).</summary>
        private static List<Collectible> PlaceCollectibles(ELevel level)
        {
            List<StoryData.CollectibleData> inLevel = null;
            // The story's collectibles for the level are read into the list; each gets a live
            // object with its id set before it starts.
            StoryData.GetCollectibles(level, ref inLevel);
            return inLevel.ConvertAll(data =>
            {
                Collectible collectible = new GameObject("Collectible" + data.id).AddComponent<Collectible>();
                collectible.id = new LevelCollectibleId { id = data.id };
                return collectible;
            });
        }

        private static byte[] Write(LightFallStatsData stats, int version)
        {
            // The writer is disposed before ToArray, so everything it wrote is in the stream; a
            // MemoryStream still returns its bytes once closed.
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    stats.Write(writer, version);
                }
                return stream.ToArray();
            }
        }

        private static LightFallStatsData Read(byte[] data, int version)
        {
            // Each read starts from freshly reset stats, so only what Read takes from the bytes
            // differs from the defaults.
            LightFallStatsData stats = new LightFallStatsData(CrossPlatformUser.MainUser);
            stats.ResetData();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                stats.Read(reader, version);
            }
            return stats;
        }

        [Theory]
        [InlineData(61.5f, false, "01:01.500")]
        [InlineData(3725.25f, false, "01:02:05.250")]
        [InlineData(-1.5f, true, "-00:01.500")]
        [InlineData(-1.5f, false, "--:--.---")]
        public void RunTimesShowMinutesSecondsAndMilliseconds(float seconds, bool allowNegative, string shown)
        {
            // 61.5 s shows as 01:01.500; from one hour on the hours are added, 3725.25 s being 1 h
            // 2 min 5.25 s; a negative time shows with a minus only when negatives are allowed, or
            // else as the empty placeholder.
            Assert.Equal(shown, LightfallUtilities.FormatMs(seconds, true, allowNegative));
        }

        [Theory]
        [InlineData(125f, "02:05")]
        [InlineData(3725.9f, "01:02:05")]
        [InlineData(0f, "--:--")]
        public void UploadLimitsShowWholeSeconds(float seconds, string shown)
        {
            // Fractions are dropped, not rounded: 3725.9 s shows 01:02:05; zero shows the empty
            // placeholder.
            Assert.Equal(shown, LightfallUtilities.FormatTime(seconds));
        }
    }
}
