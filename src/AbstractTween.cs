/*
 * Base state shared by every tween type: easing delegate, duration, completion callback, caller
 * metadata and an id that Tween.AddTween assigns later.
 */
using UnityEngine;
using System;

public abstract class AbstractTween
{
    public EasingDelegate function;
    public float startTime;
    public float totalTime;
    public bool isComplete;
    public object meta;
    public int id;

    public Action<AbstractTween> onComplete;

    protected bool usesUnscaledTime;

    public abstract bool Update();

    public AbstractTween(EasingDelegate aFunction, float aTotalTime, Action<AbstractTween> aOnComplete, object aMeta, bool isUnscaledTime)
    {
        function = aFunction;
        totalTime = aTotalTime;
        onComplete = aOnComplete;
        meta = aMeta;
        usesUnscaledTime = isUnscaledTime;
        // Start time is read from the same clock that subclasses read in Update, so elapsed time
        // begins at zero.
        startTime = usesUnscaledTime ? Time.unscaledTime : Time.time;
    }

}
