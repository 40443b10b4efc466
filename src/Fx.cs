using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// The effects toolkit: cloud-remap materials, generated textures, quads, particle systems,
    /// debris and the networked effect prefabs.
    /// </summary>
    public static class Fx
    {
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        // Hit is the primary's hit puff (SmokeFx); Shockwave is the forest eruption's ground ring.
        public static GameObject Hit, Shockwave;
        static Shader remap;
        static Texture2D soft, ring, ramp;
        static Material glow, smoke;
        static Mesh quad, chunk;

        /// <summary>
        /// Builds the shared textures and materials and the effect prefabs; a second call does
        /// nothing.
        /// </summary>
        public static void Prepare()
        {
            if (Hit) return;
            _ = Glow; _ = SmokeMat; _ = Ring; _ = QuadMesh;
            Hit = Prefab<SmokeFx>("RMadaraHit");
            Shockwave = Prefab<ShockwaveFx>("RMadaraShockwave");
        }

        // Built like Preta's absorb effect: pooling off, registered in Effects.
        static GameObject Prefab<T>(string name) where T : FxBase
        {
            var go = new GameObject(name);
            var ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false; ec.parentToReferencedTransform = false;
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            go.AddComponent<T>();
            var p = PrefabAPI.InstantiateClone(go, name, false);
            Object.DestroyImmediate(go);
            Effects.Add(new EffectDef(p));
            return p;
        }

        /// <summary>Spawns the effect through EffectManager and sends it to every client.</summary>
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat, GameObject root)
        {
            if (!prefab) return;
            var d = new EffectData { origin = origin, scale = scale, start = start, genericFloat = genericFloat };
            if (root) d.rootObject = root;
            EffectManager.SpawnEffect(prefab, d, true);
        }

        public static Camera Cam() => Camera.main;

        // One cloud-remap material; the remap ramp passes the texture's own alpha through.
        static Material Make(Texture tex, bool additive)
        {
            if (!remap) remap = Shader.Find("Hopoo Games/FX/Cloud Remap");
            var m = new Material(remap) { mainTexture = tex, renderQueue = 3000 };
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            m.SetInt("_ZWrite", 0);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.SetColor("_TintColor", Color.white);
            if (!ramp)
            {
                ramp = new Texture2D(64, 1, TextureFormat.RGBA32, false) { name = "RMadaraRamp", wrapMode = TextureWrapMode.Clamp };
                var px = new Color[64];
                for (int i = 0; i < 64; i++) px[i] = new Color(1f, 1f, 1f, i / 63f);
                ramp.SetPixels(px); ramp.Apply();
            }
            m.SetTexture("_RemapTex", ramp);
            return m;
        }
        public static Material Additive(Texture tex) => Make(tex, true);
        public static Material AlphaTex(Texture tex) => Make(tex, false);
        public static Material Transparent(bool additive) => Make(null, additive);

        // Particle materials take their colour from each particle.
        static Material Vertex(Material m)
        {
            m.SetFloat("_VertexColorOn", 1f); m.EnableKeyword("VERTEXCOLOR");
            m.SetFloat("_VertexAlphaOn", 1f); m.EnableKeyword("VERTEXALPHA");
            return m;
        }
        public static Material Glow => glow ? glow : glow = Vertex(Additive(Soft));
        public static Material SmokeMat => smoke ? smoke : smoke = Vertex(AlphaTex(TengaiLook.Puff));

        // White textures whose alpha is a ring-shaped profile f(r), r = 0 at the centre, 1 at the edge.
        static Texture2D Radial(int n, string name, System.Func<float, float> f)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float r = new Vector2(x - (n - 1) * 0.5f, y - (n - 1) * 0.5f).magnitude / (n * 0.5f);
                    px[y * n + x] = new Color(1f, 1f, 1f, r >= 1f ? 0f : Mathf.Clamp01(f(r)));
                }
            t.SetPixels(px); t.Apply(true);
            return t;
        }
        public static Texture2D Soft => soft ? soft : soft = Radial(64, "RMadaraSoft", r => (1f - r) * (1f - r) * (1f + 2f * r));
        public static Texture2D Ring => ring ? ring : ring = Radial(128, "RMadaraRing", r => Mathf.Exp(-Mathf.Pow((r - 0.86f) / 0.05f, 2f)));

        /// <summary>Unit quad in XY, front face towards -Z (the camera under LookRotation(pos - cam)).</summary>
        public static Mesh QuadMesh
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "RMadaraQuad" };
                quad.vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(.5f, -.5f, 0f) };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad.RecalculateBounds();
                return quad;
            }
        }

        public static GameObject Quad(Transform parent, Material mat, string name)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// A child system in world space that never emits by itself (callers Emit), with size over
        /// lifetime on. Configured stopped, as in TengaiLook.Ps.
        /// </summary>
        public static ParticleSystem Particles(Transform parent, Material mat, Color c, float size, float life, float speed, int max)
        {
            var go = new GameObject("RMadaraFxPs");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.duration = 1f; main.playOnAwake = false;
            main.startLifetime = life; main.startSize = size; main.startSpeed = speed; main.startColor = c;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = 0f;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Flings count rock chunks of about size out from within radius of at, at up to speed,
        /// living about life seconds; each tumbles, shrinks and removes itself (Flung).
        /// </summary>
        public static void Debris(Vector3 at, float radius, int count, float speed, float size, float life, Material mat = null)
        {
            if (!chunk)
            {
                // An octahedron squashed a little: a cheap rock.
                chunk = new Mesh { name = "RMadaraChunk" };
                chunk.vertices = new[] { new Vector3(.5f, 0f, 0f), new Vector3(-.5f, 0f, 0f), new Vector3(0f, .4f, 0f), new Vector3(0f, -.4f, 0f), new Vector3(0f, 0f, .45f), new Vector3(0f, 0f, -.45f) };
                chunk.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 };
                chunk.RecalculateNormals(); chunk.RecalculateBounds();
            }
            if (!mat) mat = WoodKit.EarthMat;
            for (int i = 0; i < count; i++)
            {
                var dir = (Random.onUnitSphere + Vector3.up * 1.2f).normalized;
                var go = new GameObject("RMadaraDebris");
                go.transform.position = at + dir * radius * Random.Range(0.2f, 1f);
                go.transform.rotation = Random.rotation;
                go.AddComponent<MeshFilter>().sharedMesh = chunk;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                var f = go.AddComponent<Flung>();
                f.vel = dir * speed * Random.Range(0.5f, 1f);
                f.spin = Random.insideUnitSphere * 400f;
                f.size = size * Random.Range(0.6f, 1.2f);
                f.life = life * Random.Range(0.9f, 1.5f);
                go.transform.localScale = Vector3.one * f.size;
            }
        }
    }

    /// <summary>
    /// Base of the mod's own effects: reads the EffectData that EffectManager gave the
    /// EffectComponent, calls Begin, and removes the object once Age reaches life.
    /// </summary>
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float life = 1f;
        protected float Age;

        protected abstract void Begin();

        protected void Start()
        {
            var ec = GetComponent<EffectComponent>();
            data = ec && ec.effectData != null ? ec.effectData : new EffectData { origin = transform.position, scale = 1f };
            Begin();
        }

        protected void Update()
        {
            Age += Time.deltaTime;
            if (Age >= life) Destroy(gameObject);
        }
    }
}
