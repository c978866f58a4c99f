// Stand-in helper for the Unity engine: steps the components that play over time (Animator, VideoPlayer)
// once per frame of the stand-in frame loop, at the start of the frame; destroyed ones are dropped.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A component that the playback clock advances once per frame.</summary>
    internal interface IPlaybackClockListener
    {
        void OnPlaybackFrame();
    }

    internal static class PlaybackClock
    {
        private static readonly List<IPlaybackClockListener> listeners = new List<IPlaybackClockListener>();
        private static readonly object listenersLock = new object();
        private static bool isHooked;

        /// <summary>Registers a component; it is stepped every frame until it is destroyed.</summary>
        public static void Register(IPlaybackClockListener listener)
        {
            lock (listenersLock)
            {
                listeners.Add(listener);
                if (!isHooked)
                {
                    Engine.FrameStarting += StepAll;
                    isHooked = true;
                }
            }
        }

        private static void StepAll()
        {
            IPlaybackClockListener[] current;
            lock (listenersLock)
            {
                listeners.RemoveAll(IsDestroyed);
                current = listeners.ToArray();
            }

            foreach (IPlaybackClockListener listener in current)
            {
                if (!IsDestroyed(listener))
                {
                    listener.OnPlaybackFrame();
                }
            }
        }

        private static bool IsDestroyed(IPlaybackClockListener listener)
        {
            // Unity's == answers true for a destroyed object.
            return (listener as Object) == null;
        }
    }
}
