// Stand-in for Steamworks.NET (Steam client API): achievements and leaderboards kept in memory.
// Boards are made on first FindLeaderboard and sort ascending (lower score ranks first): FindLeaderboard
// cannot give a sort, and every board the game keeps is a time where less is better.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        private const int MaxDetails = 64;
        private const int MaxUsersPerRequest = 100;

        private sealed class Entry
        {
            public CSteamID user;
            public int score;
            public int[] details;
            public long order;
        }

        private sealed class Board
        {
            public SteamLeaderboard_t handle;
            public readonly List<Entry> entries = new List<Entry>();

            /// <summary>Entries best first: lower score, then the earlier one.</summary>
            public List<Entry> Ranked()
            {
                List<Entry> ranked = new List<Entry>(entries);
                ranked.Sort((a, b) => a.score != b.score ? a.score.CompareTo(b.score) : a.order.CompareTo(b.order));
                return ranked;
            }

            public Entry Find(CSteamID user)
            {
                return entries.Find(e => e.user == user);
            }
        }

        private static bool s_StatsLoaded;
        private static readonly Dictionary<string, bool> s_Achievements = new Dictionary<string, bool>();
        private static readonly List<string> s_UnstoredUnlocks = new List<string>();

        private static readonly List<Board> s_Boards = new List<Board>();
        private static readonly Dictionary<string, Board> s_BoardsByName = new Dictionary<string, Board>();
        private static readonly Dictionary<ulong, List<KeyValuePair<LeaderboardEntry_t, int[]>>> s_Downloads = new Dictionary<ulong, List<KeyValuePair<LeaderboardEntry_t, int[]>>>();
        private static ulong s_NextDownload = 1;
        private static long s_NextOrder = 1;

        static SteamUserStats()
        {
            StandInState.ResetActions.Add(Reset);
        }

        #region Achievements

        /// <summary>Posts UserStatsReceived_t; achievements can be read and set once it is delivered.</summary>
        public static bool RequestCurrentStats()
        {
            if (!StandInState.Running)
            {
                return false;
            }
            UserStatsReceived_t received = new UserStatsReceived_t
            {
                m_nGameID = StandInState.GameId,
                m_eResult = EResult.k_EResultOK,
                m_steamIDUser = SteamUser.StandInSteamID
            };
            StandInState.PostCallback(received, () => s_StatsLoaded = true);
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            if (!CanUseStats(pchName))
            {
                return false;
            }
            // Any non-empty name is treated as an achievement here: an unknown one reads as locked
            // and the call returns true, while Steam returns false for a name the app does not
            // define.
            s_Achievements.TryGetValue(pchName, out pbAchieved);
            return true;
        }

        public static bool SetAchievement(string pchName)
        {
            if (!CanUseStats(pchName))
            {
                return false;
            }
            bool achieved;
            // Any non-empty name is recorded as unlocked, while Steam refuses an achievement the
            // app does not define and returns false.
            if (!s_Achievements.TryGetValue(pchName, out achieved) || !achieved)
            {
                s_Achievements[pchName] = true;
                s_UnstoredUnlocks.Add(pchName);
            }
            return true;
        }

        public static bool ClearAchievement(string pchName)
        {
            if (!CanUseStats(pchName))
            {
                return false;
            }
            s_Achievements[pchName] = false;
            s_UnstoredUnlocks.Remove(pchName);
            return true;
        }

        /// <summary>Posts UserStatsStored_t, then UserAchievementStored_t for each achievement unlocked
        /// since the last store.</summary>
        public static bool StoreStats()
        {
            if (!StandInState.Running || !s_StatsLoaded)
            {
                return false;
            }
            StandInState.PostCallback(new UserStatsStored_t { m_nGameID = StandInState.GameId, m_eResult = EResult.k_EResultOK });
            for (int i = 0; i < s_UnstoredUnlocks.Count; ++i)
            {
                StandInState.PostCallback(new UserAchievementStored_t
                {
                    m_nGameID = StandInState.GameId,
                    m_bGroupAchievement = false,
                    m_rgchAchievementName = s_UnstoredUnlocks[i],
                    m_nCurProgress = 0,
                    m_nMaxProgress = 0
                });
            }
            s_UnstoredUnlocks.Clear();
            return true;
        }

        private static bool CanUseStats(string name)
        {
            return StandInState.Running && s_StatsLoaded && !string.IsNullOrEmpty(name);
        }

        #endregion

        #region Leaderboards

        /// <summary>Answers LeaderboardFindResult_t with the board of that name, made now if new.</summary>
        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
        {
            if (!StandInState.Running || string.IsNullOrEmpty(pchLeaderboardName) || pchLeaderboardName.Length > 128)
            {
                return SteamAPICall_t.Invalid;
            }
            Board board = GetOrCreateBoard(pchLeaderboardName);
            // The found flag is always 1 here because the board was just made if missing; Steam's
            // FindLeaderboard answers m_bLeaderboardFound 0 for a board that does not exist, and
            // only FindOrCreateLeaderboard makes one.
            return StandInState.AnswerNewCall(new LeaderboardFindResult_t { m_hSteamLeaderboard = board.handle, m_bLeaderboardFound = 1 });
        }

        public static int GetLeaderboardEntryCount(SteamLeaderboard_t hSteamLeaderboard)
        {
            Board board = GetBoard(hSteamLeaderboard);
            return board == null ? 0 : board.entries.Count;
        }

        /// <summary>
        /// Sets the signed-in user's score: KeepBest keeps the better (lower) of old and new, ForceUpdate
        /// always replaces. The details go with a score that is kept. Answers LeaderboardScoreUploaded_t.
        /// </summary>
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            Board board = GetBoard(hSteamLeaderboard);
            if (!StandInState.Running || board == null || cScoreDetailsCount < 0 || cScoreDetailsCount > MaxDetails
                || cScoreDetailsCount > (pScoreDetails == null ? 0 : pScoreDetails.Length))
            {
                return SteamAPICall_t.Invalid;
            }

            CSteamID user = SteamUser.StandInSteamID;
            Entry previous = board.Find(user);
            int previousRank = previous == null ? 0 : RankOf(board, user);

            bool replace = previous == null
                || eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate
                || nScore < previous.score;
            bool changed = previous == null || (replace && previous.score != nScore);
            if (replace)
            {
                SetScore(board, user, nScore, pScoreDetails, cScoreDetailsCount);
            }

            return StandInState.AnswerNewCall(new LeaderboardScoreUploaded_t
            {
                m_bSuccess = 1,
                m_hSteamLeaderboard = board.handle,
                m_nScore = nScore,
                m_bScoreChanged = (byte)(changed ? 1 : 0),
                m_nGlobalRankNew = RankOf(board, user),
                m_nGlobalRankPrevious = previousRank
            });
        }

        /// <summary>
        /// Global: ranks nRangeStart..nRangeEnd (1-based, inclusive). GlobalAroundUser: the user's rank plus
        /// nRangeStart..nRangeEnd (none when the user has no score). Friends: the signed-in user only, as the
        /// stand-in user has no friends. Answers LeaderboardScoresDownloaded_t.
        /// </summary>
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            Board board = GetBoard(hSteamLeaderboard);
            if (!StandInState.Running || board == null)
            {
                return SteamAPICall_t.Invalid;
            }

            List<Entry> ranked = board.Ranked();
            CSteamID user = SteamUser.StandInSteamID;
            int first;
            int last;
            switch (eLeaderboardDataRequest)
            {
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal:
                    first = nRangeStart;
                    last = nRangeEnd;
                    break;
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser:
                    int userRank = RankOf(board, user);
                    first = userRank == 0 ? 1 : userRank + nRangeStart;
                    last = userRank == 0 ? 0 : userRank + nRangeEnd;
                    break;
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends:
                    int ownRank = RankOf(board, user);
                    first = ownRank == 0 ? 1 : ownRank;
                    last = ownRank;
                    break;
                default:
                    return SteamAPICall_t.Invalid;
            }

            first = Math.Max(first, 1);
            last = Math.Min(last, ranked.Count);
            List<int> ranks = new List<int>();
            for (int rank = first; rank <= last; ++rank)
            {
                ranks.Add(rank);
            }
            return PostDownload(board, ranked, ranks);
        }

        /// <summary>The entries of those users who have a score, best first (at most 100 users).</summary>
        public static SteamAPICall_t DownloadLeaderboardEntriesForUsers(SteamLeaderboard_t hSteamLeaderboard, CSteamID[] prgUsers, int cUsers)
        {
            Board board = GetBoard(hSteamLeaderboard);
            if (!StandInState.Running || board == null || prgUsers == null || cUsers < 0 || cUsers > MaxUsersPerRequest || cUsers > prgUsers.Length)
            {
                return SteamAPICall_t.Invalid;
            }

            List<Entry> ranked = board.Ranked();
            List<int> ranks = new List<int>();
            for (int i = 0; i < ranked.Count; ++i)
            {
                if (Array.IndexOf(prgUsers, ranked[i].user, 0, cUsers) >= 0)
                {
                    ranks.Add(i + 1);
                }
            }
            return PostDownload(board, ranked, ranks);
        }

        /// <summary>
        /// Reads one entry of a download while its result is being delivered; up to cDetailsMax of its
        /// detail ints are copied, and m_cDetails tells how many it has.
        /// </summary>
        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default(LeaderboardEntry_t);
            List<KeyValuePair<LeaderboardEntry_t, int[]>> download;
            if (!s_Downloads.TryGetValue(hSteamLeaderboardEntries.m_SteamLeaderboardEntries, out download) || index < 0 || index >= download.Count)
            {
                return false;
            }

            pLeaderboardEntry = download[index].Key;
            int[] details = download[index].Value;
            if (pDetails != null)
            {
                int copy = Math.Min(Math.Min(cDetailsMax, pDetails.Length), details.Length);
                Array.Copy(details, pDetails, Math.Max(copy, 0));
            }
            return true;
        }

        /// <summary>Stand-in only: sets another user's score on a board (made if new), replacing theirs.</summary>
        public static void AddStandInScore(string leaderboardName, CSteamID user, int score, int[] details = null)
        {
            Board board = GetOrCreateBoard(leaderboardName);
            SetScore(board, user, score, details, details == null ? 0 : Math.Min(details.Length, MaxDetails));
        }

        private static SteamAPICall_t PostDownload(Board board, List<Entry> ranked, List<int> ranks)
        {
            List<KeyValuePair<LeaderboardEntry_t, int[]>> rows = new List<KeyValuePair<LeaderboardEntry_t, int[]>>();
            for (int i = 0; i < ranks.Count; ++i)
            {
                Entry entry = ranked[ranks[i] - 1];
                // The UGC handle is always invalid here, while Steam reports the content attached
                // to the entry through AttachLeaderboardUGC.
                LeaderboardEntry_t row = new LeaderboardEntry_t
                {
                    m_steamIDUser = entry.user,
                    m_nGlobalRank = ranks[i],
                    m_nScore = entry.score,
                    m_cDetails = entry.details.Length,
                    m_hUGC = UGCHandle_t.Invalid
                };
                rows.Add(new KeyValuePair<LeaderboardEntry_t, int[]>(row, (int[])entry.details.Clone()));
            }

            ulong handle = s_NextDownload++;
            SteamAPICall_t call = StandInState.NewCall();
            LeaderboardScoresDownloaded_t downloaded = new LeaderboardScoresDownloaded_t
            {
                m_hSteamLeaderboard = board.handle,
                m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t(handle),
                m_cEntryCount = rows.Count
            };
            // The entries can be read while the result is delivered and are freed after it.
            StandInState.PostCallResult(call, downloaded, () => s_Downloads[handle] = rows, () => s_Downloads.Remove(handle));
            return call;
        }

        private static void SetScore(Board board, CSteamID user, int score, int[] details, int detailCount)
        {
            Entry entry = board.Find(user);
            if (entry == null)
            {
                entry = new Entry { user = user };
                board.entries.Add(entry);
            }
            if (entry.details == null || entry.score != score)
            {
                entry.order = s_NextOrder++;
            }
            entry.score = score;
            entry.details = new int[detailCount];
            if (detailCount > 0)
            {
                Array.Copy(details, entry.details, detailCount);
            }
        }

        private static int RankOf(Board board, CSteamID user)
        {
            List<Entry> ranked = board.Ranked();
            for (int i = 0; i < ranked.Count; ++i)
            {
                if (ranked[i].user == user)
                {
                    return i + 1;
                }
            }
            return 0;
        }

        private static Board GetOrCreateBoard(string name)
        {
            Board board;
            if (!s_BoardsByName.TryGetValue(name, out board))
            {
                board = new Board { handle = new SteamLeaderboard_t((ulong)s_Boards.Count + 1) };
                s_Boards.Add(board);
                s_BoardsByName[name] = board;
            }
            return board;
        }

        private static Board GetBoard(SteamLeaderboard_t handle)
        {
            ulong index = handle.m_SteamLeaderboard;
            return index >= 1 && index <= (ulong)s_Boards.Count ? s_Boards[(int)(index - 1)] : null;
        }

        #endregion

        private static void Reset()
        {
            s_StatsLoaded = false;
            s_Achievements.Clear();
            s_UnstoredUnlocks.Clear();
            s_Boards.Clear();
            s_BoardsByName.Clear();
            s_Downloads.Clear();
            s_NextDownload = 1;
            s_NextOrder = 1;
        }
    }
}
