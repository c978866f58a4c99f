/*
 * On each player spawn, waits `delay` seconds and then plays an Animator state or trigger, raises
 * `onAnimate`, starts an optional delayed camera shake and plays `sound` from the start. A death
 * teleport calls `DoReset`, which stops a running shake, cancels all three timers and, if enabled,
 * stops or fades the audio. Start subscribes to the `noxState` spawn and death events and
 * OnDestroy unsubscribes, so each instance reacts to every spawn while it exists. `isPlaying` is
 * true from `Animate` until the completion callback runs.
 */
using UnityEngine;

public class AnimateOnRespawn : MonoBehaviour
{
	private const int ANIM_LAYER = 0;
	
	[Header("Settings")]
	public Animator anim = null;
	public float delay = 0f;

	[Header("Animator")]
	public bool useTrigger = false;
	public string state = "Animation Name";
	public string trigger = "Trigger Name";

	[Header("Camera Shake")]
	public bool shakeCamera = false;
	public float shakeDuration = 1f;
	public float delayAfterAnim = 0f;
	public float shakeIntensityMultiplier = 1f;
	public float shakeDecreaseMultiplier = 1f;
	public int numShakes = 2;

	[Header("Audio")]
	public bool stopAudioOnDeath = false;
	public bool stopAudioOnAnimationDone = false;
	public float stopAudioFadeOutTime = 0f;
	public PlayAudioParams sound = new PlayAudioParams();
	
	private TimerWrapper animateTimer = null;
	private TimerWrapper shakeDelayTimer = null;
	private TimerWrapper shakeDurationTimer = null;
	
	public event System.Action onAnimate = null;
	public event System.Action onAnimationDone = null;

	//--------------------------------------------------------------------------

	public bool isPlaying { get; private set; }

	//--------------------------------------------------------------------------

	private void Awake()
	{
		animateTimer = new TimerWrapper();
		shakeDelayTimer = new TimerWrapper();
		shakeDurationTimer = new TimerWrapper();
	}

	//--------------------------------------------------------------------------
	private void Start () 
	{
		// Falls back to an Animator on this GameObject; if none exists, `Animate` skips the
		// animation but still raises `onAnimate`, shakes and plays sound.
		if (anim == null)
		{
			anim = GetComponent<Animator>();
		}
		
		// On death
		Singletons.noxState.onDeathTeleport += ResetOnDeath;

		// On respawn
		Singletons.noxState.onSpawn += OnRespawn;
	}

	//--------------------------------------------------------------------------
	private void OnDestroy()
	{
		// Cancel timers
		animateTimer.SafeCancel();
		shakeDelayTimer.SafeCancel();
		shakeDurationTimer.SafeCancel();
		
		// Stop audio
		sound.Stop(true);
		
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		Singletons.noxState.onSpawn -= OnRespawn;
	}
	
	//--------------------------------------------------------------------------
	/// <summary>
	/// Auto-stop animating when death occurs.
	/// </summary>
	private void ResetOnDeath() 
	{
		DoReset();
	}

	//--------------------------------------------------------------------------
	public void DoReset()
	{
		// Stop shaking
		if (shakeDurationTimer.IsRunningSafe())
		{
			// StopShake is called only while the duration timer runs, that is after `Shake`
			// succeeded and before its own stop. A shake still in its `delayAfterAnim` wait is
			// just cancelled below.
			Singletons.camera2d.StopShake();
		}

		// Cancel timers
		animateTimer.SafeCancel();
		shakeDelayTimer.SafeCancel();
		shakeDurationTimer.SafeCancel();
		
		// Stop audio
		if (stopAudioOnDeath)
		{
			// A fade time within 0.001 of zero, or below it, stops at once: 0.0005 stops
			// immediately, while 0.5 fades over half a second.
			if (LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f, 0.001f))
			{
				sound.Stop(false);
			}
			else
			{
				sound.FadeOut(stopAudioFadeOutTime, false);
			}
		}
	}
	
	//--------------------------------------------------------------------------
	/// <summary>
	/// Auto-start animating when a respawn occurs.
	/// </summary>
	private void OnRespawn() 
	{
		// Start animation timer
		animateTimer.StartAutoTimer(delay, Animate, true, GameUpdate.ETimerType.Time);
	}
	
	//--------------------------------------------------------------------------
	/// <summary>
	/// Play the animation.
	/// </summary>
	private void Animate()
	{
        if (anim != null)
		{
			isPlaying = true;
			// The completion callback is registered before the `Play`/`SetTrigger` call below. It
			// clears `isPlaying`, optionally stops the audio using the same zero-fade rule as
			// `DoReset`, then raises `onAnimationDone`.
			anim.WaitForNextAnimation(ANIM_LAYER, null, () => 
			{
				isPlaying = false;
                    
				if (stopAudioOnAnimationDone)
				{
					if (LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f, 0.001f))
					{
						sound.Stop(false);
					}
					else
					{
						sound.FadeOut(stopAudioFadeOutTime, false);
					}
				}
				
				onAnimationDone.SafeInvoke();
			});

			if (useTrigger) {
				anim.SetTrigger(trigger);
			} else {
				anim.Play(state);
			}
		}
		
		// Distribute
		onAnimate.SafeInvoke();
		
		// Play shake FX
		PerformCameraShake();

		// Play audio FX
		sound.PlayFromStart();
	}
	
	//--------------------------------------------------------------------------
	private void PerformCameraShake()
	{
		// A zero or negative `shakeDuration` disables the shake even when `shakeCamera` is set.
		if (shakeCamera && shakeDuration > 0f)
		{
			// Cancelling the old duration timer keeps its StopShake from ending a new shake early.
			shakeDurationTimer.SafeCancel();
			shakeDelayTimer.StartAutoTimer(delayAfterAnim, () => 
			{
				// The stop timer starts only if the camera accepted the shake.
				if (Singletons.camera2d.Shake(true, shakeIntensityMultiplier, shakeDecreaseMultiplier, numShakes))
				{
					shakeDurationTimer.StartAutoTimer(shakeDuration, Singletons.camera2d.StopShake, true, GameUpdate.ETimerType.Time);
				}
			}, true, GameUpdate.ETimerType.Time);
		}
	}
}
