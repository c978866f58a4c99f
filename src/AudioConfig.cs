/*
 * Holds a project-wide list of audio category names in a ScriptableObject that is loaded from, or
 * created at, a fixed asset path. GetInstance loads it on first request and caches it in a static
 * field. OnEnable and OnDisable keep that field pointing at one live instance, so GetCategories
 * keeps returning the same array.
 */
using UnityEngine;
using TelmeTra;


public class AudioConfig : ScriptableObject
{
    private const string ASSET_PATH = "Assets/Resources/Config/Audio.asset";

    [SerializeField]
    private string[] categories = new[]
    {
        "Music", "SFX", "Ambience", "VoiceOver"
    };

    private static AudioConfig s_Instance;

    public static string[] GetCategories()
    {
        AudioConfig config = GetInstance();
        if (config != null)
        {
            return config.categories;
        }
        return null;
    }

    internal static AudioConfig GetInstance()
    {
        if (s_Instance == null)
        {
            s_Instance = AssetUtilities.LoadOrCreateAsset<AudioConfig>(ASSET_PATH, createIfNull: true);
        }

        return s_Instance;
    }

    private void OnEnable()
    {
        if (s_Instance == null)
        {
            s_Instance = this;
        }
        else if (s_Instance != this)
        {
            // A second enabled instance destroys itself, so the static field keeps the one
            // registered first.
            Destroy(this);
            return;
        }
    }

    private void OnDisable()
    {
        if (s_Instance == this)
        {
            s_Instance = null;
        }
    }
}
