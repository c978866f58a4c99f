/*
 * Fills one row of a speedrun result (player name, run time, completion percentage and a signed
 * time difference) through Init, which a caller runs once per row with a ghost and flags. With
 * valid data each assigned Text is localized with its proper font. With invalid data the name is
 * blanked, the time shows zero, the percentage shows 0% and the delta is hidden. The percentage
 * comes from the tracked progression for the player's own non-rival run. Otherwise it counts the
 * ghost's turned-in collectibles against the total for the run or level.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SpeedrunResult : MonoBehaviour
{
    public Text       playerName;
    public Text       time;
    public Text       timeDifference;
    public Text       percent;
    public Color      positiveColor;
    public Color      negativeColor;

    /// <summary>
    /// Field kept across Init calls and handed by ref to StoryData.GetCollectibles in the
    /// single-level branch.
    /// </summary>
    private List<StoryData.CollectibleData> collectibles;

	public SpeedrunResult()
	{
	}

    /// <summary>
    /// Every Text field is optional, and null ones are skipped. ghost is read only when
    /// isGhostDataValid is true, and timeDelta is shown only when showDelta is true.
    /// </summary>
    public void Init(GhostDataWrapper ghost, bool isGhostDataValid, float runTime, float timeDelta, bool showDelta, bool isRival)
    {
        if (isGhostDataValid)
        {
            if (playerName != null)
            {
                LocalizationUtils.LocalizeFontRaw(ref playerName, LocalizationUtils.StripUserName(ghost.GetUserName()), ApplicationData.GetInstance().userNameFont.font);
            }
            if (time != null)
            {
                LocalizationUtils.LocalizeFont(ref time, LightfallUtilities.FormatMs(runTime), "Font_UI-Numbers");
            }
            if (percent != null)
            {
                int iLocPrct;
                // Collection ghosts are measured against collectibles of all speedrun story
                // levels, or against all collectibles when there is no progression object. Other
                // ghosts are measured against their own level.
                if (ghost.isCollection)
                {
                    if (ghost.isSelf && !isRival)
                    {
                        iLocPrct = Mathf.RoundToInt(Singletons.speedRunProgression.GetRunProgressionPercentage() * 100.0f);
                    }
                    else if (null != Singletons.speedRunProgression)
                    {
                        List<StoryData.CollectibleData> allCollectibles = null;
                        // The level list is refreshed before its count and indexed entries are
                        // read. Each level then adds its cumulative collectibles to the same list.
                        Singletons.speedRunProgression.RefreshSpeedRunLevelsOnce();
                        for (int i = 0, iCnt = Singletons.speedRunProgression.GetNumSpeedRunStoryLevels(); i < iCnt; ++i)
                        {
                            StoryData.GetCollectiblesCumulative(Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndexUnsafe(i).Level(), ref allCollectibles);
                        }
                        // An empty or missing list counts as 100%, so the division below never
                        // divides by zero.
                        if (null == allCollectibles || allCollectibles.Count < 1)
                        {
                            iLocPrct = 100;
                        }
                        else
                        {
                            // Example: 7 turned in out of 20 gives 7 / 20 * 100 = 35, shown as
                            // 35%.
                            iLocPrct = Mathf.RoundToInt((float)ghost.GetNumCollectiblesTurnedIn() / (float)allCollectibles.Count * 100.0f);
                        }
                    }
                    else
                    {
                        // Without a progression object, falls back to the global collectible list
                        // with the same empty-list rule.
                        var collect = StoryData.GetAllCollectibles();
                        if (collect.Count < 1)
                        {
                            iLocPrct = 100;
                        }
                        else
                        {
                            iLocPrct = Mathf.RoundToInt((float)ghost.GetNumCollectiblesTurnedIn() / (float)collect.Count * 100.0f);
                        }
                    }
                }
                else
                {
                    // The player's own single-level run uses the current level's progression
                    // instead of counting ghost collectibles.
                    if (ghost.isSelf && !isRival)
                    {
                        iLocPrct = Mathf.RoundToInt(Singletons.speedRunProgression.GetCurrentLevelProgressionPercentage() * 100.0f);
                    }
                    else
                    {
                        StoryData.GetCollectibles(ghost.ghost.level, ref collectibles);

                        if (null == collectibles || collectibles.Count < 1)
                        {
                            iLocPrct = 100;
                        }
                        else
                        {
                            iLocPrct = Mathf.RoundToInt((float)ghost.GetNumCollectiblesTurnedIn() / (float)collectibles.Count * 100.0f);
                        }
                    }
                }
                LocalizationUtils.LocalizeFont(ref percent, iLocPrct + "%", "Font_UI-Text");
            }
            if (timeDifference != null)
            {
                if (showDelta)
                {
                    timeDifference.gameObject.SetActive(true);
                    string s = LightfallUtilities.FormatMs(timeDelta, true, true);
                    LocalizationUtils.LocalizeFont(ref timeDifference, s, "Font_UI-Numbers");
                    // A delta near zero or below counts as a win and gets positiveColor. For
                    // example, -1.5 s is shown in positiveColor and +0.8 s in negativeColor.
                    timeDifference.color = ((LightfallUtilities.IsApproxOrLess(timeDelta, 0.0f)) ? (positiveColor) : (negativeColor));
                }
                else
                {
                    timeDifference.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            // Invalid ghost: every assigned field is reset so no value from an earlier Init stays
            // visible.
            if (playerName != null)
            {
                playerName.text = string.Empty;
            }
            if (time != null)
            {
                LocalizationUtils.LocalizeFont(ref time, LightfallUtilities.FormatMs(0.0f), "Font_UI-Numbers");
            }
            if (percent != null)
            {
                LocalizationUtils.LocalizeFont(ref percent, 0 + "%", "Font_UI-Text");
            }
            if (timeDifference != null)
            {
                timeDifference.gameObject.SetActive(false);
            }
        }
    }
}
