// Stand-in for Steamworks.NET (Steam client API): the handle and id types and the enums the game names.
// Ids are plain value wrappers with equality; enum values follow the Steam API's numbering.
using System;

namespace Steamworks
{
    /// <summary>A 64-bit Steam account id (universe, account type, instance and 32-bit account number).</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        private const int UniverseShift = 56;
        private const int AccountTypeShift = 52;
        private const int InstanceShift = 32;
        private const uint AccountTypeIndividual = 1;

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        /// <summary>Builds an individual-account id in the public universe (desktop instance).</summary>
        internal static CSteamID ForIndividual(uint accountId)
        {
            ulong id = (1UL << UniverseShift) | ((ulong)AccountTypeIndividual << AccountTypeShift) | (1UL << InstanceShift) | accountId;
            return new CSteamID(id);
        }

        public AccountID_t GetAccountID()
        {
            return new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFUL));
        }

        /// <summary>Valid when the universe and account type are known ones and an individual account has a
        /// non-zero account number and a plain instance.</summary>
        public bool IsValid()
        {
            uint universe = (uint)(m_SteamID >> UniverseShift);
            uint accountType = (uint)((m_SteamID >> AccountTypeShift) & 0xF);
            uint instance = (uint)((m_SteamID >> InstanceShift) & 0xFFFFF);
            uint accountId = (uint)(m_SteamID & 0xFFFFFFFFUL);

            if (universe < 1 || universe > 4)
            {
                return false;
            }
            if (accountType < 1 || accountType > 10)
            {
                return false;
            }
            // Only individual ids get a per-type check in this stub; the Steamworks.NET CSteamID
            // also rejects a clan id with a zero account number or a non-zero instance, and a
            // game-server id with a zero account number, both of which this stub counts as valid.
            if (accountType == AccountTypeIndividual && (accountId == 0 || instance > 4))
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }

        public override bool Equals(object other)
        {
            return other is CSteamID id && id.m_SteamID == m_SteamID;
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public static bool operator ==(CSteamID x, CSteamID y)
        {
            return x.m_SteamID == y.m_SteamID;
        }

        public static bool operator !=(CSteamID x, CSteamID y)
        {
            return !(x == y);
        }
    }

    /// <summary>The low 32 bits of a Steam id.</summary>
    public struct AccountID_t
    {
        /// <summary>
        /// In Steamworks.NET, AccountID_t defines Equals, == and !=; this stub gives it no equality
        /// members, so comparing two account ids with == does not compile here.
        /// </summary>
        public uint m_AccountID;

        public AccountID_t(uint value)
        {
            m_AccountID = value;
        }

        public override string ToString()
        {
            return m_AccountID.ToString();
        }
    }

    /// <summary>A Steam application id.</summary>
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString()
        {
            return m_AppId.ToString();
        }

        public override bool Equals(object other)
        {
            return other is AppId_t id && id.m_AppId == m_AppId;
        }

        public bool Equals(AppId_t other)
        {
            return m_AppId == other.m_AppId;
        }

        public override int GetHashCode()
        {
            return m_AppId.GetHashCode();
        }

        public static bool operator ==(AppId_t x, AppId_t y)
        {
            return x.m_AppId == y.m_AppId;
        }

        public static bool operator !=(AppId_t x, AppId_t y)
        {
            return !(x == y);
        }
    }

    /// <summary>Handle of an asynchronous API call; its result arrives through a CallResult.</summary>
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0UL);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public override string ToString()
        {
            return m_SteamAPICall.ToString();
        }

        public override bool Equals(object other)
        {
            return other is SteamAPICall_t call && call.m_SteamAPICall == m_SteamAPICall;
        }

        public bool Equals(SteamAPICall_t other)
        {
            return m_SteamAPICall == other.m_SteamAPICall;
        }

        public override int GetHashCode()
        {
            return m_SteamAPICall.GetHashCode();
        }

        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y)
        {
            return x.m_SteamAPICall == y.m_SteamAPICall;
        }

        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y)
        {
            return !(x == y);
        }
    }

    /// <summary>Id of a published workshop item.</summary>
    public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
    {
        public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(0UL);

        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public override string ToString()
        {
            return m_PublishedFileId.ToString();
        }

        public override bool Equals(object other)
        {
            return other is PublishedFileId_t id && id.m_PublishedFileId == m_PublishedFileId;
        }

        public bool Equals(PublishedFileId_t other)
        {
            return m_PublishedFileId == other.m_PublishedFileId;
        }

        public override int GetHashCode()
        {
            return m_PublishedFileId.GetHashCode();
        }

        public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y)
        {
            return x.m_PublishedFileId == y.m_PublishedFileId;
        }

        public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Only the conversion to ulong exists here; Steamworks.NET also has an explicit conversion
        /// from ulong to PublishedFileId_t, which does not compile against this stub.
        /// </summary>
        public static explicit operator ulong(PublishedFileId_t id)
        {
            return id.m_PublishedFileId;
        }
    }

    /// <summary>Handle of a pending workshop item update (StartItemUpdate .. SubmitItemUpdate).</summary>
    public struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t>
    {
        public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(ulong.MaxValue);

        public ulong m_UGCUpdateHandle;

        public UGCUpdateHandle_t(ulong value)
        {
            m_UGCUpdateHandle = value;
        }

        /// <summary>
        /// This stub gives the handle no ToString override, so printing it shows the type name,
        /// while the Steamworks.NET handle prints its number.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is UGCUpdateHandle_t handle && handle.m_UGCUpdateHandle == m_UGCUpdateHandle;
        }

        public bool Equals(UGCUpdateHandle_t other)
        {
            return m_UGCUpdateHandle == other.m_UGCUpdateHandle;
        }

        public override int GetHashCode()
        {
            return m_UGCUpdateHandle.GetHashCode();
        }

        public static bool operator ==(UGCUpdateHandle_t x, UGCUpdateHandle_t y)
        {
            return x.m_UGCUpdateHandle == y.m_UGCUpdateHandle;
        }

        public static bool operator !=(UGCUpdateHandle_t x, UGCUpdateHandle_t y)
        {
            return !(x == y);
        }
    }

    /// <summary>Handle of user-generated content attached to a leaderboard entry (none in the stand-in).</summary>
    public struct UGCHandle_t
    {
        public static readonly UGCHandle_t Invalid = new UGCHandle_t(ulong.MaxValue);

        public ulong m_UGCHandle;

        public UGCHandle_t(ulong value)
        {
            m_UGCHandle = value;
        }
    }

    /// <summary>Handle of a leaderboard, from FindLeaderboard.</summary>
    public struct SteamLeaderboard_t
    {
        /// <summary>
        /// Like UGCHandle_t and SteamLeaderboardEntries_t, this handle has no Equals or == here,
        /// though each of these types defines them in Steamworks.NET.
        /// </summary>
        public ulong m_SteamLeaderboard;

        public SteamLeaderboard_t(ulong value)
        {
            m_SteamLeaderboard = value;
        }
    }

    /// <summary>Handle of a set of downloaded leaderboard entries, valid while its result is delivered.</summary>
    public struct SteamLeaderboardEntries_t
    {
        public ulong m_SteamLeaderboardEntries;

        public SteamLeaderboardEntries_t(ulong value)
        {
            m_SteamLeaderboardEntries = value;
        }
    }

    /// <summary>One downloaded leaderboard row.</summary>
    public struct LeaderboardEntry_t
    {
        public CSteamID m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
        public int m_cDetails;
        public UGCHandle_t m_hUGC;
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9,
        k_EResultAccessDenied = 15,
        k_EResultTimeout = 16,
        k_EResultBanned = 17,
        k_EResultAccountNotFound = 18,
        k_EResultInvalidSteamID = 19,
        k_EResultServiceUnavailable = 20,
        k_EResultNotLoggedOn = 21,
        k_EResultRevoked = 26,
        k_EResultExpired = 27,
        k_EResultConnectFailed = 35,
        k_EResultIOFailure = 37,
        k_EResultRemoteDisconnect = 38,
        k_EResultAccountDisabled = 43,
        k_EResultServiceReadOnly = 44,
        k_EResultAdministratorOK = 46,
        k_EResultSuspended = 51,
        k_EResultDataCorruption = 53,
        k_EResultDiskFull = 54,
        k_EResultRemoteCallFailed = 55,
        k_EResultRemoteFileConflict = 60,
        k_EResultParentalControlRestricted = 69,
        k_EResultIPBanned = 72,
        k_EResultAccountLockedDown = 73,
        k_EResultBadResponse = 76,
        k_EResultValueOutOfRange = 78,
        k_EResultUnexpectedError = 79,
        k_EResultRestrictedDevice = 82,
        k_EResultRateLimitExceeded = 84,
        k_EResultAccountLimitExceeded = 85,
        k_EResultAccountActivityLimitExceeded = 86,
    }

    [Flags]
    public enum EItemState
    {
        k_EItemStateSubscribed = 1,
        k_EItemStateLegacyItem = 2,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
    }

    [Flags]
    public enum EPersonaChange
    {
        k_EPersonaChangeName = 0x0001,
        k_EPersonaChangeAvatar = 0x0040,
        k_EPersonaChangeNameFirstSet = 0x0400,
        k_EPersonaChangeNickname = 0x1000,
    }

    public enum ELeaderboardDataRequest
    {
        k_ELeaderboardDataRequestGlobal = 0,
        k_ELeaderboardDataRequestGlobalAroundUser = 1,
        k_ELeaderboardDataRequestFriends = 2,
    }

    public enum ELeaderboardUploadScoreMethod
    {
        k_ELeaderboardUploadScoreMethodForceUpdate = 2,
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeGameManagedItem = 15,
    }

    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic = 0,
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
    }
}
