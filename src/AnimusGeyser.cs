/*
 * A geyser that, each time it is turned on, jumps to a random spot from possibleLocations, fires
 * its animator trigger, and after activationDelay seconds enables deathZone and raises onBurst.
 * When the animator reaches its next animation, the burst ends: the timer is cancelled, the zone
 * is hidden, and every callback queued since the last finish runs once and is then cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimusGeyser : AbstractActivable
{
	public const string ANIMATION_TRIGGER = "Fire";

	private const int ANIM_LAYER = 0;

	public event Action onBurst;

	public float activationDelay = 1.5f;

	public Transform[] possibleLocations;
	public GameObject deathZone;

	private Animator cachedAnimator;
	private Action finishCallback;

	private TimerWrapper activationTimer;

	public PlayAudioParams sound = new PlayAudioParams
	{
		sounds = new List<PlaySoundGroupInfo>
		{
			new PlaySoundGroupInfo("Geyser")
		},
		stopOldSounds = true,
		useSnapshot = false,
		audioSnapshot = EAudioSnapshot.Default,
		snapshotTransitionDuration = 0.5f,
		snapshotTransitionPriority = 0
	};

	private void Awake()
	{
		activationTimer = new TimerWrapper();
	}

	private void OnEnable()
	{
		cachedAnimator = this.GetComponentInHierarchy<Animator>();

		deathZone.SetActive(false);
	}

	private void OnDisable()
	{
		// Cancels any pending timer so the zone cannot switch on while this object is disabled.
		TurnOff();
	}

	private void ActivateCollider()
	{
		deathZone.SetActive(true);
		onBurst.SafeInvoke();
	}

	public void TurnOn(Action onFinished = null)
	{
		TurnOn_Internal(onFinished);

		sound.PlayFromStart();
	}

	public void TurnOnWithoutPlayingSFX(Action onFinished = null)
	{
		TurnOn_Internal(onFinished);
	}

	public void TurnOff()
	{
		activationTimer.SafeCancel();

		deathZone.SetActive(false);
	}

	private void TurnOn_Internal(Action onFinished)
	{
		// Added rather than replaced, so callbacks from repeated calls before a finish all run
		// together in FinishBurst.
		finishCallback += onFinished;

		deathZone.SetActive(false);

		activationTimer.StartAutoTimer(activationDelay, ActivateCollider);

		// The int overload excludes the upper bound; with 3 locations the index is 0, 1 or 2.
		int randomIndex = UnityEngine.Random.Range(0, possibleLocations.Length);

		transform.position = possibleLocations[randomIndex].position;

		// Without an animator nothing calls FinishBurst, so only TurnOff or disabling hides the
		// zone, and queued callbacks stay queued.
		if (cachedAnimator != null)
		{
			cachedAnimator.WaitForNextAnimation(ANIM_LAYER, null, FinishBurst);
			cachedAnimator.SetTrigger(ANIMATION_TRIGGER);
		}
	}

	private void FinishBurst()
	{
		TurnOff();

		finishCallback.SafeInvoke();
		finishCallback = null;
	}

	public override void Activate()
	{
		TurnOn();
	}
}
