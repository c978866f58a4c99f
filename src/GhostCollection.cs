using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;

using TelmeTra;
using LightfallGames;

/// <summary>
/// Holds one ghost per level for a single difficulty, plus the full-run completion time. Validity
/// is cached and recomputed only after ghosts change or data is reset.
/// </summary>
public class GhostCollection : ISavable
{
	public GhostCollection(EDifficulty difficulty)
	{
		this.difficulty = difficulty;
		// ResetData creates the ghost list, so the constructor must call it before any other
		// member is used.
		ResetData();
	}

    public EDifficulty difficulty { get; private set; }

    // Full-speed run completion time
    public float completionTime { get; private set; }
    public void SetCompletionTime(float time) { completionTime = time; }

    public void AddGhost(GhostDataForLevel ghost)
    {
        // Null ghosts and ghosts for another difficulty are dropped silently, so the list only
        // ever holds this collection's difficulty.
        if (ghost != null && ghost.difficulty == difficulty)
        {
            // Adding a ghost can turn an incomplete collection complete, so the cached validity is
            // marked stale.
            shouldRefreshValidity = true;
            ghosts.Add(ghost);
        }
    }

    public GhostDataForLevel GetGhost(ELevel level)
    {
        int index = ghosts.FindIndex((GhostDataForLevel d) => {
            return d != null && d.level == level;
        });
        // Returns the first ghost for the level; a later duplicate for the same level is never
        // returned.
        return index >= 0 ? ghosts[index] : null;
    }

    public void CopyFromBuffer(GhostCollection buffer)
    {
        if (buffer != null)
        {
            difficulty = buffer.difficulty;
            completionTime = buffer.completionTime;
            // The list is shared with the buffer, not copied, so later changes through either
            // collection show in both.
            ghosts = buffer.ghosts;
			isValid = buffer.isValid;
			shouldRefreshValidity = buffer.shouldRefreshValidity;
        }
    }
    
    public bool HasCompletionTime()
    {
        // Times at or within 0.001 of zero count as "no time", so 0.0005 is treated as missing.
        return !LightfallUtilities.IsApproxOrLess(completionTime, 0, 0.001f);
    }

    public bool HasValidData()
    {
        return HasCompletionTime() && IsValid();
    }

    public bool HasValidDataForLevel(ELevel level)
    {
		// For a full speed run, we have the final completion time we are looking for.
		// For individual level runs, check that the ghost for that level is valid.
		if (ELevelsMap.IsFullSpeedRun(level))
		{
			return HasValidData();
		}
		else
		{
            GhostDataForLevel ghost = GetGhost(level);
            // GetGhost returns null when the level has no ghost, which counts as no valid data.
            return ghost != null && ghost.HasGhostData();
		}
    }

    private bool IsValid()
    {
        // We need a valid ghost for each of the speed run story levels
        if (shouldRefreshValidity)
        {
            // A list shorter than the number of story levels cannot cover them all, so the walk
            // below is skipped.
            if (ghosts.Count >= Singletons.speedRunProgression.GetNumSpeedRunStoryLevels())
            {
                isValid = true;
                int i = 0;
                LevelConfigData data = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndex(i);
                // The walk ends when the index runs past the last story level and null comes back;
                // one missing or empty ghost fails the whole collection.
                while (data != null)
                {
                    GhostDataForLevel ghost = GetGhost(data.Level());
                    if (ghost == null || !ghost.HasGhostData())
                    {
                        isValid = false;
                        break;
                    }
                    data = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndex(++i);
                }
            }
            else isValid = false;
        }
		// When no refresh is pending, the cached value from the last walk is returned unchanged.
		return isValid;
    }
    
    public int GetNumCollectiblesTurnedIn()
    {
        int count = 0;
        for (int i = 0; i < ghosts.Count; i++)
        {
            if (ghosts[i] != null)
            {
                count += ghosts[i].GetNumCollectiblesTurnedIn();
            }
        }
        return count;
    }

