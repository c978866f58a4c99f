/*
 * Acts as a global registry of static references that scene objects and other code fill in, for
 * example NoxSkin.LoadAndInstantiate sets the Nox fields. The input controller, cinematic player
 * and video player are created on first access and reused afterwards. ReloadMasterAudio rebuilds
 * the two persistent audio objects from the prefabs stored earlier by SetMasterAudioPrefabs.
 */
using UnityEngine;
using UnityEngine.Audio;

public class Singletons
{
    public static Camera2D.SimpleCamera2D camera2d;

    public static NoxState noxState;
    public static NoxCharacterController noxController;
    public static NoxAnimations noxAnim;
    public static NoxParticles noxParticles;
    public static NoxBlox noxBlox;
    public static TargetFollower petFollower;
    /// <summary>
    /// The black fade.
    /// </summary>
    public static BlackFade blackFade;
    public static HUD hud;
    public static SubtitlesUI subtitles;
    public static VoiceOverPlayer voiceOverPlayer;
    public static AudioController audio;
    public static MusicPlayer musicPlayer;
    public static AudioMixer audioMixer;
    public static PlatformManager platformManager;
    public static GameUpdate gameUpdate;
    public static ColorPalettes palettes;
    public static MenuSystem menu;
    public static Startup startup;
    public static LevelManager levelManager;
    public static SaveGame saveGame;
    public static TelmeTra.AchievementsManager achievementsManager;
    public static IMovingCharacter character;
    public static NoxGhost ghost;
    public static GameMode gameMode;
    public static SpeedRunProgression speedRunProgression;
    public static ThumbnailLoader thumbnailLoader;
    public static JoystickVibrationManager joystickVibration;
    public static GameNewsManager gameNews;

    private static LightFallInputController  ictrl;
    private static CinematicPlayer           cinePlayer;
    private static VideoPlayerWrapper        vplyr;
    private static GameObject                maObjectPrefab;
    private static GameObject                maPlaylistPrefab;

    public static GameObject masterAudioObject { get; private set; }
    public static GameObject masterAudioPlaylist { get; private set; }

    /// <summary>
    /// Each access is forwarded to DrawTool.GetInstance rather than cached here.
    /// </summary>
    public static DrawTool drawTool { get { return DrawTool.GetInstance(); }}

    public static LightFallInputController inputController
    {
        get {
            if(ictrl == null) { ictrl = new LightFallInputController(); }
            return ictrl; 
        }
    }

    public static CinematicPlayer cinematicPlayer {
        get {
            if(cinePlayer == null) { cinePlayer = new CinematicPlayer(); }
            return cinePlayer;
        }
    }

    public static VideoPlayerWrapper videoPlayer {
        get {
            if(vplyr == null) { vplyr = VideoPlayerWrapper.Create(); }
            return vplyr;
        }
    }

    /// <summary>
    /// A null argument is ignored and keeps the prefab stored earlier.
    /// </summary>
    public static void SetMasterAudioPrefabs(GameObject maObj, GameObject maPlaylist)
    {
        if(maObj != null)      { maObjectPrefab = maObj; }
        if(maPlaylist != null) { maPlaylistPrefab = maPlaylist;}
    }

    public static void ReloadMasterAudio()
    {
        // Nothing happens until both prefabs have been supplied.
        if(maObjectPrefab != null && maPlaylistPrefab != null)
        {
            // Voice-over stops before its audio objects are torn down.
            if(voiceOverPlayer != null) {
                voiceOverPlayer.StopCurrentSequence();
            }

            if(masterAudioPlaylist != null) { 
                // DestroyImmediate removes the old objects before the replacements are created, so
                // old and new never exist together.
                GameObject.DestroyImmediate(masterAudioPlaylist);
            }

            if(masterAudioObject != null) {
                GameObject.DestroyImmediate(masterAudioObject);
            }
            
            masterAudioObject = GameObject.Instantiate(maObjectPrefab);
            masterAudioObject.name = "MasterAudio";
            // Both new objects survive scene loads and are replaced only by the next reload.
            GameObject.DontDestroyOnLoad(masterAudioObject);

            masterAudioPlaylist = GameObject.Instantiate(maPlaylistPrefab);
            masterAudioPlaylist.name = "SFXPlaylistController";
            GameObject.DontDestroyOnLoad(masterAudioPlaylist);

            // Saved volume settings are reapplied to the new audio objects, but only once the save
            // data is ready.
            if(saveGame != null && saveGame.isReady)
            {
                saveGame.settings.RefreshAllVolumes();
            }
        }
    }
}
