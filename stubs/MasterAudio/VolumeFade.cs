// Stand-in for DarkTonic's Master Audio (audio plug-in): one volume fade, in real (unscaled) time, shared by the
// group fades, the variations and the playlist controllers.
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    internal sealed class VolumeFade
    {
        private readonly float from;
        private readonly float to;
        private readonly float duration;
        private float elapsed;

        public VolumeFade(float from, float to, float duration)
        {
            this.from = from;
            this.to = to;
            this.duration = duration;
        }

        /// <summary>True once a step has reached the target.</summary>
        public bool Done { get; private set; }

        /// <summary>Advances the fade by dt seconds and gives the volume there.</summary>
        public float Step(float dt)
        {
            elapsed += dt;
            float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            Done = t >= 1f;
            return Mathf.Lerp(from, to, t);
        }
    }
}
