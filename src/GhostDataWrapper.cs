using UnityEngine;
using System.Collections.Generic;
using System.IO;

using TelmeTra;
using LightfallGames;

/// <summary>
/// Wraps either one level ghost or a full-run collection so both can be serialized, logged and
/// uploaded the same way. isCollection decides which field is used.
/// </summary>
public class GhostDataWrapper : ISavable
{
    // Cache thread byte buffer to reuse the same memory
    private static List<byte> s_GameThreadByteBuffer = new List<byte>(100 * 1024);

    #region Constructors
    public GhostDataWrapper(byte[] data)
    {
        ResetData();

        try
        {
            // Any stored data is read as CurrentVersion. The real version is taken from the stream
            // inside Read.
            using (MemoryStream memoryStream = new MemoryStream(BinaryUtilities.Decompress(data, ref s_GameThreadByteBuffer), writable: false))
            {
                using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                {
                    Read(binaryReader, (int)EGhostDataVersion.CurrentVersion);
                }
            }
            // Check if we are reading in our own data, to add logic to reject visual settings from our own ghosts 
            // to avoid overriding our current visual settings with visual settings from our own ghost. We do *not* 
            // want to match on user name because two users might have the same name!
            isSelf = CrossPlatformUser.MainUser.IsValidSafe() && 
                     UserNameUtilities.IsSameUID(CrossPlatformUser.MainUser.GetUID(), GetUserUID());
        }
        catch (System.Exception)
        {
            // Corrupt or truncated input leaves an empty wrapper instead of throwing, and isSelf
            // stays false.
            ResetData();
        }
    }

    // We provide a constructor with either a ghost or a collection,
    // where only one of the two should be filled at any given time.
    public GhostDataWrapper(GhostDataForLevel data, bool self = false)
    {
        isCollection = false;
        ghost = data;
        collection = null;
        isSelf = self;
    }
    public GhostDataWrapper(GhostCollection data, bool self = false)
    {
        isCollection = true;
        ghost = null;
        collection = data;
        isSelf = self;
    }
    #endregion

    #region Public variables
    public bool isCollection { get; private set; }
    public GhostDataForLevel ghost { get; private set; }
    public GhostCollection collection { get; private set; }
    public bool isSelf { get; private set; }
    public int speedRunVersion { get; private set; }
    #endregion

    /// <summary>
    /// Writes the ghost data. Increment the returned version from GetCurrentVersion() whenever we modify the data structure below.
    /// Note: speed run versions must be all positive. Make sure to keep version 0 as an invalud version in case we need it in the future for something.
    /// </summary>
	public void Write(BinaryWriter writer, int version)
    {
        if (version >= (int)EGhostDataVersion.FixedSpeedRunReset)
        {
            // Version 24 writes the version of the game creating the data. We need this because of a bug we fixed which broke level completed detection of full speed runs made with older versions of the game.
            if (version >= (int)EGhostDataVersion.AddFullSpeedRunDataAndGameVersion)
            {
                // The writing version goes into the stream so Read can pick the layout that
                // matches the data and not the caller's version.
                writer.Write(version);
            }

            // Write speed run version (implemented in version 28)
            if (version >= (int)EGhostDataVersion.ImplementSpeedRuns)
            {
                writer.Write(speedRunVersion);
            }

            // Write the data
            writer.Write(isCollection);

            // Version 20 wraps the ghost properly to avoid having a game hang
            if (version >= (int)EGhostDataVersion.ProperWrapGhostToAvoidTimeOutBug)
            {
                // Write that we have valid data if we are writing a ghost collection or a ghost
                if ((isCollection && collection != null) || (!isCollection && ghost != null))
                {
                    // The true/false flag comes before the payload so a reader can skip a missing
                    // ghost or collection without throwing.
                    writer.Write(true);

                    // Write valid data
                    if (isCollection)
                    {
                        collection.Write(writer, version);
                    }
                    else
                    {
                        ghost.Write(writer, version);
                    }
                }
                else
                {
                    // Only write that we have invalid ghost data
                    writer.Write(false);
                }
            }
        #pragma warning disable 0618
            // Version 9 guards against 'null' ghosts
            else if (version >= (int)EGhostDataVersion.ProperGhostDataForLeaderboards)
            {
                // Write that we have valid data if we have valid ghost data
                if (HasValidData())
                {
                    writer.Write(true);

                    // Write valid data
                    if (isCollection)
                    {
                        collection.Write(writer, version);
                    }
                    else
                    {
                        ghost.Write(writer, version);
                    }
                }
                else
                {
                    // Only write that we have invalid ghost data
                    writer.Write(false);
                }
            }
            // Even earlier versions write no validity flag and skip missing data
            else if (isCollection)
            {
                if (collection != null)
                {
                    collection.Write(writer, version);
                }
            }
            else if (ghost != null)
            {
                ghost.Write(writer, version);
            }
        #pragma warning restore 0618
        }
	}

