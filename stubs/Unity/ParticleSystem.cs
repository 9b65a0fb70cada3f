// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: the modules are plain
// mutable settings (classes here, so `var main = ps.main; main.loop = false;` still writes
// through). Nothing is simulated or drawn; the system only counts the particles emitted by Emit
// until their lifetime ends, and a system with stopAction Destroy destroys its object once stopped
// (or, not looping, once its duration is over) and those have died.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_Curve;

            /// <summary>The constant (the upper one of two).</summary>
            public float constant { get => m_Max; set => m_Max = value; }

            public MinMaxCurve(float constant) : this() { m_Min = m_Max = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Min = min; m_Max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Multiplier = multiplier; m_Curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            Color m_Min, m_Max;
            Gradient m_Gradient;

            /// <summary>The colour (the upper one of two).</summary>
            public Color color { get => m_Max; set => m_Max = value; }

            public MinMaxGradient(Color color) : this() { m_Min = m_Max = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Min = min; m_Max = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            internal bool m_LifetimeSet;
            float m_Lifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; m_LifetimeSet = true; } }
        }

        [Serializable]
        public partial class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; } = ParticleSystemSimulationSpace.Local;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemStopAction stopAction { get; set; }
        }

        [Serializable]
        public partial class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
        }

        [Serializable]
        public partial class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        [Serializable]
        public partial class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public partial class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public partial class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public partial class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public partial class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
        }

        [Serializable]
        public partial class TrailModule
        {
            public bool enabled { get; set; }
            public float ratio { get; set; } = 1f;
            public MinMaxCurve lifetime { get; set; } = 1f;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
            public bool inheritParticleColor { get; set; } = true;
        }

        MainModule m_Main = new();
        EmissionModule m_Emission = new();
        ShapeModule m_Shape = new();
        VelocityOverLifetimeModule m_Velocity = new();
        ColorOverLifetimeModule m_Color = new();
        SizeOverLifetimeModule m_Size = new();
        RotationOverLifetimeModule m_Rotation = new();
        NoiseModule m_Noise = new();
        TrailModule m_Trails = new();
        [NonSerialized] readonly List<float> m_DeathTimes = new();
        [NonSerialized] bool m_Playing, m_Emitting;

        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_Velocity;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rotation;
        public NoiseModule noise => m_Noise;
        public TrailModule trails => m_Trails;

        public bool isPlaying => m_Playing;
        public bool isEmitting => m_Playing && m_Emitting && m_Emission.enabled;
        public int particleCount
        {
            get
            {
                m_DeathTimes.RemoveAll(t => t <= Time.time);
                return m_DeathTimes.Count;
            }
        }

        // A particle system always comes with its renderer (a clone gets the original's), and
        // plays on waking if asked to.
        internal override void OnAttached()
        {
            if (GameObject.s_ActivationSuspended == 0 && m_GameObject.GetComponent<ParticleSystemRenderer>() == null)
                m_GameObject.AttachComponent(typeof(ParticleSystemRenderer), activate: true);
        }
        internal override void OnAwake()
        {
            if (m_Main.playOnAwake) Play();
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_Playing = m_Emitting = true;
            // Unity runs the Destroy stop action only once the system has finished and its last
            // particle has died, but here a play that does not loop schedules the destruction
            // right away, after duration plus the constant start lifetime, whether or not anything
            // was emitted. For example, 5 and 5 destroy the object 10 seconds after Play.
            if (!m_Main.loop && m_Main.stopAction == ParticleSystemStopAction.Destroy)
                Destroy(m_GameObject, m_Main.duration + m_Main.startLifetime.constant);
            if (withChildren) foreach (ParticleSystem child in ChildSystems()) child.Play(false);
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_DeathTimes.Clear();
            m_Playing = false;
            if (withChildren) foreach (ParticleSystem child in ChildSystems()) child.Stop(false, stopBehavior);
            if (m_Main.stopAction == ParticleSystemStopAction.Destroy)
            {
                float last = 0f;
                foreach (float t in m_DeathTimes) last = MathF.Max(last, t - Time.time);
                Destroy(m_GameObject, last);
            }
        }

        /// <summary>
        /// The argument is ignored, so only this system's particles are cleared, while Unity's
        /// Clear(true) also clears the child systems.
        /// </summary>
        public void Clear(bool withChildren = true) => m_DeathTimes.Clear();

        public void Emit(int count) => Emit(new EmitParams(), count);
        public void Emit(EmitParams emitParams, int count)
        {
            float life = emitParams.m_LifetimeSet ? emitParams.startLifetime : m_Main.startLifetime.constant;
            for (int i = 0; i < count && m_DeathTimes.Count < m_Main.maxParticles; i++) m_DeathTimes.Add(Time.time + life);
        }

        IEnumerable<ParticleSystem> ChildSystems()
        {
            foreach (ParticleSystem ps in m_GameObject.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != this) yield return ps;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Material trailMaterial { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
    }
}
