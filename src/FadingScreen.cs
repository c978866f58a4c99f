using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// FadingScreen, all in one for fading.
/// </summary>
public class FadingScreen : AbstractMenu
{
	/// <summary>
	/// The parameters passed to the fading screen.
	/// </summary>
	[System.Serializable]
	public class FadingParams
	{
		/// <summary>
		/// The start fading color.
		/// </summary>
		public Color color;
		/// <summary>
		/// Whether to set the color on start.
		/// </summary>
		public bool setColor;
		/// <summary>
		/// Whteher to fade alpha
		/// </summary>
		public bool fadeColor;
		/// <summary>
		/// Whether to fade in, or out
		/// </summary>
		public bool isFadeIn;
		/// <summary>
		/// The duration of the fading.
		/// </summary>
		public float duration;
		/// <summary>
		/// The animator trigger.
		/// </summary>
		public string animTrigger;
		/// <summary>
		/// Whether go back to initial animation state or not.
		/// </summary>
		public bool goBackToInitialAnim;

		/// <summary>
		/// Set by Fade when a request is queued, so it can be replayed through the same path
		/// without being queued again. Cleared when the request is taken from the queue, so the
		/// same params object can be queued again later.
		/// </summary>
		internal bool isInQueue;

		public FadingParams(bool fadeColor = true, float duration = 1, bool isFadeIn = true, string animTrigger = null, bool goBackToInitialAnim = false) : this(Color.black, false, fadeColor, duration, isFadeIn, animTrigger, goBackToInitialAnim)
		{
			// Nothing to do.
		}

		public FadingParams(Color color, bool setColor = true, bool fadeColor = true, float duration = 1, bool isFadeIn = true, string animTrigger = null, bool goBackToInitialAnim = false)
		{
			this.color = color;
			this.setColor = setColor;
			this.duration = duration;
			this.isFadeIn = isFadeIn;
			this.fadeColor = fadeColor;
			this.animTrigger = animTrigger;
			this.goBackToInitialAnim = goBackToInitialAnim;

			this.isInQueue = false;
		}
	}

	/// <summary>
	/// Use this function to FadeIn/FadeOut the screen. This function will handle queuing of multiple fades.
	/// </summary>
	/// <param name="fade">Fading paramteres.</param>
	public void Fade(FadingParams fade)
	{
		if (fade == null)
			return;

		// A request that arrives while busy waits its turn. A request still waiting in the queue
		// falls through and replaces the running fade.
		if (isFading && !fade.isInQueue)
		{
			// Setting this fade in queue to true will stop recursion
			fade.isInQueue = true;
			this.queue.Enqueue(fade);

			return;
		}

		this.currentFade = fade;
		StartFading();
	}

	#region [Events]

	public static event System.Action<FadingScreen> onStartFading;
	public static event System.Action<FadingScreen> onFinishFading;

	#endregion

	#region [Fields]

	public UnityEngine.UI.Image[] images = new Image[0];
	private Animator cachedAnimator;
	private bool hasValidInitialState;
	private int initialState;
	private float currentFadeTime;
	private System.Collections.Generic.Queue<FadingParams> queue;

	#endregion

	#region [Properties]

	public bool isFading { get; private set; }
	public FadingParams currentFade { get; private set; }

	#endregion

	#region [Unity]

	protected override void Awake()
	{
		base.Awake();
		queue = new Queue<FadingParams>();
		cachedAnimator = this.GetComponentInHierarchy<Animator>();
	}

	public override void Init(object info)
	{
		base.Init(info);
		Fade(info as FadingParams);
	}

	protected override void Start()
	{
		base.Start();
		if (cachedAnimator != null)
		{
			hasValidInitialState = true;
			// The state on layer 0 at Start is kept so goBackToInitialAnim and trigger-less fades
			// can return to it.
			initialState = cachedAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
		}
	}

	protected override void OnDestroy()
	{
		isFading = false;
		base.OnDestroy();
	}

	void Update()
	{
		UpdateFade(Time.deltaTime);
	}

	#endregion

	#region [Private Methods]

	void StartFading()
	{
		// First enforce fading duration to be a sane value, if some how user enters a very small duration pass a min duration
		if (LightfallUtilities.IsApproxOrLess(currentFade.duration, 0, 0.001f))
		{
			currentFade.duration = .1f;
		}

		// Setup start params
		isFading = true;
		currentFadeTime = 0;

		// if we are setting the start color value
		if (currentFade.setColor)
		{
			var color = currentFade.color;
			// If we must fade, set the alpha to initial value
			if (currentFade.fadeColor)
			{
				// Fade in starts from alpha 0, fade out from alpha 1. For example, with a duration
				// of 2 and 0.5 seconds gone, fade in gives alpha 0.25 and fade out gives 0.75.
				color.a = currentFade.isFadeIn ? 0 : 1;
			}
			SetColor(color);
		}
		// If the color is not set, but fading color is needed, set alpha to initial
		else if (currentFade.fadeColor)
		{
			SetAlpha(currentFade.isFadeIn ? 0 : 1);
		}

		// Now we start fading using the animator, if any animation animator,
		// we don't want to mess the fading with animator execution, so we left this to user
		if (cachedAnimator != null)
		{
			// Tigger the animation
			if (!string.IsNullOrEmpty(currentFade.animTrigger))
			{
				cachedAnimator.SetTrigger(currentFade.animTrigger);
			}

			// Set to our initial state if valid
			else if (hasValidInitialState)
			{
				cachedAnimator.Play(initialState);
			}
		}

		onStartFading.SafeInvoke(this);
	}

	void FinishFade()
	{
		// Enforce max time
		currentFadeTime = currentFade.duration;

		// If we are fading color, set it to the final value
		if (currentFade.fadeColor)
		{
			SetAlpha(currentFade.isFadeIn ? 1 : 0);
		}

		// Reset the initial state if possible
		if (cachedAnimator != null && currentFade.goBackToInitialAnim && hasValidInitialState)
		{
			cachedAnimator.Play(initialState);
		}

		onFinishFading.SafeInvoke(this);

		// Cleared before the queue is drained, so listeners of onFinishFading still see the
		// finished fade in currentFade.
		isFading = false;
		currentFade = null;

		// Now check the queue, try to start any fading in queue
		while (queue.Count > 0 && currentFade == null)
		{
			currentFade = queue.Dequeue();
		}

		if (currentFade != null)
		{
			currentFade.isInQueue = false;
			StartFading();
		}
	}

	void UpdateFade(float deltaTime)
	{
		if (!isFading)
			return;

		currentFadeTime += deltaTime;

		// Alpha is never set to exactly the end value on this path. FinishFade sets it to the end
		// value, so the last frame lands on 0 or 1.
		if (currentFadeTime >= currentFade.duration)
		{
			FinishFade();

		}
		else if (currentFade.fadeColor)
		{
			// Scaled time is used, so a time scale of 0 pauses this fade.
			SetAlpha(currentFade.isFadeIn ? (currentFadeTime / currentFade.duration) : 1 - (currentFadeTime / currentFade.duration));
		}
	}

	void SetColor(Color c)
	{
		if (images == null)
			return;

		for (int i = 0; i < images.Length; i++)
		{
			if (images[i] != null)
			{
				images[i].color = c;
			}
		}
	}

	void SetAlpha(float alpha)
	{
		if (images == null)
			return;

		for (int i = 0; i < images.Length; i++)
		{
			if (images[i] != null)
			{
				var c = images[i].color;
				c.a = alpha;
				images[i].color = c;
			}
		}
	}

	#endregion
}
