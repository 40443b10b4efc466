using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>Every prop, limb and effect of one wood attack is made from the same single barked
    /// tree piece — a dragon torso (roots end at a gnarled head), a coiled tail, three-fingered
    /// claws, a crown of branches, a trunk stake — under one bark shader, so a skill in this
    /// mod's Senjutsu style ("Wood Style") is one object painted bark-and-wood everywhere.</summary>
    public static class WoodKit
    {
        public const string Kit = "RWoodKit";

        // Cuts of the pack's own barked/knotty trees under the suite's own Cube mesh — the torso
        // alone has gnarled roots at one end and simple braids at the head — so nothing here is
        // a primitive and the claws, the crown and the splinter cloud are three of its own cuts.
        public static readonly string[] Spikes = { "3hsmeff1_wood03_000", "3hsmeff1_wood04_000", "3hsmeff1_wood00_body" };
        public static readonly string[] Leaves = { "3hsmeff1_wood06_leaf00a", "3hsmeff1_wood06_leaf00c", "3hsmeff1_leaf00_001" };
        public static readonly string[] Roots = { "3mdrspl1_treee06b_body", "3mdrspl1_treee06c_body", "3mdrspl1_treee06e_body", "3mdrspl1_treee06f_body", "3mdrspl1_treee08a_body" };
        public static readonly string[] Splinters = { "3mdrspl2_woodpt01", "3mdrspl2_woodpt02", "3mdrspl2_woodpt03", "b01cmneff1_woodchip00", "3hsmeff1_wood05_001" };

        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        // The bark reads warm and dark like the trunk it came off rather than the pale original
        // wood colour — roots, stakes and the splinter chips all share it — the limbs a shade
        // greener where a crown grows out of them, the dragon shell gold-touched band.
        public static Color BarkTint = new Color(0.78f, 0.6f, 0.44f), SpikeTint = new Color(1.05f, 0.9f, 0.74f),
                            RootTint = new Color(1.6f, 1.3f, 1f), LeafTint = new Color(0.85f, 1.05f, 0.8f),
                            DragonTint = new Color(0.9f, 0.62f, 0.4f),
                            SplinterTint = new Color(0.62f, 0.47f, 0.33f);

        /// <summary>Dithered lit wood material on one of the kit's textures, cached per texture,
        /// tint and wrap.</summary>
        public static Material Lit(string texture, Color tint, bool repeat = false)
        {
            // The key is the string form of all three arguments, and every caller with that key
            // gets the same material back. A returned material must not be changed for one object
            // only.
            string key = texture + tint + repeat;
            // The Unity truth test rebuilds an entry whose material was destroyed.
            if (mats.TryGetValue(key, out var m) && m) return m;
            m = new Material(Rigs.Mat(texture)) { color = tint };
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.04f);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            // A copied material still references the same texture object, so Repeat applies to
            // that texture wherever else it is used.
            if (repeat && m.mainTexture) m.mainTexture.wrapMode = TextureWrapMode.Repeat;
            return mats[key] = m;
        }
        /// <summary>The bark the suite's trees came with — burl and knots lengthwise — running
        /// over everything: root bands, the trunk stake, the splinter cloud, the crown's pips.</summary>
        public static Material Bark
        {
            get
            {
                var m = Lit("Storm_3mdrspl2_wood_0.png", BarkTint, repeat: true);
                // Glow runs on every access but reapplies the same values to the same cached
                // material.
                Glow(m, new Color(0.13f, 0.085f, 0.05f));
                return m;
            }
        }
        /// <summary>Self-lit bark so shaded roots read dark-warm instead of black.</summary>
        public static void Glow(Material m, Color c)
        {
            // This does nothing on a null material or a shader without _EmTex. The emission
            // texture is the colour map, so the glow follows the wood's pattern.
            if (m && m.HasProperty("_EmTex")) { m.SetTexture("_EmTex", m.mainTexture); m.SetColor("_EmColor", c); m.SetFloat("_EmPower", 1f); }
        }
        /// <summary>A procedural tangential bark relief — contoured vertical furrows over the
        /// suite's wavecloth rings — shared by the dragon shell and every ground sheath, so one
        /// flat Cube or ring reads as gouged wood up close instead of a painted vinyl disc.</summary>
        private static Texture2D barkN;
        private static Texture2D BarkNormal
        {
            get
            {
                if (barkN) return barkN;
                // The fixed seed makes the relief identical every run.
                const int n = 256; var h = new float[n * n];
                var rnd = new System.Random(5);
                var rand = new float[17, 9];
                for (int x = 0; x < 17; x++) for (int y = 0; y < 9; y++) rand[x, y] = (float)rnd.NextDouble();
                // Broad knuckle ridges: parallels of the same waves the splinter clouds drift over,
                // pinched into a second frequency and warped a little — so the sheath of ground
                // roots round the fallen dragon reads as the mound of bound trunks it is.
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float fx = x / (float)n * 16f, fy = y / (float)n * 8f;
                    int ix = (int)fx, iy = (int)fy; float tx = fx - ix, ty = Mathf.SmoothStep(0f, 1f, fy - iy);
                    // |sin(π·fx)| repeats once per cell, giving 16 ridges across. The 0.35 power
                    // flattens the crests into broad ridges with narrow grooves, and the warp
                    // shifts them sideways by up to 0.6 of a ridge.
                    float wv = Mathf.Pow(Mathf.Abs(Mathf.Sin((fx + 0.6f * Mathf.Sin(y * 0.05f)) * Mathf.PI)), 0.35f);
                    // Indices wrap at 16 and 8, the cell counts across and down, so the value
                    // noise tiles under the Repeat wrap.
                    float nz = Mathf.Lerp(rand[ix % 16, iy % 8], rand[(ix + 1) % 16, iy % 8], tx) * (1 - ty) + Mathf.Lerp(rand[ix % 16, (iy + 1) % 8], rand[(ix + 1) % 16, (iy + 1) % 8], tx) * ty;
                    // Height ranges from 0 to 1.15.
                    h[y * n + x] = wv * 0.8f + nz * 0.35f;
                }
                // The texture is linear with mipmaps, so the normal data skips sRGB conversion.
                barkN = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "RMadaraBarkNormal", wrapMode = TextureWrapMode.Repeat };
                var col = new Color[n * n];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    // Neighbours wrap round the edges so slopes match across the seam.
                    float dx = h[y * n + (x + 1) % n] - h[y * n + (x + n - 1) % n];
                    float dy = h[((y + 1) % n) * n + x] - h[((y + n - 1) % n) * n + x];
                    // A gain of 2.2 steepens slopes. A flat spot gives (0,0,1), which is stored as
                    // (0.5,0.5,1).
                    Vector3 v = new Vector3(-dx * 2.2f, -dy * 2.2f, 1f).normalized;
                    col[y * n + x] = new Color(v.x * .5f + .5f, v.y * .5f + .5f, v.z * .5f + .5f, 1f);
                }
                // Apply(true) rebuilds the mip levels from the new pixels.
                barkN.SetPixels(col); barkN.Apply(true);
                return barkN;
            }
        }
        /// <summary>The dragon body: the piece's own torso lit warm, its suite normal map rolled
        /// back so the roots and knots read as wooden ridges, and a golden fresnel band (the
        /// shader ships a ramp already banked for dark-to-light) rimming its silhouette in the
        /// style's chakra — the Tree Rite reads as a golden tree.</summary>
        private static Texture2D rimRamp;
        public static Material DragonMat
        {
            get
            {
                // The material is built once and reused, and rebuilt on the next access if
                // destroyed.
                if (dragon) return dragon;
                dragon = new Material(Rigs.Mat("Storm_3mrybody_0.png")) { color = DragonTint };
                dragon.EnableKeyword("DITHER"); if (dragon.HasProperty("_DitherOn")) dragon.SetFloat("_DitherOn", 1f);
                // The exponent is only set where the shader has specular strength.
                if (dragon.HasProperty("_SpecularStrength")) { dragon.SetFloat("_SpecularStrength", 0.12f); if (dragon.HasProperty("_SpecularExponent")) dragon.SetFloat("_SpecularExponent", 6f); }
                // The suite's procedural ring normal (one straight band banded over the whole
                // length) gives way to an own tangential relief of uneven contoured fibres: seen
                // up close the dragon reads as a grown trunk, not a barber-pole cylinder.
                if (dragon.HasProperty("_NormalTex"))
                {
                    dragon.SetTexture("_NormalTex", BarkNormal);
                    // A scale of 6 tiles the relief six times each way.
                    dragon.SetTextureScale("_NormalTex", new Vector2(6f, 6f));
                    if (dragon.HasProperty("_NormalStrength")) dragon.SetFloat("_NormalStrength", 1.4f);
                }
                Glow(dragon, new Color(0.13f, 0.075f, 0.035f));
                if (dragon.HasProperty("_FresnelRamp"))
                {
                    rimRamp = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                    var ramp = new Color[64];
                    // The 2.2 power keeps most of the ramp dark: its midpoint is about 0.23 of the
                    // end colour (0.95,0.62,0.32).
                    for (int i = 0; i < 64; i++) { float v = Mathf.Pow(i / 63f, 2.2f); ramp[i] = new Color(.95f * v, .62f * v, .32f * v, 1f); }
                    rimRamp.SetPixels(ramp); rimRamp.Apply();
                    // Both the keyword and _FEON are set, so whichever one the shader reads turns
                    // the rim on.
                    dragon.EnableKeyword("FRESNEL_EMISSION");
                    if (dragon.HasProperty("_FEON")) dragon.SetFloat("_FEON", 1f);
                    dragon.SetTexture("_FresnelRamp", rimRamp);
                    if (dragon.HasProperty("_FresnelPower")) dragon.SetFloat("_FresnelPower", 3f);
                    if (dragon.HasProperty("_FresnelBoost")) dragon.SetFloat("_FresnelBoost", 0.8f);
                }
                return dragon;
            }
        }
        private static Material dragon;

        /// <summary>The single reference tree the resurrection sits half buried in, soil colour so
        /// the stump reads as part of the dirt it came out of rather than pasted on.</summary>
        private static Material earth;
        public static Material EarthMat
        {
            get
            {
                if (!earth)
                {
                    earth = new Material(Rigs.Mat("Storm_3mdrspl1_meteoa_0.png")) { color = new Color(0.55f, 0.45f, 0.36f) };
                }
                return earth;
            }
        }

        public static Material PieceMat(string texture, string name)
        {
            // The tests run in order and the first match wins.
            Color c = name.StartsWith("3mdrspl1_treee") ? new Color(0.7f, 0.52f, 0.38f)
                    : name.Contains("leaf") ? LeafTint
                    : Array.IndexOf(Splinters, name) >= 0 ? SplinterTint
                    : Array.IndexOf(Spikes, name) >= 0 ? new Color(0.72f, 0.54f, 0.38f)
                    : SpikeTint;
            return Lit(texture, c);
        }

        private static readonly Dictionary<string, float> extents = new Dictionary<string, float>();

        /// <summary>The longest side of a kit mesh, so ScaleFor can fit a piece to a size in
        /// metres.</summary>
        public static float Extent(string name)
        {
            if (extents.TryGetValue(name, out var e)) return e;
            string tex; var mesh = Rigs.StaticMesh(Kit, name, out tex);
            e = mesh ? Mathf.Max(0.01f, Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z))) : 1f;
            // This is the longest side, floored at 0.01 so ScaleFor never divides by zero. A
            // missing mesh caches 1, so ScaleFor returns the metres unchanged. With a longest side
            // of 18, ScaleFor(name, 1) is about 0.056.
            return extents[name] = e;
        }
        public static float ScaleFor(string name, float metres) { return metres / Extent(name); }
        public static GameObject Piece(string name, Transform parent, string objName = null)
        {
            string tex; var mesh = Rigs.StaticMesh(Kit, name, out tex);
            // These pieces are drawn with the bark texture instead of their own.
            if (name.StartsWith("3mdrspl1_treee") || Array.IndexOf(Spikes, name) >= 0) tex = "Storm_3mdrspl2_wood_0.png";
            var go = new GameObject(objName ?? name);
            go.transform.SetParent(parent, false);
            // Without a mesh the caller still gets an empty object under parent to place.
            if (!mesh) return go;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = PieceMat(tex, name);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // A set of renderers being faded out is clothed with one translucent twin per shared
        // material, and every frame tints it through a property block instead of a material copy.
        static readonly Dictionary<UnityEngine.Renderer, Material[]> faded = new Dictionary<UnityEngine.Renderer, Material[]>();
        static Material Twin(Material m)
        {
            // A null slot stays null in the twin array.
            if (!m) return m;
            if (twins.TryGetValue(m, out var t) && t) return t;
            t = Fx.AlphaTex(m.mainTexture ? m.mainTexture : Texture2D.whiteTexture);
            t.renderQueue = 2950;   // one queue above where the wood renders, so the shell wins the stack
            // 0 is CullMode.Off, so both faces of a see-through body are drawn.
            if (t.HasProperty("_Cull")) t.SetInt("_Cull", 0);
            return twins[m] = t;
        }
        static readonly Dictionary<Material, Material> twins = new Dictionary<Material, Material>();
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        /// <summary>How much of the body's own colour a faded twin keeps.</summary>
        public static float TwinLight = 0.5f;
        // Below 0.5 a body fades in place through its property block's _Fade; otherwise it is
        // swapped onto translucent twins.
        public static float SmoothFade = 1f;
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static MaterialPropertyBlock mpb;
        public static void Fade(Renderer r, float a)
        {
            if (!r) return;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            a = Mathf.Clamp01(a);
            // The in-place path keeps the body's own material and only sets its _Fade.
            if (SmoothFade < 0.5f)
            {
                // Reading the block first keeps whatever else it already holds.
                r.GetPropertyBlock(mpb); mpb.SetFloat(FadeId, a); r.SetPropertyBlock(mpb);
                return;
            }
            bool cloaked = faded.TryGetValue(r, out var shared);
            // Near-opaque counts as opaque: the originals go back, the entry is dropped, and _Fade
            // is reset to 1. A body not on twins is left as it is.
            if (a >= 0.995f)
            {
                if (cloaked)
                {
                    r.sharedMaterials = shared; faded.Remove(r);
                    r.GetPropertyBlock(mpb); mpb.SetFloat(FadeId, 1f); r.SetPropertyBlock(mpb);
                }
                return;
            }
            if (!cloaked)
            {
                // Sweep destroyed renderers out of the table once it grows past any honest working
                // set — a body freed before it faded back in would otherwise stay keyed here.
                if (faded.Count > 3000)
                    foreach (var dead in faded.Keys.Where(x => !x).ToList()) faded.Remove(dead);
                // The originals are stored before the swap, and the twins keep the same slot
                // order, so restoring puts each one back in its place.
                shared = r.sharedMaterials;
                faded[r] = shared;
                var twinMats = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++) twinMats[i] = Twin(shared[i]);
                r.sharedMaterials = twinMats;
            }
            // The twin's tint carries the body's own colour, lightened by TwinLight, and the fade
            // as its alpha.
            var c = shared.Length > 0 && shared[0] && shared[0].HasProperty("_Color") ? shared[0].color : Color.white;
            r.GetPropertyBlock(mpb);
            mpb.SetColor(TintId, new Color(c.r * TwinLight, c.g * TwinLight, c.b * TwinLight, a));
            r.SetPropertyBlock(mpb);
        }

        public static Material Original(Renderer r)
        {
            // Mid-fade this returns the first pre-fade material, not the twin. A null renderer
            // gives null.
            if (!r || !faded.TryGetValue(r, out var s) || s.Length == 0) return r ? r.sharedMaterial : null;
            return s[0];
        }
        /// <summary>Every body under an object, past the decal planes and any particle draw.</summary>
        public static void Fade(GameObject o, float a)
        {
            if (!o) return;
            // By default inactive children are skipped, so only active renderers fade.
            foreach (var r in o.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer)) Fade(r, a);
        }

        /// <summary>A splinter spun off a wound: drifts along its impulse, tumbles, and shrinks away.</summary>
        public static void Fling(Vector3 at, Vector3 vel, float size, float life, Transform parent = null)
        {
            string nm = Splinters[UnityEngine.Random.Range(0, Splinters.Length)];
            // Fit whichever cut this is inside the size asked for — Extent covers them all, one
            // bounds read per cut.
            var go = Piece(nm, parent, "RMadaraSplinter"); go.transform.position = at; go.transform.rotation = UnityEngine.Random.rotation; var scale = ScaleFor(nm, size * 0.42f);
            go.transform.localScale = Vector3.one * scale;
            // insideUnitSphere has length at most 1, so spin never exceeds 540 degrees per second.
            var f = go.AddComponent<Flung>(); f.vel = vel; f.spin = UnityEngine.Random.insideUnitSphere * 540f; f.life = life; f.size = scale;
        }

        // Ease curves: wood grows out with a small overshoot (a branch springing free), the
        // fall starts slow and accelerates (it is leaning over, then gives way).
        public static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Back runs from 0 to 1 but overshoots on the way. With over 1.7, Back(0.8)≈1.046.
        /// </summary>
        public static float Back(float x, float over = 1.7f) { x = Mathf.Clamp01(x) - 1f; return 1f + x * x * ((over + 1f) * x + over); }
    }

    /// <summary>A splinter on its own: drifts, spirals and shrinks away over its life.</summary>
    public sealed class Flung : MonoBehaviour
    {
        public Vector3 vel, spin;
        public float life, size, age;
        void Update()
        {
            float dt = Time.deltaTime; age += dt;
            // Gravity acts at 90%, and drag removes 60% per second. At 60 fps, speed drops 1% a
            // frame.
            vel += Physics.gravity * dt * 0.9f; vel *= 1f - 0.6f * dt;
            transform.position += vel * dt;
            transform.Rotate(spin * dt, Space.World);
            // Scale stays full until the last 35% of life, then falls linearly to zero. With life
            // 1, f is 1 at age 0.65 and 0.5 at age 0.825.
            float f = Mathf.Clamp01((life - age) / (life * 0.35f));
            transform.localScale = Vector3.one * size * f;
            if (age >= life) Destroy(gameObject);
        }
    }

    /// <summary>A nested chain of joints over a tube mesh: pose it and the tube genuinely bends and
    /// thickens out along the chain — a root that arches and swells on the ground, a tail that
    /// uncurls into its pounce (and lays out stiff along whatever is put under it: the tree lying
    /// down is the whole dragon's body without a skeleton).</summary>
    public sealed class GrowLimb
    {
        public Transform root; public Transform[] bones; public SkinnedMeshRenderer smr;
        public int N; public float length, radius; public Vector3[] bend;
        public Vector3 Tip; public Vector3 TipDir;   // set by Pose — where the tip is and where it points

        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        /// <summary>A tube that tapers to a nub at the tip: base at bone 0, unit radius at bone 1,
        /// falling like a root that gets thin — the fang, not the wrist.</summary>
        static Mesh Tube(int n, int s)
        {
            // The key n*100+s is unique only while sides stays below 100. Every limb with the same
            // counts shares one cached mesh, so none may edit it.
            if (meshes.TryGetValue(n * 100 + s, out var ready) && ready) return ready;
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var uv = new List<Vector2>();
            var ws = new List<BoneWeight>(); var tr = new List<int>();
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                // The base ring is 1.25, the tip 0.03, and the rings between fall from 1 toward
                // 0.16. For n=4, i=2: 0.5^0.85≈0.555, so r≈1−0.84·0.555≈0.53.
                float r = i == n ? 0.03f : Mathf.Lerp(1f, 0.16f, Mathf.Pow(t, 0.85f)) * (i == 0 ? 1.25f : 1f);
                // A claw is not a marble: run the taper radially wonky, knuckle it where there is
                // bone under it, so three of them read as the same kind of grown wood.
                for (int j = 0; j <= s; j++)
                {
                    float u = j / (float)s * Mathf.PI * 2f;
                    // Wobble is up to ±10%, plus a 12% knuckle on every third vertex of rings 2,
                    // 6, 10 and so on. It depends only on i and j, so the cached mesh is the same
                    // for every caller.
                    float wob = 1f + 0.1f * Mathf.Sin(j * 2.3f + i * 1.7f) * Mathf.Cos(i * 0.9f + j * 0.6f) + (i % 4 == 2 && j % 3 == 0 ? 0.12f : 0f);
                    vs.Add(new Vector3(Mathf.Cos(u) * r * wob, i, Mathf.Sin(u) * r * wob));
                    ns.Add(new Vector3(Mathf.Cos(u), 0.12f, Mathf.Sin(u)).normalized);
                    // One extra vertex per ring closes the seam with its own UV. u runs 0..2, so
                    // the texture wraps twice around.
                    uv.Add(new Vector2(j / (float)s * 2.0f, i * 0.6f));
                    // Each ring is weighted wholly to its own bone, so the tube turns only at the
                    // rings and runs straight between them.
                    ws.Add(new BoneWeight { boneIndex0 = i, weight0 = 1 });
                }
            }
            for (int i = 0; i < n; i++) for (int j = 0; j < s; j++)
                {
                    int a = i * (s + 1) + j, b = a + s + 1; tr.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            var m = new Mesh { name = "RMadaraLimb" + n };
            m.SetVertices(vs); m.SetNormals(ns); m.SetUVs(0, uv); m.boneWeights = ws.ToArray(); m.SetTriangles(tr, 0);
            var bp = new Matrix4x4[n + 1];
            // Bindpose i moves ring i, built at height i, back to its bone's origin. That is why a
            // bone scale of (g,1,g) resizes that ring's radius directly.
            for (int i = 0; i <= n; i++) bp[i] = Matrix4x4.Translate(new Vector3(0, -i, 0));
            m.bindposes = bp; m.RecalculateBounds();
            return meshes[n * 100 + s] = m;
        }

        /// <param name="curl">max natural bend per segment in degrees (the root's arch; a fang straight)</param>
        public GrowLimb(Transform parent, int n, Material mat, float length, float radius, System.Random rng, float curl = 6f, int sides = 9)
        {
            N = n; this.length = length; this.radius = radius;
            root = new GameObject("RMadaraLimb").transform; root.SetParent(parent, false);
            bones = new Transform[n + 1];
            for (int i = 0; i <= n; i++) { bones[i] = new GameObject("b" + i).transform; bones[i].SetParent(root, false); }
            var skin = new GameObject("skin"); skin.transform.SetParent(root, false);
            smr = skin.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Tube(n, sides); smr.bones = bones; smr.rootBone = bones[0]; smr.sharedMaterial = mat;
            smr.updateWhenOffscreen = true;   // culled bounds would freeze the whole limb where it was drawn
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.localBounds = new Bounds(Vector3.up * length * 0.5f, Vector3.one * length * 2.2f);
            bend = new Vector3[n + 1];
            // The phases come from rng, so the same seed gives the same curl.
            float ph = (float)rng.NextDouble() * 6.28f, ph2 = (float)rng.NextDouble() * 6.28f;
            for (int i = 1; i <= n; i++)
                bend[i] = new Vector3(Mathf.Sin(i * 0.8f + ph) * curl, (float)(rng.NextDouble() - 0.5) * 8f, Mathf.Cos(i * 0.7f + ph2) * curl);
        }

        // How stiff this limb comes out under a growth — a fang tears out clean, a root lags, and
        // a tail lays out stiff (it is the dragon's body while it lies): none of these replays
        // whatever tree they were resurrected from.
        public float whipAmp, whipFreq, whipPhase;
        public float whipK; public Vector3 whipTo;   // last growth's pull (in world space)

        /// <summary>Grow 0..1 (a root reaching out), thick 0..1 (max girth).</summary>
        public void Pose(float grow, float thick, float t)
        {
            // With length 6 and N 4, fully grown bones sit 1.5 apart.
            float seg = length / N;
            Vector3 p = Vector3.zero; Quaternion rot = Quaternion.identity;
            float gi = Mathf.Clamp01(grow) * N;
            // A fang set down where the player wants it keeps that direction until it knots out
            // again: the first segment's firm pull straightens against the player's live turning
            // — both hands bursting one way no longer raced here while the rest stayed behind.
            Quaternion pull = Quaternion.identity;
            if (whipK > 0f && whipTo.sqrMagnitude > 0.01f)
            { Vector3 d = Quaternion.Inverse(root.rotation) * whipTo.normalized; pull = Quaternion.FromToRotation(Vector3.up, d); }
            for (int i = 0; i <= N; i++)
            {
                if (i > 0)
                {
                    // k is how far segment i has grown, running 0 to 1 as gi passes from i-1 to i.
                    // With N=4 and grow 0.5, gi=2, so segments 3 and 4 add no length or bend and
                    // collapse onto bone 2.
                    float k = Mathf.Clamp01(gi - (i - 1));
                    Vector3 step = bend[i] * k;
                    // The wave travels down the chain, lagging 0.75 rad per bone. It grows
                    // linearly from nothing at the base to whipAmp at the tip.
                    if (whipAmp > 0f) { float w = Mathf.Sin(t * whipFreq - i * 0.75f + whipPhase) * whipAmp * (i / (float)N); step += new Vector3(w, 0f, w * 0.6f); }
                    rot *= Quaternion.Euler(step);
                    // Only the first segment is pulled, but the rotations accumulate, so every
                    // later segment follows it. A whipK of 1 turns it fully onto whipTo.
                    if (i == 1 && whipK > 0f) rot = Quaternion.Slerp(rot, pull * rot, whipK);
                    p += rot * Vector3.up * seg * k;
                }
                // A ring starts thickening once gi passes i-0.35 and reaches full girth only at
                // gi=i+0.65, so girth trails length. At gi=i it is 0.35.
                float grown = i == 0 ? 1f : Mathf.Clamp01(gi - i + 1f) * Mathf.Clamp01(gi - i + 0.35f);
                // The base ring reaches full girth once gi is 0.5.
                float g = radius * thick * (i == 0 ? Mathf.Clamp01(gi * 2f) : grown);
                // The bones are siblings under root, not nested, so each takes the running
                // position and rotation in root space. Scale touches only x and z, so it sets ring
                // girth and leaves segment spacing to the positions.
                bones[i].localPosition = p; bones[i].localRotation = rot; bones[i].localScale = new Vector3(g, 1f, g);
            }
            // Ceil picks the farthest bone that has started growing, and later bones sit on it, so
            // this is the grown end. gi=0 gives bone 0.
            Tip = bones[Mathf.Clamp(Mathf.CeilToInt(gi), 0, N)].position;
            // The chain end's rotation: what the piece at a claw's tip should be aligned to, so it
            // points the way the fang does instead of toppling out of the growth's face.
            TipDir = bones[N].rotation * Vector3.up;
        }
        /// <summary>
        /// This rounds to the nearest bone, with halves going to even: f 0.5 with N 5 gives bone 2.
        /// </summary>
        public Vector3 At(float f) { return bones[Mathf.Clamp(Mathf.RoundToInt(f * N), 0, N)].position; }
        public Quaternion RotAt(float f) { return bones[Mathf.Clamp(Mathf.RoundToInt(f * N), 0, N)].rotation; }
    }

    public sealed class WoodDragonCast : EntityStates.BaseSkillState
    {
        public const float Duration = 0.8f, RootFor = 0.45f;
        ActionPlay act;
        Vector3 dir;
        public override void OnEnter()
        {
            base.OnEnter();
            var ray = this.GetAimRay(); dir = Aim.Flat(ray.direction);
            if (characterDirection) characterDirection.forward = dir;
            characterBody.SetAimTimer(1.5f);
            this.StartAimMode(1.5f, false);
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                // Frames 2–36 are stretched over Duration.
                act = new ActionPlay { clip = "spl2s", startF = 2f, endF = 36f, duration = Duration };
                cv.PlayAction(act);
            }
            Snd.Voice(characterBody, "WoodDragon", 2f, false);
            Snd.Sfx("Chakra_Burst", base.gameObject);
            // Only the server spawns the dragon. Animation and sound run on every copy of the
            // state.
            if (UnityEngine.Networking.NetworkServer.active) WoodDragonActor.Spawn(characterBody, ray);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Movement is zeroed every fixed step until 0.45 s, and the state runs on to 0.8 s.
            if (base.fixedAge < RootFor && characterMotor)
            {
                characterMotor.moveDirection = UnityEngine.Vector3.zero;
                // Keep the attack's locked bearing during the root.
                if (characterDirection) characterDirection.forward = dir;
            }
            // Only the authority ends the state.
            if (isAuthority && base.fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            var cv = CharVisual.Find(base.characterBody);
            // act stays null when no visual was found, so nothing is ended.
            if (cv && act != null) cv.EndAction(act);
            base.OnExit();
        }
        /// <summary>
        /// During the root only PrioritySkill or higher can interrupt; after it, Skill is enough.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => base.fixedAge < RootFor ? EntityStates.InterruptPriority.PrioritySkill : EntityStates.InterruptPriority.Skill;
    }
}
