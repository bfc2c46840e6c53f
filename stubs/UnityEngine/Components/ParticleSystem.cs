// Stand-in for UnityEngine.ParticleSystem: emitted particles are counted until their lifetime ends; nothing moves or draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        [System.NonSerialized] List<float> m_DeathTimes = new List<float>();

        /// <summary>
        /// Fixed at 5, Unity's default; Unity lets it be set.
        /// </summary>
        public float startLifetime { get; } = 5f;

        public int particleCount
        {
            get { m_DeathTimes.RemoveAll(t => t <= Time.time); return m_DeathTimes.Count; }
        }

        public void Emit(int count) { Add(startLifetime, count); }

        public void Emit(EmitParams emitParams, int count)
        {
            Add(emitParams.m_LifetimeSet ? emitParams.startLifetime : startLifetime, count);
        }

        void Add(float lifetime, int count)
        {
            for (int i = 0; i < count; i++) m_DeathTimes.Add(Time.time + lifetime);
        }

        public struct EmitParams
        {
            internal bool m_LifetimeSet;
            float m_StartLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get { return m_StartLifetime; } set { m_StartLifetime = value; m_LifetimeSet = true; } }

            public void ResetAxisOfRotation() { }
        }

        public struct Particle { }
    }
}
