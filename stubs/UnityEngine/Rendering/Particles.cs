// Stand-in for UnityEngine.ParticleSystem, its modules and ParticleSystemRenderer (Unity's own engine is not
// available here): the settings are kept on the system (the module structs read and write them there) and
// Play/Stop keep the play state; no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Stretch = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // main
        internal bool mainLoop = true, mainPlayOnAwake = true;
        internal float duration = 5f, gravity, startDelay;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        internal MinMaxGradient startColor = Color.white;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        // emission
        internal MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
        internal Burst[] bursts = new Burst[0];
        // shape
        internal bool shapeEnabled = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float shapeAngle = 25f, shapeRadius = 1f, shapeRadiusThickness = 1f;
        // size / colour over lifetime
        internal bool sizeEnabled, colorEnabled;
        internal MinMaxCurve sizeCurve = 1f;
        internal MinMaxGradient colorGradient = Color.white;
        // sub-emitters
        internal bool subEnabled;
        internal ParticleSystem[] subSystems = new ParticleSystem[0];

        bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => playing;
        /// <summary>
        /// Nothing advances time here, so it changes only when it is set or cleared by Stop. Unity
        /// moves it forward with the playback position while the system plays.
        /// </summary>
        public float time { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var s in Systems(withChildren)) s.playing = true;
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                // Without simulated particles nothing is left alive once emitting stops.
                s.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.time = 0f;
            }
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
            }
            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                constant = max;
            }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short minCount, short maxCount) : this()
            {
                this.time = time;
                this.minCount = minCount;
                this.maxCount = maxCount;
                cycleCount = 1;
            }
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public int cycleCount { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.mainLoop; set => s.mainLoop = value; }
            public bool playOnAwake { get => s.mainPlayOnAwake; set => s.mainPlayOnAwake = value; }
            public float duration
            {
                get => s.duration;
                set
                {
                    if (s.isPlaying) { Debug.LogWarning("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles."); return; }
                    s.duration = value;
                }
            }
            /// <summary>
            /// Only the constant part of the value is kept, so a curve or a min/max range set here
            /// is read back as a plain constant. Unity keeps the whole MinMaxCurve. The same holds
            /// for gravityModifier below.
            /// </summary>
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value.constant; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constant; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float radiusThickness { get => s.shapeRadiusThickness; set => s.shapeRadiusThickness = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.subEnabled; set => s.subEnabled = value; }
            /// <summary>
            /// No public member here adds a sub-emitter, so the count stays at whatever the
            /// internal array holds. Unity counts the sub-emitters configured on the system.
            /// </summary>
            public int subEmittersCount => s.subSystems.Length;
            public ParticleSystem GetSubEmitterSystem(int index) => s.subSystems[index];
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
