/*
 * Continues the active save slot from the main menu. Showing the preview waits for the save game
 * to load, then refreshes the level preview from the active slot. Taking focus hides the listed
 * objects, and after delayBeforeStart seconds it asks the menu to play the current progression.
 * The timer is created in Awake and cancelled in OnDestroy, so its callback cannot run after the
 * panel is destroyed.
 */
using TelmeTra;
using DG.Tweening;
using UnityEngine;

public class ContinueMainMenuPanel : MainMenuPanel
{
    public LevelPreviewUI preview;

    public GameObject[] objectsToDisableOnFocus;

    private TimerWrapper delayTImer;
    public float delayBeforeStart = 1f;

    public ContinueMainMenuPanel() : base(false, false, false)
    {

    }

    protected override void Awake()
    {
        base.Awake();

        delayTImer = new TimerWrapper();
    }

    protected override void OnDestroy()
    {
        delayTImer.SafeCancel();

        base.OnDestroy();
    }

    public override void ShowPreview(System.Action onAnimDone)
    {
        // The refresh reads the active slot, so it is queued until loading finishes, while the
        // base preview animation starts at once.
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            preview.RefreshPreviewForSaveSlot(Singletons.saveGame.progression.GetActiveSlot(), true);
        });

        base.ShowPreview(onAnimDone);
    }

    public override void TakeFocus(System.Action onAnimDone = null)
    {
        base.TakeFocus(onAnimDone);

        for (int i = 0; i < objectsToDisableOnFocus.Length; i++)
        {
            objectsToDisableOnFocus[i].gameObject.SetActive(false);
        }

        delayTImer.StartAutoTimer(delayBeforeStart, () =>
        {
            menu.PlayCurrentProgression();
        }, true);
    }
}
