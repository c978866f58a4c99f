/*
 * A ScriptableObject asset holding audio playback settings for an animation event, such as
 * on-screen and already-playing filters and volume parameters; CreateAsset requests
 * PlayAudioParams.asset under the data folder.
 */
using UnityEngine;

public class AnimEventPlayAudioParams : ScriptableObject {
    private const string NATIVE_FOLDER = "/Resources/Data/";
    private const string DEFAULT_FILE = "PlayAudioParams.asset";

    public bool playIfOnScreenOnly = false;
    public bool ignoreIfAlreadyPlaying = false;
    public bool ignoreIfAlreadyPlayedThisFrame = false;
    public PlayAudioFromAnimParams volume = new PlayAudioFromAnimParams();

    public bool rememberSound = true;

    public static AnimEventPlayAudioParams CreateAsset() {
        return TelmeTra.AssetUtilities.CreateAsset<AnimEventPlayAudioParams>(DEFAULT_FILE, NATIVE_FOLDER);
    }
}
