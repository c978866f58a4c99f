// Stand-in for Unity's Animator: keeps its parameters and, per layer, the state last played and how far it has
// played (advanced each frame at its speed, and by Update); it animates nothing and has no state machine.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    /// <summary>Information about a state of an Animator layer.</summary>
    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal float m_NormalizedTime;
        internal float m_Length;

        public int fullPathHash => m_FullPath;

        public int shortNameHash => m_Name;

        /// <summary>Whole cycles played before the integer part, progress in the current cycle after it.</summary>
        public float normalizedTime => m_NormalizedTime;

        /// <summary>Length of the state in seconds.</summary>
        public float length => m_Length;

        /// <summary>True if the name is this state's short name or its full "Layer.State" path.</summary>
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_FullPath || hash == m_Name;
        }
    }

    /// <summary>A clip played by the current state, with its blend weight.</summary>
    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;

        public AnimationClip clip => m_Clip;
    }

    public class Animator : Behaviour, IPlaybackClockListener
    {
        /// <summary>Length given to a state: there are no clips, and Unity's empty states last one second.</summary>
        private const float StateLength = 1f;

        private const string BaseLayerName = "Base Layer";

        /// <summary>Every string hashed so far, so that a state played by hash can be named.</summary>
        private static readonly Dictionary<int, string> hashedNames = new Dictionary<int, string>();

        private static readonly uint[] crcTable = BuildCrcTable();

        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> integers = new Dictionary<int, int>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<int, LayerState> layers = new Dictionary<int, LayerState>();

        public Animator()
        {
            PlaybackClock.Register(this);
        }

        #region Properties

        /// <summary>Playback speed multiplier; a run-time value, as in Unity, so a copy of the object plays at 1.</summary>
        [field: NonSerialized]
        public float speed { get; set; } = 1f;

        public AnimatorUpdateMode updateMode { get; set; }

        public bool isInitialized => true;

        #endregion

        #region Hashes

        /// <summary>A stable hash (CRC-32 of the UTF-8 text), the same value wherever it is computed.</summary>
        public static int StringToHash(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            int hash = unchecked((int)(crc ^ 0xFFFFFFFFu));
            lock (hashedNames)
            {
                hashedNames[hash] = name;
            }
            return hash;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        private static string NameOfHash(int hash)
        {
            lock (hashedNames)
            {
                string name;
                return hashedNames.TryGetValue(hash, out name) ? name : null;
            }
        }

        #endregion

        #region Parameters

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public void SetBool(int id, bool value) => bools[id] = value;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id)
        {
            bool value;
            return bools.TryGetValue(id, out value) && value;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);

        public void SetFloat(int id, float value) => floats[id] = value;

        public float GetFloat(string name) => GetFloat(StringToHash(name));

        public float GetFloat(int id)
        {
            float value;
            return floats.TryGetValue(id, out value) ? value : 0f;
        }

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);

        public void SetInteger(int id, int value) => integers[id] = value;

        public int GetInteger(string name) => GetInteger(StringToHash(name));

        public int GetInteger(int id)
        {
            int value;
            return integers.TryGetValue(id, out value) ? value : 0;
        }

        /// <summary>A trigger stays set until it is reset: there is no state machine here to consume it.</summary>
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void SetTrigger(int id) => triggers.Add(id);

        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

        public void ResetTrigger(int id) => triggers.Remove(id);

        #endregion

        #region States

        public string GetLayerName(int layerIndex)
        {
            return layerIndex == 0 ? BaseLayerName : "Layer " + layerIndex;
        }

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState state = GetLayer(layerIndex);
            return new AnimatorStateInfo
            {
                m_FullPath = state.fullPathHash,
                m_Name = state.shortNameHash,
                m_NormalizedTime = state.normalizedTime,
                m_Length = StateLength
            };
        }

        /// <summary>There are no transitions, so the next state is always the empty one.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        /// <summary>States play no clips here.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        /// <summary>
        /// Makes the named state ("State" or "Layer.State") current; with no normalized time given, a state that is
        /// already current keeps its time and another one starts from 0.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int layerIndex = layer < 0 ? LayerOfPath(stateName) : layer;
            string layerPrefix = GetLayerName(layerIndex) + ".";
            string shortName = stateName ?? string.Empty;
            if (shortName.StartsWith(layerPrefix, StringComparison.Ordinal))
            {
                shortName = shortName.Substring(layerPrefix.Length);
            }
            EnterState(layerIndex, StringToHash(layerPrefix + shortName), StringToHash(shortName), normalizedTime);
        }

        /// <summary>The layer a "Layer.State" path names, else the base layer.</summary>
        private int LayerOfPath(string stateName)
        {
            int dot = stateName == null ? -1 : stateName.IndexOf('.');
            if (dot > 0)
            {
                string prefix = stateName.Substring(0, dot);
                int index;
                if (prefix.StartsWith("Layer ", StringComparison.Ordinal) && int.TryParse(prefix.Substring(6), out index) && index > 0)
                {
                    return index;
                }
            }
            return 0;
        }

        /// <summary>Plays a state by the hash of its short name or of its full path.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string name = NameOfHash(stateNameHash);
            if (name != null && stateNameHash != 0)
            {
                Play(name, layer, normalizedTime);
                return;
            }

            // A hash never computed here (or 0, the default state) names no known state: keep it as both hashes.
            EnterState(layer < 0 ? 0 : layer, stateNameHash, stateNameHash, normalizedTime);
        }

        /// <summary>Advances every layer's state by deltaTime seconds at the animator's speed.</summary>
        public void Update(float deltaTime)
        {
            float step = deltaTime * speed / StateLength;
            foreach (LayerState state in layers.Values)
            {
                state.normalizedTime += step;
            }
        }

        void IPlaybackClockListener.OnPlaybackFrame()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            Update(updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        private void EnterState(int layerIndex, int fullPathHash, int shortNameHash, float normalizedTime)
        {
            LayerState state = GetLayer(layerIndex);
            bool isSameState = state.fullPathHash == fullPathHash;
            state.fullPathHash = fullPathHash;
            state.shortNameHash = shortNameHash;
            if (!float.IsNegativeInfinity(normalizedTime))
            {
                state.normalizedTime = normalizedTime;
            }
            else if (!isSameState)
            {
                state.normalizedTime = 0f;
            }
        }

        /// <summary>A layer nothing was played on is in its default state, of hash 0, which plays from the start.</summary>
        private LayerState GetLayer(int layerIndex)
        {
            LayerState state;
            if (!layers.TryGetValue(layerIndex, out state))
            {
                state = new LayerState();
                layers.Add(layerIndex, state);
            }
            return state;
        }

        private sealed class LayerState
        {
            public int fullPathHash;
            public int shortNameHash;
            public float normalizedTime;
        }

        #endregion
    }
}
