// Stand-in for DarkTonic's Master Audio (audio plug-in): sound groups and their variations. A variation "plays"
// its AudioSource for the clip's length (a missing clip lasts 0 s; a looping source runs until stopped), with
// fades and volume kept as state and the position advanced by its updater in real time. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    /// <summary>A named sound group: the SoundGroupVariation objects below it, its volume and its bus.</summary>
    public class MasterAudioGroup : MonoBehaviour
    {
        public float groupMasterVolume = 1f;
        /// <summary>The bus this group is routed to (empty: none).</summary>
        public string busName = string.Empty;
        public List<SoundGroupVariation> groupVariations = new List<SoundGroupVariation>();
        /// <summary>Index in groupVariations of the variation the last play used; -1 before any play.</summary>
        public int selectedVariationIndex = -1;

        /// <summary>Indexes not yet used in this round of plays.</summary>
        private List<int> pool;

        private void Awake()
        {
            groupVariations = new List<SoundGroupVariation>(GetComponentsInChildren<SoundGroupVariation>(true));
            selectedVariationIndex = -1;
            RefillPool();
        }

        internal IList<SoundGroupVariation> Variations
        {
            get
            {
                groupVariations.RemoveAll(v => v == null);
                return groupVariations;
            }
        }

        internal void RefillPool()
        {
            pool = new List<int>();
            for (int i = 0; i < groupVariations.Count; i++)
            {
                pool.Add(i);
            }
        }

        /// <summary>
        /// The first free variation left in the pool (refilled when used up), else any free one; null when every
        /// variation is busy. With a variation name, only variations of that name count.
        /// </summary>
        internal SoundGroupVariation TakeFreeVariation(string variationName)
        {
            IList<SoundGroupVariation> variations = Variations;
            if (pool == null || pool.Count == 0 || pool.Exists(i => i >= variations.Count))
            {
                RefillPool();
            }

            Predicate<int> usable = i => !variations[i].IsBusy && (string.IsNullOrEmpty(variationName) || variations[i].name == variationName);

            int poolPosition = pool.FindIndex(usable);
            int index = poolPosition >= 0 ? pool[poolPosition] : -1;
            for (int i = 0; index < 0 && i < variations.Count; i++)
            {
                if (usable(i))
                {
                    index = i;
                }
            }
            if (index < 0)
            {
                return null;
            }

            pool.Remove(index);
            selectedVariationIndex = index;
            return variations[index];
        }

        /// <summary>Re-applies the volume of every variation after a group, bus or master volume change.</summary>
        internal void RefreshVolumes()
        {
            foreach (SoundGroupVariation variation in Variations)
            {
                variation.ApplyVolume();
            }
        }

        internal float BusVolume
        {
            get
            {
                GroupBus bus = string.IsNullOrEmpty(busName) ? null : MasterAudio.GrabBusByName(busName);
                return bus != null ? bus.volume : 1f;
            }
        }
    }

    /// <summary>One playable variation of a group, on an object with its AudioSource.</summary>
    public class SoundGroupVariation : MonoBehaviour
    {
        public delegate void SoundFinishedEventHandler();

        /// <summary>Raised once when a play ends: the clip ran out, Stop was called or the source was stopped.</summary>
        public event SoundFinishedEventHandler SoundFinished;

        private AudioSource varAudio;
        private SoundGroupVariationUpdater updater;
        private MasterAudioGroup parentGroup;

        private float volumePercentage = 1f;
        private float position;
        private float pendingDelay;
        private bool isPaused;
        private bool isActive;

        private VolumeFade fade;
        private bool stopAfterFade;

        private void Awake()
        {
            varAudio = GetComponent<AudioSource>();
            if (varAudio == null)
            {
                varAudio = gameObject.AddComponent<AudioSource>();
            }
            updater = GetComponent<SoundGroupVariationUpdater>();
            if (updater == null)
            {
                updater = gameObject.AddComponent<SoundGroupVariationUpdater>();
            }
            updater.enabled = false;
            isActive = false;
            isPaused = false;
        }

        public AudioSource VarAudio => varAudio;

        public SoundGroupVariationUpdater VariationUpdater => updater;

        public bool IsPlaying => varAudio != null && varAudio.isPlaying;

        /// <summary>Playing, waiting for its delay or paused: not free for another play.</summary>
        internal bool IsBusy => isActive;

        internal bool IsPaused => isActive && isPaused && !IsPlaying;

        private MasterAudioGroup ParentGroup
        {
            get
            {
                if (parentGroup == null)
                {
                    parentGroup = GetComponentInParent<MasterAudioGroup>();
                }
                return parentGroup;
            }
        }

        #region Playing

        internal void Play(float volume, float delay)
        {
            volumePercentage = volume;
            position = 0f;
            isPaused = false;
            fade = null;
            isActive = true;
            ApplyVolume();
            updater.enabled = true;
            if (delay > 0f)
            {
                pendingDelay = delay;
            }
            else
            {
                pendingDelay = 0f;
                varAudio.Play();
            }
        }

        public void Stop()
        {
            if (varAudio != null)
            {
                varAudio.Stop();
            }
            Finish();
        }

        public void Pause()
        {
            if (!isActive || isPaused)
            {
                return;
            }
            isPaused = true;
            varAudio.Stop();
            updater.enabled = false;
        }

        internal void Unpause()
        {
            if (!IsPaused)
            {
                return;
            }
            isPaused = false;
            if (pendingDelay <= 0f)
            {
                varAudio.Play();
            }
            updater.enabled = true;
        }

        /// <summary>Moves the play position, in seconds from the clip's start.</summary>
        public void JumpToTime(float timeToJumpTo)
        {
            position = Mathf.Clamp(timeToJumpTo, 0f, ClipLength);
        }

        private float ClipLength => varAudio != null && varAudio.clip != null ? varAudio.clip.length : 0f;

        private void Finish()
        {
            bool wasActive = isActive;
            isActive = false;
            isPaused = false;
            fade = null;
            pendingDelay = 0f;
            if (updater != null)
            {
                updater.enabled = false;
            }
            if (wasActive)
            {
                SoundFinished?.Invoke();
            }
        }

        #endregion

        #region Volume

        /// <summary>Sets the variation's own level (a fraction of the group/bus/master volume).</summary>
        public void AdjustVolume(float volumePercentage)
        {
            fade = null;
            this.volumePercentage = volumePercentage;
            ApplyVolume();
        }

        public void FadeToVolume(float newVolume, float fadeTime)
        {
            StartFade(newVolume, fadeTime, false);
        }

        /// <summary>Fades to silence over fadeTime seconds, then stops.</summary>
        public void FadeOutNow(float fadeTime)
        {
            StartFade(0f, fadeTime, true);
        }

        private void StartFade(float target, float duration, bool stopAtEnd)
        {
            if (duration <= 0f)
            {
                AdjustVolume(target);
                if (stopAtEnd)
                {
                    Stop();
                }
                return;
            }
            fade = new VolumeFade(volumePercentage, target, duration);
            stopAfterFade = stopAtEnd;
        }

        internal void ApplyVolume()
        {
            if (varAudio == null)
            {
                return;
            }
            MasterAudioGroup group = ParentGroup;
            float groupVolume = group != null ? group.groupMasterVolume * group.BusVolume : 1f;
            varAudio.volume = volumePercentage * groupVolume * MasterAudio.MasterVolumeLevel;
        }

        #endregion

        /// <summary>One frame of play, from the updater.</summary>
        internal void Step(float dt)
        {
            if (!isActive)
            {
                updater.enabled = false;
                return;
            }

            if (pendingDelay > 0f)
            {
                pendingDelay -= dt;
                if (pendingDelay > 0f)
                {
                    return;
                }
                pendingDelay = 0f;
                varAudio.Play();
                return;
            }

            if (isPaused)
            {
                // Restarted from outside (VarAudio.Play()): it goes on from where it was.
                if (!IsPlaying)
                {
                    return;
                }
                isPaused = false;
            }

            if (!IsPlaying)
            {
                Finish();
                return;
            }

            if (fade != null)
            {
                volumePercentage = fade.Step(dt);
                ApplyVolume();
                if (fade.Done)
                {
                    fade = null;
                    if (stopAfterFade)
                    {
                        Stop();
                        return;
                    }
                }
            }

            position += dt;
            float length = ClipLength;
            if (position >= length)
            {
                if (varAudio.loop)
                {
                    position = length > 0f ? position % length : 0f;
                }
                else
                {
                    Stop();
                }
            }
        }

        private void OnDestroy()
        {
            // A destroyed variation ends its play without raising SoundFinished.
            isActive = false;
        }
    }

    /// <summary>Advances its variation every frame while a play is under way (enabled only then).</summary>
    public class SoundGroupVariationUpdater : MonoBehaviour
    {
        private SoundGroupVariation variation;

        private void Update()
        {
            if (variation == null)
            {
                variation = GetComponent<SoundGroupVariation>();
                if (variation == null)
                {
                    return;
                }
            }
            variation.Step(Time.unscaledDeltaTime);
        }
    }
}
