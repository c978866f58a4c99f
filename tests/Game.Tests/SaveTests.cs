/*
 * Drives the save system end to end and checks what it writes to disk and what it restores. Each
 * test builds a TestWorld, boots the menu startup, engages the main user, then either advances
 * frames with world.Run or uses GameBoot.Await to wait for a save or load callback and return its
 * result. The tests pin the file layout byte by byte: a length-prefixed buffer name, an Int32
 * version, the user string, six Int32 date fields, an Int32 entry count, a table of (UInt64 id,
 * Int64 start, Int64 count) entries, then the savables' bytes. The helpers at the end rebuild or
 * scan that layout, so tests can craft old or damaged files and find a savable's bytes. Static
 * engine state such as vSync, screen mode, analytics flags and event handlers is put back in
 * finally blocks so later tests start clean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DarkTonic.MasterAudio;
using Steamworks;
using TelmeTra;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Audio;
using Xunit;

namespace Game.Tests
{
    /// <summary>The save-file engine, the game's save and its parts, the analytics queue; the save demo.</summary>
    public class SaveTests
    {
        #region Save-file engine

        /// <summary>
        /// Saves one savable holding a single Int32, reads the file field by field, reloads it,
        /// then loads a hand-built file whose table has an entry with no matching savable.
        /// </summary>
        [Fact]
        public void LocalSaveFileHoldsHeaderTableAndDataAndReadsBack()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            CrossPlatformUser user = GameBoot.EngageMainUser();
            // No other setup is done before saving, so the save finds this savable through the
            // user passed to its base constructor.
            OneInt unit = new OneInt(user) { value = 42 };

            // Await passes in the callback and returns the result the manager reports through it.
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => SaveGameManager.SaveBufferForUser(user, OneInt.BUFFER, cb)));

            // The file is named after the buffer plus ".dat", so buffer "Unit" gives "Unit.dat".
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(world.DataPath, "Unit.dat"))))
            {
                Assert.Equal(OneInt.BUFFER, reader.ReadString());
                Assert.Equal(SaveGameManager.VERSION, reader.ReadInt32());
                Assert.Equal("Player 0", reader.ReadString());
                // The header stores a UTC timestamp as six Int32s, in the order the DateTime
                // constructor takes them: year, month, day, hour, minute, second.
                DateTime date = new DateTime(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), DateTimeKind.Utc);
                // The stamp comes from the save just made, so it must fall within a minute of now.
                Assert.InRange((DateTime.UtcNow - date).TotalSeconds, 0, 60);
                // One entry in the table, because only one savable uses this buffer.
                Assert.Equal(1, reader.ReadInt32());
                Assert.Equal(OneInt.ID, reader.ReadUInt64());
                long start = reader.ReadInt64();
                // The entry's byte count is 4, the size of the single Int32 OneInt writes.
                Assert.Equal(4L, reader.ReadInt64());
                // The data starts right after the table, so the recorded start equals the reader's
                // position once the entry is read.
                Assert.Equal(reader.BaseStream.Position, start);
                Assert.Equal(42, reader.ReadInt32());
                // Nothing follows the data.
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
            }
            // A successful save leaves no file named TMP_FILE in the data folder.
            Assert.False(File.Exists(Path.Combine(world.DataPath, SaveGameManager.TMP_FILE)));

            // Clearing the value first proves that the 42 afterward comes from the file.
            unit.value = 0;
            Assert.Equal(ELoadResult.Success, GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, OneInt.BUFFER, true, cb)));
            Assert.Equal(42, unit.value);

            // The table's first entry belongs to a savable the game no longer has: the next one still reads its own bytes.
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(world.DataPath, "Unit.dat"))))
            {
                // The hand-built file reuses the engine's header so that only the table differs.
                WriteBufferHeader(writer, OneInt.BUFFER, SaveGameManager.VERSION);
                writer.Write(2);
                // Two table entries of 24 bytes each (8 for the id, 8 for the start, 8 for the
                // count) follow the entry count, so the data begins 48 bytes past this position.
                long data = writer.BaseStream.Position + 48;
                // Id 99 has no savable in this test.
                writer.Write(99UL);
                writer.Write(data);
                writer.Write(4L);
                writer.Write(OneInt.ID);
                // The second entry's data sits 4 bytes further, after the first entry's Int32.
                writer.Write(data + 4);
                writer.Write(4L);
                // Bytes for the unknown entry; they come first, so a loader reading the data in
                // sequence would pick up 1111 instead of 43.
                writer.Write(1111);
                writer.Write(43);
            }
            // The load succeeds and OneInt gets 43, so each savable is read from its own table
            // start.
            Assert.Equal(ELoadResult.Success, GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, OneInt.BUFFER, true, cb)));
            Assert.Equal(43, unit.value);
        }

        /// <summary>
        /// The same round trip for a Steam user, once with cloud storage on and once with it off
        /// for the app.
        /// </summary>
        [Fact]
        public void SteamSaveGoesToRemoteStorageWithOrWithoutTheCloud()
        {
            using var world = new TestWorld();
            // Set before startup, so the user engaged next is a PCSteamUser, as the assertion
            // below checks.
            SteamAPI.StandInEnabled = true;
            GameBoot.StartMenuStartup(world);
            CrossPlatformUser user = GameBoot.EngageMainUser();
            Assert.IsType<PCSteamUser>(user);
            OneInt unit = new OneInt(user) { value = 5 };
            // Remote-storage files go under steam_remote, then the Steam id, then the lower-case
            // file name "unit.dat".
            string remote = Path.Combine(world.DataPath, "steam_remote", SteamUser.GetSteamID().m_SteamID.ToString(), "unit.dat");

            // Cloud on: an asynchronous write and read, answered through Steam's callbacks.
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => SaveGameManager.SaveBufferForUser(user, OneInt.BUFFER, cb)));
            // The cloud write lands in the same folder the local branch uses.
            Assert.True(File.Exists(remote));
            unit.value = 0;
            Assert.Equal(ELoadResult.Success, GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, OneInt.BUFFER, true, cb)));
            Assert.Equal(5, unit.value);

            // Cloud off for the game: the local remote-storage file is written and read at once.
            SteamRemoteStorage.StandInCloudEnabledForApp = false;
            unit.value = 6;
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => SaveGameManager.SaveBufferForUser(user, OneInt.BUFFER, cb)));
            // The data still comes last, so the file's last four bytes are the saved Int32.
            byte[] bytes = File.ReadAllBytes(remote);
            Assert.Equal(6, BitConverter.ToInt32(bytes, bytes.Length - 4));
            unit.value = 0;
            Assert.Equal(ELoadResult.Success, GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, OneInt.BUFFER, true, cb)));
            Assert.Equal(6, unit.value);
            // Neither branch logs an error through GameBoot.
            Assert.Equal(new string[0], GameBoot.Errors);
        }

        /// <summary>
        /// Deletes the file, then damages the date, the length and the table in turn; each load
        /// must fail with its own result and leave the savable's value as it was.
        /// </summary>
        [Fact]
        public void MissingOrDamagedFilesAreReportedAndLeaveTheDataAlone()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            CrossPlatformUser user = GameBoot.EngageMainUser();
            OneInt unit = new OneInt(user) { value = 3 };
            // A good file is saved first so that each damaged copy below starts from correct
            // bytes.
            GameBoot.Await<ESaveResult>(world, cb => SaveGameManager.SaveBufferForUser(user, OneInt.BUFFER, cb));
            string path = Path.Combine(world.DataPath, "Unit.dat");
            byte[] good = File.ReadAllBytes(path);
            // Each call loads the same buffer again and returns only the result.
            Func<ELoadResult> reload = () => GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, OneInt.BUFFER, true, cb));

            File.Delete(path);
            // A missing file gives FileNotFound, not FileCorrupted.
            Assert.Equal(ELoadResult.FileNotFound, reload());

            // Month 13 in the header's date.
            byte[] badDate = (byte[])good.Clone();
            // Month offset: BinaryWriter puts a one-byte length before a short string, so "Unit"
            // takes 1 + 4 bytes, the version 4, the user's UID 1 plus its length, and the year 4.
            // With "Player 0" that is 1 + 4 + 4 + 1 + 8 + 4 = 22. This only holds for ASCII
            // strings under 128 characters.
            int month = 1 + OneInt.BUFFER.Length + 4 + 1 + user.GetUID().Length + 4;
            BitConverter.GetBytes(13).CopyTo(badDate, month);
            File.WriteAllBytes(path, badDate);
            // A month of 13 cannot form a DateTime, and the load reports FileCorrupted.
            Assert.Equal(ELoadResult.FileCorrupted, reload());

            // A header cut short.
            File.WriteAllBytes(path, good.Take(12).ToArray());
            Assert.Equal(ELoadResult.FileCorrupted, reload());

            // A table entry pointing past the end of the file.
            byte[] badTable = (byte[])good.Clone();
            // The file ends with the 4 data bytes, and before them the single entry's 8-byte start
            // and 8-byte count, so length − 4 − 16 is that start field. The value 10000 points
            // past the end of the file.
            BitConverter.GetBytes(10000L).CopyTo(badTable, good.Length - 4 - 16);
            File.WriteAllBytes(path, badTable);
            Assert.Equal(ELoadResult.FileCorrupted, reload());

            // None of the failed loads changed the value saved at the start.
            Assert.Equal(3, unit.value);
        }

        #endregion

        #region Game save orchestration

        /// <summary>
        /// Checks what the game save does for a user with no files: queued callbacks, load events,
        /// defaults, and the reset when the user disengages.
        /// </summary>
        [Fact]
        public void EngagedUserWithoutFilesGetsDefaultsAndQueuedCallbacksRunOnce()
        {
            using var world = new TestWorld();
            // vSync is engine-wide state, so it is restored in the outer finally.
            int vSync = QualitySettings.vSyncCount;
            try
            {
                GameBoot.StartMenuStartup(world);
                SaveGame save = Singletons.saveGame;
                // A non-default value, so that applying the default settings visibly changes it.
                QualitySettings.vSyncCount = 3;
                int calls = 0;
                // Queued while the save is not ready; it must run exactly once, after loading.
                save.WaitUntilLoaded(() => calls++);
                List<ELoadResult> results = new List<ELoadResult>();
                // One handler on the three static load events records every result in order.
                Action<ELoadResult> onLoaded = results.Add;
                SaveGame.onProgressionLoaded += onLoaded;
                SaveGame.onSettingsLoaded += onLoaded;
                SaveGame.onStatsLoaded += onLoaded;
                CrossPlatformUser user;
                try
                {
                    Assert.False(save.isReady);
                    user = GameBoot.EngageMainUser();
                    // Three frames give the engaged user's loads time to finish.
                    world.Run(3);
                }
                finally
                {
                    // The events are static, so the handler is removed even if loading throws;
                    // otherwise it would collect results from later tests.
                    SaveGame.onProgressionLoaded -= onLoaded;
                    SaveGame.onSettingsLoaded -= onLoaded;
                    SaveGame.onStatsLoaded -= onLoaded;
                }

                Assert.True(save.isReady);
                Assert.Same(user, save.user);
                Assert.Equal(1, calls);
                // Progression, settings and stats each report FileNotFound because the data folder
                // is empty.
                Assert.Equal(new[] { ELoadResult.FileNotFound, ELoadResult.FileNotFound, ELoadResult.FileNotFound }, results);
                // Default settings set vSync to 0, overriding the 3 set earlier.
                Assert.Equal(0, QualitySettings.vSyncCount);
                // The defaults give a full set of slots, the current slot still at the prologue,
                // and no level completed in story.
                Assert.Equal(LightFallProgression.NUM_SLOTS, save.progression.GetNumSlots());
                Assert.Equal(ELevel.A0Prologue, save.currentProgressionSlot.maxLevel);
                Assert.DoesNotContain(save.GetAllStats(), level => level.WasCompletedInStory());

                // A callback queued once the save is ready runs by the end of two frames; the
                // count reaches 2 without the first callback running again.
                save.WaitUntilLoaded(() => calls++);
                world.Run(2);
                Assert.Equal(2, calls);

                // Disengaging drops readiness and the progression, and a callback queued then does
                // not run yet.
                user.DisengagePlayer();
                Assert.False(save.isReady);
                Assert.Null(save.progression);
                save.WaitUntilLoaded(() => calls++);
                Assert.Equal(2, calls);
            }
            finally
            {
                QualitySettings.vSyncCount = vSync;
            }
        }

        /// <summary>
        /// A level's load and end must update the current slot and the stats together, and the
        /// stats file must be written when the level ends.
        /// </summary>
        [Fact]
        public void LevelStartAndEndKeepProgressionAndStatsInStep()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            SaveGame save = Singletons.saveGame;
            LevelManager levels = Singletons.levelManager;
            // A level scene's bootstrap, not a menu's.
            Singletons.startup.isMenuScene = false;

            // Setting the loading level and calling LevelLoaded is what this test uses to start a
            // level.
            levels.levelLoading = ELevel.A1L02;
            levels.LevelLoaded();
            world.Run(1);
            ELevel level;
            EDifficulty difficulty;
            int checkpoint;
            float time;
            save.currentProgressionSlot.GetLastPlayed(out level, out difficulty, out checkpoint, out time);
            Assert.Equal(ELevel.A1L02, level);
            // Starting the level writes Progression.dat within one frame.
            Assert.True(File.Exists(Path.Combine(world.DataPath, "Progression.dat")));

            // Reaching the end moves maxLevel to the next level and marks the level completed, in
            // story and deathless, at Normal difficulty.
            levels.hasReachedTheEnd = true;
            Assert.Equal(ELevel.A1L03, save.currentProgressionSlot.maxLevel);
            LightFallStatsData.LevelSpecificStats stats = save.GetStatsForLevel("A1L02", EDifficulty.Normal);
            Assert.True(stats.WasCompletedInStory());
            Assert.True(stats.WasCompletedDeathless());

            // The black fade that ends the level saves the stats.
            Assert.False(File.Exists(Path.Combine(world.DataPath, "Stats.dat")));
            // The file did not exist before this call, so its presence after 120 frames shows the
            // level's end wrote it.
            levels.LoadNextLevel(new LoadLevelInfo(ELevel.A1L03));
            world.Run(120);
            Assert.True(File.Exists(Path.Combine(world.DataPath, "Stats.dat")));
            Assert.Equal(new string[0], GameBoot.Errors);
        }

        #endregion

        #region Story progression

        /// <summary>
        /// Walks a slot through a checkpoint, a finished level, a replay, a speed run and the last
        /// story level, checking the story progress and the last played position after each step.
        /// </summary>
        [Fact]
        public void StoryProgressFollowsLevelsCheckpointsAndTheLastLevel()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            StoryProgressionData slot = Singletons.saveGame.currentProgressionSlot;

            // Until a level ends, the story progress and the last played position agree: level,
            // difficulty, checkpoint 4 and time 120.
            slot.StartLevel(ELevel.A1L02, EDifficulty.Hard);
            slot.SetCheckpoint(ELevel.A1L02, 4, 120f);
            AssertProgress(slot, ELevel.A1L02, EDifficulty.Hard, 4, 120f);
            AssertLastPlayed(slot, ELevel.A1L02, 4, 120f);

            // Finishing moves both positions to the next level with checkpoint −1, none reached
            // yet, and the time stays at 120.
            slot.FinishLevel(ELevel.A1L02);
            AssertProgress(slot, ELevel.A1L03, EDifficulty.Hard, -1, 120f);
            AssertLastPlayed(slot, ELevel.A1L03, -1, 120f);

            // Replaying an earlier level moves only the last played position; the prologue is not tracked.
            slot.StartLevel(ELevel.A1L01, EDifficulty.Normal);
            slot.SetCheckpoint(ELevel.A1L01, 2, 30f);
            slot.StartLevel(ELevel.A0Prologue, EDifficulty.Normal);
            AssertProgress(slot, ELevel.A1L03, EDifficulty.Hard, -1, 120f);
            AssertLastPlayed(slot, ELevel.A1L01, 2, 30f);

            // A speed run never advances the story.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true);
            slot.StartLevel(ELevel.A3L01_The_Ghostfields, EDifficulty.Normal);
            slot.SetCheckpoint(ELevel.A3L01_The_Ghostfields, 1, 5f);
            slot.FinishLevel(ELevel.A3L01_The_Ghostfields);
            AssertProgress(slot, ELevel.A1L03, EDifficulty.Hard, -1, 120f);
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, false);

            Assert.False(slot.completedStory);
            // Finishing the last story level sets completedStory, and the progress stays on that
            // level instead of moving past it.
            slot.FinishLevel(LightFallProgression.LAST_STORY_LEVEL);
            Assert.True(slot.completedStory);
            AssertProgress(slot, LightFallProgression.LAST_STORY_LEVEL, EDifficulty.Hard, -1, 120f);
        }

        /// <summary>
        /// Writes to two slots, erases one, saves and relaunches, then checks that each slot
        /// reloads with its own data.
        /// </summary>
        [Fact]
        public void SlotsAreKeptApartAndAnErasedSlotStaysErased()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            LightFallProgression progression = Singletons.saveGame.progression;

            progression.GetSlot(0).StartLevel(ELevel.A2L01_Sentinel, EDifficulty.Normal);
            // Collectible 12 goes to slot 0 only.
            progression.GetSlot(0).UnlockCollectible(12);
            progression.SetActiveSlot(1);
            // NUM_SLOTS is one past the last index; the call changes nothing and slot 1 stays
            // active.
            progression.SetActiveSlot(LightFallProgression.NUM_SLOTS);
            Assert.Equal(1, progression.GetActiveSlot());
            Singletons.saveGame.currentProgressionSlot.StartLevel(ELevel.A3L01_The_Ghostfields, EDifficulty.Hard);
            Singletons.saveGame.currentProgressionSlot.UnlockCollectible(13);
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => progression.Save(cb)));

            // Erasing the active slot, as the save slot menu does.
            Singletons.saveGame.currentProgressionSlot.ResetData();
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => progression.Save(cb)));

            // A relaunch leaves only what is on disk, so the checks below read the saved file.
            GameBoot.Relaunch(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            progression = Singletons.saveGame.progression;
            Assert.Equal(LightFallProgression.NUM_SLOTS, progression.GetNumSlots());
            Assert.Equal(1, progression.GetActiveSlot());
            // Slot 0 kept its level and collectible 12. Collectible 13 was never in slot 0, and
            // slot 1's erase held.
            Assert.Equal(ELevel.A2L01_Sentinel, progression.GetSlot(0).maxLevel);
            Assert.True(progression.GetSlot(0).IsCollectibleUnlocked(12));
            Assert.False(progression.GetSlot(0).IsCollectibleUnlocked(13));
            Assert.Equal(ELevel.A0Prologue, progression.GetSlot(1).maxLevel);
            // The erased slot's last played position is back to NONE, checkpoint −1 and time 0.
            AssertLastPlayed(progression.GetSlot(1), ELevel.NONE, -1, 0f);
            Assert.False(progression.GetSlot(1).HasUnlockedAnyCollectible());
            // Slot 2 was never touched and loads with defaults.
            Assert.Equal(ELevel.A0Prologue, progression.GetSlot(2).maxLevel);
        }

        /// <summary>
        /// Builds a version-20 progression file by hand and checks it loads into the current slot
        /// model.
        /// </summary>
        [Fact]
        public void ProgressionOfAnOlderVersionIsRead()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            // Version 20: checkpoint times and difficulties, four unused ints per slot, no completed-story flag.
            const int version = 20;
            MemoryStream payload = new MemoryStream();
            BinaryWriter data = new BinaryWriter(payload);
            // Active slot index, then slot count.
            data.Write(2);
            data.Write(3);
            for (int slot = 0; slot < 3; ++slot)
            {
                // Each slot's max level is A3L02 minus the slot index, so slot 2 gets A3L02 − 2
                // and slot 0 A3L02, as asserted below. Next come difficulty Hard and checkpoint 3
                // for the progress, then the last played level, difficulty and checkpoint.
                data.Write((int)ELevel.A3L02_The_Rogue_Friend - slot);
                data.Write((int)EDifficulty.Hard);
                data.Write(3);
                data.Write((int)ELevel.A2L02_Hautes_Herbes);
                data.Write((int)EDifficulty.Normal);
                data.Write(1);
                // Progress time 95.5, then last played time 12.25, matching the two assertions
                // below.
                data.Write(95.5f);
                data.Write(12.25f);
                // One collectible, with id 40 plus the slot index, so slot 2 unlocks 42 and slot 0
                // unlocks 40.
                data.Write(1);
                data.Write(40 + slot);
                // The version's four unused ints, written only to keep the byte layout.
                data.Write(11);
                data.Write(0);
                data.Write(11);
                data.Write(0);
            }
            // The file carries version 20 in its header and the progression savable's id in its
            // table.
            WriteBufferFile(Path.Combine(world.DataPath, "Progression.dat"), "Progression", version, SaveGame.PROGRESSION_SAVABLE_ID, payload.ToArray());

            GameBoot.EngageMainUser();
            world.Run(2);
            LightFallProgression progression = Singletons.saveGame.progression;
            Assert.Equal(2, progression.GetActiveSlot());
            StoryProgressionData current = Singletons.saveGame.currentProgressionSlot;
            AssertProgress(current, ELevel.A3L02_The_Rogue_Friend - 2, EDifficulty.Hard, 3, 95.5f);
            AssertLastPlayed(current, ELevel.A2L02_Hautes_Herbes, 1, 12.25f);
            Assert.True(current.IsCollectibleUnlocked(42));
            // Version 20 has no completed-story flag, so it loads as false.
            Assert.False(current.completedStory);
            Assert.Equal(ELevel.A3L02_The_Rogue_Friend, progression.GetSlot(0).maxLevel);
            Assert.True(progression.GetSlot(0).IsCollectibleUnlocked(40));
        }

        #endregion

        #region Settings

        /// <summary>
        /// Stores several settings, relaunches, and checks that the engine, audio, menu and screen
        /// show the stored values.
        /// </summary>
        [Fact]
        public void SettingsAreStoredAndAppliedOnTheNextLaunch()
        {
            using var world = new TestWorld();
            // vSync and the screen mode are restored in finally because they persist across tests.
            int vSync = QualitySettings.vSyncCount;
            try
            {
                GameBoot.StartMenuStartup(world);
                GameBoot.EngageMainUser();
                world.Run(2);
                LightFallSettings settings = Singletons.saveGame.settings;
                settings.SetValue(ELightFallSetting.VolumeMusic, 0.25f);
                settings.SetValue(ELightFallSetting.VSync, 2);
                settings.SetValue(ELightFallSetting.MenuScale, 1.5f);
                // The resolution is stored as one int built by ResolutionToBitMask.
                settings.SetValue(ELightFallSetting.Resolution, settings.ResolutionToBitMask(1280, 720));
                settings.SetValue(ELightFallSetting.RefreshRate, 75);
                settings.SetValue(ELightFallSetting.WindowedMode, 1);
                Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => settings.Save(cb)));

                GameBoot.Relaunch(world);
                GameBoot.EngageMainUser();
                // Ten frames give the loaded settings time to be applied.
                world.Run(10);
                Assert.Equal(2, QualitySettings.vSyncCount);
                // The music volume goes to the MasterAudio bus named by MUSIC_VOLUME_CATEGORY.
                Assert.Equal(0.25f, MasterAudio.GrabBusByName(LightFallSettings.MUSIC_VOLUME_CATEGORY).volume);
                Assert.Equal(1.5f, Singletons.menu.scale);
                Assert.Equal(1280, Screen.width);
                Assert.Equal(720, Screen.height);
                Assert.Equal(75, Screen.currentResolution.refreshRate);
                Assert.False(Screen.fullScreen);
                Assert.Equal(new string[0], GameBoot.Errors);
            }
            finally
            {
                QualitySettings.vSyncCount = vSync;
                // Returns to a fixed full-screen mode so that later tests don't start at 1280×720
                // windowed.
                Screen.SetResolution(1920, 1080, true, 60);
            }
        }

        /// <summary>
        /// Sets every int and float setting to a non-default value, writes them, resets, reads them
        /// back at the current version and compares.
        /// </summary>
        [Fact]
        public void EverySettingRoundTripsAtTheCurrentVersion()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            LightFallSettings settings = Singletons.saveGame.settings;

            int x, y;
            // Packing and unpacking a resolution gives back the same width and height.
            settings.ResolutionFromBitMask(settings.ResolutionToBitMask(1920, 1080), out x, out y);
            Assert.Equal((1920, 1080), (x, y));
            // The menu scale has a lower bound: 0.2 comes back as 0.5.
            settings.SetValue(ELightFallSetting.MenuScale, 0.2f);
            Assert.Equal(0.5f, settings.GetFloatValue(ELightFallSetting.MenuScale));

            Dictionary<ELightFallSetting, int> ints = new Dictionary<ELightFallSetting, int>
            {
                { ELightFallSetting.KeyboardLayout, (int)EKeyboardLayoutSetting.Azerty },
                { ELightFallSetting.ControllerLayout, (int)EControllerLayoutSetting.Asian },
                { ELightFallSetting.Language, 2 },
                { ELightFallSetting.VSync, 2 },
                { ELightFallSetting.LastSpeedrunPlayed, 4 },
                { ELightFallSetting.Subtitles, 1 },
                { ELightFallSetting.HasUserSetSubtitles, 1 },
                { ELightFallSetting.Resolution, settings.ResolutionToBitMask(1600, 900) },
                { ELightFallSetting.RefreshRate, 144 },
                { ELightFallSetting.UseDetailedHud, 0 },
                { ELightFallSetting.DisplayGhost, 0 },
                { ELightFallSetting.InvertSprint, 1 },
                { ELightFallSetting.WindowedMode, 1 },
            };
            Dictionary<ELightFallSetting, float> floats = new Dictionary<ELightFallSetting, float>
            {
                { ELightFallSetting.VolumeMaster, 0.5f },
                { ELightFallSetting.VolumeMusic, 0.6f },
                { ELightFallSetting.VolumeSFX, 0.7f },
                { ELightFallSetting.VolumeAmbience, 0.8f },
                { ELightFallSetting.VolumeVO, 0.9f },
                { ELightFallSetting.MenuScale, 1.25f },
                { ELightFallSetting.VibrationShadowCore, 0.1f },
                { ELightFallSetting.VibrationCinematics, 0.2f },
                { ELightFallSetting.VibrationEvents, 0.3f },
                { ELightFallSetting.VibrationOthers, 0.4f },
            };
            foreach (KeyValuePair<ELightFallSetting, int> kv in ints)
            {
                settings.SetValue(kv.Key, kv.Value);
            }
            foreach (KeyValuePair<ELightFallSetting, float> kv in floats)
            {
                settings.SetValue(kv.Key, kv.Value);
            }

            MemoryStream stream = new MemoryStream();
            // Written at the current version, so the Read below follows the same layout.
            settings.Write(new BinaryWriter(stream), SaveGameManager.VERSION);
            // A platform that turns the master volume down has it applied once, by the refresh after the reset.
            PlatformData platform = SupportedPlatforms.GetData();
            // The platform's master volume is only lowered while the reset and refresh run;
            // MasterAudio still reads 0.5 after it is set back to 1.
            platform.masterVolume = 0.5f;
            settings.ResetData();
            settings.RefreshAllVolumes();
            platform.masterVolume = 1f;
            Assert.Equal(0.5f, MasterAudio.MasterVolumeLevel);
            // The reset really ran: InvertSprint, set to 1 above, is 0 again.
            Assert.Equal(0, settings.GetIntValue(ELightFallSetting.InvertSprint));
            stream.Position = 0;
            settings.Read(new BinaryReader(stream), SaveGameManager.VERSION);

            // Read consumed exactly the bytes Write produced.
            Assert.Equal(stream.Length, stream.Position);
            foreach (KeyValuePair<ELightFallSetting, int> kv in ints)
            {
                // Each setting is compared together with its key, so a failure names the setting.
                Assert.Equal((kv.Key, kv.Value), (kv.Key, settings.GetIntValue(kv.Key, true)));
            }
            foreach (KeyValuePair<ELightFallSetting, float> kv in floats)
            {
                Assert.Equal((kv.Key, kv.Value), (kv.Key, settings.GetFloatValue(kv.Key)));
            }
        }

        #endregion

        #region Player stats

        /// <summary>
        /// Checks per-level completions, ghost times and counters across save and load, and that a
        /// new speed-run version drops only the ghost times.
        /// </summary>
        [Fact]
        public void StatsKeepCompletionsAndCountersAndANewSeasonWipesTheGhosts()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            CrossPlatformUser user = GameBoot.EngageMainUser();
            world.Run(2);
            LightFallStatsData stats = Singletons.saveGame.stats;
            // Counted before the lookups so that the entries they add can be measured.
            int entries = stats.GetAllStats().Count;

            LightFallStatsData.LevelSpecificStats level = stats.GetStatsForLevel("A1L01", EDifficulty.Hard);
            // Level names match whatever their case, and the same object comes back.
            Assert.Same(level, stats.GetStatsForLevel("a1l01", EDifficulty.Hard));
            Assert.NotSame(level, stats.GetStatsForLevel("A1L01", EDifficulty.Normal));
            // Each new level and difficulty pair looked up adds one entry, two here.
            Assert.Equal(entries + 2, stats.GetAllStats().Count);
            // A completion with 3 is not deathless; the later one with 0 is, and the story flag
            // set by the first remains.
            level.CompleteLevel(3, true);
            Assert.True(level.WasCompletedInStory());
            Assert.False(level.WasCompletedDeathless());
            level.CompleteLevel(0, false);
            Assert.True(level.WasCompletedInStory());
            Assert.True(level.WasCompletedDeathless());
            level.GetGhost(true).SetCompletionTime(61.5f);
            // Two attacks, one of them on a bush, plus a wall jump; the counters are checked after
            // reloading.
            stats.TrackAttack(EInteractionTarget.Environment_Bush);
            stats.TrackAttack(EInteractionTarget.Enemy_Bat);
            stats.GetBloxStats().AddWallJump();

            // The speed-run version in force when the stats are saved.
            ApplicationData.GetInstance().speedRunVersion = 2;
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => stats.Save(cb)));
            // Loads the stats buffer back into the same stats object, then looks the level up
            // again, because loading may replace the entry objects.
            Func<LightFallStatsData.LevelSpecificStats> reload = () =>
            {
                Assert.Equal(ELoadResult.Success, GameBoot.Await<ELoadResult>(world, cb => SaveGameManager.LoadBufferForUser(user, SaveGame.STATS_BUFFER_NAME, true, cb)));
                return stats.GetStatsForLevel("A1L01", EDifficulty.Hard);
            };

            // Same season: everything comes back.
            level = reload();
            Assert.Equal(61.5f, level.GetBestSpeedRunTime(true));
            Assert.True(level.WasCompletedInStory() && level.WasCompletedDeathless());
            Assert.Equal(2UL, stats.GetBloxStats().GetNumTotalAttacks());
            Assert.Equal(1UL, stats.GetBloxStats().GetNumBushesDestroyed());
            Assert.Equal(1UL, stats.GetBloxStats().GetNumWallJumps());

            // A new season: the ghosts go, the rest stays.
            ApplicationData.GetInstance().speedRunVersion = 3;
            level = reload();
            Assert.Equal(0f, level.GetBestSpeedRunTime(true));
            Assert.True(level.WasCompletedInStory() && level.WasCompletedDeathless());
            Assert.Equal(2UL, stats.GetBloxStats().GetNumTotalAttacks());

            // Resetting the speed run times clears every best time and saves the stats.
            level.GetGhost(false).SetCompletionTime(70f);
            // The file is deleted first so that its return proves the reset saved the stats.
            File.Delete(Path.Combine(world.DataPath, "Stats.dat"));
            Singletons.gameMode.ResetSpeedRunTimes();
            world.Run(1);
            // The best time of 70 set just before is gone as well.
            Assert.Equal(0f, level.GetBestSpeedRunTime(false));
            Assert.True(File.Exists(Path.Combine(world.DataPath, "Stats.dat")));
        }

        /// <summary>
        /// Checks that the stats entry ends with four extra bytes, and that a change to the stats
        /// bytes is refused on load and leaves the stats at defaults.
        /// </summary>
        [Fact]
        public void StatsCarryAChecksumAndAlteredStatsAreRefused()
        {
            using var world = new TestWorld();
            GameBoot.StartMenuStartup(world);
            GameBoot.EngageMainUser();
            world.Run(2);
            LightFallStatsData stats = Singletons.saveGame.stats;
            stats.GetStatsForLevel("A2L01_Sentinel", EDifficulty.Normal).CompleteLevel(0, true);
            stats.GetBloxStats().AddFreeControlTime(12.5f);
            Assert.Equal(ESaveResult.Success, GameBoot.Await<ESaveResult>(world, cb => stats.Save(cb)));

            // The stats' bytes are followed by four more: the checksum.
            string path = Path.Combine(world.DataPath, "Stats.dat");
            byte[] good = File.ReadAllBytes(path);
            long start, count;
            // The stats entry's start and length are found through the save file's table.
            FindEntry(good, SaveGame.STATS_SAVABLE_ID, out start, out count);
            MemoryStream plain = new MemoryStream();
            stats.Write(new BinaryWriter(plain), SaveGameManager.VERSION);
            // The stats' own bytes, written to memory, come to four fewer than the entry's count.
            Assert.Equal(plain.Length + 4, count);

            // Starts from a result that no load reports here, so a missing event fails the
            // comparison. The handler is removed in finally because the event is static.
            Func<ELoadResult> relaunch = () =>
            {
                GameBoot.Relaunch(world);
                ELoadResult result = ELoadResult.BadBufferData;
                Action<ELoadResult> onStats = r => result = r;
                SaveGame.onStatsLoaded += onStats;
                try
                {
                    GameBoot.EngageMainUser();
                    world.Run(2);
                }
                finally
                {
                    SaveGame.onStatsLoaded -= onStats;
                }
                return result;
            };
            Assert.Equal(ELoadResult.Success, relaunch());
            Assert.True(Singletons.saveGame.GetStatsForLevel("A2L01_Sentinel", EDifficulty.Normal).WasCompletedInStory());

            // The last byte of the free-control time changed outside the game: still readable, but refused.
            byte[] altered = (byte[])good.Clone();
            // start + count − 4 skips the checksum; one more back is the last stats byte, and its
            // low bit is flipped.
            altered[start + count - 5] ^= 0x01;
            File.WriteAllBytes(path, altered);
            // The damaged file still parses, but the load reports FileCorrupted.
            Assert.Equal(ELoadResult.FileCorrupted, relaunch());
            // The refused stats are not kept: the completion and the free-control time are back to
            // defaults.
            Assert.False(Singletons.saveGame.GetStatsForLevel("A2L01_Sentinel", EDifficulty.Normal).WasCompletedInStory());
            Assert.Equal(0d, Singletons.saveGame.stats.GetBloxStats().GetTotalFreeControlTime());
        }

        #endregion

        #region Analytics

        /// <summary>
        /// Starts and ends a level, then checks that queued analytics events are sent only while
        /// analytics is enabled, and only once.
        /// </summary>
        [Fact]
        public void AnalyticsEventsStayQueuedUntilTheEngineTakesThem()
        {
            using var world = new TestWorld();
            try
            {
                // The sent-events list is static, so it is cleared at both ends of the test.
                Analytics.sentEvents.Clear();
                GameBoot.StartMenuStartup(world);
                GameBoot.EngageMainUser();
                world.Run(2);
                SaveGame save = Singletons.saveGame;
                // A level's start and end queue the StartLevel and EndLevel events.
                Singletons.startup.isMenuScene = false;
                Singletons.levelManager.levelLoading = ELevel.A1L01;
                Singletons.levelManager.LevelLoaded();
                Singletons.levelManager.hasReachedTheEnd = true;

                // While analytics is disabled, nothing is sent and the events stay queued.
                Analytics.enabled = false;
                save.FireBatchedAnalytics();
                Assert.Empty(Analytics.sentEvents);

                // Once enabled, both events go out in order, under the main user's id, with the
                // level name and checkpoint 0.
                Analytics.enabled = true;
                save.FireBatchedAnalytics();
                Assert.Equal("Player 0", Analytics.userId);
                Assert.Equal(new[] { "StartLevel", "EndLevel" }, Analytics.sentEvents.Select(e => e.Key));
                Assert.Equal("A1L01", Analytics.sentEvents[0].Value["Level"]);
                Assert.Equal(0, Analytics.sentEvents[0].Value["CheckpointId"]);

                // A second call sends nothing more, so the sent events were taken off the queue.
                save.FireBatchedAnalytics();
                Assert.Equal(2, Analytics.sentEvents.Count);
            }
            finally
            {
                // Analytics is enabled again even if an assertion failed.
                Analytics.enabled = true;
                Analytics.sentEvents.Clear();
            }
        }

        #endregion

        #region SaveGameDemo

        /// <summary>
        /// Runs the demo component alone and checks that each of its five slots gets its own 4-byte
        /// entry in one file.
        /// </summary>
        [Fact]
        public void SaveGameDemoSavesItsSlots()
        {
            using var world = new TestWorld();
            // The demo runs without StartMenuStartup, so statics are reset here and the save
            // directory is pointed at the test's data folder.
            GameBoot.ResetProjectStatics();
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = world.DataPath;
            SaveGameDemo demo = world.Add<SaveGameDemo>();
            world.Run(3);
            // isReady and slots are read through reflection by field name.
            Assert.True((bool)Get(demo, "isReady"));
            Array slots = (Array)Get(demo, "slots");
            Assert.Equal(5, slots.Length);
            // Only slot 2's public progression field gets 7; every other slot keeps 0.
            slots.GetValue(2).GetType().GetField("progression").SetValue(slots.GetValue(2), 7);

            demo.SaveAllSlots();
            world.Run(1);

            // The demo's slots are written to testsave.dat.
            byte[] file = File.ReadAllBytes(Path.Combine(world.DataPath, "testsave.dat"));
            // Ids 100 to 104: each entry holds one Int32, 7 for id 102 and 0 for the rest.
            for (ulong id = 100; id < 105; ++id)
            {
                long start, count;
                FindEntry(file, id, out start, out count);
                Assert.Equal(4L, count);
                Assert.Equal(id == 102 ? 7 : 0, BitConverter.ToInt32(file, (int)start));
            }
        }

        #endregion

        /// <summary>
        /// Compares all four progression values as one tuple, so a failure shows every field.
        /// </summary>
        private static void AssertProgress(StoryProgressionData slot, ELevel level, EDifficulty difficulty, int checkpoint, float time)
        {
            ELevel l;
            EDifficulty d;
            int c;
            float t;
            slot.GetProgression(out l, out d, out c, out t);
            Assert.Equal((level, difficulty, checkpoint, time), (l, d, c, t));
        }

        /// <summary>
        /// Compares level, checkpoint and time; the difficulty is read but not checked.
        /// </summary>
        private static void AssertLastPlayed(StoryProgressionData slot, ELevel level, int checkpoint, float time)
        {
            ELevel l;
            EDifficulty d;
            int c;
            float t;
            slot.GetLastPlayed(out l, out d, out c, out t);
            Assert.Equal((level, checkpoint, time), (l, c, t));
        }

        /// <summary>A savable that writes one Int32, as the save-file engine's own demo does.</summary>
        private sealed class OneInt : Savable
        {
            /// <summary>
            /// Buffer name; the save file is named after it.
            /// </summary>
            public const string BUFFER = "Unit";
            /// <summary>
            /// The table key under which this savable's bytes are found.
            /// </summary>
            public const ulong ID = 7UL;

            public int value;

            /// <summary>
            /// The user and the id go to the base constructor; nothing else is stored.
            /// </summary>
            public OneInt(CrossPlatformUser user) : base(user, ID)
            {
            }

            public override string bufferName
            {
                get { return BUFFER; }
            }

            /// <summary>
            /// Four bytes, whatever the version; the tests depend on this size.
            /// </summary>
            public override void Write(BinaryWriter writer, int version)
            {
                writer.Write(value);
            }

            /// <summary>
            /// Reads the one Int32 back whatever the version.
            /// </summary>
            public override void Read(BinaryReader reader, int version)
            {
                value = reader.ReadInt32();
            }

            /// <summary>
            /// Zero is the default after a reset.
            /// </summary>
            public override void ResetData()
            {
                value = 0;
            }
        }

        #region Helpers

        /// <summary>Writes a save file as the save-file engine lays it out, with one savable's bytes.</summary>
        private static void WriteBufferFile(string path, string name, int version, ulong id, byte[] payload)
        {
            // Produces a file with one table entry whose data follows the table directly.
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                WriteBufferHeader(writer, name, version);
                writer.Write(1);
                writer.Write(id);
                // Position is taken after the id has been written; the start and count that follow
                // take 8 bytes each, so the data begins 16 bytes later.
                writer.Write(writer.BaseStream.Position + 16);
                // Cast to long so that the count takes 8 bytes, as the table layout requires.
                writer.Write((long)payload.Length);
                writer.Write(payload);
            }
        }

        /// <summary>Writes a save file's header (name, version, user and date) before its table.</summary>
        private static void WriteBufferHeader(BinaryWriter writer, string name, int version)
        {
            writer.Write(name);
            writer.Write(version);
            // The same user string the main user has, as the first test reads from a real save.
            writer.Write("Player 0");
            // A fixed timestamp in the six-int layout: year, month, day, hour, minute, second.
            foreach (int field in new[] { 2020, 5, 17, 10, 30, 0 })
            {
                writer.Write(field);
            }
        }

        /// <summary>Finds a savable's entry in a save file's table.</summary>
        private static void FindEntry(byte[] file, ulong id, out long start, out long count)
        {
            // Skips the header: the buffer name, the version, the user string and the six date
            // fields.
            BinaryReader reader = new BinaryReader(new MemoryStream(file));
            reader.ReadString();
            reader.ReadInt32();
            reader.ReadString();
            for (int i = 0; i < 6; ++i)
            {
                reader.ReadInt32();
            }
            int entries = reader.ReadInt32();
            // Returns the first entry with a matching id. If none matches, it throws
            // InvalidDataException, so the out values are never left unset.
            for (int i = 0; i < entries; ++i)
            {
                ulong entry = reader.ReadUInt64();
                start = reader.ReadInt64();
                count = reader.ReadInt64();
                if (entry == id)
                {
                    return;
                }
            }
            throw new InvalidDataException("no entry " + id);
        }

        private static object Get(object target, string field)
        {
            // AnyInstance binding flags let the field be private; the value comes back boxed, so
            // callers cast it.
            return target.GetType().GetField(field, GameBoot.AnyInstance).GetValue(target);
        }

        #endregion
    }
}
