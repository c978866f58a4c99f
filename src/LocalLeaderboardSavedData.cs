/*
 * Holds score lists per leaderboard id and saves and loads them as one binary block. SetScore
 * inserts an entry and re-sorts that list ascending, so index 0 holds the lowest score, and
 * GetScores reads a window of the sorted list by rank. Read and Write share one layout from
 * version 29 on. Read or ResetData must create the map before any other member touches it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class LocalLeaderboardSavedData : TelmeTra.Savable
{
    public const bool ARE_NAMES_CASE_SENSITIVE = true;
    /// <summary>
    /// Scales scores before they are truncated to int in the comparer, so scores less than 0.001
    /// apart can compare as equal.
    /// </summary>
    const float COMPARER_MULTIPLIER = 1000;

    /// <summary>
    /// Created only by Read or ResetData; every other member assumes it already exists.
    /// </summary>
    MultiMap<ELeaderboardId, LocalLeaderboardScore> data;

    public LocalLeaderboardSavedData(CrossPlatformUser user) : base(user, 30000, true) { }


    public override string bufferName
    {
        get
        {
            return "Leaderboard";
        }
    }

    public List<LocalLeaderboardScore> GetScoresQuick(ELeaderboardId leaderboard)
    {
        return data.GetValuesSafe(leaderboard);
    }
    /// <summary>
    /// Subtracts MinRank() from rank to get a list index and copies count consecutive entries from
    /// there. With cumulative true, an existing list is appended to instead of cleared. Returns
    /// false, with scores left as prepared above, when the leaderboard has no list.
    /// </summary>
    public bool GetScores(ELeaderboardId leaderboard, int rank, int count, ref List<LocalLeaderboardScore> scores, bool cumulative = false)
    {
        if (scores == null)
        {
            scores = new List<LocalLeaderboardScore>();
        }
        else if (!cumulative)
        {
            scores.Clear();
        }

        List<LocalLeaderboardScore> leaderboardScores = data.GetValues(leaderboard);
        if (leaderboardScores != null)
        {
            // Example: if MinRank() returns 1, rank 1 reads index 0, and rank 3 with count 2 reads
            // indices 2 and 3.
            int index = rank - TelmeTra.LeaderboardManager.MinRank();
            for (int i = index; i < index + count; i++)
            {
                scores.Add(leaderboardScores[i]);
            }
            return true;
        }

        return false;
    }
    /// <summary>
    /// With setScoreOnlyIfBestScoreForName, a name keeps a single entry, and a new score replaces
    /// it only when it is not higher than the stored one; otherwise every call appends. Returns
    /// whether an entry was added, and the list is re-sorted only in that case.
    /// </summary>
    public bool SetScore(ELeaderboardId leaderboard, string name, float score, byte[] attachment, bool setScoreOnlyIfBestScoreForName = true)
    {
        bool added;
        if (setScoreOnlyIfBestScoreForName)
        {
            List<LocalLeaderboardScore> leaderboardScores = data.GetValues(leaderboard);
            if (leaderboardScores != null)
            {
                int scorePosition = -1;
                // Keeps the first entry for the name and removes later duplicates; i-- makes the
                // loop revisit the index the next element moved into.
                for (int i = 0; i < leaderboardScores.Count; i++)
                {
                    if (AreNamesEqual(leaderboardScores[i].name, name))
                    {
                        if (scorePosition < 0)
                        {
                            scorePosition = i;
                        }
                        else
                        {
                            leaderboardScores.RemoveAt(i--);
                        }
                    }
                }
                if (scorePosition >= 0)
                {
                    // Example: a stored 12.5 is replaced by a new 10.0, while a new 14.0 leaves
                    // the stored entry and returns false.
                    if (leaderboardScores[scorePosition].score < score)
                    {
                        added = false;
                    }
                    else
                    {
                        leaderboardScores.RemoveAt(scorePosition);
                        added = true;
                    }
                }
                else
                {
                    added = true;
                }
            }
            else
            {
                added = true;
            }

            if (added)
            {
                // Reached when the name was absent, the list did not exist, or the old entry was
                // just removed.
                data.AddValue(leaderboard, new LocalLeaderboardScore { name = name, score = score, attachment = attachment });
            }
        }
        else
        {
            data.AddValue(leaderboard, new LocalLeaderboardScore { name = name, score = score, attachment = attachment });
            added = true;
        }

        if (added)
        {
            // Sorting after every insert keeps the ascending order that GetScores relies on for
            // ranks.
            data.GetValuesUnchecked(leaderboard).Sort(ScoreComparerAscending);
        }
        return added;
    }
    int ScoreComparerAscending(LocalLeaderboardScore a, LocalLeaderboardScore b)
    {
        // Example: 1.2345 and 1.2341 both become 1234, giving 0, so the sort decides their
        // relative order.
        return (int)(a.score * COMPARER_MULTIPLIER) - (int)(b.score * COMPARER_MULTIPLIER);
    }
    bool AreNamesEqual(string a, string b)
    {
        // Ordinal comparison is case-sensitive, matching ARE_NAMES_CASE_SENSITIVE.
        return string.Equals(a, b, System.StringComparison.Ordinal);
    }


    /// <summary>
    /// Clears or creates the map first, so a version below 29 yields empty leaderboards. The layout
    /// is a leaderboard count, then for each leaderboard an int id and a score count, and for each
    /// score a string name, a float, an int attachment length and that many bytes.
    /// </summary>
    public override void Read(BinaryReader reader, int version)
    {
        if (data == null)
        {
            data = new MultiMap<ELeaderboardId, LocalLeaderboardScore>();
        }
        else
        {
            data.Clear();
        }

        if (version >= 29)
        {
            int leaderboardsCount = reader.ReadInt32();

            for (int i = 0; i < leaderboardsCount; i++)
            {
                ELeaderboardId leaderboard = (ELeaderboardId)reader.ReadInt32();
                data.AddKey(leaderboard);

                int scoresCount = reader.ReadInt32();
                for (int j = 0; j < scoresCount; j++)
                {
                    string name = reader.ReadString();
                    float score = reader.ReadSingle();
                    int attachLength = reader.ReadInt32();
                    // A length of 0 reads no bytes and stores a null attachment, so an empty array
                    // that was written comes back as null.
                    LocalLeaderboardScore scoreData = new LocalLeaderboardScore
                    {
                        name = name,
                        score = score,
                        attachment = attachLength > 0 ? reader.ReadBytes(attachLength) : null
                    };
                    data.AddValue(leaderboard, scoreData);
                }
            }
        }
    }

    public override void Write(BinaryWriter writer, int version)
    {
        if (version >= 29)
        {
            // Extract keys and values into separate lists
            data.GenerateKeysValuesLists(out List<ELeaderboardId> keys, out List<List<LocalLeaderboardScore>> values);

            // Calculate the minimum count to avoid exceptions for any error that may have occured
            int count = keys == null || values == null ? 0 : Mathf.Min(keys.Count, values.Count);
            writer.Write(count);

            // Iterate over the keys and values while they are both available
            for (int i = 0; i < count; i++)
            {
                if (values[i] == null || values[i].Count < 1)
                {
                    // An empty list still takes its block, as the count above includes it.
                    writer.Write((int)keys[i]);
                    writer.Write(0);
                    continue;
                }

                writer.Write((int)keys[i]);
                writer.Write(values[i].Count);
                for (int r = 0; r < values[i].Count; r++)
                {
                    writer.Write(values[i][r].name);
                    writer.Write(values[i][r].score);
                    // Null and empty attachments both write length 0, which Read turns back into
                    // null.
                    if (values[i][r].attachment != null && values[i][r].attachment.Length > 0)
                    {
                        writer.Write(values[i][r].attachment.Length);
                        writer.Write(values[i][r].attachment);
                    }
                    else
                    {
                        writer.Write((int)0);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Empties the map in place when it exists, otherwise creates it, leaving every leaderboard
    /// without scores.
    /// </summary>
    public override void ResetData()
    {
        if (data == null)
        {
            data = new MultiMap<ELeaderboardId, LocalLeaderboardScore>();
        }
        else
        {
            data.Clear();
        }
    }
}
