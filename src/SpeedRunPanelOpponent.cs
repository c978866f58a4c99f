/*
 * Fills the opponent display from a rival ghost wrapper. With no ghost, or a ghost without valid
 * data, it hides the versus label and shows a localized fallback name and a zero time. Otherwise
 * it shows the localized versus label, the ghost's user name and the ghost's completion time.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpeedRunPanelOpponent : MonoBehaviour
{
    [SerializeField] Text vs;
    [SerializeField] Text opponentName;
    [SerializeField] Text opponentScore;

    public void UpdateDisplay(GhostDataWrapper ghost)
    {
        if (ghost == null || !ghost.HasValidData())
        {
            if (vs != null)
            {
                vs.gameObject.SetActive(false);
            }

            if (opponentName != null)
            {
                LocalizationUtils.LocalizeText(ref opponentName, "SpeedRun_SelfGhost", "Font_UI-Text");
            }

            if (opponentScore != null)
            {
                opponentScore.text = (0.0f).FormatMs();
            }
        }
        else
        {
            if (vs != null)
            {
                vs.gameObject.SetActive(true);
                LocalizationUtils.LocalizeText(ref vs, "Generic_Versus", "Font_UI-Text");
            }

            if (opponentName != null)
            {
                // The user name is passed through StripUserName and drawn with the application's
                // user-name font rather than a localized text font.
                LocalizationUtils.LocalizeFontRaw(ref opponentName, LocalizationUtils.StripUserName(ghost.GetUserName()), ApplicationData.GetInstance().userNameFont.font);
            }

            if (opponentScore != null)
            {
                opponentScore.text = (ghost.GetCompletionTime()).FormatMs();
            }
        }
    }
}
