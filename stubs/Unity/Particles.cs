// Stand-in for Unity's ParticleSystem: modules are plain values written through to the system; emitted particles are kept, move and die by their lifetime as time passes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f, maxParticleSize = 0.5f;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal int mode; // 0 constant, 1 curve, 2 two constants
            internal float a, b, mul;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = 0; a = b = constant; mul = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = 2; a = min; b = max; mul = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = 1; a = b = 0f; mul = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Eval(float t, float rnd) => mode == 1 ? (curve != null ? curve.Evaluate(t) : 0f) * mul : mode == 2 ? a + (b - a) * rnd : a;
        }

        public struct MinMaxGradient
        {
            internal Color c0, c1; internal bool two;
            public MinMaxGradient(Color color) { c0 = c1 = color; two = false; }
            public MinMaxGradient(Color min, Color max) { c0 = min; c1 = max; two = true; }
            /// <summary>
            /// The gradient is ignored and white is used instead, while Unity evaluates the
            /// gradient.
            /// </summary>
            public MinMaxGradient(Gradient gradient) { c0 = c1 = Color.white; two = false; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            internal Color Pick(float rnd) => two ? Color.Lerp(c0, c1, rnd) : c0;
        }

        public struct Particle
        {
            public Vector3 position, velocity, startSize3D;
            public float startSize, remainingLifetime, startLifetime;
            public Color32 startColor;
            public uint randomSeed;
            public float GetCurrentSize(ParticleSystem system)
            {
                float life = startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 0f;
                var sol = system.solD;
                return startSize * (sol.enabled ? sol.size.Eval(Mathf.Clamp01(life), (randomSeed % 1000) / 1000f) : 1f);
            }
        }

        public struct EmitParams
        {
            internal bool hasPos, hasVel, hasSize, hasSize3D, hasLife, hasColor;
            Vector3 pos, vel, size3D; float size, life; Color32 col;
            public Vector3 position { get => pos; set { pos = value; hasPos = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVel = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public Vector3 startSize3D { get => size3D; set { size3D = value; hasSize3D = true; } }
            public float startLifetime { get => life; set { life = value; hasLife = true; } }
            public Color32 startColor { get => col; set { col = value; hasColor = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        internal struct MainData
        {
            public bool loop, playOnAwake, startSize3D;
            public float duration, simulationSpeed;
            public int maxParticles;
            public MinMaxCurve startLifetime, startSize, startSizeX, startSizeY, startSizeZ, startSpeed, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
        }
        internal struct ShapeData { public ParticleSystemShapeType shapeType; public float radius, radiusThickness; public Vector3 rotation; }
        /// <summary>
        /// Of the lifetime modules only the size one has an effect, through GetCurrentSize;
        /// velocity, limit, colour, rotation, noise and texture-sheet settings are stored and read
        /// back but never applied to particles, while Unity applies every enabled module.
        /// </summary>
        internal struct VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z, radial; }
        internal struct LimitData { public bool enabled; public MinMaxCurve limit; public float dampen; }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct SizeData { public bool enabled; public MinMaxCurve size; }
        internal struct RotationData { public bool enabled; public MinMaxCurve z; }
        internal struct NoiseData { public bool enabled; public MinMaxCurve strength, scrollSpeed; public float frequency; }
        internal struct SheetData { public bool enabled; public int numTilesX, numTilesY; public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime, startFrame; public int cycleCount; }

        [SerializeField] internal MainData mainD = new MainData
        {
            loop = true, playOnAwake = true, duration = 5f, simulationSpeed = 1f, maxParticles = 1000, startLifetime = 5f, startSize = 1f,
            startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startSpeed = 5f, startColor = Color.white
        };
        [SerializeField] internal MinMaxCurve rate = 10f;
        /// <summary>
        /// Only radius is used: each shape emits from a random point inside a sphere of that
        /// radius, so the circle and hemisphere types, the thickness and the rotation change
        /// nothing, unlike Unity.
        /// </summary>
        [SerializeField] internal ShapeData shapeD = new ShapeData { shapeType = ParticleSystemShapeType.Sphere, radius = 1f, radiusThickness = 1f };
        [SerializeField] internal VelocityData velD;
        [SerializeField] internal LimitData limD;
        [SerializeField] internal ColorData colD;
        [SerializeField] internal SizeData solD;
        [SerializeField] internal RotationData rotD;
        [SerializeField] internal NoiseData noiseD;
        [SerializeField] internal SheetData sheetD;

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.mainD.loop; set => s.mainD.loop = value; }
            public float duration { get => s.mainD.duration; set => s.mainD.duration = value; }
            public bool playOnAwake { get => s.mainD.playOnAwake; set => s.mainD.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.mainD.startLifetime; set => s.mainD.startLifetime = value; }
            public MinMaxCurve startSize { get => s.mainD.startSize; set => s.mainD.startSize = value; }
            public bool startSize3D { get => s.mainD.startSize3D; set => s.mainD.startSize3D = value; }
            public MinMaxCurve startSizeX { get => s.mainD.startSizeX; set => s.mainD.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.mainD.startSizeY; set => s.mainD.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.mainD.startSizeZ; set => s.mainD.startSizeZ = value; }
            public MinMaxCurve startSpeed { get => s.mainD.startSpeed; set => s.mainD.startSpeed = value; }
            public MinMaxCurve startRotation { get => s.mainD.startRotation; set => s.mainD.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.mainD.gravityModifier; set => s.mainD.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.mainD.startColor; set => s.mainD.startColor = value; }
            public int maxParticles { get => s.mainD.maxParticles; set => s.mainD.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainD.simulationSpace; set => s.mainD.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mainD.scalingMode; set => s.mainD.scalingMode = value; }
            public float simulationSpeed { get => s.mainD.simulationSpeed; set => s.mainD.simulationSpeed = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rate; set { s.Advance(); s.rate = value; } }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeD.shapeType; set => s.shapeD.shapeType = value; }
            public float radius { get => s.shapeD.radius; set => s.shapeD.radius = value; }
            public float radiusThickness { get => s.shapeD.radiusThickness; set => s.shapeD.radiusThickness = value; }
            public Vector3 rotation { get => s.shapeD.rotation; set => s.shapeD.rotation = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velD.enabled; set => s.velD.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velD.space; set => s.velD.space = value; }
            public MinMaxCurve x { get => s.velD.x; set => s.velD.x = value; }
            public MinMaxCurve y { get => s.velD.y; set => s.velD.y = value; }
            public MinMaxCurve z { get => s.velD.z; set => s.velD.z = value; }
            public MinMaxCurve radial { get => s.velD.radial; set => s.velD.radial = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limD.enabled; set => s.limD.enabled = value; }
            public MinMaxCurve limit { get => s.limD.limit; set => s.limD.limit = value; }
            public float dampen { get => s.limD.dampen; set => s.limD.dampen = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colD.enabled; set => s.colD.enabled = value; }
            public MinMaxGradient color { get => s.colD.color; set => s.colD.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.solD.enabled; set => s.solD.enabled = value; }
            public MinMaxCurve size { get => s.solD.size; set => s.solD.size = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rotD.enabled; set => s.rotD.enabled = value; }
            public MinMaxCurve z { get => s.rotD.z; set => s.rotD.z = value; }
        }
        public struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.noiseD.enabled; set => s.noiseD.enabled = value; }
            public MinMaxCurve strength { get => s.noiseD.strength; set => s.noiseD.strength = value; }
            public float frequency { get => s.noiseD.frequency; set => s.noiseD.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseD.scrollSpeed; set => s.noiseD.scrollSpeed = value; }
        }
        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sheetD.enabled; set => s.sheetD.enabled = value; }
            public int numTilesX { get => s.sheetD.numTilesX; set => s.sheetD.numTilesX = value; }
            public int numTilesY { get => s.sheetD.numTilesY; set => s.sheetD.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.sheetD.animation; set => s.sheetD.animation = value; }
            public MinMaxCurve frameOverTime { get => s.sheetD.frameOverTime; set => s.sheetD.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.sheetD.startFrame; set => s.sheetD.startFrame = value; }
            public int cycleCount { get => s.sheetD.cycleCount; set => s.sheetD.cycleCount = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        readonly List<Particle> parts = new List<Particle>();
        /// <summary>
        /// Every system starts from the same seed, so two systems set up alike emit identical
        /// particles, while Unity gives each system its own random seed by default.
        /// </summary>
        readonly System.Random rng = new System.Random(7);
        bool playing = true, begun;
        float last = float.NaN, emitDebt;

        // Ages the kept particles up to Time.time (scaled by simulationSpeed), moves them by their
        // velocity, drops the dead ones and adds the ones the emission rate calls for while playing.
        void Advance()
        {
            // The host adds the renderer with the system; here it comes with the system's first use.
            if (gameObject && !GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            // Time passes for the particles only when one of the public calls below or the
            // emission rate setter runs, so a system left untouched catches up in one step at its
            // next call, unlike Unity, which simulates every frame.
            float now = Time.time;
            if (!begun) { begun = true; playing = mainD.playOnAwake && playing; }
            float dt = float.IsNaN(last) ? 0f : Math.Max(0f, now - last) * mainD.simulationSpeed;
            last = now;
            if (dt <= 0f) return;
            // Gravity is a fixed -9.81 on y here, while Unity scales Physics.gravity by
            // gravityModifier.
            float g = -9.81f * mainD.gravityModifier.Eval(0f, 0.5f);
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var p = parts[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { parts.RemoveAt(i); continue; }
                p.velocity += new Vector3(0f, g * dt, 0f);
                p.position += p.velocity * dt;
                parts[i] = p;
            }
            if (playing)
            {
                // loop and duration are never checked, so a non-looping system keeps emitting,
                // while Unity stops it once its duration has passed.
                emitDebt += rate.Eval(0f, (float)rng.NextDouble()) * dt;
                int n = (int)emitDebt;
                if (n > 0) { emitDebt -= n; Spawn(n, default); }
            }
        }

        void Spawn(int count, EmitParams e)
        {
            bool world = mainD.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 origin = world ? transform.position : Vector3.zero;
            for (int i = 0; i < count && parts.Count < mainD.maxParticles; i++)
            {
                float r() => (float)rng.NextDouble();
                var dir = new Vector3(r() * 2f - 1f, r() * 2f - 1f, r() * 2f - 1f);
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
                float life = e.hasLife ? e.startLifetime : mainD.startLifetime.Eval(0f, r());
                parts.Add(new Particle
                {
                    position = e.hasPos ? e.position + (e.applyShapeToPosition ? dir * shapeD.radius * r() : Vector3.zero) : origin + dir * shapeD.radius * r(),
                    velocity = e.hasVel ? e.velocity : dir * mainD.startSpeed.Eval(0f, r()),
                    startSize = e.hasSize ? e.startSize : mainD.startSize.Eval(0f, r()),
                    startSize3D = e.hasSize3D ? e.startSize3D : new Vector3(mainD.startSizeX.Eval(0f, r()), mainD.startSizeY.Eval(0f, r()), mainD.startSizeZ.Eval(0f, r())),
                    startColor = e.hasColor ? e.startColor : (Color32)mainD.startColor.Pick(r()),
                    startLifetime = life, remainingLifetime = life,
                    randomSeed = (uint)rng.Next(),
                });
            }
        }

        public void Emit(int count) { Advance(); Spawn(count, default); }
        public void Emit(EmitParams emitParams, int count) { Advance(); Spawn(count, emitParams); }

        /// <summary>
        /// Child systems are not started here, while Unity's Play() also plays children by default.
        /// </summary>
        public void Play() { Advance(); begun = true; playing = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Advance(); begun = true; playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) parts.Clear();
            if (withChildren)
                foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) c.Stop(false, stopBehavior);
        }

        public int GetParticles(Particle[] particles)
        {
            Advance();
            int n = Math.Min(particles.Length, parts.Count);
            for (int i = 0; i < n; i++) particles[i] = parts[i];
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Advance();
            parts.Clear();
            for (int i = 0; i < size && i < particles.Length && parts.Count < mainD.maxParticles; i++) parts.Add(particles[i]);
        }
    }
}
