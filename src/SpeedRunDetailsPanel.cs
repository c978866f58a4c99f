/*
 * Drives the detailed speed-run HUD: a run timer and a vertically scrolling list of rows for the
 * run's story levels. Each row shows a marker, the current time, the difference from a rival ghost
 * and the rival's time. The row objects are found under this object at Start, sorted top to bottom
 * and recycled. Each record keeps its slot position (currentIndex) and the level index it shows
 * (entryId), with one hidden spare row above and one below the visible window. During a scroll, a
 * row is moved from one edge to the other and all rows tween by one row height. Level-load,
 * HUD-change and progression events stay subscribed for the object's lifetime and decide whether
 * the panel shows. Run-start, level-finish, run-finish and per-frame events are subscribed only
 * while the object is enabled. Finishing a level sets a flag, and the next level load advances
 * currentEntryId after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SpeedRunDetailsPanel : MonoBehaviour
{
    /// <summary>
    /// Chosen by GetResultForLevel. Failed means behind the rival by more than closeTimeThreshold,
    /// Close means behind by up to that amount, Initial means either time is missing, and Best
    /// means ahead.
    /// </summary>
    public enum ESpeedRunResult
    {
        Failed,
        Close,
        Initial,
        Best
    }

    [Serializable]
    public struct SpeedRunGradientColor
    {
        public GradientColors incomplete;
        public GradientColors lowScore;
        public GradientColors closeScore;
        public GradientColors highScore;
    }

    [SerializeField] Text timer = null;
    [SerializeField] Sprite markerIncomplete = null;
    [SerializeField] Sprite markerNewHighscore = null;
    [SerializeField] Sprite markerComplete = null;
    /// <summary>
    /// How far behind the rival a time may be and still count as close. It uses the same units as
    /// the run times it is compared with.
    /// </summary>
    [SerializeField] float closeTimeThreshold = 2.0f;
    [SerializeField] float tweenScrollTime = 0.5f;
    /// <summary>
    /// Wait after a level load before the list advances to the next level.
    /// </summary>
    [SerializeField] float tweenDelay = 1.0f;
    [SerializeField] SpeedRunGradientColor colors = new SpeedRunGradientColor();
    [SerializeField] SpeedRunPanelOpponent opponentDisplay = null;
    [SerializeField] Text fullRunCompletionPct = null;

    /// <summary>
    /// One record per row object. The array index never changes, but currentIndex (the slot from
    /// the top) and entryId (the story level index, negative for the spare above the first level)
    /// change as rows are recycled.
    /// </summary>
    struct EntryDisplayData
    {
        internal SpeedRunPanelEntry entry;
        internal int currentIndex;
        internal int entryId;
        internal Vector3 tweenStartPos;
    }
    private EntryDisplayData[] data;

    int numEntries;
    int currentEntryId;
    /// <summary>
    /// Run time accumulated before the current level. It is added to currentRunTime for the main
    /// timer.
    /// </summary>
    float timeAtLevelStart;
    GhostDataWrapper rival;

    /// <summary>
    /// -1 means no scroll tween is running.
    /// </summary>
    int tweenId;
    float heightBetweenEntries;
    float maxEntryY;
    float minEntryY;
    /// <summary>
    /// Set when a level finishes. It is consumed on the next level load so the advance happens once
    /// the new level is in place.
    /// </summary>
    bool goToNextOnLevelLoaded;
    TimerWrapper tweenDelayTimer;

    private const string DEFAULT_PCT_TEXT = "0%";

    #region UNITY
    void Awake()
    {
        currentEntryId = 0;
        tweenId = -1;
        this.goToNextOnLevelLoaded = false;

        this.rival = null;
        this.tweenDelayTimer = new TimerWrapper();
    }

    void Start()
    {
        List<SpeedRunPanelEntry> entries = this.GetComponentsInHierarchy<SpeedRunPanelEntry>();
        // Sorts by descending y, top row first. The difference is scaled by 1000 before truncating
        // to int, so for example a 0.5 gap becomes 500. Gaps under 0.001 truncate to 0 and count
        // as equal.
        entries.Sort((SpeedRunPanelEntry e0, SpeedRunPanelEntry e1) => { return (int)(((e1.transform.position.y - e0.transform.position.y) * 1000.0f)); });

        // Needs at least two rows. The spacing is positive because rows are sorted top to bottom,
        // and scrolls move rows by exactly this amount.
        heightBetweenEntries = entries[0].transform.position.y - entries[1].transform.position.y;

        data = new EntryDisplayData[entries.Count];
        for (int i = 0; i < entries.Count; ++i)
        {
            data[i] = new EntryDisplayData
            {
                entry = entries[i],
                currentIndex = i,
                entryId = i - 1,
                tweenStartPos = Vector3.zero
            };
        }

        // The panel stays hidden until Activate is called.
        this.Deactivate();

        GameMode.onChangeHUD += OnChangeHUD;
        SpeedRunProgression.onProgressionChanged += OnProgressionChanged;
        SpeedRunProgression.onProgressionReset += OnProgressionReset;
        Singletons.levelManager.onLevelEnd_BlackFade += OnLevelEnd;
        Singletons.levelManager.onLevelLoaded += OnLevelLoaded;
        // Also runs the level-load handling once save data is ready, covering the scene that is
        // already loaded.
        Singletons.saveGame.WaitUntilLoaded(OnLevelLoaded);
    }

    void OnDestroy()
    {
        // Cancels the pending advance and any scroll tween so their callbacks do not touch rows
        // after destruction.
        this.tweenDelayTimer.SafeCancel();

        if (tweenId >= 0)
        {
            Tween.Stop(tweenId);
            tweenId = -1;
        }

        GameMode.onChangeHUD -= OnChangeHUD;
        SpeedRunProgression.onProgressionChanged -= OnProgressionChanged;
        SpeedRunProgression.onProgressionReset -= OnProgressionReset;

        if (Singletons.levelManager != null)
        {
            Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelEnd;
            Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
        }
    }

    /// <summary>
    /// These subscriptions follow visibility, so run events and timer updates are ignored while the
    /// panel is hidden.
    /// </summary>
    void OnEnable()
    {
        GameMode.onGlobalRunStarted += OnGlobalSpeedRunStarted;
        GameMode.onSpeedRunFinished += OnSpeedRunLevelFinished;
        GameMode.onGlobalRunFinished += OnGlobalSpeedRunFinished;
        Singletons.gameUpdate.onUpdate += UpdateTimer;
    }

    void OnDisable()
    {
        GameMode.onGlobalRunStarted -= OnGlobalSpeedRunStarted;
        GameMode.onSpeedRunFinished -= OnSpeedRunLevelFinished;
        GameMode.onGlobalRunFinished -= OnGlobalSpeedRunFinished;
        if (Singletons.gameUpdate != null)
        {
            Singletons.gameUpdate.onUpdate -= UpdateTimer;
        }
    }
    #endregion MONOBEHAVIOUR

    internal void ScrollEntries()
    {
        NextEntry(true);
    }

    #region ACCESSORS
    public void Activate()
    {
        // With the detailed HUD turned off, the panel hides and the default timer is shown
        // instead.
        if (!Singletons.gameMode.useDetailedHUD)
        {
            Deactivate();
            Singletons.hud.ShowTimer("DEFAULT");
            return;
        }

        // An already visible panel is left as is, so the rival is fetched only when the panel goes
        // from hidden to shown.
        if (this.gameObject.activeSelf)
        {
            return;
        }

        // Everything else waits for save data, because the level count and rival ghosts come from
        // it.
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
            numEntries = Singletons.speedRunProgression.GetNumSpeedRunStoryLevels();
            // With fewer than two story levels the list cannot work, so the detailed HUD is
            // switched off globally and the default timer is used.
            if (numEntries < 2)
            {
                Deactivate();
                Singletons.gameMode.useDetailedHUD = false;
                Singletons.hud.ShowTimer("DEFAULT");
                return;
            }

            GhostCollection ghost;
            // Without a rival the wrapper holds null. GetResultForLevel then finds no valid rival
            // time and reports Initial.
            if (!GhostReplaysManager.GetRivalsForFullSpeedRun(out ghost))
            {
                ghost = null;
            }

            // True only when the main user is valid, the ghost has data, and both UIDs match.
            bool ghostIsSelf = CrossPlatformUser.MainUser.IsValidSafe() && ghost != null && ghost.HasValidData()
                && UserNameUtilities.IsSameUID(ghost.GetUserUID(), CrossPlatformUser.MainUser.GetUID());

            this.rival = new GhostDataWrapper(ghost, ghostIsSelf);

            if (currentEntryId < 0)
            {
                currentEntryId = 0;
            }

            // Activated before the progression handlers, because they write text only when
            // isActiveAndEnabled. This also runs OnEnable, which subscribes to run events.
            this.gameObject.SetActive(true);

            // Ok to have no progression object at the menu
            if (Singletons.speedRunProgression != null)
            {
                OnProgressionChanged(Singletons.speedRunProgression);
            }
            else
            {
                // OnProgressionReset never reads its argument, so passing null here is harmless.
                OnProgressionReset(Singletons.speedRunProgression);
            }

            if (opponentDisplay != null)
            {
                opponentDisplay.UpdateDisplay(rival);
            }
        });
    }

    public void Deactivate()
    {
        this.gameObject.SetActive(false);
    }
    #endregion ACCESSORS

    #region MESSAGE HANDLERS
    private void OnLevelLoaded()
    {
        if (Singletons.startup.isMenuScene)
        {
            // Back at the menu the list returns to its initial slot-based ids and the panel hides.
            currentEntryId = 0;
            timeAtLevelStart = 0.0f;
            ResetAllEntryIds();
            Deactivate();
        }
        else
        {
            if (Singletons.gameMode.isSingleLevel)
            {
                timeAtLevelStart = 0.0f;
            }
            else
            {
                // In a full run, the time already spent in earlier levels becomes the timer's
                // base.
                timeAtLevelStart = Singletons.speedRunProgression.GetCurrentGlobalRunTime(false);
            }

            if (Singletons.gameMode.isSpeedRun)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        }

        if (goToNextOnLevelLoaded)
        {
            goToNextOnLevelLoaded = false;

            if (this.gameObject.activeSelf)
            {
                tweenDelayTimer.StartAutoTimer(tweenDelay, () =>
                {
                    // Scrolls only while currentEntryId is past the first level and before the
                    // last. With 10 story levels, ids 1 to 8 scroll, while 0 and 9 update their
                    // rows in place.
                    NextEntry(currentEntryId > 0 && currentEntryId < Singletons.speedRunProgression.GetNumSpeedRunStoryLevels() - 1);
                });
            }
        }
    }

    private void OnLevelEnd()
    {
        Deactivate();
    }

    void OnChangeHUD(bool isDetailedHUD)
    {
        if (isDetailedHUD)
        {
            if (Singletons.gameMode.isSpeedRun && !Singletons.startup.isMenuScene)
            {
                this.Activate();
            }
        }
        else
        {
            Deactivate();
        }
    }

    private void UpdateTimer(float deltaTime)
    {
        // Skipped until save data is ready, since progression and level lookups depend on it.
        if (!Singletons.saveGame.isReady)
        {
            return;
        }

        if (timer != null)
        {
            // The main timer shows total run time: the base from earlier levels plus the current
            // level's running time.
            timer.text = (timeAtLevelStart + Singletons.gameMode.currentRunTime).FormatMs();
        }

        if (currentEntryId >= 0)
        {
            int id = GetUIDisplayListIndexByEntry(currentEntryId);
            LevelConfigData level = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndex(currentEntryId);
            if (id >= 0 && level != null)
            {
                data[id].entry.currentTime.text = Singletons.gameMode.currentRunTime.FormatMs();
                // Without a rival time, both rivalTime and delta become -1, so the label gets the
                // incomplete color.
                float rivalTime = (rival != null && rival.HasValidDataForLevel(level.Level())) ? rival.GetCompletionTimeForLevel(level.Level()) : -1;
                float delta = rivalTime > 0.0f ? Singletons.gameMode.currentRunTime - rivalTime : -1;
                // With a rival time of 30 and a threshold of 2: at 33 the delta is 3 (low score),
                // at 31 it is 1 (close score), and at 25 it is -5 (incomplete color, since the
                // player is ahead).
                if (delta > closeTimeThreshold)
                {
                    data[id].entry.currentTime.SetColor(colors.lowScore);
                }
                else if (delta >= 0.0f)
                {
                    data[id].entry.currentTime.SetColor(colors.closeScore);
                }
                else
                {
                    data[id].entry.currentTime.SetColor(colors.incomplete);
                }
            }
        }
    }

    void OnGlobalSpeedRunStarted()
    {
        currentEntryId = 0;
        OnProgressionReset(Singletons.speedRunProgression);

        int first, last;
        // A window of one entry or fewer cannot be shown, so the panel hides.
        if (!GetEntryIndicesToDisplay(out first, out last))
        {
            Deactivate();
            return;
        }

        for (int i = 0; i < data.Length; ++i)
        {
            // Rows whose entryId lies inside the window show their labels. Spare rows outside it
            // are filled but hidden.
            bool isActiveEntry = data[i].entryId >= first && data[i].entryId <= last;
            UpdateEntryDisplay(i, data[i].entryId, isActiveEntry);
        }

        timeAtLevelStart = Singletons.speedRunProgression.GetCurrentGlobalRunTime(false);
    }

    void OnSpeedRunLevelFinished(ELevel level, float current, float best)
    {
        // Only sets a flag. OnLevelLoaded performs the advance after tweenDelay.
        goToNextOnLevelLoaded = true;
    }

    void OnGlobalSpeedRunFinished(float current, float best)
    {
        currentEntryId = 0;
    }

    void PrepareUIElementsForTween()
    {
        for (int i = 0; i < data.Length; ++i)
        {
            // Start positions are captured after the recycled row has been moved to the opposite
            // edge, so the tween carries it into place along with the others.
            data[i].tweenStartPos = data[i].entry.transform.position;
        }
    }

    void OnTweenUpdate(AbstractTween tween)
    {
        // The cast relies on the tween having been started with StartTween and float endpoints in
        // ScrollDownIfAppropriate.
        FloatTween ftween = (FloatTween)tween;

        for (int i = 0; i < data.Length; ++i)
        {
            Vector3 pos = data[i].tweenStartPos;
            // Every row is offset from its own start position by the same tween value, which keeps
            // the rows evenly spaced.
            pos.y += ftween.value;
            data[i].entry.transform.position = pos;
        }
    }

    void OnTweenComplete(AbstractTween tween)
    {
        tweenId = -1;

        // After a scroll, the rows in the top and bottom slots are the spares, so they are
        // refreshed as inactive to hide their labels.
        int f = GetUIDisplayListIndex(0);
        int l = GetUIDisplayListIndex(data.Length - 1);

        UpdateEntryDisplay(f, data[f].entryId, false);
        UpdateEntryDisplay(l, data[l].entryId, false);
    }

    private void OnProgressionReset(SpeedRunProgression obj)
    {
        if (this.isActiveAndEnabled && fullRunCompletionPct != null)
        {
            fullRunCompletionPct.text = DEFAULT_PCT_TEXT;
        }

        ResetAllEntryIds();
    }

    private void OnProgressionChanged(SpeedRunProgression obj)
    {
        if (this.isActiveAndEnabled && fullRunCompletionPct != null)
        {
            // The progression is a fraction that is scaled to a percentage and rounded with no
            // decimals, so 0.456 becomes "46%".
            fullRunCompletionPct.text = (obj.GetRunProgressionPercentage() * 100.0f).ToString("N0") + "%";
        }
    }
    #endregion MESSAGE HANDLERS

    #region HELPERS
    void ResetAllEntryIds()
    {
        for (int i = 0; i < data.Length; ++i)
        {
            // Restores the initial mapping, where slot 0 holds -1 and each lower slot holds the
            // next level index.
            data[i].entryId = data[i].currentIndex - 1;
        }
    }

    /// <summary>
    /// Computes the visible range of level indices, which spans data.Length - 2 entries and lags
    /// currentEntryId by one level so the previous level stays visible.
    /// </summary>
    bool GetEntryIndicesToDisplay(out int firstId, out int lastId)
    {
        // With 7 rows, num is 4. If currentEntryId is 6 and there are 10 levels, lastId is min(5 +
        // 4, 9) = 9 and firstId is 5. If currentEntryId is 0, the range is 0 to 4.
        int num = data.Length - 3;

        lastId = Mathf.Min(Mathf.Max(currentEntryId - 1, 0) + num, numEntries - 1);
        firstId = Mathf.Max(lastId - num, 0);

        // False when the range holds one level or fewer. For example, numEntries of 1 gives 0 and
        // 0.
        return lastId > firstId;
    }

    /// <summary>
    /// Finds the array index of the row sitting in a given slot, or -1.
    /// </summary>
    int GetUIDisplayListIndex(int originalIndex)
    {
        for (int i = 0; i < data.Length; ++i)
        {
            if (data[i].currentIndex == originalIndex)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds the array index of the row showing a given level, or -1 if no row shows it.
    /// </summary>
    int GetUIDisplayListIndexByEntry(int entryId)
    {
        for (int i = 0; i < data.Length; ++i)
        {
            if (data[i].entryId == entryId)
            {
                return i;
            }
        }

        return -1;
    }

    void NextEntry(bool scroll)
    {
        // The old row and window are captured before the increment so both can be compared and
        // redrawn afterwards.
        int oldLevelIndex = GetUIDisplayListIndexByEntry(currentEntryId);

        int oldFirst, oldLast;
        if (!GetEntryIndicesToDisplay(out oldFirst, out oldLast))
        {
            return;
        }

        currentEntryId++;

        int first, last;
        if (!GetEntryIndicesToDisplay(out first, out last))
        {
            // If the new window cannot be shown, currentEntryId is restored and nothing is
            // redrawn.
            currentEntryId--;
            return;
        }

        int levelIndex = GetUIDisplayListIndexByEntry(currentEntryId);

        if (oldLevelIndex >= 0)
        {
            // The level just left is redrawn as completed, since its id is now below
            // currentEntryId.
            UpdateEntryDisplay(oldLevelIndex, currentEntryId - 1, true);
        }

        if (levelIndex >= 0)
        {
            UpdateEntryDisplay(levelIndex, currentEntryId, true);
        }

        if (scroll)
        {
            ScrollDownIfAppropriate(first, last, oldFirst, oldLast);
        }
    }

    void ScrollDownIfAppropriate(int first, int last, int oldFirst, int oldLast)
    {
        // Rows move only when the visible window actually changes. Otherwise the row updates above
        // are enough.
        if (oldFirst != first || oldLast != last)
        {
            if (tweenId >= 0)
            {
                Tween.Stop(tweenId);
                tweenId = -1;
            }

            int fuiIndex = GetUIDisplayListIndex(0);
            int luiIndex = GetUIDisplayListIndex(data.Length - 1);

            // The window moved toward earlier levels. The bottom spare becomes the new spare above
            // the top, and the list slides down.
            if (oldFirst > first || oldLast > last)
            {
                UpdateEntryDisplay(fuiIndex, first, true);
                UpdateEntryDisplay(luiIndex, first - 1, false);

                // The bottom row is placed one row height above the current top row before the
                // tween starts.
                Vector3 pos = data[fuiIndex].entry.transform.position;
                pos.y += heightBetweenEntries;
                data[luiIndex].entry.transform.position = pos;

                for (int i = 0; i < data.Length; ++i)
                {
                    // Each slot shifts down by one. The row that wraps past the end goes to slot 0
                    // and takes an id one below the smallest id any row holds.
                    if (++data[i].currentIndex >= data.Length)
                    {
                        data[i].currentIndex = 0;
                        int f = currentEntryId;
                        for (int j = 0; j < data.Length; ++j)
                        {
                            if (data[j].entryId < f)
                            {
                                f = data[j].entryId;
                            }
                        }
                        data[i].entryId = f - 1;
                    }
                }

                PrepareUIElementsForTween();

                // The tween runs from 0 to minus one row height, so all rows slide down into their
                // new slots.
                tweenId = Tween.StartTween(TweenFunctions.QuadEaseOut, OnTweenUpdate, 0.0f, -heightBetweenEntries, tweenScrollTime, OnTweenComplete);
            }
            else
            {
                // The window moved toward later levels. For example, last going from 8 to 9 fills
                // the bottom spare with level 9 and hides the top row, which then becomes the new
                // bottom spare.
                UpdateEntryDisplay(luiIndex, last, true);
                UpdateEntryDisplay(fuiIndex, last + 1, false);

                Vector3 pos = data[luiIndex].entry.transform.position;
                // The top row is placed one row height below the current bottom row.
                pos.y -= heightBetweenEntries;
                data[fuiIndex].entry.transform.position = pos;

                for (int i = 0; i < data.Length; ++i)
                {
                    // Each slot shifts up by one. The row that wraps below 0 goes to the last slot
                    // and takes an id one above the largest id any row holds.
                    if (--data[i].currentIndex < 0)
                    {
                        data[i].currentIndex = data.Length - 1;
                        int l = currentEntryId;
                        for (int j = 0; j < data.Length; ++j)
                        {
                            if (data[j].entryId > l)
                            {
                                l = data[j].entryId;
                            }
                        }
                        data[i].entryId = l + 1;
                    }
                }

                PrepareUIElementsForTween();

                // The tween runs from 0 to plus one row height, so all rows slide up.
                tweenId = Tween.StartTween(TweenFunctions.QuadEaseOut, OnTweenUpdate, 0.0f, heightBetweenEntries, tweenScrollTime, OnTweenComplete);
            }
        }
    }

    void UpdateEntryDisplay(int indexInUIDisplayList, int entryId, bool isActive)
    {
        // The id is stored even when it is negative or has no level, so slot and id lookups stay
        // consistent for spare rows.
        data[indexInUIDisplayList].entryId = entryId;

        if (entryId < 0)
        {
            return;
        }

        var level = Singletons.speedRunProgression.GetSpeedRunStoryLevelAtIndex(entryId);
        if (level == null)
        {
            return;
        }

        float current;
        float best;
        float delta;
        ESpeedRunResult result = GetResultForLevel(
            level.Level(),
            out current, out best, out delta);

        if (data[indexInUIDisplayList].entry.marker != null)
        {
            // The marker shows only for active rows at or before the current level. Future levels
            // show no marker.
            data[indexInUIDisplayList].entry.marker.gameObject.SetActive(isActive && entryId <= currentEntryId);
            if (isActive)
            {
                // The current level gets the incomplete marker. Finished levels get the high-score
                // marker when the result is Initial or Best, and otherwise the complete marker in
                // the close or low color.
                if (entryId >= currentEntryId)
                {
                    data[indexInUIDisplayList].entry.marker.sprite = markerIncomplete;
                    data[indexInUIDisplayList].entry.marker.color = colors.incomplete.defaultColor;
                }
                else if (result == ESpeedRunResult.Initial || result == ESpeedRunResult.Best)
                {
                    data[indexInUIDisplayList].entry.marker.sprite = markerNewHighscore;
                    data[indexInUIDisplayList].entry.marker.color = colors.highScore.defaultColor;
                }
                else
                {
                    data[indexInUIDisplayList].entry.marker.sprite = markerComplete;
                    data[indexInUIDisplayList].entry.marker.color = result == ESpeedRunResult.Close ? colors.closeScore.defaultColor : colors.lowScore.defaultColor;
                }
            }
        }
        if (data[indexInUIDisplayList].entry.deltaTime != null)
        {
            data[indexInUIDisplayList].entry.deltaTime.gameObject.SetActive(isActive);
            if (isActive)
            {
                // No delta is shown for the current level, for future levels, or when there is
                // nothing to compare against (Initial).
                if (entryId >= currentEntryId || result == ESpeedRunResult.Initial)
                {
                    data[indexInUIDisplayList].entry.deltaTime.text = string.Empty;
                    data[indexInUIDisplayList].entry.deltaTime.SetColor(colors.incomplete);
                }
                else
                {
                    data[indexInUIDisplayList].entry.deltaTime.text = delta.FormatMs(false, true);

                    if (result == ESpeedRunResult.Best)
                    {
                        data[indexInUIDisplayList].entry.deltaTime.SetColor(colors.highScore);
                    }
                    else if (result == ESpeedRunResult.Close)
                    {
                        data[indexInUIDisplayList].entry.deltaTime.SetColor(colors.closeScore);
                    }
                    else
                    {
                        data[indexInUIDisplayList].entry.deltaTime.SetColor(colors.lowScore);
                    }
                }
            }
        }

        if (data[indexInUIDisplayList].entry.currentTime != null)
        {
            data[indexInUIDisplayList].entry.currentTime.gameObject.SetActive(isActive);
            if (isActive)
            {
                // The current time stays empty for the current level, for future levels, and for
                // levels with no recorded time.
                if (entryId >= currentEntryId || current <= 0)
                {
                    data[indexInUIDisplayList].entry.currentTime.text = string.Empty;
                    data[indexInUIDisplayList].entry.currentTime.SetColor(colors.incomplete);
                }
                else
                {
                    data[indexInUIDisplayList].entry.currentTime.text = current.FormatMs();
                    if (result == ESpeedRunResult.Initial || result == ESpeedRunResult.Best)
                    {
                        data[indexInUIDisplayList].entry.currentTime.SetColor(colors.highScore);
                    }
                    else if (result == ESpeedRunResult.Close)
                    {
                        data[indexInUIDisplayList].entry.currentTime.SetColor(colors.closeScore);
                    }
                    else
                    {
                        data[indexInUIDisplayList].entry.currentTime.SetColor(colors.lowScore);
                    }
                }
            }
        }

        if (data[indexInUIDisplayList].entry.bestTime != null)
        {
            data[indexInUIDisplayList].entry.bestTime.gameObject.SetActive(isActive);
            if (isActive)
            {
                // Shows the rival's time, or zero when no rival time exists.
                data[indexInUIDisplayList].entry.bestTime.text = best.FormatMs();
                data[indexInUIDisplayList].entry.bestTime.SetColor(colors.incomplete);
            }
        }
    }

    /// <summary>
    /// Convenience overload that discards the times and delta.
    /// </summary>
    ESpeedRunResult GetResultForLevel(ELevel level)
    {
        float c;
        float b;
        float d;
        return GetResultForLevel(level, out c, out b, out d);
    }

    /// <summary>
    /// With a threshold of 2 and a rival time of 30: a current time of 31.5 gives a delta of 1.5
    /// (Close), 33 gives 3 (Failed), and 28 gives -2 (Best). A missing time on either side gives
    /// Initial with a delta of 0.
    /// </summary>
    ESpeedRunResult GetResultForLevel(ELevel level, out float current, out float best, out float delta)
    {
        current = Singletons.speedRunProgression.GetCurrentGlobalRunTimeForLevel(level);
        best = (rival != null && rival.HasValidDataForLevel(level)) ? rival.GetCompletionTimeForLevel(level) : 0;

        if (best.IsApproxOrLess(0))
        {
            delta = 0.0f;
            return ESpeedRunResult.Initial;
        }

        if (current.IsApproxOrLess(0))
        {
            delta = 0.0f;
            return ESpeedRunResult.Initial;
        }

        delta = current - best;

        // Approximate comparisons make a tie with the rival count as Close rather than Best.
        if (delta.IsApproxOrMore(0))
        {
            if (delta.IsApproxOrLess(closeTimeThreshold))
            {
                return ESpeedRunResult.Close;
            }
            else
            {
                return ESpeedRunResult.Failed;
            }
        }

        return ESpeedRunResult.Best;
    }
    #endregion HELPERS
}
