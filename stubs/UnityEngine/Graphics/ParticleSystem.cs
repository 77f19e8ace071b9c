// Stand-in for UnityEngine's ParticleSystem (Unity is not available here): no particles are made or drawn; the
// system keeps its play state, clock, seed and the main/emission/sub-emitter settings that the code sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        enum State
        {
            Stopped,
            Playing,
            Paused
        }

        State state;
        float simulationSpeed = 1f;
        bool emissionEnabled = true;

        bool loop = true;
        float duration = 5f;
        readonly List<ParticleSystem> subEmitterSystems = new List<ParticleSystem>();

        public float time;
        public uint randomSeed;
        public bool useAutoRandomSeed = true;

        public struct Particle
        {
            public Vector3 position;
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) => this.ps = ps;

            public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem ps;

            internal SubEmittersModule(ParticleSystem ps) => this.ps = ps;

            /// <summary>
            /// Nothing here adds a sub-emitter, so the count is always 0, whereas Unity's module
            /// has AddSubEmitter.
            /// </summary>
            public int subEmittersCount => ps.subEmitterSystems.Count;

            public ParticleSystem GetSubEmitterSystem(int index) => ps.subEmitterSystems[index];
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => state == State.Playing;
        public bool isPaused => state == State.Paused;
        public bool isStopped => state == State.Stopped;
        public bool isEmitting => state == State.Playing && emissionEnabled && (loop || time < duration);
        /// <summary>
        /// particleCount is always 0 and GetParticles copies nothing, because no particles exist
        /// here; Unity reports the live particles.
        /// </summary>
        public int particleCount => 0;

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.state = State.Playing;
            }
        }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.state == State.Playing)
                {
                    ps.state = State.Paused;
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.state = State.Stopped;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.time = 0f;
                }
            }
        }

        // Advances the clock by t seconds (from zero when restart is set) and leaves the system paused.
        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                float start = restart ? 0f : ps.time;
                ps.time = ps.loop && ps.duration > 0f ? (start + t) % ps.duration : Mathf.Min(start + t, ps.duration);
                ps.state = State.Paused;
            }
        }

        public int GetParticles(Particle[] particles, int size, int offset) => 0;
    }
}
