/*
 * Drives the main menu inside a headless test world: each test boots or reopens the menu through
 * GameBoot, sends taps of named menu actions, runs frames, then checks the menu state, the active
 * panel, the scenes loaded and the save data. Slots are filled through Singletons.saveGame or the
 * BootWithSlots callback before the menu is opened or reopened, since the tests reopen the menu
 * after changing them. Stick and BuildMap let the map test push the stick and set up a map panel
 * by hand. Handlers added to static events are removed again within the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using TelmeTra;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The main menu hub and the panels a player reaches from it.</summary>
    public class MainMenuTests
    {
        [Fact]
        public void FreshSaveOpensTheNewGameButtonsAndOkOpensTheHighlightedPanel()
        {
            // The using declaration disposes the world when the test ends, whichever assert fails.
            using var world = new TestWorld();
            MainMenu menu = GameBoot.BootToMainMenu(world);

            // A fresh save opens with no panel and only the new-game button set active.
            Assert.Equal(EMainMenuState.None, menu.state);
            Assert.True(menu.newGameButtonConfig.gameObject.activeSelf);
            Assert.False(menu.defaultButtonConfig.gameObject.activeSelf);

            // One MenuDown moves the highlight to the second button; as the asserts show, MenuOk
            // there opens the save slot list.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");

            Assert.Equal(EMainMenuState.LoadGame, menu.state);
            Assert.IsType<SaveSlotPanel>(menu.active);
        }

        [Fact]
        public void ASaveBeyondThePrologueGivesTheDefaultButtonsOnItsDifficultysBackgroundAndAnOpeningModeGoesToItsPanel()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            MainMenu prefab = Resources.Load<MainMenu>(EMenu.MainMenu.GetPath());
            // The sprites are set on the loaded prefab, so each menu built from it afterwards
            // carries them; 4x4 textures suffice because Assert.Same compares the objects, not
            // pixels.
            prefab.normalStaticSprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
            prefab.hardStaticSprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
            // Slot 2 reaches A1L02 on Hard but is not made the active slot yet.
            Singletons.saveGame.progression.GetSlot(2).StartLevel(ELevel.A1L02, EDifficulty.Hard);

            MainMenu menu = GameBoot.ReopenMainMenu(world);

            // The button set switches to the default one as soon as slot 2 holds a started level,
            // while the background below still follows the active slot, which is not slot 2.
            Assert.True(menu.defaultButtonConfig.gameObject.activeSelf);
            Assert.False(menu.newGameButtonConfig.gameObject.activeSelf);
            Assert.Same(prefab.normalStaticSprite, menu.staticBackground.sprite);
            // Only after slot 2 is made active and the menu is reopened does the Hard background
            // appear.
            Singletons.saveGame.progression.SetActiveSlot(2);
            menu = GameBoot.ReopenMainMenu(world);
            Assert.Same(prefab.hardStaticSprite, menu.staticBackground.sprite);

            // An open mode given to the reopen goes straight to its panel, here Credits.
            menu = GameBoot.ReopenMainMenu(world, new MainMenu.MainMenuOpenMode(MainMenu.EMainMenuOpenMode.Credits));

            Assert.Equal(EMainMenuState.Credits, menu.state);
            Assert.IsType<CreditsMainMenuPanel>(menu.active);
            // panels[8] is hidden while the credits show and comes back once they close.
            Assert.False(menu.panels[8].activeSelf);

            GameBoot.Tap(world, "MenuCancel");

            Assert.Equal(EMainMenuState.None, menu.state);
            Assert.Null(menu.active);
            Assert.True(menu.panels[8].activeSelf);
        }

        [Fact]
        public void ContinueResumesTheFurthestLevelCheckpointAndDifficultyOfTheActiveSlot()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            StoryProgressionData slot = Singletons.saveGame.progression.GetSlot(1);
            slot.StartLevel(ELevel.A1L02, EDifficulty.Hard);
            // Records checkpoint 3 of A1L02, which Continue must hand to the level manager.
            slot.SetCheckpoint(ELevel.A1L02, 3, 42f);
            Singletons.saveGame.progression.SetActiveSlot(1);
            MainMenu menu = GameBoot.ReopenMainMenu(world);

            // MenuOk on the first highlighted button continues; the 240 frames let the scene loads
            // finish.
            GameBoot.Tap(world, "MenuOk");
            Assert.Equal(EMainMenuState.Continue, menu.state);
            world.Run(240);

            Assert.Equal(EDifficulty.Hard, Singletons.gameMode.difficulty);
            Assert.False(Singletons.gameMode.isSpeedRun);
            Assert.Equal(ELevel.A1L02, Singletons.levelManager.loadData.level);
            Assert.Equal(3, Singletons.levelManager.loadData.checkpointId);
            // The list shows Continue passes through EmptyScene before loading A1L02, and no other
            // scene is loaded.
            Assert.Equal(new[] { "EmptyScene", "A1L02" }, GameBoot.ScenesSinceBoot.ToArray());
            Assert.False(Singletons.menu.IsMenuShown(EMenu.MainMenu));
        }

        [Fact]
        public void NewGameOnAnEmptySlotAsksTheDifficultyThenSavesAndPlaysThePrologue()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            // Down and Ok open the save slot list; the next MenuDown moves to slot 1, empty on a
            // fresh save.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            GameBoot.Tap(world, "MenuDown");

            // Ok on an empty slot asks for the difficulty before anything is saved.
            GameBoot.Tap(world, "MenuOk");
            Assert.True(Singletons.menu.IsMenuShown(EMenu.DifficultyPopup));
            // The second option of the popup is Hard, as the difficulty assert below shows.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            world.Run(240);

            Assert.False(Singletons.menu.IsMenuShown(EMenu.DifficultyPopup));
            Assert.Equal(1, Singletons.saveGame.progression.GetActiveSlot());
            Assert.Equal(EDifficulty.Hard, Singletons.gameMode.difficulty);
            Assert.Equal(ELevel.A0Prologue, Singletons.levelManager.loadData.level);
            Assert.Contains("A0Prologue", GameBoot.ScenesSinceBoot);
            // Choosing the difficulty writes the progression file into the world's data folder.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(world.DataPath, "Progression.dat")));
        }

        [Fact]
        public void ErasingASlotAsksFirstThenRewritesItAsANewGameOnDisk()
        {
            using var world = new TestWorld();
            // BootWithSlots fills the slots through the callback before the menu opens: slot 0 at
            // A2L01_Sentinel and slot 1 at A1L03.
            MainMenu menu = GameBoot.BootWithSlots(world, progression =>
            {
                progression.GetSlot(0).StartLevel(ELevel.A2L01_Sentinel, EDifficulty.Normal);
                progression.GetSlot(1).StartLevel(ELevel.A1L03, EDifficulty.Normal);
            });
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            // Moves the highlight to slot 1, the one to be erased.
            GameBoot.Tap(world, "MenuDown");

            // MenuExtraOption then MenuOk asks a yes/no question before erasing; cancelling leaves
            // slot 1 at A1L03.
            GameBoot.Tap(world, "MenuExtraOption");
            GameBoot.Tap(world, "MenuOk");
            Assert.True(Singletons.menu.IsMenuShown(EMenu.YesNoPopup));
            GameBoot.Tap(world, "MenuCancel");
            Assert.Equal(ELevel.A1L03, Singletons.saveGame.progression.GetSlot(1).maxLevel);

            // These two Oks end in the erase, as the asserts after them show; five frames let the
            // slot list refresh.
            GameBoot.Tap(world, "MenuOk");
            GameBoot.Tap(world, "MenuOk");
            world.Run(5);

            Assert.Equal(ELevel.A0Prologue, Singletons.saveGame.progression.GetSlot(1).maxLevel);
            Assert.Equal(EMainMenuState.LoadGame, menu.state);
            // slots is a private field of the panel, read by reflection; the erased slot now shows
            // as a new-game item.
            AbstractSlotItem[] slots = GameBoot.GetField<AbstractSlotItem[]>(menu.saveSlotPanel, "slots");
            Assert.IsType<SaveSlotItem>(slots[0]);
            Assert.IsType<NewGameSlotItem>(slots[1]);

            // Resetting the engine and booting again reads the progression back from disk, so the
            // asserts below prove the erase was saved and slot 0 kept.
            Engine.Reset();
            GameBoot.BootToMainMenu(world);

            Assert.Equal(ELevel.A2L01_Sentinel, Singletons.saveGame.progression.GetSlot(0).maxLevel);
            Assert.Equal(ELevel.A0Prologue, Singletons.saveGame.progression.GetSlot(1).maxLevel);
        }

        /// <summary>
        /// Row 6 is the story level selector and row 7 the speedrun one; with the best level at
        /// A1L03, the speedrun selector opens on A1L02 because speedrun unlocks only levels before
        /// the best one while the story is unfinished.
        /// </summary>
        [Theory]
        [InlineData(6, false, ELevel.A1L03)]
        [InlineData(7, true, ELevel.A1L02)]
        public void LevelSelectorOpensOnTheLastPlayedUnlockedLevelAndOkLaunchesIt(int buttonRow, bool speedRun, ELevel launched)
        {
            using var world = new TestWorld();
            MainMenu menu = GameBoot.BootWithSlots(world, progression => progression.GetSlot(0).StartLevel(ELevel.A1L03, EDifficulty.Normal));
            // Each tap moves the highlight one button down from the first.
            for (int i = 0; i < buttonRow; i++)
            {
                GameBoot.Tap(world, "MenuDown");
            }
            GameBoot.Tap(world, "MenuOk");
            Assert.Equal(speedRun ? EMainMenuState.SpeedRun : EMainMenuState.LevelSelect, menu.state);
            // The season announcement covers the selector until Ok closes it.
            if (speedRun)
            {
                // A speedrun season the player has not seen yet is announced first.
                Assert.True(Singletons.menu.IsMenuShown(EMenu.NewSeasonMenu));
                GameBoot.Tap(world, "MenuOk");
            }
            // The next tab turns the story selector to Hard; the speedrun selector leaves it to its filters.
            GameBoot.Tap(world, "MenuNextTab");
            Assert.Equal(!speedRun, menu.panels[2].GetComponent<LevelSelectorPanel>().difficultyAnim.GetBool("isHard"));
            // On Hard, a level not yet completed in the story shows its greyscale thumbnail.
            LevelSelectorLevelAsset card = Array.Find(UnityEngine.Object.FindObjectsOfType<LevelSelectorLevelAsset>(), c => c.level == launched && c.isActiveAndEnabled);
            // The speedrun card is checked against the plain thumbnail and the story card against
            // the greyscale one.
            Sprite thumbnail = Resources.Load<Sprite>("Menu/Thumbnails/263x148" + (speedRun ? "/1.2" : "-Greyscale/1.3"));
            Assert.NotNull(thumbnail);
            Assert.Same(thumbnail, card.thumbnailImage.sprite);

            GameBoot.Tap(world, "MenuOk");
            world.Run(240);

            // The story run launches on Hard because of the tab above; the speedrun keeps Normal.
            Assert.Equal(speedRun ? EDifficulty.Normal : EDifficulty.Hard, Singletons.gameMode.difficulty);
            Assert.Equal(speedRun, Singletons.gameMode.isSpeedRun);
            Assert.Equal(speedRun, Singletons.gameMode.isSingleLevel);
            Assert.Equal(new[] { "EmptyScene", launched.ToString() }, GameBoot.ScenesSinceBoot.ToArray());
            Assert.False(Singletons.menu.IsMenuShown(EMenu.MainMenu));
        }

        /// <summary>
        /// Rows: A1L03 with best level A1L03 is open in the story but locked in speedrun;
        /// A4L04_CelestialPalace is open in speedrun once the story is complete.
        /// </summary>
        [Theory]
        [InlineData(ELevel.A1L03, true, false, true)]
        [InlineData(ELevel.A1L03, false, false, false)]
        [InlineData(ELevel.A4L04_CelestialPalace, false, true, true)]
        public void StoryUnlocksUpToTheBestLevelAndSpeedrunOnlyBeforeItUnlessTheStoryIsDone(ELevel level, bool story, bool completedStory, bool unlocked)
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            // The check runs on the current slot directly: IsUnlocked is static and takes only the
            // level, the best level and the mode.
            StoryProgressionData slot = Singletons.saveGame.currentProgressionSlot;
            slot.StartLevel(completedStory ? ELevel.A4L04_CelestialPalace : ELevel.A1L03, EDifficulty.Normal);
            if (completedStory)
            {
                // Finishing A4L04_CelestialPalace is what sets completedStory, as the next assert
                // checks.
                slot.FinishLevel(ELevel.A4L04_CelestialPalace);
            }

            Assert.Equal(completedStory, slot.completedStory);
            Assert.Equal(unlocked, LevelSelectorActComponent.IsUnlocked(level, slot.maxLevel, story));
        }

        [Fact]
        public void WorldMapMovesToTheLevelWithinTheToleranceOfTheStickAndOkPlaysIt()
        {
            using var world = new TestWorld();
            MainMenu menu = GameBoot.BootWithSlots(world, progression => progression.GetSlot(0).StartLevel(ELevel.A1L03, EDifficulty.Normal));
            // No panel of the main menu holds the map: it is set up here as a panel of the menu would be.
            MapMainMenuPanel map = BuildMap(menu, (ELevel.A1L01, 0f, 0f), (ELevel.A1L02, 100f, 0f), (ELevel.A1L03, 100f, 100f));
            // These frames let the new panel start before it is put in story mode and focused.
            world.Run(2);
            map.SetSpeedRunMode(false);
            map.TakeFocus();
            world.Run(2);
            // Focus starts on the first container.
            Assert.Equal(ELevel.A1L01, map.current.level);

            // From A1L01 nothing lies to the left, so the current level stays.
            Stick(world, -1f, 0f);
            Assert.Equal(ELevel.A1L01, map.current.level);
            // A stick of (1, 0.2) still picks A1L02, 100 to the right, so a small sideways part is
            // tolerated.
            Stick(world, 1f, 0.2f);
            Assert.Equal(ELevel.A1L02, map.current.level);
            // A1L02 has no linked level below it, so pushing down does nothing.
            Stick(world, 0f, -1f);
            Assert.Equal(ELevel.A1L02, map.current.level);
            // A1L03 sits straight above A1L02, yet a stick of (0.9, 1) reaches it.
            Stick(world, 0.9f, 1f);
            Assert.Equal(ELevel.A1L03, map.current.level);
            Assert.True(map.current.isHighlighted);

            // Ok on the current map level plays it in story mode.
            GameBoot.Tap(world, "MenuOk");
            world.Run(240);

            Assert.False(Singletons.gameMode.isSpeedRun);
            Assert.Equal(new[] { "EmptyScene", "A1L03" }, GameBoot.ScenesSinceBoot.ToArray());
        }

        [Fact]
        public void ExtrasListsOnlyUnlockedCinematicsAndOpensTheCollectiblesGallery()
        {
            using var world = new TestWorld();
            // editPrefabs runs before the boot, so every cinematic button points at A1L02, which a
            // fresh save has not reached; none should be offered.
            MainMenu menu = GameBoot.BootToMainMenu(world, editPrefabs: () =>
            {
                GameObject prefab = Resources.Load<MainMenu>(EMenu.MainMenu.GetPath()).gameObject;
                foreach (MainMenuCinematicButton button in prefab.GetComponentsInChildren<MainMenuCinematicButton>(true))
                {
                    button.cinematicLevel = ELevel.A1L02;
                }
            });
            // Three MenuDowns reach the fourth button, which opens the extras; the 10 frames let
            // its fade finish.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuDown");

            GameBoot.Tap(world, "MenuOk", 10);
            MainMenuSideChildPanel extras = menu.newGameButtonConfig.childPanel;
            // The extras fade in while the main button list fades out.
            Assert.Equal(1f, extras.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(0f, menu.newGameButtonConfig.mainButtonsList.GetComponent<CanvasGroup>().alpha);
            Assert.False(extras.cinematicPanel.hasCinematic);
            Assert.False(extras.cinematicPanel.buttonsList.buttons[0].isEnabled);
            Assert.False(extras.cinematicsBtn.isEnabled);
            // With the cinematics entry disabled, the hover lands on the soundtrack entry.
            Assert.True(extras.soundtrackBtn.isHover);

            // Two more MenuDowns reach the collectibles entry.
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuDown");
            GameBoot.Tap(world, "MenuOk");
            Assert.True(Singletons.menu.IsMenuShown(EMenu.Collectibles));
            // The gallery stops time, and closing it, with 30 frames to close, puts the time scale
            // back to 1.
            Assert.Equal(0f, Time.timeScale);
            GameBoot.Tap(world, "MenuCancel", 30);
            Assert.False(Singletons.menu.IsMenuShown(EMenu.Collectibles));
            Assert.Equal(1f, Time.timeScale);

            // Leaving the extras fades them out and gives the hover back to the button that opened
            // them.
            GameBoot.Tap(world, "MenuCancel", 10);
            Assert.Equal(0f, extras.GetComponent<CanvasGroup>().alpha);
            Assert.True(menu.newGameButtonConfig.mainButtonsList.buttons[3].isHover);
        }

        [Fact]
        public void CreditsOpenOnceAfterTheEndingAndCancelGoesBackToTheButtons()
        {
            using var world = new TestWorld();
            GameBoot.BootToMainMenu(world);
            // The static flag is set before the reopen and is cleared after being used once, so
            // the credits show only on this opening.
            MainMenu.showCreditsOnNextShow = true;

            MainMenu menu = GameBoot.ReopenMainMenu(world);

            Assert.Equal(EMainMenuState.Credits, menu.state);
            Assert.False(MainMenu.showCreditsOnNextShow);
            int closed = 0;
            Action onClose = () => closed++;
            // onClose is a static event; the handler is removed right after the tap so it reaches
            // no other test.
            CreditsMainMenuPanel.onClose += onClose;

            GameBoot.Tap(world, "MenuCancel");
            CreditsMainMenuPanel.onClose -= onClose;

            Assert.Equal(EMainMenuState.None, menu.state);
            Assert.Equal(1, closed);
            // After the credits close, the hover is on the first button.
            Assert.True(menu.newGameButtonConfig.mainButtonsList.buttons[0].isHover);
        }

        [Fact]
        public void QuitAsksFirstAndOnlyOkQuits()
        {
            using var world = new TestWorld();
            MainMenu menu = GameBoot.BootToMainMenu(world);
            int quits = 0;
            Action onQuit = () => quits++;
            // Application.Quitting is counted instead of leaving the process; the finally block
            // removes the handler even when an assert fails.
            Application.Quitting += onQuit;
            try
            {
                // Five MenuDowns reach the sixth button, Quit.
                for (int i = 0; i < 5; i++)
                {
                    GameBoot.Tap(world, "MenuDown");
                }

                GameBoot.Tap(world, "MenuOk");
                Assert.Equal(EMainMenuState.Quit, menu.state);
                Assert.True(Singletons.menu.IsMenuShown(EMenu.YesNoPopup));
                // Cancel closes the question and returns to no state without quitting.
                GameBoot.Tap(world, "MenuCancel");
                Assert.Equal(EMainMenuState.None, menu.state);
                Assert.Equal(0, quits);

                // The first Ok asks again from the still highlighted Quit button and the second
                // confirms, giving one quit.
                GameBoot.Tap(world, "MenuOk");
                GameBoot.Tap(world, "MenuOk");
                Assert.Equal(1, quits);
            }
            finally
            {
                Application.Quitting -= onQuit;
            }
        }

        /// <summary>Holds the menu stick at a direction for a few frames, then lets it go.</summary>
        private static void Stick(TestWorld world, float x, float y)
        {
            // Both axes are held for four frames, then set back to zero for ten frames, so each
            // call is a separate push with the stick at rest before the next one.
            InputSource.Set("MenuAxisX", x);
            InputSource.Set("MenuAxisY", y);
            world.Run(4);
            InputSource.Set("MenuAxisX", 0f);
            InputSource.Set("MenuAxisY", 0f);
            world.Run(10);
        }

        /// <summary>
        /// A map panel put under the live main menu, from a prefab: a container per level at its place, linked to the
        /// levels before and after it, each spawning a map icon.
        /// </summary>
        private static MapMainMenuPanel BuildMap(MainMenu menu, params (ELevel level, float x, float y)[] levels)
        {
            GameObject prefab = Engine.CreatePrefab("MapPanel");
            prefab.AddComponent<RectTransform>();
            MapMainMenuPanel map = prefab.AddComponent<MapMainMenuPanel>();
            // With both fades turned off the panel shows and hides without the main menu's
            // animations.
            map.hasMainMenuFadeInAnim = false;
            map.hasMainMenuFadeOutAnim = false;
            map.levelInfo = GameBoot.UiChild(prefab, "LevelInfo").AddComponent<LevelInfoUI>();
            GameObject icon = Engine.CreatePrefab("LevelIcon");
            icon.AddComponent<RectTransform>();
            // Neither the icon nor the containers spawn on start; the panel handles the icons once
            // it is focused.
            icon.AddComponent<LevelOnMap>().setOnStart = false;
            MapLevelContainerUI[] containers = new MapLevelContainerUI[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                // Each level gets a child named after it, placed at the given local position.
                GameObject slot = GameBoot.UiChild(prefab, levels[i].level.ToString());
                slot.transform.localPosition = new Vector3(levels[i].x, levels[i].y, 0f);
                containers[i] = slot.AddComponent<MapLevelContainerUI>();
                containers[i].level = levels[i].level;
                containers[i].prefab = icon;
                containers[i].spawnOnStart = false;
            }
            // Each container links only to the one before and after it in the list, so A1L01 can
            // reach only A1L02 and the last level only the one before it.
            for (int i = 0; i < levels.Length; i++)
            {
                List<MapNavigationData> links = new List<MapNavigationData>();
                if (i > 0)
                {
                    links.Add(new MapNavigationData(containers[i - 1]));
                }
                if (i < levels.Length - 1)
                {
                    links.Add(new MapNavigationData(containers[i + 1]));
                }
                containers[i].navData = links.ToArray();
            }
            map.levelContainers = containers;
            GameBoot.FillBlank(prefab);
            // worldPositionStays false keeps the local positions under the menu; the component is
            // taken from the new instance, not the prefab.
            return ((GameObject)UnityEngine.Object.Instantiate(prefab, menu.transform, false)).GetComponent<MapMainMenuPanel>();
        }
    }
}
