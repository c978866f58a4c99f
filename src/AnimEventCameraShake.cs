/*
 * A ScriptableObject asset holding camera shake settings for an animation event: the shake
 * parameters, a timer type, and flags for stopping on death and cancelling an earlier shake.
 * CreateAsset passes the default file name and data folder to AssetUtilities.CreateAsset.
 */
using UnityEngine;

public class AnimEventCameraShake : ScriptableObject {
    private const string NATIVE_FOLDER = "/Resources/Data/";

    private const string DEFAULT_FOLDER = "Assets/Resources/Data/";
    private const string DEFAULT_FILE = "CameraShakeAsset.asset";
    private const string ASSET_PATH = "Assets/Resources/Data/CameraShakeAsset.asset";

    public GameUpdate.ETimerType timerType;
    public CameraShakeParams shake = new CameraShakeParams();

    public bool stopOnDeath = true;
    public bool cancelOldShake = true; //stop the old shake that might be playing before calling this one

    public static AnimEventCameraShake CreateAsset() {
        return TelmeTra.AssetUtilities.CreateAsset<AnimEventCameraShake>(DEFAULT_FILE, NATIVE_FOLDER);
    }
}
