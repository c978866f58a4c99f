// Stand-in for Steamworks.NET's SteamManager sample script: one persistent object that starts the Steam
// client on Awake, pumps its callbacks every frame and shuts it down when destroyed.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static SteamManager s_Instance;

    private bool m_bInitialized;

    /// <summary>True while the live SteamManager has started the Steam client.</summary>
    public static bool Initialized
    {
        get { return s_Instance != null && s_Instance.m_bInitialized; }
    }

    protected virtual void Awake()
    {
        // Only one SteamManager may run; a second one removes itself.
        if (s_Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_Instance = this;
        DontDestroyOnLoad(gameObject);

        m_bInitialized = SteamAPI.Init();
    }

    protected virtual void OnDestroy()
    {
        if (s_Instance != this)
        {
            return;
        }
        s_Instance = null;

        if (m_bInitialized)
        {
            m_bInitialized = false;
            SteamAPI.Shutdown();
        }
    }

    protected virtual void Update()
    {
        if (m_bInitialized)
        {
            SteamAPI.RunCallbacks();
        }
    }
}
