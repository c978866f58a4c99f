/*
 * Sets up each scene, in two stages. On the first Startup of a launch, InitOnce creates the
 * persistent services (update loop, input, audio, menus, save game, achievements and others),
 * stores them in Singletons and keeps them across loads with DontDestroyOnLoad. Every Startup then
 * runs InitEveryLevel, which registers itself, shows the background, sets voice-over data, spawns
 * the player at a checkpoint, prepares game mode and audio, and reports the load to the level
 * manager. In play scenes, Start waits for the landing screen and the save data, then activates
 * the spawn checkpoint, whose clap hands control to the player. Update starts the level music
 * once, a few frames in, and OnDestroy undoes per-scene state.
 */
using System;
using UnityEngine;
using TelmeTra;
using DG.Tweening;
using Rewired;

public class Startup : MonoBehaviour
{
    private const int CHEATS_INPUT_PRIORITY = -2147482650;
    /// <summary>
    /// Static, so it survives scene loads and only the first Startup to finish InitOnce builds the
    /// shared services.
    /// </summary>
    private static bool isGameInitOnce;            // Initialized one time per "game launch".
    
    [Header("Level")]
    public bool isMenuScene;

    public string welcomeMessage;

    public Checkpoint spawnCheckpoint;
    public string globalAmbience = string.Empty;

    public ResourcesItemLoader voiceOverDataLoader;
    public ResourcesItemLoader speedrunPrefabLoader;

    public ResourcesItemLoader masterMixerLoader;
    public ResourcesItemLoader masterAudioLoader;

    public GameObject audioController;

    public GameObject sfxPlaylistController;
    public GameObject musicPlayer;
    public ResourcesItemLoader inputManagerLoader;
    public GameObject menuSystem;
    public GameObject background;
    public GameObject saveGame;
    public GameObject achievementsManager;
    public ResourcesItemLoader noxGhostLoader;
    public float spawnDelay = 2f;

    public string spawnVO = String.Empty;

    public GameObject tintGameObject;
    private TimerWrapper spawnTimer;
    public Color levelTint = Color.black;
    private Action onCheckpointClap;
    private bool initializedAudio;
    private int framesWaited;
    private int COLOR_ID;

    #region Local variables

    private bool canSkipIntro;
    private int currentStryxAnim;
    private bool wasCheckpointActivated;
    private bool wasCheckpointClapped;

    public Animator introAnimator { get; private set; }

    private bool autoSkipIntro;
    private bool wasIntroFaded;

    private Checkpoint initialCheckpoint;

    private AbstractMenu currentBackground;

    #endregion
    /// <summary>
    /// The timer must exist before any spawn scheduling. InitOnce runs first because InitEveryLevel
    /// uses the menu, level manager, voice-over player, game mode and audio it creates.
    /// </summary>
    private void Awake()
    {
        spawnTimer = new TimerWrapper();
        InitOnce();
        InitEveryLevel();
    }
    
    private void Start()
    {
        // Menu scenes have no player, so the spawn sequence is skipped.
        if (isMenuScene)
        {
            return;
        }
        // The spawn timer starts only after the landing screen completes and the save game has
        // loaded, then fires after spawnDelay seconds, 2 by default.
        LandingScreen.WaitForCompletion((result) =>
        {
            Singletons.saveGame.WaitUntilLoaded(() =>
            {
                spawnTimer.StartAutoTimer(spawnDelay, StartSpawnCheckpoint);
            });
        });
        // This runs at once, before the delayed callbacks, snapping the camera to the active
        // checkpoint's respawn position; it depends on InitPlayer having set camera2d and the
        // spawn checkpoint during Awake.
        Singletons.camera2d.TeleportTo(Singletons.noxState.GetActiveCheckpoint().respawnPosition);
    }

