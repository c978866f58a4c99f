using System;
using System.Collections.Generic;
using System.Reflection;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The blank placeholder prefabs the code asks for: the ones Startup's fields name, the ones loaded by path
    /// (ResourcesItemLoader paths and the EMenu paths), and the main menu with the buttons and panels a player moves
    /// through. No art: components and the children their fields need, nothing more.
    /// </summary>
    public sealed class GamePrefabs
    {
        // Resources paths the Startup loaders point at (the scene's values are not known; these are the start's).
        public const string InputManagerPath = "Managers/RewiredInputManager";
        public const string MasterMixerPath = "Audio/MasterMixer";
        public const string MasterAudioPath = "Audio/MasterAudio";
        public const string SpeedrunPrefabPath = "Gameplay/HardModeLevelObjects";
        public const string NoxGhostPath = "Gameplay/NoxGhost";
        public const string VoiceOverDataPath = "VoiceOver/VoiceOverData";
        // Resources paths the data files under Resources/ name (Config/VoiceOver's loader, Config/Story's prefabs).
        public const string LevelVoiceOverPath = "VoiceOver/LevelVoiceOver";
        public const string OrbCollectibleFollowerPath = "Collectibles/OrbCollectibleFollower";
        public const string OrbCollectiblePath = "Collectibles/OrbCollectible";
        public const string KamloopCollectiblePath = "Collectibles/KamloopCollectible";
        public const string CheckpointCollectibleBackgroundPath = "Collectibles/CheckpointCollectibleBackground";
        // The video player object the engine's video player wrapper instantiates (VideoPlayerWrapper's resource).
        public const string VideoPlayerPath = "VideoUtils/VideoPlayer";

        // Buses the settings set volumes on (LightFallSettings' categories other than Master).
        private static readonly string[] Buses = { "Music", "SFX", "Ambience", "VoiceOver" };

        // Sound groups the code plays by name (string literals passed to the audio calls in src/).
        private static readonly string[] SoundGroups =
        {
            "Ambience_FinalBoss_Loop", "Bat_Die", "Bat_Flight_Loop", "Bat_Trigger", "Blox_FailSpawn", "Blox_Recharge", "Blox_Spawn", "Blox_Spin", "Boat_Crash",
            "Boat_Fall", "Boat_Move_Loop", "Boat_Stop", "Checkpoint_Trigger", "Checkpoint_TurnIn", "Collectibles_Collect",
            "Collectibles_KamloopBreakFree", "Crystal_PopOutIntense", "Divinities_PlatformTrigger_Standalone",
            "DivinityGem_PickUp", "DivinityGem_TurnIn", "Earthquake_Loop", "FallingPlatform_Fall_Loop",
            "FallingRock_Explosion", "FinalBoss_GroundLower", "FinalBoss_Pillars_Pop", "FinalBoss_Pillars_Warning",
            "FirasEnigmaA3L04_ActivateAnimal", "FirasEnigmaA3L04_Cog_Loop", "FirasEnigmaA3L04_Complete",
            "FirasEnigmaA3L04_Fail", "FirasEnigmaA3L04_Next", "FirasEnigmaA3L04_Platform_Initialize",
            "FirasEnigmaA3L04_Platform_Trigger", "Laser_Blocked_Loop", "Laser_Idle_Loop", "LevelPortal_Trigger",
            "Mictlan_GetHit", "Mictlan_PlatformVanish", "NoBloxZone_Active_Loop", "NoBloxZone_Enter", "NoBloxZone_Exit",
            "NoxPlatform_Despawn", "NoxPlatform_Spawn", "Nox_Death", "Nox_GrabWall", "Nox_Landing_Blox", "Nox_WallSlide_Grass",
            "Portal_Teleport", "Prologue", "Rhino_Charging", "Rhino_Footstep_Loop", "Rhino_Hit",
            "ShooterBullet_Destroyed", "Shooter_Attack", "Shooter_Close", "Shooter_Open", "Slime_Die", "Slime_Respawn",
            "Stryx_GameCredits", "Tear_Destroyed", "UI_Back", "UI_Confirm", "UI_ExtraOption", "UI_Invalid",
            "UI_Navigation", "UI_OptionsTab", "WaspNest_Destroyed", "Wasp_Attack", "Wasp_Die", "Wasp_Respawn"
        };

        // Menus whose class is not named after the EMenu value.
        private static readonly Dictionary<EMenu, Type> MenuClasses = new Dictionary<EMenu, Type>
        {
            { EMenu.ActWelcome, typeof(ActWelcomeMenu) },
            { EMenu.Blocker, typeof(BlockerScreen) },
            { EMenu.Collectibles, typeof(CollectiblesMenu) },
            { EMenu.GhostManager, typeof(GhostManagerMenu) },
            { EMenu.SpeedRunEnd, typeof(SpeedrunEndMenu) },
            { EMenu.StoryEnd, typeof(StoryEndMenu) },
            { EMenu.Subtitles, typeof(SubtitlesUI) },
            { EMenu.CheatMenu, typeof(TelmeTra.CheatMenu) },
        };

        private readonly PrefabBuilder b = new PrefabBuilder();

        // The options prefab, shown by the main menu's options panel and by the pause menu's options.
        private GameObject optionsPrefab;

        /// <summary>Menus with a path but no menu class in the code (reported once at start).</summary>
        public readonly List<string> MenusWithoutClass = new List<string>();

        // Startup's prefabs, made once.
        public GameObject AudioControllerPrefab;
        public GameObject SfxPlaylistControllerPrefab;
        public GameObject MusicPlayerPrefab;
        public GameObject MenuSystemPrefab;
        public GameObject BackgroundPrefab;
        public GameObject SaveGamePrefab;
        public GameObject AchievementsManagerPrefab;

        public ResourcesItemLoader VoiceOverDataLoader;
        public ResourcesItemLoader SpeedrunPrefabLoader;
        public ResourcesItemLoader MasterMixerLoader;
        public ResourcesItemLoader MasterAudioLoader;
        public ResourcesItemLoader InputManagerLoader;
        public ResourcesItemLoader NoxGhostLoader;

        public GamePrefabs()
        {
            // Optional references the code tests before use: left unset, as a prefab without them would be.
            b.LeaveNull(typeof(MainMenu), "cheatBtn");
            b.LeaveNull(typeof(MainMenu), "cheatBtnArrow");
            b.LeaveNull(typeof(PauseMenu), "cheatMenuButton");
            b.LeaveNull(typeof(Startup), "spawnCheckpoint");
            // Only the main list's buttons open a panel; the side panels' buttons name none.
            b.LeaveNull(typeof(MainMenuButton), "panel");
        }

        #region Everything

        public void BuildAndRegister()
        {
            BuildLoaderPrefabs();
            BuildStartupPrefabs();
            RegisterMenus();
            RegisterCharacterPrefabs();
        }

        #endregion

        #region Loaded by path (ResourcesItemLoader)

        private static ResourcesItemLoader Loader(string path)
        {
            ResourcesItemLoader loader = ScriptableObject.CreateInstance<ResourcesItemLoader>();
            loader.name = path.Substring(path.LastIndexOf('/') + 1) + "Loader";
            loader.resourcesPath = path;
            return loader;
        }

        /// <summary>The video player object, which plays the cinematics' clips.</summary>
        public void RegisterVideoPlayer()
        {
            Resources.Register(VideoPlayerPath, b.Prefab("VideoPlayer", false, typeof(UnityEngine.Video.VideoPlayer)));
        }

        private void BuildLoaderPrefabs()
        {
            // The Rewired input manager: Rewired's stand-in is static, so the prefab is a named blank object.
            GameObject inputManager = b.Prefab(EName.INPUT_MANAGER, false);
            Resources.Register(InputManagerPath, inputManager);

            // The audio mixer: its snapshots are the EAudioSnapshot names, which AudioController looks up.
            AudioMixer mixer = (AudioMixer)Activator.CreateInstance(typeof(AudioMixer), true);
            mixer.name = "MasterMixer";
            PrefabBuilder.Set(mixer, "m_Snapshots", Enum.GetNames(typeof(EAudioSnapshot)));
            Resources.Register(MasterMixerPath, mixer);

            // MasterAudio: the buses the settings drive and the sound groups the code plays.
            GameObject masterAudioGo = b.Prefab("MasterAudio", false, typeof(MasterAudio));
            MasterAudio masterAudio = masterAudioGo.GetComponent<MasterAudio>();
            foreach (string bus in Buses)
            {
                masterAudio.groupBuses.Add(new GroupBus { busName = bus });
            }
            masterAudio.soundGroupNames.AddRange(SoundGroups);
            masterAudio.customEventNames.AddRange(new[] { EAudioEvent.MUSIC_CLIP_ENDED, EAudioEvent.MUSIC_CLIP_STARTED });
            Resources.Register(MasterAudioPath, masterAudioGo);

            // The hard-mode objects a level adds on Hard, and the speedrun ghost: blank.
            Resources.Register(SpeedrunPrefabPath, b.Prefab("HardModeLevelObjects", false));
            GameObject ghost = b.Prefab("NoxGhost", false, typeof(NoxGhost));
            b.FillTree(ghost);
            Resources.Register(NoxGhostPath, ghost);

            // The level voice-over data Config/VoiceOver's loader points at, one blank set for every story level: only
            // the sequence Config/Cinematic names for the outros, empty (no lines, no audio).
            GameObject voiceOver = b.Prefab("LevelVoiceOver", false, typeof(VoiceOverData));
            voiceOver.GetComponent<VoiceOverData>().sequencesData = new List<VoiceOverSequenceData>
            {
                new VoiceOverSequenceData { name = "Outro", audioID = string.Empty, texts = new List<VoiceOverInfo>() }
            };
            Resources.Register(LevelVoiceOverPath, voiceOver);

            // Config/Story's collectible prefabs: the orb that follows the player once picked up, the orb and the
            // pick-up shown in the readers and at checkpoints (their animators play the unlock), a checkpoint's backing.
            Resources.Register(OrbCollectibleFollowerPath, b.Prefab("OrbCollectibleFollower", false, typeof(Animator), typeof(TargetFollower)));
            Resources.Register(OrbCollectiblePath, b.Prefab("OrbCollectible", false, typeof(Animator)));
            Resources.Register(KamloopCollectiblePath, b.Prefab("KamloopCollectible", false, typeof(Animator)));
            Resources.Register(CheckpointCollectibleBackgroundPath, b.Prefab("CheckpointCollectibleBackground", false));

            RegisterVideoPlayer();

            // The voice-over loader is named by Startup but not read (VoiceOverConfig has its own loaders): unregistered.
            VoiceOverDataLoader = Loader(VoiceOverDataPath);
            SpeedrunPrefabLoader = Loader(SpeedrunPrefabPath);
            MasterMixerLoader = Loader(MasterMixerPath);
            MasterAudioLoader = Loader(MasterAudioPath);
            InputManagerLoader = Loader(InputManagerPath);
            NoxGhostLoader = Loader(NoxGhostPath);
        }

        #endregion

        #region Startup's prefabs

        private void BuildStartupPrefabs()
        {
            AudioControllerPrefab = b.Prefab("AudioController", false, typeof(AudioController));
            AudioController audio = AudioControllerPrefab.GetComponent<AudioController>();
            audio.musicPlaylistPrefab = b.Prefab("MusicPlaylistController", false, typeof(PlaylistController));
            audio.worldSoundPrefab = b.Prefab("WorldSound", false, typeof(WorldSound));
            b.FillTree(AudioControllerPrefab);

            SfxPlaylistControllerPrefab = b.Prefab("SFXPlaylistController", false, typeof(PlaylistController));

            MusicPlayerPrefab = b.Prefab("MusicPlayer", false, typeof(MusicPlayer));
            b.FillTree(MusicPlayerPrefab);

            MenuSystemPrefab = b.Prefab("MenuSystem", true, typeof(Canvas), typeof(MenuSystem));

            BackgroundPrefab = Menu(EMenu.Background, typeof(AbstractMenu));

            SaveGamePrefab = b.Prefab("SaveGame", false, typeof(SaveGame));
            b.FillTree(SaveGamePrefab);

            AchievementsManagerPrefab = b.Prefab("AchievementsManager", false, typeof(LightFallAchievements));
            b.FillTree(AchievementsManagerPrefab);
        }

        #endregion

        #region Character prefabs (Config/Skins)

        // Resources paths the skins' loaders under Config/Skins name.
        public const string NoxPath = "Characters/Nox";
        public const string BloxAnchorPath = "Characters/BloxAnchor";
        public const string NoxParticlesPath = "Characters/NoxParticles";
        public const string PetPath = "Characters/Pet";

        /// <summary>
        /// The skins' prefabs: the player with its state, controller, animations and Blox input; the Blox anchor with
        /// the block, its spin and its asset; the particles handler; the pet that follows the player.
        /// </summary>
        private void RegisterCharacterPrefabs()
        {
            // The navigation areas are built from their object's own collider: no override is set.
            PrefabBuilder c = new PrefabBuilder();
            c.LeaveNull(typeof(TelmeTra.CharacterNavigation.DynamicNavigationArea), "overrideCollider");

            GameObject nox = c.Prefab("Nox", false, typeof(BoxCollider2D));
            nox.tag = ETag.PLAYER;
            nox.GetComponent<BoxCollider2D>().size = new Vector2(1f, 2f);
            NoxCharacterController controller = nox.AddComponent<NoxCharacterController>();
            controller.config = new TelmeTra.CharacterNavigation.AreaNavigator.Config();
            controller.gravityScale = 3f;
            controller.wallFriction = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            controller.wallGravity = AnimationCurve.Linear(0f, 0.5f, 1f, 1f);
            controller.slopeSlidingGravity = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            nox.AddComponent<Camera2D.Actor>();
            nox.AddComponent<NoxState>();
            NoxAnimations animations = nox.AddComponent<NoxAnimations>();
            animations.noxController = controller;
            animations.anim = c.Child(nox, "Anim", typeof(Animator)).GetComponent<Animator>();
            animations.deathAnim = c.Child(nox, "DeathAnim", typeof(Animator)).GetComponent<Animator>();
            nox.AddComponent<NoxBlox>().bloxFXAnimMain = c.Child(nox, "BloxFX", typeof(Animator)).GetComponent<Animator>();
            c.FillTree(nox);
            Resources.Register(NoxPath, nox);

            GameObject anchor = c.Prefab("BloxAnchor", false);
            GameObject blox = c.Child(anchor, "Blox", typeof(BoxCollider2D), typeof(Rigidbody2D), typeof(BloxDynamicArea), typeof(Camera2D.Actor), typeof(Blox));
            blox.tag = "Blox";
            blox.GetComponent<BoxCollider2D>().size = new Vector2(2f, 1f);
            GameObject spin = c.Prefab("BloxSpin", false, typeof(Animator), typeof(BoxCollider2D), typeof(Rigidbody2D), typeof(BloxSpinInstanceDynamicArea));
            spin.tag = "Blox";
            spin.GetComponent<BoxCollider2D>().size = new Vector2(2f, 1f);
            PrefabBuilder.Set(blox.GetComponent<Blox>(), "spinPrefab", spin);
            c.Child(anchor, "NoxBloc", typeof(Animator), typeof(BloxAsset));
            c.FillTree(anchor);
            c.FillTree(spin);
            Resources.Register(BloxAnchorPath, anchor);

            GameObject particles = c.Prefab("NoxParticles", false);
            NoxParticles noxParticles = particles.AddComponent<NoxParticles>();
            noxParticles.sprintParticles = c.Child<ParticleSystem>(particles, "Sprint");
            noxParticles.landingParticles = c.Child<ParticleSystem>(particles, "Landing");
            noxParticles.wallJumpParticles = c.Child<ParticleSystem>(particles, "WallJump");
            c.FillTree(particles);
            Resources.Register(NoxParticlesPath, particles);

            GameObject pet = c.Prefab("Pet", false, typeof(TargetFollower));
            c.FillTree(pet);
            Resources.Register(PetPath, pet);
        }

        #endregion

        #region Collectibles gallery

        /// <summary>
        /// The gallery's panel, which the collectibles menu instantiates in its container: a tile per act, each with a
        /// level row per level of the longest act and three collectible slots a row.
        /// </summary>
        private void AddCollectiblesPanel(GameObject menu)
        {
            GameObject panelGo = b.Prefab("CollectiblesPanel", true);
            CollectiblesPanel panel = panelGo.AddComponent<CollectiblesPanel>();
            panel.data = new OrderDependentComponentData(true, false) { customInputOrder = new MenuComponent[] { panel } };
            panel.initialTileContainer = PrefabBuilder.AddOrGet<RectTransform>(b.Child(panelGo, "Tiles"));

            GameObject tileGo = b.Prefab("ActTile", true);
            CollectiblesActTile tile = tileGo.AddComponent<CollectiblesActTile>();
            tile.act = b.Child<Text>(tileGo, "Act");
            tile.levels = new CollectiblesActTile.LevelData[4];
            for (int i = 0; i < tile.levels.Length; i++)
            {
                GameObject rowGo = b.Child(tileGo, "Level" + i);
                CollectiblesActTile.LevelData row = new CollectiblesActTile.LevelData();
                row.level = b.Child<Text>(rowGo, "Name");
                row.collectibles = new Animator[3];
                for (int j = 0; j < row.collectibles.Length; j++)
                {
                    row.collectibles[j] = b.Child<Animator>(rowGo, "Collectible" + j);
                }
                tile.levels[i] = row;
            }
            b.FillTree(tileGo);
            panel.actTilePrefab = tileGo;
            b.FillTree(panelGo);
            menu.GetComponent<CollectiblesMenu>().panelPrefab = panelGo;
        }

        #endregion

        #region Menus

        /// <summary>A menu prefab: a UI root with the menu's class, of that menu type, filled.</summary>
        private GameObject Menu(EMenu menuType, Type menuClass)
        {
            GameObject root = b.Prefab(menuType.ToString(), true, typeof(Canvas));
            AbstractMenu menu = (AbstractMenu)root.AddComponent(menuClass);
            menu.menuType = menuType;
            b.FillTree(root);
            return root;
        }

        private static Type FindMenuClass(EMenu menuType)
        {
            Type type;
            if (MenuClasses.TryGetValue(menuType, out type))
            {
                return type;
            }
            string name = menuType.ToString();
            foreach (Type candidate in typeof(AbstractMenu).Assembly.GetTypes())
            {
                if (typeof(AbstractMenu).IsAssignableFrom(candidate) && !candidate.IsAbstract &&
                    (candidate.Name == name || candidate.Name == name + "Menu" || candidate.Name == name + "Screen" || candidate.Name == name + "UI"))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>Registers a prefab for every EMenu path: the main menu built in full, the others filled blank.</summary>
        private void RegisterMenus()
        {
            foreach (EMenu menuType in (EMenu[])Enum.GetValues(typeof(EMenu)))
            {
                string path = menuType.GetPath();
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                GameObject prefab;
                if (menuType == EMenu.MainMenu)
                {
                    prefab = BuildMainMenu();
                }
                else if (menuType == EMenu.PauseMenu)
                {
                    prefab = BuildPauseMenu();
                }
                else
                {
                    Type menuClass = FindMenuClass(menuType);
                    if (menuClass == null)
                    {
                        MenusWithoutClass.Add(menuType + " (" + path + ")");
                        continue;
                    }
                    prefab = Menu(menuType, menuClass);
                    if (menuType == EMenu.CheatMenu)
                    {
                        // Like the main menu, the cheat menu registers its own listeners first in its input order.
                        AbstractMenu cheatMenu = prefab.GetComponent<AbstractMenu>();
                        cheatMenu.data.customInputOrder = new MenuComponent[] { cheatMenu };
                    }
                    else if (menuType == EMenu.OptionsMenu)
                    {
                        // The pause menu's options show the main menu's options prefab (built before, MainMenu < OptionsMenu).
                        prefab.GetComponent<OptionsMenu>().optionsPrefab = optionsPrefab;
                    }
                    else if (menuType == EMenu.Collectibles)
                    {
                        AddCollectiblesPanel(prefab);
                    }
                    else if (menuType == EMenu.ListSelectionPopup)
                    {
                        AddListEntries(prefab);
                    }
                    else if (menuType == EMenu.HUD)
                    {
                        // The notification's prompt: the Image its swapper sets.
                        PrefabBuilder.AddOrGet<Image>(prefab.GetComponent<HUD>().notifInput.gameObject);
                    }
                }
                Resources.Register(path, prefab);
            }
        }

        #endregion

        #region List popup

        // The most entries a list shows: the map's speedrun list (run, race, imports, export, exports, folders).
        private const int ListEntries = 6;

        /// <summary>The list popup's entry buttons under its buttonsParent, in a column, each with the label its entry's name goes in.</summary>
        private void AddListEntries(GameObject popup)
        {
            MenuButtonGroup group = (MenuButtonGroup)PrefabBuilder.Get(popup.GetComponent<ListSelectionPopup>(), "buttonsParent");
            MenuButton[] entries = new MenuButton[ListEntries];
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = Button<ListSelectionButton>(group.gameObject, "Entry" + i, i);
            }
            LinkColumn(entries);
            b.FillTree(popup);
        }

        #endregion

        #region Pause menu

        /// <summary>The pause menu: its six buttons in a column, each with the arrow anchor its index picks.</summary>
        private GameObject BuildPauseMenu()
        {
            GameObject root = b.Prefab(EMenu.PauseMenu.ToString(), true, typeof(Canvas));
            PauseMenu pause = root.AddComponent<PauseMenu>();
            pause.menuType = EMenu.PauseMenu;
            pause.resumeButton = Button<MenuButton>(root, "Resume", 0);
            pause.lastCheckpointButton = Button<MenuButton>(root, "LastCheckpoint", 1);
            pause.restartLevelButton = Button<MenuButton>(root, "RestartLevel", 2);
            pause.optionsButton = Button<MenuButton>(root, "Options", 3);
            pause.collectiblesButton = Button<MenuButton>(root, "Collectibles", 4);
            pause.mainMenuButton = Button<MenuButton>(root, "MainMenu", 5);
            LinkColumn(new[] { pause.resumeButton, pause.lastCheckpointButton, pause.restartLevelButton, pause.optionsButton, pause.collectiblesButton, pause.mainMenuButton });
            pause.arrow = PrefabBuilder.AddOrGet<RectTransform>(b.Child(root, "Arrow"));
            pause.arrowAnchors = new RectTransform[6];
            for (int i = 0; i < pause.arrowAnchors.Length; i++)
            {
                pause.arrowAnchors[i] = PrefabBuilder.AddOrGet<RectTransform>(b.Child(root, "ArrowAnchor" + i));
                pause.arrowAnchors[i].localPosition = new Vector3(-60f, -40f * i, 0f);
            }
            b.FillTree(root);
            return root;
        }

        #endregion

        #region Main menu

        private struct ButtonEntry
        {
            public string Label;
            public EMainMenuState State;

            public ButtonEntry(string label, EMainMenuState state)
            {
                Label = label;
                State = state;
            }
        }

        // The main list: what a player moves through from the landing screen on.
        private static readonly ButtonEntry[] MainButtons =
        {
            new ButtonEntry("Continue", EMainMenuState.Continue),
            new ButtonEntry("LoadGame", EMainMenuState.LoadGame),
            new ButtonEntry("Options", EMainMenuState.Options),
            new ButtonEntry("Extras", EMainMenuState.Extras),
            new ButtonEntry("Credits", EMainMenuState.Credits),
            new ButtonEntry("Quit", EMainMenuState.Quit),
            // The level selector in its two modes, below the list so the rows above keep their places.
            new ButtonEntry("LevelSelect", EMainMenuState.LevelSelect),
            new ButtonEntry("SpeedRun", EMainMenuState.SpeedRun),
        };

        /// <summary>
        /// The main menu: panels in the order MainMenu.Awake reads them (0 Continue, 1 save slots, 2 level selector,
        /// 3 and 4 the left-side panels, 5 Options, 6 Credits, 7 Quit, 8 news), and the button configs on the left
        /// panel, each button bound to its state's panel.
        /// </summary>
        private GameObject BuildMainMenu()
        {
            GameObject root = b.Prefab("MainMenu", true, typeof(Canvas), typeof(Animator));
            MainMenu mainMenu = root.AddComponent<MainMenu>();
            mainMenu.menuType = EMenu.MainMenu;
            // The menu registers its own listeners (transition lock, cheat codes) as the first of its input order.
            mainMenu.data.customInputOrder = new MenuComponent[] { mainMenu };

            GameObject[] panels = new GameObject[9];
            panels[0] = b.Child(root, "ContinuePanel", typeof(ContinueMainMenuPanel));
            panels[1] = BuildSaveSlotPanel(root);
            panels[2] = BuildLevelSelector(root);
            panels[3] = b.Child(root, "LeftPanel");
            panels[4] = b.Child(root, "LeftScrollPanel");
            panels[5] = BuildOptionsPanel(root);
            panels[6] = b.Child(root, "CreditsPanel", typeof(CreditsMainMenuPanel));
            panels[7] = b.Child(root, "QuitPanel", typeof(QuitMainMenuPanel));
            panels[8] = BuildNewsPanel(root);
            mainMenu.panels = panels;

            Dictionary<EMainMenuState, MainMenuPanel> panelByState = new Dictionary<EMainMenuState, MainMenuPanel>
            {
                { EMainMenuState.Continue, panels[0].GetComponent<MainMenuPanel>() },
                { EMainMenuState.LoadGame, panels[1].GetComponent<MainMenuPanel>() },
                { EMainMenuState.LevelSelect, panels[2].GetComponent<MainMenuPanel>() },
                { EMainMenuState.SpeedRun, panels[2].GetComponent<MainMenuPanel>() },
                { EMainMenuState.Options, panels[5].GetComponent<MainMenuPanel>() },
                { EMainMenuState.Credits, panels[6].GetComponent<MainMenuPanel>() },
                { EMainMenuState.Quit, panels[7].GetComponent<MainMenuPanel>() },
            };

            // Both the config for players with a save and the one for a first launch list the same buttons here.
            mainMenu.defaultButtonConfig = BuildButtonConfig(panels[3], "DefaultButtons", panelByState);
            mainMenu.newGameButtonConfig = BuildButtonConfig(panels[3], "NewGameButtons", panelByState);
            mainMenu.cubeGameButtonConfig = b.Child<MainMenuButtonsConfig>(panels[3], "CubeGameButtons");
            mainMenu.onlySpeedrunButtonConfig = b.Child<MainMenuButtonsConfig>(panels[3], "OnlySpeedrunButtons");
            mainMenu.eventsButtonConfig = b.Child<MainMenuButtonsConfig>(panels[3], "EventsButtons");

            b.FillTree(root);

            // Placeholders have no animations: the panels switch at once.
            foreach (MainMenuPanel panel in root.GetComponentsInChildren<MainMenuPanel>(true))
            {
                panel.hasMainMenuFadeInAnim = false;
                panel.hasMainMenuFadeOutAnim = false;
            }
            return root;
        }

        private MainMenuButtonsConfig BuildButtonConfig(GameObject parent, string name, Dictionary<EMainMenuState, MainMenuPanel> panelByState)
        {
            GameObject go = b.Child(parent, name);
            MainMenuButtonsConfig config = go.AddComponent<MainMenuButtonsConfig>();

            List<MenuButton> buttons = new List<MenuButton>();
            MainMenuButtonsList list = ButtonsList(go, "MainButtons");
            foreach (ButtonEntry entry in MainButtons)
            {
                MainMenuButton button = Button<MainMenuButton>(list.gameObject, entry.Label, buttons.Count);
                button.state = entry.State;
                MainMenuPanel panel;
                // Extras opens the side child panel instead of a panel of its own; its button still names one so the
                // menu takes the click.
                button.panel = panelByState.TryGetValue(entry.State, out panel) ? panel : panelByState[EMainMenuState.Continue];
                buttons.Add(button);
                if (entry.State == EMainMenuState.Quit)
                {
                    config.quitButton = button;
                    config.quitArrow = b.Child(go, "QuitArrow");
                }
            }
            FinishButtonsList(list, buttons);
            config.mainButtonsList = list;
            config.childPanel = BuildSideChildPanel(go);
            return config;
        }

        /// <summary>A button list: a CanvasGroup (faded by the configs), an arrow, and one arrow anchor per button.</summary>
        private MainMenuButtonsList ButtonsList(GameObject parent, string name)
        {
            GameObject go = b.Child(parent, name, typeof(CanvasGroup));
            MainMenuButtonsList list = go.AddComponent<MainMenuButtonsList>();
            list.arrow = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "Arrow"));
            return list;
        }

        private void FinishButtonsList(MainMenuButtonsList list, List<MenuButton> buttons)
        {
            list.buttons = buttons.ToArray();
            RectTransform[] anchors = new RectTransform[buttons.Count];
            for (int i = 0; i < anchors.Length; i++)
            {
                anchors[i] = PrefabBuilder.AddOrGet<RectTransform>(b.Child(list.gameObject, "ArrowAnchor" + i));
                anchors[i].localPosition = new Vector3(-60f, -40f * i, 0f);
            }
            list.arrowAnchors = anchors;
        }

        /// <summary>Links buttons in a column: Up and Down move between neighbours, without wrapping.</summary>
        private static void LinkColumn(MenuButton[] buttons)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (i > 0)
                {
                    buttons[i].SetDirection(new InputDirection(EInputDirection.Up, buttons[i - 1]));
                }
                if (i < buttons.Length - 1)
                {
                    buttons[i].SetDirection(new InputDirection(EInputDirection.Down, buttons[i + 1]));
                }
            }
        }

        /// <summary>A button with a text label, placed one row below the previous one.</summary>
        private T Button<T>(GameObject parent, string label, int row) where T : MenuButton
        {
            GameObject go = b.Child(parent, label);
            go.transform.localPosition = new Vector3(0f, -40f * row, 0f);
            Text text = b.Child<Text>(go, "Label");
            text.text = label;
            return go.AddComponent<T>();
        }

        /// <summary>The Extras side panel: cinematics, soundtrack, credits, collectibles and back, with its cinematic list.</summary>
        private MainMenuSideChildPanel BuildSideChildPanel(GameObject parent)
        {
            GameObject go = b.Child(parent, "ExtrasPanel", typeof(CanvasGroup));
            MainMenuSideChildPanel panel = go.AddComponent<MainMenuSideChildPanel>();

            List<MenuButton> buttons = new List<MenuButton>();
            MainMenuButtonsList list = ButtonsList(go, "ExtrasButtons");
            panel.cinematicsBtn = Button<MainMenuButton>(list.gameObject, "Cinematics", 0);
            panel.soundtrackBtn = Button<MainMenuButton>(list.gameObject, "Soundtrack", 1);
            panel.creditsBtn = Button<MainMenuButton>(list.gameObject, "ExtrasCredits", 2);
            panel.collectiblesBtn = Button<MainMenuButton>(list.gameObject, "Collectibles", 3);
            panel.backBtn = Button<MainMenuButton>(list.gameObject, "Back", 4);
            buttons.AddRange(new[] { panel.cinematicsBtn, panel.soundtrackBtn, panel.creditsBtn, panel.collectiblesBtn, panel.backBtn });
            FinishButtonsList(list, buttons);
            panel.buttonsList = list;

            GameObject cinematicsGo = b.Child(go, "CinematicsPanel", typeof(CanvasGroup));
            MainMenuCinematicPanel cinematics = cinematicsGo.AddComponent<MainMenuCinematicPanel>();
            List<MenuButton> cinematicButtons = new List<MenuButton>();
            MainMenuButtonsList cinematicList = ButtonsList(cinematicsGo, "CinematicButtons");
            // One cinematic (the first level's, whose unlock the player's progress decides); Back is appended by the panel.
            MainMenuCinematicButton cinematicButton = Button<MainMenuCinematicButton>(cinematicList.gameObject, "Cinematic0", 0);
            cinematicButton.cinematicLevel = ELevel.A0Prologue;
            cinematicButtons.Add(cinematicButton);
            FinishButtonsList(cinematicList, cinematicButtons);
            cinematics.buttonsList = cinematicList;
            cinematics.backButton = Button<MainMenuButton>(cinematicsGo, "CinematicsBack", 1);
            cinematics.backArrowAnchor = PrefabBuilder.AddOrGet<RectTransform>(b.Child(cinematicsGo, "BackArrowAnchor"));
            panel.cinematicPanel = cinematics;
            return panel;
        }

        /// <summary>The save slots: three anchors to place them, and the two slot prefabs (saved game, new game).</summary>
        private GameObject BuildSaveSlotPanel(GameObject parent)
        {
            GameObject go = b.Child(parent, "SaveSlotPanel");
            SaveSlotPanel panel = go.AddComponent<SaveSlotPanel>();
            panel.slotsContainer = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "SlotsContainer"));
            panel.slotAnchors = new RectTransform[SaveSlotPanel.SLOTS_COUNT];
            panel.slideAnchors = new RectTransform[SaveSlotPanel.SLOTS_COUNT];
            for (int i = 0; i < SaveSlotPanel.SLOTS_COUNT; i++)
            {
                panel.slotAnchors[i] = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "SlotAnchor" + i));
                panel.slotAnchors[i].localPosition = new Vector3(0f, -200f * i, 0f);
                panel.slideAnchors[i] = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "SlideAnchor" + i));
                panel.slideAnchors[i].localPosition = new Vector3(0f, 200f * i, 0f);
            }
            panel.saveSlotPrefab = SlotPrefab("SaveSlot", typeof(SaveSlotItem));
            panel.newGameSlotPrefab = SlotPrefab("NewGameSlot", typeof(NewGameSlotItem));
            return go;
        }

        private GameObject SlotPrefab(string name, Type itemType)
        {
            GameObject go = b.Prefab(name, true, typeof(Animator), itemType);
            b.FillTree(go);
            return go;
        }

        // The audio tab's volume sliders and the buses they drive (LightFallSettings' categories).
        private static readonly string[] VolumeSliders = { "Master", "Music", "SFX", "Ambience", "VoiceOver" };

        // The language list: entry 0 the system's language, then the I2 languages in their order (LightFallSettings'
        // language index).
        private static readonly string[] LanguageItems =
        {
            LocalizationUtils.KEY_LANG_SYSTEM, LocalizationUtils.KEY_LANG_ENGLISH, LocalizationUtils.KEY_LANG_FRENCH,
            LocalizationUtils.KEY_LANG_JAPANESE, LocalizationUtils.KEY_LANG_SPANISH, LocalizationUtils.KEY_LANG_PORTUGUESE,
            LocalizationUtils.KEY_LANG_RUSSIAN, LocalizationUtils.KEY_LANG_CHINESE, LocalizationUtils.KEY_LANG_KOREAN
        };

        /// <summary>
        /// The options panel host and the options prefab it instantiates in its container: the tabs in the order
        /// MenuNextTab reaches them (Audio, General, Graphics, Controls), each a column of the controls that bind the
        /// settings, linked up and down.
        /// </summary>
        private GameObject BuildOptionsPanel(GameObject parent)
        {
            GameObject go = b.Child(parent, "OptionsPanel");
            OptionsMainMenuPanel panel = go.AddComponent<OptionsMainMenuPanel>();
            panel.container = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "Container"));

            GameObject options = b.Prefab("Options", true, typeof(OptionsPanel));
            OptionsTab audio = Tab<OptionsTab>(options, "Audio");
            foreach (string bus in VolumeSliders)
            {
                PrefabBuilder.Set(Slider<AudioSlider>(audio, bus + "Volume"), "bus", bus);
            }

            // The language, and the sprint inversion; the speedrun HUD and ghost rows only show in a speedrun.
            OptionsTab general = Tab<OptionsTab>(options, "General");
            SettingList(general, "Language", ELightFallSetting.Language, true, LanguageItems);
            Row<MenuSettingToggle>(general, "InvertSprint").setting = ELightFallSetting.InvertSprint;
            MenuSettingToggle detailedHud = Row<MenuSettingToggle>(general, "DetailedHud");
            detailedHud.setting = ELightFallSetting.UseDetailedHud;
            detailedHud.gameObject.AddComponent<SpeedrunOption>();
            MenuSettingToggle displayGhost = Row<MenuSettingToggle>(general, "DisplayGhost");
            displayGhost.setting = ELightFallSetting.DisplayGhost;
            displayGhost.gameObject.AddComponent<SpeedrunOption>();

            GraphicsTab graphics = Tab<GraphicsTab>(options, "Graphics");
            ListRow<MenuResolutionSelector>(graphics, "Resolution").doLocalizeItems = false;
            Row<MenuSettingToggle>(graphics, "WindowedMode").setting = ELightFallSetting.WindowedMode;
            graphics.vsync = Row<GraphicsToggle>(graphics, "VSync").gameObject;
            graphics.scaleSlider = Slider<MenuScaleSlider>(graphics, "MenuScale");
            // The smallest scale the settings take (0.5) is the slider's lowest step.
            graphics.scaleSlider.values = new MinMaxInt(5, 10);
            Row<GraphicsToggle>(graphics, "Subtitles").option = GraphicsToggle.GraphicsOption.Subtitles;

            // The layouts, then the vibration strengths through each of the controls the code has for them.
            InputTab input = Tab<InputTab>(options, "Controls");
            input.defaultFirstActive = SettingList(input, "KeyboardLayout", ELightFallSetting.KeyboardLayout, false, "QWERTY", "AZERTY");
            input.defaultFirstActiveSwitch = SettingList(input, "ControllerLayout", ELightFallSetting.ControllerLayout, true,
                LightFallLocalization.KEY_CTRL_LAYOUT_SYSTEM, LightFallLocalization.KEY_CTRL_LAYOUT_DEFAULT, LightFallLocalization.KEY_CTRL_LAYOUT_ASIAN);
            Slider<VibrationSlider>(input, "ShadowCoreVibration").setting = EVibrationSetting.ShadowCore;
            Slider<VibrationSlider>(input, "CinematicsVibration").setting = EVibrationSetting.Cinematics;
            MenuSettingFloatSlider events = Slider<MenuSettingFloatSlider>(input, "EventsVibration");
            events.setting = ELightFallSetting.VibrationEvents;
            events.values = new MinMax(0f, 1f);
            events.incrementSize = 0.1f;
            Row<VibrationToggle>(input, "OthersVibration").setting = EVibrationSetting.Others;

            OptionsPanel optionsPanel = options.GetComponent<OptionsPanel>();
            // The panel registers its own listeners (the tab switches) in its input order.
            optionsPanel.data.customInputOrder = new MenuComponent[] { optionsPanel };
            foreach (OptionsTab tab in options.GetComponentsInChildren<OptionsTab>(true))
            {
                LinkColumn(tab.tabContents.GetComponentsInChildren<MenuButton>(true));
            }
            optionsPanel.sliders = options.GetComponentsInChildren<MenuSlider>(true);
            optionsPanel.fSliders = options.GetComponentsInChildren<MenuFloatSlider>(true);
            optionsPanel.toggles = options.GetComponentsInChildren<MenuToggle>(true);
            optionsPanel.listSelectors = options.GetComponentsInChildren<MenuListSelector>(true);
            b.FillTree(options);
            panel.optionsPrefab = options;
            optionsPrefab = options;
            return go;
        }

        /// <summary>An options tab with its title and its contents, shown while it is the active tab.</summary>
        private T Tab<T>(GameObject options, string name) where T : OptionsTab
        {
            GameObject go = b.Child(options, name + "Tab");
            T tab = go.AddComponent<T>();
            tab.tabName = "Options_" + name;
            tab.tabTitle = b.Child<Text>(go, "Title");
            tab.tabTitle.text = name;
            tab.tabContents = b.Child(go, name + "Contents");
            return tab;
        }

        /// <summary>A control on the next row of a tab, with its name in its label.</summary>
        private T Row<T>(OptionsTab tab, string name) where T : MenuButton
        {
            T control = Button<T>(tab.tabContents, name, tab.tabContents.transform.childCount);
            PrefabBuilder.Set(control, "label", control.GetComponentInChildren<Text>(true));
            return control;
        }

        /// <summary>A slider row: a horizontal bar (a slider takes its direction from the longer side of its background).</summary>
        private T Slider<T>(OptionsTab tab, string name) where T : MenuButton
        {
            T slider = Row<T>(tab, name);
            RectTransform background = PrefabBuilder.AddOrGet<RectTransform>(b.Child(slider.gameObject, "Background"));
            background.sizeDelta = new Vector2(200f, 20f);
            PrefabBuilder.Set(slider, "background", background);
            PrefabBuilder.Set(slider, "fill", PrefabBuilder.AddOrGet<RectTransform>(b.Child(background.gameObject, "Fill")));
            PrefabBuilder.Set(slider, "handle", PrefabBuilder.AddOrGet<RectTransform>(b.Child(background.gameObject, "Handle")));
            return slider;
        }

        /// <summary>A list row: its name in the static label, the entry it shows in a label of its own.</summary>
        private T ListRow<T>(OptionsTab tab, string name) where T : MenuListSelector
        {
            T list = Row<T>(tab, name);
            list.staticLabel = list.label;
            list.label = b.Child<Text>(list.gameObject, "Value");
            return list;
        }

        /// <summary>A list row of a setting: entry i sets it to i (items are loc keys when localize is set).</summary>
        private MenuSettingListSelector SettingList(OptionsTab tab, string name, ELightFallSetting setting, bool localize, params string[] items)
        {
            MenuSettingListSelector list = ListRow<MenuSettingListSelector>(tab, name);
            list.affectedSetting = setting;
            list.doLocalizeItems = localize;
            list.items = items;
            list.metaData = new MenuSettingListSelector.SettingItemMetaData[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                list.metaData[i] = new MenuSettingListSelector.SettingItemMetaData { useInt = true, settingIntValue = i };
            }
            return list;
        }

        /// <summary>
        /// The level selector: one act per act of the level table (the prologue opens the first, the speedrun levels
        /// and the full run make the last), each with an anchor per level at its index in the act, and the level card
        /// prefab with its story and speedrun variants.
        /// </summary>
        private GameObject BuildLevelSelector(GameObject parent)
        {
            GameObject go = b.Child(parent, "LevelSelectorPanel");
            LevelSelectorPanel panel = go.AddComponent<LevelSelectorPanel>();
            panel.actsContainer = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "Acts"));
            panel.filters = BuildFilters(go);
            panel.leaderboardPanel = BuildLeaderboardPanel(go);

            GameObject card = b.Prefab("LevelCard", true, typeof(LevelSelectorLevelComponent));
            LevelSelectorLevelComponent cardComponent = card.GetComponent<LevelSelectorLevelComponent>();
            cardComponent.storyModeAsset = b.Child(card, "Story", typeof(Animator)).AddComponent<LevelSelectorLevelAsset>();
            cardComponent.speedrunAsset = b.Child(card, "SpeedRun", typeof(Animator)).AddComponent<LevelSelectorLevelAsset>();
            b.FillTree(card);

            SortedDictionary<int, SortedDictionary<int, ELevel>> levelsByAct = new SortedDictionary<int, SortedDictionary<int, ELevel>>();
            foreach (ELevel level in (ELevel[])Enum.GetValues(typeof(ELevel)))
            {
                // NONE is the full run's entry; levels outside the table have no data.
                LevelConfigData data = ELevelsMap.GetData(level);
                if (data == null)
                {
                    continue;
                }
                int act = Math.Max(data.Act(), 1);
                SortedDictionary<int, ELevel> slots;
                if (!levelsByAct.TryGetValue(act, out slots))
                {
                    slots = levelsByAct[act] = new SortedDictionary<int, ELevel>();
                }
                slots[data.LevelIndexInAct()] = data.Level();
            }

            List<LevelSelectorActComponent> acts = new List<LevelSelectorActComponent>();
            List<RectTransform> actAnchors = new List<RectTransform>();
            foreach (KeyValuePair<int, SortedDictionary<int, ELevel>> act in levelsByAct)
            {
                GameObject actGo = b.Child(panel.actsContainer.gameObject, "Act" + act.Key, typeof(CanvasGroup));
                actGo.transform.localPosition = new Vector3(0f, -400f * acts.Count, 0f);
                LevelSelectorActComponent actComponent = actGo.AddComponent<LevelSelectorActComponent>();
                actComponent.levelAssetPrefab = card;
                actComponent.levelsContainer = PrefabBuilder.AddOrGet<RectTransform>(b.Child(actGo, "Levels"));
                actComponent.centerAnchor = PrefabBuilder.AddOrGet<RectTransform>(b.Child(actGo, "Center"));
                List<RectTransform> anchors = new List<RectTransform>();
                foreach (ELevel level in act.Value.Values)
                {
                    GameObject anchor = b.Child(actComponent.levelsContainer.gameObject, "Anchor" + level);
                    anchor.transform.localPosition = new Vector3(300f * anchors.Count, 0f, 0f);
                    anchor.AddComponent<LevelSelectorLevelAnchor>().levelToLoad = level;
                    anchors.Add(PrefabBuilder.AddOrGet<RectTransform>(anchor));
                }
                actComponent.levelAnchors = anchors.ToArray();
                acts.Add(actComponent);
                RectTransform actAnchor = PrefabBuilder.AddOrGet<RectTransform>(b.Child(go, "ActAnchor" + act.Key));
                actAnchor.localPosition = new Vector3(0f, 400f * actAnchors.Count, 0f);
                actAnchors.Add(actAnchor);
            }
            panel.acts = acts.ToArray();
            panel.actsAnchor = actAnchors.ToArray();
            return go;
        }

        /// <summary>
        /// The speedrun selector's filters: the completion list (any%, 100%) above the difficulty list (Normal, Hard),
        /// each in the order of the indices the filters read.
        /// </summary>
        private LevelSelectorFilters BuildFilters(GameObject parent)
        {
            GameObject go = b.Child(parent, "Filters", typeof(Animator));
            LevelSelectorFilters filters = go.AddComponent<LevelSelectorFilters>();
            filters.difficultyFilter = b.Child(go, "DifficultyFilter").AddComponent<LevelSelectorFilterDifficulty>();
            filters.difficultyFilter.items = new[] { LightFallLocalization.KEY_DIFFICULTY_NORMAL, LightFallLocalization.KEY_DIFFICULTY_HARD };
            filters.completionFilter = b.Child(go, "CompletionFilter").AddComponent<LevelSelectorFilterPercent>();
            filters.completionFilter.items = new[] { LightFallLocalization.KEY_DIFFICULTY_ANY_PCT, LightFallLocalization.KEY_DIFFICULTY_100_PCT };
            // The completion list, which has the focus as the filters open, above the difficulty list.
            LinkColumn(new MenuButton[] { filters.completionFilter, filters.difficultyFilter });
            return filters;
        }

        /// <summary>
        /// The speedrun selector's leaderboard panel and the board prefab it makes for each season: its rows (a run slot,
        /// also the player's own, and a load-more slot) and its rank filter, whose keys follow the filter's indices
        /// (Self, Friends, Global). The filter and the error toast animate.
        /// </summary>
        private LeaderboardPanel BuildLeaderboardPanel(GameObject parent)
        {
            GameObject board = b.Prefab("Leaderboard", true, typeof(Leaderboard));
            Leaderboard leaderboard = board.GetComponent<Leaderboard>();
            leaderboard.runSlotPrefab = SlotPrefab("LeaderboardRunSlot", typeof(LeaderboardRunSlot));
            leaderboard.loadMorePrefab = SlotPrefab("LeaderboardLoadMoreSlot", typeof(LeaderboardLoadMoreSlot));
            leaderboard.rankFilter = b.Child(board, "RankFilter", typeof(Animator)).AddComponent<LeaderboardRankFilterAsset>();
            leaderboard.rankFilter.locKeys = new[] { LeaderboardPopup.LOC_KEY_FILTER_SELF, LeaderboardPopup.LOC_KEY_FILTER_FRIENDS, LeaderboardPopup.LOC_KEY_FILTER_GLOBAL };
            b.FillTree(board);

            GameObject go = b.Child(parent, "LeaderboardPanel");
            LeaderboardPanel panel = go.AddComponent<LeaderboardPanel>();
            panel.leaderboardPrefab = board;
            panel.errorToast = b.Child(go, "ErrorToast", typeof(Animator)).AddComponent<LeaderboardErrorToast>();
            return panel;
        }

        /// <summary>The news carousel, with its slide and dot prefabs.</summary>
        private GameObject BuildNewsPanel(GameObject parent)
        {
            GameObject go = b.Child(parent, "NewsPanel", typeof(Animator));
            MainMenuNewsPanel panel = go.AddComponent<MainMenuNewsPanel>();
            GameObject slide = b.Prefab("NewsSlide", true, typeof(NewsSlide));
            b.FillTree(slide);
            panel.newsPrefab = slide;
            GameObject dot = b.Prefab("NewsDot", true, typeof(MenuToggle));
            b.FillTree(dot);
            panel.dotPrefab = dot;
            return go;
        }

        #endregion
    }
}
