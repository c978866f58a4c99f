// Stand-in for UnityEngine.Time: the clock that Engine.Tick advances (scaled and unscaled time, fixed steps,
// frame count), kept in double and read as float as Unity does. Real time here is the sum of the ticked seconds,
// so runs are repeatable.
namespace UnityEngine
{
    public class Time
    {
        internal const float DefaultFixedDeltaTime = 0.02f;
        internal const float DefaultMaximumDeltaTime = 1f / 3f;

        internal static double s_Time;
        internal static float s_DeltaTime;
        internal static double s_UnscaledTime;
        internal static float s_UnscaledDeltaTime;
        internal static double s_FixedTime;
        internal static float s_FixedDeltaTime = DefaultFixedDeltaTime;
        internal static float s_TimeScale = 1f;
        internal static float s_MaximumDeltaTime = DefaultMaximumDeltaTime;
        internal static double s_RealtimeSinceStartup;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        // Inside FixedUpdate, time and deltaTime answer the fixed clock, as in Unity.
        public static float time
        {
            get { return (float)(s_InFixedStep ? s_FixedTime : s_Time); }
        }

        public static float deltaTime
        {
            get { return s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime; }
        }

        public static float unscaledTime
        {
            get { return (float)s_UnscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_UnscaledDeltaTime; }
        }

        public static float fixedTime
        {
            get { return (float)s_FixedTime; }
        }

        public static float fixedDeltaTime
        {
            get { return s_FixedDeltaTime; }
            set { s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. It must be between 0 and 100.");
                    return;
                }
                s_TimeScale = value > 100f ? 100f : value;
            }
        }

        public static float maximumDeltaTime
        {
            get { return s_MaximumDeltaTime; }
            set { s_MaximumDeltaTime = value < s_FixedDeltaTime ? s_FixedDeltaTime : value; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)s_RealtimeSinceStartup; }
        }

        internal static void ResetClock()
        {
            s_Time = 0f;
            s_DeltaTime = 0f;
            s_UnscaledTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_FixedTime = 0f;
            s_FixedDeltaTime = DefaultFixedDeltaTime;
            s_TimeScale = 1f;
            s_MaximumDeltaTime = DefaultMaximumDeltaTime;
            s_RealtimeSinceStartup = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
        }
    }
}
