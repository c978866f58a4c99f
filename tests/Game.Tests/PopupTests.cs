/*
 * Boots the game to its main menu in a stepped test world, opens popups, overlays, HUD parts and
 * end screens through the menu singleton, and drives them with simulated button presses. Each test
 * checks what the menus report through their callbacks and whether they are still shown after the
 * presses. Most tests run one frame after showing a menu before pressing anything. xUnit creates a
 * new instance for every test and disposes it afterwards, so Dispose resets the project statics
 * and the save directory between tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Generic popups and overlays, the HUD, and the end screens, shown through the booted menu system.</summary>
    public class PopupTests : IDisposable
    {
        /// <summary>Leaves no launch behind (the tests that follow start as a fresh process), and the saves folder at its default.</summary>
        public void Dispose()
        {
            GameBoot.ResetProjectStatics();
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = null;
        }

        #region Popups and overlays

        [Fact]
        public void YesNoPopupAnswersOnceWithOkAndKeepsThePressFromTheMenuBelow()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int below = 0;
            // Only the down edge is counted, so each press reaching this handler adds at most one.
            Action<TelmeTra.SingleButtonInputEvent> onBelow = e =>
            {
                if (e.IsButtonDown())
                {
                    below++;
                }
            };
            // Registered before the popup, it ranks between the popup and the main menu.
            TelmeTra.InputController.RegisterToSingleButtonEvent("MenuOk", onBelow, 0, 0);
            try
            {
                List<bool> answers = new List<bool>();
                YesNoPopup popup = (YesNoPopup)Singletons.menu.ShowMenu(EMenu.YesNoPopup, new YesNoPopup.Info { callback = answers.Add });
                world.Run(1);
                // The first OK is taken by the popup, which answers true and closes; the second
                // then reaches the handler below, so there is one answer and below ends at 1.
                GameBoot.Press(world, "MenuOk");
                GameBoot.Press(world, "MenuOk");

                Assert.Equal(new[] { true }, answers.ToArray());
                Assert.False(Singletons.menu.IsMenuShown(EMenu.YesNoPopup));
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // so this asserts that the popup object was destroyed.
                Assert.False(popup != null);
                Assert.Equal(1, below);
            }
            finally
            {
                // The input controller is static, so the handler is removed even when an assertion
                // fails, keeping it out of later tests.
                TelmeTra.InputController.UnregisterFromSingleButtonEvent("MenuOk", onBelow);
            }
        }

        [Fact]
        public void YesNoPopupAnswersNoOnCancelOrCloseAndNeverTwice()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            List<bool> answers = new List<bool>();
            Singletons.menu.ShowMenu(EMenu.YesNoPopup, new YesNoPopup.Info { callback = answers.Add });
            world.Run(1);
            // Cancel answers false.
            GameBoot.Press(world, "MenuCancel");
            Assert.Equal(new[] { false }, answers.ToArray());

            YesNoPopup popup = (YesNoPopup)Singletons.menu.ShowMenu(EMenu.YesNoPopup, new YesNoPopup.Info { callback = answers.Add });
            int subscribed = 0;
            popup.onSelection += yes => subscribed++;
            world.Run(1);
            // The second Close must not answer again: the callback list gets exactly one more
            // false and the onSelection subscriber runs once.
            popup.Close();
            popup.Close();
            Assert.Equal(new[] { false, false }, answers.ToArray());
            Assert.Equal(1, subscribed);
        }

        [Fact]
        public void ListSelectionPopupReturnsTheChosenIndexOrMinusOneOnCancel()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            List<int> picks = new List<int>();

            ListSelectionPopup.Info info = new ListSelectionPopup.Info { callback = picks.Add };
            info.items.Add(new ListSelectionPopup.Item("Quick run"));
            info.items.Add(new ListSelectionPopup.Item("Race a ghost"));
            ListSelectionPopup popup = (ListSelectionPopup)Singletons.menu.ShowMenu(EMenu.ListSelectionPopup, info);
            // Passing true also returns buttons on inactive objects, which is how the unused third
            // button is found.
            ListSelectionButton[] buttons = popup.GetComponentsInChildren<ListSelectionButton>(true);
            Assert.Equal("Race a ghost", buttons[1].text);
            // With two items, the popup's third button is hidden.
            Assert.False(buttons[2].gameObject.activeSelf);
            world.Run(1);
            GameBoot.Press(world, "MenuCancel");
            // The second cancel arrives after the popup has closed and adds nothing, leaving a
            // single -1.
            GameBoot.Press(world, "MenuCancel");
            Assert.Equal(new[] { -1 }, picks.ToArray());
            Assert.False(Singletons.menu.IsMenuShown(EMenu.ListSelectionPopup));

            // OK picks the highlighted entry, the first one.
            info = new ListSelectionPopup.Info { callback = picks.Add };
            info.items.Add(new ListSelectionPopup.Item("Export a ghost"));
            Singletons.menu.ShowMenu(EMenu.ListSelectionPopup, info);
            world.Run(1);
            GameBoot.Press(world, "MenuOk");
            Assert.Equal(new[] { -1, 0 }, picks.ToArray());

            // Nothing to list: it closes at once with -1.
            Singletons.menu.ShowMenu(EMenu.ListSelectionPopup, new ListSelectionPopup.Info { callback = picks.Add });
            // No frame is run here: the -1 is already recorded when ShowMenu returns.
            Assert.Equal(new[] { -1, 0, -1 }, picks.ToArray());
        }

        [Fact]
        public void InfoSpinnerAndDownloadPopupsDismissBlockAndCloseThemselves()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int dismissed = 0;
            Singletons.menu.ShowMenu(EMenu.InfoPopup, new InfoPopup.Info { text = "Saved", callback = () => dismissed++ });
            world.Run(1);
            GameBoot.Press(world, "MenuOk");
            // OK dismisses the popup and calls back once; the cancel after it finds the popup gone
            // and does not call back again.
            GameBoot.Press(world, "MenuCancel");
            Assert.Equal(1, dismissed);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.InfoPopup));

            // The spinner swallows every press while shown; a popup under it never gets the OK.
            Singletons.menu.ShowMenu(EMenu.InfoPopup, new InfoPopup.Info { callback = () => dismissed++ });
            world.Run(1);
            AbstractMenu spinner = Singletons.menu.ShowMenu(EMenu.SpinnerPopup);
            world.Run(1);
            // This OK goes to the spinner, so dismissed stays at 1.
            GameBoot.Press(world, "MenuOk");
            Assert.Equal(1, dismissed);
            Singletons.menu.HideMenu(spinner);
            world.Run(1);
            // With the spinner hidden, the same button now reaches the info popup underneath and
            // dismisses it.
            GameBoot.Press(world, "MenuOk");
            Assert.Equal(2, dismissed);

            // With no download to follow, the download popup closes itself.
            Singletons.menu.ShowMenu(EMenu.DownloadPopup, new DownloadPopup.Info());
            // The popup is expected to be gone within two frames of being shown.
            world.Run(2);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.DownloadPopup));
        }

        [Fact]
        public void OverlaysFadeAndHideThemselvesOnTime()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);

            // The black fade reports once when opaque, and at once when already there.
            int opaque = 0, transparent = 0;
            // The 0.5 fade has not finished after 20 steps but has after 40, and its callback has
            // run once.
            Singletons.blackFade.FadeToOpaque(0.5f, () => opaque++);
            world.Run(20);
            Assert.Equal(0, opaque);
            world.Run(20);
            Assert.Equal(1, opaque);
            Assert.Equal(1f, Singletons.blackFade.sprite.color.a);
            // Already opaque, this overload calls back before any frame is run.
            Singletons.blackFade.FadeToOpaque(() => opaque++);
            Assert.Equal(2, opaque);
            Singletons.blackFade.FadeToTransparent(0.5f, () => transparent++);
            world.Run(40);
            Assert.Equal(1, transparent);
            // A finished fade to transparent deactivates the fade sprite's object.
            Assert.False(Singletons.blackFade.sprite.gameObject.activeSelf);

            // The chapter title hides after its display time; the boss vignette half a second after Hide.
            ActWelcomeMenu welcome = (ActWelcomeMenu)Singletons.menu.ShowMenu(EMenu.ActWelcome, new ActWelcomeMenu.Info { messageLocKey = string.Empty });
            Assert.Equal(string.Empty, welcome.actName.text);
            GameObject vignettePrefab = (GameObject)Resources.Load(EMenu.BossVignette.GetPath());
            if (vignettePrefab.GetComponent<Animator>() == null)
            {
                // The start's placeholder lacks the animator the real prefab fades with.
                vignettePrefab.AddComponent<Animator>();
            }
            BossVignette vignette = (BossVignette)Singletons.menu.ShowMenu(EMenu.BossVignette);
            world.Run(1);
            vignette.Show();
            vignette.Hide();
            // After these 35 steps the vignette, hidden half a second after Hide, is gone while
            // the act title is still shown; 150 more steps pass the title's display time.
            world.Run(35);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.BossVignette));
            Assert.True(Singletons.menu.IsMenuShown(EMenu.ActWelcome));
            world.Run(150);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.ActWelcome));

            // The input blocker is see-through.
            BlockerScreen blocker = (BlockerScreen)Singletons.menu.ShowMenu(EMenu.Blocker);
            world.Run(1);
            Assert.Equal(0f, blocker.blockerImage.color.a);
        }

        [Fact]
        public void LevelCircleFadeDarkensWithThePlayersDepthBetweenItsPoints()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            ((GameObject)Resources.Load(EMenu.CircleFadeMenu_Level41.GetPath())).GetComponent<CircleFadeMenu_Level41>().clearestFade = 1f;
            GameBoot.AddLevelScene("A4L01_Giant_Mouth", string.Empty);
            GameBoot.LoadLevel(world, () => Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(ELevel.A4L01_Giant_Mouth, 3), false));

            // The player stands at y 5.5 (checkpoint 3), 45% of the way down from the top point to the bottom one.
            CircleFadeMenuSpawner spawner = world.Add<CircleFadeMenuSpawner>();
            spawner.topPoint = new GameObject("Top");
            spawner.topPoint.transform.position = new Vector3(0f, 10f, 0f);
            // The bottom point stays at the origin, so the span is y 0 to 10 and the player at 5.5
            // gives an offset of 5.5 / 10 = 0.55.
            spawner.bottomPoint = new GameObject("Bottom");
            world.Run(2);
            CircleFadeMenu_Level41 fade = (CircleFadeMenu_Level41)Singletons.menu.FindShownMenu(EMenu.CircleFadeMenu_Level41);
            Assert.Equal(0.55f, fade.circleFade._Offset, 4);

            // With the top point at 5 the player is above the whole span and the offset is clamped
            // to 1.
            spawner.topPoint.transform.position = new Vector3(0f, 5f, 0f);
            world.Run(1);
            Assert.Equal(1f, fade.circleFade._Offset);
            // Both points above the player put it below the bottom point, which clamps the offset
            // to 0.
            spawner.bottomPoint.transform.position = new Vector3(0f, 6f, 0f);
            spawner.topPoint.transform.position = new Vector3(0f, 8f, 0f);
            world.Run(1);
            Assert.Equal(0f, fade.circleFade._Offset);

            // The menu lasts as long as its spawner.
            UnityEngine.Object.Destroy(spawner.gameObject);
            // One frame after the spawner is destroyed, the menu is no longer shown.
            world.Run(1);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.CircleFadeMenu_Level41));
        }

        #endregion

        #region HUD

        [Fact]
        public void HudShowsTheRunTimerAndTheSelfGhostLabelInASpeedrunLevel()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            HUD hud = Singletons.hud;
            // Outside a level the speedrun container starts hidden.
            Assert.False(hud.speedrunContainer.activeSelf);
            GameBoot.AddLevelScene("A1L02", string.Empty);

            // The mode is set before StartGame so the level loads in it.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            GameBoot.LoadLevel(world, () => Singletons.gameMode.StartGame(ELevel.A1L02, null));

            Assert.False(Singletons.startup.isMenuScene);
            Assert.True(hud.speedrunContainer.activeSelf);
            Assert.Equal(LocalizationUtils.LocalizeString("SpeedRun_SelfGhost"), hud.rivalUserLabel.text);
            Assert.Equal("0%", hud.levelPctLabel.text);
            Assert.True(hud.levelNameLabel.gameObject.activeSelf);
            // No rival user info is shown against the player's own ghost, and a ghost object
            // exists.
            Assert.False(hud.IsDisplayingUserInfo());
            Assert.NotNull(Singletons.ghost);

            // The timer stays up while any caller still shows it.
            hud.ShowTimer("Boss");
            // Releasing DEFAULT leaves the container active while Boss still shows the timer;
            // releasing Boss as well hides it.
            hud.HideTimer("DEFAULT");
            Assert.True(hud.speedrunContainer.activeSelf);
            hud.HideTimer("Boss");
            Assert.False(hud.speedrunContainer.activeSelf);

            // The elapsed time is shown while the run's timer runs.
            Singletons.gameMode.ResumeTimer();
            world.Run(60);
            // After 60 steps the label matches the mode's elapsed string and is no longer the zero
            // time.
            Assert.Equal(Singletons.gameMode.elapsedTimeString, hud.timeLabel.text);
            Assert.NotEqual(LightfallUtilities.FormatMs(0f, true, false), hud.timeLabel.text);
        }

        [Fact]
        public void HudNotificationsAreCountedOffAndAHeldPromptFiresOnce()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            HUD hud = Singletons.hud;
            int opened = 0;

            // Two blockers need two allows; while blocked nothing shows.
            hud.SetNotificationAllowed(false);
            hud.SetNotificationAllowed(false);
            // After two blocks and one allow a block remains, so this notification is not made
            // visible.
            hud.SetNotificationAllowed(true);
            hud.ShowNotification(0f, "MenuOk", HUD.ENotificationMode.SkipAnimation, () => opened++);
            Assert.False(hud.notifAnim.GetBool("IsVisible"));
            // These further allows lift the remaining block before the prompt below is shown.
            hud.SetNotificationAllowed(true);
            hud.SetNotificationAllowed(true);

            // A prompt (in play, as over a cinematic) fires once its button is held for the hold time, then closes.
            Singletons.inputController.GetRawInputQuick().EnablePlayMode();
            hud.AllowSkippingAnimation(() => opened++);
            Assert.True(hud.notifAnim.GetBool("IsVisible"));
            Assert.Equal("Keyboard", hud.notifInput.GetComponent<UnityEngine.UI.Image>().sprite.name);
            Rewired.InputSource.Press(EInput.ROTOBLOX);
            // The button is held for 90 steps, past the hold time, then released; five more steps
            // let the prompt close, and exactly one callback has run in all.
            world.Run(90);
            Rewired.InputSource.Release(EInput.ROTOBLOX);
            world.Run(5);
            Assert.Equal(1, opened);
            Assert.False(hud.notifAnim.GetBool("IsVisible"));

            // Collectible notices are held back in a speedrun.
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            hud.ShowNotification(4f, EInput.ROTOBLOX, HUD.ENotificationMode.CollectibleUnlocked, () => opened++);
            Assert.False(hud.notifAnim.GetBool("IsVisible"));
        }

        #endregion

        #region End screens

        [Fact]
        public void SpeedrunEndScreenNamesANewBestAndAnyButtonReturnsToTheMainMenu()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
            // 61.5 s against a previous best of 70 s is a new best; times read as minutes, seconds
            // and milliseconds, so 61.5 shows as 01:01.500.
            GameMode.FinishSpeedRunLevel(ELevel.A1L02, 61.5f, 70f);

            SpeedrunEndMenu end = (SpeedrunEndMenu)Singletons.menu.ShowMainMenu(EMenu.SpeedRunEnd);
            Assert.Equal("New Best Time: 01:01.500", end.endScreenTitle.text);
            Assert.Equal("Previous best: 01:10.000", end.endScreenBestTime.text);
            Assert.True(end.speedrunContainer.activeSelf);
            Assert.False(end.storyContainer.activeSelf);

            // 75 s is slower than the 70 s best, so the title shows only the time.
            GameMode.FinishSpeedRunLevel(ELevel.A1L02, 75f, 70f);
            SpeedrunEndMenu slower = (SpeedrunEndMenu)Singletons.menu.ShowMainMenu(EMenu.SpeedRunEnd);
            Assert.Equal("Your time: 01:15.000", slower.endScreenTitle.text);
            world.Run(1);
            // MenuDown is not a confirm button, yet it leaves the end screen; ten steps allow the
            // return to the main menu.
            GameBoot.Press(world, "MenuDown");
            world.Run(10);
            Assert.Equal(EMenu.MainMenu, Singletons.menu.currentMainMenu.menuType);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.SpeedRunEnd));
        }

        [Fact]
        public void StoryEndScreenReturnsToTheMainMenuOnAnyButtonWhetherMainOrNot()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            Singletons.menu.ShowMainMenu(EMenu.StoryEnd);
            world.Run(1);
            // Two different buttons are pressed in a row; the single MainMenu found afterwards
            // shows the main menu was not opened twice.
            GameBoot.Press(world, "Jump");
            GameBoot.Press(world, "MenuOk");
            world.Run(10);
            Assert.Equal(EMenu.MainMenu, Singletons.menu.currentMainMenu.menuType);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.StoryEnd));
            Assert.Single(UnityEngine.Object.FindObjectsOfType<MainMenu>());

            // Shown over the main menu instead, it closes itself as well.
            Singletons.menu.ShowMenu(EMenu.StoryEnd);
            world.Run(1);
            GameBoot.Press(world, "MenuCancel");
            world.Run(10);
            // Shown as an ordinary menu, the end screen closes and the main menu stays current.
            Assert.False(Singletons.menu.IsMenuShown(EMenu.StoryEnd));
            Assert.Equal(EMenu.MainMenu, Singletons.menu.currentMainMenu.menuType);
        }

        #endregion
    }
}
