/*
 * Tweens one float. Each Update measures elapsed time since the start on the chosen clock, eases
 * between from and to into value, hands itself to the update callback, and returns whether it
 * finished.
 */
using UnityEngine;
using System;

/// <summary>
/// Float 缓动迁移
/// </summary>
public class FloatTween : AbstractTween
{
    public float from;
    public float to;
    public float value;

    private Action<AbstractTween> onUpdate;

    public FloatTween(EasingDelegate aFunction, Action<AbstractTween> aOnUpdate, float aFrom, float aTo, float aTotalTime, Action<AbstractTween> aOnComplete, object aMeta, bool isUnscaledTime) :
        base(aFunction, aTotalTime, aOnComplete, aMeta, isUnscaledTime)
    {
        from = aFrom;
        to = aTo;
        onUpdate = aOnUpdate;
    }

    public override bool Update()
    {
        float elapsed = (usesUnscaledTime ? Time.unscaledTime : Time.time) - startTime;

        value = TweenUtil.Ease(function, from, to, elapsed, totalTime);
        // The test is strictly greater than, so with totalTime 2 an elapsed time of exactly 2.0 is
        // not yet complete and one more Update runs.
        isComplete = elapsed > totalTime;

        onUpdate(this);

        return isComplete;
    }
}
