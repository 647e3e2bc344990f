// Stand-in for the Unity engine (UnityEngine): particle systems: module settings that read back, and a count-only simulation (emission, lifetimes).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, TwoColors = 2 }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant) => mode = ParticleSystemCurveMode.Constant;
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            /// <summary>
            /// TwoCurves evaluates the single curve, just as Curve does; Unity picks a value
            /// between curveMin and curveMax, which this stub lacks.
            /// </summary>
            public float Evaluate(float time, float lerpFactor = 1f) => mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves
                ? (curve?.Evaluate(time) ?? 0f) * curveMultiplier : Mathf.Lerp(constantMin, constantMax, lerpFactor);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this(color, color) => mode = ParticleSystemGradientMode.Color;
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>
        /// Only time and count exist here; Unity's bursts also have cycle count, repeat interval
        /// and probability, so each burst in this stub fires at most once per loop.
        /// </summary>
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        /// <summary>
        /// Velocity, shape, size, noise, collision and inherit-velocity settings are stored only so
        /// they can be read back; no particle has a position, speed or colour in this stub, unlike
        /// Unity, and only lifetimes are simulated.
        /// </summary>
        private struct Data
        {
            public bool enabled, loop, playOnAwake;
            public float duration, f1, f2;
            public int maxParticles;
            public MinMaxCurve a, b, c, d, e;
            public MinMaxGradient color;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemShapeType shape;
            public Burst[] bursts;
        }

        private Data _main = new Data { duration = 5f, loop = true, playOnAwake = true, b = 5f, c = 5f, d = 1f, color = Color.white, maxParticles = 1000 };
        private Data _emission = new Data { enabled = true, a = 10f, bursts = new Burst[0] };
        private Data _shape = new Data { enabled = true, shape = ParticleSystemShapeType.Cone, f1 = 1f };
        private Data _velocity, _size = new Data { a = 1f }, _noise = new Data { a = 1f, f2 = 0.5f }, _collision, _inherit;
        private bool _playing, _emitting;
        private float _time, _accum;
        private float[] _ages = new float[0];

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get => s._main.loop; set => s._main.loop = value; }
            public bool playOnAwake { get => s._main.playOnAwake; set => s._main.playOnAwake = value; }
            public float duration { get => s._main.duration; set => s._main.duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._main.space; set => s._main.space = value; }
            public MinMaxCurve startDelay { get => s._main.a; set => s._main.a = value; }
            public MinMaxCurve startLifetime { get => s._main.b; set => s._main.b = value; }
            public MinMaxCurve startSpeed { get => s._main.c; set => s._main.c = value; }
            public MinMaxCurve startSize { get => s._main.d; set => s._main.d = value; }
            public MinMaxCurve gravityModifier { get => s._main.e; set => s._main.e = value; }
            public MinMaxGradient startColor { get => s._main.color; set => s._main.color = value; }
            public int maxParticles { get => s._main.maxParticles; set => s._main.maxParticles = Mathf.Max(0, value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._emission.enabled; set => s._emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s._emission.a; set => s._emission.a = value; }
            public void SetBursts(Burst[] bursts) => s._emission.bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._shape.enabled; set => s._shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s._shape.shape; set => s._shape.shape = value; }
            public float radius { get => s._shape.f1; set => s._shape.f1 = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._velocity.enabled; set => s._velocity.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s._velocity.space; set => s._velocity.space = value; }
            public MinMaxCurve x { get => s._velocity.a; set => s._velocity.a = value; }
            public MinMaxCurve y { get => s._velocity.b; set => s._velocity.b = value; }
            public MinMaxCurve z { get => s._velocity.c; set => s._velocity.c = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._size.enabled; set => s._size.enabled = value; }
            public MinMaxCurve size { get => s._size.a; set => s._size.a = value; }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._noise.enabled; set => s._noise.enabled = value; }
            public MinMaxCurve strength { get => s._noise.a; set => s._noise.a = value; }
            public float frequency { get => s._noise.f2; set => s._noise.f2 = value; }
            public MinMaxCurve scrollSpeed { get => s._noise.b; set => s._noise.b = value; }
        }

        public struct CollisionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._collision.enabled; set => s._collision.enabled = value; }
        }

        public struct InheritVelocityModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s._inherit.enabled; set => s._inherit.enabled = value; }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public CollisionModule collision => new CollisionModule { s = this };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { s = this };

        public bool isPlaying => _playing;

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren))
            {
                if (!p._playing) p._time = p._accum = 0f;
                p._playing = p._emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Systems(withChildren))
            {
                p._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._ages = new float[0];
                if (p._ages.Length == 0) p._playing = false;
            }
        }

        public void Emit(int count)
        {
            var ages = new List<float>(_ages);
            // Each emitted particle keeps only its remaining lifetime, drawn from startLifetime;
            // Unity also gives it a position, velocity, size and colour.
            for (int i = 0; i < count && ages.Count < _main.maxParticles; i++) ages.Add(Mathf.Max(0.0001f, _main.b.Evaluate(0f, Random.value)));
            _ages = ages.ToArray();
        }

        private void OnEnable()
        {
            if (_main.playOnAwake) Play(false);
        }

        private void OnDisable()
        {
            _ages = new float[0];
            _playing = _emitting = false;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _ages = System.Array.FindAll(System.Array.ConvertAll(_ages, a => a - dt), a => a > 0f);
            if (!_playing) return;
            // startDelay is taken at the midpoint of its range on every frame, whereas Unity picks
            // one delay each time the system starts playing.
            float before = _time - _main.a.Evaluate(0f, 0.5f), after = before + dt;
            _time += dt;
            if (_emitting && after > 0f && _emission.enabled)
            {
                float t = _main.loop ? Mathf.Repeat(Mathf.Max(0f, before), _main.duration) : Mathf.Max(0f, before);
                _accum += _emission.a.Evaluate(t / Mathf.Max(0.0001f, _main.duration), Random.value) * Mathf.Min(dt, after);
                int n = (int)_accum;
                _accum -= n;
                foreach (var b in _emission.bursts)
                    if (b.time >= t && b.time < t + dt) n += (int)b.count.Evaluate(0f, Random.value);
                Emit(n);
            }
            if (_emitting && !_main.loop && after >= _main.duration) _emitting = false;
            if (!_emitting && _ages.Length == 0) _playing = false;
        }
    }
}
