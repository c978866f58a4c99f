using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class that handles the vertical scrolling of a text
/// </summary>
/// <remarks>
/// <para>
/// Note that this class doesn't handle layout updating when the number of lines of the
/// text change. You'll need to do that yourself. If you need a class that monitors text changes and automatically
/// re-scrolls it to the top, see <see cref="ScrollingTextAutoResetOnChange"/>.
/// </para>
/// <para>
/// Also note that this class doesn't invoke <see cref="RefreshInternalData(bool)"/> by default, so calls to 
/// <see cref="ResetToTop(bool)"/>, <see cref="BeginScrollingFromTop(bool)"/>, and <see cref="BeginScrollingFromTopAfterRefreshingIfNeeded"/> 
/// may cause unwanted behaviour. Keep that in mind and invoke it when appropriate (like when changing the text release notes).
/// The easiest way to do this is through <see cref="SetText(string, bool, string)"/>.
/// </para>
/// </remarks>
public class ScrollingText : MonoBehaviour
{
    public Text toScroll;

    public Mask visibleArea;

    public float speed = 1.0f;

    public float startAndStopDelay = 5f;

    public bool scrollOnStart;

    private LightFallRect textBounds;
    private LightFallRect maskBounds;
    private float currentTime;
    private float currentPos;
    private float height;
    private int frameCount;
    private Action onRefreshDone;
    private bool canCancelRefresh;
    private Vector3? topPosition;
    private Vector3[] cornersBuffer;

    private TimerWrapper scrollDelay;

    public bool isScrolling { get; private set; }

    private void Awake()
    {
        canCancelRefresh = true;
        ResetInternalData();

        cornersBuffer = new Vector3[4];
        scrollDelay = new TimerWrapper();
    }

    private void Start()
    {
        if (scrollOnStart)
        {
            BeginScrollingFromTop(true);
        }
    }

    private void OnDestroy()
    {
        scrollDelay.SafeCancel();

        LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
        onRefreshDone = null;
        canCancelRefresh = true;
    }

    private void Update()
    {
        if (!isScrolling || scrollDelay.IsRunningSafe())
        {
            return;
        }

        // With text no taller than the mask there is nothing to scroll, so scrolling stops.
        if (height.IsApproxOrLess(0f))
        {
            isScrolling = false;
            return;
        }

        currentTime += Time.deltaTime;
        float step = speed * Time.deltaTime;
        currentPos += step;

        var position = toScroll.rectTransform.position;
        position.y += step;
        toScroll.rectTransform.position = position;

        // Once the text has moved by the full overflow height, it waits startAndStopDelay and then
        // restarts from the top.
        if (currentPos.IsApproxOrMore(height))
        {
            isScrolling = false;
            scrollDelay.StartAutoTimer(startAndStopDelay, BeginScrollingFromTop_Internal);
        }
    }

    /// <summary>
    /// A refresh started with canCancel false cannot be replaced; later requests only add their
    /// callbacks to the pending one.
    /// </summary>
    private void Refresh(bool canCancel, Action onFinished)
    {
        if (!canCancelRefresh)
        {
            onRefreshDone += onFinished;
            return;
        }

        canCancelRefresh = canCancel;
        onRefreshDone = onFinished;

        // Data from the mask should already be moved, as it has a parent that already scaled it 
        // or it's not moved at all.
        visibleArea.rectTransform.GetWorldCorners(cornersBuffer);
        maskBounds = new LightFallRect(cornersBuffer[0].ToVector2(), Vector2.zero);

        for (int i = 1; i < cornersBuffer.Length; ++i)
        {
            maskBounds.Encapsulate(cornersBuffer[i].ToVector2());
        }

        // The toScroll might not be fully placed by itself, so need to wait a frame.
        frameCount = 0;
        LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
        LateUpdater.onUpdate += OnRefreshTextBoundsAfterOneFrame;
    }

    private void OnRefreshTextBoundsAfterOneFrame(float dt)
    {
        // The bounds are read on the second late update, giving the text layout a frame to settle.
        if(++frameCount < 2)
        {
            return;
        }

        LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
        canCancelRefresh = true;

        toScroll.rectTransform.GetWorldCorners(cornersBuffer);
        textBounds = new LightFallRect(cornersBuffer[0].ToVector2(), Vector2.zero);

        for (int i = 1; i < cornersBuffer.Length; ++i)
        {
            textBounds.Encapsulate(cornersBuffer[i].ToVector2());
        }

        // Top position aligns the text's top edge with the mask's top edge.
        topPosition = toScroll.rectTransform.position + new Vector3(0f, maskBounds.top - textBounds.top);
        // Height is the overflow to scroll; for example a 300 tall text in a 200 tall mask gives
        // 100, and a shorter text gives 0.
        height = Mathf.Max(0f, textBounds.height - maskBounds.height);

        LightfallUtilities.SafeInvokeAndNull(ref onRefreshDone);
    }

