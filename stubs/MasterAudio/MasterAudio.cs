// Stand-in for DarkTonic's Master Audio (audio plug-in): the MasterAudio object keeps sound groups, buses,
// volumes, playing variations, playlists and custom events as state; no sound is played.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    /// <summary>
    /// The scene's audio manager. Its sound groups are the MasterAudioGroup children of its object; the
    /// groups named in soundGroupNames are created as children (one variation each) when it wakes.
    /// Group fades run on its Update, in real (unscaled) time as audio does.
    /// </summary>
    public class MasterAudio : MonoBehaviour
    {
        #region Configuration (set on the prefab by the start)

        public List<GroupBus> groupBuses = new List<GroupBus>();
        public List<string> soundGroupNames = new List<string>();
        public List<string> customEventNames = new List<string>();
        public List<Playlist> musicPlaylists = new List<Playlist>();
        public float masterAudioVolume = 1f;
        public float masterPlaylistVolume = 1f;

        #endregion

        private sealed class GroupFade
        {
            public MasterAudioGroup group;
            public VolumeFade fade;
        }

        private static MasterAudio instance;
        private static readonly List<ICustomEventReceiver> customEventReceivers = new List<ICustomEventReceiver>();
        private static readonly PlaySoundResult notPlayed = new PlaySoundResult(false, false, null);

        private Dictionary<string, MasterAudioGroup> groupsByName;
        private List<GroupFade> groupFades;
        private bool isReady;

        #region Lifetime

        private void Awake()
        {
            groupsByName = new Dictionary<string, MasterAudioGroup>(StringComparer.Ordinal);
            groupFades = new List<GroupFade>();

            foreach (string groupName in soundGroupNames)
            {
                if (!string.IsNullOrEmpty(groupName) && transform.Find(groupName) == null)
                {
                    CreateGroup(groupName);
                }
            }
            IndexGroups();

            instance = this;
            isReady = true;
        }

        private void OnDestroy()
        {
            isReady = false;
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            for (int i = groupFades.Count - 1; i >= 0; i--)
            {
                GroupFade fade = groupFades[i];
                fade.group.groupMasterVolume = fade.fade.Step(dt);
                fade.group.RefreshVolumes();
                if (fade.fade.Done)
                {
                    groupFades.RemoveAt(i);
                }
            }
        }

        private void CreateGroup(string groupName)
        {
            var groupObject = new GameObject(groupName);
            groupObject.transform.SetParent(transform, false);

            var variationObject = new GameObject(groupName);
            variationObject.transform.SetParent(groupObject.transform, false);
            variationObject.AddComponent<AudioSource>();
            variationObject.AddComponent<SoundGroupVariation>();

            // Added last so that its Awake finds the variation below it.
            groupObject.AddComponent<MasterAudioGroup>();
        }

        private void IndexGroups()
        {
            groupsByName.Clear();
            foreach (MasterAudioGroup group in GetComponentsInChildren<MasterAudioGroup>(true))
            {
                if (!groupsByName.ContainsKey(group.name))
                {
                    groupsByName.Add(group.name, group);
                }
            }
        }

        private MasterAudioGroup FindGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return null;
            }
            MasterAudioGroup group;
            if (!groupsByName.TryGetValue(groupName, out group) || group == null)
            {
                // Groups added under the object after it woke are picked up here.
                IndexGroups();
                groupsByName.TryGetValue(groupName, out group);
            }
            return group;
        }

        #endregion

        #region Instance and global volumes

        /// <summary>The live MasterAudio, or null when the scene has none.</summary>
        public static MasterAudio SafeInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<MasterAudio>();
                }
                return instance;
            }
        }

        /// <summary>True once a MasterAudio has woken and set up its groups (and until it is destroyed).</summary>
        public static bool SoundsReady
        {
            get
            {
                MasterAudio ma = SafeInstance;
                return ma != null && ma.isReady;
            }
        }

        /// <summary>The language of localized variations.</summary>
        public static SystemLanguage DynamicLanguage { get; set; } = SystemLanguage.Unknown;

        public static float MasterVolumeLevel
        {
            get
            {
                MasterAudio ma = SafeInstance;
                return ma != null ? ma.masterAudioVolume : 1f;
            }
            set
            {
                MasterAudio ma = InstanceToSet("master volume");
                if (ma == null) return;
                ma.masterAudioVolume = value;
                foreach (MasterAudioGroup group in ma.groupsByName.Values)
                {
                    if (group != null) group.RefreshVolumes();
                }
            }
        }

        public static float PlaylistMasterVolume
        {
            get
            {
                MasterAudio ma = SafeInstance;
                return ma != null ? ma.masterPlaylistVolume : 1f;
            }
            set
            {
                MasterAudio ma = InstanceToSet("playlist master volume");
                if (ma == null) return;
                ma.masterPlaylistVolume = value;
                PlaylistController.RefreshAllVolumes();
            }
        }

        /// <summary>The live MasterAudio, or null after a warning that the named volume is not set.</summary>
        private static MasterAudio InstanceToSet(string volumeName)
        {
            MasterAudio ma = SafeInstance;
            if (ma == null)
            {
                Debug.LogWarning("MasterAudio: no MasterAudio in the scene; the " + volumeName + " is not set.");
            }
            return ma;
        }

        #endregion

        #region Buses

        public static List<GroupBus> GroupBuses
        {
            get
            {
                MasterAudio ma = SafeInstance;
                return ma != null ? ma.groupBuses : new List<GroupBus>();
            }
        }

        /// <summary>The bus of that name, or null.</summary>
        public static GroupBus GrabBusByName(string busName)
        {
            MasterAudio ma = SafeInstance;
            if (ma == null || string.IsNullOrEmpty(busName))
            {
                return null;
            }
            return ma.groupBuses.Find(b => b != null && b.busName == busName);
        }

        public static void SetBusVolumeByName(string busName, float newVolume)
        {
            GroupBus bus = GrabBusByName(busName);
            if (bus == null)
            {
                Debug.LogError("MasterAudio: could not find bus '" + busName + "'.");
                return;
            }
            bus.volume = newVolume;
            foreach (MasterAudioGroup group in SafeInstance.groupsByName.Values)
            {
                if (group != null && group.busName == busName) group.RefreshVolumes();
            }
        }

        #endregion

        #region Sound groups

        /// <summary>The sound group of that name, or null (logged as an error when logIfMissing).</summary>
        public static MasterAudioGroup GrabGroup(string sType, bool logIfMissing = true)
        {
            MasterAudio ma = SafeInstance;
            MasterAudioGroup group = ma != null ? ma.FindGroup(sType) : null;
            if (group == null && logIfMissing)
            {
                Debug.LogError("MasterAudio: could not grab Sound Group '" + sType + "' because it does not exist in this Scene.");
            }
            return group;
        }

        /// <summary>Whether any variation of the group is playing now.</summary>
        public static bool IsSoundGroupPlaying(string sType)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return false;
            foreach (SoundGroupVariation variation in group.Variations)
            {
                if (variation.IsPlaying) return true;
            }
            return false;
        }

        /// <summary>
        /// Plays the next free variation of the group (top to bottom through the group's pool), at
        /// volumePercentage of the group/bus/master volume, after delaySoundTime seconds if given (then the
        /// result is scheduled, not yet played). pitch, isChaining and isSingleSubscribedPlay change nothing here.
        /// </summary>
        public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f,
            string variationName = null, bool isChaining = false, bool isSingleSubscribedPlay = false)
        {
            MasterAudio ma = SafeInstance;
            if (ma == null || !ma.isReady)
            {
                Debug.LogError("MasterAudio: no MasterAudio is ready in the scene; cannot play '" + sType + "'.");
                return notPlayed;
            }

            MasterAudioGroup group = ma.FindGroup(sType);
            if (group == null)
            {
                Debug.LogError("MasterAudio could not find sound: " + sType + ".");
                return notPlayed;
            }

            SoundGroupVariation variation = group.TakeFreeVariation(variationName);
            if (variation == null)
            {
                return notPlayed;
            }

            variation.Play(volumePercentage, delaySoundTime);
            bool scheduled = delaySoundTime > 0f;
            return new PlaySoundResult(!scheduled, scheduled, variation);
        }

        public static void StopAllOfSound(string sType)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            foreach (SoundGroupVariation variation in group.Variations)
            {
                if (variation.IsBusy) variation.Stop();
            }
        }

        public static void PauseSoundGroup(string sType)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            foreach (SoundGroupVariation variation in group.Variations)
            {
                variation.Pause();
            }
        }

        public static void UnpauseSoundGroup(string sType)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            foreach (SoundGroupVariation variation in group.Variations)
            {
                variation.Unpause();
            }
        }

        public static void SetGroupVolume(string sType, float volumeLevel)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            SafeInstance.groupFades.RemoveAll(f => f.group == group);
            group.groupMasterVolume = volumeLevel;
            group.RefreshVolumes();
        }

        /// <summary>Fades the group's volume to newVolume over fadeTime seconds; at once when fadeTime is 0.</summary>
        public static void FadeSoundGroupToVolume(string sType, float newVolume, float fadeTime)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            if (fadeTime <= 0f)
            {
                SetGroupVolume(sType, newVolume);
                return;
            }
            List<GroupFade> fades = SafeInstance.groupFades;
            fades.RemoveAll(f => f.group == group);
            fades.Add(new GroupFade { group = group, fade = new VolumeFade(group.groupMasterVolume, newVolume, fadeTime) });
        }

        /// <summary>Every variation of the group becomes available again to the next plays, from the top.</summary>
        public static void RefillSoundGroupPool(string sType)
        {
            MasterAudioGroup group = GrabGroup(sType);
            if (group == null) return;
            group.RefillPool();
        }

        #endregion

        #region Custom events

        public static bool CustomEventExists(string customEventName)
        {
            MasterAudio ma = SafeInstance;
            return ma != null && !string.IsNullOrEmpty(customEventName) && ma.customEventNames.Contains(customEventName);
        }

        public static void AddCustomEventReceiver(ICustomEventReceiver receiver, Transform receiverTransform)
        {
            if (receiver != null && !customEventReceivers.Contains(receiver))
            {
                customEventReceivers.Add(receiver);
            }
        }

        public static void RemoveCustomEventReceiver(ICustomEventReceiver receiver)
        {
            customEventReceivers.Remove(receiver);
        }

        #endregion
    }

    /// <summary>What a PlaySound call did: played now, scheduled for later, and on which variation.</summary>
    public sealed class PlaySoundResult
    {
        public bool SoundPlayed { get; private set; }
        public bool SoundScheduled { get; private set; }
        public SoundGroupVariation ActingVariation { get; private set; }

        internal PlaySoundResult(bool soundPlayed, bool soundScheduled, SoundGroupVariation actingVariation)
        {
            SoundPlayed = soundPlayed;
            SoundScheduled = soundScheduled;
            ActingVariation = actingVariation;
        }
    }

    /// <summary>A bus: groups routed to it are scaled by its volume.</summary>
    [Serializable]
    public class GroupBus
    {
        public string busName;
        public float volume = 1f;
    }

    public static class AudioUtil
    {
        /// <summary>True for a source that a variation or playlist controller paused and nothing has restarted.</summary>
        public static bool IsAudioPaused(AudioSource source)
        {
            if (source == null)
            {
                return false;
            }
            SoundGroupVariation variation = source.GetComponent<SoundGroupVariation>();
            if (variation != null)
            {
                return variation.IsPaused;
            }
            PlaylistController controller = source.GetComponent<PlaylistController>();
            return controller != null && controller.IsPaused;
        }
    }
}
