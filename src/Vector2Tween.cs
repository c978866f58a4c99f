/*
 * Vector2 version of the float tween. Each Update eases between from and to by the elapsed time on
 * the chosen clock, stores the result in value for the update callback, and returns whether the
 * duration has been exceeded.
 */
using UnityEngine;
using System;


public class Vector2Tween : AbstractTween
{
    public Vector2 from;
    public Vector2 to;
    public Vector2 value;

    private Action<AbstractTween> onUpdate;

    public Vector2Tween(EasingDelegate aFunction, Action<AbstractTween> aOnUpdate, Vector2 aFrom, Vector2 aTo, float aTotalTime, Action<AbstractTween> aOnComplete, object aMeta, bool isUnscaledTime) :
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
        // The test is strictly greater than, so the frame where elapsed exactly equals totalTime
        // still counts as running.
        isComplete = elapsed > totalTime;

        onUpdate(this);

        return isComplete;
    }
}