	public void Read(BinaryReader reader, int version)
    {
		if (version >= (int)EGhostDataVersion.FixedSpeedRunReset)
		{
            // Version 24
            if (version >= (int)EGhostDataVersion.AddFullSpeedRunDataAndGameVersion)
            {
                // The version passed in is replaced by the one stored in the stream, and every
                // later branch and nested Read uses the stored value.
                version = reader.ReadInt32();
            }
            
            // Read speed run version added in version 28
            if (version >= (int)EGhostDataVersion.ImplementSpeedRuns)
            {
                speedRunVersion = reader.ReadInt32();
            }
            else
            {
                // Data from before speed-run versioning reads as 0, which is kept aside as the
                // invalid version.
                speedRunVersion = 0;
            }

            // Read the data
            isCollection = reader.ReadBoolean();

            bool hasValidData = true;
            
            // Version 9 is when we started guarding against 'null' ghosts
            if (version >= (int)EGhostDataVersion.ProperGhostDataForLeaderboards)
            {
                // Before ProperGhostDataForLeaderboards there is no flag, so a payload is always
                // assumed to follow.
                hasValidData = reader.ReadBoolean();
            }

            if (hasValidData)
            {
                if (isCollection)
                {
                    ghost = null;
                    // Normal is only a placeholder; collection.Read overwrites the difficulty from
                    // the stream.
                    collection = new GhostCollection(EDifficulty.Normal);
                    collection.Read(reader, version);
                }
                else
                {
                    collection = null;
                    // The user, level NONE and Normal are starting values that the read from the
                    // stream is expected to replace.
                    ghost = new GhostDataForLevel(CrossPlatformUser.MainUser, ELevel.NONE, EDifficulty.Normal);
                    ghost.Read(reader, version);
                }
            }
            else
            { 
                // Invalid data was stored, older version, or missing file was loaded in besides an invalid version
                ghost = null;
                collection = null;
            }
		}
		else
		{
			ResetData();
		}
    }

    #region Logging methods
    /// <summary>
    /// Reset the ghost data to default values.
    /// </summary>
    public void ResetData()
    {
        isCollection = false;
        ghost = null;
        collection = null;
        // A fresh or reset wrapper takes the running game's speed-run version, not the version of
        // any loaded data.
        speedRunVersion = ApplicationData.GetInstance().speedRunVersion;
    }

