using UnityEngine;

/// <summary>
/// Wrapper class that allows for an easy declaration of auto canceling GU timers
/// </summary>
public class TimerWrapper {

	// ################################################
	// API
	// ################################################

	/// <summary>Actual timer, TimerReference is GUs object, so we dont need to instantiate anything here</summary>
	public GameUpdate.TimerReference timer;

	// ------------------------- ################
	// Methods -----------------------------------
	// ------------------------- ################

	/// <summary> Start timer(GU will invoke the callback), this will automaticly nullify the timer upon elapsion of the passed callback.
	/// Does nothing if 'GameUpdate' is null(if it is, its safe to assume that the application is closing)
	/// A real-time timer (isRealtime) runs on unscaled time whatever the type, so pauses and slow-downs don't hold it back.
	/// </summary>
	public void StartAutoTimer(float delay, System.Action callback, bool cancelOldTimer = true, GameUpdate.ETimerType type = GameUpdate.ETimerType.Time, bool isRealtime = false){
		// With no GameUpdate no timer starts and the callback never fires; callers like
		// TimedOperation check for this themselves.
		if(Singletons.gameUpdate == null){return;}
		if(cancelOldTimer && timer != null){
			timer.Cancel();
		}
		timer = Singletons.gameUpdate.Timer(delay, ()=>{//automatically nullify the timer upon the elapsion
			// Clearing the field before the callback lets the callback start a new timer in this
			// wrapper without it being wiped afterwards.
			timer = null;
			LightfallExtensions.SafeInvoke(callback);
		}, isRealtime ? GameUpdate.ETimerType.UnscaledTime : type);
	}
	/// <summary>
	/// The name argument is not passed on; this overload behaves exactly like the one above.
	/// </summary>
	public void StartAutoTimer(string name, float delay, System.Action callback, bool cancelOldTimer = true, GameUpdate.ETimerType type = GameUpdate.ETimerType.Time){
		if(Singletons.gameUpdate == null){return;}
		if(cancelOldTimer && timer != null){
			timer.Cancel();
		}
		timer = Singletons.gameUpdate.Timer(delay, ()=>{//automatically nullify the timer upon the elapsion
			timer = null;
			LightfallExtensions.SafeInvoke(callback);
		}, type);
	}

	/// <summary>Cancel timer, set to null</summary>
	public void SafeCancel(){ if(timer != null){ timer.Cancel(); timer = null;} }

	/// <summary>Timer running check</summary>
	public bool IsRunningSafe(){ return timer != null && timer.IsRunning(); }

	/// <summary>Get timer remaining time</summary>
	public float GetTimeLeftSafe(){ return timer != null ? timer.GetTimeLeft() : 0 ; }

	/// <summary>Is timer paused check</summary>
	public bool IsPausedSafe(){ return timer != null && timer.IsPaused(); }

	/// <summary>Pause timer</summary>
	public void SafePause(){ if(timer != null) timer.Pause(); }

	/// <summary>Unpause timer</summary>
	public void SafeUnpause(){ if(timer != null) timer.Unpause(); }
}
