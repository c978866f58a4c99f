using UnityEngine;

/// <summary>
/// <see cref="TimedOperation"/> class represents an operation that has a 'Timer'  that describes the maximum duration
/// until the operation times out and gets canceled. It also support the callbacks in case its needed.
/// 
/// ATTENTION: this class doesn't affect the affected elements, you need to set the callback funcs by yourself.
/// </summary>
public class TimedOperation : UnhandledOperation{

	// ################################################
	// API
	// ################################################

	public TimedOperation(bool allowInvalidation = true) : this(0, allowInvalidation){}
	public TimedOperation(float timeout, bool allowInvalidation = true) : this(timeout, null, null, allowInvalidation){}
	public TimedOperation(float timeout, System.Action start, System.Action end, bool allowInvalidation = true) : base(allowInvalidation){
		this.timeout = timeout;
		startCallback = start;
		endCallback = end;
		timer = new TimerWrapper();
	}

	/// <summary> Has this operation timed out?</summary>
	public bool hasTimedOut { get; private set; }

	/// <summary>Start the operation if it hasn't been started already</summary>
	/// <returns>True if successful</returns>
	public override bool Run(){
		if(base.Run()){
			// A zero or near-zero timeout, within 0.001, is treated as "cannot run", so the
			// default constructor yields an operation whose Run always cancels and returns false.
			if(Singletons.gameUpdate == null || timeout.IsApproxOrLess( 0, 0.001f)){
				// Cancel runs after base.Run set isRunning, so it marks the operation canceled and
				// fires the end callback even though the start callback never ran.
				Cancel();return false;
			}
			hasTimedOut = false;
			timer.StartAutoTimer(timeout, OnTimer);
			startCallback.SafeInvoke();
			return true;
		}
		return false;
	}

	/// <summary>Stop the operation if it hasn't been canceled/completed already</summary>
	/// <returns>True if successful</returns>
	public override bool Cancel(){
		// The timer is stopped before the end callback so a callback that restarts the operation
		// is not hit by the old timeout.
		if(base.Cancel()){
			timer.SafeCancel();
			endCallback.SafeInvoke();
			return true;
		}
		return false;
	}

	/// <summary>Complete the operation if it hasn't been canceled already</summary>
	/// <returns>True if successful</returns>
	public override bool Complete(bool isSuccess){
		if(base.Complete(isSuccess)){
			timer.SafeCancel();
			endCallback.SafeInvoke();
			return true;
		}
		return false;
	}

	/// <summary>Reset the operation to allow it to be restarted</summary>
	public override void Reset(){
		base.Reset();
		hasTimedOut = false;
	}
	
	/// <summary>Reset the operation and redefine its behavior.</summary>
	public void Reset(float timeout, System.Action start, System.Action end){
		// Reset runs first so the old end callback, not the new one, fires if the operation was
		// still running.
		Reset();
		this.timeout = timeout;
		startCallback = start;
		endCallback = end;
	}

	// ################################################
	// Internal functions and variables
	// ################################################

	// Variables ------------------------------
	private float timeout;
	private System.Action startCallback;
	private System.Action endCallback;
	private TimerWrapper timer;

	// Functions ------------------------------
	/// <summary>Time out, runs the cancel callback</summary>
	private void OnTimer(){
		// A timer that fires after the operation already finished must not flag it as timed out.
		if(wasCanceled || wasCompleted){ return;}

		hasTimedOut = true;
		// hasTimedOut is set before Cancel so the end callback can tell a timeout from a manual
		// cancel.
		Cancel();
	}
}
