// Stand-in for DOTween (DG.Tweening): tweens really interpolate a value from its current one to an end value
// over the frame loop's time, eased with DOTween's default OutQuad, driven by a hidden DontDestroyOnLoad object.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>
    /// The hidden per-frame driver: advances every live tween once a frame.
    /// </summary>
    public sealed class DOTweenComponent : MonoBehaviour
    {
        private readonly List<Tweener> tweens = new List<Tweener>();

        internal void Add(Tweener tween)
        {
            tweens.Add(tween);
        }

        private void Update()
        {
            // Tweens created during this pass (by a setter, say) start on the next frame.
            int count = tweens.Count;
            for (int i = 0; i < count; i++)
            {
                Tweener tween = tweens[i];
                if (tween.IsAlive)
                {
                    tween.Advance(tween.IsIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime);
                }
            }

            tweens.RemoveAll(t => !t.IsAlive);
        }
    }

    /// <summary>
    /// A tween of one value type: reads the start value through the getter when it first runs and
    /// writes each eased step through the setter.
    /// </summary>
    internal sealed class TweenerCore<T> : Tweener
    {
        private readonly DOGetter<T> getter;
        private readonly DOSetter<T> setter;
        private readonly T endValue;
        private readonly Func<T, T, float, T> lerp;
        private T startValue;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
            : base(duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.lerp = lerp;
        }

        protected override void Startup()
        {
            startValue = getter();
        }

        protected override void Apply(float easedPosition)
        {
            setter(easedPosition >= 1f ? endValue : lerp(startValue, endValue, easedPosition));
        }
    }
}

namespace DG.Tweening
{
    /// <summary>
    /// A running tween. It plays as soon as it is made, and is killed once it reaches its end.
    /// </summary>
    public abstract class Tweener
    {
        private readonly float duration;
        private float elapsed;
        private bool started;

        internal bool IsAlive { get; private set; }
        internal bool IsIndependentUpdate { get; set; }

        protected Tweener(float duration)
        {
            this.duration = Mathf.Max(0f, duration);
            IsAlive = true;
        }

        /// <summary>
        /// Stops the tween where it is; with complete, it first jumps to its end value.
        /// </summary>
        public void Kill(bool complete = false)
        {
            if (!IsAlive)
            {
                return;
            }

            if (complete && Run(() => { EnsureStarted(); Apply(1f); }))
            {
                elapsed = duration;
            }

            IsAlive = false;
        }

        internal void Advance(float deltaTime)
        {
            bool ok = Run(() =>
            {
                EnsureStarted();
                elapsed += deltaTime;
                float position = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
                Apply(OutQuad(position));
            });

            if (!ok || elapsed >= duration)
            {
                IsAlive = false;
            }
        }

        protected abstract void Startup();

        protected abstract void Apply(float easedPosition);

        private void EnsureStarted()
        {
            if (!started)
            {
                started = true;
                Startup();
            }
        }

        /// <summary>
        /// Runs a getter/setter step. As DOTween's safe mode does, a step that throws (its target
        /// is gone) kills the tween with a warning instead of breaking the frame.
        /// </summary>
        private bool Run(Action step)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("DOTween: a tween's target threw and the tween was killed: " + e.Message);
                IsAlive = false;
                return false;
            }
        }

        private static float OutQuad(float t)
        {
            return -t * (t - 2f);
        }
    }

    public static class DOTween
    {
        private static DOTweenComponent component;

        /// <summary>
        /// Creates the hidden object that drives the tweens, once; a later call after it was
        /// destroyed (engine reset) makes a new one.
        /// </summary>
        public static void Init()
        {
            EnsureComponent();
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Start(new TweenerCore<float>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));
        }

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Start(new TweenerCore<Vector3>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));
        }

        private static Tweener Start(Tweener tween)
        {
            EnsureComponent().Add(tween);
            return tween;
        }

        private static DOTweenComponent EnsureComponent()
        {
            if (component == null)
            {
                GameObject go = new GameObject("[DOTween]");
                UnityEngine.Object.DontDestroyOnLoad(go);
                component = go.AddComponent<DOTweenComponent>();
            }

            return component;
        }
    }

    public static class TweenSettingsExtensions
    {
        /// <summary>
        /// With isIndependentUpdate, the tween runs on unscaled time (it keeps moving while the
        /// game is paused through Time.timeScale).
        /// </summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tweener
        {
            if (t != null)
            {
                t.IsIndependentUpdate = isIndependentUpdate;
            }

            return t;
        }
    }

    /// <summary>
    /// The shortcuts src calls: fading a CanvasGroup's alpha or an Image's colour alpha.
    /// </summary>
    public static class ShortcutExtensions
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return DOTween.To(() => target.alpha, a => target.alpha = a, endValue, duration);
        }

        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            return DOTween.To(() => target.color.a, a =>
            {
                Color c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration);
        }
    }
}
