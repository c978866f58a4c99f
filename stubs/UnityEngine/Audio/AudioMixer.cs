// Stand-in for Unity's UnityEngine.Audio mixer assets: an AudioMixer names its snapshots in its data and keeps the
// snapshot weights last transitioned to; it mixes nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>Names of the mixer's snapshots, as the asset's data gives them.</summary>
        [SerializeField]
        private string[] m_Snapshots = new string[0];

        private readonly Dictionary<string, AudioMixerSnapshot> snapshots = new Dictionary<string, AudioMixerSnapshot>();
        private readonly Dictionary<AudioMixerSnapshot, float> snapshotWeights = new Dictionary<AudioMixerSnapshot, float>();

        /// <summary>The snapshot of that name, or null if the mixer has none.</summary>
        public AudioMixerSnapshot FindSnapshot(string name)
        {
            AudioMixerSnapshot snapshot;
            if (snapshots.TryGetValue(name, out snapshot))
            {
                return snapshot;
            }
            if (m_Snapshots == null || Array.IndexOf(m_Snapshots, name) < 0)
            {
                return null;
            }

            snapshot = new AudioMixerSnapshot(this, name);
            snapshots.Add(name, snapshot);
            return snapshot;
        }

        /// <summary>Blends to the given snapshots with the given weights; the new weights replace the old ones.</summary>
        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
        {
            if (snapshots == null || weights == null || snapshots.Length != weights.Length)
            {
                throw new ArgumentException("The snapshots and weights arrays must have the same length.");
            }

            snapshotWeights.Clear();
            for (int i = 0; i < snapshots.Length; i++)
            {
                if (snapshots[i] != null)
                {
                    snapshotWeights[snapshots[i]] = weights[i];
                }
            }
        }
    }

    public class AudioMixerSnapshot : Object
    {
        internal AudioMixerSnapshot(AudioMixer mixer, string snapshotName)
        {
            audioMixer = mixer;
            name = snapshotName;
        }

        public AudioMixer audioMixer { get; private set; }
    }
}
