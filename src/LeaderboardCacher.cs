/*
 * Serves leaderboard queries for the self score, a global rank window, friends and surrounding
 * scores, keeping static in-memory caches in front of LeaderboardManager. Each public request
 * creates an Op, runs it and queues it through RegisterQueueHandler, so only one query runs at a
 * time. The running query's parameters live in shared static fields, which the internal fetch
 * methods and the LeaderboardManager callbacks read. FinishCurrentOperation completes or cancels
 * the current Op, clears the slot and then fires every queued handler so the next waiting query
 * can start. Friends and surrounding results are also merged into the global rank cache.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TelmeTra;

public class LeaderboardCacher
{
	/// <summary>
	/// A handle for one cached query: it holds the caller's callback, the LeaderboardManager
	/// operation behind it and the result to report, and invokes the callback once the base class
	/// accepts a Cancel or Complete.
	/// </summary>
	public class Op : UnhandledOperation
	{
		Action<LeaderboardManager.EResult, List<LeaderboardEntry>> callback;

		LeaderboardManager.Operation op;
		LeaderboardManager.EResult result;
		List<LeaderboardEntry> entries;

		internal Op(Action<LeaderboardManager.EResult, List<LeaderboardEntry>> callback, bool allowInvalidation = false) : base(allowInvalidation)
		{
			this.callback = callback;
			// The default result is MiscFailure with no entries, so completing without a SetResult
			// call reports a failure.
			SetResult(LeaderboardManager.EResult.MiscFailure, null);
		}

		public override void Reset()
		{
			base.Reset();
			SetResult(LeaderboardManager.EResult.MiscFailure, null);
			SetLeaderboardOperation(null);
			SetCallback(null);
		}

		public void SetCallback(Action<LeaderboardManager.EResult, List<LeaderboardEntry>> callback)
		{
			this.callback = callback;
		}

		public void SetLeaderboardOperation(LeaderboardManager.Operation op)
		{
			// Cancels any previous LeaderboardManager operation before the new one replaces it, so
			// a replaced or reset Op does not leave an older request running.
			this.op.SafeCancelQueueOrOperation();
			this.op = op;
		}

		public void SetResult(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
		{
			this.result = result;
			this.entries = entries;
		}

		public override bool Cancel()
		{
			// The callback fires only when the base class accepts the cancel, and it always
			// receives Canceled with null entries.
			if (base.Cancel())
			{
				op.SafeCancelQueueOrOperation();
				SetResult(LeaderboardManager.EResult.Canceled, null);
				callback.SafeInvoke(result, entries);
				return true;
			}

			return false;
		}

		public override bool Complete(bool isSuccess)
		{
			// Delivers whatever SetResult stored last; the isSuccess flag only goes to the base
			// class.
			if (base.Complete(isSuccess))
			{
				callback.SafeInvoke(result, entries);
				return true;
			}

			return false;
		}
	}

    /// <summary>
    /// The query that currently owns the shared static query fields below; null when idle.
    /// </summary>
    static Op s_CurrentOp = null;
    /// <summary>
    /// Friends and surrounding-score caches are keyed by the leaderboard id's ToStringForSeason
    /// string and hold whole sorted result lists.
    /// </summary>
    static MultiMap<string, LeaderboardEntry> s_FriendsCache = new MultiMap<string, LeaderboardEntry>();
    static MultiMap<string, LeaderboardEntry> s_SurroundingScoresCache = new MultiMap<string, LeaderboardEntry>();
    /// <summary>
    /// Global cache: season key, then rank, then entry. It is filled from every fetched list,
    /// including friends and surrounding results.
    /// </summary>
    static Dictionary<string, Dictionary<int, LeaderboardEntry>> s_GlobalRanksCache = new Dictionary<string, Dictionary<int, LeaderboardEntry>>();
    static List<Op> s_AllOps = new List<Op>();

    /// <summary>
    /// Parameters of the running query, set by the queue handler just before the fetch starts. The
    /// LeaderboardManager callbacks read them again, so they have to keep describing s_CurrentOp
    /// until it finishes.
    /// </summary>
    static ELeaderboardId s_QueryId = ELeaderboardId.FullRun_HM;
    static bool s_IsFilterQuery = false;
    static ELeaderboardFilter s_Filter = ELeaderboardFilter.Friends;
    static int s_Season = 0;
    static int s_FetchRank = -1;
    static int s_FetchCount = -1;
    /// <summary>
    /// One list reused for every self-score result, so the list a callback receives is cleared and
    /// refilled by the next self query.
    /// </summary>
    static List<LeaderboardEntry> s_EntriesBuffer = new List<LeaderboardEntry>();
    /// <summary>
    /// Handlers and callbacks waiting for the current query to end; FinishCurrentOperation invokes
    /// them and then clears the field.
    /// </summary>
    static Action s_OnNotBusy = null;

    public static bool s_IsBusy { get { return s_CurrentOp.IsRunningSafe(); } }

    public static Op GetSelfCachedScore(ELeaderboardId id, int season, Action<LeaderboardManager.EResult, LeaderboardEntry> callback)
    {
        // Turns the list result into a single entry: the first entry on Success or
        // NoUpdateRequired, and otherwise a placeholder with rank -1, the main user and a value of
        // 0.
        Action<LeaderboardManager.EResult, List<LeaderboardEntry>> cb = (LeaderboardManager.EResult lbResult, List<LeaderboardEntry> entries) =>
        {
            LeaderboardEntry entry;
            if (lbResult == LeaderboardManager.EResult.Success || lbResult == LeaderboardManager.EResult.NoUpdateRequired)
            {
                if (entries != null && entries.Count > 0)
                {
                    entry = entries[0];
                }
                else
                {
                    entry = new LeaderboardEntry(-1, CrossPlatformUser.MainUser, 0.0f);
                }
            }
            else
            {
                entry = new LeaderboardEntry(-1, CrossPlatformUser.MainUser, 0.0f);
            }

            callback.SafeInvoke(lbResult, entry);
        };

        Op op = new Op(cb);
        s_AllOps.Add(op);
        // The Op is marked running before it is queued; the queue handler skips it if it gets
        // canceled or completed while it waits.
        op.Run();
        RegisterQueueHandler(op, id, ELeaderboardFilter.Self, false, season, -1, -1, true);
        return op;
    }

    /// <summary>
    /// Global query for the rank window that starts at rank, with count entries. A count below 1
    /// fails with MiscFailure.
    /// </summary>
    public static Op GetScores(ELeaderboardId id, int season, int rank, int count, Action<LeaderboardManager.EResult, List<LeaderboardEntry>> callback)
    {
        Op op = new Op(callback);
        s_AllOps.Add(op);
        op.Run();
        RegisterQueueHandler(op, id, ELeaderboardFilter.Global, false, season, rank, count, false);
        return op;
    }
	
	/// <summary>
	/// The rank is passed as -1, so for a filter query the rank window starts at
	/// LeaderboardManager.MinRank().
	/// </summary>
	public static Op GetScoresByFilter(ELeaderboardId id, ELeaderboardFilter filter, int season, int count, Action<LeaderboardManager.EResult, List<LeaderboardEntry>> callback)
    {
        Op op = new Op(callback);
        s_AllOps.Add(op);
        op.Run();
        RegisterQueueHandler(op, id, filter, true, season, -1, count, false);
        return op;
    }

    /// <summary>
    /// Replaces the cached friends entry of the same user with newScore and re-sorts by ascending
    /// rank; nothing happens if that user is not cached or the friends list is not cached. The
    /// global rank cache is left as it is.
    /// </summary>
    public static void UpdateSelfScoreInFriends(ELeaderboardId id, int season, LeaderboardEntry newScore)
    {
        if (newScore == null)
        {
            return;
        }

        List<LeaderboardEntry> friends = s_FriendsCache.GetValues(id.ToStringForSeason(season));
        if (friends != null)
        {
            int idx = friends.FindIndex(e => e.user == newScore.user);
            if (idx >= 0)
            {
                friends[idx] = newScore;
                friends.Sort((a, b) => { return a.rank - b.rank; });
            }
        }
    }

    /// <summary>
    /// Every Reset method cancels all pending and running queries first, so no callback in flight
    /// can refill a cache after it has been cleared. It then asks LeaderboardManager to clear its
    /// own cache too.
    /// </summary>
    public static void ResetCache()
    {
        CancelCurrentOps();
        s_FriendsCache.Clear();
        s_SurroundingScoresCache.Clear();
        s_GlobalRanksCache.Clear();
        LeaderboardManager.GetInstance().ClearCache(OnLeaderboardManagerCacheCleared);
    }

    public static void ResetFriendsCache()
    {
        CancelCurrentOps();
        s_FriendsCache.Clear();
        LeaderboardManager.GetInstance().ClearCache(OnLeaderboardManagerCacheCleared);
    }

    public static void ResetSurroundingScoresCache()
    {
        CancelCurrentOps();
        s_SurroundingScoresCache.Clear();
        LeaderboardManager.GetInstance().ClearCache(OnLeaderboardManagerCacheCleared);
    }

    public static void ResetGlobalCache()
    {
        CancelCurrentOps();
        s_GlobalRanksCache.Clear();
        LeaderboardManager.GetInstance().ClearCache(OnLeaderboardManagerCacheCleared);
    }

    static void OnLeaderboardManagerCacheCleared(bool isSuccess)
    {

    }

    /// <summary>
    /// The handler refers to itself so that, while another query is busy, it can re-queue on
    /// s_OnNotBusy. Each time FinishCurrentOperation flushes the queue, every waiting handler runs
    /// again; the first to find the slot free takes it, and the others queue up again.
    /// </summary>
    static void RegisterQueueHandler(Op op, ELeaderboardId id, ELeaderboardFilter filter, bool isFilter, int season, int rank, int count, bool isSelf)
    {
        Action handler = null;
        handler = delegate ()
        {
            if (s_IsBusy)
            {
                s_OnNotBusy += handler;
            }
            else
            {
                // An Op canceled or completed while it waited is dropped here without touching the
                // shared state.
                if (op.wasCanceled || op.wasCompleted)
                {
                    return;
                }

                s_CurrentOp = op;
                s_QueryId = id;
                s_Filter = filter;
                s_IsFilterQuery = isFilter;
                s_Season = season;
                s_FetchRank = rank;
                s_FetchCount = count;

                if (isSelf)
                {
                    GetSelfCachedScore_Internal(op);
                }
                else
                {
                    GetScores_Internal(op);
                }
            }
        };
        handler();
    }

    static void GetSelfCachedScore_Internal(Op op)
    {
        // The LeaderboardManager operation is stored on the Op so that canceling the Op also
        // cancels this request.
        LeaderboardManager.Operation lbManagerOp = LeaderboardManager.GetInstance().GetOrRefreshCachedScore(s_QueryId, s_Season, OnGotSelfScore);
        op.SetLeaderboardOperation(lbManagerOp);
    }

    static void OnGotSelfScore(LeaderboardManager.EResult result, LeaderboardManager.CachedData data)
    {
        if (result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired)
        {
            FinishCurrentOperation(result, null);
            return;
        }

        if (data == null)
        {
            FinishCurrentOperation(LeaderboardManager.EResult.MiscFailure, null);
            return;
        }

        // The result is wrapped in the shared buffer as a one-entry list for Op's list-based
        // callback.
        s_EntriesBuffer.Clear();
        s_EntriesBuffer.Add(data.entry);
        FinishCurrentOperation(result, s_EntriesBuffer);
    }
    
    static void GetScores_Internal(Op op)
    {
        // Friends queries are answered from s_FriendsCache when it holds a non-empty list, with
        // NoUpdateRequired; otherwise the full friends list is fetched.
        if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Friends)
        {
            List<LeaderboardEntry> friendsFromCache = s_FriendsCache.GetValues(s_QueryId.ToStringForSeason(s_Season));
            if (friendsFromCache != null && friendsFromCache.Count > 0)
            {
                FinishCurrentOperation(LeaderboardManager.EResult.NoUpdateRequired, friendsFromCache);
            }
            else
            {
                LeaderboardManager.Operation lbManagerOp = LeaderboardManager.GetInstance().FetchScoresByFilter(s_QueryId, s_Filter, s_Season, OnGotLeaderboardEntries);
                op.SetLeaderboardOperation(lbManagerOp);
            }
        }
        else if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Self)
        {
            // Surrounding-score queries check their own cache first; when they fetch, they pass
            // s_FetchCount only if it is positive.
            List<LeaderboardEntry> scores = s_SurroundingScoresCache.GetValues(s_QueryId.ToStringForSeason(s_Season));
            if (scores != null && scores.Count > 0)
            {
                FinishCurrentOperation(LeaderboardManager.EResult.NoUpdateRequired, scores);
            }
            else if (s_FetchCount > 0)
            {
                LeaderboardManager.Operation lbManagerOp = LeaderboardManager.GetInstance().FetchScoresByFilter(s_FetchCount, s_QueryId, s_Filter, s_Season, OnGotLeaderboardEntries);
                op.SetLeaderboardOperation(lbManagerOp);
            }
            else
            {
                LeaderboardManager.Operation lbManagerOp = LeaderboardManager.GetInstance().FetchScoresByFilter(s_QueryId, s_Filter, s_Season, OnGotLeaderboardEntries);
                op.SetLeaderboardOperation(lbManagerOp);
            }
        }
        else
        {
            // Global queries need a positive count, because the cache lookup below walks exactly
            // s_FetchCount ranks.
            if (s_FetchCount < 1)
            {
                FinishCurrentOperation(LeaderboardManager.EResult.MiscFailure, null);
                return;
            }

            int minRank;
            int startRank;
            bool hasAllRanks;
            List<LeaderboardEntry> globalScores = GetGlobalScoresFromCache(out minRank, out startRank, out hasAllRanks);
            // A cache hit needs every rank from startRank to startRank + s_FetchCount - 1. For
            // example, with startRank 5 and count 3, ranks 5, 6 and 7 must all be cached, or the
            // whole window is fetched again.
            if (hasAllRanks && globalScores != null && globalScores.Count >= s_FetchCount)
            {
                FinishCurrentOperation(LeaderboardManager.EResult.NoUpdateRequired, globalScores);
            }
            else
            {
                LeaderboardManager.Operation lbManagerOp = LeaderboardManager.GetInstance().FetchScoresForRanks(startRank, s_FetchCount, s_QueryId, s_Season, OnGotLeaderboardEntries);
                op.SetLeaderboardOperation(lbManagerOp);
            }
        }
    }

    static void OnGotLeaderboardEntries(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (result != LeaderboardManager.EResult.Success && result != LeaderboardManager.EResult.NoUpdateRequired)
        {
            FinishCurrentOperation(result, null);
            return;
        }

        if (entries == null)
        {
            FinishCurrentOperation(LeaderboardManager.EResult.MiscFailure, null);
            return;
        }

        // Sorts by ascending rank, so ranks 7, 3 and 5 arrive at the caller as 3, 5 and 7.
        entries.Sort((e0, e1) => { return e0.rank - e1.rank; });

        List<LeaderboardEntry> leaderboardEntries;
        if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Friends)
        {
            s_FriendsCache.SetValue(s_QueryId.ToStringForSeason(s_Season), entries);
            AddToGlobalCache(entries);
            leaderboardEntries = entries;
        }
        else if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Self)
        {
            s_SurroundingScoresCache.SetValue(s_QueryId.ToStringForSeason(s_Season), entries);
            AddToGlobalCache(entries);
            leaderboardEntries = entries;
        }
        else
        {
            // For global queries the caller gets the window read back from the merged cache rather
            // than the raw fetch. If a rank is missing, the list stops just before the first gap.
            AddToGlobalCache(entries);
            leaderboardEntries = GetGlobalScoresFromCache();
        }

        // A null list here comes only from a global query whose fetch returned no entries and
        // whose key was never cached. It is reported as Success with null entries.
        if (leaderboardEntries == null)
        {
            result = LeaderboardManager.EResult.Success;
        }
        FinishCurrentOperation(result, leaderboardEntries);
    }

    /// <summary>
    /// Writes each entry at its rank under the current season key, so an entry already cached at
    /// the same rank is overwritten. An empty list adds no key.
    /// </summary>
    static void AddToGlobalCache(List<LeaderboardEntry> entries)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            string cacheKey = s_QueryId.ToStringForSeason(s_Season);
            if (!s_GlobalRanksCache.ContainsKey(cacheKey))
            {
                s_GlobalRanksCache.Add(cacheKey, new Dictionary<int, LeaderboardEntry>());
            }

            s_GlobalRanksCache[cacheKey][entries[i].rank] = entries[i];
        }
    }

    /// <summary>
    /// Picks the cache with the same filter rules as GetScores_Internal, so the lookup matches the
    /// query that ran.
    /// </summary>
    static List<LeaderboardEntry> GetScoresFromCache()
    {
        if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Friends)
        {
            return GetFriendsScoresFromCache();
        }
        else if (s_IsFilterQuery && s_Filter == ELeaderboardFilter.Self)
        {
            return GetSurroundingScoresFromCache();
        }
        else
        {
            return GetGlobalScoresFromCache();
        }
    }

    static List<LeaderboardEntry> GetFriendsScoresFromCache()
    {
        List<LeaderboardEntry> friendsFromCache = s_FriendsCache.GetValues(s_QueryId.ToStringForSeason(s_Season));
        // An empty cached list is reported as null, the same as a missing one.
        return friendsFromCache != null && friendsFromCache.Count > 0 ? friendsFromCache : null;
    }

    static List<LeaderboardEntry> GetSurroundingScoresFromCache()
    {
        List<LeaderboardEntry> scores = s_SurroundingScoresCache.GetValues(s_QueryId.ToStringForSeason(s_Season));
        return scores != null && scores.Count > 0 ? scores : null;
    }

    static List<LeaderboardEntry> GetGlobalScoresFromCache()
    {
        int unused0;
        int unused1;
        bool unused2;
        return GetGlobalScoresFromCache(out unused0, out unused1, out unused2);
    }

    /// <summary>
    /// Builds the list from startRank onward: minRank for filter queries, otherwise s_FetchRank
    /// raised to at least minRank. hasAllRanks ends false when the key is missing (the list is
    /// null) or when a rank is missing; in that case the list holds only the entries before the
    /// gap. With minRank 1 and s_FetchRank -1, the window starts at rank 1.
    /// </summary>
    static List<LeaderboardEntry> GetGlobalScoresFromCache(out int minRank, out int startRank, out bool hasAllRanks)
    {
        minRank = LeaderboardManager.MinRank();
        startRank = s_IsFilterQuery ? minRank : Mathf.Max(s_FetchRank, minRank);

        Dictionary<int, LeaderboardEntry> entries;
        hasAllRanks = s_GlobalRanksCache.TryGetValue(s_QueryId.ToStringForSeason(s_Season), out entries);

        List<LeaderboardEntry> globalScores;
        if (hasAllRanks)
        {
            globalScores = new List<LeaderboardEntry>();
            for (int i = 0; i < s_FetchCount; i++)
            {
                int rank = startRank + i;
                LeaderboardEntry entry;
                if (!entries.TryGetValue(rank, out entry))
                {
                    hasAllRanks = false;
                    break;
                }
                else
                {
                    globalScores.Add(entry);
                }
            }
        }
        else
        {
            globalScores = null;
        }
        return globalScores;
    }

    static void CancelCurrentOps()
    {
        // Ends the running query first, then cancels every registered Op and forgets them all.
        FinishCurrentOperation(LeaderboardManager.EResult.Canceled, null);
        for (int i = 0; i < s_AllOps.Count; i++)
        {
            s_AllOps[i].Cancel();
        }
        s_AllOps.Clear();
    }

    /// <summary>
    /// Runs callback at once when idle; otherwise it runs on the next FinishCurrentOperation, when
    /// the queue is flushed.
    /// </summary>
    public static void WaitUntilNotBusy(Action callback)
    {
        if (s_IsBusy)
        {
            s_OnNotBusy += callback;
        }
        else
        {
            callback.SafeInvoke();
        }
    }

    /// <summary>
    /// A Canceled result takes the Op's cancel path; any other result is stored, and the Op
    /// completes as successful only for Success or NoUpdateRequired. The waiting queue is flushed
    /// even when no query was running.
    /// </summary>
    static void FinishCurrentOperation(LeaderboardManager.EResult result, List<LeaderboardEntry> entries)
    {
        if (s_CurrentOp != null)
        {
            if (result == LeaderboardManager.EResult.Canceled)
            {
                s_CurrentOp.Cancel();
            }
            else
            {
                s_CurrentOp.SetResult(result, entries);
                s_CurrentOp.Complete(result == LeaderboardManager.EResult.Success || result == LeaderboardManager.EResult.NoUpdateRequired);
            }

            s_AllOps.Remove(s_CurrentOp);
            s_CurrentOp = null;
        }

        // The current slot is cleared before the waiting handlers run, so the first of them can
        // start the next query.
        LightfallUtilities.SafeInvokeAndNull(ref s_OnNotBusy);
    }
	
	/// <summary>
	/// Creates, fills and clears one Dictionary&lt;int, LeaderboardEntry&gt; and one
	/// List&lt;LeaderboardEntry&gt;, leaving no state behind.
	/// </summary>
	static void AOT_GenerateTemplates()
    {
        Dictionary<int, LeaderboardEntry> dictOf_int_LeadearboardEntry = new Dictionary<int, LeaderboardEntry>();
        dictOf_int_LeadearboardEntry.Add(0, null);
        dictOf_int_LeadearboardEntry.Clear();

        List<LeaderboardEntry> listOf_LeaderboardEntry = new List<LeaderboardEntry>();
        listOf_LeaderboardEntry.Add(null);
        listOf_LeaderboardEntry.Clear();
    }
}
