/*
 * Checks the news panel, the options, the resolution timeout, the pause menu restart and the
 * collectibles gallery in the same headless world. News tests serve an index, a language table and
 * an atlas from a local server, poll until the news panel reports loaded or the news manager
 * reports a state, and check which paths were requested. Settings tests change values through menu
 * taps or the settings object, run frames so timers can expire, then reset the engine to show what
 * was saved. Global state touched along the way, such as the log event, the screen resolution and
 * the language, is put back before the test ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>News, options, pause menu and the collectibles gallery.</summary>
    public class MenuScreenTests
    {
        [Fact]
        public void NewsFromTheServerBecomeSlidesAndOkOnTheFocusedSlideOpensItsPage()
        {
            using var world = new TestWorld();
            // The index has a version line, a column line and three rows; the row "broken,1" has
            // too few fields and yields no slide, leaving two.
            using var server = NewsServer(
                "file-version,1\nid,img,txt,btn,url\nn1,0,t1,b1,http://news.test/one\nn2,1,t2,b2,http://news.test/two\nbroken,1\n",
                "file-version,1\nid,en\nt1,First news\nt2,Second news\n");
            MainMenu menu = GameBoot.BootToMainMenu(world, newsServer: server.Url);
            MainMenuNewsPanel news = menu.panels[8].GetComponent<MainMenuNewsPanel>();

            // Polls the private isLoaded flag, sleeping 2 ms between steps so the server replies
            // can arrive.
            Assert.True(GameBoot.RunUntil(world, () => GameBoot.GetField<bool>(news, "isLoaded"), 2500, sleepMs: 2));
            List<NewsSlide> slides = GameBoot.GetField<List<NewsSlide>>(news, "newsSlides");
            Assert.Equal(2, slides.Count);
            Assert.Contains(slides, s => s.text.text == "First news");
            Assert.Contains(slides, s => s.text.text == "Second news");
            // Both image indices, 0 and 1, get a sprite cut from the one atlas.
            Assert.All(slides, s => Assert.NotNull(s.image.sprite));
            // The index is fetched first, then the language table, then the atlas, and nothing
            // else.
            Assert.Equal(new[] { "/news/index", "/news/lang", "/news/atlas.png" }, server.Requests.ConvertAll(r => r.Path).ToArray());

            List<string> opened = new List<string>();
            // In the test world an opened URL shows up as a log line with this prefix, so the
            // handler collects the URLs.
            Action<string, LogType> onLog = (text, type) =>
            {
                if (text.StartsWith("Application.OpenURL: ", StringComparison.Ordinal))
                {
                    opened.Add(text.Substring("Application.OpenURL: ".Length));
                }
            };
            UnityEngine.Debug.Logged += onLog;
            try
            {
                // MenuLeft moves the focus from the buttons to the slides; Ok opens the focused
                // slide's link without changing the menu state.
                GameBoot.Tap(world, "MenuLeft");
                GameBoot.Tap(world, "MenuOk");
            }
            finally
            {
                UnityEngine.Debug.Logged -= onLog;
            }

            Assert.Equal(EMainMenuState.None, menu.state);
            int current = GameBoot.GetField<int>(news, "curNewsIndex");
            // The URL opened must be the one of the slide at curNewsIndex, and only that one.
            Assert.Equal(new[] { GameBoot.GetField<List<GameNews>>(news, "newsData")[current].url }, opened.ToArray());
        }

        /// <summary>
        /// Rows: a version of 2 gives ErrorClientOutdated; a misnamed version line, a first column
        /// other than id and an index with no column line each give ErrorGeneric.
        /// </summary>
        [Theory]
        [InlineData("file-version,2\nid,img,txt,btn,url\nn1,0,t1,b1,http://x\n", GameNewsManager.EGameNewsLoadState.ErrorClientOutdated)]
        [InlineData("version,1\nid,img,txt,btn,url\nn1,0,t1,b1,http://x\n", GameNewsManager.EGameNewsLoadState.ErrorGeneric)]
        [InlineData("file-version,1\nkey,img,txt,btn,url\nn1,0,t1,b1,http://x\n", GameNewsManager.EGameNewsLoadState.ErrorGeneric)]
        [InlineData("file-version,1\n", GameNewsManager.EGameNewsLoadState.ErrorGeneric)]
        public void ANewsIndexOfANewerVersionOrAnotherLayoutIsRefused(string index, GameNewsManager.EGameNewsLoadState expected)
        {
            using var world = new TestWorld();
            using var server = NewsServer(index, "file-version,1\nid,en\nt1,First news\n");
            List<GameNewsManager.EGameNewsLoadState> states = new List<GameNewsManager.EGameNewsLoadState>();
            // The callback subscribes before the menu opens, so the first reported state is not
            // missed.
            MainMenu menu = GameBoot.BootToMainMenu(world, () => Singletons.gameNews.onReceivedNews += (list, state) => states.Add(state), server.Url);

            Assert.True(GameBoot.RunUntil(world, () => states.Count > 0, 2500, sleepMs: 2));

            Assert.Equal(new[] { expected }, states.ToArray());
            // A refused index stops the load before the language table and the atlas are asked
            // for.
            Assert.Equal(new[] { "/news/index" }, server.Requests.ConvertAll(r => r.Path).ToArray());
            MainMenuNewsPanel news = menu.panels[8].GetComponent<MainMenuNewsPanel>();
            Assert.False(GameBoot.GetField<bool>(news, "isLoaded"));
            // With no news loaded, MenuLeft leaves the hover on the first button.
            GameBoot.Tap(world, "MenuLeft");
            Assert.True(menu.newGameButtonConfig.mainButtonsList.buttons[0].isHover);
        }

        [Fact]
        public void VolumeLanguageAndLayoutSetInOptionsAreAppliedAndSavedOnLeaving()
        {
            using var world = new TestWorld();
            MainMenu menu = GameBoot.BootToMainMenu(world);
            // Two MenuDowns reach the third button, Options; one more MenuDown puts the hover on
            // the second slider, the music volume.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            Assert.Equal(EMainMenuState.Options, menu.state);
            GameBoot.Tap(world, "MenuDown");
            AudioSlider slider = menu.GetComponentsInChildren<AudioSlider>()[1];
            Assert.True(slider.isHover);
            Assert.Equal(10, slider.GetValue());

            for (int i = 0; i < 5; i++)
            {
                GameBoot.Tap(world, "MenuLeft");
            }
            // The slider runs in steps of a tenth: 10 minus five taps is 5, saved right away as
            // 0.5.
            Assert.Equal(5, slider.GetValue());
            Assert.Equal(0.5f, Singletons.saveGame.settings.GetVolume(LightFallSettings.MUSIC_VOLUME_CATEGORY));

            // The next tab opens on the language list: its entry 2 is French.
            GameBoot.Tap(world, "MenuNextTab");
            GameBoot.Tap(world, "MenuRight");
            GameBoot.Tap(world, "MenuRight");
            // Two tabs on, the controller layout is the second row: its entry 2 is the Asian layout.
            GameBoot.Tap(world, "MenuNextTab");
            GameBoot.Tap(world, "MenuNextTab");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuRight");
            GameBoot.Tap(world, "MenuRight");
            MenuListSelector controllerLayout = menu.GetComponentInChildren<OptionsPanel>().GetComponentsInChildren<MenuListSelector>()[1];
            Assert.Equal("Asian", controllerLayout.label.text);
            // The language is not switched while the options stay open; leaving them with Cancel
            // and 10 frames applies it.
            Assert.Equal(LocalizationUtils.LOC_LANG_ENGLISH, LocalizationUtils.GetLanguage());
            GameBoot.Tap(world, "MenuCancel", 10);

            Assert.Equal(EMainMenuState.None, menu.state);
            // The music bus takes the saved 0.5, compared to three decimal places.
            Assert.Equal(0.5f, DarkTonic.MasterAudio.MasterAudio.GrabBusByName("Music").volume, 3);
            Assert.Equal(LocalizationUtils.LOC_LANG_FRENCH, LocalizationUtils.GetLanguage());
            // The layout label is shown in French once the language changes.
            Assert.Equal("Asiatique", controllerLayout.label.text);
            Assert.Equal(TelmeTra.EJoystickInputLayout.InvertedButtons, Singletons.inputController.GetRawInputQuick().currentJoystickLayout);

            // A new launch starts in English, then takes the saved settings.
            I2.Loc.LocalizationManager.CurrentLanguage = LocalizationUtils.LOC_LANG_ENGLISH;
            Engine.Reset();
            GameBoot.BootToMainMenu(world);
            Assert.Equal(0.5f, Singletons.saveGame.settings.GetVolume(LightFallSettings.MUSIC_VOLUME_CATEGORY));
            Assert.Equal(LocalizationUtils.LOC_LANG_FRENCH, LocalizationUtils.GetLanguage());
            Assert.Equal(TelmeTra.EJoystickInputLayout.InvertedButtons, Singletons.saveGame.settings.GetControllerLayout());
            // The language is put back so later tests start in English.
            I2.Loc.LocalizationManager.CurrentLanguage = LocalizationUtils.LOC_LANG_ENGLISH;
        }

        [Fact]
        public void AnUnconfirmedResolutionRevertsAfterItsTimerAndAConfirmedOneStays()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            LightFallSettings settings = Singletons.saveGame.settings;
            Resolution original = Screen.currentResolution;
            List<Resolution> reported = new List<Resolution>();
            try
            {
                // In windowed mode, a resolution and its revert keep the window.
                settings.SetWindowedMode(true);
                settings.SetResolution(1280, 720);
                // original is the resolution to fall back on; reported.Add records each resolution
                // the timer or the popup settles on.
                settings.ApplyResolutionAndRevertIfNotConfirmed(original, MenuResolutionSelector.RESOLUTION_CHANGE_TIMEOUT, reported.Add);
                world.Run(2);
                Assert.Equal(1280, Screen.width);
                Assert.True(Singletons.menu.IsMenuShown(EMenu.YesNoPopup));

                // At 420 frames the new width holds and nothing is reported; by 490 frames the
                // revert has run, so the timeout falls between the two.
                world.Run(7 * 60);
                Assert.Equal(1280, Screen.width);
                Assert.Empty(reported);
                world.Run(70);

                Assert.Equal(original.width, Screen.width);
                Assert.Equal(original.width, settings.GetResolution().width);
                Assert.False(Singletons.menu.IsMenuShown(EMenu.YesNoPopup));
                Assert.Single(reported);
                Assert.Equal(original.width, reported[0].width);
                Assert.False(Screen.fullScreen);

                settings.SetResolution(1600, 900);
                settings.ApplyResolutionAndRevertIfNotConfirmed(original, MenuResolutionSelector.RESOLUTION_CHANGE_TIMEOUT, reported.Add);
                world.Run(2);
                // Ok on the popup confirms the new resolution, so after 600 more frames it is kept
                // and reported once.
                GameBoot.Tap(world, "MenuOk");
                world.Run(10 * 60);

                Assert.Equal(1600, Screen.width);
                Assert.Equal(1600, settings.GetResolution().width);
                Assert.Equal(2, reported.Count);
                Assert.Equal(1600, reported[1].width);
            }
            finally
            {
                // Puts the screen back to the starting resolution in full screen, whatever the
                // test left behind.
                Screen.SetResolution(original.width, original.height, true, original.refreshRate);
            }
        }

        /// <summary>
        /// Rows: a full run (singleLevel false) keeps its time across the restart, while a
        /// single-level run starts again from 0.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void RestartFromThePauseMenuReloadsTheLevelAndAFullSpeedrunKeepsItsTime(bool singleLevel, bool timeKept)
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, singleLevel, false);
            Singletons.gameMode.StartGame(ELevel.A1L02, null);
            world.Run(240);
            // The timer is resumed by hand, and 60 frames must take it past 0.9.
            Singletons.gameMode.ResumeTimer();
            world.Run(60);

            // The pause menu stops time; the run time is read while paused so it can be compared
            // after the restart.
            Singletons.menu.ShowMainMenu(EMenu.PauseMenu);
            world.Run(2);
            Assert.Equal(0f, Time.timeScale);
            float runTime = Singletons.gameMode.currentRunTime;
            Assert.True(runTime > 0.9f);
            // Two MenuDowns reach the third pause entry, the restart.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            world.Run(240);

            // The restart goes through EmptyScene again before reloading A1L02.
            Assert.Equal(new[] { "EmptyScene", "A1L02", "EmptyScene", "A1L02" }, GameBoot.ScenesSinceBoot.ToArray());
            Assert.Equal(ELevel.A1L02, Singletons.levelManager.currentLevel);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.PauseMenu));
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(timeKept ? runTime : 0f, Singletons.gameMode.currentRunTime);
        }

        [Fact]
        public void GalleryShowsTheUnlockedLoreOfEachLevelAndOpensItsText()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            StoryProgressionData slot = Singletons.saveGame.currentProgressionSlot;
            // Unlocks collectibles 1 and 4 for the counts and tiles checked below.
            slot.UnlockCollectible(1);
            slot.UnlockCollectible(4);

            // The story's lore: 1 and 3 in act 1's second level, then one in the second level of each later act.
            Assert.Equal("2 / 5", Singletons.saveGame.GetCollectibleProgressString(ECollectibleType.Lore));
            // In A1L02 the lore pieces are 1 and 3, and only 1 is unlocked, giving 1 of 2.
            Assert.Equal("1 / 2", Singletons.saveGame.GetCollectibleProgressString(ECollectibleType.Lore, ELevel.A1L02));
            Assert.Equal("0 / 4", Singletons.saveGame.GetCollectibleProgressString(ECollectibleType.SimplePickUp));

            // Three MenuDowns reach the extras button.
            for (int i = 0; i < 3; i++)
            {
                GameBoot.Tap(world, "MenuDown");
            }
            GameBoot.Tap(world, "MenuOk");
            MainMenuSideChildPanel extras = ((MainMenu)Singletons.menu.currentMainMenu).newGameButtonConfig.childPanel;
            // Moves down at most five times, stopping as soon as the collectibles entry has the
            // hover, so the count of enabled entries above it does not matter.
            for (int i = 0; i < 5 && !extras.collectiblesBtn.isHover; i++)
            {
                GameBoot.Tap(world, "MenuDown");
            }
            GameBoot.Tap(world, "MenuOk", 10);

            CollectiblesMenu gallery = (CollectiblesMenu)Singletons.menu.FindShownMenu(EMenu.Collectibles);
            CollectiblesActTile[] tiles = gallery.GetComponentsInChildren<CollectiblesActTile>();
            // The gallery shows one tile per act, four in all.
            Assert.Equal(4, tiles.Length);
            Assert.Equal("Act 1 - First Act", tiles[0].act.text);
            Assert.Equal("Act 1 - Level 2", tiles[0].levels[0].level.text);
            // Act 1 has lore in only one level, so its second level row is hidden.
            Assert.False(tiles[0].levels[1].level.gameObject.activeSelf);
            Animator[] firstAct = tiles[0].levels[0].collectibles;
            // The level row has three slots: piece 1 unlocked, piece 3 locked, and the third slot
            // hidden because the level holds only two pieces.
            Assert.Equal(new[] { true, false, false }, Array.ConvertAll(firstAct, a => a.GetBool("IsUnlocked")));
            Assert.False(firstAct[2].gameObject.activeSelf);
            Assert.True(tiles[1].levels[0].collectibles[0].GetBool("IsUnlocked"));
            Assert.False(tiles[2].levels[0].collectibles[0].GetBool("IsUnlocked"));

            // Ok on the first focused piece, id 1, opens its lore text.
            GameBoot.Tap(world, "MenuOk");
            Assert.Equal(1, gallery.panel.GetCurrentSelection().id);
            Assert.True(Singletons.menu.IsMenuShown(EMenu.LoreCollectiblePopup));
        }

        #region Helpers

        /// <summary>
        /// A news server on 127.0.0.1 (a free port): the news index, the language table and a 636x344 atlas (two
        /// images stacked; only its PNG header is read); anything else is not found.
        /// </summary>
        private static LocalServer NewsServer(string index, string lang)
        {
            // Paths not listed in Files are answered with 404.
            LocalServer server = new LocalServer("/news/") { Status = 404 };
            server.Files["/news/index"] = Encoding.UTF8.GetBytes(index);
            server.Files["/news/lang"] = Encoding.UTF8.GetBytes(lang);
            server.Files["/news/atlas.png"] = PngHeader(636, 344);
            return server;
        }

        private static byte[] PngHeader(int width, int height)
        {
            // The fixed bytes are kept as given; only offsets 16 to 23 are filled, width then
            // height, each most significant byte first: 636 becomes 0, 0, 2, 124 and 344 becomes
            // 0, 0, 1, 88.
            byte[] bytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0 };
            bytes[16] = (byte)(width >> 24);
            bytes[17] = (byte)(width >> 16);
            bytes[18] = (byte)(width >> 8);
            bytes[19] = (byte)width;
            bytes[20] = (byte)(height >> 24);
            bytes[21] = (byte)(height >> 16);
            bytes[22] = (byte)(height >> 8);
            bytes[23] = (byte)height;
            return bytes;
        }

        #endregion
    }
}
