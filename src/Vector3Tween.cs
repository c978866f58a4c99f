/*
 * Vector3 version of the float tween. Each Update eases between from and to by the elapsed time on
 * the chosen clock, stores the result in value for the update callback, and returns whether the
 * duration has been exceeded.
 */
using UnityEngine;
using System;

//Vector3迁移
public class Vector3Tween : AbstractTween
{
    public Vector3 from;
    public Vector3 to;
    public Vector3 value;

    private Action<AbstractTween> onUpdate;

    public Vector3Tween(EasingDelegate aFunction, Action<AbstractTween> aOnUpdate, Vector3 aFrom, Vector3 aTo, float aTotalTime, Action<AbstractTween> aOnComplete, object aMeta, bool isUnscaledTime) :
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
        isComplete = elapsed > totalTime;

        // The update callback runs on the completing frame too, before Tween.Update invokes
        // onComplete.
        onUpdate(this);

        return isComplete;
    }
}
