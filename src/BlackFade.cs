/*
 * Fades a full-screen image between opaque and transparent over a chosen duration, using unscaled
 * time so fades still run while game time is paused. FadeToTransparent and FadeToOpaque record the
 * direction and duration. Update then steps the alpha each frame and clamps it. At the end it
 * clears the flag, passes that direction's pending callbacks to SafeInvokeAndNull and raises the
 * static onFadedOut or onFadedIn event. Reversing mid-fade fires the cancelled direction's
 * callbacks and event at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

// ReSharper disable once CheckNamespace
public class BlackFade : AbstractMenu
{
    #region [Events]

    public static event System.Action onFadedIn;
    public static event System.Action onFadedOut;

    #endregion

    public Image sprite;

    #region [Properties]

    public bool isFading
    {
        get
        {
            return isFadingToOptaque || isFadingToTransparent;
        }
    }

    public bool isOpaque { get; private set; }

    #endregion

    #region [Fields]

    private float fadingTime;
    private bool isFadingToTransparent;
    private bool isFadingToOptaque;
    private System.Action toOpaqueComplete;
    private System.Action toTransparantComplete;

    #endregion

    public bool autoFadeOnStart = true;

    #region [UnityMethods]

    protected override void Awake()
	{
        base.Awake();
		isOpaque = true;
	}

    protected override void Start()
    {
        base.Start();

        if (this.autoFadeOnStart && !isFadingToOptaque && !isFadingToTransparent)
        {
            FadeToTransparent();
        }
    }

	void Update()
	{
		if (!isFadingToOptaque && !isFadingToTransparent)
			return;

		var color = sprite.color;
		if (isFadingToTransparent)
		{
			// The rate is 1/fadingTime alpha per second, so a duration of 2 moves 0.5 per second.
			// A fade reversed halfway from alpha 0.5 therefore ends after 1 second rather than 2.
			color.a -= 1f/ fadingTime * Time.unscaledDeltaTime;
		}
		else
		{
			color.a += 1f / fadingTime * Time.unscaledDeltaTime;
		}

		// Make sure the alpha is within its limit
		if (color.a <= 0)
		{
			color.a = 0;
			// The image is hidden once fully clear, and both fade methods re-enable it before a
			// fade starts.
			sprite.gameObject.SetActive(false);
		}
		else if (color.a > 1)
		{
			color.a = 1;
			sprite.gameObject.SetActive(true);
		}

		sprite.color = color;

		if (isFadingToTransparent && LightfallUtilities.IsApproxOrLess(color.a, 0, 0.001f))
		{
			isFadingToTransparent = false;
			LightfallUtilities.SafeInvokeAndNull(ref toTransparantComplete);
			onFadedOut.SafeInvoke();
		}
		else if (isFadingToOptaque && LightfallUtilities.IsApproxOrMore(color.a, 1, 0.001f))
		{
			isFadingToOptaque = false;
			LightfallUtilities.SafeInvokeAndNull(ref toOpaqueComplete);
			onFadedIn.SafeInvoke();
		}
	}

	#endregion

	#region [Functions]

	public void FadeToTransparent(System.Action onComplete)
	{
		FadeToTransparent(1, onComplete);
	}

	public void FadeToTransparent(float duration = 1, System.Action onComplete = null)
	{
		if (isFadingToTransparent)
		{
			// Joining a fade already running in the same direction adds the callback, but the new
			// duration is ignored.
			toTransparantComplete += onComplete;
			return;
		}
		else if (isFadingToOptaque)
		{
			// Cancel up fading
			LightfallUtilities.SafeInvokeAndNull(ref toOpaqueComplete);
			onFadedIn.SafeInvoke();
		}
		else if (!isOpaque)
		{
			// Already transparent
			onComplete.SafeInvoke();
			return;
		}

		fadingTime = duration;
		// isOpaque is set to the target state when a fade starts, not when it ends, so the
		// "already" checks compare against the destination.
		isOpaque = false;
		isFadingToTransparent = true;
		toTransparantComplete += onComplete;

		isFadingToOptaque = false;
		toOpaqueComplete = null;

		sprite.gameObject.SetActive(true);
	}

	public void FadeToOpaque(System.Action onComplete)
	{
		FadeToOpaque(1, onComplete);
	}

	public void FadeToOpaque(float duration = 1, System.Action onComplete = null)
	{
		if (isFadingToOptaque)
		{
			toOpaqueComplete += onComplete;
			return;
		}
		else if (isFadingToTransparent)
		{
			// Cancel down fading
			LightfallUtilities.SafeInvokeAndNull(ref toTransparantComplete);
			onFadedOut.SafeInvoke();
		}
		else if (isOpaque)
		{
			// Already opaque
			onComplete.SafeInvoke();
			return;
		}

		fadingTime = duration;
		isOpaque = true;
		isFadingToTransparent = false;
		toTransparantComplete = null;

		isFadingToOptaque = true;
		toOpaqueComplete = onComplete;

		sprite.gameObject.SetActive(true);
	}
	#endregion
}