    /// <summary>
    /// Appends a diagnostic summary to bstr, creating a 2048-sized buffer if null. By default it
    /// writes nothing unless the data is valid.
    /// </summary>
    public void GetLogCumulative (ref BishopString bstr, bool doOnlyIfValidData = true, bool doPrintLog = false)
    {
        if (bstr == null)
        {
            bstr = new BishopString(2048);
        }

        bool hasError = false;

        bool isNull = (isCollection ? collection == null : ghost == null);
        // A missing single ghost is logged as Forest_6, so the level-config and leaderboard
        // lookups below still receive a level.
        ELevel level = (isCollection ? ELevel.NONE : (ghost != null ? ghost.level : ELevel.Forest_6));
        EDifficulty difficulty = (isCollection ? (collection != null ? collection.difficulty : EDifficulty.Normal) : (ghost != null ? ghost.difficulty : EDifficulty.Normal));
        // When the data is missing, any-percent is taken as true for the leaderboard lookup.
        bool isAnyPercent = (isCollection ? (collection != null ? collection.IsAnyPercent() : true) : (ghost != null ? ghost.IsAnyPercent() : true));

        if (doOnlyIfValidData)
        {
            if (isNull || !HasValidData())
            {
                return;
            }
        }

        if (isNull)
        {
            hasError = true;
            bstr.Append("Logging a ghost wrapper with a null ghost or collection: ");
        }
        else
        {
            // Add a log of data (to make sure we are writing something, otherwise we can have cache bugs when replaying the assert's saved data)
            if (isCollection)
            {
                bstr.Append("Logging full speed run collection for difficulty ");
            }
            else
            {
                bstr.Append("Logging ghost for level ");
                bstr.Append(level);
                bstr.Append(" and difficulty ");
            }
            bstr.Append(difficulty);
            bstr.Append(" (is any percent: ");
            bstr.Append(isAnyPercent);
            bstr.Append("): ");
        }

        bstr.Append(System.Environment.NewLine);

        // This serializes and compresses the whole run just for logging, which can be costly for
        // large runs.
        byte[] rawBytes = GetBytes();
        if (rawBytes != null)
        {
            // These are integer divisions, so 1536 bytes shows as 1 KB and 0 MB.
            int lenKB = rawBytes.Length / 1024;
            bstr.Append("Number of raw bytes: ");
            bstr.Append(rawBytes.Length);
            bstr.Append(" (");
            bstr.Append(lenKB);
            bstr.Append(" KB, ");
            bstr.Append(lenKB / 1024);
            bstr.Append(" MB).");
        }
        else
        {
            hasError = true;
            bstr.Append("Bytes are null. This means the ghost wrapper has invalid data.");
        }

        bstr.Append(System.Environment.NewLine);

        // Add data for leaderboards
        LevelConfigData data = ELevelsMap.GetData(level);
        if (data != null)
        {
            EGhostUploadState state;
            byte[] dataForLeaderboardUpload = data.GetGhostDataForUpload(this, out state);
            if (dataForLeaderboardUpload != null)
            {
                int lenKB = dataForLeaderboardUpload.Length / 1024;
                bstr.Append("Number of bytes for leaderboard upload: ");
                bstr.Append(dataForLeaderboardUpload.Length);
                bstr.Append(" (");
                bstr.Append(lenKB);
                bstr.Append(" KB, ");
                bstr.Append(lenKB / 1024);
                bstr.Append(" MB).");
            }
        }
        else
        {
            hasError = true;
            bstr.Append("Could not find a level config data for level ");
            bstr.Append(level);
            bstr.Append(". This should never happen.");
        }
        
        bstr.Append(System.Environment.NewLine);

        LeaderboardData leaderboardData = ELeaderboardsMap.GetData(level, difficulty, isAnyPercent);
        if (leaderboardData != null)
        {
            GhostReplaysManager.GhostBundleInfo bundle = GhostReplaysManager.GetGhostBundle(leaderboardData.LeaderboardId());
            byte[] dataForBundle = bundle != null && bundle.bundle != null ? bundle.bundle.GetBytes() : null;
            if (dataForBundle != null)
            {
                int lenKB = dataForBundle.Length / 1024;
                bstr.Append("Number of bytes in bundle for leaderboard ");
                bstr.Append(leaderboardData.LeaderboardId());
                bstr.Append(": ");
                bstr.Append(dataForBundle.Length);
                bstr.Append(" (");
                bstr.Append(lenKB);
                bstr.Append(" KB, ");
                bstr.Append(lenKB / 1024);
                bstr.Append(" MB).");
            }
            else
            {
                bstr.Append("Bytes for the bundle for leaderboard ");
                bstr.Append(leaderboardData.LeaderboardId());
                bstr.Append(" are null.");
            }
        }
        else
        {
            hasError = true;
            bstr.Append("Could not find a leaderboard data for level: ");
            bstr.Append(level);
            bstr.Append(", difficulty: ");
            bstr.Append(difficulty);
            bstr.Append(", is any %: ");
            bstr.Append(isAnyPercent);
            bstr.Append(". This should never happen.");
        }

        bstr.Append(System.Environment.NewLine);
        bstr.Append(System.Environment.NewLine);
    }
    #endregion

    #region Convenience methods
    public float GetCompletionTime()
    {
        // A null ghost or collection reports 0, the same value used for "no completion time".
        return isCollection ? (collection != null ? collection.completionTime : 0) : 
                              (ghost != null ? ghost.completionTime : 0);
    }

    public float GetCompletionTimeForLevel(ELevel level)
    {
        if (isCollection)
        {
            if (collection == null)
            {
                return 0;
            }
            // Full speed run
            if (ELevelsMap.IsFullSpeedRun(level))
            {
                return collection.completionTime;
            }
            // Individual ghost in collection
            GhostDataForLevel ghostForLevel = collection.GetGhost(level);
            return ghostForLevel != null ? ghostForLevel.completionTime : 0;
        }
        else
        {
            // A single-level wrapper only answers for its own level; any other level gives 0.
            return ghost != null && ghost.level == level ? ghost.completionTime : 0;
        }
    }
    