    private void OnDestroy()
    {
        // Cancelled so the spawn callback cannot fire after this scene's Startup is gone.
        spawnTimer.SafeCancel();
        Singletons.menu.HideMenu(EMenu.ActWelcome);
        // Guarded because the controller may be null at this point.
        if (Singletons.noxController != null)
        {
            Singletons.noxController.RestoreControl(PreventNoxControlSource.LevelIntro, false);
        }
        // Both snapshots are removed with a 0.25 second transition when the scene ends.
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.OnlySFX, false, 0.25f);
        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);

        if (currentBackground != null)
        {
            Singletons.menu.HideMenu(currentBackground);
        }
    }

    private void InitOnce()
    {
        if (isGameInitOnce)
        {
            return;
        }
        
        Singletons.thumbnailLoader = new ThumbnailLoader();

        COLOR_ID = Shader.PropertyToID("_LevelTint");

        var coreGO = new GameObject("GameUpdate");
        Singletons.gameUpdate = coreGO.AddComponent<GameUpdate>();
        coreGO.AddComponent<EarlyUpdater>();
        coreGO.AddComponent<LateUpdater>();
        DontDestroyOnLoad(coreGO);

        Singletons.platformManager = new PlatformManager();

        var inputManagerPrefab = (GameObject)inputManagerLoader.Load();
        GameObject inputManagerGO = Instantiate(inputManagerPrefab);
        inputManagerGO.name = "RewiredInputManager";
        DontDestroyOnLoad(inputManagerGO);
        // This must follow the instantiation of the input manager prefab just above.
        Singletons.inputController.GetRawInputQuick();        // Force Rewired Init!!!

        Singletons.joystickVibration = new JoystickVibrationManager();

        DOTween.Init();
        Singletons.audioMixer = (UnityEngine.Audio.AudioMixer)masterMixerLoader.Load();
        Singletons.voiceOverPlayer = new VoiceOverPlayer();

        var musicReceiverGo = new GameObject("MusicIntroReceiver");
        musicReceiverGo.AddComponent<CustomAudioEventsReceiver>();
        DontDestroyOnLoad(musicReceiverGo);

        var masterAudioGo = (GameObject)masterAudioLoader.Load();
        // The prefabs have to be set before ReloadMasterAudio uses them.
        Singletons.SetMasterAudioPrefabs(masterAudioGo, sfxPlaylistController);
        Singletons.ReloadMasterAudio();
        var musicGo = Instantiate(musicPlayer);
        musicGo.name = "MusicPlayer";
        Singletons.musicPlayer = musicGo.GetComponent<MusicPlayer>();
        DontDestroyOnLoad(musicGo);
        var audioControllerGo = Instantiate(audioController);
        audioControllerGo.name = "AudioController";
        Singletons.audio = audioControllerGo.GetComponent<AudioController>();
        DontDestroyOnLoad(audioControllerGo);
		
        var levelManagerGo = new GameObject("LevelManager");
        Singletons.levelManager = levelManagerGo.AddComponent<LevelManager>();
        DontDestroyOnLoad(levelManagerGo);

        var menuGo = Instantiate(menuSystem);
        menuGo.name = "MenuSystem";
        Singletons.menu = menuGo.GetComponent<MenuSystem>();
        DontDestroyOnLoad(menuGo);

        Singletons.speedRunProgression = new SpeedRunProgression();

        var saveDataGo = Instantiate(saveGame);
        saveDataGo.name = "SaveGame";
        Singletons.saveGame = saveDataGo.GetComponent<SaveGame>();
        DontDestroyOnLoad(saveDataGo);

        var achievementsManagerGo = Instantiate(achievementsManager);
        achievementsManagerGo.name = "AchievementsManager";
        Singletons.achievementsManager = achievementsManagerGo.GetComponentInHierarchy<AchievementsManager>();
        DontDestroyOnLoad(achievementsManagerGo);

        // These overlays are shown through Singletons.menu, so they must come after MenuSystem is
        // created.
        Singletons.blackFade = Singletons.menu.ShowMenu(EMenu.BlackFade) as BlackFade;
        Singletons.hud = Singletons.menu.ShowMenu(EMenu.HUD) as HUD;
        Singletons.subtitles = Singletons.menu.ShowMenu(EMenu.Subtitles) as SubtitlesUI;

        Singletons.gameMode = new GameMode();
        AmbientAudioSource.InitGlobalAmbience();

        var gameNewsGO = new GameObject("GameNews");
        Singletons.gameNews = gameNewsGO.AddComponent<GameNewsManager>();
        DontDestroyOnLoad(gameNewsGO);

        // Set last: if any step above throws, the flag stays false and the next Startup retries
        // the whole sequence.
        isGameInitOnce = true;
    }

    private void InitEveryLevel()
    {
        wasCheckpointActivated = false;

        Cursor.visible = false;
        // Points Singletons at the current scene's Startup, replacing the one from the previous
        // scene.
        Singletons.startup = this;
        
        // The input mode switches only once the landing screen completes, menu mode for menu
        // scenes and play mode otherwise.
        LandingScreen.WaitForCompletion((result) =>
        {
            if (isMenuScene)
            {
                Singletons.inputController.GetRawInputQuick().EnableMenuMode();
            }
            else
            {
                Singletons.inputController.GetRawInputQuick().EnablePlayMode();
            }
        });

        if (background != null)
        {
            currentBackground = Singletons.menu.ShowMenu(background, EMenu.Background);
        }

        // Not marked DontDestroyOnLoad, so each scene gets its own Refresher object.
        new GameObject("Refresher", new Type[]
        {
            typeof(EarlyRefresh),
            typeof(LateRefresh)
        });

        // Voice-over data is looked up by the level being loaded; a missing entry warns only
        // outside menu scenes.
        VoiceOverData voData = VoiceOverConfig.GetVOData(Singletons.levelManager.levelLoading);
        if (voData != null)
        {
            Singletons.voiceOverPlayer.SetVoiceOverData(voData);
        }
        else if (!isMenuScene)
        {
            Debug.LogWarning("No VoiceOver data is set!");
        }        

        if (!isMenuScene)
        {
            InitPlayer();
        }
        
        GameObject speedrunPrefab = null;
        if (speedrunPrefabLoader != null)
        {
            speedrunPrefab = (GameObject)speedrunPrefabLoader.Load();
        }
        // speedrunPrefab stays null when no loader is assigned.
        Singletons.gameMode.InitGameModePerLevel(speedrunPrefab);
        Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Default, AudioController.DEFAULT_TRANSITION_DURATION, 0);
        AmbientAudioSource.SetGlobalAmbience(globalAmbience, true);

        // If no ColorPalettes object exists, Singletons.palettes keeps whatever value it already
        // had.
        GameObject colorPalettesGo = GameObject.Find("ColorPalettes");
        if (colorPalettesGo != null)
        {
            Singletons.palettes = colorPalettesGo.GetComponent<ColorPalettes>();
        }
        
        SetLevelTint();
        
        // Called last, after all per-scene setup is done.
        Singletons.levelManager.LevelLoaded();
    }

    public void SetLevelTint()
    {
        var sprite = tintGameObject.GetComponent<Sprites_LevelTintWorkaround>();
        sprite.DoTheSameThingButHereInstead();
    }

    private void InitPlayer()
    {
        if (spawnCheckpoint != null)
        {
            spawnCheckpoint.canNoxTrigger = false;
        }

        initialCheckpoint = spawnCheckpoint;

        // A non-negative checkpointId from the load data picks the checkpoint with that id; if
        // none matches, or the id is negative, the inspector's spawnCheckpoint is used.
        if (Singletons.levelManager.loadData.checkpointId >= 0)
        {
            var checkpoints = FindObjectsOfType<Checkpoint>();
            for (int i = 0; i < checkpoints.Length; ++i)
            {
                var checkpoint = checkpoints[i];
                if (checkpoint.id == Singletons.levelManager.loadData.checkpointId)
                {
                    initialCheckpoint = checkpoint;
                    break;
                }
            }
        }

        // The pet spawns one unit left and half a unit up: a respawn at (10, 2, 0) places it at
        // (9, 2.5, 0).
        var followOffset = Vector3.left * 1.0f + Vector3.up * 0.5f;

        var noxSkin = LightFallCharacterCustomization.GetNoxSkinConfig().GetCurrentSkin();
        noxSkin.LoadAndInstantiate(initialCheckpoint.respawnPosition);

        var petSkin = LightFallCharacterCustomization.GetPetSkinConfig().GetCurrentSkin();
        // Following is set up only when the pet skin reports it was instantiated; it relies on the
        // player skin above having set noxController.
        if (petSkin.LoadAndInstantiate(initialCheckpoint.respawnPosition + followOffset))
        {
            Singletons.petFollower.target = Singletons.noxController.transform;
            Singletons.petFollower.isFollowing = true;
        }

        // The camera is looked up by object name, so this scene must contain an object named
        // GameCamera2D.
        var camera2dObject = GameObject.Find("GameCamera2D");
        Singletons.camera2d = camera2dObject.GetComponent<Camera2D.SimpleCamera2D>();

        Singletons.noxState.SetSpawnCheckpoint(initialCheckpoint);

        Singletons.character = Singletons.noxController;
        Singletons.camera2d.SetMainActor(Singletons.noxController.actor);

        // In speed runs the ghost is created once and kept across scenes; in other modes an
        // existing ghost is deactivated.
        if (Singletons.gameMode.isSpeedRun)
        {
            if (Singletons.ghost == null)
            {
                var ghostPrefab = (GameObject)noxGhostLoader.Load();
                var ghostGo = Instantiate(ghostPrefab);
                ghostGo.name = "NoxGhost";
                Singletons.ghost = ghostGo.GetComponent<NoxGhost>();
                DontDestroyOnLoad(ghostGo);
            }
        }
        else if (Singletons.ghost != null)
        {
            Singletons.ghost.Deactivate();
        }
    }

    /// <summary>
    /// Handles callers arriving at any stage. After the clap the callback runs at once; after
    /// activation but before the clap it is stored, replacing any earlier one; otherwise it is
    /// stored and activation begins.
    /// </summary>
    public void StartSpawnCheckpoint(Action onCheckpointClap)
    {
        if (wasCheckpointActivated)
        {
            if (wasCheckpointClapped)
            {
                onCheckpointClap.SafeInvoke();
            }
            else
            {
                this.onCheckpointClap = onCheckpointClap;
            }
            return;
        }
        this.onCheckpointClap = onCheckpointClap;
        this.StartSpawnCheckpoint();
    }

    /// <summary>
    /// The flag limits activation to once per scene, however many callers arrive.
    /// </summary>
    public void StartSpawnCheckpoint()
    {
        if (wasCheckpointActivated)
        {
            return;
        }

        wasCheckpointActivated = true;

        // Subscribing before Activate lets a clap raised during Activate still reach
        // OnCheckpointClap.
        initialCheckpoint.onActivationClap += OnCheckpointClap;
        initialCheckpoint.Activate(Checkpoint.EActivationMode.Default);           // Force

        if (!string.IsNullOrEmpty(welcomeMessage))
        {
            var welcomeMenuInfo = new ActWelcomeMenu.Info()
            {
                localPlayerId = 0,
                messageLocKey = welcomeMessage,
                fontLocKey = "Font_Act"
            };

            Singletons.menu.ShowMenu(EMenu.ActWelcome, welcomeMenuInfo);
        }

        if (!string.IsNullOrEmpty(spawnVO))
        {
            Singletons.voiceOverPlayer.PlaySequence(spawnVO);
        }
    }

    private void OnCheckpointClap()
    {
        // Unsubscribes so a later clap from the same checkpoint does not spawn the player again.
        initialCheckpoint.onActivationClap -= OnCheckpointClap;
        wasCheckpointClapped = true;

        Singletons.noxController.RestoreControl(PreventNoxControlSource.LevelIntro, false);
        Singletons.noxState.Spawn();
        // If the character is more than half a viewport from the camera on either axis, the camera
        // teleports to it; with a viewport 20 units wide, a horizontal gap of 12 triggers the
        // jump.
        var offset = Mathf.Abs(Singletons.character.GetPosition().x - (Singletons.camera2d.cam.transform.position.x));
        var offsetY = Mathf.Abs(Singletons.character.GetPosition().y - (Singletons.camera2d.cam.transform.position.y));
        var viewportSize = Singletons.camera2d.GetViewportSizeForPPM(Singletons.camera2d.pixelsPerMeter);
        if (offset > viewportSize.x/2f || offsetY > viewportSize.y/2f)
        {
            Singletons.camera2d.TeleportTo((Singletons.character.GetPosition()).ToVector3());
        }

        // The callback may be null when no caller supplied one, hence SafeInvoke.
        onCheckpointClap.SafeInvoke();
    }

    private void OnInjectionDetected()
    {
        Debug.LogError("Injection detected");
        Quit();
    }

    private void Quit()
    {
        Application.Quit();
    }

    private void Update()
    {
        // Short-circuiting stops the counter once audio is set; the check first passes on the
        // sixth Update, when framesWaited becomes 6.
        if (!initializedAudio && ++framesWaited > 5)
        {
            if (Singletons.levelManager != null)
            {
                var config = ELevelsMap.GetData(Singletons.levelManager.currentLevel);
                if (config != null)
                {
                    var musicName = config.Music();
                    if (!string.IsNullOrEmpty(musicName))
                    {
                        Singletons.musicPlayer.Play(musicName);
                    }
                    else
                    {
                        Singletons.musicPlayer.StopCurrentMusic();
                    }
                }
            }
            // Set even when no level manager or config was found, so music selection is tried only
            // once per scene.
            initializedAudio = true;
        }
    }
}
