using System;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The scenes the start can build when the code loads them. Each scene's objects are made from a template
    /// prefab (its fields set before anything wakes) and instantiated into the scene, as Unity loads a scene:
    /// - FirstScene: the boot loader (FirstSceneLoading), which loads SplashScreen;
    /// - SplashScreen: the menu scene, with the Startup bootstrap (a menu scene), the launcher that shows the
    ///   landing screen and then the main menu (MainMenuDemo), and GameLauncher;
    /// - EmptyScene and the level scenes: level scenes are not written, so they load empty.
    /// </summary>
    public sealed class Scenes
    {
        public const string FirstScene = "FirstScene";
        public const string SplashScreen = "SplashScreen";

        private readonly GamePrefabs prefabs;
        private readonly PrefabBuilder b = new PrefabBuilder();
        private readonly Action<string> report;
        private GameObject firstSceneTemplate;
        private GameObject splashTemplate;

        public Scenes(GamePrefabs prefabs, Action<string> report)
        {
            this.prefabs = prefabs;
            this.report = report;
        }

        public void Build(string sceneName)
        {
            report("scene loaded: " + sceneName);
            switch (sceneName)
            {
                case FirstScene:
                    Spawn(FirstSceneTemplate());
                    break;
                case SplashScreen:
                    Spawn(SplashTemplate());
                    break;
                case LevelManager.EMPTY_SCENE:
                    break;
                default:
                    report("scene '" + sceneName + "' is not written: its objects are not rebuilt (the scene is empty)");
                    break;
            }
        }

        private static void Spawn(GameObject template)
        {
            // A template holds several root objects as children; each becomes a root object of the scene.
            foreach (Transform child in template.transform)
            {
                GameObject go = (GameObject)UnityEngine.Object.Instantiate(child.gameObject);
                go.name = child.name;
            }
        }

        private GameObject FirstSceneTemplate()
        {
            if (firstSceneTemplate != null)
            {
                return firstSceneTemplate;
            }
            firstSceneTemplate = b.Prefab("FirstScene", false);
            GameObject loaderGo = b.Child(firstSceneTemplate, "FirstSceneLoading");
            FirstSceneLoading loader = loaderGo.AddComponent<FirstSceneLoading>();
            loader.kickstarterWarning = b.Child(loaderGo, "KickstarterWarning");
            loader.loadingScreen = b.Child(loaderGo, "LoadingScreen");
            return firstSceneTemplate;
        }

        private GameObject SplashTemplate()
        {
            if (splashTemplate != null)
            {
                return splashTemplate;
            }
            splashTemplate = b.Prefab("SplashScreen", false);

            GameObject startupGo = b.Child(splashTemplate, "Startup");
            Startup startup = startupGo.AddComponent<Startup>();
            startup.isMenuScene = true;
            startup.welcomeMessage = string.Empty;
            startup.spawnVO = string.Empty;
            startup.globalAmbience = string.Empty;
            startup.voiceOverDataLoader = prefabs.VoiceOverDataLoader;
            startup.speedrunPrefabLoader = prefabs.SpeedrunPrefabLoader;
            startup.masterMixerLoader = prefabs.MasterMixerLoader;
            startup.masterAudioLoader = prefabs.MasterAudioLoader;
            startup.inputManagerLoader = prefabs.InputManagerLoader;
            startup.noxGhostLoader = prefabs.NoxGhostLoader;
            startup.audioController = prefabs.AudioControllerPrefab;
            startup.sfxPlaylistController = prefabs.SfxPlaylistControllerPrefab;
            startup.musicPlayer = prefabs.MusicPlayerPrefab;
            startup.menuSystem = prefabs.MenuSystemPrefab;
            startup.background = prefabs.BackgroundPrefab;
            startup.saveGame = prefabs.SaveGamePrefab;
            startup.achievementsManager = prefabs.AchievementsManagerPrefab;
            // The level tint object is a scene sprite whose material takes the level's tint.
            GameObject tint = b.Child(startupGo, "LevelTint", typeof(SpriteRenderer));
            tint.AddComponent<Sprites_LevelTintWorkaround>();
            startup.tintGameObject = tint;

            // The menu scene's launchers: MainMenuDemo shows the landing screen, then the main menu once it completes;
            // GameLauncher opens the main menu if nothing did.
            b.Child(splashTemplate, "MainMenuLauncher").AddComponent<MainMenuDemo>();
            b.Child(splashTemplate, "GameLauncher").AddComponent<GameLauncher>();
            return splashTemplate;
        }
    }
}
