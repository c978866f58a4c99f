using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// This component simply gets called for Update and FixedUpdate methods
public class GameUpdate : MonoBehaviour {
  /// <summary>
  /// Callers registered before the updater exists; fired once and cleared in Start.
  /// </summary>
  private static System.Action<GameUpdate> onInit;

  public enum ETimerType {
    Time,       // Game time, can be slowed down when the game time scale changes
    FixedTime,  // Since fixed time update is based off of time, it can also be changed by changing the game time scale
    UnscaledTime, // This is more of a 'real time' timing system
  }

  private class RegisteredCallback {
    public int frames;
    public System.Action callback;
    internal UnhandledOperation op;
  }

  public class TimerReference {
    internal TimerData data;
    internal bool isPaused;

    public void Cancel() {
      Singletons.gameUpdate.CancelTimer(this);
    }

    public bool IsRunning() {
      return Singletons.gameUpdate.IsTimerRunning(this);
    }

    /// <summary>
    /// Gets the time left. NOTE: Make sure to check if it's running first!
    /// </summary>
    /// <returns>The time left, in seconds.</returns>
    public float GetTimeLeft() => IsRunning() ? data.targetTime - GetTime(data.type) : 0f;

    public bool IsPaused() => isPaused;
    public void Pause() => isPaused = true;
    public void Unpause() => isPaused = false;
  }

  public System.Action<float> onFixedUpdate;
  public System.Action<float> onUpdate;
  public System.Action<float> onLateUpdate;

  // Waiters for frames
  private MultiMap<ETimerType, RegisteredCallback> frameWaits;

  internal struct TimerData {
    public ETimerType type;
    public float targetTime;
    public System.Action callback;
  }

  private List<TimerReference> timers;
  private bool isUpdatingTimers;

  public static float GetTime(ETimerType type) {
    switch (type) {
    default:
    case ETimerType.Time: return Time.time;
    case ETimerType.FixedTime: return Time.fixedTime;
    case ETimerType.UnscaledTime: return Time.unscaledTime;
    }
  }

  //a .004 second time scale freeze will cause Time.fixedDeltaTime to return 0, if one frame is stuttered during freeze frame
  //compensate for this by manually retrieving Time.fixedDeltaTime and return it, unless the timescale is 0
  public static float GetDeltaTime(ETimerType type) {
    switch (type) {
    default:
    case ETimerType.Time: return Time.deltaTime;
    case ETimerType.UnscaledTime: return Time.unscaledDeltaTime;
    // A near-zero time scale returns 0 so paused fixed timers do not drift forward while time is
    // frozen.
    case ETimerType.FixedTime: return Time.timeScale.IsApproxEqual(0, 0.001f) ? 0 : Time.fixedDeltaTime;
    }
  }

  public static void WaitForInit(System.Action<GameUpdate> callback) {
    if (Singletons.gameUpdate != null)
      callback.SafeInvoke(Singletons.gameUpdate);
    else
      onInit += callback;
  }

  void Awake() {
    timers = new List<TimerReference>();
    frameWaits = new MultiMap<ETimerType, RegisteredCallback>();
  }

  // Use this for initialization
  void Start() {
    // Invokes and clears the pending callbacks so each runs only once.
    LightfallUtilities.SafeInvokeAndNull(ref onInit, this);
  }

  void FixedUpdate() {
    // Bit masks select timer types; fixed steps only process FixedTime, Update handles Time and
    // UnscaledTime.
    int mask = 1 << (int)ETimerType.FixedTime;

    UpdateTimers(mask);
    UpdateFrameWaiters(mask);
    onFixedUpdate.SafeInvoke(Time.fixedDeltaTime);
  }

  static List<System.Action> s_GameThreadCallbacks = new List<System.Action>();
  static System.Action[] s_GameThreadBuffer = new System.Action[0];

  void Update() {
    // Swaps the queue out under the lock and runs callbacks outside it, so other threads are not
    // blocked and callbacks may queue more work for the next frame.
    lock (s_GameThreadCallbacks) {
      s_GameThreadBuffer = s_GameThreadCallbacks.ToArray();
      s_GameThreadCallbacks.Clear();
    }
    for (int i = 0; i < s_GameThreadBuffer.Length; ++i)
      s_GameThreadBuffer[i].SafeInvoke();

    int mask = (1 << (int)ETimerType.Time) | (1 << (int)ETimerType.UnscaledTime);

    UpdateTimers(mask);
    UpdateFrameWaiters(mask);
    onUpdate.SafeInvoke(Time.deltaTime);
  }

