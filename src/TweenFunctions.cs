/*
 * Evaluates easing curves for tweens and keeps no state. GetFunction maps an ETweenFunctions value
 * to one of the static curve methods, which the caller then invokes with elapsed time, start,
 * change and duration. Each one-way curve turns time into a 0..1 progress through Progress, shapes
 * that progress and scales the result by the change. The InOut and OutIn variants have no formulas
 * of their own. They halve the duration and run two one-way curves back to back, each over half
 * the change, meeting at b + c/2.
 */
using UnityEngine;

/// <summary>
/// The easing curves named by ETweenFunctions, each an EasingDelegate: t is the time since the start,
/// b the start value, c the change (end - start) and d the duration. Time is clamped to 0..d, so a call
/// past the end gives exactly b + c and a zero duration gives the end value at once.
/// </summary>
public static class TweenFunctions
{
    /// <summary>
    /// Larger values deepen both BackEaseIn's dip below b and BackEaseOut's overshoot past b + c.
    /// </summary>
    private const float BACK_OVERSHOOT = 1.70158f;
    /// <summary>
    /// Sets the Elastic sine's period and, divided by 4, its phase shift s = 0.075.
    /// </summary>
    private const float ELASTIC_PERIOD = 0.3f;

    /// <summary>
    /// Indexed by ETweenFunctions: Linear, then EaseOut, EaseIn, EaseInOut, EaseOutIn of each curve.
    /// </summary>
    private static readonly EasingDelegate[] FUNCTIONS = new EasingDelegate[]
    {
        Linear,
        ExpoEaseOut, ExpoEaseIn, ExpoEaseInOut, ExpoEaseOutIn,
        CircEaseOut, CircEaseIn, CircEaseInOut, CircEaseOutIn,
        QuadEaseOut, QuadEaseIn, QuadEaseInOut, QuadEaseOutIn,
        SineEaseOut, SineEaseIn, SineEaseInOut, SineEaseOutIn,
        CubicEaseOut, CubicEaseIn, CubicEaseInOut, CubicEaseOutIn,
        QuartEaseOut, QuartEaseIn, QuartEaseInOut, QuartEaseOutIn,
        QuintEaseOut, QuintEaseIn, QuintEaseInOut, QuintEaseOutIn,
        ElasticEaseOut, ElasticEaseIn, ElasticEaseInOut, ElasticEaseOutIn,
        BounceEaseOut, BounceEaseIn, BounceEaseInOut, BounceEaseOutIn,
        BackEaseOut, BackEaseIn, BackEaseInOut, BackEaseOutIn
    };

    /// <summary>
    /// An out-of-range value falls back to Linear.
    /// </summary>
    public static EasingDelegate GetFunction(ETweenFunctions function)
    {
        // The cast uses the enum's numeric value, so ETweenFunctions must list its members in the
        // same order as FUNCTIONS.
        int index = (int)function;
        if (index < 0 || index >= FUNCTIONS.Length)
        {
            return Linear;
        }
        return FUNCTIONS[index];
    }

    #region Linear
    public static float Linear(float t, float b, float c, float d)
    {
        return b + c * Progress(t, d);
    }
    #endregion

