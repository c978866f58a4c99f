/// <summary>
/// Holds two string constants, MusicClipStarted and MusicClipEnded, for music clip events.
/// </summary>
public class EAudioEvent
{
    public const string MUSIC_CLIP_ENDED = "MusicClipEnded";

    public const string MUSIC_CLIP_STARTED = "MusicClipStarted";
}
