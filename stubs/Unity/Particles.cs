// Stand-in for Unity's particle, trail and line effects and gradients (engine not available
// here): ParticleSystem with module structs that write through to their system as in Unity,
// MinMaxGradient, ParticleSystemRenderer, TrailRenderer, LineRenderer, Gradient.
// Nothing is simulated; the settings are held so edits can be read back.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = Sorted(value); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = Sorted(value); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static GradientColorKey[] Sorted(GradientColorKey[] keys) => (keys ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray();
        static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys) => (keys ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray();
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Color m_ColorMin, m_ColorMax;
            Gradient m_GradientMin, m_GradientMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The settings live on the system; the module structs only point at it, as in Unity.
        MinMaxGradient startColor = new MinMaxGradient(Color.white);
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        bool colorOverLifetimeEnabled, colorBySpeedEnabled;
        MinMaxGradient lifetimeColor = new MinMaxGradient(new Gradient());
        MinMaxGradient trailLifetimeColor = new MinMaxGradient(Color.white), trailColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scalingMode; set => ps.scalingMode = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorOverLifetimeEnabled; set => ps.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => ps.lifetimeColor; set => ps.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem ps;
            internal ColorBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorBySpeedEnabled; set => ps.colorBySpeedEnabled = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient colorOverLifetime { get => ps.trailLifetimeColor; set => ps.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => ps.trailColor; set => ps.trailColor = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
        internal override bool HasGeometry => GetComponent<ParticleSystem>() != null;
    }

    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }
        /// <summary>
        /// An index outside positionCount throws IndexOutOfRangeException here, whereas Unity's
        /// LineRenderer logs an error and does not throw.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }
}
