using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DarkTonic.MasterAudio;
using Rewired;
using Steamworks;
using TelmeTra;
using TelmeTra.CharacterNavigation;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The tests' shared way into the game: the project's static state put back to a fresh process's, the boot as the
    /// start does it (host/: its placeholder prefabs and scene builder), a level scene and the character prefabs that
    /// the start does not write, input taps, and small reflection and object helpers.
    /// </summary>
    internal static class GameBoot
    {
        public const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        public const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        #region Project statics

        /// <summary>The types whose static fields hold one launch's worth of state (bootstrap, users, saves, input, menus).</summary>
        private static readonly Type[] LaunchTypes =
        {
            typeof(Singletons), typeof(Startup), typeof(LandingScreen), typeof(CrossPlatformUser), typeof(SaveGame),
            typeof(SaveGameManager), typeof(GameUpdate), typeof(InputController), typeof(EarlyUpdater),
            typeof(LateUpdater), typeof(GameMode), typeof(LevelManager), typeof(MainMenu), typeof(UnhandledOperation),
            typeof(CreditsMainMenuPanel), typeof(ReleaseLogger)
        };

        /// <summary>Gameplay types whose static events outlive a level.</summary>
        private static readonly Type[] GameplayEventTypes =
        {
            typeof(Checkpoint), typeof(Collectible), typeof(NoxBlox), typeof(Blox), typeof(DelayDeath), typeof(EterniumWarlord),
            typeof(SpeedRunProgression), typeof(NoxGhost), typeof(ApplicationData)
        };

        /// <summary>The speedrun, ghost and leaderboard services: listeners, instances and caches, flags.</summary>
        private static readonly Type[] ServiceTypes =
        {
            typeof(SpeedRunProgression), typeof(Collectible), typeof(NoxGhost), typeof(GhostReplaysManager),
            typeof(LeaderboardCacher), typeof(LeaderboardManager), typeof(ApplicationData)
        };

        /// <summary>
        /// Every earlier launch's objects, kept alive: many have finalizers that reach into Singletons (the launch running
        /// by then, or none) from the collector's thread, which the game never meets since its launch lives until quit.
        /// </summary>
        private static readonly List<object> s_RetiredLaunches = new List<object>();

        /// <summary>
        /// The project's static state (one launch's worth) put back to a fresh process's; the old launch is retired. The
        /// project's finalizers reach into Singletons from the finalizer thread (an exception there aborts the run): they
        /// run here, while nothing else does, before the state they read is put back; the launch types' old values
        /// are retired (kept alive), so resetting them leaves no finalizer to run.
        /// </summary>
        public static void ResetProjectStatics()
        {
            CrossPlatformUser main = CrossPlatformUser.MainUser;
            if (main != null)
            {
                main.DisengagePlayer(false);
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();

            foreach (Type type in LaunchTypes)
            {
                foreach (FieldInfo field in type.GetFields(AnyStatic))
                {
                    if (field.IsLiteral || field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = field.GetValue(null);
                    if (value != null && !field.FieldType.IsValueType)
                    {
                        s_RetiredLaunches.Add(value);
                    }
                    if (field.FieldType.IsValueType)
                    {
                        field.SetValue(null, Activator.CreateInstance(field.FieldType));
                    }
                    else if (value is Array array)
                    {
                        field.SetValue(null, Array.CreateInstance(field.FieldType.GetElementType(), array.Length));
                    }
                    else if (value is IEnumerable && !(value is string))
                    {
                        field.SetValue(null, Activator.CreateInstance(field.FieldType));
                    }
                    else
                    {
                        field.SetValue(null, null);
                    }
                }
            }

            // Gameplay events and the checkpoints' per-level state, as a fresh process has them.
            foreach (Type type in GameplayEventTypes)
            {
                foreach (FieldInfo field in type.GetFields(AnyStatic))
                {
                    if (!field.IsLiteral && !field.IsInitOnly && typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(null, null);
                    }
                }
            }
            SetStatic(typeof(Checkpoint), "s_HighestCheckpointId", -1);
            SetStatic(typeof(Checkpoint), "s_HeightFromGround", -2.5f);
            SetStatic(typeof(Checkpoint), "s_CollectiblesForLevel", null);
            SetStatic(typeof(Checkpoint), "s_Level", ELevel.NONE);
            SetStatic(typeof(Checkpoint), "s_IsRegisteredToLevelUnloaded", false);
            SetStatic(typeof(Checkpoint), "s_LastActivatedCheckpoint", null);
            SetStatic(typeof(StoryData), "s_Instance", null);
            // Config caches that hold the last launch's loaders (and the prefabs they loaded).
            foreach (Type config in new[] { typeof(VoiceOverConfig), typeof(CinematicData) })
            {
                SetStatic(config, "isInit", false);
                SetStatic(config, "instance", null);
            }
            SetStatic(typeof(LoadLevelOnContact), "s_HasTriggered", false);
            foreach (string flag in new[] { "s_IsRegisteredToEarlyUpdate", "s_IsRegisteredToLevelUnload", "s_IsDataValid" })
            {
                SetStatic(typeof(Laser), flag, false);
            }
            SetStatic(typeof(Laser), "s_NumLasersInRange", 0);
            SetStatic(typeof(Laser), "s_NumLasersTouching", 0);
            SetStatic(typeof(Laser), "s_IdleSound", null);
            SetStatic(typeof(Laser), "s_TouchSound", null);

            // The speedrun, ghost and leaderboard services: listeners, instances and caches cleared, flags lowered.
            string[] nulled = { "s_Instance", "s_Rival", "s_FullRunRivals", "s_CurrentOp" };
            foreach (Type type in ServiceTypes)
            {
                foreach (FieldInfo field in type.GetFields(AnyStatic))
                {
                    if (field.IsLiteral || field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = field.GetValue(null);
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) || Array.IndexOf(nulled, field.Name) >= 0)
                    {
                        field.SetValue(null, null);
                    }
                    else if (field.FieldType == typeof(bool))
                    {
                        field.SetValue(null, field.Name == "s_WantsGhost");
                    }
                    else if (value != null && value.GetType().GetMethod("Clear", Type.EmptyTypes) != null && value is IEnumerable)
                    {
                        value.GetType().GetMethod("Clear", Type.EmptyTypes).Invoke(value, null);
                    }
                }
            }
        }

        #endregion

        #region Boot

        /// <summary>The start's placeholder prefabs of the last boot.</summary>
        public static Host.GamePrefabs Prefabs { get; private set; }

        /// <summary>Every scene built since the last boot, in order.</summary>
        public static readonly List<string> Scenes = new List<string>();

        /// <summary>The scenes built since the last boot, the boot's own two (first scene, splash) excluded.</summary>
        public static readonly List<string> ScenesSinceBoot = new List<string>();

        /// <summary>
        /// Registers the start's placeholder prefabs and scene builder (host/), after resetting the project's static
        /// state that outlives Engine.Reset, and loads the first scene; the saves go to the test's folder. editPrefabs
        /// runs on the registered prefabs (and config assets) before anything is built from them. A level scene nobody
        /// builds (level scenes are not written) has its Startup's report that the level is running made for it.
        /// </summary>
        public static List<string> Start(TestWorld world, Action editPrefabs = null)
        {
            ResetProjectStatics();
            LocalSaveGameManager.defaultSaveDirectory = world.DataPath;
            Prefabs = new Host.GamePrefabs();
            Prefabs.BuildAndRegister();
            editPrefabs?.Invoke();
            Host.Scenes scenes = new Host.Scenes(Prefabs, text => { });
            Scenes.Clear();
            ScenesSinceBoot.Clear();
            bool booted = false;
            Engine.SceneBuilder = name =>
            {
                Scenes.Add(name);
                if (booted)
                {
                    ScenesSinceBoot.Add(name);
                }
                booted |= name == "SplashScreen";
                scenes.Build(name);
                if (Enum.TryParse(name, out ELevel level) && level > ELevel.SplashScreen && level < ELevel.Max && Singletons.levelManager != null)
                {
                    Singletons.levelManager.LevelLoaded();
                }
            };
            SceneManager.LoadScene(Host.Scenes.FirstScene);
            return Scenes;
        }

        /// <summary>
        /// Boots to the main menu (the landing screen passed) and returns it once shown and the boot's fade is over
        /// (70 frames from the first scene at least). The news are asked of
        /// newsServer, by default of a local port nobody listens on (so they fail to load); beforeMainMenu runs once
        /// the bootstrap has built its managers; editPrefabs as for Start.
        /// </summary>
        public static MainMenu BootToMainMenu(TestWorld world, Action beforeMainMenu = null, string newsServer = null, Action editPrefabs = null)
        {
            Start(world, editPrefabs);
            bool prepared = false;
            for (int i = 0; i < 140; i++)
            {
                world.Run(1);
                if (!prepared && Singletons.gameNews != null)
                {
                    prepared = true;
                    Singletons.gameNews.newsServerUrl = newsServer ?? "http://127.0.0.1:" + FreeLocalPort() + "/";
                    beforeMainMenu?.Invoke();
                }
                MainMenu shown = Singletons.menu != null ? Singletons.menu.FindShownMenu(EMenu.MainMenu) as MainMenu : null;
                if (shown != null && i >= 67)
                {
                    world.Run(2);
                    return shown;
                }
            }
            throw new InvalidOperationException("the main menu was not shown");
        }

        /// <summary>
        /// Boots once to set the save slots up and save them, then boots again (a relaunch), so the main menu reads
        /// them from the disk.
        /// </summary>
        public static MainMenu BootWithSlots(TestWorld world, Action<LightFallProgression> setUp)
        {
            BootToMainMenu(world);
            setUp(Singletons.saveGame.progression);
            Singletons.saveGame.progression.Save(null);
            world.Run(2);
            Engine.Reset();
            InputSource.Reset();
            return BootToMainMenu(world);
        }

        /// <summary>Shows the main menu again (as a return from a level does), so it reads the progression anew.</summary>
        public static MainMenu ReopenMainMenu(TestWorld world, object info = null)
        {
            MainMenu menu = (MainMenu)Singletons.menu.ShowMainMenu(EMenu.MainMenu, info);
            world.Run(3);
            return menu;
        }

        #endregion

        #region A bare menu scene

        /// <summary>Errors and exceptions the game logged since the last StartMenuStartup.</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Boots the game's Startup bootstrap alone as a menu scene (no first scene, no landing screen), with blank
        /// placeholder prefabs of the managers, after resetting the project's static state; the saves go to the
        /// test's folder, and the errors the game logs are kept in Errors.
        /// </summary>
        public static Startup StartMenuStartup(TestWorld world)
        {
            ResetProjectStatics();
            LocalSaveGameManager.defaultSaveDirectory = world.DataPath;
            Errors.Clear();
            Debug.Logged -= OnLogged;
            Debug.Logged += OnLogged;

            Host.PrefabBuilder builder = new Host.PrefabBuilder();
            GameObject startupPrefab = Engine.CreatePrefab("Startup");
            Startup startup = startupPrefab.AddComponent<Startup>();
            startup.isMenuScene = true;
            startup.welcomeMessage = string.Empty;
            startup.spawnVO = string.Empty;
            startup.inputManagerLoader = Loader("Managers/RewiredInputManager", Engine.CreatePrefab("RewiredInputManager"));
            startup.masterMixerLoader = Loader("Audio/MasterMixer", (AudioMixer)Activator.CreateInstance(typeof(AudioMixer), true));
            GameObject masterAudio = Filled(builder.Prefab("MasterAudio", false, typeof(MasterAudio)));
            foreach (string bus in new[] { "Music", "SFX", "Ambience", "VoiceOver" })
            {
                masterAudio.GetComponent<MasterAudio>().groupBuses.Add(new GroupBus { busName = bus });
            }
            masterAudio.GetComponent<MasterAudio>().customEventNames.AddRange(new[] { EAudioEvent.MUSIC_CLIP_ENDED, EAudioEvent.MUSIC_CLIP_STARTED });
            startup.masterAudioLoader = Loader("Audio/MasterAudio", masterAudio);
            startup.sfxPlaylistController = Filled(builder.Prefab("SFXPlaylistController", false, typeof(PlaylistController)));
            startup.musicPlayer = Filled(builder.Prefab("MusicPlayer", false, typeof(MusicPlayer)));
            startup.audioController = Filled(builder.Prefab("AudioController", false, typeof(AudioController)));
            startup.menuSystem = Filled(builder.Prefab("MenuSystem", false, typeof(MenuSystem)));
            startup.saveGame = Filled(builder.Prefab("SaveGame", false, typeof(SaveGame)));
            startup.achievementsManager = Filled(builder.Prefab("AchievementsManager", false, typeof(LightFallAchievements)));
            foreach (EMenu menuType in new[] { EMenu.BlackFade, EMenu.HUD, EMenu.Subtitles, EMenu.LoadingScreen })
            {
                Type type = menuType == EMenu.Subtitles ? typeof(SubtitlesUI) : Type.GetType(menuType.ToString() + ", Game");
                GameObject menu = builder.Prefab(menuType.ToString(), true, type);
                menu.GetComponent<AbstractMenu>().menuType = menuType;
                Resources.Register(menuType.GetPath(), Filled(menu));
            }
            startup.tintGameObject = builder.Child(startupPrefab, "LevelTint", typeof(SpriteRenderer), typeof(Sprites_LevelTintWorkaround));

            Startup live = ((GameObject)UnityEngine.Object.Instantiate(startupPrefab)).GetComponent<Startup>();
            world.Run(1);
            return live;
        }

        /// <summary>The next launch of StartMenuStartup: every object goes, the files stay.</summary>
        public static Startup Relaunch(TestWorld world)
        {
            Engine.Reset();
            return StartMenuStartup(world);
        }

        /// <summary>Engages a local user (a Steam one while the Steam stand-in runs) as the main user.</summary>
        public static CrossPlatformUser EngageMainUser()
        {
            CrossPlatformUser user = CrossPlatformUser.CreateLocalUser();
            user.EngagePlayer(0);
            return user;
        }

        /// <summary>Starts an operation with a callback and runs frames until it answers.</summary>
        public static T Await<T>(TestWorld world, Action<Action<T>> start)
        {
            bool done = false;
            T result = default(T);
            start(r =>
            {
                result = r;
                done = true;
            });
            Assert.True(RunUntil(world, () => done, 60), "no answer");
            return result;
        }

        private static void OnLogged(string text, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                Errors.Add(text);
            }
        }

        private static ResourcesItemLoader Loader(string path, UnityEngine.Object asset)
        {
            Resources.Register(path, asset);
            ResourcesItemLoader loader = ScriptableObject.CreateInstance<ResourcesItemLoader>();
            loader.resourcesPath = path;
            return loader;
        }

        private static GameObject Filled(GameObject prefab)
        {
            FillBlank(prefab);
            return prefab;
        }

        #endregion

        #region Level scene and character prefabs

        /// <summary>
        /// Level scenes are not written: makes the start build one for the level as a level scene holds it (its
        /// Startup, not a menu scene, with the bootstrap's prefabs; checkpoints 0 and 3; the game camera; navigation
        /// data; the level tint); the player comes from the start's character prefabs. Checkpoint 3 stands at (40, 2).
        /// </summary>
        public static void AddLevelScene(string levelName, string welcomeMessage)
        {
            Host.PrefabBuilder builder = new Host.PrefabBuilder();

            GameObject level = builder.Prefab(levelName, false);
            GameObject camera = builder.Child(level, "GameCamera2D", typeof(Camera2D.SimpleCamera2D));
            builder.Child(camera, "Camera", typeof(Camera));
            GameObject checkpoint0 = builder.Child(level, "Checkpoint0", typeof(Checkpoint));
            GameObject checkpoint3 = builder.Child(level, "Checkpoint3", typeof(Checkpoint));
            checkpoint3.GetComponent<Checkpoint>().id = 3;
            checkpoint3.transform.position = new Vector3(40f, 2f, 0f);
            GameObject navigation = builder.Child(level, "NavigationData", typeof(NavData));
            builder.FillTree(level);
            navigation.GetComponent<NavData>().Init();

            Startup startup = builder.Child(level, "Startup").AddComponent<Startup>();
            startup.voiceOverDataLoader = Prefabs.VoiceOverDataLoader;
            startup.speedrunPrefabLoader = Prefabs.SpeedrunPrefabLoader;
            startup.masterMixerLoader = Prefabs.MasterMixerLoader;
            startup.masterAudioLoader = Prefabs.MasterAudioLoader;
            startup.inputManagerLoader = Prefabs.InputManagerLoader;
            startup.noxGhostLoader = Prefabs.NoxGhostLoader;
            startup.audioController = Prefabs.AudioControllerPrefab;
            startup.sfxPlaylistController = Prefabs.SfxPlaylistControllerPrefab;
            startup.musicPlayer = Prefabs.MusicPlayerPrefab;
            startup.menuSystem = Prefabs.MenuSystemPrefab;
            startup.background = Prefabs.BackgroundPrefab;
            startup.saveGame = Prefabs.SaveGamePrefab;
            startup.achievementsManager = Prefabs.AchievementsManagerPrefab;
            startup.isMenuScene = false;
            startup.welcomeMessage = welcomeMessage;
            startup.spawnVO = string.Empty;
            startup.globalAmbience = string.Empty;
            startup.spawnCheckpoint = checkpoint0.GetComponent<Checkpoint>();
            startup.tintGameObject = builder.Child(startup.gameObject, "LevelTint", typeof(SpriteRenderer), typeof(Sprites_LevelTintWorkaround));

            Action<string> build = Engine.SceneBuilder;
            Engine.SceneBuilder = name =>
            {
                if (name != levelName)
                {
                    build(name);
                    return;
                }
                foreach (Transform root in level.transform)
                {
                    UnityEngine.Object.Instantiate(root.gameObject).name = root.name;
                }
            };
        }

        /// <summary>Starts a level load and runs until the level's own Startup has woken.</summary>
        public static void LoadLevel(TestWorld world, Action load)
        {
            Startup before = Singletons.startup;
            load();
            for (int i = 0; i < 300 && Singletons.startup == before; i++)
            {
                world.Run(1);
            }
            Assert.NotSame(before, Singletons.startup);
        }

        /// <summary>
        /// Fills the serialized fields left unset with blanks, as the start does for its placeholder prefabs (the
        /// navigation areas are built from their object's own collider: no override is set).
        /// </summary>
        public static void FillBlank(GameObject root)
        {
            Host.PrefabBuilder builder = new Host.PrefabBuilder();
            builder.LeaveNull(typeof(DynamicNavigationArea), "overrideCollider");
            builder.FillTree(root);
        }

        #endregion

        #region Input and frames

        /// <summary>Presses an action until the input has been polled (the game polls in fixed steps), then releases it.</summary>
        public static void Press(TestWorld world, string action)
        {
            float polledAt = Time.fixedTime;
            InputSource.Press(action);
            do
            {
                world.Run(1);
            }
            while (Time.fixedTime == polledAt);
            InputSource.Release(action);
            world.Run(2);
        }

        /// <summary>
        /// A press held for a few frames (the game polls its input on fixed steps, which a single frame may lack),
        /// then a release, and a few frames for the game to follow.
        /// </summary>
        public static void Tap(TestWorld world, string action, int settleFrames = 3, int holdFrames = 4, int joystickId = -1)
        {
            InputSource.Press(action, joystickId);
            world.Run(holdFrames);
            InputSource.Release(action);
            world.Run(settleFrames);
        }

        /// <summary>
        /// Runs frames of the given length until the condition holds, at most maxFrames; with sleepMs each frame also
        /// lets some real time pass (for answers from a local server). Says whether the condition came to hold.
        /// </summary>
        public static bool RunUntil(TestWorld world, Func<bool> done, int maxFrames = 600, float frame = TestWorld.FrameTime, int sleepMs = 0)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done())
                {
                    return true;
                }
                world.Run(1, frame);
                if (sleepMs > 0)
                {
                    Thread.Sleep(sleepMs);
                }
            }
            return done();
        }

        #endregion

        #region Reflection

        public static T GetField<T>(object target, string name)
        {
            return (T)FindField(target.GetType(), name).GetValue(target);
        }

        /// <summary>Sets a serialized (non-public) field, walking the base classes, as the scene's data gives it.</summary>
        public static void SetField(object target, string name, object value)
        {
            FindField(target.GetType(), name).SetValue(target, value);
        }

        /// <summary>Sets a static field if the type has it.</summary>
        public static void SetStatic(Type type, string name, object value)
        {
            FieldInfo field = type.GetField(name, AnyStatic);
            if (field != null)
            {
                field.SetValue(null, value);
            }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            throw new MissingFieldException(type.Name, name);
        }

        /// <summary>Reports a trigger contact to the object's scripts, as the physics engine does.</summary>
        public static void Contact(GameObject receiver, Collider2D other)
        {
            foreach (MonoBehaviour script in receiver.GetComponents<MonoBehaviour>())
            {
                for (Type t = script.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod("OnTriggerEnter2D", AnyInstance | BindingFlags.DeclaredOnly, null, new[] { typeof(Collider2D) }, null);
                    if (method != null)
                    {
                        method.Invoke(script, new object[] { other });
                        break;
                    }
                }
            }
        }

        #endregion

        #region Objects

        /// <summary>A child UI object of a prefab.</summary>
        public static GameObject UiChild(GameObject parent, string name)
        {
            GameObject go = Engine.CreatePrefab(name, parent.transform);
            go.AddComponent<RectTransform>();
            return go;
        }

        /// <summary>A live child object.</summary>
        public static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>The music player the settings set the music volume on: two groups of two sources.</summary>
        public static MusicPlayer NewMusicPlayer()
        {
            GameObject go = new GameObject("MusicPlayer");
            go.SetActive(false);
            MusicPlayer player = go.AddComponent<MusicPlayer>();
            player.musics = new MusicPlayer.MusicData[0];
            player.groupA = NewMusicGroup(go.transform);
            player.groupB = NewMusicGroup(go.transform);
            go.SetActive(true);
            return player;
        }

        private static MusicPlayerGroup NewMusicGroup(Transform parent)
        {
            GameObject go = new GameObject("Group");
            go.transform.SetParent(parent);
            MusicPlayerGroup group = go.AddComponent<MusicPlayerGroup>();
            group.sourceA = go.AddComponent<AudioSource>();
            group.sourceB = go.AddComponent<AudioSource>();
            return group;
        }

        public static Sprite NewSprite(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        /// <summary>A local port free at the moment of the call.</summary>
        public static int FreeLocalPort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        #endregion
    }

    /// <summary>
    /// What a service needs in the game without a boot: GameUpdate, the menu system, the main user (a local one) and the
    /// input controller; with withSave, the level manager, music, game mode and the user's save and settings too.
    /// </summary>
    internal sealed class GameServices : IDisposable
    {
        public GameServices(TestWorld world, bool withSave = false)
        {
            LocalSaveGameManager.defaultSaveDirectory = world.DataPath;
            Singletons.gameUpdate = new GameObject("GameUpdate").AddComponent<GameUpdate>();
            // The input controller is made once per launch and hooks the GameUpdate of its time.
            GameBoot.SetStatic(typeof(Singletons), "ictrl", null);
            Singletons.menu = world.Add<MenuSystem>();
            if (withSave)
            {
                Singletons.levelManager = world.Add<LevelManager>();
                Singletons.musicPlayer = GameBoot.NewMusicPlayer();
                Singletons.gameMode = new GameMode();
                Singletons.speedRunProgression = new SpeedRunProgression();
            }
            CrossPlatformUser.CreateLocalUser().EngagePlayer(0);
            if (withSave)
            {
                Singletons.saveGame = world.Add<SaveGame>();
            }
            InputController controller = Singletons.inputController;
            world.Run(5);
            Assert.True(!withSave || Singletons.saveGame.isReady);
        }

        /// <summary>A level past the landing screen: its Startup, the game mode and what pausing reaches, and the disconnect popup's prefab.</summary>
        public void StartLevel(TestWorld world)
        {
            GameObject startupObject = new GameObject("Startup");
            startupObject.SetActive(false);
            Singletons.startup = startupObject.AddComponent<Startup>();
            GameBoot.SetStatic(typeof(LandingScreen), "s_WasLoaded", true);
            Singletons.voiceOverPlayer = new VoiceOverPlayer();
            Singletons.audio = world.Add<AudioController>();

            GameObject prefab = Engine.CreatePrefab("ControllerDisconnectedPopup");
            prefab.AddComponent<RectTransform>();
            ControllerDisconnectedPopup popup = prefab.AddComponent<ControllerDisconnectedPopup>();
            popup.menuType = EMenu.ControllerDisconnectedPopup;
            popup.countdown = GameBoot.UiChild(prefab, "Countdown").AddComponent<UnityEngine.UI.Text>();
            Resources.Register(EMenu.ControllerDisconnectedPopup.GetPath(), prefab);
        }

        public void Dispose()
        {
            GameBoot.SetStatic(typeof(LandingScreen), "s_WasLoaded", false);
            if (CrossPlatformUser.MainUser != null)
            {
                CrossPlatformUser.MainUser.DisengagePlayer();
            }
            LocalSaveGameManager.defaultSaveDirectory = null;
            Time.timeScale = 1f;
            Application.systemLanguage = SystemLanguage.English;
            I2.Loc.LocalizationManager.CurrentLanguage = LocalizationUtils.LOC_LANG_ENGLISH;
        }
    }

    /// <summary>
    /// A web service on 127.0.0.1 (a free port) keeping what it was sent: a path of Files is answered with its bytes,
    /// any other with Status and Body.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        public sealed class Request
        {
            public string Method;
            public string RawUrl;
            public string Path;
            public string Body;
        }

        private readonly HttpListener listener = new HttpListener();

        public readonly string Url;
        public readonly List<Request> Requests = new List<Request>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public int Status = 200;
        public string Body = string.Empty;

        public LocalServer(string path = "/")
        {
            Url = "http://127.0.0.1:" + GameBoot.FreeLocalPort() + path;
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                Request request = new Request
                {
                    Method = context.Request.HttpMethod,
                    RawUrl = context.Request.RawUrl,
                    Path = context.Request.Url.AbsolutePath,
                    Body = reader.ReadToEnd()
                };
                lock (Requests)
                {
                    Requests.Add(request);
                }
            }
            byte[] bytes;
            if (Files.TryGetValue(context.Request.Url.AbsolutePath, out bytes))
            {
                context.Response.StatusCode = 200;
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes(Body);
                context.Response.StatusCode = Status;
            }
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// A level on the stand-in engine. The game boots as the start does (host/: the first scene, then the menu scene
    /// with its Startup); the level scene, which is not written, is built here when the game loads it: a navigation
    /// grid with a floor, checkpoints, the game camera and the level's Startup, whose player comes from the
    /// character skin's prefabs (the start's blank placeholders at their Resources paths).
    /// </summary>
    internal sealed class GameplayLevel
    {
        /// <summary>The floor's top is y = 0, from x = -30 to 20, where a wall rises to y = 40.</summary>
        public const float FloorRight = 20f;

        /// <summary>A ledge floats above the floor's left end: its top is y = 5, from x = -30 to -22.</summary>
        public const float LedgeRight = -22f;
        public const float LedgeTop = 5f;

        /// <summary>Where the checkpoints stand on the floor; their ids are their indices.</summary>
        private static readonly float[] CheckpointXs = { -10f, 0f, 10f, 15f };

        private const float FixedFrame = 0.02f;

        public readonly List<Checkpoint> checkpoints = new List<Checkpoint>();
        private Startup startup;

        /// <summary>
        /// Boots, sets the story or speedrun mode (Normal), lets beforeLoad prepare the save, starts the level at the
        /// checkpoint as the game does (GameMode.StartGame) and runs frames until the player has spawned there (the
        /// checkpoint's clap is its animation's event, raised here).
        /// </summary>
        public static GameplayLevel Enter(TestWorld world, ELevel level, int checkpointId, bool speedRun = false, Action beforeLoad = null)
        {
            GameBoot.Start(world);
            world.Run(30);
            GameplayLevel built = new GameplayLevel();
            Action<string> hostBuilder = Engine.SceneBuilder;
            Engine.SceneBuilder = name =>
            {
                if (name == level.ToString())
                {
                    built.Build();
                }
                else
                {
                    hostBuilder(name);
                }
            };
            Singletons.gameMode.SetGameMode(EDifficulty.Normal, speedRun);
            beforeLoad?.Invoke();
            Singletons.gameMode.StartGame(new LoadLevelInfo(level, checkpointId), null);
            for (int i = 0; i < 600 && (built.startup == null || Singletons.noxState == null || !Singletons.noxState.isSpawned); i++)
            {
                world.Run(1, FixedFrame);
                if (built.startup != null && Singletons.noxState != null && !Singletons.noxState.isSpawned)
                {
                    Checkpoint first = Singletons.noxState.GetActiveCheckpoint();
                    if (first != null && first.animator.GetBool("WasActivated"))
                    {
                        first.animEventProxy.TriggerEvent("Clap");
                    }
                }
            }
            Assert.True(Singletons.noxState.isSpawned);
            world.Run(25, FixedFrame);
            return built;
        }

        #region Level scene

        private void Build()
        {
            GameObject navGo = new GameObject("NavigationData");
            NavData nav = navGo.AddComponent<NavData>();
            nav.worldOrigin = new Vector2(-40f, -20f);
            nav.cellCountX = 80;
            nav.cellCountY = 80;
            nav.Init();

            GameObject ground = new GameObject("Ground");
            ground.AddComponent<PolygonCollider2D>().points = new[]
            {
                new Vector2(-30f, -4f), new Vector2(30f, -4f), new Vector2(30f, 40f),
                new Vector2(FloorRight, 40f), new Vector2(FloorRight, 0f), new Vector2(-30f, 0f),
            };
            ground.AddComponent<DynamicNavigationArea>().activateOnStart = true;

            GameObject ledge = new GameObject("Ledge");
            ledge.AddComponent<PolygonCollider2D>().points = new[]
            {
                new Vector2(-30f, LedgeTop - 1f), new Vector2(LedgeRight, LedgeTop - 1f),
                new Vector2(LedgeRight, LedgeTop), new Vector2(-30f, LedgeTop),
            };
            ledge.AddComponent<DynamicNavigationArea>().activateOnStart = true;

            for (int i = 0; i < CheckpointXs.Length; i++)
            {
                GameObject go = new GameObject("Checkpoint" + i);
                go.SetActive(false);
                go.transform.position = new Vector3(CheckpointXs[i], 1.5f, 0f);
                Checkpoint checkpoint = go.AddComponent<Checkpoint>();
                checkpoint.id = i;
                checkpoint.animator = GameBoot.Child(go, "Anim").AddComponent<Animator>();
                checkpoint.animEventProxy = checkpoint.animator.gameObject.AddComponent<AnimationEventProxy>();
                checkpoint.collectiblesSocket = GameBoot.Child(go, "CollectiblesSocket").transform;
                go.SetActive(true);
                checkpoints.Add(checkpoint);
            }

            GameObject cameraGo = new GameObject("GameCamera2D");
            cameraGo.SetActive(false);
            GameBoot.Child(cameraGo, "Camera").AddComponent<Camera>();
            cameraGo.AddComponent<Camera2D.Vibration>();
            cameraGo.AddComponent<Camera2D.SimpleCamera2D>();
            cameraGo.SetActive(true);

            // The level's Startup takes the same shared prefabs as the menu scene's.
            Startup menuStartup = Singletons.startup;
            GameObject startupGo = new GameObject("Startup");
            startupGo.SetActive(false);
            startup = startupGo.AddComponent<Startup>();
            foreach (FieldInfo field in typeof(Startup).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) && field.Name != "background" && field.Name != "spawnCheckpoint")
                {
                    field.SetValue(startup, field.GetValue(menuStartup));
                }
            }
            startup.isMenuScene = false;
            startup.spawnCheckpoint = checkpoints[0];
            startup.welcomeMessage = string.Empty;
            startup.spawnVO = string.Empty;
            startup.globalAmbience = string.Empty;
            GameObject tint = GameBoot.Child(startupGo, "LevelTint");
            tint.AddComponent<SpriteRenderer>();
            tint.AddComponent<Sprites_LevelTintWorkaround>();
            startup.tintGameObject = tint;
            startupGo.SetActive(true);
        }

        #endregion
    }

    /// <summary>
    /// Boots the game as the start does (host/: the first scene, then the menu scene with its Startup), after
    /// putting back the project's static state that outlives Engine.Reset, and helps tests enter a speedrun level.
    /// </summary>
    internal static class SpeedrunWorld
    {
        public static void Boot(TestWorld world)
        {
            GameBoot.Start(world);
            world.Run(30);
            // Later scenes load empty: level scenes are not written, and the start's menu scene would bring its
            // launcher back, which opens the main menu over a results screen shown on the way back to it.
            Engine.SceneBuilder = name => { };
        }

        /// <summary>
        /// Enters a speedrun level as the level selector does (game mode set, then the game started on the level), and
        /// waits for the level's scene. Level scenes are not written, so what the level's Startup would make is made
        /// here: the level's bootstrap (a level, not a menu), the player's state (whose spawns and deaths the test
        /// raises), the player's body (only its place is read, so it never wakes) and the speedrun ghost; then the
        /// level manager is told the level is loaded, as Startup tells it.
        /// </summary>
        public static NoxState EnterLevel(TestWorld world, ELevel level, EDifficulty difficulty, bool singleLevel)
        {
            Singletons.gameMode.SetGameMode(difficulty, true, singleLevel);
            Singletons.gameMode.StartGame(level, null);
            // Every level load passes through the empty scene, even a reload of the same level.
            bool unloaded = false;
            for (int i = 0; i < 600 && !(unloaded && SceneManager.GetActiveScene().name == level.ToString()); i++)
            {
                world.Run(1);
                unloaded |= SceneManager.GetActiveScene().name == LevelManager.EMPTY_SCENE;
            }
            Assert.Equal(level.ToString(), SceneManager.GetActiveScene().name);

            GameObject levelRoot = new GameObject("LevelStartup");
            levelRoot.SetActive(false);
            Startup startup = levelRoot.AddComponent<Startup>();
            startup.isMenuScene = false;
            Singletons.startup = startup;
            NoxState nox = new GameObject("Nox").AddComponent<NoxState>();
            Singletons.noxState = nox;
            GameObject body = new GameObject("NoxBody");
            body.SetActive(false);
            Singletons.noxController = body.AddComponent<NoxCharacterController>();
            if (Singletons.ghost == null)
            {
                GameObject ghost = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Gameplay/NoxGhost"));
                UnityEngine.Object.DontDestroyOnLoad(ghost);
                Singletons.ghost = ghost.GetComponent<NoxGhost>();
            }
            world.Run(1);
            Singletons.levelManager.LevelLoaded();
            world.Run(1);
            return nox;
        }

        private static uint s_OtherUsers;

        /// <summary>
        /// A finished run of a level by another player (a Steam user while the Steam stand-in runs), from (0,0) at the
        /// start to (10,0) at its end, as read from a leaderboard or an imported file.
        /// </summary>
        public static GhostDataForLevel Ghost(string player, ELevel level, float time, EDifficulty difficulty = EDifficulty.Normal)
        {
            RemoteUserData data = new RemoteUserData { local = player, loadAvatar = false };
            if (SteamManager.Initialized)
            {
                data.steam = OtherSteamUser(++s_OtherUsers);
                SteamFriends.AddStandInUser(data.steam, player);
            }
            CrossPlatformUser user = CrossPlatformUser.CreateRemoteUser(data);
            user.Refresh();
            // A Steam user's name arrives through the client's callbacks.
            SteamAPI.RunCallbacks();
            GhostDataForLevel ghost = new GhostDataForLevel(user, level, difficulty);
            ghost.AddPosition(0f, Vector2.zero);
            ghost.AddPosition(time, new Vector2(10f, 0f));
            ghost.SetCompletionTime(time);
            return ghost;
        }

        /// <summary>Another Steam user than the signed-in one.</summary>
        public static CSteamID OtherSteamUser(uint offset)
        {
            return new CSteamID(SteamUser.GetSteamID().m_SteamID + offset);
        }
    }
}
