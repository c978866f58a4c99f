/*
 * Turns a stream of events for one button into calls to a stored action: once on press, once after
 * repeatDelay of holding, then every repeatInterval, switching to repeatFastInterval once
 * repeatFastDelay has passed since the press. UpdateInput has to be fed the button's events
 * continuously, because timing is checked only when an event arrives and compares Time.time
 * against the stored press and last-fire times.
 */
using UnityEngine;
using TelmeTra;

/// <summary>
/// Encapsulated repeating input action.
/// </summary>
public class IntervalInputAction
{
	// Public

    public bool isHolding = false;
    /// <summary>
    /// When true, a press still starts the hold timing but does not call the action, so the first
    /// call comes when repeating begins.
    /// </summary>
    public bool skipMoveDownCall = false;

    // Constructor
	public IntervalInputAction(System.Action action, float repeatDelay, float repeatInterval)
    {
        this.action = action;
        this.repeatDelay = repeatDelay;
        this.repeatInterval = repeatInterval;
    }

    /// <summary>
    /// Without this overload the fast fields stay at -1, which disables fast repeating.
    /// </summary>
    public IntervalInputAction(System.Action action, float repeatDelay, float repeatInterval, float repeatFastDelay, float repeatFastInterval) : this(action, repeatDelay, repeatInterval)
    {
        this.repeatFastDelay = repeatFastDelay;
        this.repeatFastInterval = repeatFastInterval;
    }

    // Handle input
    public bool UpdateInput(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            lastFireTime = Time.time;
            startFireTime = Time.time;
            isHolding = true;

            if (!skipMoveDownCall)
            {
                action();
                return true;
            }

        }
        else if (isHolding && e.IsButtonCurrentlyPressed())
        {
            // Example with repeatDelay 0.4 and repeatInterval 0.1: a press at 0 fires, the first
            // event after 0.4 fires and starts repeating, and later events fire whenever more than
            // 0.1 has passed since the last call.
            if (!isRepeating && Time.time - startFireTime > repeatDelay)
            {
                isRepeating = true;
                lastFireTime = Time.time;
                action();
                return true;
            }
            else if (repeatFastDelay != -1 && isRepeating && !isFastRepeating && Time.time - startFireTime > repeatFastDelay)
            {
                isFastRepeating = true;
            }


            if (isRepeating || isFastRepeating)
            {
                float currInterval = isFastRepeating ? repeatFastInterval : repeatInterval;

                if (Time.time - lastFireTime > currInterval)
                {
                    lastFireTime = Time.time;
                    action();
                    return true;
                }
            }

        }
        else if (e.IsButtonUp())
        {
            isHolding = false;
            isRepeating = false;
            isFastRepeating = false;
        }

        // True only on events where the action was called.
        return false;
    }

    // Private
    private bool isRepeating = false;
    private bool isFastRepeating = false;
    private float lastFireTime;
    private float startFireTime;

    private System.Action action;

    private float repeatDelay;
    private float repeatInterval;

    private float repeatFastDelay = -1;
    private float repeatFastInterval = -1;
}
