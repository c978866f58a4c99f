/*
 * Runs a back-and-forth chain of laser animators. It first turns every laser off and waits for
 * each to finish its off state, then lights the lasers one by one every delayBetweenLasers
 * seconds, forward to the last and back to the first. Each laser it leaves is switched off
 * sequenceDeactivationDelay seconds later by its own timer, kept per animator in the dictionary.
 * The shared timer drives both the stepping and the cooldown, and the cooldown restarts the whole
 * sequence once laser 0 goes off at the end of the reverse pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LaserSequence : MonoBehaviour
{
	private const int ANIM_LAYER = 0;

	[SerializeField]
	private Animator[] lasers = new Animator[0];

	public float delayBetweenLasers = 0.1f;

	public float sequenceDeactivationDelay = 0.33f;

	public float cooldown = 1f;

	[SerializeField]
	private string activeAnimParam = "IsActive";

	[SerializeField]
	private string offAnimStateName = "Off";

	private bool isReversed;

	private int currentIndex;

	private TimerWrapper timer;

	private Dictionary<Animator, TimerWrapper> sequenceDeactivationTimers;

	private List<AsyncOperation> deactivationOps;

	private void Awake()
	{
		timer = new TimerWrapper();
		sequenceDeactivationTimers = new Dictionary<Animator, TimerWrapper>();
		deactivationOps = new List<AsyncOperation>();
	}

	private void Start()
	{
		ResetOnDeath();
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		timer.SafeCancel();
		for (int i = 0; i < deactivationOps.Count; i++)
		{
			deactivationOps[i].SafeCancel();
		}
		foreach (KeyValuePair<Animator, TimerWrapper> sequenceDeactivationTimer in sequenceDeactivationTimers)
		{
			sequenceDeactivationTimer.Value.SafeCancel();
		}
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		StartSequence();
	}

	public void StartSequence()
	{
		isReversed = false;
		// An index of -1 makes the first step skip the switch-off block and then advance to laser
		// 0.
		currentIndex = -1;
		DeactivateAllLasers(ActivateNextLaser);
	}

	public void DeactivateAllLasers(Action callback = null)
	{
		timer.SafeCancel();
		foreach (KeyValuePair<Animator, TimerWrapper> sequenceDeactivationTimer in sequenceDeactivationTimers)
		{
			sequenceDeactivationTimer.Value.SafeCancel();
		}
		for (int i = 0; i < deactivationOps.Count; i++)
		{
			deactivationOps[i].SafeCancel();
		}
		deactivationOps.Clear();
		// The callback fires when the last non-null laser finishes its off animation. If there are
		// no non-null lasers, nothing is waited on and the callback is not invoked.
		int numLasersToWaitFor = 0;
		int numLasersReady = 0;
		for (int j = 0; j < lasers.Length; j++)
		{
			if (lasers[j] != null)
			{
				numLasersToWaitFor++;
				deactivationOps.Add(lasers[j].WaitForEndOfAnimation(offAnimStateName, 0, null, delegate
				{
					if (++numLasersReady >= numLasersToWaitFor)
					{
						callback.SafeInvoke();
					}
				}));
				lasers[j].SetBool(activeAnimParam, false);
			}
		}
	}

	private void ActivateNextLaser()
	{
		if (currentIndex >= 0 && lasers[currentIndex] != null)
		{
			if (!sequenceDeactivationTimers.ContainsKey(lasers[currentIndex]))
			{
				sequenceDeactivationTimers.Add(lasers[currentIndex], new TimerWrapper());
			}
			// The closure gets a copy of the index because currentIndex moves on before the timer
			// fires.
			int indexByValue = currentIndex;
			// This is true on the reverse pass or at the last index, where the step below flips
			// direction. For a single laser, index 0 qualifies, so its switch-off starts the
			// cooldown.
			bool reversedAfterStep = isReversed || indexByValue >= lasers.Length - 1;
			sequenceDeactivationTimers[lasers[indexByValue]].StartAutoTimer("DeactivateLaser" + currentIndex, sequenceDeactivationDelay, delegate
			{
				lasers[indexByValue].SetBool(activeAnimParam, false);
				if (reversedAfterStep && indexByValue <= 0)
				{
					timer.StartAutoTimer("LaserSequenceCooldown", cooldown, StartSequence, true, GameUpdate.ETimerType.Time);
				}
			}, true, GameUpdate.ETimerType.Time);
		}
		if (isReversed)
		{
			// Once the reverse pass goes below 0, stepping stops, and the pending switch-off of
			// laser 0 starts the cooldown.
			if (--currentIndex < 0)
			{
				return;
			}
		}
		else if (++currentIndex >= lasers.Length)
		{
			// Length minus 2 skips relighting the last laser, which was just lit. With 3 lasers
			// the order is 0, 1, 2, 1, 0.
			currentIndex = lasers.Length - 2;
			isReversed = true;
			if (currentIndex < 0)
			{
				return;
			}
		}
		if (lasers[currentIndex] != null)
		{
			TimerWrapper value;
			// A laser that is lit again cancels its pending switch-off. With the defaults, laser
			// 1's switch-off due at 0.53 s is cancelled when the reverse pass lights it at 0.3 s.
			if (sequenceDeactivationTimers.TryGetValue(lasers[currentIndex], out value))
			{
				value.SafeCancel();
			}
			lasers[currentIndex].SetBool(activeAnimParam, true);
		}
		TimerWrapper timerWrapper = timer;
		string name = "ActivateLaser";
		string direction = isReversed ? "Reverse" : string.Empty;
		timerWrapper.StartAutoTimer(name + direction + (currentIndex + (isReversed ? (-1) : 1)), delayBetweenLasers, ActivateNextLaser, true, GameUpdate.ETimerType.Time);
	}
}
