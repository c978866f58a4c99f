/*
 * Drives the game's launch in a TestWorld: GameBoot.Start begins it and BootToMainMenu takes it as
 * far as the main menu. The tests then read Singletons, menus and the list of loaded scenes to
 * check the order and timing of each step. They cover the first-scene loader, the one-time
 * creation of persistent managers, level setup at a saved checkpoint, landing screen success,
 * failure and input capture, and level loading through the empty scene. They also cover the config
 * assets behind the platform and the frame timing. Dispose resets project statics after every
 * test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Boot loader, bootstrap, per-level setup, landing screen, launcher, level loading, platform config.</summary>
    public class LaunchTests : IDisposable
    {
        /// <summary>Leaves no launch behind (the tests that follow start as a fresh process), and the saves folder at its default.</summary>
        public void Dispose()
        {
            // xUnit makes a new instance of the class for each test and disposes it afterwards, so
            // this reset runs after every test.
            GameBoot.ResetProjectStatics();
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = null;
        }

        #region Boot loader

        /// <summary>
        /// FirstSceneLoading hides kickstarterWarning and shows loadingScreen from its first frame,
        /// then requests SplashScreen a single time.
        /// </summary>
        [Fact]
        public void FirstSceneLoaderHidesTheWarningAndLoadsTheSplashOnceOnItsThirdFrame()
        {
            using var world = new TestWorld();
            // Start returns the list that records each scene name as it is loaded.
            List<string> scenes = GameBoot.Start(world);

            world.Run(1);
            FirstSceneLoading loader = UnityEngine.Object.FindObjectOfType<FirstSceneLoading>();
            Assert.False(loader.kickstarterWarning.activeSelf);
            Assert.True(loader.loadingScreen.activeSelf);

            // Updates 1 and 2 wait; the 3rd asks for the splash, loaded at the end of that frame.
            world.Run(2);
            // Three frames in, only FirstScene has been loaded.
            Assert.Equal(new[] { "FirstScene" }, scenes.ToArray());
            world.Run(1);
            // The next frame adds SplashScreen.
            Assert.Equal(new[] { "FirstScene", "SplashScreen" }, scenes.ToArray());
            world.Run(30);
            // Still two scenes after 30 more frames, so the splash is not requested again.
            Assert.Equal(2, scenes.Count);
        }

        #endregion

        #region Bootstrap

        /// <summary>
        /// BootToMainMenu creates the persistent managers and shows the BlackFade, HUD and
        /// Subtitles menus. Loading SplashScreen again runs a new Startup that reuses every one of
        /// them.
        /// </summary>
        [Fact]
        public void BootstrapBuildsThePersistentManagersOncePerLaunch()
        {
            using var world = new TestWorld();
            List<string> scenes = GameBoot.Scenes;
            GameBoot.BootToMainMenu(world);
            // These references are kept so the reload below can be checked for identical
            // instances.
            Startup first = Singletons.startup;
            MenuSystem menu = Singletons.menu;
            GameUpdate gameUpdate = Singletons.gameUpdate;
            GameMode gameMode = Singletons.gameMode;
            Assert.NotNull(Singletons.levelManager);
            Assert.NotNull(Singletons.saveGame);
            Assert.NotNull(Singletons.audio);
            Assert.NotNull(Singletons.musicPlayer);
            Assert.NotNull(Singletons.gameNews);
            Assert.NotNull(Singletons.speedRunProgression);
            Assert.NotNull(Singletons.achievementsManager);
            // Compared with != null so that Unity's overloaded equality also treats a destroyed
            // object as null.
            Assert.True(Singletons.masterAudioObject != null);
            // The Singletons hold the very menu instances that the menu system reports as shown.
            Assert.Same(Singletons.blackFade, menu.FindShownMenu(EMenu.BlackFade));
            Assert.Same(Singletons.hud, menu.FindShownMenu(EMenu.HUD));
            Assert.Same(Singletons.subtitles, menu.FindShownMenu(EMenu.Subtitles));

            // A second Startup (the splash loaded again) sets up its level but builds nothing twice.
            SceneManager.LoadScene("SplashScreen");
            world.Run(10);

            Assert.Equal("SplashScreen", scenes[scenes.Count - 1]);
            // The reload brings a new Startup, while menu, gameUpdate and gameMode remain the
            // instances from the first boot.
            Assert.NotSame(first, Singletons.startup);
            Assert.Same(menu, Singletons.menu);
            Assert.Same(gameUpdate, Singletons.gameUpdate);
            Assert.Same(gameMode, Singletons.gameMode);
            // A single object of each manager type in the scene shows no copy was built.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<GameUpdate>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<MenuSystem>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<LevelManager>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<HUD>());
            // The new Startup still sets up its level, so currentLevel follows the splash.
            Assert.Equal(ELevel.SplashScreen, Singletons.levelManager.currentLevel);
        }

        #endregion

        #region Per-level setup

        /// <summary>
        /// Loading A1L02 at checkpoint 3 places the player and pet in Awake and starts the level
        /// music on the sixth update. The ActWelcome title appears later still.
        /// </summary>
        [Fact]
        public void LevelStartupSpawnsAtTheSavedCheckpointWelcomesThenPlaysTheLevelMusicOnItsSixthUpdate()
        {
            using var world = new TestWorld();
            GameBoot.Start(world);
            MusicPlayer musicPlayer = GameBoot.Prefabs.MusicPlayerPrefab.GetComponent<MusicPlayer>();
            // The prefab's music list gets a single entry named Act1 with two clip loaders.
            musicPlayer.musics = new[] { new MusicPlayer.MusicData { name = "Act1", clipsLoaders = new[] { ScriptableObject.CreateInstance<ResourcesItemLoader>(), ScriptableObject.CreateInstance<ResourcesItemLoader>() } } };
            // The level config's music field is private, so reflection points A1L02 at Act1.
            typeof(LevelConfigData).GetField("music", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ELevelsMap.GetData(ELevel.A1L02), "Act1");
            // 70 frames let the launch settle before a level is loaded.
            world.Run(70);
            GameBoot.AddLevelScene("A1L02", "Act1_Welcome");

            // LoadLevelInfo carries the level and checkpoint id 3.
            GameBoot.LoadLevel(world, () => Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(ELevel.A1L02, 3), false));

            // Set up in Awake: the player at checkpoint 3 (saved) rather than the spawn checkpoint 0, the pet beside it.
            Assert.False(Singletons.startup.isMenuScene);
            Assert.Equal(ELevel.A1L02, Singletons.levelManager.currentLevel);
            // The player lands at (40, 5.5, 0) and the pet at (39, 6, 0), one unit back and half a
            // unit up from the player.
            Assert.Equal(new Vector3(40f, 5.5f, 0f), Singletons.noxController.transform.position);
            Assert.Equal(new Vector3(39f, 6f, 0f), Singletons.petFollower.transform.position);
            Assert.Equal(3, Singletons.noxState.GetActiveCheckpoint().id);
            Assert.Same(Singletons.noxController, Singletons.character);
            Assert.NotNull(Singletons.camera2d);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.ActWelcome));

            world.Run(5);
            // After five updates no music plays yet.
            Assert.Null(Singletons.musicPlayer.playingMusic);
            world.Run(1);
            // The sixth update starts Act1, and the input is in play mode by then.
            Assert.Equal("Act1", Singletons.musicPlayer.playingMusic);
            Assert.True(Singletons.inputController.GetRawInputQuick().IsInPlayMode());

            // The checkpoint spawn, with its welcome title, waits for the landing screen, the save and the spawn delay.
            world.Run(110);
            // 110 frames on, the welcome title is still held back.
            Assert.False(Singletons.menu.IsMenuShown(EMenu.ActWelcome));
            world.Run(20);
            // 20 frames later it is shown.
            Assert.True(Singletons.menu.IsMenuShown(EMenu.ActWelcome));
        }

        #endregion

        #region Landing screen

        /// <summary>
        /// Without Steam the landing screen engages a LocalUser named "Player 0", readies the save,
        /// hides itself, opens the main menu and reports Success to the waiter.
        /// </summary>
        [Fact]
        public void LandingScreenEngagesALocalUserWithoutSteamAndCompletes()
        {
            using var world = new TestWorld();
            GameBoot.Start(world);
            List<LandingScreen.EResult> results = new List<LandingScreen.EResult>();
            // The callback is held until the landing screen completes.
            LandingScreen.WaitForCompletion(results.Add);
            world.Run(10);

            Assert.Equal(new[] { LandingScreen.EResult.Success }, results.ToArray());
            Assert.True(LandingScreen.wasLoaded);
            Assert.IsType<LocalUser>(LandingScreen.loadedUser);
            Assert.Equal("Player 0", LandingScreen.loadedUser.GetDisplayName());
            Assert.True(Singletons.saveGame.isReady);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.LandingScreen));
            Assert.Equal(EMenu.MainMenu, Singletons.menu.currentMainMenu.menuType);

            // Once loaded, a later waiter is answered at once.
            LandingScreen.WaitForCompletion(results.Add);
            // With wasLoaded set, the new waiter is answered at once, without any frame being run.
            Assert.Equal(2, results.Count);
        }

        /// <summary>
        /// A Steam user with an empty persona name fails engagement with cause UserEngagement. The
        /// landing screen stays as the main menu, MainUser becomes null and waiters are not
        /// answered.
        /// </summary>
        [Fact]
        public void LandingScreenShowsTheFailureWhenTheSteamAccountHasNoNameAndStaysUp()
        {
            using var world = new TestWorld();
            SteamAPI.StandInEnabled = true;
            GameBoot.BootToMainMenu(world);
            Assert.IsType<PCSteamUser>(LandingScreen.loadedUser);
            List<LandingScreen.EResult> results = new List<LandingScreen.EResult>();

            // The account loses its name and is signed out: the landing screen engages again, and fails.
            SteamFriends.StandInPersonaName = string.Empty;
            // Disengaging clears wasLoaded, so the landing screen has to engage again.
            CrossPlatformUser.MainUser.DisengagePlayer();
            Assert.False(LandingScreen.wasLoaded);
            LandingScreen screen = (LandingScreen)Singletons.menu.ShowMainMenu(EMenu.LandingScreen, new LandingScreen.Info());
            LandingScreen.WaitForCompletion(results.Add);
            world.Run(40);

            // The failure label names the step that failed.
            Assert.Equal("Failed to load the user data (cause: UserEngagement).", screen.failInfoLabel.text);
            Assert.Same(screen, Singletons.menu.currentMainMenu);
            Assert.Null(CrossPlatformUser.MainUser);
            Assert.False(LandingScreen.wasLoaded);
            // No result is delivered on failure, so results stays empty.
            Assert.Empty(results);
        }

        /// <summary>
        /// While the landing screen is up, presses do not reach listeners below it. After its
        /// engagement delay it closes, and the same press then reaches the listener.
        /// </summary>
        [Fact]
        public void LandingScreenKeepsInputFromEverythingBelowWhileItIsUp()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int oks = 0;
            Action<TelmeTra.SingleButtonInputEvent> onOk = e =>
            {
                if (e.IsButtonDown())
                {
                    oks++;
                }
            };
            // Registered by the string name MenuOk and removed by the same name in finally, so a
            // failed assertion leaves nothing registered.
            TelmeTra.InputController.RegisterToSingleButtonEvent("MenuOk", onOk, 0, 0);
            try
            {
                // Shown again over the main menu, it waits its first engagement delay before completing.
                LandingScreen screen = (LandingScreen)Singletons.menu.ShowMenu(EMenu.LandingScreen, new LandingScreen.Info { goToSplash = false });
                world.Run(2);
                GameBoot.Press(world, "MenuOk");
                // The press made while the screen is up does not reach the listener.
                Assert.Equal(0, oks);
                Assert.True(screen != null);

                world.Run(40);
                Assert.False(Singletons.menu.IsMenuShown(EMenu.LandingScreen));
                GameBoot.Press(world, "MenuOk");
                // Once the screen has closed, the same press is heard.
                Assert.Equal(1, oks);
            }
            finally
            {
                TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuOk", onOk);
            }
        }

        #endregion

        #region Launcher

        /// <summary>Sees, in the splash scene's first Start pass, which main menu the launchers opened.</summary>
        private sealed class LauncherProbe : MonoBehaviour
        {
            /// <summary>
            /// Static, so the test can read what the probe's Start wrote.
            /// </summary>
            public static EMenu seen;

            private void Start()
            {
                // Unset when no main menu is shown yet.
                seen = Singletons.menu.currentMainMenu != null ? Singletons.menu.currentMainMenu.menuType : EMenu.Unset;
            }
        }

        /// <summary>
        /// The launcher shows the landing screen first, as seen from the splash scene's first Start
        /// pass, then replaces it with the main menu once it completes. One MainMenu remains and no
        /// LandingScreen.
        /// </summary>
        [Fact]
        public void LauncherShowsTheLandingScreenThenTheMainMenuOnceItCompletes()
        {
            using var world = new TestWorld();
            GameBoot.Start(world);
            // The builder is wrapped rather than replaced, so the splash is still built as usual
            // with the probe added.
            Action<string> build = Engine.SceneBuilder;
            Engine.SceneBuilder = name =>
            {
                build(name);
                if (name == "SplashScreen")
                {
                    new GameObject("Probe").AddComponent<LauncherProbe>();
                }
            };
            // seen is static, so it is reset before the run to drop any earlier value.
            LauncherProbe.seen = EMenu.Unset;
            world.Run(10);

            Assert.Equal(EMenu.LandingScreen, LauncherProbe.seen);
            Assert.Equal(EMenu.MainMenu, Singletons.menu.currentMainMenu.menuType);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<MainMenu>());
            Assert.Null(UnityEngine.Object.FindObjectOfType<LandingScreen>());
        }

        #endregion

        #region Level loading

        /// <summary>
        /// LoadNextLevel fades, calls the fade callback once and shows the loading screen. It then
        /// loads EMPTY_SCENE before A1L02, keeps checkpoint 3 in loadData and hides the loading
        /// screen.
        /// </summary>
        [Fact]
        public void LoadNextLevelFadesShowsTheLoadingScreenAndLoadsTheLevelThroughTheEmptyScene()
        {
            using var world = new TestWorld();
            List<string> scenes = GameBoot.Scenes;
            GameBoot.BootToMainMenu(world);
            // Cleared so only the scenes from this load are recorded.
            scenes.Clear();
            int faded = 0;
            Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(ELevel.A1L02, 3), false, () => faded++);

            world.Run(70);
            Assert.Equal(1, faded);
            Assert.True(Singletons.menu.IsMenuShown(EMenu.LoadingScreen));
            world.Run(60);

            // The empty scene comes first, then the level.
            Assert.Equal(new[] { LevelManager.EMPTY_SCENE, "A1L02" }, scenes.ToArray());
            Assert.Equal("A1L02", SceneManager.GetActiveScene().name);
            Assert.Equal(ELevel.A1L02, LevelManager.FindCurrentLevel());
            Assert.Equal(3, Singletons.levelManager.loadData.checkpointId);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.LoadingScreen));
            // The callback is still at 1 after the level is in, so it ran only the one time for
            // this load.
            Assert.Equal(1, faded);
        }

        /// <summary>
        /// Setting hasReachedTheEnd raises onReachedLevelEnd on the first set but not the second,
        /// until LevelLoaded re-arms it. In the speedrun mode set here, loading a level shows the
        /// score screen.
        /// </summary>
        [Fact]
        public void SingleLevelSpeedrunShowsTheScoreScreenAndTheLevelEndIsRaisedOncePerLevel()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int ends = 0;
            Action onEnd = () => ends++;
            LevelManager.onReachedLevelEnd += onEnd;
            try
            {
                Singletons.levelManager.hasReachedTheEnd = true;
                // The second set leaves the count at 1.
                Singletons.levelManager.hasReachedTheEnd = true;
                Assert.Equal(1, ends);
                // LevelLoaded re-arms the event, so the next set raises it again.
                Singletons.levelManager.LevelLoaded();
                Singletons.levelManager.hasReachedTheEnd = true;
                Assert.Equal(2, ends);
            }
            finally
            {
                LevelManager.onReachedLevelEnd -= onEnd;
            }

            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            // With that game mode set, the load ends on SpeedrunScoreScreen as the main menu.
            Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(ELevel.SplashScreen), true);
            world.Run(70);
            Assert.Equal(EMenu.SpeedrunScoreScreen, Singletons.menu.currentMainMenu.menuType);

            // GetSceneNameFromPath drops folders split by either kind of slash and a trailing
            // .unity, and it gives an empty string for null.
            Assert.Equal("Level1", LevelManager.GetSceneNameFromPath("A/B/Level1.unity"));
            Assert.Equal("Level1", LevelManager.GetSceneNameFromPath("A\\Level1"));
            Assert.Equal(string.Empty, LevelManager.GetSceneNameFromPath(null));
        }

        #endregion

        #region Platform and app configuration

        [Fact]
        public void PlatformAndAppConfigurationComeFromTheConfigAssets()
        {
            using var world = new TestWorld();
            GameBoot.Start(world);
            ApplicationData app = ApplicationData.GetInstance();
            app.fixedDeltaTime = 0.01f;
            app.maxDeltaTime = 0.05f;
            SupportedPlatforms.GetData().targetFps = 30;
            // s_IsModUpToDate is private and static; it is cleared here and in finally so
            // FIXED_DELTA_TIME_MODIFIER is computed from this test's values.
            FieldInfo modifierIsUpToDate = typeof(ApplicationData).GetField("s_IsModUpToDate", BindingFlags.Static | BindingFlags.NonPublic);
            modifierIsUpToDate.SetValue(null, false);
            try
            {
                world.Run(70);

                // Windows builds take the Steam platform, which adds the SteamManager object; the landing screen applies
                // the frame timing of the config assets.
                Assert.IsType<SteamPlatform>(Singletons.platformManager.platform);
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<SteamManager>());
                Assert.Equal(0.01f, Time.fixedDeltaTime);
                Assert.Equal(0.05f, Time.maximumDeltaTime);
                Assert.Equal(30, Application.targetFrameRate);
                // The modifier is a float result, so it is compared to five decimal places.
                Assert.Equal(0.5f, ApplicationData.FIXED_DELTA_TIME_MODIFIER, 5);

                Assert.True(ApplicationData.IsAsianLayoutLanguage("Japanese"));
                Assert.False(ApplicationData.IsAsianLayoutLanguage("English"));
                // A platform with no entry of its own takes the first entry's data.
                Assert.Same(SupportedPlatforms.GetAllPlatforms()[0], SupportedPlatforms.GetData(RuntimePlatform.PS4));
            }
            finally
            {
                modifierIsUpToDate.SetValue(null, false);
                // -1 returns Unity's target frame rate to the platform default.
                Application.targetFrameRate = -1;
            }
        }

        #endregion
    }
}