    #region Expo
    public static float ExpoEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // The formula alone would end at 1 - 2^-10 ≈ 0.999, so the end is pinned to exactly 1.
        return b + c * (p >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * p));
    }

    public static float ExpoEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // The formula alone would start at 2^-10 ≈ 0.001, so the start is pinned to exactly 0.
        return b + c * (p <= 0f ? 0f : Mathf.Pow(2f, 10f * (p - 1f)));
    }

    public static float ExpoEaseInOut(float t, float b, float c, float d)
    {
        return InOut(ExpoEaseIn, ExpoEaseOut, t, b, c, d);
    }

    public static float ExpoEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(ExpoEaseOut, ExpoEaseIn, t, b, c, d);
    }
    #endregion

    #region Circ
    public static float CircEaseOut(float t, float b, float c, float d)
    {
        // With p in -1..0, sqrt(1 - p²) traces a quarter circle from 0 to 1; progress 0.5 already
        // gives sqrt(0.75) ≈ 0.866.
        float p = Progress(t, d) - 1f;
        return b + c * Mathf.Sqrt(1f - p * p);
    }

    public static float CircEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // This equals b + c(1 - sqrt(1 - p²)); progress 0.5 gives 0.134 of the change.
        return b - c * (Mathf.Sqrt(1f - p * p) - 1f);
    }

    public static float CircEaseInOut(float t, float b, float c, float d)
    {
        return InOut(CircEaseIn, CircEaseOut, t, b, c, d);
    }

    public static float CircEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(CircEaseOut, CircEaseIn, t, b, c, d);
    }
    #endregion

    #region Quad
    public static float QuadEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // -p(p - 2) is 2p - p², so progress 0.5 gives 0.75.
        return b - c * p * (p - 2f);
    }

    public static float QuadEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        return b + c * p * p;
    }

    public static float QuadEaseInOut(float t, float b, float c, float d)
    {
        return InOut(QuadEaseIn, QuadEaseOut, t, b, c, d);
    }

    public static float QuadEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(QuadEaseOut, QuadEaseIn, t, b, c, d);
    }
    #endregion

    #region Sine
    public static float SineEaseOut(float t, float b, float c, float d)
    {
        return b + c * Mathf.Sin(Progress(t, d) * (Mathf.PI / 2f));
    }

    public static float SineEaseIn(float t, float b, float c, float d)
    {
        // Written as b + c(1 - cos), it starts on b because cos 0 = 1; progress 0.5 gives 0.293.
        return b + c - c * Mathf.Cos(Progress(t, d) * (Mathf.PI / 2f));
    }

    public static float SineEaseInOut(float t, float b, float c, float d)
    {
        return InOut(SineEaseIn, SineEaseOut, t, b, c, d);
    }

    public static float SineEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(SineEaseOut, SineEaseIn, t, b, c, d);
    }
    #endregion

    #region Cubic
    public static float CubicEaseOut(float t, float b, float c, float d)
    {
        // p³ + 1 with p in -1..0 mirrors CubicEaseIn; progress 0.5 gives 0.875.
        float p = Progress(t, d) - 1f;
        return b + c * (p * p * p + 1f);
    }

    public static float CubicEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        return b + c * p * p * p;
    }

    public static float CubicEaseInOut(float t, float b, float c, float d)
    {
        return InOut(CubicEaseIn, CubicEaseOut, t, b, c, d);
    }

    public static float CubicEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(CubicEaseOut, CubicEaseIn, t, b, c, d);
    }
    #endregion

    #region Quart
    public static float QuartEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d) - 1f;
        // -(p⁴ - 1) is 1 - p⁴, so progress 0.5 gives 0.9375.
        return b - c * (p * p * p * p - 1f);
    }

    public static float QuartEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        return b + c * p * p * p * p;
    }

    public static float QuartEaseInOut(float t, float b, float c, float d)
    {
        return InOut(QuartEaseIn, QuartEaseOut, t, b, c, d);
    }

    public static float QuartEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(QuartEaseOut, QuartEaseIn, t, b, c, d);
    }
    #endregion

    #region Quint
    public static float QuintEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d) - 1f;
        return b + c * (p * p * p * p * p + 1f);
    }

    public static float QuintEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        return b + c * p * p * p * p * p;
    }

    public static float QuintEaseInOut(float t, float b, float c, float d)
    {
        return InOut(QuintEaseIn, QuintEaseOut, t, b, c, d);
    }

    public static float QuintEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(QuintEaseOut, QuintEaseIn, t, b, c, d);
    }
    #endregion

    #region Elastic
    /// <summary>
    /// Overshoots and rings around the end value, settling at the end; the ring period is 0.3 of the
    /// duration.
    /// </summary>
    public static float ElasticEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // The ends are returned exactly, because at p = 1 the formula would give about 1.0005.
        if (p <= 0f || p >= 1f)
        {
            return b + c * p;
        }
        // A quarter-period shift makes the sine -1 at p = 0, so the bracket is 0 and the curve
        // leaves b without a jump.
        float s = ELASTIC_PERIOD / 4f;
        return b + c * (Mathf.Pow(2f, -10f * p) * Mathf.Sin((p - s) * (2f * Mathf.PI) / ELASTIC_PERIOD) + 1f);
    }

    public static float ElasticEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // As in ElasticEaseOut, the ends skip the formula, which at p = 0 would be off b by
        // 0.5/1024 of the change.
        if (p <= 0f || p >= 1f)
        {
            return b + c * p;
        }
        float s = ELASTIC_PERIOD / 4f;
        // With p in -1..0, the envelope 2^(10p) grows from 1/1024 to 1; near the end the sine is
        // -1, so b - c × -1 reaches b + c.
        p -= 1f;
        return b - c * (Mathf.Pow(2f, 10f * p) * Mathf.Sin((p - s) * (2f * Mathf.PI) / ELASTIC_PERIOD));
    }

    public static float ElasticEaseInOut(float t, float b, float c, float d)
    {
        return InOut(ElasticEaseIn, ElasticEaseOut, t, b, c, d);
    }

    public static float ElasticEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(ElasticEaseOut, ElasticEaseIn, t, b, c, d);
    }
    #endregion

    #region Bounce
    /// <summary>
    /// Falls onto the end value and bounces three times, each lower.
    /// </summary>
    public static float BounceEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // The branches split progress at 1/2.75, 2/2.75 and 2.5/2.75 into a rising arc and three
        // bounces, each a parabola centred on the offset its branch subtracts.
        if (p < 1f / 2.75f)
        {
            // 7.5625 is 2.75², so this arc reaches exactly 1 at p = 1/2.75.
            return b + c * (7.5625f * p * p);
        }
        if (p < 2f / 2.75f)
        {
            p -= 1.5f / 2.75f;
            // This arc dips to 0.75 and meets 1 at its edges: at p = 1/2.75, 7.5625 × (0.5/2.75)²
            // = 0.25, and adding 0.75 gives 1.
            return b + c * (7.5625f * p * p + 0.75f);
        }
        if (p < 2.5f / 2.75f)
        {
            p -= 2.25f / 2.75f;
            return b + c * (7.5625f * p * p + 0.9375f);
        }
        p -= 2.625f / 2.75f;
        // At p = 1 the offset is 0.125/2.75, giving 0.015625 + 0.984375, exactly 1.
        return b + c * (7.5625f * p * p + 0.984375f);
    }

    public static float BounceEaseIn(float t, float b, float c, float d)
    {
        // Mirrors BounceEaseOut in time and value: progress 0 reads it at 1, which gives c and so
        // b; progress 1 reads it at 0, which gives b + c.
        return b + c - BounceEaseOut(1f - Progress(t, d), 0f, c, 1f);
    }

    public static float BounceEaseInOut(float t, float b, float c, float d)
    {
        return InOut(BounceEaseIn, BounceEaseOut, t, b, c, d);
    }

    public static float BounceEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(BounceEaseOut, BounceEaseIn, t, b, c, d);
    }
    #endregion

    #region Back
    /// <summary>
    /// Overshoots the end value by about 10% of the change before settling on it.
    /// </summary>
    public static float BackEaseOut(float t, float b, float c, float d)
    {
        float p = Progress(t, d) - 1f;
        // The bracket runs from 0 at the start, where it is 1 × (-(s + 1) + s) + 1, to 1 at the
        // end, and rises above 1 in between.
        return b + c * (p * p * ((BACK_OVERSHOOT + 1f) * p + BACK_OVERSHOOT) + 1f);
    }

    /// <summary>
    /// Pulls back below the start value by about 10% of the change before heading for the end.
    /// </summary>
    public static float BackEaseIn(float t, float b, float c, float d)
    {
        float p = Progress(t, d);
        // The factor (s + 1)p - s is 1 at progress 1; below progress s/(s + 1) ≈ 0.63 it is
        // negative, which makes the pull below b.
        return b + c * p * p * ((BACK_OVERSHOOT + 1f) * p - BACK_OVERSHOOT);
    }

    public static float BackEaseInOut(float t, float b, float c, float d)
    {
        return InOut(BackEaseIn, BackEaseOut, t, b, c, d);
    }

    public static float BackEaseOutIn(float t, float b, float c, float d)
    {
        return OutIn(BackEaseOut, BackEaseIn, t, b, c, d);
    }
    #endregion

    #region Helpers
    /// <summary>
    /// t / d clamped to 0..1; a duration of zero or less is already finished.
    /// </summary>
    private static float Progress(float t, float d)
    {
        if (d <= 0f)
        {
            return 1f;
        }
        // Clamping also keeps the Circ curves' square roots from seeing a negative number.
        return Mathf.Clamp01(t / d);
    }

    /// <summary>
    /// First half eases in to the midpoint, second half eases out from it.
    /// </summary>
    private static float InOut(EasingDelegate easeIn, EasingDelegate easeOut, float t, float b, float c, float d)
    {
        // Without this check, a negative t would reach the first curve with a duration of zero or
        // less and stop at b + c/2.
        if (d <= 0f)
        {
            return b + c;
        }
        float half = d / 2f;
        // QuadEaseInOut with d = 2, b = 0, c = 10 and t = 1.5 is past half = 1, so
        // QuadEaseOut(0.5, 5, 5, 1) gives 8.75.
        if (t < half)
        {
            return easeIn(t, b, c / 2f, half);
        }
        return easeOut(t - half, b + c / 2f, c / 2f, half);
    }

    /// <summary>
    /// First half eases out to the midpoint, second half eases in from it.
    /// </summary>
    private static float OutIn(EasingDelegate easeOut, EasingDelegate easeIn, float t, float b, float c, float d)
    {
        if (d <= 0f)
        {
            return b + c;
        }
        float half = d / 2f;
        if (t < half)
        {
            // QuadEaseOutIn with d = 2, b = 0, c = 10 and t = 0.5 gives QuadEaseOut(0.5, 0, 5, 1)
            // = 3.75.
            return easeOut(t, b, c / 2f, half);
        }
        return easeIn(t - half, b + c / 2f, c / 2f, half);
    }
    #endregion
}
