/*
 * Tests for the cheat menu, the secret-code skins, the draw tool and the release log, each run on
 * a `TestWorld` booted by `GameBoot`. The cheat menu has no prefab of its own, so
 * `RegisterCheatMenu` builds one at runtime and registers it under the menu's resource path;
 * `ShowMenu` then instantiates it like any other menu. `Enter` taps a code on the main menu, and
 * `ShowCheat` cycles the menu to a named cheat. Settings such as `showFpsCounter`, and the input
 * registry, persist across tests in the process, so a test that changes them puts them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Host;
using Rewired;
using TelmeTra;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The developer cheat menu, the secret-code skins and the debug overlays.</summary>
    public class CheatTests
    {
        /// <summary>
        /// `DeclaredOnly` limits `GetMethod` to methods declared on the reflected type itself,
        /// whether public or private and static.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        #region Cheat menu

        /// <summary>
        /// Checks that the menu offers exactly three cheats and that running one applies the value
        /// set in its bool slot.
        /// </summary>
        [Fact]
        public void CheatMenuListsTheCheatsAndRunsTheChosenOne()
        {
            // The world is disposed when the method returns, after the `finally` block has run.
            using var world = new TestWorld();
            try
            {
                GameBoot.BootToMainMenu(world);
                // With a bool slot, so the FPS cheat shows a toggle.
                RegisterCheatMenu(true);

                // What the main menu's cheat button would open.
                CheatMenu menu = (CheatMenu)Singletons.menu.ShowMenu(EMenu.CheatMenu);
                // Two frames pass before the name label is read.
                world.Run(2);
                Assert.Equal(3, CheatManager.GetCheats().Count);
                HashSet<string> names = new HashSet<string>();
                // Three advances, one per cheat; collecting names in a set makes the check
                // independent of the cheats' order.
                for (int i = 0; i < 3; i++)
                {
                    names.Add(menu.cheatName.text);
                    menu.DisplayNextCheat();
                }
                Assert.Equal(new HashSet<string> { "Test Cheat", "Push Leaderboard Score", "Set FPS Counter" }, names);

                ShowCheat(menu, "Set FPS Counter");
                // The toggle starts selected, so deselecting it is what makes the cheat write
                // false.
                Assert.True(menu.paramSlots[0].boolToggle.isSelected);
                menu.paramSlots[0].boolToggle.Deselect();
                menu.ExecuteCurrentCheat();
                Assert.False(ApplicationData.GetInstance().showFpsCounter);

                // Cancel closes the menu; the main menu was in menu mode, so input stays in menu
                // mode.
                GameBoot.Tap(world, EInputMenu.CANCEL);
                Assert.False(Singletons.menu.IsMenuShown(EMenu.CheatMenu));
                Assert.True(Singletons.inputController.GetRawInputQuick().IsInMenuMode());
            }
            finally
            {
                // Restores the counter to on, so the next test in the process does not start with
                // it off.
                ApplicationData.GetInstance().showFpsCounter = true;
            }
        }

        /// <summary>
        /// Without parameter slots the cheat uses its default value, turning the counter from off
        /// to on. Input is in play mode before the menu opens, switches to menu mode while it is
        /// shown, and returns to play mode when it closes.
        /// </summary>
        [Fact]
        public void CheatWithoutParameterSlotsRunsWithItsDefaultAndPlayModeComesBack()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            RegisterCheatMenu(false);
            ApplicationData.GetInstance().showFpsCounter = false;
            InputPoller input = Singletons.inputController.GetRawInputQuick();
            input.EnablePlayMode();

            CheatMenu menu = (CheatMenu)Singletons.menu.ShowMenu(EMenu.CheatMenu);
            world.Run(2);
            Assert.True(input.IsInMenuMode());
            ShowCheat(menu, "Set FPS Counter");
            menu.ExecuteCurrentCheat();
            Assert.True(ApplicationData.GetInstance().showFpsCounter);

            GameBoot.Tap(world, EInputMenu.CANCEL);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.CheatMenu));
            Assert.True(input.IsInPlayMode());
        }

        /// <summary>
        /// The `editPrefabs` callback adds cheat buttons to the loaded prefabs before the boot
        /// instantiates them. Both menus must then hide and disable their buttons.
        /// </summary>
        [Fact]
        public void CheatButtonsAreHiddenOnTheMainAndPauseMenus()
        {
            using var world = new TestWorld();
            // The main menu is built from the edited prefab during this boot.
            MainMenu mainMenu = GameBoot.BootToMainMenu(world, editPrefabs: () =>
            {
                MainMenu prefab = Resources.Load<MainMenu>(EMenu.MainMenu.GetPath());
                // A child with a label, plus the `MenuButton` component, returned by `NewButton`.
                prefab.cheatBtn = NewButton(prefab.gameObject, "CheatButton");
                PauseMenu pausePrefab = Resources.Load<PauseMenu>(EMenu.PauseMenu.GetPath());
                pausePrefab.cheatMenuButton = NewButton(pausePrefab.gameObject, "CheatButton");
            });

            Assert.False(mainMenu.cheatBtn.gameObject.activeSelf);
            Assert.False(mainMenu.cheatBtn.isEnabled);

            // The pause menu is instantiated from the edited prefab when it is shown; two frames
            // let its setup run.
            PauseMenu pause = (PauseMenu)Singletons.menu.ShowMenu(EMenu.PauseMenu);
            world.Run(2);
            Assert.False(pause.cheatMenuButton.gameObject.activeSelf);
            Assert.False(pause.cheatMenuButton.isEnabled);
        }

        #endregion

        #region Secret-code skins

        // The sequences of the character's and the pet's skin 1 in Config/CharacterCustomization.
        private static readonly string[] NoxCode = { EInputMenu.EXTRA_OPTION, EInputMenu.UP, EInputMenu.UP, EInputMenu.DOWN, EInputMenu.DOWN };
        /// <summary>
        /// Starts with a different button from `NoxCode` and alternates down and up, so the two
        /// codes never share a prefix.
        /// </summary>
        private static readonly string[] PetCode = { EInputMenu.EXTRA_ACTION, EInputMenu.DOWN, EInputMenu.UP, EInputMenu.DOWN, EInputMenu.UP };

        /// <summary>
        /// Entering the character's code once selects skin 1, and entering it again goes back to
        /// skin 0.
        /// </summary>
        [Fact]
        public void SecretCodeOnTheMainMenuTogglesTheSkin()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            NoxSkinConfig nox = LightFallCharacterCustomization.GetNoxSkinConfig();
            Assert.Equal(0u, nox.GetSkinId());

            Enter(world, NoxCode);
            Assert.Equal(1u, nox.GetSkinId());

            Enter(world, NoxCode);
            Assert.Equal(0u, nox.GetSkinId());
        }

        /// <summary>
        /// With 70 frames between taps, the character's code exceeds the per-input limit in the
        /// test's name and is not accepted. The pet's code, tapped straight after, still sets the
        /// pet's skin and leaves the character's skin at 0.
        /// </summary>
        [Fact]
        public void SecretCodeMustBeEnteredWithinASecondPerInput()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            NoxSkinConfig nox = LightFallCharacterCustomization.GetNoxSkinConfig();
            PetFollowerSkinConfig pet = LightFallCharacterCustomization.GetPetSkinConfig();

            Enter(world, NoxCode, 70);
            Assert.Equal(0u, nox.GetSkinId());

            Enter(world, PetCode);
            Assert.Equal(1u, pet.GetSkinId());
            Assert.Equal(0u, nox.GetSkinId());
        }

        #endregion

        #region Debug overlays

        /// <summary>
        /// `Camera.onPostRender` is invoked directly, standing for a frame rendered by `drawCam`.
        /// The test checks what stays registered after each render.
        /// </summary>
        [Fact]
        public void DrawToolKeepsLinesUntilTheyExpire()
        {
            using var world = new TestWorld();
            // The level manager is set before the first frame.
            Singletons.levelManager = world.Add<LevelManager>();
            DrawTool tool = Singletons.drawTool;
            Camera camera = world.Add<Camera>();
            tool.drawCam = camera;
            world.Run(1);
            // After a frame, the singleton is still the tool read above.
            Assert.Same(tool, Singletons.drawTool);
            Assert.False(tool.HasAnyRegisteredData());

            // A line of no duration is drawn once; a timed one stays until its time is over.
            tool.DrawLine(Vector3.zero, Vector3.one);
            // A line with no duration is dropped after this single render.
            Camera.onPostRender(camera);
            Assert.False(tool.HasAnyRegisteredData());
            // The rect lasts 0.5 s, so it is still registered after the next render.
            tool.DrawRect(new Rect(0, 0, 2, 1), Color.red, 0.5f);
            Camera.onPostRender(camera);
            Assert.True(tool.HasAnyRegisteredData());
            // Forty frames outlast the rect's 0.5 s, so the following render drops it.
            world.Run(40);
            Camera.onPostRender(camera);
            Assert.False(tool.HasAnyRegisteredData());

            // Continuous lines stay until removed.
            List<DrawTool.ContinuousLineReference> circle = null;
            // The list is passed in as null and filled by the call: one reference per segment, 32
            // for a circle.
            tool.DrawContinuousCircle(Vector3.zero, 1f, ref circle);
            Assert.Equal(32, circle.Count);
            world.Run(40);
            Camera.onPostRender(camera);
            Assert.True(tool.HasAnyRegisteredData());
            // Removing the references is the only thing that clears continuous lines; elapsed
            // frames and renders do not.
            tool.RemoveContinuousLines(circle);
            Assert.False(tool.HasAnyRegisteredData());
        }

        /// <summary>
        /// A PREV_TAB tap shows the release log and a second tap hides it. A ghost with no recorded
        /// run logs its level, its difficulty and that its bytes are null.
        /// </summary>
        [Fact]
        public void ReleaseLogToggleAndGhostLogDescribeTheRun()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            // The log binds its toggle in its static constructor, once a process; the boot's reset of
            // the input registry may have dropped it, so it is bound again as that constructor does.
            Action<SingleButtonInputEvent> toggle = (Action<SingleButtonInputEvent>)Delegate.CreateDelegate(
                typeof(Action<SingleButtonInputEvent>), typeof(ReleaseLogger).GetMethod("OnPrevTabInput", AnyStatic));
            // Unregistering first lets a tap reach the handler once, whether or not it was still
            // bound.
            InputController.UnregisterFromSingleButtonEvent(toggle);
            InputController.RegisterToSingleButtonEvent(EInputMenu.PREV_TAB, toggle, int.MaxValue, 0);

            GameBoot.Tap(world, EInputMenu.PREV_TAB);
            Assert.True(Singletons.menu.IsMenuShown(EMenu.ReleaseLogger));
            GameBoot.Tap(world, EInputMenu.PREV_TAB);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.ReleaseLogger));

            // A ghost for the main user on A1L02 Hard, with nothing recorded.
            GhostDataWrapper ghost = new GhostDataWrapper(new GhostDataForLevel(CrossPlatformUser.MainUser, ELevel.A1L02, EDifficulty.Hard));
            // Passed by reference as null and filled by `GetLogCumulative`.
            BishopString log = null;
            ghost.GetLogCumulative(ref log, false);
            Assert.Contains("Logging ghost for level A1L02 and difficulty Hard", log.ToString());
            // A ghost with no recorded run has no bytes to upload.
            Assert.Contains("Bytes are null", log.ToString());
        }

        #endregion

        #region Helpers

        /// <summary>Enters a code on the main menu, waiting the given frames between inputs.</summary>
        private static void Enter(TestWorld world, string[] code, int framesBetween = 0)
        {
            // Each tap is followed by `framesBetween` frames; with the default of 0, the taps come
            // back to back.
            foreach (string action in code)
            {
                GameBoot.Tap(world, action);
                world.Run(framesBetween);
            }
            // Three more frames let the last input take effect before the caller asserts.
            world.Run(3);
        }

        /// <summary>
        /// The cheat menu's prefab, with no parameter slot or with one that edits a bool. The menu is order dependent:
        /// its own listeners register as the first of its input order.
        /// </summary>
        private static void RegisterCheatMenu(bool withBoolSlot)
        {
            // The prefab root is named after the menu enum.
            GameObject root = Engine.CreatePrefab(EMenu.CheatMenu.ToString());
            root.AddComponent<RectTransform>();
            CheatMenu menu = root.AddComponent<CheatMenu>();
            menu.menuType = EMenu.CheatMenu;
            // The menu alone forms its input order.
            menu.data.customInputOrder = new MenuComponent[] { menu };
            menu.cheatName = GameBoot.UiChild(root, "Name").AddComponent<Text>();
            // The bool slot holds a name label and a `MenuToggle`; without it, `paramSlots` is not
            // assigned.
            if (withBoolSlot)
            {
                GameObject slotObject = GameBoot.UiChild(root, "Slot");
                CheatParameterUI slot = slotObject.AddComponent<CheatParameterUI>();
                slot.paramName = GameBoot.UiChild(slotObject, "ParamName").AddComponent<Text>();
                slot.boolToggle = GameBoot.UiChild(slotObject, "Toggle").AddComponent<MenuToggle>();
                menu.paramSlots = new[] { slot };
            }
            // Registered under the menu's path, so `ShowMenu(EMenu.CheatMenu)` instantiates this
            // object.
            Resources.Register(EMenu.CheatMenu.GetPath(), root);
        }

        private static void ShowCheat(CheatMenu menu, string name)
        {
            // Advances at most three times, the number of cheats, and stops as soon as the label
            // matches; the assert fails if the cheat never appears.
            for (int i = 0; i < 3 && menu.cheatName.text != name; i++)
            {
                menu.DisplayNextCheat();
            }
            Assert.Equal(name, menu.cheatName.text);
        }

        /// <summary>
        /// The label child is created before the `MenuButton` component is added.
        /// </summary>
        private static MenuButton NewButton(GameObject parent, string name)
        {
            GameObject go = GameBoot.UiChild(parent, name);
            GameBoot.UiChild(go, "Label").AddComponent<Text>();
            return go.AddComponent<MenuButton>();
        }

        #endregion
    }
}
