/*
 * Loads level thumbnail sprites from Resources and caches them per level in two dictionaries, one
 * for normal images and one for greyscale images. Hard-difficulty levels not yet completed in
 * story mode get the greyscale image; every other request gets the normal one. Resource paths join
 * a fixed folder, a size folder and a file name taken from a level-to-name table.
 */
using UnityEngine;
using System.Collections.Generic;

public class ThumbnailLoader
{
	const string                            THUMBNAIL_PATH = "Menu/Thumbnails/";
	const string                            SMALL_PATH = "263x148/";
	const string                            PATH_GREYSCALE = "263x148-Greyscale/";

	/// <summary>
	/// Keyed by level only, so the normal cache serves every difficulty.
	/// </summary>
	private Dictionary<ELevel,Sprite>       cachedSmallThumbnails;
	private Dictionary<ELevel,Sprite>       cachedGreyscales;

	public ThumbnailLoader()
	{
	    cachedSmallThumbnails = new Dictionary<ELevel, Sprite>();
	    cachedGreyscales = new Dictionary<ELevel, Sprite>();
    }

    public Sprite                           GetSmallThumbnail(ELevel level, EDifficulty difficulty)
    {
        Sprite sprite;
        // NONE and Max never take the greyscale path, so they skip the save-game stats lookup.
        if ((level != ELevel.NONE) && (level != ELevel.Max) && (difficulty == EDifficulty.Hard) && !Singletons.saveGame.stats.GetStatsForLevel(level.ToString(), difficulty).WasCompletedInStory())
        {
            // A cached null counts as a miss, so a resource that fails to load is retried on every
            // call.
            if (!cachedGreyscales.TryGetValue(level, out sprite) || sprite == null)
            {
                // Example: A2L03_Temple on Hard, not completed in story, loads
                // Menu/Thumbnails/263x148-Greyscale/2.3.
                string brightSpot = THUMBNAIL_PATH + PATH_GREYSCALE + GetLevelFileName(level);
                sprite = Resources.Load<Sprite>(brightSpot);
                cachedGreyscales[level] = sprite;
            }
        }
        else if (!cachedSmallThumbnails.TryGetValue(level, out sprite) || sprite == null)
        {
            string brightSpot = THUMBNAIL_PATH + SMALL_PATH + GetLevelFileName(level);
            sprite = Resources.Load<Sprite>(brightSpot);
            cachedSmallThumbnails[level] = sprite;
        }

        return sprite;
    }

    /// <summary>
    /// Unlisted levels and NONE map to Disabled, and Max maps to FullSpeedrun.
    /// </summary>
    private string                          GetLevelFileName(ELevel level)
    {
        switch(level)
        {
            case ELevel.NONE:
                return "Disabled";
            case ELevel.A1L01:
                return "1.1";
            case ELevel.A1L02:
                return "1.2";
            case ELevel.A1L03:
                return "1.3";
            case ELevel.A2L01_Sentinel:
                return "2.1";
            case ELevel.A2L02_Hautes_Herbes:
                return "2.2";
            case ELevel.A2L03_Temple:
                return "2.3";
            case ELevel.A3L01_The_Ghostfields:
                return "3.1";
            case ELevel.A3L02_The_Rogue_Friend:
                return "3.2";
            case ELevel.A3L03_The_Viperas_Forest:
                return "3.3";
            case ELevel.A3L04_Sylveon:
                return "3.4";
            case ELevel.A4L01_Giant_Mouth:
                return "4.1";
            case ELevel.A4L02_Hidden_Grotto:
                return "4.2";
            case ELevel.A4L03_Numbras_Core:
                return "4.3";
            case ELevel.A4L04_CelestialPalace:
                return "4.4";
            case ELevel.Max:
                return "FullSpeedrun";
            default:
                return "Disabled";
        }
    }
}
