// Stand-in for Steamworks.NET (Steam client API): the signed-in user, persona names and avatars
// (blank 64x64 images), app id, client language and install folder. Overlay calls open nothing.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks
{
    public static class SteamUser
    {
        private static readonly CSteamID DefaultUser = CSteamID.ForIndividual(1u);

        static SteamUser()
        {
            StandInState.ResetActions.Add(() => StandInSteamID = DefaultUser);
        }

        /// <summary>Stand-in only: the signed-in user's id.</summary>
        public static CSteamID StandInSteamID { get; set; } = DefaultUser;

        /// <summary>The signed-in user, or Nil while the client is not running.</summary>
        public static CSteamID GetSteamID()
        {
            return StandInState.Running ? StandInSteamID : CSteamID.Nil;
        }
    }

    public static class SteamFriends
    {
        private const string DefaultPersonaName = "Player";

        private sealed class Avatar
        {
            public int image;
            public bool loaded;
        }

        private static string s_PersonaName = DefaultPersonaName;
        private static readonly Dictionary<ulong, string> s_Users = new Dictionary<ulong, string>();
        private static readonly HashSet<ulong> s_Cached = new HashSet<ulong>();
        private static readonly Dictionary<ulong, Avatar> s_Avatars = new Dictionary<ulong, Avatar>();

        static SteamFriends()
        {
            StandInState.ResetActions.Add(Reset);
        }

        /// <summary>Stand-in only: the signed-in user's persona name. A change while running posts
        /// PersonaStateChange_t (name) for that user.</summary>
        public static string StandInPersonaName
        {
            get { return s_PersonaName; }
            set
            {
                bool changed = s_PersonaName != value;
                s_PersonaName = value;
                if (changed && StandInState.Running)
                {
                    PostChange(SteamUser.StandInSteamID.m_SteamID, EPersonaChange.k_EPersonaChangeName);
                }
            }
        }

        /// <summary>Stand-in only: another Steam user and their persona name. The client learns it on the
        /// first RequestUserInformation for that user.</summary>
        public static void AddStandInUser(CSteamID user, string personaName)
        {
            s_Users[user.m_SteamID] = personaName ?? string.Empty;
        }

        public static string GetPersonaName()
        {
            return StandInState.Running ? s_PersonaName : string.Empty;
        }

        /// <summary>The user's persona name once the client knows it (the signed-in user always), else "".</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            if (!StandInState.Running)
            {
                return string.Empty;
            }
            if (steamIDFriend == SteamUser.StandInSteamID)
            {
                return s_PersonaName;
            }
            string name;
            if (s_Cached.Contains(steamIDFriend.m_SteamID) && s_Users.TryGetValue(steamIDFriend.m_SteamID, out name))
            {
                return name;
            }
            return string.Empty;
        }

        /// <summary>The user has given no one a nickname here.</summary>
        public static string GetPlayerNickname(CSteamID steamIDPlayer)
        {
            return null;
        }

        /// <summary>
        /// False when the user's data is known already (nothing will be posted). Otherwise the client
        /// learns it and posts PersonaStateChange_t: the name first, then, unless only the name was
        /// asked, a separate avatar change.
        /// </summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            if (!StandInState.Running || !steamIDUser.IsValid())
            {
                return false;
            }
            ulong id = steamIDUser.m_SteamID;
            if (steamIDUser == SteamUser.StandInSteamID || s_Cached.Contains(id))
            {
                return false;
            }

            PostChange(id, EPersonaChange.k_EPersonaChangeName | EPersonaChange.k_EPersonaChangeNameFirstSet, () => s_Cached.Add(id));
            if (!bRequireNameOnly)
            {
                PostChange(id, EPersonaChange.k_EPersonaChangeAvatar);
            }
            return true;
        }

        /// <summary>
        /// The user's large avatar image handle. Every valid user has a blank one; the first request
        /// returns -1 and posts AvatarImageLoaded_t, and later requests return the handle once loaded.
        /// </summary>
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend)
        {
            if (!StandInState.Running || !steamIDFriend.IsValid())
            {
                return 0;
            }

            Avatar avatar;
            if (s_Avatars.TryGetValue(steamIDFriend.m_SteamID, out avatar))
            {
                return avatar.loaded ? avatar.image : -1;
            }

            avatar = new Avatar { image = SteamUtils.NewBlankImage(), loaded = false };
            s_Avatars[steamIDFriend.m_SteamID] = avatar;
            AvatarImageLoaded_t loadedEvent = new AvatarImageLoaded_t
            {
                m_steamID = steamIDFriend,
                m_iImage = avatar.image,
                m_iWide = SteamUtils.BlankImageSize,
                m_iTall = SteamUtils.BlankImageSize
            };
            StandInState.PostCallback(loadedEvent, () => avatar.loaded = true);
            return -1;
        }

        /// <summary>Opens no overlay.</summary>
        public static void ActivateGameOverlayToWebPage(string pchURL)
        {
        }

        /// <summary>Opens no overlay and grants nothing.</summary>
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
        }

        private static void PostChange(ulong id, EPersonaChange flags, Action beforeDelivery = null)
        {
            StandInState.PostCallback(new PersonaStateChange_t { m_ulSteamID = id, m_nChangeFlags = flags }, beforeDelivery);
        }

        private static void Reset()
        {
            s_PersonaName = DefaultPersonaName;
            s_Users.Clear();
            s_Cached.Clear();
            s_Avatars.Clear();
        }
    }

    public static class SteamUtils
    {
        internal const int BlankImageSize = 64;

        private static readonly HashSet<int> s_Images = new HashSet<int>();
        private static int s_NextImage = 1;

        static SteamUtils()
        {
            StandInState.ResetActions.Add(Reset);
        }

        public static AppId_t GetAppID()
        {
            return new AppId_t(StandInState.Running ? StandInState.AppId : 0u);
        }

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            if (!StandInState.Running || !s_Images.Contains(iImage))
            {
                pnWidth = 0;
                pnHeight = 0;
                return false;
            }
            pnWidth = BlankImageSize;
            pnHeight = BlankImageSize;
            return true;
        }

        /// <summary>Fills the image's RGBA bytes (all zero); the buffer must hold exactly width*height*4.</summary>
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            const int size = BlankImageSize * BlankImageSize * 4;
            if (!StandInState.Running || !s_Images.Contains(iImage) || pubDest == null || nDestBufferSize != size || pubDest.Length < size)
            {
                return false;
            }
            Array.Clear(pubDest, 0, size);
            return true;
        }

        internal static int NewBlankImage()
        {
            int image = s_NextImage++;
            s_Images.Add(image);
            return image;
        }

        private static void Reset()
        {
            s_Images.Clear();
            s_NextImage = 1;
        }
    }

    public static class SteamApps
    {
        private const string DefaultLanguage = "english";

        static SteamApps()
        {
            StandInState.ResetActions.Add(() => StandInLanguage = DefaultLanguage);
        }

        /// <summary>Stand-in only: the language the Steam client runs the game in.</summary>
        public static string StandInLanguage { get; set; } = DefaultLanguage;

        public static string GetCurrentGameLanguage()
        {
            return StandInState.Running ? StandInLanguage : string.Empty;
        }

        /// <summary>The game's own folder (the program's base directory); returns the bytes copied, 0 for
        /// another app or a buffer too small.</summary>
        public static uint GetAppInstallDir(AppId_t appID, out string pchFolder, uint cchFolderBufferSize)
        {
            pchFolder = string.Empty;
            if (!StandInState.Running || appID.m_AppId != StandInState.AppId)
            {
                return 0;
            }
            string folder = AppContext.BaseDirectory;
            uint bytes = (uint)Encoding.UTF8.GetByteCount(folder) + 1;
            if (bytes > cchFolderBufferSize)
            {
                return 0;
            }
            pchFolder = folder;
            return bytes;
        }
    }
}
