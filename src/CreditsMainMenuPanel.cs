/*
 * Shows the credits screen. The animator's IsScrolling flag follows preview show and hide. On
 * losing focus it stops the credits music, removes the FocusVO snapshot transition and raises the
 * static onClose event.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class CreditsMainMenuPanel : MainMenuPanel
{
    public static event System.Action onClose;

    private const string PLAYING_ANIM_PARAM = "IsScrolling";

    public override void ShowPreview(System.Action onAnimDone = null)
    {
        base.ShowPreview(onAnimDone);

        if (anim != null)
        {
            anim.SetBool(PLAYING_ANIM_PARAM, true);
        }
    }

    public override void HidePreview(System.Action onAnimDone = null)
    {
        base.HidePreview(onAnimDone);

        if (anim != null)
        {
            anim.SetBool(PLAYING_ANIM_PARAM, false);
        }
    }

    public override void YieldFocus(System.Action onAnimDone = null, bool showPreview = true)
    {
        base.YieldFocus(onAnimDone, showPreview);

        Singletons.audio.StopAllOfSound("Stryx_GameCredits");

        Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.FocusVO, false);

        onClose.SafeInvoke();
    }

    /// <summary>
    /// Hands focus back to the main menu once the credits reach their end.
    /// </summary>
    public void ReachedCreditsEnd()
    {
        menu.SetFocusBackOnMainMenu();
    }
}
