// Stand-in for the Unity engine's particle system: a list of particles that scripts can read and
// write back, with play/stop state. Nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            /// <summary>
            /// Gives startSize unchanged; Unity applies the size modules over the particle's
            /// lifetime.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        private readonly List<Particle> _particles = new List<Particle>();
        public bool isEmitting { get; private set; }
        public bool isPlaying { get; private set; }
        public int particleCount => _particles.Count;

        public void Play(bool withChildren = true) { isPlaying = true; isEmitting = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { isPlaying = false; _particles.Clear(); }
        }
        /// <summary>
        /// IsAlive here reports only isEmitting; Unity also counts particles still alive after
        /// emission stops.
        /// </summary>
        public bool IsAlive(bool withChildren = true) => isEmitting;
        public void Emit(Particle particle) => _particles.Add(particle);
        public int GetParticles(Particle[] particles, int size)
        {
            int count = Math.Min(size, _particles.Count);
            _particles.CopyTo(0, particles, 0, count);
            return count;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < size; i++) _particles.Add(particles[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 1f;
        public float velocityScale { get; set; }
    }
}
