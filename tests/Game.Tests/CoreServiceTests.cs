/*
 * Tests for `GameMode` pausing and run flags, `GameUpdate` timers and operations, and `MenuSystem`
 * slot layout, each on a game booted to the main menu. Frame counts are chosen to fall on either
 * side of a duration; for example, a 2 s timer has not fired after 118 frames but has fired after
 * 122. Static events subscribed in a test are removed in `finally` blocks. `Dispose` resets
 * project statics and the save directory, so each later test starts as if in a fresh process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Game mode and pause, update and timers, menu framework, on the booted game's managers.</summary>
    public class CoreServiceTests : IDisposable
    {
        /// <summary>Leaves no launch behind (the tests that follow start as a fresh process), and the saves folder at its default.</summary>
        public void Dispose()
        {
            // Clears statics set by the boot, so the next boot starts from nothing.
            GameBoot.ResetProjectStatics();
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = null;
        }

        #region Game mode and pause

        /// <summary>
        /// Pausing sets the time scale to 0 immediately. Unpausing restores the earlier scale, 0.5
        /// here rather than 1, only after about a tenth of a real second.
        /// </summary>
        [Fact]
        public void PauseStopsTimeAtOnceAndUnpauseRestoresTheScaleAfterATenthOfARealSecond()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            List<bool> changes = new List<bool>();
            Action<bool> onChange = changes.Add;
            GameMode.onPauseStateChanged += onChange;
            try
            {
                Time.timeScale = 0.5f;
                Singletons.gameMode.SetPaused(true);
                // A second pause while already paused raises no further event, so only one true is
                // recorded.
                Singletons.gameMode.SetPaused(true);
                Assert.Equal(0f, Time.timeScale);
                Assert.True(Singletons.gameMode.isPaused);
                Assert.Equal(new[] { true }, changes.ToArray());

                Singletons.gameMode.SetPaused(false);
                // After five frames the scale is still 0; two frames more and 0.5 is back.
                world.Run(5);
                Assert.Equal(0f, Time.timeScale);
                world.Run(2);
                Assert.Equal(0.5f, Time.timeScale);
                Assert.Equal(new[] { true, false }, changes.ToArray());
            }
            finally
            {
                GameMode.onPauseStateChanged -= onChange;
            }
        }

        /// <summary>
        /// A pause issued two frames after an unpause keeps the game paused: after 20 more frames
        /// the scale is still 0. On resume, play input returns only some frames after the time
        /// scale does.
        /// </summary>
        [Fact]
        public void PausingAgainBeforeTheUnpauseLandsKeepsTheGamePausedAndPlayInputReturnsAfterTheScale()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            input.EnablePlayMode();

            // Pausing also takes input out of play mode.
            Singletons.gameMode.Pause(true);
            Assert.False(input.IsInPlayMode());
            Singletons.gameMode.Unpause(true);
            world.Run(2);
            Singletons.gameMode.Pause(true);
            world.Run(20);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Singletons.gameMode.isPaused);

            // The scale comes back after 0.1 s of real time; play input 0.02 s of game time after that.
            Singletons.gameMode.Resume(true);
            // Seven frames bring the scale back to 1, but play input is not yet enabled; three
            // frames more enable it.
            world.Run(7);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(input.IsInPlayMode());
            world.Run(3);
            Assert.True(input.IsInPlayMode());
        }

        /// <summary>
        /// The detailed HUD is used only when the setting is on and the run is a speedrun that is
        /// not a single level.
        /// </summary>
        [Fact]
        public void GameModeKeepsTheRunFlagsAndUsesTheDetailedHudOnlyForFullSpeedruns()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            List<bool> hud = new List<bool>();
            Action<bool> onHud = hud.Add;
            GameMode.onChangeHUD += onHud;
            try
            {
                Singletons.saveGame.settings.SetUseDetailedHud(true);
                // The asserts show the argument order: difficulty, speedrun, single level, 100%.
                Singletons.gameMode.SetGameMode(EDifficulty.Hard, true, false, true);
                Assert.Equal(EDifficulty.Hard, Singletons.gameMode.difficulty);
                Assert.True(Singletons.gameMode.isSpeedRun);
                Assert.False(Singletons.gameMode.isSingleLevel);
                Assert.True(Singletons.gameMode.isAttempting100Pct);
                Assert.True(Singletons.gameMode.useDetailedHUD);

                // A single-level speedrun turns the HUD off, raising false after the earlier true.
                Singletons.gameMode.SetGameMode(EDifficulty.Normal, true, true);
                Assert.False(Singletons.gameMode.useDetailedHUD);
                Assert.Equal(new[] { true, false }, hud.ToArray());
            }
            finally
            {
                GameMode.onChangeHUD -= onHud;
            }
        }

        #endregion

        #region Update and timers

        /// <summary>
        /// A 2 s auto timer fires once; a cancelled timer never fires. A timer restarted with a new
        /// callback runs only the new one.
        /// </summary>
        [Fact]
        public void AutoTimerFiresOnceAfterItsDelayAndNeverWhenCancelledOrReplaced()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int fired = 0, cancelled = 0, replaced = 0, replacement = 0;
            TimerWrapper timer = new TimerWrapper();
            TimerWrapper cancelledTimer = new TimerWrapper();
            TimerWrapper replacedTimer = new TimerWrapper();
            timer.StartAutoTimer(2f, () => fired++);
            cancelledTimer.StartAutoTimer(2f, () => cancelled++);
            replacedTimer.StartAutoTimer(1f, () => replaced++);
            replacedTimer.StartAutoTimer(2f, () => replacement++);
            cancelledTimer.SafeCancel();

            // 118 frames: short of 2 s, so the timer has not fired and is still running.
            world.Run(118);
            Assert.Equal(0, fired);
            Assert.True(timer.IsRunningSafe());
            // Four more frames pass 2 s. The next 120 frames show there is no second firing, and
            // that the replaced 1 s callback never ran.
            world.Run(4);
            world.Run(120);

            Assert.Equal(1, fired);
            Assert.False(timer.IsRunningSafe());
            Assert.Equal(0, cancelled);
            Assert.Equal(0, replaced);
            Assert.Equal(1, replacement);
        }

        /// <summary>
        /// At time scale 0, a game-time timer stands still while an unscaled timer runs. A paused
        /// unscaled timer does not advance.
        /// </summary>
        [Fact]
        public void GameTimeTimersStandStillWhilePausedButRealTimeTimersRun()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            int game = 0, real = 0, held = 0;
            new TimerWrapper().StartAutoTimer(0.5f, () => game++);
            new TimerWrapper().StartAutoTimer(0.5f, () => real++, true, GameUpdate.ETimerType.UnscaledTime);
            TimerWrapper heldTimer = new TimerWrapper();
            heldTimer.StartAutoTimer(0.5f, () => held++, true, GameUpdate.ETimerType.UnscaledTime);
            heldTimer.SafePause();

            Time.timeScale = 0f;
            // Sixty frames at scale 0 are enough for the unscaled 0.5 s timer to fire, once.
            world.Run(60);
            Assert.Equal(0, game);
            Assert.Equal(1, real);
            Assert.Equal(0, held);
            Assert.True(heldTimer.IsPausedSafe());

            Time.timeScale = 1f;
            heldTimer.SafeUnpause();
            // After unpausing, the held timer has not fired at 20 frames but has at 40, having
            // gained no time while paused.
            world.Run(20);
            Assert.Equal(0, held);
            world.Run(20);
            Assert.Equal(1, game);
            Assert.Equal(1, held);
        }

        [Fact]
        public void OperationsTimeOutWaitFramesAndInvalidationAndGameThreadCallbacks()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);

            // A timed operation ends once: by its timeout, or by completing first.
            int ends = 0, otherEnds = 0;
            // The third argument runs when the operation ends, whether it timed out or completed.
            TimedOperation timedOut = new TimedOperation(0.5f, null, () => ends++);
            TimedOperation completed = new TimedOperation(0.5f, null, () => otherEnds++);
            Assert.True(timedOut.Run());
            Assert.True(completed.Run());
            // Completing early ends `completed` once, so it never times out.
            completed.Complete(true);
            world.Run(40);
            // A timeout also marks the operation as canceled.
            Assert.True(timedOut.hasTimedOut);
            Assert.True(timedOut.wasCanceled);
            Assert.Equal(1, ends);
            Assert.False(completed.hasTimedOut);
            Assert.Equal(1, otherEnds);
            // With a duration of 0, `Run` returns false.
            Assert.False(new TimedOperation(0f).Run());

            // WaitFrames(2) runs on the third update after it; invalidating every operation drops a pending wait.
            int waited = 0, dropped = 0;
            // With a count of 2, nothing runs during the first two updates; the callback runs on
            // the third.
            Singletons.gameUpdate.WaitFrames(GameUpdate.ETimerType.Time, 2, () => waited++);
            world.Run(2);
            Assert.Equal(0, waited);
            world.Run(1);
            Assert.Equal(1, waited);
            UnhandledOperation wait = Singletons.gameUpdate.WaitFrames(GameUpdate.ETimerType.Time, 1, () => dropped++);
            // The pending one-frame wait is canceled and its callback never runs.
            UnhandledOperation.InvalidateAllOperations();
            world.Run(5);
            Assert.True(wait.wasCanceled);
            Assert.Equal(0, dropped);

            // A callback queued from another thread runs in the next update, on the game's thread.
            int gameThread = Thread.CurrentThread.ManagedThreadId;
            int ranOn = -1;
            Thread worker = new Thread(() => GameUpdate.CallOnGameThread(() => ranOn = Thread.CurrentThread.ManagedThreadId));
            worker.Start();
            // `Join` ensures the callback is queued before the checks; it has not run yet, because
            // queued callbacks wait for an update.
            worker.Join();
            Assert.Equal(-1, ranOn);
            world.Run(1);
            Assert.Equal(gameThread, ranOn);
        }

        #endregion

        #region Menu framework

        /// <summary>
        /// Each shown menu is parented to the `MenuSystem` at an x that is a multiple of 2000. The
        /// next menu goes 2000 lower, and hiding a menu frees its x for reuse.
        /// </summary>
        [Fact]
        public void ShownMenusTakeFreeSlotsTwoThousandApartAndHidingFreesTheSlot()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            MenuSystem menus = Singletons.menu;

            AbstractMenu first = menus.ShowMenu(EMenu.InfoPopup);
            AbstractMenu second = menus.ShowMenu(EMenu.InfoPopup);
            Assert.Equal("InfoPopup", first.gameObject.name);
            Assert.Same(menus.transform, first.transform.parent);
            Assert.Equal(first.transform.localPosition.x - 2000f, second.transform.localPosition.x);
            Assert.Equal(0f, first.transform.localPosition.x % 2000f);
            Assert.Same(first, menus.FindShownMenu(EMenu.InfoPopup));

            menus.HideMenu(first);
            world.Run(1);
            // Unity's overloaded `!=` reports a destroyed object as null; `Assert.Null` would only
            // check the C# reference.
            Assert.False(first != null);
            AbstractMenu third = menus.ShowMenu(EMenu.InfoPopup);
            // The freed slot is reused: `third` lands 2000 above `second`, which is where `first`
            // was.
            Assert.Equal(second.transform.localPosition.x + 2000f, third.transform.localPosition.x);

            // Only one main menu: showing another hides the previous one.
            AbstractMenu main = menus.currentMainMenu;
            // `ShowMainMenu` replaces the current main menu, which is gone after a frame.
            AbstractMenu storyEnd = menus.ShowMainMenu(EMenu.StoryEnd);
            world.Run(1);
            Assert.False(main != null);
            Assert.Same(storyEnd, menus.currentMainMenu);
            Assert.False(menus.IsMenuShown(EMenu.MainMenu));

            // Menus without a prefab path are not shown.
            Assert.Null(menus.ShowMenu(EMenu.SpeedRun));
        }

        /// <summary>
        /// The slots sit at x = 0, -2000, …, -62000, 32 in all. A 33rd menu is still shown, but at
        /// an x outside those slots. Hiding a menu lets the next one take exactly the freed x.
        /// </summary>
        [Fact]
        public void ThirtyTwoSlotsAtMostAMenuBeyondThemGetsNoSlotUntilOneIsFreed()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            MenuSystem menus = Singletons.menu;
            List<AbstractMenu> shown = new List<AbstractMenu>();
            HashSet<float> slotXs = new HashSet<float>();
            for (int i = 0; i < 32; i++)
            {
                slotXs.Add(-2000f * i);
            }

            // Fill every free slot (the boot's overlays and main menu already hold some).
            HashSet<float> used = new HashSet<float>();
            // Only menus parented to the `MenuSystem` occupy slots.
            foreach (AbstractMenu menu in UnityEngine.Object.FindObjectsOfType<AbstractMenu>())
            {
                if (menu.transform.parent == menus.transform)
                {
                    used.Add(menu.transform.localPosition.x);
                }
            }
            // Each new blocker takes a slot not already used, until all 32 are taken.
            while (used.Count < 32)
            {
                AbstractMenu menu = menus.ShowMenu(EMenu.Blocker);
                Assert.Contains(menu.transform.localPosition.x, slotXs);
                Assert.DoesNotContain(menu.transform.localPosition.x, used);
                used.Add(menu.transform.localPosition.x);
                shown.Add(menu);
            }

            AbstractMenu extra = menus.ShowMenu(EMenu.Blocker);
            Assert.NotNull(extra);
            Assert.True(menus.IsMenuShown(EMenu.Blocker));
            // The extra menu is shown without a slot.
            Assert.DoesNotContain(extra.transform.localPosition.x, slotXs);

            float freed = shown[3].transform.localPosition.x;
            // Hiding a menu frees its slot at once, without waiting a frame.
            menus.HideMenu(shown[3]);
            AbstractMenu next = menus.ShowMenu(EMenu.Blocker);
            Assert.Equal(freed, next.transform.localPosition.x);
        }

        #endregion
    }
}
