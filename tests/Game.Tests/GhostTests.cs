/*
 * Drives ghost replays end to end in a TestWorld booted through SpeedrunWorld: a run recorded into
 * the save game, the binary ghost format across data versions, the checks before a ghost is
 * attached to a score, rival replay, the import and export folders, leaderboard-id ranges and
 * workshop items. Most tests boot a fresh world, advance frames with world.Run, then read global
 * state through Singletons and the static GhostReplaysManager, so the order of steps inside a test
 * matters. Ghosts are built with SpeedrunWorld.Ghost and carried as GhostDataWrapper bytes, and
 * the three helpers at the end query positions, build list rows and write workshop folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rewired;
using Steamworks;
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Ghost recording and its file format, racing a rival, the ghost library and workshop ghosts.</summary>
    public class GhostTests
    {
        [Fact]
        public void ARunIsRecordedAndKeptAsTheLevelsBestGhost()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            // The spawn callback is fired by hand, and 30 frames run before the first synced
            // position, so that sample lands at a later time than the start.
            nox.onSpawn();
            world.Run(30);
            NoxGhost recorder = Singletons.ghost;
            recorder.SyncPosition(new Vector2(1f, 2f));
            world.Run(30);
            // A teleport records two places: the departure, which equals the last synced position,
            // and the arrival.
            recorder.SyncTeleport(new Vector2(1f, 2f), new Vector2(5f, 6f));
            world.Run(30);
            // Flagging the end and running two frames finishes the level, which stores the
            // recorded ghost in the save game.
            Singletons.levelManager.hasReachedTheEnd = true;
            world.Run(2);

            GhostDataForLevel kept = Singletons.saveGame.GetGhostForLevel(ELevel.A1L01, EDifficulty.Normal, false);
            Assert.True(kept.HasGhostData());
            Assert.Equal(Singletons.gameMode.lastRunTime, kept.completionTime);
            Assert.Equal(CrossPlatformUser.MainUser.GetUID(), kept.userUID);
            Assert.Equal(ELevel.A1L01, kept.level);
            // Assert.Same checks that the save game holds the recorder's own ghost object for this
            // run.
            Assert.Same(kept, recorder.ghostForCurrentRun.ghost);
            GhostDataForLevel.PositionSyncData at;
            GhostDataForLevel.PositionSyncData next;
            // Between the synced position and the teleport, the sample is (1, 2), and the
            // teleport's departure, also (1, 2), is the next place.
            Positions(kept, 0.75f, out at, out next);
            Assert.Equal(new Vector2(1f, 2f), at.position);
            Assert.Equal(new Vector2(1f, 2f), next.position);
            // After the teleport, the current place is its arrival, (5, 6).
            Positions(kept, 1.2f, out at, out next);
            Assert.Equal(new Vector2(5f, 6f), at.position);
            // The file name is the user name, level and difficulty, then a date and a time
            // separated by an underscore, ending in .dat.
            Assert.Matches("^Player 0_A1L01_Normal_\\d{4}-\\d{2}-\\d{2}_\\d{2}-\\d{2}-\\d{2}\\.dat$", kept.GetGhostFileName());

            // A slower run of the same level is not kept over the best one.
            nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            nox.onSpawn();
            // 150 frames without reaching the end make this run slower than the first one, which
            // took about 92 frames.
            world.Run(150);
            Singletons.levelManager.hasReachedTheEnd = true;
            world.Run(2);
            Assert.Same(kept, Singletons.saveGame.GetGhostForLevel(ELevel.A1L01, EDifficulty.Normal, false));
        }

        /// <summary>
        /// Runs once with the current save version and once with version 13, so both the newest and
        /// the oldest layouts are covered.
        /// </summary>
        [Theory]
        [InlineData(TelmeTra.SaveGameManager.VERSION)]
        [InlineData(13)]
        public void AGhostWrittenAndReadBackKeepsItsRunInTheLayoutOfItsVersion(int version)
        {
            GhostDataForLevel ghost = new GhostDataForLevel(null, ELevel.A2L03_Temple, EDifficulty.Hard);
            ghost.AddPosition(0.5f, new Vector2(1.25f, 2.2345f));
            ghost.AddTeleport(1.7f, new Vector2(1.25f, 2.2345f), new Vector2(8f, -3f));
            ghost.AddRotation(0.5f, 0f);
            ghost.AddRotation(1.1f, 170f);
            // At time 0.6 this entry must give isRunning, isJumpingDown, isBraking and
            // wantsToSprint as true, runSpeed 4.5 and moveSpeedModifier 1.5.
            ghost.AddAnimation(new GhostDataForLevel.AnimationSyncData(0.5f, true, false, true, false, false, true, 4.5f, 1.5f, true));
            ghost.AddAnimation(0.9f, true, 12345);
            // The blox is shown at 1.3 and despawned at 1.9, so at 1.6 the current entry is
            // visible at (2, 3) and the next one is hidden.
            ghost.AddBloxVisiblePosition(1.3f, new Vector2(2f, 3f), true);
            ghost.AddBloxDespawn(1.9f);
            // This entry, with its extra flag, is the one read back into the roto output, at (4,
            // 5).
            ghost.AddBloxVisiblePosition(1.4f, new Vector2(4f, 5f), true, true);
            ghost.AddBloxAnimation(new GhostDataForLevel.BloxAnimationSyncData(1.3f, true, true, 3, true, false, false, true, false));
            ghost.AddCollectiblePickUp(1.5f, 7);
            ghost.SetSkinId(3);
            ghost.SetPetid(4);
            ghost.SetCompletionTime(61.5f);

            // The target starts as NONE and Normal, so the level and difficulty asserted below can
            // only come from the stream.
            GhostDataForLevel read = new GhostDataForLevel(null, ELevel.NONE, EDifficulty.Normal);
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen is true so disposing the writer leaves the stream usable, allowing it
                // to be rewound to 0 and read back.
                using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                {
                    ghost.Write(writer, version);
                }
                stream.Position = 0;
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    read.Read(reader, version);
                }
            }

            // From version 19, times are rounded as well, so they are compared within 0.001 rather
            // than exactly.
            bool halves = version >= 19;
            Assert.Equal(ELevel.A2L03_Temple, read.level);
            Assert.Equal(EDifficulty.Hard, read.difficulty);
            Assert.Equal(61.5f, read.completionTime);
            // Skin and pet ids are only stored from version 24. Older layouts read them back as 0.
            Assert.Equal(version >= 24 ? 3u : 0u, read.skinId);
            Assert.Equal(version >= 24 ? 4u : 0u, read.petId);
            Assert.Equal(1, read.GetNumCollectiblesTurnedIn());

            GhostDataForLevel.PositionSyncData at;
            GhostDataForLevel.PositionSyncData next;
            GhostDataForLevel.OrientationSyncData facing;
            GhostDataForLevel.AnimationSyncData anim;
            GhostDataForLevel.SpawnBloxData blox;
            GhostDataForLevel.SpawnBloxData nextBlox;
            GhostDataForLevel.SpawnBloxData roto;
            GhostDataForLevel.SpawnBloxData nextRoto;
            GhostDataForLevel.BloxAnimationSyncData bloxAnim;
            // At 1.6 the current position is the 0.5 sample, and the next is the teleport
            // departure at 1.7, at the same place.
            read.GetDataAtTime(1.6f, out at, out next, out facing, out anim, out blox, out nextBlox, out roto, out nextRoto, out bloxAnim);
            // From version 14 heights are kept to a thousandth (x stays a float), and from version 19 times are too.
            float precision = version >= 14 ? 0.001f : 0f;
            Assert.Equal(1.25f, at.position.x);
            Assert.Equal(2.2345f, at.position.y, precision);
            // This is reversed on purpose: from version 14, y must differ from 2.2345 because it
            // was rounded, while older versions keep it exactly.
            Assert.NotEqual(version >= 14, 2.2345f == at.position.y);
            Assert.Equal(0.5f, at.time, halves ? 0.001f : 0f);
            // A teleport is two places at one time: where it left, then where it arrived.
            Assert.Equal(1.7f, next.time, halves ? 0.001f : 0f);
            Assert.Equal(at.position, next.position);
            // The facing keeps only its side from version 14.
            Assert.Equal(version >= 14 ? 180f : 170f, facing.yRot);
            // The 0.9 animation entry is the latest one at 1.6, so its forced animation id 12345
            // applies.
            Assert.Equal(12345, anim.animation);
            Assert.True(anim.forceAnim);
            Assert.True(blox.isVisible);
            Assert.Equal(new Vector2(2f, 3f), blox.position);
            Assert.False(nextBlox.isVisible);
            Assert.Equal(new Vector2(4f, 5f), roto.position);
            // A free-control countdown left open gets its closing entry when written.
            Assert.True(bloxAnim.doEndCountdown);
            // The blox animation from 1.3 keeps its charge count and its free-mode and spin flags.
            Assert.Equal(3, bloxAnim.numCharges);
            Assert.True(bloxAnim.isFreeMode);
            Assert.True(bloxAnim.isSpinningCW);

            // At 1.8 the teleport arrival (8, -3) is the last position, so there is no next entry
            // and next is null.
            Positions(read, 1.8f, out at, out next);
            Assert.Equal(new Vector2(8f, -3f), at.position);
            Assert.Null(next);

            // At 0.6 only the 0.5 entries apply: the first animation and the 0-degree rotation.
            // The 0.9 and 1.1 entries come later.
            read.GetDataAtTime(0.6f, out at, out next, out facing, out anim, out blox, out nextBlox, out roto, out nextRoto, out bloxAnim);
            Assert.True(anim.isRunning && anim.isJumpingDown && anim.isBraking && anim.wantsToSprint);
            Assert.False(anim.isJumpingUp || anim.isGrabbingWall || anim.isSlidingOnBigSlope);
            Assert.Equal(4.5f, anim.runSpeed);
            Assert.Equal(1.5f, anim.moveSpeedModifier);
            Assert.Equal(0f, facing.yRot);
        }

        [Fact]
        public void AGhostOfAnOlderDataVersionIsReadFromItsOwnVersionAndSeason()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            GhostDataWrapper wrapper = new GhostDataWrapper(SpeedrunWorld.Ghost("Rival", ELevel.A1L02, 70f), false);

            // Bytes written at the current version read back through the bytes-only constructor
            // without being told a version.
            GhostDataWrapper current = new GhostDataWrapper(wrapper.GetBytes());
            Assert.True(current.HasValidData());

            // Version 24 stores its version but no season yet: it reads as season 0, the invalid one.
            GhostDataWrapper older = new GhostDataWrapper(wrapper.GetBytes(24));
            Assert.True(older.HasValidData());
            // speedRunVersion is 0 because a version-24 stream carries no season.
            Assert.Equal(0, older.speedRunVersion);
            Assert.Equal(70f, older.GetCompletionTime());
            Assert.Equal("Rival", older.GetUserName());

            // Before version 24 the stream holds no version: such data is only read by who knows its version.
            byte[] oldest = wrapper.GetBytes(20);
            // This wrapper is built from another ghost ("Other", A1L01, 1s), so the A1L02 and 70s
            // asserted below prove that Read replaced its contents.
            GhostDataWrapper byVersion = new GhostDataWrapper(SpeedrunWorld.Ghost("Other", ELevel.A1L01, 1f), false);
            List<byte> buffer = new List<byte>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(BinaryUtilities.Decompress(oldest, ref buffer))))
            {
                byVersion.Read(reader, 20);
            }
            Assert.Equal(ELevel.A1L02, byVersion.ghost.level);
            Assert.Equal(70f, byVersion.GetCompletionTime());

            // Anything else is no ghost at all.
            Assert.False(new GhostDataWrapper(new byte[] { 1, 2, 3 }).HasValidData());
        }

        [Fact]
        public void OnlyAValidRunFastAndSmallEnoughIsAttachedToAScore()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            LevelConfigData level = ELevelsMap.GetData(ELevel.A1L01);
            EGhostUploadState state;

            // 42 seconds is within the level's limit, so ghost data comes back along with
            // CanAttemptToUpload.
            Assert.NotNull(level.GetGhostDataForUpload(new GhostDataWrapper(SpeedrunWorld.Ghost("Me", ELevel.A1L01, 42f), true), out state));
            Assert.Equal(EGhostUploadState.CanAttemptToUpload, state);

            // One second over TimeToUploadGhost is rejected with no data.
            Assert.Null(level.GetGhostDataForUpload(new GhostDataWrapper(SpeedrunWorld.Ghost("Me", ELevel.A1L01, level.TimeToUploadGhost() + 1f), true), out state));
            Assert.Equal(EGhostUploadState.CompletionTimeTooLong, state);

            // A ghost of A1L02 is offered to A1L01's config, so its level does not match and it
            // reads as InvalidData.
            Assert.Null(level.GetGhostDataForUpload(new GhostDataWrapper(SpeedrunWorld.Ghost("Me", ELevel.A1L02, 42f), true), out state));
            Assert.Equal(EGhostUploadState.InvalidData, state);

            // A long wandering run: its bytes, even compressed, pass the level's size limit.
            GhostDataForLevel large = SpeedrunWorld.Ghost("Me", ELevel.A1L01, 42f);
            // Seed 5 makes the random run the same on every execution.
            System.Random random = new System.Random(5);
            for (int i = 0; i < 12000; i++)
            {
                // There are 12000 samples from time 0 to 35.997 in steps of 0.003, with x up to
                // 1000 and y up to 100. Their randomness leaves little for compression to shrink.
                large.AddPosition(i * 0.003f, new Vector2((float)random.NextDouble() * 1000f, (float)random.NextDouble() * 100f));
            }
            Assert.Null(level.GetGhostDataForUpload(new GhostDataWrapper(large, true), out state));
            Assert.Equal(EGhostUploadState.FileSizeTooLarge, state);
        }

        [Fact]
        public void ARivalIsReplayedBetweenItsRecordedPlaces()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            GhostDataForLevel rival = SpeedrunWorld.Ghost("Rival", ELevel.A1L01, 1f);
            // The rival is set before the level is entered, and the spawn below picks it up as
            // ghost.rival.
            GhostReplaysManager.SetRival(rival);
            NoxState nox = SpeedrunWorld.EnterLevel(world, ELevel.A1L01, EDifficulty.Normal, true);
            NoxGhost ghost = Singletons.ghost;
            nox.onSpawn();
            Assert.Same(rival, ghost.rival);
            // The first child is the visible body, and being active means the ghost is displayed.
            Assert.True(ghost.transform.GetChild(0).gameObject.activeSelf);
            Assert.Equal(Vector3.zero, ghost.transform.position);

            float start = Time.fixedTime;
            // Frames are counted by simulated fixed time, not by frame count, until half a second
            // has passed.
            while (Time.fixedTime - start < 0.5f)
            {
                world.Run(1);
            }
            // Half a second into the replay, the rival from SpeedrunWorld.Ghost is expected to be
            // between 4 and 6 on x, still at height 0.
            Assert.InRange(ghost.transform.position.x, 4f, 6f);
            Assert.Equal(0f, ghost.transform.position.y);

            // Turning ghosts off in the settings hides it; on again shows it.
            NoxGhost.SetDisplayGhost(false);
            Assert.False(ghost.transform.GetChild(0).gameObject.activeSelf);
            NoxGhost.SetDisplayGhost(true);
            Assert.True(ghost.transform.GetChild(0).gameObject.activeSelf);

            // The rival is this level's only: once the level is left it is gone, unless a rematch is asked for.
            Singletons.gameMode.StartGame(ELevel.A1L02, null);
            world.Run(120);
            GhostDataForLevel found;
            Assert.False(GhostReplaysManager.GetRival(out found));
            GhostReplaysManager.RematchRival();
            Assert.True(GhostReplaysManager.GetRival(out found));
            Assert.Same(rival, found);
        }

        [Fact]
        public void GhostsInTheImportFolderAreListedRacedAndExported()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            // Imports are read from DataPath/GhostReplays/Imports. Exports go to the sibling
            // Exports folder.
            string imports = Path.Combine(world.DataPath, "GhostReplays", "Imports");
            Directory.CreateDirectory(imports);
            GhostDataForLevel rival = SpeedrunWorld.Ghost("Rival", ELevel.A1L01, 3f);
            File.WriteAllBytes(Path.Combine(imports, "rival.dat"), new GhostDataWrapper(rival, false).GetBytes());
            // Three bytes are not a ghost, so this file is counted as failed and not as
            // discovered.
            File.WriteAllBytes(Path.Combine(imports, "broken.dat"), new byte[] { 9, 9, 9 });
            GhostReplaysManager.GhostsDiscoveryResult found = null;
            GhostReplaysManager.DiscoverAllGhosts(result => found = result);
            // The discovery callback only arrives after frames run.
            world.Run(2);
            Assert.True(found.isSuccess);
            Assert.Equal(1, found.numDiscovered);
            Assert.Equal(1, found.numFailed);

            // The ghost manager lists the level's ghosts for the chosen difficulty and percentage, and races the one picked.
            GhostManagerMenu menu = (GhostManagerMenu)Singletons.menu.ShowMenu(EMenu.GhostManager, new GhostManagerMenu.Info { level = ELevel.A1L01, difficulty = EDifficulty.Normal, isAnyPct = false });
            // Two rows are supplied before any frame runs, so the menu fills them. With a single
            // ghost listed, the second row's time stays empty.
            menu.entries = new[] { Row("Row0"), Row("Row1") };
            world.Run(2);
            Assert.Equal("Rival", menu.entries[0].nameLabel.text);
            // 3 seconds are shown as minutes:seconds.milliseconds, "00:03.000".
            Assert.Equal("00:03.000", menu.entries[0].timeLabel.text);
            Assert.Equal(string.Empty, menu.entries[1].timeLabel.text);
            // Pressing and releasing MenuOk picks the first row, which makes that ghost the rival
            // and starts a single-level speed run.
            InputSource.Press("MenuOk");
            world.Run(1);
            InputSource.Release("MenuOk");
            world.Run(2);
            GhostDataForLevel picked;
            Assert.True(GhostReplaysManager.GetRival(out picked));
            Assert.Equal(3f, picked.completionTime);
            Assert.Equal("Rival", picked.userName);
            Assert.True(Singletons.gameMode.isSpeedRun && Singletons.gameMode.isSingleLevel);

            List<GhostDataForLevel> listed = null;
            GhostReplaysManager.GetGhostsForLevel(ref listed, null, ELevel.A1L01);
            Assert.Single(listed);

            // The starting value is BadBufferData, so Success can only come from the export
            // callback.
            ESaveResult exported = ESaveResult.BadBufferData;
            GhostReplaysManager.ExportGhost(rival, result => exported = result);
            world.Run(2);
            Assert.Equal(ESaveResult.Success, exported);
            string[] exports = Directory.GetFiles(Path.Combine(world.DataPath, "GhostReplays", "Exports"));
            Assert.Single(exports);
            // The export name begins with the ghost's user name, level and difficulty, not with
            // the local player's name.
            Assert.StartsWith("Rival_A1L01_Normal_", Path.GetFileName(exports[0]));
            Assert.Equal(3f, new GhostDataWrapper(File.ReadAllBytes(exports[0])).GetCompletionTime());

            GhostReplaysManager.EmptyImportFolder();
            // Emptying the import folder leaves no .dat files in it.
            Assert.Empty(Directory.GetFiles(imports, "*.dat"));
        }

        [Fact]
        public void EachDiscoveryListsTheFullRunsOfTheImportFolderOnce()
        {
            using var world = new TestWorld();
            SpeedrunWorld.Boot(world);
            SpeedRunProgression progression = Singletons.speedRunProgression;
            GhostCollection run = new GhostCollection(EDifficulty.Normal);
            // One 5-second ghost per story level makes a full run, which is then given an
            // 80-second total.
            for (int i = 0; i < progression.GetNumSpeedRunStoryLevels(); i++)
            {
                run.AddGhost(SpeedrunWorld.Ghost("Rival", progression.GetSpeedRunStoryLevelAtIndex(i).Level(), 5f));
            }
            run.SetCompletionTime(80f);
            string imports = Path.Combine(world.DataPath, "GhostReplays", "Imports");
            Directory.CreateDirectory(imports);
            File.WriteAllBytes(Path.Combine(imports, "run.dat"), new GhostDataWrapper(run, false).GetBytes());

            List<GhostCollection> listed = null;
            // Passes 0 and 1 each list exactly one collection, so rediscovering does not add
            // duplicates. Pass 2 empties the folder first and lists none.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass == 2) { GhostReplaysManager.EmptyImportFolder(); }
                GhostReplaysManager.DiscoverAllGhosts(null);
                world.Run(2);
                Assert.True(GhostReplaysManager.HasDiscoveredOnce());
                GhostReplaysManager.GetFullSpeedRunCollections(ref listed, null);
                Assert.Equal(pass < 2 ? 1 : 0, listed.Count);
            }
        }

        [Fact]
        public void GhostBundleRangesMergeWhenTheyTouchOrOverlap()
        {
            GhostReplaysManager.GhostBundle.Range range = new GhostReplaysManager.GhostBundle.Range(ELeaderboardId.A1L02, ELeaderboardId.A1L03);
            // A1L02–A1L03 and A2L02–A2L03 neither touch nor overlap, so the range stays as it was.
            Assert.False(range.MergeIfPossible(new GhostReplaysManager.GhostBundle.Range(ELeaderboardId.A2L02, ELeaderboardId.A2L03)));
            // A2L01–A2L02 touches the range's end A1L03, so merging stretches the end to A2L02.
            Assert.True(range.MergeIfPossible(new GhostReplaysManager.GhostBundle.Range(ELeaderboardId.A2L01, ELeaderboardId.A2L02)));
            Assert.Equal(ELeaderboardId.A1L02, range.start);
            Assert.Equal(ELeaderboardId.A2L02, range.end);
            // An overlap that starts earlier pulls the start back to A1L01.
            Assert.True(range.MergeIfPossible(new GhostReplaysManager.GhostBundle.Range(ELeaderboardId.A1L01, ELeaderboardId.A1L03)));
            Assert.Equal(ELeaderboardId.A1L01, range.start);
            // Contains includes the end A2L02 and excludes A2L03, which lies beyond it.
            Assert.True(range.Contains(ELeaderboardId.A2L01));
            Assert.False(range.Contains(ELeaderboardId.A2L03));

            // Ranges given backwards are put the right way round.
            GhostReplaysManager.GhostBundle.Range backwards = new GhostReplaysManager.GhostBundle.Range(ELeaderboardId.A1L01, ELeaderboardId.A1L03);
            // Trace: end set to A1L01 meets the start A1L01. Then start set to A2L01 lies past the
            // end, so the two are swapped, giving A1L01 to A2L01.
            backwards.end = ELeaderboardId.A1L01;
            backwards.start = ELeaderboardId.A2L01;
            Assert.Equal(ELeaderboardId.A1L01, backwards.start);
            Assert.Equal(ELeaderboardId.A2L01, backwards.end);
        }

        [Fact]
        public void SubscribedWorkshopGhostsAreReadOneAfterTheOther()
        {
            using var world = new TestWorld();
            // The flag is set before Boot, and SteamManager reports Initialized after it.
            SteamAPI.StandInEnabled = true;
            SpeedrunWorld.Boot(world);
            Assert.True(SteamManager.Initialized);
            // Each item gets its own content folder. The item with the second flag false and the
            // one whose first flag is false are shown by the results to be handled differently
            // from the first.
            SteamUGC.AddStandInItem(Content(world, "installed", SpeedrunWorld.Ghost("First", ELevel.A1L01, 30f)), true, true);
            SteamUGC.AddStandInItem(Content(world, "remote", SpeedrunWorld.Ghost("Second", ELevel.A1L01, 31f)), true, false);
            SteamUGC.AddStandInItem(Content(world, "other", SpeedrunWorld.Ghost("Third", ELevel.A1L01, 32f)), false, false);
            // This item's file holds only two bytes, so it is the one counted as failed.
            SteamUGC.AddStandInItem(Content(world, "broken", null), true, true);

            GhostReplaysManager.GhostsDiscoveryResult found = null;
            GhostReplaysManager.DiscoverAllGhosts(result => found = result);
            // Nothing is reported right after the call. Workshop items are read over the following
            // frames.
            Assert.Null(found);
            world.Run(5);

            Assert.True(found.isSuccess);
            Assert.Equal(2, found.numDiscovered);
            Assert.Equal(1, found.numFailed);
            List<GhostDataForLevel> listed = null;
            GhostReplaysManager.GetGhostsForLevel(ref listed, null, ELevel.A1L01);
            // Only the two items whose first flag is true are listed, in the order they were
            // added.
            Assert.Equal(new[] { "First", "Second" }, listed.ConvertAll(g => g.userName).ToArray());
        }

        private static void Positions(GhostDataForLevel ghost, float time, out GhostDataForLevel.PositionSyncData at, out GhostDataForLevel.PositionSyncData next)
        {
            // Only the current and next positions are kept. The other seven outputs are discarded.
            ghost.GetDataAtTime(time, out at, out next, out _, out _, out _, out _, out _, out _, out _);
        }

        /// <summary>A row of the ghost list, with its labels.</summary>
        private static GhostReplayUI Row(string name)
        {
            // Each row gets its own GameObject, plus one Text per label, so the menu can write
            // names, percentages and times into them.
            GhostReplayUI row = new GameObject(name).AddComponent<GhostReplayUI>();
            row.nameLabel = new GameObject("Name").AddComponent<Text>();
            row.pctLabel = new GameObject("Pct").AddComponent<Text>();
            row.timeLabel = new GameObject("Time").AddComponent<Text>();
            return row;
        }

        /// <summary>A workshop item's content folder holding the ghost as its replay file (or a broken one).</summary>
        private static string Content(TestWorld world, string name, GhostDataForLevel ghost)
        {
            string folder = Path.Combine(world.DataPath, "content", name);
            Directory.CreateDirectory(folder);
            // A null ghost writes two bytes that cannot be read as a ghost.
            byte[] bytes = ghost != null ? new GhostDataWrapper(ghost, false).GetBytes() : new byte[] { 1, 2 };
            // The file takes the name the leaderboard attachments use, so discovery finds it in
            // the item's folder.
            File.WriteAllBytes(Path.Combine(folder, SteamLeaderboards.ATTACHMENT_FILE_NAME), bytes);
            return folder;
        }
    }
}
