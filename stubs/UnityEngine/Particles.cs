// Stand-in for Unity's particle systems and gradients: the modules write through to their system's state; nothing is simulated or drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // The state behind the modules.
        private bool _playing = true, _emitting = true, _paused, _loop = true;
        private float _simulationSpeed = 1f, _time, _noiseFrequency = 0.5f;
        private int _maxParticles = 1000, _count;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravity = 0f, _rate = 10f, _noiseStrength = 1f;
        private MinMaxGradient _startColor = Color.white, _overLifetime = new Gradient();
        private ParticleSystemSimulationSpace _space;
        private bool _noise, _colorOverLifetime;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _radius = 1f;
        private SkinnedMeshRenderer _skinned;

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s._playing = s._emitting = true; s._paused = false; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s._playing = s._emitting = s._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s._count = 0; s._time = 0f; }
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public bool loop { get => s._loop; set => s._loop = value; }
            public MinMaxCurve startLifetime { get => s._startLifetime; set => s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => s._startSpeed; set => s._startSpeed = value; }
            public MinMaxCurve startSize { get => s._startSize; set => s._startSize = value; }
            public MinMaxGradient startColor { get => s._startColor; set => s._startColor = value; }
            public MinMaxCurve gravityModifier { get => s._gravity; set => s._gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._space; set => s._space = value; }
            public float simulationSpeed { get => s._simulationSpeed; set => s._simulationSpeed = value; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public MinMaxCurve rateOverTime { get => s._rate; set => s._rate = value; }
        }
        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public ParticleSystemShapeType shapeType { get => s._shapeType; set => s._shapeType = value; }
            public float radius { get => s._radius; set => s._radius = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s._skinned; set => s._skinned = value; }
        }
        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._noise; set => s._noise = value; }
            public MinMaxCurve strength { get => s._noiseStrength; set => s._noiseStrength = value; }
            public float frequency { get => s._noiseFrequency; set => s._noiseFrequency = value; }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._colorOverLifetime; set => s._colorOverLifetime = value; }
            public MinMaxGradient color { get => s._overLifetime; set => s._overLifetime = value; }
        }

        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax;
            /// <summary>
            /// In Unity, constant and constantMax are one stored value, so new
            /// MinMaxCurve(5f).constantMax reads 5 there. Here they are separate fields:
            /// constantMax is set to 0 and reads 0, and changing one never changes the other.
            /// </summary>
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = 0f; }
            public MinMaxCurve(float min, float max) { constant = 0f; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
