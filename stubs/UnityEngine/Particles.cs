// Stand-in for Unity's particle system (ParticleSystemModule), its curves and gradients: the
// system holds the module settings, modules are structs that write through to it, and Emit keeps
// a count of live particles with no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's shape types are defined here, with Unity's numbers; Unity has more.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    /// <summary>
    /// Unity also has a Custom simulation space, which this stub does not define.
    /// </summary>
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    /// <summary>
    /// Unity also has a TwoCurves mode, numbered 2, which this stub leaves out.
    /// </summary>
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoConstants = 3
    }

    /// <summary>
    /// Unity has further modes, such as TwoColors and RandomColor, that are not defined here.
    /// </summary>
    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1
    }

    public sealed class AnimationCurve
    {
        private readonly List<KeyValuePair<float, float>> m_keys = new List<KeyValuePair<float, float>>();

        // Keeps keys sorted by time and returns the new key's index; a key at a time that already
        // has one is refused with -1, as the engine does.
        public int AddKey(float time, float value)
        {
            int index = 0;
            while (index < m_keys.Count && m_keys[index].Key < time)
            {
                index++;
            }
            if (index < m_keys.Count && m_keys[index].Key == time)
            {
                return -1;
            }
            m_keys.Insert(index, new KeyValuePair<float, float>(time, value));
            return index;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();

        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : Array.Empty<GradientColorKey>();
            this.alphaKeys = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : Array.Empty<GradientAlphaKey>();
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        private readonly List<KeyValuePair<float, int>> m_liveBatches = new List<KeyValuePair<float, int>>();
        private bool m_rendererEnsured;

        // Module settings, reached through the module structs below.
        internal float m_duration = 5f;
        internal bool m_loop = true;
        internal bool m_playOnAwake = true;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_startLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSize = new MinMaxCurve(1f);
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal int m_maxParticles = 1000;
        internal bool m_emissionEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_shapeAngle = 25f;
        internal float m_shapeRadius = 1f;
        internal bool m_sizeOverLifetimeEnabled;
        internal MinMaxCurve m_sizeOverLifetimeSize = new MinMaxCurve(1f);
        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetimeColor = new MinMaxGradient(Color.white);
        internal bool m_velocityOverLifetimeEnabled;
        internal MinMaxCurve m_velocityOverLifetimeY = new MinMaxCurve(0f);

        // Each module getter also makes sure the renderer exists (see EnsureRenderer).
        public MainModule main => new MainModule(EnsureRenderer());

        public EmissionModule emission => new EmissionModule(EnsureRenderer());

        public ShapeModule shape => new ShapeModule(EnsureRenderer());

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(EnsureRenderer());

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(EnsureRenderer());

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(EnsureRenderer());

        // Host-facing: the sum of every count passed to Emit.
        public int TotalEmitted { get; private set; }

        // Host-facing: the number of Emit calls.
        public int EmitCalls { get; private set; }

        // Particles still alive at Time.time. Each emitted batch lives for the largest start
        // lifetime; an Emit adds no more than maxParticles allows.
        public int particleCount
        {
            get
            {
                PruneDead();
                int count = 0;
                for (int i = 0; i < m_liveBatches.Count; i++)
                {
                    count += m_liveBatches[i].Value;
                }
                return count;
            }
        }

        public void Emit(int count)
        {
            EnsureRenderer();
            EmitCalls++;
            if (count <= 0)
            {
                return;
            }
            TotalEmitted += count;
            int room = m_maxParticles - particleCount;
            int accepted = Math.Min(count, Math.Max(room, 0));
            if (accepted > 0)
            {
                m_liveBatches.Add(new KeyValuePair<float, int>(Time.time + m_startLifetime.constantMax, accepted));
            }
        }

        // The engine gives a particle system a renderer on the same object.
        private void Awake()
        {
            EnsureRenderer();
        }

        // Adds the renderer once. Called from Awake when the object model sends it to this
        // component, and otherwise on first use of a module or Emit.
        private ParticleSystem EnsureRenderer()
        {
            if (!m_rendererEnsured && gameObject != null)
            {
                m_rendererEnsured = true;
                if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
                {
                    gameObject.AddComponent<ParticleSystemRenderer>();
                }
            }
            return this;
        }

        private void PruneDead()
        {
            float now = Time.time;
            m_liveBatches.RemoveAll(batch => batch.Key <= now);
        }

        /// <summary>
        /// Unlike Unity, this struct has no implicit conversion from float, so a setting must be
        /// written as new MinMaxCurve(2f) where Unity accepts plain 2f.
        /// </summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            /// <summary>
            /// Unity's single-constant constructor leaves constantMin at 0 and sets only
            /// constantMax; here both take the constant.
            /// </summary>
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = default;
                this.gradient = gradient;
            }

            /// <summary>
            /// Unity also converts a Gradient implicitly to MinMaxGradient; in this stub only Color
            /// converts.
            /// </summary>
            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system)
            {
                m_system = system;
            }

            public float duration
            {
                get => m_system.m_duration;
                set => m_system.m_duration = value;
            }

            public bool loop
            {
                get => m_system.m_loop;
                set => m_system.m_loop = value;
            }

            public bool playOnAwake
            {
                get => m_system.m_playOnAwake;
                set => m_system.m_playOnAwake = value;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_system.m_simulationSpace;
                set => m_system.m_simulationSpace = value;
            }

            public MinMaxCurve startLifetime
            {
                get => m_system.m_startLifetime;
                set => m_system.m_startLifetime = value;
            }

            public MinMaxCurve startSpeed
            {
                get => m_system.m_startSpeed;
                set => m_system.m_startSpeed = value;
            }

            public MinMaxCurve startSize
            {
                get => m_system.m_startSize;
                set => m_system.m_startSize = value;
            }

            public MinMaxGradient startColor
            {
                get => m_system.m_startColor;
                set => m_system.m_startColor = value;
            }

            public int maxParticles
            {
                get => m_system.m_maxParticles;
                set => m_system.m_maxParticles = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled
            {
                get => m_system.m_emissionEnabled;
                set => m_system.m_emissionEnabled = value;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;

            internal ShapeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public ParticleSystemShapeType shapeType
            {
                get => m_system.m_shapeType;
                set => m_system.m_shapeType = value;
            }

            public float angle
            {
                get => m_system.m_shapeAngle;
                set => m_system.m_shapeAngle = value;
            }

            public float radius
            {
                get => m_system.m_shapeRadius;
                set => m_system.m_shapeRadius = value;
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled
            {
                get => m_system.m_sizeOverLifetimeEnabled;
                set => m_system.m_sizeOverLifetimeEnabled = value;
            }

            public MinMaxCurve size
            {
                get => m_system.m_sizeOverLifetimeSize;
                set => m_system.m_sizeOverLifetimeSize = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled
            {
                get => m_system.m_colorOverLifetimeEnabled;
                set => m_system.m_colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => m_system.m_colorOverLifetimeColor;
                set => m_system.m_colorOverLifetimeColor = value;
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled
            {
                get => m_system.m_velocityOverLifetimeEnabled;
                set => m_system.m_velocityOverLifetimeEnabled = value;
            }

            public MinMaxCurve y
            {
                get => m_system.m_velocityOverLifetimeY;
                set => m_system.m_velocityOverLifetimeY = value;
            }
        }
    }
}
