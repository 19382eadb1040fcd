// Stands in for Unity's ParticleSystem, its renderer and gradients: the system's settings only,
// which the module structs read and write through; no particles are simulated or drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Mesh }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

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
        GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        /// <summary>
        /// Any number of keys is accepted here, whereas Unity allows at most eight colour keys and
        /// eight alpha keys.
        /// </summary>
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public float constant { get => constantMax; set => constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // The settings, with Unity's defaults; the modules below are views onto them.
        float _duration = 5f, _gravity, _radius = 1f, _angle = 25f;
        bool _loop = true, _playOnAwake = true, _emitting = true, _shaped = true, _overLifetime, _trails, _custom;
        MinMaxCurve _lifetime = 5f, _speed = 5f, _size = 1f, _rate = 10f;
        MinMaxGradient _startColor = Color.white, _lifetimeColor = new Gradient(), _trailColor = Color.white;
        ParticleSystemSimulationSpace _space;
        ParticleSystemShapeType _shape = ParticleSystemShapeType.Cone;
        int _maxParticles = 1000;
        ParticleSystemCustomDataMode[] _customModes = new ParticleSystemCustomDataMode[2];
        MinMaxGradient[] _customColors = { Color.white, Color.white };
        // Play and Stop count for this system only, not for a copy of it (its id differs).
        int _ranBy;
        bool _running;

        protected internal override void OnAdded() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        // Until played or stopped, a system plays on awake when its object is active.
        public bool isPlaying => gameObject.activeInHierarchy && (_ranBy == GetInstanceID() ? _running : _playOnAwake);

        public void Play(bool withChildren = true) => Run(withChildren, true);
        /// <summary>
        /// stopBehavior is ignored and Stop only marks the systems as not running, whereas in Unity
        /// StopEmittingAndClear also removes the particles still alive.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => Run(withChildren, false);

        void Run(bool withChildren, bool running)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                system._ranBy = system.GetInstanceID();
                system._running = running;
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            /// <summary>
            /// This setter stores the duration at any time, whereas Unity warns and does not allow
            /// changing it while the system is playing.
            /// </summary>
            public float duration { get => s._duration; set => s._duration = value; }
            public bool loop { get => s._loop; set => s._loop = value; }
            public bool playOnAwake { get => s._playOnAwake; set => s._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s._lifetime; set => s._lifetime = value; }
            public MinMaxCurve startSpeed { get => s._speed; set => s._speed = value; }
            public MinMaxCurve startSize { get => s._size; set => s._size = value; }
            public MinMaxGradient startColor { get => s._startColor; set => s._startColor = value; }
            public float gravityModifier { get => s._gravity; set => s._gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._space; set => s._space = value; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s._emitting; set => s._emitting = value; }
            public MinMaxCurve rateOverTime { get => s._rate; set => s._rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s._shaped; set => s._shaped = value; }
            public ParticleSystemShapeType shapeType { get => s._shape; set => s._shape = value; }
            public float radius { get => s._radius; set => s._radius = value; }
            public float angle { get => s._angle; set => s._angle = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s._overLifetime; set => s._overLifetime = value; }
            public MinMaxGradient color { get => s._lifetimeColor; set => s._lifetimeColor = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s._trails; set => s._trails = value; }
            public MinMaxGradient colorOverLifetime { get => s._trailColor; set => s._trailColor = value; }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem s;
            internal CustomDataModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s._custom; set => s._custom = value; }
            /// <summary>
            /// GetMode always gives Disabled here, because nothing in this stub writes a stream's
            /// mode, whereas in Unity a stream can be set to Vector or Color.
            /// </summary>
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s._customModes[(int)stream];
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s._customColors[(int)stream];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s._customColors[(int)stream] = gradient;
        }
    }
}