    public string GetGhostFileName(bool withExt = true)
    {
        // File name is the user name followed by the type of replay, the difficulty and the current date and time
        string fileName = GetUserName();

        //Firstly, replace all possible path separators with underscore
        for (int i = 0; i < SaveGameManager.POSSIBLE_PATH_SEPARATORS.Length; i++)
        {
            // Separators in the user name would otherwise create subfolders or break the path.
            fileName = fileName.Replace(SaveGameManager.POSSIBLE_PATH_SEPARATORS[i], '_');
        }
        
        DateTime currentDateTime = DateTime.UtcNow;
        // The UTC timestamp uses dashes instead of colons so the name stays a legal file name. For
        // example, a name with "_FullSpeedRun_Normal_2000-01-02_03-04-05" in it.
        fileName = fileName + "_FullSpeedRun_" + difficulty.ToString() + "_" + currentDateTime.ToString("yyyy-MM-dd_HH-mm-ss");

        if (withExt)
        {
            fileName += ".dat";
        }

        return fileName;
    }

    public string GetUserUID ()
    {
        for (int i = 0; i < ghosts.Count; i++)
        {
            // This checks userName but returns userUID, so a ghost with a UID and no name is
            // skipped.
            if (ghosts[i] != null && !string.IsNullOrEmpty(ghosts[i].userName))
            {
                return ghosts[i].userUID;
            }
        }

        return string.Empty;
    }

    public string GetUserName ()
    {
        for (int i = 0; i < ghosts.Count; i++)
        {
            if (ghosts[i] != null && !string.IsNullOrEmpty(ghosts[i].userName))
            {
                return ghosts[i].userName;
            }
        }

        return string.Empty;
    }

    public EDifficulty GetDifficulty ()
    {
        for (int i = 0; i < ghosts.Count; i++)
        {
            if (ghosts [i] != null)
            {
                return ghosts [i].difficulty;
            }
        }

        // With no non-null ghost, Normal is reported, not this collection's own difficulty field.
        return EDifficulty.Normal;
    }

    public bool IsAnyPercent ()
    {
        for (int i = 0; i < ghosts.Count; i++)
        {
            if (ghosts[i] != null && ghosts [i].IsAnyPercent())
            {
                return true;
            }
        }

        return false;
    }

    #region ISavable methods
    /// <summary>
    /// Writes the ghost data. Increment the returned version from GetCurrentVersion() whenever we modify the data structure below.
    /// Note: speed run versions must be all positive. Make sure to keep version 0 as an invalud version in case we need it in the future for something.
    /// </summary>
	
    public void Write(BinaryWriter writer, int version)
    {
        // Write and Read must keep the same field order: difficulty as Int32, time as Single, then
        // a count and each ghost.
        if (version >= (int)EGhostDataVersion.FixedSpeedRunReset)
        {
            writer.Write((Int32)difficulty);
            writer.Write(completionTime);
            
            // Write all of the ghosts
            writer.Write(ghosts.Count);
            for (int i = 0; i < ghosts.Count; i++)
            {
                // A null entry in the list would throw here, because only AddGhost filters out
                // nulls.
                ghosts[i].Write(writer, version);
            }
        }
    }

    public void Read(BinaryReader reader, int version)
    {
        if (version >= (int)EGhostDataVersion.FixedSpeedRunReset)
        {
            difficulty = (EDifficulty)reader.ReadInt32();
            completionTime = reader.ReadSingle();
            
            // Read all of the ghosts
            ghosts.Clear();
            int ghostsCount = reader.ReadInt32();
            for (int i = 0; i < ghostsCount; i++)
            {
                ghosts.Add(new GhostDataForLevel(reader, version));
            }
        }
        else
        {
            // Versions older than FixedSpeedRunReset are not read; the collection is left empty
            // with no completion time.
            ResetData();
        }
    }

    #endregion

    public void ResetData()
    {
        if(ghosts == null)
        {
            ghosts = new List<GhostDataForLevel>();
        }
        else
        {
            ghosts.Clear();  
        }
        shouldRefreshValidity = true;
        completionTime = 0;
    }

    private List<GhostDataForLevel> ghosts;
    private bool isValid;
	private bool shouldRefreshValidity;
}