    public void BeginScrollingFromTop(bool doRefreshInternalData = false)
    {
        // Without a refresh request, scrolling starts only if the top position is already known,
        // since ResetToTop_Internal needs it.
        if(doRefreshInternalData || topPosition.HasValue)
        {
            BeginScrollingFromTopAndRefresh_Internal(doRefreshInternalData);
        }
    }

    /// <summary>
    /// Begins the scrolling if the text internal data isn't valid, resetting it and refreshing them
    /// </summary>
    public void BeginScrollingFromTopAfterRefreshingIfNeeded()
    {
        BeginScrollingFromTopAndRefresh_Internal(!HasValidInternalData());
    }

    private void BeginScrollingFromTopAndRefresh_Internal(bool doRefresh)
    {
        scrollDelay.SafeCancel();
        isScrolling = false;

        if (doRefresh)
        {
            Refresh(canCancel: true, onFinished: BeginScrollingFromTop_Internal);
        }
        else
        {
            BeginScrollingFromTop_Internal();
        }
    }

    private void BeginScrollingFromTop_Internal()
    {
        currentTime = 0f;
        ResetToTop_Internal();
        BeginScrollingAfterDelay_Internal();
    }

    private void BeginScrollingAfterDelay_Internal()
    {
        scrollDelay.StartAutoTimer(startAndStopDelay, BeginScrollingFromCurrentPosition);
    }

    /// <summary>
    /// Starts scrolling from the current position
    /// </summary>
    public void BeginScrollingFromCurrentPosition()
    {
        isScrolling = true;
    }

    /// <summary>
    /// Stops scrolling and cancels all pending refreshes
    /// </summary>
    public void StopScrolling()
    {
        scrollDelay.SafeCancel();

        // A non-cancellable refresh keeps its pending callback even when scrolling is stopped.
        if (canCancelRefresh)
        {
            LateUpdater.onUpdate -= OnRefreshTextBoundsAfterOneFrame;
            onRefreshDone = null;
        }

        isScrolling = false;
    }

    /// <summary>
    /// Resets the scrolling to the top position
    /// </summary>
    public void ResetToTop(bool doAllowRefresh = true)
    {
        if (topPosition.HasValue)
        {
            ResetToTop_Internal();
        }
        else if (doAllowRefresh)
        {
            Refresh(canCancel: true, onFinished: ResetToTop_Internal);
        }
    }

    private void ResetToTop_Internal()
    {
        currentPos = 0f;
        toScroll.rectTransform.position = topPosition.Value;
    }

    /// <summary>
    /// Sets the scrolling text and resets internal data and scroll position. If the text is pre-
    /// localized (isTextPreLocalized equals true), local key is optional.
    /// </summary>
    public void SetText(string text,
                        bool isTextPreLocalized = false,
                        string fontLocKey = "Font_UI-Text")
    {
        // Data is cleared first so nothing reads stale bounds while the new text is laid out.
        ResetInternalData();

        if (!isTextPreLocalized && !string.IsNullOrEmpty(text))
        {
            LocalizationUtils.LocalizeText(ref toScroll, text, fontLocKey);
        }
        else
        {
            LocalizationUtils.LocalizeFont(ref toScroll, text, fontLocKey);
        }

        RefreshInternalData();
    }

    /// <summary>
    /// Returns if the text internal data is valid.
    /// </summary>
    public bool HasValidInternalData()
    {
        // Data is valid only with a known top and a positive overflow height.
        return topPosition.HasValue && !height.IsApproxOrLess(0f);
    }

    /// <summary>
    /// Resets the internal bounds data
    /// </summary>
    public void ResetInternalData()
    {
        height = 0f;
        topPosition = null;
    }

    /// <summary>
    /// Refreshes the internal data.
    /// </summary>
    /// <param name="doResetToTop">Sets the scroll position to the top if true. defaults to true.</param>
    public void RefreshInternalData(bool doResetToTop = true)
    {
        if (doResetToTop)
        {
            Refresh(canCancel: false, onFinished: ResetToTop_Internal);
        }
        else
        {
            Refresh(canCancel: false, onFinished: null);
        }
    }

    /// <summary>
    /// Refreshes the internal data if the data isn't valid.
    /// </summary>
    /// <param name="doResetToTop">Sets the scroll position to the top if true. Defaults to true</param>
    public void RefreshInternalDataIfNeeded(bool doResetToTop = true)
    {
        if (!HasValidInternalData())
        {
            RefreshInternalData(doResetToTop);
        }
    }
}
