// Stand-in for UnityEngine's ParticleSystem: no particles are simulated or drawn, but the system's
// play state, its clock (from Time.time) and its module settings are real and kept.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    /// <summary>
    /// Play and Stop act on this system and the systems below it, as Unity's defaults do (Play only
    /// reaches systems on active objects). The clock runs on scaled time while playing: a looping
    /// system wraps at <see cref="MainModule.duration"/>, a non-looping one stops there (it never
    /// has live particles to wait for). Module structs write through to their system, so
    /// <c>var m = ps.main; m.loop = false;</c> sticks.
    /// </summary>
    public class ParticleSystem : Component
    {
        private float duration = 5f;
        private bool loop = true;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private bool emissionEnabled = true;
        private float rateOverTimeMultiplier = 10f;
        private float rateOverDistanceMultiplier;

        private bool playing;
        private bool paused;
        // Clock: while running, time = elapsedAtMark + (Time.time - markTime).
        private float elapsedAtMark;
        private float markTime;

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return playing && !paused;
            }
        }

        /// <summary>Emitting means playing: with no particles a stopped system has nothing left alive.</summary>
        public bool isEmitting
        {
            get { return isPlaying; }
        }

        /// <summary>Seconds into the current cycle.</summary>
        public float time
        {
            get
            {
                Advance();
                return CurrentElapsed();
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            if (!withChildren)
            {
                PlaySelf();
                return;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
            {
                ps.PlaySelf();
            }
        }

        public void Stop()
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.StopSelf();
            }
        }

        /// <summary>Removes live particles; there never are any here.</summary>
        public void Clear()
        {
        }

        private void PlaySelf()
        {
            Advance();
            if (playing && !paused)
            {
                return;
            }
            if (!playing)
            {
                elapsedAtMark = 0f;
            }
            playing = true;
            paused = false;
            markTime = Time.time;
        }

        private void StopSelf()
        {
            Advance();
            elapsedAtMark = CurrentElapsed();
            playing = false;
            paused = false;
        }

        private float CurrentElapsed()
        {
            float t = elapsedAtMark;
            if (playing && !paused)
            {
                t += Time.time - markTime;
            }
            if (t < 0f)
            {
                t = 0f;
            }
            if (loop)
            {
                return duration > 0f ? t % duration : 0f;
            }
            return t < duration ? t : duration;
        }

        /// <summary>Ends a non-looping system once its clock has run its duration.</summary>
        private void Advance()
        {
            if (playing && !paused && !loop && elapsedAtMark + (Time.time - markTime) >= duration)
            {
                elapsedAtMark = duration;
                playing = false;
            }
        }

        /// <summary>The system's main settings, read and written through to the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration
            {
                get { return system.duration; }
                set { system.duration = value; }
            }

            public bool loop
            {
                get { return system.loop; }
                set
                {
                    // Keep the clock continuous across the change.
                    system.elapsedAtMark = system.CurrentElapsed();
                    system.markTime = Time.time;
                    system.loop = value;
                }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.simulationSpace; }
                set { system.simulationSpace = value; }
            }
        }

        /// <summary>The system's emission settings, read and written through to the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.emissionEnabled; }
                set { system.emissionEnabled = value; }
            }

            public float rateOverTimeMultiplier
            {
                get { return system.rateOverTimeMultiplier; }
                set { system.rateOverTimeMultiplier = value; }
            }

            public float rateOverDistanceMultiplier
            {
                get { return system.rateOverDistanceMultiplier; }
                set { system.rateOverDistanceMultiplier = value; }
            }
        }
    }
}
