// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: named shaders from a small table, kept properties and keywords.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        // The shaders the project names (directly, or through the materials it loads by key) and the properties each has.
        static readonly Dictionary<string, string[]> table = new Dictionary<string, string[]>
        {
            ["Hopoo Games/Deferred/Standard"] = new[] { "_Color", "_MainTex", "_Cull", "_SpecularStrength", "_SpecularExponent", "_NormalTex", "_NormalStrength",
                "_EmTex", "_EmColor", "_EmPower", "_DitherOn", "_Fade", "_FresnelRamp", "_FresnelPower", "_FresnelBoost", "_FEON" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" },
            ["Hopoo Games/FX/Cloud Remap"] = new[] { "_TintColor", "_MainTex", "_RemapTex", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_InvFade", "_Boost",
                "_AlphaBoost", "_Fade", "_OffsetAmount", "_VertexOffsetOn", "_VertexColorOn", "_VertexAlphaOn", "_CloudsOn", "_Cloud1Tex", "_Cloud2Tex", "_CutoffScroll" },
            ["Hopoo Games/FX/Distortion"] = new[] { "_MainTex", "_BumpMap", "_Magnitude", "_NearFadeZeroDistance", "_NearFadeOneDistance", "_InvFade" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
        };
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal readonly HashSet<string> props;

        Shader(string n, string[] p) { name = n; props = new HashSet<string>(p); }

        static readonly Dictionary<string, Shader> made = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (name == null || !table.TryGetValue(name, out var p)) return null;
            lock (made) return made.TryGetValue(name, out var s) && s ? s : (made[name] = new Shader(name, p));
        }

        // A material loaded by its asset key is given the shader its name calls for.
        internal static Shader ForMaterialName(string n)
        {
            n = n ?? "";
            if (n.Contains("Distortion")) return Find("Hopoo Games/FX/Distortion");
            if (n.Contains("Cloud") || n.Contains("Remap") || n.Contains("VFX") || n.Contains("Effect")) return Find("Hopoo Games/FX/Cloud Remap");
            return Find("Hopoo Games/Deferred/Standard");
        }

        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }

        internal static string NameOf(int id)
        {
            lock (ids) foreach (var kv in ids) if (kv.Value == id) return kv.Key;
            return "#" + id;
        }
    }

    public class Material : Object
    {
        Shader sh;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public int renderQueue = 2000;

        public Material() { }
        public Material(Shader shader) { sh = shader; }
        public Material(Material source)
        {
            sh = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get => sh ? sh : (sh = Shader.ForMaterialName(name)); set => sh = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string n) { var s = shader; return s && s.props.Contains(n); }
        public void EnableKeyword(string k) => keywords.Add(k);

        T Get<T>(string n, T dflt) => values.TryGetValue(n, out var v) && v is T t ? t : dflt;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetInt(string n, int i) => values[n] = (float)i;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public void SetTextureScale(string n, Vector2 s) => values[n + "_ST.scale"] = s;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetColor(int id, Color c) => values[Shader.NameOf(id)] = c;
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetFloat(int id, float f) => values[Shader.NameOf(id)] = f;
    }
}
