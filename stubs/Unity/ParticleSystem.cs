// Stand-in for Unity's engine: ParticleSystem, which keeps the values set through its modules.

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public class ParticleSystem : Component
    {
        // The values behind the modules; the module structs read and write these.
        internal bool m_emissionEnabled = true;
        internal float m_rateOverTime = 10f, m_rateOverDistance;
        internal Burst[] m_bursts = new Burst[0];
        internal int m_maxParticles = 1000;

        // The particles alive; nothing here emits them, so a test sets the count.
        public int particleCount { get; set; }

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);

        public struct EmissionModule
        {
            readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
            public float rateOverTimeMultiplier { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => m_system.m_rateOverDistance; set => m_system.m_rateOverDistance = value; }
            public int burstCount => m_system.m_bursts.Length;
            public Burst GetBurst(int index) => m_system.m_bursts[index];
            public void SetBurst(int index, Burst burst) => m_system.m_bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => m_system.m_bursts = (Burst[])bursts.Clone();
        }

        public struct MainModule
        {
            readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }

            public int maxParticles { get => m_system.m_maxParticles; set => m_system.m_maxParticles = value; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            // The chance from 0 to 1 that the burst fires.
            public float probability { get; set; }

            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
        }

        // A value that is a constant, a range between two constants, or a curve (scaled by curveMultiplier).
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            // The constant is the same value as constantMax, as in Unity.
            public float constant { get => constantMax; set => constantMax = value; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }
}
