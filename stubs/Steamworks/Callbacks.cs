// Stand-in for Steamworks.NET (Steam client API): Callback<T> listeners, CallResult<T> for one API call,
// and the result structs. Results are queued by the stand-in and delivered only by SteamAPI.RunCallbacks.
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Listens for every posted result of type T while registered (from construction until Unregister).
    /// </summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_Registered = new List<Callback<T>>();

        private readonly DispatchDelegate m_Func;

        static Callback()
        {
            StandInState.ResetActions.Add(ClearRegistrations);
        }

        /// <summary>Registers at once. The stand-in is a client only, so bGameServer changes nothing.</summary>
        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            m_Func = func;
            lock (s_Registered)
            {
                s_Registered.Add(this);
            }
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        /// <summary>Stops listening. Callers also do this from finalizers, hence the lock.</summary>
        public void Unregister()
        {
            lock (s_Registered)
            {
                s_Registered.Remove(this);
            }
        }

        /// <summary>Delivers one posted result to every listener registered at this moment.</summary>
        internal static void Dispatch(T param)
        {
            Callback<T>[] listeners;
            lock (s_Registered)
            {
                listeners = s_Registered.ToArray();
            }
            for (int i = 0; i < listeners.Length; ++i)
            {
                // A listener unregistered by an earlier one in this same dispatch is skipped.
                bool stillRegistered;
                lock (s_Registered)
                {
                    stillRegistered = s_Registered.Contains(listeners[i]);
                }
                if (stillRegistered && listeners[i].m_Func != null)
                {
                    listeners[i].m_Func(param);
                }
            }
        }

        private static void ClearRegistrations()
        {
            lock (s_Registered)
            {
                s_Registered.Clear();
            }
        }
    }

    /// <summary>
    /// Follows one asynchronous API call: Set binds it to a call handle, and its delegate runs once when
    /// that call's result is delivered. Setting another call replaces the first.
    /// </summary>
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly Dictionary<ulong, CallResult<T>> s_Pending = new Dictionary<ulong, CallResult<T>>();

        private readonly APIDispatchDelegate m_Func;
        private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

        static CallResult()
        {
            StandInState.ResetActions.Add(ClearPending);
        }

        public CallResult(APIDispatchDelegate func = null)
        {
            m_Func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            if (m_hAPICall != SteamAPICall_t.Invalid)
            {
                s_Pending.Remove(m_hAPICall.m_SteamAPICall);
            }

            m_hAPICall = hAPICall;
            if (hAPICall != SteamAPICall_t.Invalid)
            {
                s_Pending[hAPICall.m_SteamAPICall] = this;
            }
        }

        /// <summary>Delivers a call's result to the CallResult bound to it, if any; an unclaimed result is dropped.</summary>
        internal static void Dispatch(SteamAPICall_t hAPICall, T param, bool bIOFailure)
        {
            CallResult<T> target;
            if (!s_Pending.TryGetValue(hAPICall.m_SteamAPICall, out target))
            {
                return;
            }

            s_Pending.Remove(hAPICall.m_SteamAPICall);
            target.m_hAPICall = SteamAPICall_t.Invalid;
            if (target.m_Func != null)
            {
                target.m_Func(param, bIOFailure);
            }
        }

        private static void ClearPending()
        {
            s_Pending.Clear();
        }
    }

    // ---- Results posted to Callback<T> listeners ----

    public struct UserStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
        public CSteamID m_steamIDUser;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public bool m_bGroupAchievement;
        public string m_rgchAchievementName;
        public uint m_nCurProgress;
        public uint m_nMaxProgress;
    }

    public struct PersonaStateChange_t
    {
        public ulong m_ulSteamID;
        public EPersonaChange m_nChangeFlags;
    }

    public struct AvatarImageLoaded_t
    {
        public CSteamID m_steamID;
        public int m_iImage;
        public int m_iWide;
        public int m_iTall;
    }

    public struct DownloadItemResult_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
    }

    // ---- Results of API calls, delivered to CallResult<T> ----

    public struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public byte m_bLeaderboardFound;
    }

    public struct LeaderboardScoresDownloaded_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
        public int m_cEntryCount;
    }

    public struct LeaderboardScoreUploaded_t
    {
        public byte m_bSuccess;
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public int m_nScore;
        public byte m_bScoreChanged;
        public int m_nGlobalRankNew;
        public int m_nGlobalRankPrevious;
    }

    public struct RemoteStorageFileWriteAsyncComplete_t
    {
        public EResult m_eResult;
    }

    public struct RemoteStorageFileReadAsyncComplete_t
    {
        public SteamAPICall_t m_hFileReadAsync;
        public EResult m_eResult;
        public uint m_nOffset;
        public uint m_cubRead;
    }

    public struct RemoteStorageSubscribePublishedFileResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }
}
