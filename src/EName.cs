/*
 * Holds one table of compile-time string constants for object names, so every caller shares the
 * exact same spelling of each name. Since they are const, each value is copied into the code that
 * uses it when that code compiles, so changing one means rebuilding that code.
 */
using UnityEngine;

public class EName
{
    public const string CAMERA_TARGET = "CameraTarget";
    /// <summary>
    /// The value differs from the identifier's wording, so a search for the name string will not
    /// find this constant by its identifier.
    /// </summary>
    public const string INPUT_MANAGER = "RewiredInputManager";
    public const string GAME_CAMERA_2D = "GameCamera2D";
    public const string NOX = "Nox";
    public const string NOX_PARTICLES = "NoxParticles";
    public const string NOX_PET_FOLLOWER = "PetFollower";
    public const string BLACK_FADE = "BlackFade";
    public const string BLOX_ANCHOR = "BloxAnchor";
    public const string BLOX = "Blox";
    public const string BLOX_SNAP_SENSOR = "SnapSensor";
    /// <summary>
    /// The value does not repeat the identifier, so match on the string itself when tracing uses.
    /// </summary>
    public const string BLOX_ASSET = "NoxBloc";
    public const string AUDIO_CONTROLLER = "AudioController";
    public const string SFX_PLAYLIST_CONTROLLER = "SFXPlaylistController";
    public const string MUSIC_PLAYLIST_CONTROLLER = "MusicPlaylistController";
    public const string AUDIO_TRANSITIONER = "AudioTransitioner";
    public const string MASTER_AUDIO = "MasterAudio";
    public const string MUSIC_PLAYER = "MusicPlayer";
    public const string MUSIC_INTRO_RECEIVER = "MusicIntroReceiver";
    public const string TIME_MACHINE = "TimeMachine";
    public const string REFRESHER = "Refresher";
    public const string HUD = "HUD";
    public const string UI_EVENT_SYSTEM = "EventSystem";
    public const string STARTUP = "Startup";
    public const string SHOOTER_POOL = "ShooterPool";
    public const string SPEEDRUN_DEBUGER = "SpeedrunDebuger";
    public const string GAME_UPDATE = "GameUpdate";
    /// <summary>
    /// The value reads "BoatAnimeController", not "Animator"; string matches must use these exact
    /// characters.
    /// </summary>
    public const string BOAT_ANIMATOR = "BoatAnimeController";
    public const string COLOR_PALETTES = "ColorPalettes";
    public const string MENU_SYSTEM = "MenuSystem";
    public const string LEVEL_MANAGER = "LevelManager";
    public const string PLAYER_PATH = "PlayerPath";
    public const string NAVIGATION_DATA = "NavigationData";
    public const string GLLINE = "GLLines";
    public const string DRAW_TOOL = "DrawTool";
    public const string SAVE_GAME = "SaveGame";
    public const string ACHIEVEMENTS_MANAGER = "AchievementsManager";
    public const string NOX_GHOST = "NoxGhost";
}
