/*
 * Spawns a set of EterniumPlatforms through their spawn data according to a pattern. The pattern
 * is one of: all together, array order with accumulated delays, random order, or random order
 * while keeping a target number active. Spawn first despawns everything, then subscribes to each
 * platform's onActiveModeChanged and counts how many platforms it asked to spawn.
 * OnPlatformModeChanged tracks the number of active platforms. Until that count reaches the
 * initial spawn count, the pattern is still starting up; after that, the two Maintain modes spawn
 * a random inactive platform whenever the active count falls below numPlatformsToKeepActive.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class EterniumPlatformPattern
{
    //=========================================================================================
    // Public Fields
    //=========================================================================================
    public EPlatformGroupPatternMode pattern;
    /// <summary>
    /// Target count for the two Maintain modes; the other modes ignore it.
    /// </summary>
    public int numPlatformsToKeepActive;
    public EterniumPlatform.EMode mode = EterniumPlatform.EMode.DeactivateOnContact;
    public EterniumPlatform.ActivationParams args = new EterniumPlatform.ActivationParams();
    public EterniumSpawnablePlatformData[] platforms = new EterniumSpawnablePlatformData[0];
    public GameUpdate.ETimerType timeType = GameUpdate.ETimerType.FixedTime;

    //=========================================================================================
    // Private Fields
    //=========================================================================================
    private bool hasPassedInitialSpawn;
    /// <summary>
    /// Number of platforms Spawn requested; the active count must reach it before replacements
    /// begin.
    /// </summary>
    private int numPlatformsToSpawnInitially;
    /// <summary>
    /// Running count kept from onActiveModeChanged and reset to zero by DespawnAllPlatforms.
    /// </summary>
    private int numActivePlatforms;

    /// <summary>
    /// Scratch list shared by the spawn shuffle and the replacement pick; it is refilled before
    /// each use.
    /// </summary>
    private List<int> indices;

    //=========================================================================================
    // Public Methods
    //=========================================================================================
    public void Spawn()
    {
        DespawnAllPlatforms();

        hasPassedInitialSpawn = false;
        numPlatformsToSpawnInitially = 0;
        float delay = 0;
        switch (pattern)
        {
            case EPlatformGroupPatternMode.AllAtOnce:
            case EPlatformGroupPatternMode.SequentialDelays:
            // Any pattern value not listed elsewhere falls through to this branch.
            default:
            {
                for (int a = 0; a < platforms.Length; a++)
                {
                    if (platforms[a] == null || platforms[a].platform == null)
                    {
                        continue;
                    }

                    var platform = platforms[a].platform;
                    // Removing before adding keeps exactly one subscription per platform across
                    // repeated Spawn calls.
                    platform.onActiveModeChanged -= OnPlatformModeChanged;
                    platform.onActiveModeChanged += OnPlatformModeChanged;
                    numPlatformsToSpawnInitially++;

                    // In AllAtOnce the added delay stays 0, yet each platform still waits its own
                    // delay inside Spawn.
                    platforms[a].Spawn(mode, args, delay, timeType);
                    if (pattern == EPlatformGroupPatternMode.SequentialDelays)
                    {
                        // Example: own delays of 1, 1 and 2 give start times of 1, 2 and 4
                        // seconds.
                        delay += platforms[a].delay;
                    }
                }
                break;
            }
            case EPlatformGroupPatternMode.RandomDelays:
            case EPlatformGroupPatternMode.MaintainActiveNumber:
            case EPlatformGroupPatternMode.MaintainNumberWithDelayedSpawns:
            {
                ResetIndices();
                // Counting down from the starting size runs once per index even though indices
                // shrinks on each pass, which draws a random permutation.
                for (int a = indices.Count - 1; a >= 0; a--)
                {
                    int index = UnityEngine.Random.Range(0, indices.Count);
                    int platformIndex = indices[index];
                    indices.RemoveAt(index);

                    if (platforms[platformIndex] == null || platforms[platformIndex].platform == null)
                    {
                        continue;
                    }

                    var platform = platforms[platformIndex].platform;
                    platform.onActiveModeChanged -= OnPlatformModeChanged;
                    platform.onActiveModeChanged += OnPlatformModeChanged;

                    bool spawn;
                    if (pattern == EPlatformGroupPatternMode.MaintainActiveNumber || pattern == EPlatformGroupPatternMode.MaintainNumberWithDelayedSpawns)
                    {
                        // Only the first numPlatformsToKeepActive platforms in the random order
                        // spawn; with 5 platforms and a target of 2, two spawn and three remain
                        // for later replacements.
                        if (numPlatformsToSpawnInitially < numPlatformsToKeepActive)
                        {
                            spawn = true;
                            numPlatformsToSpawnInitially++;
                            platforms[platformIndex].Spawn(mode, args, delay, timeType);
                        }
                        else
                        {
                            spawn = false;
                        }
                    }
                    else
                    {
                        spawn = true;
                        numPlatformsToSpawnInitially++;
                        platforms[platformIndex].Spawn(mode, args, delay, timeType);
                    }

                    if (spawn)
                    {
                        // MaintainActiveNumber does not accumulate delays, so its initial
                        // platforms wait only their own delays.
                        if (pattern == EPlatformGroupPatternMode.RandomDelays || pattern == EPlatformGroupPatternMode.MaintainNumberWithDelayedSpawns)
                        {
                            delay += platforms[platformIndex].delay;
                        }
                    }
                }
                break;
            }
        }
    }

    public void DespawnAllPlatforms()
    {
        hasPassedInitialSpawn = false;
        for (int a = 0; a < platforms.Length; a++)
        {
            if (platforms[a] == null)
            {
                continue;
            }
            platforms[a].Despawn();
        }

        numActivePlatforms = 0;
        hasPassedInitialSpawn = false;
    }

    public void CancelAllPlatformSpawns()
    {
        for (int a = 0; a < platforms.Length; a++)
        {
            if (platforms[a] == null)
            {
                continue;
            }

            // Only pending timers are stopped; platforms that are already active stay active.
            platforms[a].CancelSpawn();
        }
    }

    //=========================================================================================
    // Private Methods
    //=========================================================================================
    private void OnPlatformModeChanged(EterniumPlatform obj)
    {
        if (obj.isActive)
        {
            numActivePlatforms++;
        }
        else
        {
            numActivePlatforms--;
        }

        if (!hasPassedInitialSpawn)
        {
            // Start-up ends once as many platforms are active as Spawn requested; replacements are
            // not considered on the event that reaches that count.
            if (numActivePlatforms >= numPlatformsToSpawnInitially)
            {
                hasPassedInitialSpawn = true;
            }
        }
        else
        {
            if (pattern == EPlatformGroupPatternMode.MaintainActiveNumber ||
                pattern == EPlatformGroupPatternMode.MaintainNumberWithDelayedSpawns)
            {
                // Example: with a target of 2, one platform dropping to inactive leaves 1 active,
                // so one random inactive platform is spawned after its own delay.
                if (numActivePlatforms < numPlatformsToKeepActive)
                {
                    ResetInactivePlatformIndices();
                    // When every platform is active or missing there is nothing to pick, and the
                    // active count stays short.
                    if (indices.Count > 0)
                    {
                        int index = UnityEngine.Random.Range(0, indices.Count);
                        int platformIndex = indices[index];

                        // The added delay is 0, so the chosen platform's own delay applies; the
                        // call is ignored if that platform already has a spawn pending.
                        platforms[platformIndex].Spawn(mode, args, 0, timeType);
                    }
                }
            }
        }
    }

    private void ResetIndices()
    {
        if (indices == null)
        {
            indices = new List<int>();
        }
        else
        {
            indices.Clear();
        }

        // Only entries with a platform are listed, so the random draws never land on an empty
        // slot.
        for (int a = 0; a < platforms.Length; a++)
        {
            if (platforms[a] == null || platforms[a].platform == null)
            {
                continue;
            }
            indices.Add(a);
        }
    }

    private void ResetInactivePlatformIndices()
    {
        if (indices == null)
        {
            indices = new List<int>();
        }
        else
        {
            indices.Clear();
        }

        for (int a = 0; a < platforms.Length; a++)
        {
            // Active platforms are excluded, so a replacement is always drawn from the inactive
            // ones.
            if (platforms[a] == null || platforms[a].platform == null || platforms[a].platform.isActive)
            {
                continue;
            }
            indices.Add(a);
        }
    }
}
