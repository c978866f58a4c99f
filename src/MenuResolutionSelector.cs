/*
 * Lists the display modes from Screen.resolutions as "width x height refresh hz" items and starts
 * on the entry matching the saved resolution. Changes are not applied while the player scrolls.
 * Hover records the index. Unhover, also called from OnDestroy, writes the new size and refresh
 * rate to the settings and passes them to the settings' apply-and-revert call, with an 8-second
 * timeout and the mode in use before the change. The callback resyncs the list when the screen
 * ends up on a different mode.
 */
using TelmeTra;
using UnityEngine;

public class MenuResolutionSelector : MenuListSelector
{
    public const string RESOLUTION_SEPARATOR = "x";
    public const string REFRESH_RATE_SEPARATOR = " ";
    public const string REFRESH_RATE_SUFFIX = "hz";
    public const float RESOLUTION_CHANGE_TIMEOUT = 8f;

    Resolution[] res;
    int selectionOnHover;
    bool canUnhover;

    #region Initializers
    protected override void Awake()
    {
        // Cleared before base.Awake so that an Unhover before any Hover applies nothing.
        canUnhover = false;
        base.Awake();
    }

    protected override void PreInitializeItemsList()
    {
        // Runs from inside base.Awake, so the array is loaded here first; Start calls the same
        // guard again.
        EnsureResolutionsInit();

        BishopString bishopString = new BishopString(24);
        items = new string[res.Length];

        for (int i = 0; i < res.Length; i++)
        {
            // A 1920 by 1080 mode at 60 gives "1920x1080 60hz"; items and res share indices.
            items[i] = $"{res[i].width}{RESOLUTION_SEPARATOR}{res[i].height}{REFRESH_RATE_SEPARATOR}{res[i].refreshRate}{REFRESH_RATE_SUFFIX}";
        }
    }

    protected override void Start()
    {
        EnsureResolutionsInit();

        // Chosen before base.Start so the first label drawn shows the saved mode, replacing the 0
        // set in base.Awake.
        var current = Singletons.saveGame.settings.GetResolution();
        SetCurrentSelectionToResolution(current);

        base.Start();

        // Baseline for ApplySelectedResolution, so an Unhover with no change applies nothing.
        selectionOnHover = currentSelection;
    }

    protected override void OnDestroy()
    {
        Unhover();
        base.OnDestroy();
    }

    private void SetCurrentSelectionToResolution(Resolution resolution)
    {
        // An exact refresh-rate match wins at once. Otherwise the same-size entry with the nearest
        // refresh rate is selected, and with none currentSelection keeps its old value.
        int closestRefreshRateIndex = -1;
        int bestDelta = -1;

        for (int i = 0; i < res.Length; i++)
        {
            if (res[i].width == resolution.width && res[i].height == resolution.height)
            {
                if (res[i].refreshRate == resolution.refreshRate)
                {
                    currentSelection = i;
                    return;
                }
                else
                {
                    if (closestRefreshRateIndex < 0)
                    {
                        closestRefreshRateIndex = i;
                        bestDelta = Mathf.Abs(res[i].refreshRate - resolution.refreshRate);
                    }
                    else
                    {
                        // For a saved 1920x1080 at 75 with entries at 60 and 144, the deltas are
                        // 15 and 69, so 60 wins; on a tie the earlier entry stays, since only a
                        // smaller delta replaces it.
                        int delta = Mathf.Abs(res[i].refreshRate - resolution.refreshRate);
                        if (delta < bestDelta)
                        {
                            closestRefreshRateIndex = i;
                            bestDelta = delta;
                        }
                    }
                }
            }
        }

        if (closestRefreshRateIndex >= 0)
            currentSelection = closestRefreshRateIndex;
    }

    private void EnsureResolutionsInit()
    {
        // Reloads only when nothing has been read yet or the list read was empty.
        if (res == null || res.Length < 1)
            res = Screen.resolutions;
    }
    #endregion Initializers

    #region Input
    public override void Hover(bool playSound = true)
    {
        base.Hover(playSound);

        selectionOnHover = currentSelection;
        // Arms Unhover to apply whatever is selected when the pointer leaves.
        canUnhover = true;
    }

    public override void Unhover()
    {
        base.Unhover();

        // Applies at most once per hover; clearing the flag afterwards means an OnDestroy after a
        // normal Unhover applies nothing.
        if (canUnhover)
        {
            ApplySelectedResolution();
        }

        canUnhover = false;
    }

    private void ApplySelectedResolution()
    {
        // If the selection is unchanged since Hover, nothing is written.
        if (currentSelection == selectionOnHover)
            return;

        // Captured before the settings change so the apply call has a mode to go back to.
        Resolution originalResolution = Screen.currentResolution;
        Singletons.saveGame.settings.SetResolution(res[currentSelection].width, res[currentSelection].height);
        Singletons.saveGame.settings.SetRefreshRate(res[currentSelection].refreshRate);
        Singletons.saveGame.settings.ApplyResolutionAndRevertIfNotConfirmed(originalResolution, RESOLUTION_CHANGE_TIMEOUT, OnResolutionChangedOrReverted);
    }

    private void OnResolutionChangedOrReverted(Resolution newRes)
    {
        // If the screen ended on another mode, such as after a revert, the list moves to the
        // closest entry and redraws; otherwise the selection already matches.
        if (newRes.width != res[currentSelection].width || newRes.height != res[currentSelection].height || newRes.refreshRate != res[currentSelection].refreshRate)
        {
            SetCurrentSelectionToResolution(newRes);
            RefreshCurrentSelection();
        }
    }
    #endregion Input
}