    public string GetUserUID ()
    {
        return isCollection ? (collection != null ? collection.GetUserUID() : string.Empty) : 
                              (ghost != null ? ghost.userUID : string.Empty);
    }

    public string GetUserName ()
    {
        return isCollection ? (collection != null ? collection.GetUserName() : string.Empty) : 
                              (ghost != null ? ghost.userName : string.Empty);
    }

    public int GetNumCollectiblesTurnedIn()
    {
        return isCollection ? (collection != null ? collection.GetNumCollectiblesTurnedIn() : 0) :
                              (ghost != null ? ghost.GetNumCollectiblesTurnedIn() : 0);
    }

    // A valid data is not null and also has a completion time
    public bool HasValidData()
    {
        return isCollection ? (collection != null && collection.HasValidData()) :
                              (ghost != null && ghost.HasGhostData());
    }
    public bool HasValidDataForLevel(ELevel level)
    {
        return isCollection ? (collection != null && collection.HasValidDataForLevel(level)) :
                              (ghost != null && ghost.level == level && ghost.HasGhostData());
    }

    /// <summary>
    /// Returns the whole speed run as a byte array - used to store or send speed runs.
    /// </summary>
    /// <returns>The speed run as a byte array.</returns>
    public byte[] GetBytes(int version = (int)EGhostDataVersion.CurrentVersion)
    {
        // Invalid ghost or empty collection
        if (!HasValidData())
        {
            // Invalid data gives null instead of bytes, so callers must handle null.
            return null;
        }

        try
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    Write(writer, version);
                    // ToArray is taken inside the writer block. The writer is not flushed first,
                    // so this depends on BinaryWriter not buffering the writes.
                    return BinaryUtilities.Compress(memoryStream.ToArray());
                }
            }
        }
        catch (System.Exception)
        {
            // Any failure while writing or compressing also gives null.
            return null;
        }
    }

    /// <summary>
    /// Returns the ghost for the given level as a byte array - used to store or send speed runs.
    /// </summary>
    /// <returns>The speed run as a byte array.</returns>
    public byte[] GetBytesForLevel(ELevel level, int version = (int)EGhostDataVersion.CurrentVersion)
    {
        // Full speed run
        if (isCollection)
        {
            if (ELevelsMap.IsFullSpeedRun(level))
            {
                return GetBytes(version);
            }
            else if (collection != null)
            {
                GhostDataForLevel ghostForLevel = collection.GetGhost(level);
                if (ghostForLevel != null)
                {
                    // A single ghost in a collection is wrapped on its own so its bytes use the
                    // single-level layout with isCollection false.
                    GhostDataWrapper ghostToRead = new GhostDataWrapper(ghostForLevel, isSelf);
                    return ghostToRead.GetBytes(version);
                }
            }
        }
        // Level from individual level run
        else if (ghost != null && ghost.level == level)
        {
            return GetBytes(version);
        }

        return null;
    }

    public string GetFileName(bool withExt = true)
    {
        return isCollection ? (collection != null ? collection.GetGhostFileName(withExt) : string.Empty) : 
                              (ghost != null ? ghost.GetGhostFileName(withExt) : string.Empty);
    }
    #endregion
    
    public static void AppendToString(GhostDataWrapper ghost, BishopString bstr)
    {
        // Only the fields are checked here, so AppendToString never dereferences a null ghost or
        // collection.
        if (ghost != null && ((ghost.isCollection && ghost.collection != null) || (!ghost.isCollection && ghost.ghost != null)))
        {
            bstr.Append("has valid data: ");
            bstr.Append(ghost.HasValidData());

            bstr.Append(", level ");
            bstr.Append(ghost.isCollection ? ELevel.NONE : ghost.ghost.level);

            bstr.Append(", difficulty: ");
            bstr.Append(ghost.isCollection ? ghost.collection.difficulty : ghost.ghost.difficulty);

            bstr.Append(", is any %: ");
            bstr.Append(ghost.isCollection ? ghost.collection.IsAnyPercent() : ghost.ghost.IsAnyPercent());

            bstr.Append(", completion time: ");
            bstr.Append(ghost.GetCompletionTime());

            bstr.Append(", user: ");
            bstr.Append(ghost.GetUserName());

            bstr.Append(", user UID: ");
            bstr.Append(ghost.GetUserUID());
        }
        else
        {
            bstr.Append("null");
        }
    }
}