  void LateUpdate() {
    onLateUpdate.SafeInvoke(Time.deltaTime);
  }

  void UpdateFrameWaiters(int mask) {
    if ((1 << (int)ETimerType.FixedTime & mask) != 0) {
      List<RegisteredCallback> lst = frameWaits.GetValues(ETimerType.FixedTime);
      UpdateWaitersList(lst);
    }

    if ((((1 << (int)ETimerType.Time) | (1 << (int)ETimerType.UnscaledTime)) & mask) != 0) {
      List<RegisteredCallback> lst = frameWaits.GetValues(ETimerType.Time);
      UpdateWaitersList(lst);
      lst = frameWaits.GetValues(ETimerType.UnscaledTime);
      UpdateWaitersList(lst);
    }
  }

  void UpdateWaitersList(List<RegisteredCallback> lst) {
    if (lst != null) {
      for (int i = 0; i < lst.Count; ++i) {
        lst[i].frames--;
        // Fires when the count goes below zero, so frameCount = 0 runs on the next matching update and
        // frameCount = 2 on the third.
        if (lst[i].frames < 0) {
          if (!lst[i].op.wasCanceled)
            lst[i].callback.SafeInvoke();

          // Decrements i so the element shifted into this slot is still visited.
          lst.RemoveAt(i--);
        }
      }
    }
  }

  public TimerReference Timer(float delay, System.Action onTimerDone, ETimerType type = ETimerType.Time) {
    // A non-positive delay runs the callback immediately and returns null, so callers must
    // null-check the reference.
    if (delay <= 0.0f) {
      onTimerDone.SafeInvoke();
      return null;
    }
    TimerReference timer = new TimerReference {
      data = new TimerData {
        type = type,
        targetTime = GetTime(type) + delay,
        callback = onTimerDone
      }
    };
    timers.Add(timer);
    return timer;
  }

  public void CancelTimer(TimerReference timer) {
    // During the timer loop the slot is nulled instead of removed so indices stay valid; the loop
    // clears it later.
    if (isUpdatingTimers) {
      int index = timers.IndexOf(timer);
      if (index >= 0)
        timers[index] = null;
    } else {
      timers.Remove(timer);
    }
  }

  public bool IsTimerRunning(TimerReference timer) => timers.Contains(timer);

  void UpdateTimers(int updateTypeMask) {
    isUpdatingTimers = true;
    for (int i = 0; i < timers.Count; ++i) {
      if (timers[i] == null) {
        timers.RemoveAt(i--);
        continue;
      }

      int mask = 1 << (int)timers[i].data.type;
      if ((updateTypeMask & mask) == 0)
        continue;

      // Pausing pushes the target forward by each frame's delta, so remaining time stays constant.
      if (timers[i].isPaused)
        timers[i].data.targetTime += GetDeltaTime(timers[i].data.type);
      else if (timers[i].data.targetTime < GetTime(timers[i].data.type)) {
        timers[i].data.callback.SafeInvoke();
        timers.RemoveAt(i--);
      }
    }
    isUpdatingTimers = false;
  }

  // Note that if you want to wait just one frame, use ETimerType.FixedTime
  public UnhandledOperation WaitFrames(ETimerType timeType, int frameCount, System.Action callback) {
    // Since nothing cares about the result of this, we can create and run and forget it
    UnhandledOperation result = new UnhandledOperation(true);
    result.Run();

    frameWaits.AddValue(timeType, new RegisteredCallback { frames = frameCount, callback = callback, op = result });

    return result;
  }

  public Coroutine DoAtEndOfFrame(System.Action callback) => StartCoroutine(CallbackAtEndOfFrame(callback));

  System.Collections.IEnumerator CallbackAtEndOfFrame(System.Action callback) {
    yield return new WaitForEndOfFrame();
    callback.SafeInvoke();
  }

  /// <summary>
  /// The only member here that may be called from any thread; the callback runs in the next Update.
  /// </summary>
  public static void CallOnGameThread(System.Action callback) {
    lock (s_GameThreadCallbacks)
      s_GameThreadCallbacks.Add(callback);
  }
}
