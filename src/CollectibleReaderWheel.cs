using UnityEngine;
using System;
using System.Collections.Generic;
using BishopAssetUtils;


/// <summary>
/// Rotating Object that can display a set of lore collectibles.
/// It's currently user to display the player's lore collectibles in the well of the mute
/// </summary>
public class CollectibleReaderWheel : CogDoor
{
    #region Constants
    const string LOC_ACT = "Generic_Act";
    const string LOC_COLLECTIBLE_LOCKED = "Collectible_Locked";
    
    const string ACT_TAG = "{act}";
    const string LEVEL_TAG = "{level}";
    #endregion
    
    [Header("Text")]
    public bool isCollectiveReader = true;
    public float textFadeTime = .33f;
    public float textDelayAfterTween;
    public ScrollingText loreText;

    // Collectible-specific parameters
    [Header("Collectibles")]
    public ELevel[] levels = new ELevel[0];
    List<StoryData.CollectibleData> collectiblesData;
    List<CollectibleLevelDisplay> loreCollectibles;
    public Transform firstSocket;
    public Transform center;
    public Transform readerHand;
    public CollisionProxy activateOrbsTrigger;

    // Utility
    float angleBetweenCollectibles;
    int selection;
    bool isFadeOut;
    float currentFadeTime;

    // Main fade (i.e. non collective reader fade)
    AsyncOperation fadeOp;
    TimerWrapper updateSelectionTimer;

    // Sharing this operation because we don't want the UI to fight over who wins the flash
    private static AsyncOperation s_CollectiveFadeOp;
    private static CollectibleReaderWheel s_Caller;
    private static ScrollingText s_FadeText;
    private static float s_FadeTime;
    private static float s_CurrentFadeTime;
    private static bool s_IsFadeOut;

    protected override void Awake()
    {
        base.Awake();
        fadeOp = new AsyncOperation(null, UpdateTextFade, FinishFadeOp);

        // Shared if not exists
        if (s_CollectiveFadeOp == null)
        {
            s_CollectiveFadeOp = new AsyncOperation(null, UpdateCollectiveFade, FinishCollectiveFadeOp);
        }

        updateSelectionTimer = new TimerWrapper();
    }

    protected override void Start()
    {
        base.Start();
        RefreshCollectibles();

        if (activateOrbsTrigger != null)
        {
            activateOrbsTrigger.onTriggerEnter2D += ActivateUnlockedCollectibles;
        }
    }

    protected override void OnDestroy()
    {
        fadeOp.SafeCancel();

        // Only the reader that started the shared fade cancels it, so destroying another reader
        // leaves a fade that is still running alone.
        if (s_Caller == this)
        {
            s_CollectiveFadeOp.SafeCancel();
        }

        if (activateOrbsTrigger != null)
        {
            activateOrbsTrigger.onTriggerEnter2D -= ActivateUnlockedCollectibles;
        }

        base.OnDestroy();
    }

    // Fancy stuff to do when movement state changes
    public override void SnapStarted()
    {
        base.SnapStarted();

        // Hide the text
        FadeOutText();
        ActivateUnlockedCollectibles();
    }

    public override void Snapped()
    {
        base.Snapped();
        // Refresh cached selection because spins can cause rotation changes when no relative movement is applied,
        // e.g. pause, unpause after this well is spun to snap an object
        RefreshSelection();

        // Display collectible again
        FadeInText();
    }

    protected override void UnSnap()
    {
        base.UnSnap();
    }

    protected override void OnSpin(bool isClockwise)
    {
        base.OnSpin(isClockwise);

        // Hide the text
        FadeOutText();

        // The selection is read only after the rotation tween plus the text delay have finished,
        // so the closest orb is measured at its resting place.
        updateSelectionTimer.StartAutoTimer(rotationTweenDuration + textDelayAfterTween, OnSpinTweenCompleted);
    }

    private void OnSpinTweenCompleted()
    {
        // Refresh with a final update
        RefreshSelection();

        // Display collectible again
        FadeInText();
    }

