using System;
using UnityEngine;
using UnityEngine.Video;

public class AnimateOnActivation : AbstractActivable
{
	const int ANIM_LAYER = 0;

	#region Variables
	[Header("Settings")]
	public Animator anim;
	public string state = "Animation Name";
	public float delay = 0.0f;
	public bool canActivate = true;
	public bool disableAfterActivation = true;
	public bool disableDuringAnimation = false;
	public bool resetOnDeath = false;
	public bool resetToInitialState = true; // should this animation start in a different state from the beginning of the animation controller?

	[Header("Animator")]
	public bool useTrigger = false;
	public string trigger = "Trigger Name";
	public bool useBool = false;
	public string boolAnimParam = "Bool Param";
	public bool finishAnimAfterOneLoopForBool = true; // for non-looping animations treated as bools, should we mark them as finished after 1 loop?

	[Header("Camera Shake")]
	public CameraShakeParams cameraShake = new CameraShakeParams();

	[Header("Audio")]
	public bool stopAudioOnDeath = false;
	public bool stopAudioOnAnimationDone = false;
	public float stopAudioFadeOutTime = 0f; // if 0, will do an instant disable
	public PlayAudioParams sound = new PlayAudioParams();
	#endregion

	public bool isPlaying { get; private set; }

	bool wasActivated;

	int initialState;
	TimerWrapper animTimer;
	UnhandledOperation.Wrapper animWaitOp;

	// called when the animation starts playing
	public event Action onAnimate;

	// called when the animation is completely finished, if wired up
	public event Action onAnimationDone;

	protected virtual void Awake()
	{
		animTimer = new TimerWrapper();
		animWaitOp = new UnhandledOperation.Wrapper();
	}
	
	protected virtual void Start()
	{
		if(anim == null)
			anim = this.GetComponentInHierarchy<Animator>();
		
		// Stores the animator state at Start so DoReset can return to it.
		RefreshInitialState();

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	protected virtual void OnDestroy()
	{
		animTimer.SafeCancel();
		animWaitOp.SafeCancel();
		cameraShake.Stop();
		sound.Stop(true);

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	void ResetOnDeath()
	{
		// The logic here is, if we are not making this reset on death, but we have set it to hard mode,
		// then the designer assumes it should reset on death anyway as part of hard mode.  Reasons for
		// not forcing this reset in hard mode are not known as of writing this comment, but assumedly it
		// has something to do with one off animations such as level 1's train crash when lightning hits.
		if(resetOnDeath)
		{
			// Hard difficulty resets even when resetOnDeath is false.
			DoReset();
		}
		else if(Singletons.gameMode.difficulty == EDifficulty.Hard)
		{
			DoReset();
		}
	}

	/// <summary>
	/// Use if needed to reset this activable when player dies. Should be manually called.
	/// </summary>
	public virtual void DoReset()
	{
		wasActivated = false;
		isPlaying = false;

		if(anim != null)
		{
			// With useTrigger the trigger name is cleared through SetBool, and a pending
			// SetTrigger is not reset.
			if(useTrigger)
				anim.SetBool(trigger, false);
			else if(useBool)
				anim.SetBool(boolAnimParam, false);

			if(resetToInitialState)
				anim.Play(initialState);
		}

		cameraShake.Stop();

		// Cancelling stops a delayed Animate and the pending finish, so onAnimationDone does not
		// fire after the reset.
		animTimer.SafeCancel();
		animWaitOp.SafeCancel();

		if(stopAudioOnDeath)
		{
			if(LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f))
				sound.Stop();
			else
				sound.FadeOut(stopAudioFadeOutTime);
		}
	}

	/// <summary>
	/// Update the cache of the initial state for if we start animation and want to reset animation when getting reused.
	/// </summary>
	public void RefreshInitialState()
	{
		if(anim != null)
			initialState = anim.GetCurrentAnimatorStateInfo(ANIM_LAYER).fullPathHash;
	}

	public override void Activate()
	{
		// Three gates in order: a single use, no restart mid-animation, and a manual lock.
		if(disableAfterActivation && wasActivated)
			return;

		if(disableDuringAnimation && isPlaying)
			return;

		if(!canActivate)
			return;

		wasActivated = true;

		// With delay 0 the timer still drives Animate, so the animation starts through the timer
		// rather than inside this call.
		animTimer.StartAutoTimer(delay, Animate);
	}

	void Animate()
	{
		if(anim != null)
		{
			animWaitOp.SafeCancel();
			isPlaying = true;

			// A bool that is not finished after one loop stays playing until ToggleOffBoolParam is
			// called.
			if(finishAnimAfterOneLoopForBool || !useBool)
				animWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, null, FinishAnimation_Internal);

			if(useTrigger)
				anim.SetTrigger(trigger);
			else if(useBool)
				anim.SetBool(boolAnimParam, true);
			else
				anim.Play(state);
		}
		else
		{
			// just finish instantly
			onAnimationDone.SafeInvoke();
		}

		// start shaking, if we got any
		onAnimate.SafeInvoke();
		cameraShake.Start();
		sound.PlayFromStart();
	}
	
	void FinishAnimation_Internal()
	{
		bool wasPlaying = isPlaying;
		isPlaying = false;

		if(stopAudioOnAnimationDone)
		{
			if(LightfallUtilities.IsApproxOrLess(stopAudioFadeOutTime, 0f))
				sound.Stop();
			else
				sound.FadeOut(stopAudioFadeOutTime);
		}

		// Guards against a double finish, for example ToggleOffBoolParam after the wait has
		// already completed.
		if(wasPlaying)
			onAnimationDone.SafeInvoke();
	}

	/// <summary>
	/// Turn off a bool value for the animation controller, really just a helper for UnityEvent's
	/// </summary>
	public void ToggleOffBoolParam()
	{
		if(useBool)
		{
			if(anim != null)
			{
				anim.SetBool(boolAnimParam, false);
			}

			FinishAnimation_Internal();
		}
	}
}
