using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Reports what a player would see change on screen, by looking after each frame: the menus MenuSystem has
    /// open (it raises no event, so its list is compared frame to frame), the main menu's state, the button that
    /// has the highlight, the save slot that is selected, the values the options' controls show, and the level
    /// selector's filters and leaderboard.
    /// </summary>
    public sealed class MenuWatcher
    {
        private static readonly FieldInfo ShownMenusField = typeof(MenuSystem).GetField("shownMenus", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SlotSelectedField = typeof(AbstractSlotItem).GetField("isSelected", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo GalleryLoadedField = typeof(CollectiblesPanel).GetField("isLoadingDone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo InputControllerField = typeof(Singletons).GetField("ictrl", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo ButtonsField = typeof(EButtonsMap).GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo ButtonsMapInstance = typeof(EButtonsMap).GetMethod("GetInstance", BindingFlags.Static | BindingFlags.NonPublic);

        private readonly Action<string> report;
        private readonly List<AbstractMenu> shown = new List<AbstractMenu>();
        private readonly HashSet<AbstractMenu> hidden = new HashSet<AbstractMenu>();
        private readonly Dictionary<MenuButton, int> hoverSince = new Dictionary<MenuButton, int>();
        private readonly HashSet<AbstractSlotItem> selectedSlots = new HashSet<AbstractSlotItem>();
        private string mainMenuState;

        public MenuWatcher(Action<string> report)
        {
            this.report = report;
        }

        public void Poll()
        {
            PollMenus();
            PollMainMenuState();
            PollHover();
            PollSlots();
            PollLevelSelector();
            PollSliders();
            PollListsAndToggles();
            PollDifficulty();
            PollGallery();
            PollSkins();
            PollInput();
        }

        private string inputMode;
        private readonly Dictionary<string, string> glyphs = new Dictionary<string, string>();

        /// <summary>
        /// Once the landing screen has engaged player 0: the input mode as the game switches it, and the glyphs that the
        /// buttons map (Config/Buttons) gives each button's prompt for that mode and the chosen layouts, those that
        /// change in one line (the first ones are not reported).
        /// </summary>
        private void PollInput()
        {
            LightFallInputController controller = (LightFallInputController)InputControllerField.GetValue(null);
            InputPoller poller;
            TelmeTra.AxisInputEvent axes;
            TelmeTra.ButtonInputEvent buttons;
            if (controller == null || !controller.GetRawData(LightFallInputController.PLAYER_ID, out poller, out axes, out buttons))
            {
                return;
            }
            string now = poller.inputMode.ToString();
            if (inputMode != null && now != inputMode)
            {
                report("input mode: " + now);
            }
            inputMode = now;

            List<string> changed = new List<string>();
            foreach (ButtonData button in (List<ButtonData>)ButtonsField.GetValue(ButtonsMapInstance.Invoke(null, null)))
            {
                string before;
                string glyph = button.GetDisplay().GetSprite().name;
                if (glyphs.TryGetValue(button.buttonName, out before) && before != glyph)
                {
                    changed.Add(button.buttonName + " " + glyph);
                }
                glyphs[button.buttonName] = glyph;
            }
            if (changed.Count > 0)
            {
                report("glyphs: " + string.Join(", ", changed));
            }
        }

        private string skins;

        /// <summary>The skins the next spawn takes (a secret code on the main menu toggles one).</summary>
        private void PollSkins()
        {
            NoxSkinConfig nox = LightFallCharacterCustomization.GetNoxSkinConfig();
            PetFollowerSkinConfig pet = LightFallCharacterCustomization.GetPetSkinConfig();
            string now = "character " + nox.GetSkinId() + ", pet " + pet.GetSkinId();
            if (skins != null && now != skins)
            {
                report("skins: " + now);
            }
            skins = now;
        }

        private string gallery;

        /// <summary>
        /// The collectibles gallery once its tiles are built: each act's title, then each level row's name with its lit
        /// slots over its shown ones.
        /// </summary>
        private void PollGallery()
        {
            List<string> acts = new List<string>();
            CollectiblesMenu menu = shown.Find(m => m is CollectiblesMenu) as CollectiblesMenu;
            if (menu == null || menu.panel == null || !(bool)GalleryLoadedField.GetValue(menu.panel))
            {
                gallery = null;
                return;
            }
            foreach (CollectiblesActTile tile in menu.panel.GetComponentsInChildren<CollectiblesActTile>())
            {
                List<string> rows = new List<string>();
                foreach (CollectiblesActTile.LevelData row in tile.levels)
                {
                    int visible = 0;
                    int lit = 0;
                    foreach (Animator slot in row.collectibles)
                    {
                        if (slot.gameObject.activeSelf)
                        {
                            visible++;
                            lit += slot.GetBool("IsUnlocked") ? 1 : 0;
                        }
                    }
                    if (row.level.gameObject.activeSelf)
                    {
                        rows.Add(row.level.text + " " + lit + "/" + visible);
                    }
                }
                acts.Add(tile.act.text + ": " + string.Join(", ", rows));
            }
            string now = string.Join(" | ", acts);
            if (now != gallery)
            {
                report("gallery: " + now);
            }
            gallery = now;
        }

        private string difficulty;

        /// <summary>The difficulty the difficulty popup points at while it is open.</summary>
        private void PollDifficulty()
        {
            string now = null;
            foreach (AbstractMenu menu in shown)
            {
                DifficultyPopup popup = menu as DifficultyPopup;
                if (popup != null && popup)
                {
                    now = popup.GetDifficulty().ToString();
                }
            }
            if (now != null && now != difficulty)
            {
                report("difficulty: " + now);
            }
            difficulty = now;
        }

        private string levelFilters;
        private string leaderboard;

        /// <summary>
        /// The level selector's filters as they change (their first values, set as it opens, are not reported), and its
        /// leaderboard while shown: the board's title and its rows (rank, name and time, as each slot shows them), or its error.
        /// </summary>
        private void PollLevelSelector()
        {
            LevelSelectorFilters filters = UnityEngine.Object.FindObjectOfType<LevelSelectorFilters>();
            string now = filters != null ? filters.difficulty + ", " + (filters.isAnyPercent ? "any%" : "100%") : null;
            if (levelFilters != null && now != null && now != levelFilters)
            {
                report("level filters: " + now);
            }
            levelFilters = now;

            Leaderboard board = UnityEngine.Object.FindObjectOfType<Leaderboard>();
            now = null;
            if (board != null && board.isActiveAndEnabled && !board.isLoading)
            {
                LeaderboardRunSlot[] runs = board.scrollingContent.GetComponentsInChildren<LeaderboardRunSlot>();
                now = board.levelText.text + ": " + (board.errorContainer.gameObject.activeSelf ? board.errorMessage.text
                    : runs.Length + " runs" + string.Concat(Array.ConvertAll(runs, r => ", " + r.rank.text + " " + r.playerName.text + " " + r.time.text)));
            }
            if (now != leaderboard)
            {
                report(now != null ? "leaderboard: " + now : "leaderboard hidden");
            }
            leaderboard = now;
        }

        private readonly Dictionary<MenuSlider, int> sliderValues = new Dictionary<MenuSlider, int>();

        /// <summary>A slider's value as the player moves it (its first value, set as it opens, is not reported).</summary>
        private void PollSliders()
        {
            foreach (MenuSlider slider in UnityEngine.Object.FindObjectsOfType<MenuSlider>())
            {
                int before;
                int value = slider.GetValue();
                if (sliderValues.TryGetValue(slider, out before) && before != value)
                {
                    report("slider " + slider.name + ": " + value);
                }
                sliderValues[slider] = value;
            }
        }

        private readonly Dictionary<MenuListSelector, string> listTexts = new Dictionary<MenuListSelector, string>();
        private readonly Dictionary<MenuToggle, bool> toggleStates = new Dictionary<MenuToggle, bool>();

        /// <summary>
        /// The entry a list shows, as it comes into view and as it changes (a new language rewrites it), and an option
        /// toggle's state as the player flips it (its first state, set as it opens, is not reported).
        /// </summary>
        private void PollListsAndToggles()
        {
            foreach (MenuListSelector list in UnityEngine.Object.FindObjectsOfType<MenuListSelector>())
            {
                string before;
                string text = list.label != null ? list.label.text : string.Empty;
                if (text.Length > 0 && (!listTexts.TryGetValue(list, out before) || before != text))
                {
                    report("list " + list.name + ": " + text);
                    listTexts[list] = text;
                }
            }
            foreach (MenuToggle toggle in UnityEngine.Object.FindObjectsOfType<MenuToggle>())
            {
                bool before;
                if (toggle.GetComponentInParent<OptionsTab>() != null && toggleStates.TryGetValue(toggle, out before) && before != toggle.isSelected)
                {
                    report("toggle " + toggle.name + ": " + (toggle.isSelected ? "on" : "off"));
                }
                toggleStates[toggle] = toggle.isSelected;
            }
        }

        private void PollMenus()
        {
            MenuSystem system = Singletons.menu;
            List<AbstractMenu> open = new List<AbstractMenu>();
            List<AbstractMenu> candidates = new List<AbstractMenu>();
            if (system != null && ShownMenusField != null)
            {
                List<AbstractMenu> list = ShownMenusField.GetValue(system) as List<AbstractMenu>;
                if (list != null)
                {
                    foreach (AbstractMenu menu in list)
                    {
                        if ((object)menu != null)
                        {
                            open.Add(menu);
                        }
                    }
                }
                // In the order they were shown: a menu shown and hidden within one frame is no longer listed, but it
                // stays under the menu system until the end of the frame destroys it.
                foreach (Transform child in system.transform)
                {
                    AbstractMenu menu = child.GetComponent<AbstractMenu>();
                    if (menu != null)
                    {
                        candidates.Add(menu);
                    }
                }
                foreach (AbstractMenu menu in open)
                {
                    if (!candidates.Contains(menu))
                    {
                        candidates.Add(menu);
                    }
                }
            }
            foreach (AbstractMenu menu in candidates)
            {
                if (!shown.Contains(menu) && (open.Contains(menu) || !hidden.Contains(menu)))
                {
                    report("menu shown: " + menu.menuType);
                    shown.Add(menu);
                }
                if (shown.Contains(menu) && !open.Contains(menu))
                {
                    report("menu hidden: " + menu.menuType);
                    shown.Remove(menu);
                    hidden.Add(menu);
                }
            }
            foreach (AbstractMenu menu in shown.ToArray())
            {
                if (!candidates.Contains(menu))
                {
                    report("menu hidden: " + menu.menuType);
                    shown.Remove(menu);
                }
            }
            hidden.RemoveWhere(menu => !candidates.Contains(menu));
        }

        private void PollMainMenuState()
        {
            string state = null;
            MainMenu mainMenu = null;
            foreach (AbstractMenu menu in shown)
            {
                mainMenu = menu as MainMenu;
                if (mainMenu != null)
                {
                    break;
                }
            }
            if (mainMenu != null && mainMenu)
            {
                try
                {
                    state = mainMenu.state.ToString();
                }
                catch (Exception)
                {
                    state = null;
                }
            }
            if (state != null && state != mainMenuState)
            {
                report("main menu state: " + state);
            }
            mainMenuState = state;
        }

        /// <summary>
        /// A button counts as highlighted once it has been hovered and visible for two frames: a list that is hidden
        /// as it opens (faded out, its default button hovered by its own Start) is not reported.
        /// </summary>
        private void PollHover()
        {
            HashSet<MenuButton> now = new HashSet<MenuButton>();
            foreach (MenuButton button in UnityEngine.Object.FindObjectsOfType<MenuButton>())
            {
                if (button.isHover && button.isActiveAndEnabled && IsVisible(button.transform))
                {
                    now.Add(button);
                }
            }
            foreach (MenuButton button in now)
            {
                int since;
                if (!hoverSince.TryGetValue(button, out since))
                {
                    hoverSince[button] = Time.frameCount;
                }
                else if (since >= 0 && Time.frameCount - since >= 1)
                {
                    report("highlighted: " + button.name);
                    hoverSince[button] = -1;
                }
            }
            foreach (MenuButton button in new List<MenuButton>(hoverSince.Keys))
            {
                if (!now.Contains(button))
                {
                    hoverSince.Remove(button);
                }
            }
        }

        /// <summary>Under no CanvasGroup faded below half (the main menu hides its side panels by fading them out).</summary>
        private static bool IsVisible(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha < 0.5f)
                {
                    return false;
                }
            }
            return true;
        }

        private void PollSlots()
        {
            if (SlotSelectedField == null)
            {
                return;
            }
            HashSet<AbstractSlotItem> now = new HashSet<AbstractSlotItem>();
            foreach (AbstractSlotItem slot in UnityEngine.Object.FindObjectsOfType<AbstractSlotItem>())
            {
                if ((bool)SlotSelectedField.GetValue(slot))
                {
                    now.Add(slot);
                }
            }
            foreach (AbstractSlotItem slot in now)
            {
                if (!selectedSlots.Contains(slot))
                {
                    report("save slot selected: " + (slot.slotIndex + 1) + (slot is NewGameSlotItem ? " (empty: new game)" : " (saved game)"));
                }
            }
            selectedSlots.Clear();
            selectedSlots.UnionWith(now);
        }
    }
}

namespace Host
{
    /// <summary>The start's own object: polls the watcher late in each frame, before the frame's deferred destroys.</summary>
    internal sealed class HostObserver : MonoBehaviour
    {
        public MenuWatcher watcher;

        private void LateUpdate()
        {
            if (watcher != null)
            {
                watcher.Poll();
            }
        }
    }
}
