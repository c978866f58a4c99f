using UnityEngine;
using System;
using LightU = LightfallUtilities;

/// <summary>
/// Prevents death with this object.
/// It keeps a list of all delayers, so that we do not
/// go back to normal while multiple delayers are still on.
/// </summary>
public class DelayDeath : InteractibleToggle
{
	#region Fields

	/// <summary>
	/// The count is shared by every DelayDeath; death waits while it is above zero.
	/// </summary>
	private static int s_DeathDelayers = 0;
	private static Action s_DelayedDeathCallback;
	private static Action s_DelayedDeathCumulEvent;

	#endregion
	#region Methods

	public static void WaitUntilReadyToDie(Action callback, bool doUseCumulativeListener = false)
	{
		// With no delayers the callback runs at once, and a null callback is ignored.
		if (s_DeathDelayers <= 0) 
		{
			callback.SafeInvoke();
		}
		else if(callback != null)
		{
			if (doUseCumulativeListener) {
				s_DelayedDeathCumulEvent += callback;
			}
			else {
				// A non-cumulative callback replaces any earlier one, so only the latest of them
				// runs.
				s_DelayedDeathCallback = callback;
			}
		}
	}

	public static void ResetCallbacks()
	{
		s_DelayedDeathCallback = null;
		s_DelayedDeathCumulEvent = null;
	}

	public static void StopAllDelayers(bool doResetCallbacks = true)
	{
		s_DeathDelayers = 0;
		if (doResetCallbacks) {
			ResetCallbacks();
		}
		else {
			// Without resetting callbacks, this decrements the already zeroed count, which clamps
			// back to zero and runs the pending callbacks.
			StopDelayingDeath();
		}
	}
	
	protected override void Start()
	{
		base.Start();
		// Start registers the initial state; an inactive toggle holds no delay to release.
		if (isInteracting)
			StartDelayingDeath();
	}

	protected virtual void OnDestroy()
	{
		// Automatically deactivate if destroyed.
		MakeInactivate();
	}
	
	public override void Activate()
	{
		base.Activate();
		Set_Internal();
	}
	
	#region Internal

	/// <summary>
	/// Starts or stops delaying death depending on whether this toggle is active.
	/// </summary>
	private void Set_Internal()
	{
		if (isInteracting) {
			StartDelayingDeath();
		}
		else {
			StopDelayingDeath();
		}
	}

	private static void StartDelayingDeath()
	{
		s_DeathDelayers += 1;
	}

	private static void StopDelayingDeath()
	{
		// Decrements are not matched to earlier increments, so the count can reach zero while
		// another delayer is still on.
		s_DeathDelayers -= 1;
		if (s_DeathDelayers <= 0) {
			s_DeathDelayers = 0;
			// Both callbacks are cleared as they run, so each fires only once per release.
			LightU.SafeInvokeAndNull(ref s_DelayedDeathCallback);
			LightU.SafeInvokeAndNull(ref s_DelayedDeathCumulEvent);
		}
	}

	#endregion

	#endregion
}
