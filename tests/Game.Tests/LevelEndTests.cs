using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Level completion and chaining to the next level (with the outro at a level end).</summary>
    public class LevelEndTests : IDisposable
    {
        public void Dispose()
        {
            GameplayStage.Cleanup();
        }

        [Fact]
        public void StoryLevelEndPlaysTheOutroThenLoadsTheNextLevel()
        {
            using var world = new TestWorld();
            using var scenes = new GameplayStage.SceneLog();
            SaveGame save = BootLevel(world, ELevel.A1L01, speedRun: false);
            GameplayStage.VideoUtils();
            GameplayStage.VideoClipAt(SupportedPlatforms.GetData().videoFolder + "A1L01_Outro", 3.0);
            GameplayStage.Cinematics(new CinematicConfig { level = ELevel.A1L01, videoFileName = "A1L01_Outro", voKey = "Outro", voDelay = 0.5f });
            GameplayStage.LevelVoiceOver(ELevel.A1L01, GameplayStage.Sequence("Outro", ("VO_Outro_1", 2, 1f)));
            LoadLevelOnContact exit = GameplayStage.Placed<LoadLevelOnContact>("LevelEnd", e =>
            {
                e.toLoad = ELevel.A1L02;
                e.outroDelay = 0.5f;
                e.allowSkippingOutro = false;
            });
            var subtitles = new List<string>();
            Singletons.voiceOverPlayer.onShowText += (narrator, key) => subtitles.Add(key);
            world.Run(1);
            Alive();
            scenes.Loaded.Clear();

            GameplayStage.Contact(exit.gameObject, GameplayStage.Body("Rock", "Untagged"), true);
            Assert.False(Singletons.levelManager.hasReachedTheEnd);
            GameplayStage.Contact(exit.gameObject, GameplayStage.Body("Player", "Player"), true);

            // The end is reached at once: progression moves on, control is locked and the timer paused.
            Assert.True(Singletons.levelManager.hasReachedTheEnd);
            Assert.Equal(ELevel.A1L02, save.currentProgressionSlot.maxLevel);
            Assert.Contains(PreventNoxControlSource.LevelOutro, ControlBlockers());
            Assert.False(Singletons.gameMode.IsTimerRunning());
            Assert.False(exit.gameObject.activeSelf);

            // After the delay and the fade, the outro video plays in its scene, with its voice-over.
            world.Run(90);
            Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "VideoPlayer" }, scenes.Loaded);
            Assert.True(Singletons.videoPlayer.IsPlaying());
            world.Run(60);
            Assert.Contains("VO_Outro_1", subtitles);

            // When the video ends, the next level is loaded and control is handed back.
            world.Run(240);
            Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "VideoPlayer", LevelManager.EMPTY_SCENE, "A1L02" }, scenes.Loaded);
            Assert.Equal(ELevel.A1L02, Singletons.levelManager.loadData.level);
            Assert.DoesNotContain(PreventNoxControlSource.LevelOutro, ControlBlockers());
            Assert.False(Singletons.videoPlayer.IsPlayingOrReadying());
        }

        [Fact]
        public void HoldingSkipDuringTheOutroLoadsTheNextLevelAtOnce()
        {
            using var world = new TestWorld();
            using var scenes = new GameplayStage.SceneLog();
            BootLevel(world, ELevel.A1L01, speedRun: false);
            GameplayStage.VideoUtils();
            GameplayStage.VideoClipAt(SupportedPlatforms.GetData().videoFolder + "A1L01_Outro", 20.0);
            GameplayStage.Cinematics(new CinematicConfig { level = ELevel.A1L01, videoFileName = "A1L01_Outro", voKey = "Outro", voDelay = 0.5f });
            GameplayStage.LevelVoiceOver(ELevel.A1L01, GameplayStage.Sequence("Outro", ("VO_Outro_1", 2, 10f)));
            GameplayStage.Skipper();
            LoadLevelOnContact exit = GameplayStage.Placed<LoadLevelOnContact>("LevelEnd", e => e.toLoad = ELevel.A1L02);
            int skips = 0;
            Singletons.cinematicPlayer.onSkip += () => skips++;
            world.Run(1);
            Alive();
            scenes.Loaded.Clear();

            exit.Activate();
            world.Run(120);
            Assert.True(Singletons.videoPlayer.IsPlaying());
            Assert.True(Singletons.menu.IsMenuShown(EMenu.CinematicSkipper));

            InputSource.Press("MenuOk");
            world.Run(150);
            InputSource.Release("MenuOk");
            Assert.Equal(1, skips);
            Assert.Equal(string.Empty, Singletons.voiceOverPlayer.currentSequence);
            world.Run(120);

            // Well before the 20 s video would end, the next level is loaded and the video stopped.
            Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "VideoPlayer", LevelManager.EMPTY_SCENE, "A1L02" }, scenes.Loaded);
            Assert.False(Singletons.videoPlayer.IsPlayingOrReadying());
            Assert.False(Singletons.menu.IsMenuShown(EMenu.CinematicSkipper));
        }

        [Fact]
        public void SpeedrunLevelEndMovesOnAtOnceAndOnlyOnce()
        {
            using var world = new TestWorld();
            using var scenes = new GameplayStage.SceneLog();
            SaveGame save = BootLevel(world, ELevel.A1L01, speedRun: true);
            LoadLevelOnContact exit = GameplayStage.Placed<LoadLevelOnContact>("LevelEnd", e => e.toLoad = ELevel.A1L02);
            LoadLevelOnContact other = GameplayStage.Placed<LoadLevelOnContact>("OtherEnd", e => e.toLoad = ELevel.A1L03);
            world.Run(1);
            scenes.Loaded.Clear();

            // Not while the player is dead (as it is until spawned).
            exit.Activate();
            Assert.False(Singletons.levelManager.hasReachedTheEnd);
            Alive();
            exit.Activate();
            other.Activate();
            Assert.True(Singletons.levelManager.hasReachedTheEnd);
            Assert.Equal(ELevel.A1L02, Singletons.levelManager.nextLevel);
            world.Run(120);

            // No outro: straight to the next speedrun level; a speedrun does not move the story on.
            Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "A1L02" }, scenes.Loaded);
            Assert.Equal(ELevel.A1L01, save.currentProgressionSlot.maxLevel);
        }

        /// <summary>
        /// A level as Startup sets one up: the managers, the level's camera and (blank) player controller, then the
        /// level manager told the level is loaded.
        /// </summary>
        private static SaveGame BootLevel(TestWorld world, ELevel level, bool speedRun)
        {
            GameplayStage.LoadScene(level.ToString(), world);
            GameplayStage.Core();
            GameplayStage.Input();
            GameplayStage.Audio();
            GameplayStage.Voice();
            GameplayStage.Levels();
            GameplayStage.Menus();
            GameplayStage.Mode(EDifficulty.Normal, false);
            SaveGame save = GameplayStage.Save(world);
            if (speedRun)
            {
                // A full run (not a single level) reads the HUD setting from the loaded save.
                Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, false);
            }
            GameplayStage.Refresher();
            GameplayStage.FreshCinematicPlayer();
            GameplayStage.Camera();
            GameplayStage.PlayerController();
            GameplayStage.PlayerState();
            Singletons.gameMode.InitGameModePerLevel(null);
            Singletons.levelManager.LevelLoaded();
            Assert.Equal(level, Singletons.levelManager.currentLevel);
            return save;
        }

        /// <summary>The player's state as after its spawn (the player itself is a blank placeholder here).</summary>
        private static void Alive()
        {
            Singletons.noxState.isDead = false;
            Singletons.noxState.isSpawned = true;
        }

        private static List<PreventNoxControlSource> ControlBlockers()
        {
            return (List<PreventNoxControlSource>)typeof(NoxCharacterController)
                .GetField("controlBlockers", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Singletons.noxController);
        }
    }
}