    public void RefreshCollectibles()
    {
        // Sanity fail safe
        if (doors.Length < 1 || doors[0].door == null)
        {
            return;
        }

        if (collectiblesData != null)
        {
            collectiblesData.Clear();
        }

        for (int i = 0; i < levels.Length; i++)
        {
            // The list is passed by ref, so on the first call it is created there. After that it
            // is cleared and refilled.
            StoryData.GetCollectiblesCumulative(levels[i], ref    collectiblesData);
        }

        // remove non-lore collectibles from list
        collectiblesData.RemoveAll(c => c.type != ECollectibleType.Lore || string.IsNullOrEmpty(c.lore));

        // sort based on assigned level and then id to ensure consistent ordering
        collectiblesData.Sort((StoryData.CollectibleData c0, StoryData.CollectibleData c1) =>
        {
            // Ordered by assigned level, then by id, so orb positions stay the same between
            // refreshes.
            return c0.assignedLevel == c1.assignedLevel ? c0.id - c1.id : (int)c0.assignedLevel - (int)c1.assignedLevel;
        });

        // For example, 8 lore entries give 45 degrees between orbs. With none, this division gives
        // infinity.
        angleBetweenCollectibles = 360f / collectiblesData.Count;

        // Fix rotations per spin since we're showing a variable number of lore elements
        float defaultWorldRotationPerSpin = LightfallUtilities.ClampAngle180(GetAverageRotationPerSpin());
        float baseCogRotationPerSpin = LightfallUtilities.ClampAngle180(cogRotationPerSpin);
        // The cog keeps its old ratio to the door rotation. For example, a cog at 30 and a door at
        // 60 give 0.5, so with 45 degree spacing the cog turns 22.5.
        float cogRatio = baseCogRotationPerSpin / defaultWorldRotationPerSpin;

        defaultWorldRotationPerSpin = Mathf.Sign(defaultWorldRotationPerSpin) * angleBetweenCollectibles;

        cogRotationPerSpin = cogRatio * defaultWorldRotationPerSpin;

        for (int d = 0; d < doors.Length; d++)
        {
            doors[d].doLimitRotation = false; // for now no collectibles will break on spin so we don't limit the related cog
            doors[d].rotationPerSpin = defaultWorldRotationPerSpin;
        }

        if (loreCollectibles == null)
        {
            loreCollectibles = new List<CollectibleLevelDisplay>();
        }

        for (int i = 0; i < collectiblesData.Count; i++)
        {
            // Displays are reused by index. Extra orbs are created only when more entries are
            // needed, and surplus orbs from an earlier, longer list stay in place.
            if (i >= loreCollectibles.Count)
            {
                loreCollectibles.Add(new CollectibleLevelDisplay(collectiblesData[i].id, GameObject.Instantiate(StoryData.GetStoryData().orbCollectiblePrefab, doors[0].door.transform), autoRefresh: true));
            }
            else if (loreCollectibles[i].id != collectiblesData[i].id)
            {
                var old = loreCollectibles[i];
                loreCollectibles[i] = new CollectibleLevelDisplay(collectiblesData[i].id, old.obj, autoRefresh: true);
            }

            // Always set transforms because we can have collectibles get disabled and enabled
            loreCollectibles[i].obj.transform.position = firstSocket.position;
            loreCollectibles[i].obj.transform.rotation = firstSocket.rotation;
            float rotationOffset = -angleBetweenCollectibles * i;
            // Each orb starts at the first socket and is rotated i steps clockwise around the
            // center.
            loreCollectibles[i].obj.transform.RotateAround(center.position, Vector3.forward, rotationOffset);
        }

        RefreshSelection();
    }

    public void RefreshSelection()
    {
        // find the collectible that is closest (2D distance, ignoring Z) to the hand
        selection = -1;
        float selectedDistance = float.MaxValue;
        for (int i = 0; i < loreCollectibles.Count; i++)
        {
            var dist = LightfallUtilities.SqDistanceXY(loreCollectibles[i].obj.transform.position, readerHand.position);
            if (dist < selectedDistance)
            {
                selectedDistance = dist;
                selection = i;
            }
        }

        // With no orbs, the selection defaults to 0 and no text is set.
        if (selection < 0)
        {
            selection = 0;
            return;
        }

        // Now we have distance, we should only print if we have one to move on 
        if (isSnapped)
        {
            // Refresh string
            if (loreText != null && loreText.toScroll != null && selection >= 0 && selection < collectiblesData.Count)
            {
                // Unlocked entries show their lore. Locked ones show a localized hint where {act}
                // and {level} are replaced with the act and level name.
                if (Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(collectiblesData[selection].id))
                {
                    loreText.SetText(collectiblesData[selection].lore, false, "Font_UI-Text");
                }
                else
                {
                    var data = ELevelsMap.GetData(collectiblesData[selection].assignedLevel);

                    // Get act, dynamically
                    int act = data.Act();

                    string text;

                    if (data != null && act >= 0)
                    {
                        text = LocalizationUtils.LocalizeString(LOC_COLLECTIBLE_LOCKED);
                        text = text.Replace(ACT_TAG, LocalizationUtils.LocalizeString(LOC_ACT) + " " + act).Replace(LEVEL_TAG, LocalizationUtils.LocalizeString(data.FriendlyName()));
                    }
                    else
                    {
                        text = string.Empty;
                    }

                    loreText.SetText(text, true, "Font_UI-Text");
                }
            }
        }
    }

