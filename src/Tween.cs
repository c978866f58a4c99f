/*
 * Static registry that drives every running tween from one shared list. The StartTween and
 * StartTweenUnscaled overloads build a Vector3, Vector2 or float tween on scaled or unscaled time,
 * and AddTween stamps each one with an id and appends it. A behaviour must call Update once per
 * frame to advance the tweens. Finished or stopped tweens are blanked to null and removed from the
 * list only when a later loop reaches them.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Tween
{
    /// <summary>
    /// Ids count up from zero and wrap back to zero instead of going negative, so a returned id is
    /// never negative and Stop can reject negative ids.
    /// </summary>
    private static int nextId = 0;
    /// <summary>
    /// Entries may be null, because Stop and Update blank slots instead of removing them. This
    /// keeps indices stable while Update walks the list.
    /// </summary>
    private static List<AbstractTween> tweens = new List<AbstractTween>();

    /// <summary>
    /// 缓动Vector3,在Update方法中更新
    /// </summary>
    /// <param name="function"></param>
    /// <param name="onUpdate"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <param name="totalTime"></param>
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime)
    {
        // The shorter overloads fill in null for onComplete and meta and fall through to the full
        // overload.
        return StartTween(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTween(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        // false selects Time.time, so these tweens slow down, speed up or pause with
        // Time.timeScale.
        Vector3Tween tween = new Vector3Tween(function, onUpdate, from, to, totalTime, onComplete, meta, false /*isUnscaledTime*/);
        return AddTween(tween);
    }

    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector3 from, Vector3 to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        // true makes the tween read Time.unscaledTime, so it keeps running when Time.timeScale is
        // 0.
        Vector3Tween tween = new Vector3Tween(function, onUpdate, from, to, totalTime, onComplete, meta, true /*isUnscaledTime*/);
        return AddTween(tween);
    }


    /// <summary>
    /// 缓动Vector2,在Update方法中更新
    /// </summary>
    /// <param name="function"></param>
    /// <param name="onUpdate"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <param name="totalTime"></param>
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime)
    {
        return StartTween(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTween(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        Vector2Tween tween = new Vector2Tween(function, onUpdate, from, to, totalTime, onComplete, meta, false /*isUnscaledTime*/);
        return AddTween(tween);
    }

    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, Vector2 from, Vector2 to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        Vector2Tween tween = new Vector2Tween(function, onUpdate, from, to, totalTime, onComplete, meta, true /*isUnscaledTime*/);
        return AddTween(tween);
    }

    /// <summary>
    /// 缓动Float,在Update方法中更新
    /// </summary>
    /// <param name="function"></param>
    /// <param name="onUpdate"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <param name="totalTime"></param>
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime)
    {
        return StartTween(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTween(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTween(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        FloatTween tween = new FloatTween(function, onUpdate, from, to, totalTime, onComplete, meta, false /*isUnscaledTime*/);
        return AddTween(tween);
    }

    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime, System.Action<AbstractTween> onComplete)
    {
        return StartTweenUnscaled(function, onUpdate, from, to, totalTime, onComplete, null);
    }
    public static int StartTweenUnscaled(EasingDelegate function, System.Action<AbstractTween> onUpdate, float from, float to, float totalTime, System.Action<AbstractTween> onComplete, object meta)
    {
        FloatTween tween = new FloatTween(function, onUpdate, from, to, totalTime, onComplete, meta, true /*isUnscaledTime*/);
        return AddTween(tween);
    }

    /// <summary>
    /// 开始标记新的缓动
    /// </summary>
    /// <param name="tween"></param>
    private static int AddTween(AbstractTween tween)
    {
        // Post-increment hands out the current value. If a tween receives int.MaxValue, the
        // increment overflows nextId to int.MinValue, and the check below resets it to 0.
        tween.id = nextId++;
        if (nextId < 0)
        {
            nextId = 0;
        }
        // If this runs inside a callback during Update, the new tween is not visited until the
        // next frame, because Update counts down from the old last index.
        tweens.Add(tween);
        return tween.id;
    }

    /// <summary>
    /// 停止特定的tween
    /// </summary>
    /// <param name="tweenId"></param>
    public static void Stop(int tweenId) {
        //无效
        if (tweenId < 0) {
            // Negative ids are never issued, so nothing can match.
            return;
        }
        for (int i = tweens.Count - 1; i >= 0; i--) {
            AbstractTween tween = tweens[i];
            if (tween == null) {
                continue;
            }
            if (tween.id == tweenId) {
                // Only the slot is nulled and Update removes it later, so a Stop called from
                // inside an update or completion callback does not shift the list that Update is
                // walking.
                tweens[i] = null;
                break;
            }
        }
    }

    /// <summary>
    /// 需要开启一个gameObject调用Update方法
    /// </summary>
    public static void Update()
    {
        // Walking backwards lets RemoveAt drop a slot without skipping the entry that would slide
        // into it.
        for (int i = tweens.Count - 1; i >= 0; i--) {
            AbstractTween tween = tweens[i];
            if (tween == null) {
                // Slots blanked by Stop or by a completion are removed when the loop reaches them.
                tweens.RemoveAt(i);
                continue;
            }

            // Each tween computes its value from elapsed time and calls its own update callback
            // before reporting completion.
            bool finished = tween.Update();
            if (finished) {//如果缓动完成清空数据
                // The slot is blanked before onComplete runs. A Stop with this id from inside the
                // callback therefore finds nothing, and the entry is removed on the next Update.
                tweens[i] = null;
                if (tween.onComplete != null) {
                    // The callback receives the tween itself, so it can read the final value, meta
                    // or id.
                    tween.onComplete(tween);
                }
            }
        }
    }
}
