// Stand-in for UnityEngine's AnimationCurve and Keyframe: keys sorted by time, evaluated with cubic
// Hermite interpolation from each key's tangents and clamped to the first/last key outside them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }

        /// <summary>Slope (value per second) arriving at the key.</summary>
        public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }

        /// <summary>Slope (value per second) leaving the key.</summary>
        public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Curve;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Curve = SortedCopy(keys);
        }

        public AnimationCurve()
        {
            m_Curve = new Keyframe[0];
        }

        #region Keys

        /// <summary>A copy of the keys; setting it replaces them (sorted by time).</summary>
        public Keyframe[] keys
        {
            get { return (Keyframe[])Curve.Clone(); }
            set { m_Curve = SortedCopy(value); }
        }

        public int length { get { return Curve.Length; } }

        public Keyframe this[int index] { get { return Curve[index]; } }

        private Keyframe[] Curve
        {
            get
            {
                if (m_Curve == null)
                {
                    m_Curve = new Keyframe[0];
                }
                return m_Curve;
            }
        }

        /// <summary>Inserts the key in time order; returns its index, or -1 if a key already has that time.</summary>
        public int AddKey(Keyframe key)
        {
            Keyframe[] curve = Curve;
            int index = 0;
            while (index < curve.Length && curve[index].time < key.time)
            {
                index++;
            }
            if (index < curve.Length && curve[index].time == key.time)
            {
                return -1;
            }
            List<Keyframe> list = new List<Keyframe>(curve);
            list.Insert(index, key);
            m_Curve = list.ToArray();
            return index;
        }

        /// <summary>Adds a key with smooth tangents (the mean of the slopes to its neighbours).</summary>
        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0)
            {
                float slope = SmoothSlope(index);
                m_Curve[index].inTangent = slope;
                m_Curve[index].outTangent = slope;
            }
            return index;
        }

        private float SmoothSlope(int index)
        {
            Keyframe[] curve = Curve;
            Keyframe key = curve[index];
            bool hasPrev = index > 0;
            bool hasNext = index < curve.Length - 1;
            if (hasPrev && hasNext)
            {
                Keyframe prev = curve[index - 1];
                Keyframe next = curve[index + 1];
                return 0.5f * SafeSlope(key.value - prev.value, key.time - prev.time)
                    + 0.5f * SafeSlope(next.value - key.value, next.time - key.time);
            }
            if (hasPrev)
            {
                Keyframe prev = curve[index - 1];
                return SafeSlope(key.value - prev.value, key.time - prev.time);
            }
            if (hasNext)
            {
                Keyframe next = curve[index + 1];
                return SafeSlope(next.value - key.value, next.time - key.time);
            }
            return 0f;
        }

        private static float SafeSlope(float dy, float dx)
        {
            return Math.Abs(dx) > 1e-6f ? dy / dx : 0f;
        }

        private static Keyframe[] SortedCopy(Keyframe[] keys)
        {
            if (keys == null)
            {
                return new Keyframe[0];
            }
            List<Keyframe> list = new List<Keyframe>(keys);
            // Stable sort by time.
            for (int i = 1; i < list.Count; i++)
            {
                Keyframe k = list[i];
                int j = i - 1;
                while (j >= 0 && list[j].time > k.time)
                {
                    list[j + 1] = list[j];
                    j--;
                }
                list[j + 1] = k;
            }
            return list.ToArray();
        }

        #endregion

        #region Evaluation

        /// <summary>
        /// The curve's value at time: Hermite interpolation between the two surrounding keys using
        /// the first's out tangent and the second's in tangent (an infinite tangent holds the first
        /// key's value); before the first key or after the last, that key's value; 0 with no keys.
        /// </summary>
        public float Evaluate(float time)
        {
            Keyframe[] curve = Curve;
            int count = curve.Length;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1 || time <= curve[0].time)
            {
                return curve[0].value;
            }
            if (time >= curve[count - 1].time)
            {
                return curve[count - 1].value;
            }

            // Binary search for the segment [lo, lo + 1] that holds time.
            int lo = 0;
            int hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (curve[mid].time <= time)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return EvaluateSegment(curve[lo], curve[lo + 1], time);
        }

        private static float EvaluateSegment(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float m0 = k0.outTangent * dt;
            float m1 = k1.inTangent * dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float a = 2f * t3 - 3f * t2 + 1f;
            float b = t3 - 2f * t2 + t;
            float c = t3 - t2;
            float d = -2f * t3 + 3f * t2;
            return a * k0.value + b * m0 + c * m1 + d * k1.value;
        }

        #endregion

        #region Factories

        /// <summary>A straight line between the two points (a single key if the times are equal).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        /// <summary>An S-curve between the two points with flat tangents at both ends.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, 0f),
                new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        #endregion
    }
}
