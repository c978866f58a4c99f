// Stand-in for Unity's UnityEngine.Video: a VideoPlayer that prepares its clip on the next frame, advances its
// playback time with real time and raises Unity's events; VideoClip holds its length and audio track count as data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        /// <summary>Length in seconds, as the asset's data gives it; a clip with none set lasts 0 seconds.</summary>
        [SerializeField]
        private double m_Length;

        [SerializeField]
        private ushort m_AudioTrackCount;

        public double length
        {
            get { return m_Length; }
        }

        public ushort audioTrackCount
        {
            get { return m_AudioTrackCount; }
        }
    }

    /// <summary>
    /// Plays a clip: Prepare completes on the next frame (raising prepareCompleted, or errorReceived when there is no
    /// clip); Play prepares first if needed; while playing and active, time advances by the frame's unscaled time, and
    /// reaching the clip's end raises loopPointReached, then loops or stops.
    /// </summary>
    public sealed class VideoPlayer : Behaviour, IPlaybackClockListener
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private readonly Dictionary<ushort, bool> enabledAudioTracks = new Dictionary<ushort, bool>();
        private readonly Dictionary<ushort, AudioSource> targetAudioSources = new Dictionary<ushort, AudioSource>();

        [NonSerialized]
        private bool isPreparing;

        [NonSerialized]
        private bool playWhenPrepared;

        public VideoPlayer()
        {
            PlaybackClock.Register(this);
        }

        public event EventHandler prepareCompleted;

        public event EventHandler loopPointReached;

        public event ErrorEventHandler errorReceived;

        #region Properties

        public VideoClip clip { get; set; }

        public Camera targetCamera { get; set; }

        public bool isLooping { get; set; }

        [field: NonSerialized]
        public bool isPrepared { get; private set; }

        [field: NonSerialized]
        public bool isPlaying { get; private set; }

        /// <summary>Playback position in seconds.</summary>
        [field: NonSerialized]
        public double time { get; set; }

        #endregion

        #region Audio tracks

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
            enabledAudioTracks[trackIndex] = enabled;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            targetAudioSources[trackIndex] = source;
        }

        #endregion

        #region Playback

        public void Prepare()
        {
            if (!isPrepared)
            {
                isPreparing = true;
            }
        }

        public void Play()
        {
            if (isPrepared)
            {
                isPlaying = true;
                return;
            }
            playWhenPrepared = true;
            Prepare();
        }

        public void Pause()
        {
            isPlaying = false;
            playWhenPrepared = false;
        }

        /// <summary>Stops playback, rewinds and releases the prepared clip.</summary>
        public void Stop()
        {
            isPlaying = false;
            isPreparing = false;
            playWhenPrepared = false;
            isPrepared = false;
            time = 0d;
        }

        void IPlaybackClockListener.OnPlaybackFrame()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (isPlaying)
            {
                AdvancePlayback(Time.unscaledDeltaTime);
            }
            else if (isPreparing)
            {
                CompletePreparation();
            }
        }

        private void CompletePreparation()
        {
            isPreparing = false;
            if (clip == null)
            {
                playWhenPrepared = false;
                errorReceived?.Invoke(this, "VideoPlayer cannot play: no video clip is set.");
                return;
            }

            isPrepared = true;
            if (playWhenPrepared)
            {
                playWhenPrepared = false;
                isPlaying = true;
            }
            prepareCompleted?.Invoke(this);
        }

        private void AdvancePlayback(float deltaTime)
        {
            double length = clip != null ? clip.length : 0d;
            time += deltaTime;
            if (time < length)
            {
                return;
            }

            if (isLooping)
            {
                time = length > 0d ? time % length : 0d;
            }
            else
            {
                time = length;
                isPlaying = false;
            }
            loopPointReached?.Invoke(this);
        }

        #endregion
    }
}
