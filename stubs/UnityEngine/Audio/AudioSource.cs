// Stand-in for Unity's audio playback: AudioClip (length from its data), AudioSource (keeps its clip, volume, loop and
// playing state; plays no sound) and AudioSettings (the audio clock).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>Length in seconds, as the asset's data gives it.</summary>
        [SerializeField]
        private float m_Length;

        public float length
        {
            get { return m_Length; }
        }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    /// <summary>A source that is playing from Play (or PlayScheduled) until Stop; it outputs nothing.</summary>
    public class AudioSource : AudioBehaviour
    {
        private float m_Volume = 1f;
        private float m_PanStereo;

        [NonSerialized]
        private bool m_IsPlaying;

        public AudioClip clip { get; set; }

        /// <summary>Volume from 0 to 1; values outside are clamped as Unity does.</summary>
        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public bool loop { get; set; }

        /// <summary>Stereo pan from -1 (left) to 1 (right); values outside are clamped as Unity does.</summary>
        public float panStereo
        {
            get { return m_PanStereo; }
            set { m_PanStereo = Mathf.Clamp(value, -1f, 1f); }
        }

        public bool isPlaying => m_IsPlaying;

        public void Play()
        {
            m_IsPlaying = true;
        }

        /// <summary>Schedules the start at a time of the audio clock (AudioSettings.dspTime); as in Unity, the source
        /// counts as playing from the call on.</summary>
        public void PlayScheduled(double time)
        {
            m_IsPlaying = true;
        }

        public void Stop()
        {
            m_IsPlaying = false;
        }
    }

    public sealed class AudioSettings
    {
        /// <summary>The audio clock in seconds; it runs with real (unscaled) time.</summary>
        public static double dspTime => Time.unscaledTime;
    }
}
