/*
 * Maps levels to voice-over prefab loaders through one asset loaded lazily from the Resources path
 * Config/VoiceOver. GetVOData loads the prefab for the first entry matching the level and returns
 * its VoiceOverData, or null when no entry matches.
 */
using UnityEngine;

public class VoiceOverConfig : ScriptableObject
{
    [System.Serializable]
    public struct VOConfig
    {
        public ELevel level;
        public ResourcesItemLoader loader;
    }

    private static bool isInit;
    private static VoiceOverConfig instance;

    public VOConfig[] configs;

    public static VoiceOverData GetVOData(ELevel level)
    {
        Init();

        for (int i = 0; i < instance.configs.Length; i++)
        {
            if (instance.configs[i].level == level)
            {
                GameObject prefab = (GameObject)instance.configs[i].loader.Load();
                return prefab.GetComponent<VoiceOverData>();
            }
        }
        return null;
    }
    private static void Init()
    {
        if (isInit)
        {
            return;
        }

        // Set before loading, so the load is attempted only once even if it returns null.
        isInit = true;
        instance = Resources.Load<VoiceOverConfig>("Config/VoiceOver");
    }
}