    private void ActivateUnlockedCollectibles(Collider2D col)
    {
        if (col.CompareTag("Player"))
        {
            ActivateUnlockedCollectibles();
        }
    }

    public void ActivateUnlockedCollectibles()
    {
        // there could be newly-unlocked collectibles in the level since we last opened the menu (used to be linked to launching this script itself)
        for (int i = 0; i < loreCollectibles.Count; i++)
        {
            // Plays the activation anim if unlocked
            loreCollectibles[i].PlayActivationAnimIfUnlocked();
        }
    }

    // Shared operation
    static bool UpdateCollectiveFade(float deltaTime)
    {
        if (s_FadeText == null || s_FadeText.toScroll == null)
        {
            return true;
        }

        if (LightfallUtilities.IsApproxOrLess(s_FadeTime, 0f))
        {
            var colour = s_FadeText.toScroll.color;
            colour.a = s_IsFadeOut ? 0f : 1f;
            s_FadeText.toScroll.color = colour;
            return true;
        }

        s_CurrentFadeTime += deltaTime;

        // finished?
        if (LightfallUtilities.IsApproxOrMore(s_CurrentFadeTime, s_FadeTime))
        {
            var colour = s_FadeText.toScroll.color;
            colour.a = s_IsFadeOut ? 0f : 1f;
            s_FadeText.toScroll.color = colour;
            return true;
        }

        //// update colour
        var _colour = s_FadeText.toScroll.color;
        float ratio = s_CurrentFadeTime / s_FadeTime;
        // The clamps make alpha change in only one direction. A fade started partway through never
        // brightens during a fade-out or dims during a fade-in.
        _colour.a = s_IsFadeOut ? Mathf.Clamp(1f - ratio, 0f, _colour.a) : Mathf.Clamp(ratio, _colour.a, 1f);
        s_FadeText.toScroll.color = _colour;

        return false;
    }

    static bool FinishCollectiveFadeOp(bool wasCanceled)
    {
        if (wasCanceled)
        {
            return false;
        }
        // check for text update
        // update scroll state if needed
        if (s_FadeText != null)
        {
            s_FadeText.BeginScrollingFromTopAfterRefreshingIfNeeded();
        }

        return true;
    }

    // Functionality for non-shared fade op
    private bool UpdateTextFade(float deltaTime)
    {
        if (loreText == null || loreText.toScroll == null)
        {
            return true;
        }

        // A fade time of zero or less snaps the alpha at once, and the ratio never divides by
        // zero.
        if (LightfallUtilities.IsApproxOrLess(textFadeTime, 0f))
        {
            var colour = loreText.toScroll.color;
            colour.a = isFadeOut ? 0f : 1f;
            loreText.toScroll.color = colour;
            return true;
        }

        currentFadeTime += deltaTime;

        // finished?
        if (LightfallUtilities.IsApproxOrMore(currentFadeTime, textFadeTime))
        {
            var colour = loreText.toScroll.color;
            colour.a = isFadeOut ? 0f : 1f;
            loreText.toScroll.color = colour;
            return true;
        }

        //// update colour
        var _colour = loreText.toScroll.color;
        float ratio = currentFadeTime / textFadeTime;
        // Unlike the shared fade, this one sets alpha from the ratio directly, so it jumps to
        // fully visible (or hidden) before easing.
        _colour.a = isFadeOut ? 1f - ratio : ratio;
        loreText.toScroll.color = _colour;

        return false;
    }

    private bool FinishFadeOp(bool wasCanceled)
    {
        if (wasCanceled)
        {
            return false;
        }

        // check for text update
        // update scroll state if needed
        if (loreText != null)
        {
            loreText.BeginScrollingFromTopAfterRefreshingIfNeeded();
        }
        return true;
    }

    private void FadeOutText()
    {
        FadeText(true);
    }

    private void FadeInText()
    {
        FadeText(false);
    }

    /// <summary>
    /// Scrolling is reset before every fade. The scroll restarts only when a fade finishes without
    /// being canceled.
    /// </summary>
    private void FadeText(bool isOut)
    {
        if (loreText != null)
        {
            loreText.ResetToTop();
            loreText.StopScrolling();
        }

        if (isCollectiveReader)
        {
            s_IsFadeOut = isOut;
            s_FadeTime = textFadeTime;
            s_CurrentFadeTime = 0f;
            s_FadeText = loreText;
            s_Caller = this;
            s_CollectiveFadeOp.SafeReset();
            s_CollectiveFadeOp.Run();
        }
        else
        {
            isFadeOut = isOut;
            currentFadeTime = 0f;
            fadeOp.SafeReset();
            fadeOp.Run();
        }
    }
    // end Main text fade operation members
}
