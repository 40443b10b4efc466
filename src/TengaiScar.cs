/*
 * Builds and animates a ground scar at an impact point. Make or Prepare runs seeded random walks
 * over raycast ground to trace a branching crack network, turns it into two triangle strips (a
 * dark gash and an additive glowing core) and adds a point light. The first two Update frames then
 * add heaved slabs and particle systems. After that, Update drives everything from the age since
 * born: the crack front spreads outward, colours cool, the light dims, slabs rise on their delays,
 * emission tapers, and a shared fade factor covers the last FadeOver seconds before the object
 * destroys itself. Static caches hold the textures, materials and slab meshes shared by all scars,
 * and Live lists the scars currently shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;

namespace ReanimatedMadaraMod
{
    // The scar a strike leaves in the ground: glowing fissures spreading from the impact, slabs heaved
    // up beside them, a dust wall, smoke columns, embers and wisps, all cooling and fading together.
    public sealed class TengaiScar : MonoBehaviour
    {
        /// <summary>
        /// Diagnostic summary used by the log lines in Make and Begin. LastSlabShader is static, so
        /// it reports the last ground hit by any scar, not necessarily this one.
        /// </summary>
        public string Info =>
            "slabShader=" + LastSlabShader + " no=" + no + " cracks=" + cracks.Count
                + " pts=" + crackPts.Count + " slabs=" + slabs.Count
                + " age=" + (Time.time - born).ToString("0.0");

        /// <summary>
        /// One walked crack. p holds ground points lifted 0.35 along the normal, n holds their
        /// normals and s the distance walked to each point, so all three lists stay the same
        /// length. len is the last s, w0 scales the strip width, and depth is 0 for a root crack
        /// and 1 or 2 for branches.
        /// </summary>
        private sealed class Crack
        {
            public List<Vector3> p = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<float> s = new List<float>();
            public float w0, len;
            public int depth;
        }
        /// <summary>
        /// One heaved slab. It moves from the buried point from to rest with the fixed rotation
        /// rot, starting delay seconds after born. h is its size, used for debris and for how far
        /// it sinks during the fade.
        /// </summary>
        private sealed class Slab
        {
            public Transform t; public Vector3 rest, from; public Quaternion rot;
            public float delay, h;
        }

        /// <summary>
        /// Scars currently shown. Make and Begin add to it and OnDestroy removes from it; Prepare
        /// alone does not add.
        /// </summary>
        public static readonly List<TengaiScar> Live = new List<TengaiScar>();
        /// <summary>
        /// Life is the number of seconds until destruction and FadeOver is the closing span in
        /// which everything fades. SpreadTime is the base time for the crack front to cross its
        /// cracks, scaled by the square root of size.
        /// </summary>
        public static float Life = 28f, FadeOver = 5f, SpreadTime = 1.6f;
        public static float StepLen = 2.5f, Wander = 0.75f, CoreFrac = 0.45f, GashMul = 4.2f;
        /// <summary>
        /// Example: a point 100 m from the eye gives 100 × 0.0065 = 0.65 before other factors.
        /// Beyond about 169 m the width stays at CoreMax.
        /// </summary>
        public static float CorePerM = 0.0065f, CoreMin = 0.08f, CoreMax = 1.1f;  // core width vs distance
        /// <summary>
        /// Collider visibility cache for Visible. It is cleared whole once it passes 4000 entries.
        /// </summary>
        static readonly Dictionary<Collider, bool> visCache = new Dictionary<Collider, bool>();
        static readonly Dictionary<string, Mesh> centred = new Dictionary<string, Mesh>();
        /// <summary>
        /// Base vertex colour written into slab and chunk meshes. A change is detected by comparing
        /// against builtWith, which then drops the mesh caches.
        /// </summary>
        public static float SlabR = 1f, SlabG = 0f, SlabB = 0f, SlabA = 0f;
        /// <summary>
        /// Starts at an impossible colour, so the first comparison always rebuilds and records the
        /// current one.
        /// </summary>
        static Color builtWith = new Color(-1, -1, -1, -1);
        static readonly Dictionary<int, Mesh> slabMeshes = new Dictionary<int, Mesh>();
        static readonly Dictionary<Mesh, Mesh> rimMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// For each mesh-collider mesh, its colours and triangles, or a pair of nulls when
        /// unreadable, so each mesh is read at most once.
        /// </summary>
        static readonly Dictionary<Mesh, (Color[] c, int[] tri)> blendCache = new Dictionary<Mesh, (Color[], int[])>();

        public static string LastSlabShader = "-";
        /// <summary>
        /// centre is the impact point in world space and also the scar's transform position; toCam
        /// is the direction toward the camera that all headings are measured from.
        /// </summary>
        private Vector3 centre, toCam; private float size, born, craterR;
        private int no; private Mesh coreMesh, gashMesh;
        private Color[] coreCol, gashCol;
        private float[] vS, vDist;
        private int[] vCrack;
        private Material coreMat, gashMat, rockMat, myRim;
        private Light light;
        private readonly List<Crack> cracks = new List<Crack>();
        private readonly List<Slab> slabs = new List<Slab>();
        private readonly List<ParticleSystem> columns = new List<ParticleSystem>();
        private bool revealDone;
        private float emberAcc, wispAcc;
        private ParticleSystem embers, wisps, dustWall;
        private System.Random rng;
        private readonly List<Vector3> crackPts = new List<Vector3>();
        /// <summary>
        /// 0 means slabs are still to build, 1 means particles are still to build, and 2 means
        /// done.
        /// </summary>
        private int buildStep;
        private bool rimOff;

        // Built once, shared by every scar.
        static Texture2D edgeTex, charTex;
        /// <summary>
        /// Null until Piece first reads the chunk model, after which it is never re-read.
        /// </summary>
        static string[] pieceNames;
        /// <summary>
        /// fallbackRock is made once in BuildSlabs; rimMat is the shared template behind RimMat.
        /// </summary>
        static Material fallbackRock, rimMat;
        static Texture2D billow;
        static Material billowMat;
        /// <summary>
        /// The three stages the core tint passes through as it cools in Update.
        /// </summary>
        public static Color HotCore = new Color(1f, 0.66f, 0.28f);
        public static Color Hot = new Color(1f, 0.40f, 0.07f);
        public static Color Ember = new Color(0.95f, 0.22f, 0.04f);
        public static float LightPeak = 7f, LightSmoulder = 1.3f;
        public static float SlabCamClear = 26f, SlabLineClear = 14f;
        public static float MaxClimb = 16f;   // ground may rise at most this much above the launch height
        /// <summary>
        /// GashAlpha caps the gash's vertex alpha. Vertices fade out between FarFrom and FarTo of
        /// horizontal distance from the scar origin.
        /// </summary>
        public static float GashAlpha = 0.85f, FarFrom = 150f, FarTo = 220f;
        /// <summary>
        /// Each pair gives the count for scar number 1 and then for any other number.
        /// </summary>
        public static int Mains1 = 4, Mains2 = 5, Cracks1 = 6, Cracks2 = 9, Slabs1 = 8, Slabs2 = 12, Columns1 = 2, Columns2 = 3;

        /// <summary>
        /// Builds the scar active and registers it at once, so Update starts on the next frame. An
        /// exception in BuildCracks skips setting rockMat and building the light, but the scar is
        /// still registered and returned, and its slabs then fall back to fallbackRock.
        /// </summary>
        public static TengaiScar Make(Vector3 at, int no, float size, float craterR, Vector3 toCam, Material rockMat)
        {
            var go = new GameObject("RMadaraTengaiScar" + no);
            go.transform.position = at;
            var scar = go.AddComponent<TengaiScar>();
            scar.centre = at; scar.no = no; scar.size = size; scar.craterR = craterR; scar.toCam = toCam;
            scar.born = Time.time;
            // The seed depends only on the scar number and the truncated position, so the same
            // strike at the same spot walks the same cracks over the same ground.
            scar.rng = new System.Random(no * 7919 + (int)(at.x * 13f + at.z * 7f));
            var sw = Stopwatch.StartNew();
            try { scar.BuildCracks(); scar.rockMat = rockMat; scar.BuildLight(); }
            catch (Exception e) { Plugin.Log.LogWarning("RMADARA_TENGAI scar build " + e); }
            Live.Add(scar);
            Plugin.Log.LogInfo("RMADARA_TENGAI scar " + scar.Info + " buildMs=" + sw.ElapsedMilliseconds);
            return scar;
        }

        // Builds the scar hidden; Begin() shows it.
        public static TengaiScar Prepare(Vector3 at, int no, float size, float craterR, Vector3 toCam, Material rockMat)
        {
            var go = new GameObject("RMadaraTengaiScar" + no);
            // Deactivated before the component is added, so Update does not run and slab and
            // particle building waits until Begin.
            go.SetActive(false);
            go.transform.position = at;
            var scar = go.AddComponent<TengaiScar>();
            scar.centre = at; scar.no = no; scar.size = size; scar.craterR = craterR; scar.toCam = toCam;
            scar.born = Time.time;
            scar.rng = new System.Random(no * 7919 + (int)(at.x * 13f + at.z * 7f));
            var sw = Stopwatch.StartNew();
            try { scar.BuildCracks(); scar.rockMat = rockMat; scar.BuildLight(); }
            catch (Exception e) { Plugin.Log.LogWarning("RMADARA_TENGAI scar prebuild " + e); }
            Plugin.Log.LogInfo("RMADARA_TENGAI scar prebuilt no=" + no + " buildMs=" + sw.ElapsedMilliseconds);
            return scar;
        }

        /// <summary>
        /// Restarts the clock at reveal time so the prebuild delay is not counted in the age. Slabs
        /// and particles are then built on the first two frames after this call.
        /// </summary>
        public void Begin()
        {
            born = Time.time;
            gameObject.SetActive(true);
            Live.Add(this);
            Plugin.Log.LogInfo("RMADARA_TENGAI scar " + Info + " (prebuilt)");
        }

        /// <summary>
        /// Uniform float from a toward b, drawn from this scar's seeded generator.
        /// </summary>
        private float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        /// <summary>
        /// Casts from 30 above nearY downward for 90, covering nearY + 30 to nearY − 60. Among
        /// walkable hits (normal.y over 0.45) on visible colliders it keeps the one nearest in
        /// height to nearY, so an overhang or a lower floor does not beat the surface the crack is
        /// already on. With no hit it returns false and leaves p at xz.
        /// </summary>
        bool GroundAt(Vector3 xz, float nearY, out Vector3 p, out Vector3 nrm)
        {
            p = xz; nrm = Vector3.up;
            var got = false; float best = 1e9f;
            foreach (var h in Physics.RaycastAll(new Vector3(xz.x, nearY + 30f, xz.z), Vector3.down, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                var gap = Mathf.Abs(h.point.y - nearY);
                if (gap < best && h.normal.y > 0.45f && Visible(h.collider)) { best = gap; p = h.point; nrm = h.normal; got = true; }
            }
            return got;
        }

        public static bool Visible(Collider c)
        {
            // A destroyed or null collider counts as invisible.
            if (!c) return false;
            if (visCache.TryGetValue(c, out var was)) return was;
            var r = c.GetComponent<Renderer>() ?? c.GetComponentInParent<Renderer>();
            // Visible means the collider or a parent has an enabled renderer that is not a
            // particle renderer.
            var v = r && r.enabled && !(r is ParticleSystemRenderer);
            if (visCache.Count > 4000) visCache.Clear();
            return visCache[c] = v;
        }

        // Walks one crack across the ground from start, branching now and then.
        void Walk(Vector3 start, float startY, float heading, float len, float w0, int depth)
        {
            // Each step snaps to ground, records the point, may spawn a branch, then turns and
            // moves StepLen. The walk stops early on a miss, on a height jump over 9 from the
            // previous point, or when the ground rises more than MaxClimb above centre or falls
            // more than 45 below it.
            var cr = new Crack { w0 = w0, depth = depth };
            float y = startY, s = 0f;
            var at = start;
            while (s <= len)
            {
                if (!GroundAt(at, y, out var p, out var nrm) || Mathf.Abs(p.y - y) > 9f
                    || p.y - centre.y > MaxClimb || centre.y - p.y > 45f) break;
                y = p.y;
                cr.p.Add(p + nrm * 0.35f); cr.n.Add(nrm); cr.s.Add(s);
                crackPts.Add(p);
                // Branches start only from depth 0 or 1, after the first 8 m, with a 7% or 4%
                // chance per step, while fewer than 110 cracks are finished. A branch is added
                // before its parent, so cracks.Count counts completed cracks only. Its width lerps
                // from w0 toward 0.4 by progress and is then multiplied by 0.7: w0 = 1 halfway
                // along gives 0.7 × 0.7 = 0.49.
                if (depth < 2 && s > 8f && rng.NextDouble() < (depth == 0 ? 0.07 : 0.04) && cracks.Count < 110)
                    Walk(at, y, heading + (rng.NextDouble() < 0.5 ? 1f : -1f) * R(0.45f, 1f), (len - s) * R(0.3f, 0.6f),
                         Mathf.Lerp(w0, 0.4f, s / len) * 0.7f, depth + 1);
                // Most steps turn within ±Wander/2 (±0.375 rad); 15% of steps may turn up to ±0.75
                // rad.
                heading += (float)(rng.NextDouble() - 0.5) * (rng.NextDouble() < 0.15 ? 1.5f : Wander);
                at += new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * StepLen;
                s += StepLen;
            }
            // Cracks with fewer than three points are dropped, but their points stay in crackPts.
            if (cr.p.Count >= 3) { cr.len = cr.s[cr.s.Count - 1]; cracks.Add(cr); }
        }

        // The crack network and its two strips: a bright core and a wider dark gash under it.
        void BuildCracks()
        {
            int mains = no == 1 ? Mains1 : Mains2, minors = no == 1 ? Cracks1 : Cracks2;
            float sz = size, camAng = Mathf.Atan2(toCam.z, toCam.x);
            for (int i = 0; i < mains; i++)
            {
                // The first main crack points toward the camera within ±0.25 rad. The rest are
                // spaced evenly around the circle from that direction, each jittered by up to a
                // fifth of a slot; 4 mains sit near camAng, +90°, +180° and +270°.
                float ang = i == 0 ? camAng + R(-0.25f, 0.25f) : camAng + (i + R(-0.2f, 0.2f)) / mains * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Starts 8–15% of the crater radius out from centre at centre height, and runs
                // 170–230 m times size.
                Walk(centre + dir * craterR * R(0.08f, 0.15f), centre.y, ang, R(170f, 230f) * sz, 1f, 0);
            }
            for (int i = 0; i < minors; i++)
            {
                // Minor cracks are offset by half a slot of their own spacing from the camera
                // direction, with up to 0.3 of a slot of jitter.
                float ang = camAng + (i + 0.5f + R(-0.3f, 0.3f)) / minors * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Shorter than the mains, at 45–95 m times size, and narrower at w0 0.7.
                Walk(centre + dir * craterR * R(0.15f, 0.3f), centre.y, ang, R(45f, 95f) * sz, 0.7f, 0);
            }

            var cam = Fx.Cam();
            // Falls back to a point 20 along toCam when no camera is found. Widths grow with
            // distance from this eye point, so far cracks do not thin to nothing on screen.
            var eye = cam ? cam.transform.position : centre + toCam * 20f;
            var core = new List<Vector3>(); var gash = new List<Vector3>();
            var coreTri = new List<int>(); var gashTri = new List<int>();
            var along = new List<float>(); var owner = new List<int>(); var uv = new List<Vector2>();
            for (int ci = 0; ci < cracks.Count; ci++)
            {
                var cr = cracks[ci];
                int first = core.Count;
                for (int j = 0; j < cr.p.Count; j++)
                {
                    // The tangent comes from the neighbouring points, clamped at the ends, and is
                    // flattened against the local normal; side then lies across the crack along
                    // the ground.
                    var fwd = Vector3.ProjectOnPlane(cr.p[Mathf.Min(j + 1, cr.p.Count - 1)] - cr.p[Mathf.Max(j - 1, 0)], cr.n[j]).normalized;
                    var side = Vector3.Cross(cr.n[j], fwd).normalized;
                    float t = cr.s[j] / Mathf.Max(1f, cr.len);
                    // Width is the distance factor times w0, tapering to 45% at the crack's end
                    // and times 0.75 for branches. Example: the end of a main crack 100 m from the
                    // eye gives 0.65 × 1 × 0.45 ≈ 0.29.
                    float w = Mathf.Clamp(Vector3.Distance(eye, cr.p[j]) * CorePerM, CoreMin, CoreMax) * cr.w0
                              * (1f - 0.55f * t) * (cr.depth > 0 ? 0.75f : 1f);
                    // Each edge gets its own random spread and the midline shifts up to 1.6 widths
                    // sideways, so the strips come out ragged and uneven.
                    float l0 = R(0.55f, 1.45f), r0 = R(0.55f, 1.45f), l1 = R(0.6f, 1.5f), r1 = R(0.6f, 1.5f);
                    var mid = cr.p[j] + side * w * R(-1.6f, 1.6f);
                    core.Add(mid - side * w * l0); core.Add(mid + side * w * r0);
                    // The gash is GashMul times wider than the core and sunk 0.12 along the
                    // normal, so it frames the core from below.
                    gash.Add(mid - side * w * GashMul * l1 - cr.n[j] * 0.12f);
                    gash.Add(mid + side * w * GashMul * r1 - cr.n[j] * 0.12f);
                    // V advances 0.1 per metre, so strip textures repeat every 10 m along the
                    // crack.
                    uv.Add(new Vector2(0f, cr.s[j] * 0.1f)); uv.Add(new Vector2(1f, cr.s[j] * 0.1f));
                    along.Add(cr.s[j]); along.Add(cr.s[j]);
                    owner.Add(ci); owner.Add(ci);
                    // Core and gash share one vertex layout, so the same index pattern serves
                    // both: the quad between point pairs j−1 and j. Example: first = 10 and j = 3
                    // give b = 14, with triangles (14,16,15) and (15,16,17).
                    if (j > 0)
                    {
                        int b = first + (j - 1) * 2;
                        foreach (var tris in new[] { coreTri, gashTri }) tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                    }
                }
            }
            // Vertices were built in world space; subtracting the origin makes them local to the
            // scar transform, which sits at centre.
            var origin = transform.position;
            for (int j = 0; j < core.Count; j++) { core[j] -= origin; gash[j] -= origin; }
            // These arrays run parallel to the vertices and are read by the reveal in Update:
            // distance along the crack, owning crack index, and horizontal distance from the scar
            // origin.
            vS = along.ToArray();
            vCrack = owner.ToArray();
            vDist = core.Select(v => new Vector2(v.x, v.z).magnitude).ToArray();
            // Colour arrays start at all zero, so both strips stay invisible until Update writes
            // the reveal.
            coreCol = new Color[core.Count];
            gashCol = new Color[core.Count];

            // 32-bit indices lift the 65,535-vertex limit of the default index format.
            coreMesh = new Mesh { name = "RMadaraFissureCore", indexFormat = IndexFormat.UInt32 };
            coreMesh.SetVertices(core); coreMesh.SetUVs(0, uv); coreMesh.SetTriangles(coreTri, 0);
            coreMesh.colors = coreCol; coreMesh.RecalculateBounds();
            gashMesh = new Mesh { name = "RMadaraFissureGash", indexFormat = IndexFormat.UInt32 };
            gashMesh.SetVertices(gash); gashMesh.SetUVs(0, uv); gashMesh.SetTriangles(gashTri, 0);
            gashMesh.colors = gashCol; gashMesh.RecalculateBounds();

            // Render queues 2993, 2994 and the rim's 2995 fix the order among transparents: the
            // dark gash draws first, then the glowing core over it, then the slab rims.
            gashMat = Fx.AlphaTex(CharTex); VertexColour(gashMat); gashMat.renderQueue = 2993;
            gashMat.SetColor("_TintColor", new Color(0.06f, 0.035f, 0.025f, 1f));
            coreMat = Fx.Additive(EdgeTex); VertexColour(coreMat); coreMat.renderQueue = 2994;
            Strip("fissure gash", gashMesh, gashMat);
            Strip("fissure core", coreMesh, coreMat);
        }

        /// <summary>
        /// Enables the shader's vertex colour and alpha paths. A _Cull of 0 means no face culling
        /// in Unity's CullMode, so the strips show from either side.
        /// </summary>
        static void VertexColour(Material m)
        {
            m.EnableKeyword("VERTEXCOLOR"); m.SetFloat("_VertexColorOn", 1f);
            m.EnableKeyword("VERTEXALPHA"); m.SetFloat("_VertexAlphaOn", 1f);
            m.SetInt("_Cull", 0);
        }

        void Strip(string name, Mesh m, Material mat)
        {
            // The child keeps an identity local transform, so the origin-relative vertices line up
            // with the scar.
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // Soft bright line across the strip, wobbling along its length.
        static Texture2D EdgeTex
        {
            get
            {
                // Built once from a fixed seed, so every scar shares the same texture.
                if (edgeTex) return edgeTex;
                edgeTex = new Texture2D(32, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                var px = new Color[32 * 64];
                var r = new System.Random(3);
                for (int y = 0; y < 64; y++)
                {
                    // On each row the bright line's centre shifts by two sine periods over the
                    // height plus a little noise.
                    float wob = 0.12f * Mathf.Sin(y / 64f * 6.283f * 2f) + 0.06f * (float)(r.NextDouble() - 0.5);
                    for (int x = 0; x < 32; x++)
                    {
                        // d is the distance from the shifted centre, 0 in the middle and about 1
                        // at the sides. Alpha is (1 − d^1.6)², so d = 0.5 gives (1 − 0.33)² ≈
                        // 0.45.
                        float d = Mathf.Abs((x + 0.5f) / 32f - 0.5f - wob * 0.3f) * 2f;
                        float a = Mathf.Clamp01(1f - Mathf.Pow(d, 1.6f));
                        px[y * 32 + x] = new Color(1f, 1f, 1f, a * a);
                    }
                }
                edgeTex.SetPixels(px); edgeTex.Apply(true);
                return edgeTex;
            }
        }

        // Charred gash: ragged edges either side, darker toward the middle.
        static Texture2D CharTex
        {
            get
            {
                if (charTex) return charTex;
                charTex = new Texture2D(32, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                var px = new Color[32 * 128];
                for (int y = 0; y < 128; y++)
                {
                    // Each row takes a noisy half-width of roughly 0.3 to 0.55 for each side from
                    // two octaves of Perlin noise at separate offsets, so the two edges wander
                    // independently.
                    float v = y / 128f;
                    float left = 0.3f + 0.17f * Mathf.PerlinNoise(v * 9f, 0.3f) + 0.08f * Mathf.PerlinNoise(v * 37f, 2.1f);
                    float right = 0.3f + 0.17f * Mathf.PerlinNoise(v * 9f, 5.7f) + 0.08f * Mathf.PerlinNoise(v * 37f, 8.3f);
                    for (int x = 0; x < 32; x++)
                    {
                        float u = (x + 0.5f) / 32f - 0.5f;
                        float edge = u < 0f ? left : right;
                        // Alpha drops from 1 to 0 within about 1/14 of the width inside each edge.
                        // Brightness rises from 0.55 in the middle to 1 at the edge, and the gash
                        // material's tint then darkens it.
                        float a = Mathf.Clamp01((edge - Mathf.Abs(u)) * 14f);
                        float lum = 0.55f + 0.45f * Mathf.Clamp01(Mathf.Abs(u) / edge);
                        px[y * 32 + x] = new Color(lum, lum * 0.9f, lum * 0.85f, a);
                    }
                }
                charTex.SetPixels(px); charTex.Apply(true);
                return charTex;
            }
        }

        /// <summary>
        /// Returns chunk mesh i, wrapping by index, recentred on its bounds and scaled so its
        /// largest side is 1, with every vertex coloured builtWith. Example: bounds of 4 × 2 × 1
        /// divide every vertex by 4. Results are cached by name and dropped when the slab colour
        /// changes. It returns null when no mesh can be had.
        /// </summary>
        static Mesh Piece(int i)
        {
            if (pieceNames == null)
            {
                var model = Media.Model("RMeteorChunks");
                // A missing model leaves an empty array rather than null, so it is not re-read and
                // Piece returns null from then on.
                pieceNames = model != null ? model.meshes.Select(x => x.name).ToArray() : new string[0];
            }
            if (pieceNames.Length == 0) return null;
            var now = new Color(SlabR, SlabG, SlabB, SlabA);
            if (now != builtWith) { centred.Clear(); builtWith = now; }
            var key = pieceNames[i % pieceNames.Length];
            if (centred.TryGetValue(key, out var mesh) && mesh) return mesh;
            var src = Rigs.StaticMesh("RMeteorChunks", key, out _);
            if (!src) return null;
            mesh = Instantiate(src);
            var vs = mesh.vertices; var b = mesh.bounds;
            float span = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            for (int v = 0; v < vs.Length; v++) vs[v] = (vs[v] - b.center) / Mathf.Max(0.0001f, span);
            var cols = new Color[vs.Length];
            for (int v = 0; v < cols.Length; v++) cols[v] = builtWith;
            mesh.vertices = vs; mesh.colors = cols;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return centred[key] = mesh;
        }

        // A seven-sided slab, its top tinted with the ground colour it came from.
        static Mesh SlabMesh(int variant, Color topCol)
        {
            // A change in the slab colour empties both the chunk and slab caches before anything
            // is looked up.
            var now = new Color(SlabR, SlabG, SlabB, SlabA);
            if (now != builtWith) { centred.Clear(); slabMeshes.Clear(); builtWith = now; }
            // Each channel of the top colour is rounded to quarters, so similar ground colours
            // share one cached mesh. The variant and the byte values are folded into one int key.
            Color32 q = new Color(Mathf.Round(topCol.r * 4f) / 4f, Mathf.Round(topCol.g * 4f) / 4f,
                                  Mathf.Round(topCol.b * 4f) / 4f, Mathf.Round(topCol.a * 4f) / 4f);
            int key = variant * 1000003 + q.r * 31 * 31 * 31 + q.g * 31 * 31 + q.b * 31 + q.a;
            if (slabMeshes.TryGetValue(key, out var mesh) && mesh) return mesh;

            // The seed depends only on the variant, so a variant keeps the same shape whatever its
            // colour.
            var r = new System.Random(101 + variant * 17);
            var top = new Vector3[7]; var bot = new Vector3[7];
            for (int i = 0; i < 7; i++)
            {
                // Seven corners at even angles, each jittered by up to a quarter of a step, with
                // radius 0.31–0.5. Top corners sit at height 0.5 ± 0.175; bottom corners are
                // pulled in to 90% at −0.5.
                float ang = (i + (float)(r.NextDouble() - 0.5) * 0.5f) / 7f * Mathf.PI * 2f;
                float rad = 0.5f * (0.62f + (float)r.NextDouble() * 0.38f);
                var xy = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rad;
                top[i] = new Vector3(xy.x, 0.5f + (float)(r.NextDouble() - 0.5) * 0.35f, xy.y);
                bot[i] = new Vector3(xy.x * 0.9f, -0.5f, xy.y * 0.9f);
            }
            var verts = new List<Vector3>(); var tris = new List<int>();
            // Each triangle gets three new vertices, so RecalculateNormals gives flat, faceted
            // shading.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int at = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                tris.Add(at); tris.Add(at + 1); tris.Add(at + 2);
            }
            var topMid = Vector3.zero;
            foreach (var p in top) topMid += p;
            // The top fan's centre is raised 0.06 above the mean of the corners, giving a slight
            // peak.
            topMid /= 7f; topMid.y += 0.06f;
            var botMid = new Vector3(0f, -0.5f, 0f);
            // Each side adds four triangles in a fixed order: top fan, bottom fan, then two side
            // faces. The colour step depends on that order.
            for (int i = 0; i < 7; i++)
            {
                int j = (i + 1) % 7;
                Tri(topMid, top[j], top[i]);
                Tri(botMid, bot[i], bot[j]);
                Tri(top[i], top[j], bot[j]);
                Tri(top[i], bot[j], bot[i]);
            }
            mesh = new Mesh { name = "RMadaraSlab" + variant };
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
            var cols = new Color[verts.Count];
            // Each side's 12 vertices start with its 3 top-fan vertices, so i/3 % 4 == 0 picks
            // exactly the top faces, all within the first 84 = 7 × 12. Those take the ground
            // colour and the rest take builtWith.
            for (int i = 0; i < cols.Length; i++) cols[i] = i < 84 && i / 3 % 4 == 0 ? (Color)q : builtWith;
            mesh.colors = cols; mesh.RecalculateBounds();
            // The first triangle is a top face. If its normals point down, the winding of every
            // triangle is reversed and the normals are recomputed.
            var nrm = mesh.normals; bool flip = false;
            for (int i = 0; i < 3; i++) if (Vector3.Dot(nrm[i], Vector3.up) < 0f) flip = true;
            if (flip)
            {
                var tri = mesh.triangles;
                for (int i = 0; i < tri.Length; i += 3) { var swap = tri[i]; tri[i] = tri[i + 1]; tri[i + 1] = swap; }
                mesh.triangles = tri; mesh.RecalculateNormals();
            }
            return slabMeshes[key] = mesh;
        }

        // Slabs beside the main cracks and on the far side of the crater, hidden until the front reaches them.
        void BuildSlabs(Material rockMat)
        {
            // Scar number 1 builds Slabs1 slabs at scale 1; any other number builds Slabs2 slabs
            // at 1.25.
            int count = no == 1 ? Slabs1 : Slabs2;
            float scale = no == 1 ? 1f : 1.25f;
            if (!fallbackRock)
            {
                fallbackRock = new Material(Rigs.Mat("Storm_3mdrspl1_meteoa_0.png"));
                fallbackRock.color = new Color(0.62f, 0.56f, 0.5f);
                if (fallbackRock.HasProperty("_Cull")) fallbackRock.SetInt("_Cull", 0);
            }
            var cam = Fx.Cam();
            // The longest root cracks, at most as many as main cracks were asked for.
            var mains = cracks.Where(c => c.depth == 0).OrderByDescending(c => c.len).Take(no == 1 ? Mains1 : Mains2).ToList();
            float camAng = Mathf.Atan2(toCam.z, toCam.x);
            for (int i = 0; i < count; i++)
            {
                float sz = R(6f, 12f) * scale;
                Vector3 at, nrm, outward; Material mat; Color top;
                // Even indices go beside a main crack, cycling through the mains and alternating
                // sides. Odd indices, or every index when there are no root cracks, go on the far
                // side of the crater from the camera within ±1.25 rad.
                if (i % 2 == 0 && mains.Count > 0)
                {
                    var cr = mains[i / 2 % mains.Count];
                    // Picks a point 8–45% of the way along the crack, clamped so that k−1 and k+1
                    // both exist.
                    int k = Mathf.Clamp((int)(cr.p.Count * R(0.08f, 0.45f)), 1, cr.p.Count - 2);
                    var along = (cr.p[k + 1] - cr.p[k - 1]).normalized;
                    var side = Vector3.Cross(Vector3.up, along).normalized * (i / 2 % 2 == 0 ? 1f : -1f);
                    // Offset sideways by nearly half the slab plus 1.5 so the slab sits beside the
                    // fissure. A miss skips this slab, so fewer than count may be built.
                    if (!GroundAt(cr.p[k] + side * (sz * 0.45f + 1.5f), cr.p[k].y, out at, out nrm, out mat, out top)) continue;
                    outward = side;
                }
                else
                {
                    float ang = camAng + Mathf.PI + R(-1.25f, 1.25f);
                    var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    float dist = craterR * R(0.3f, 0.65f);
                    if (!GroundAt(centre + dir * dist, centre.y, out at, out nrm, out mat, out top)) continue;
                    outward = dir;
                }
                // Slabs within SlabCamClear of the camera are skipped.
                if (cam && Vector3.Distance(at, cam.transform.position) < SlabCamClear) continue;
                var mesh = SlabMesh(rng.Next(6), top);
                if (!mesh) continue;
                float wide = sz * R(0.8f, 1.2f), thick = sz * R(0.22f, 0.32f);
                var go = new GameObject("slab"); go.transform.SetParent(transform, true);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // Uses the ground's own terrain material first, then the caller's rock material,
                // then fallbackRock.
                mr.sharedMaterial = mat ? mat : rockMat ? rockMat : fallbackRock;
                mr.shadowCastingMode = ShadowCastingMode.On;
                var rim = new GameObject("hot rim"); rim.transform.SetParent(go.transform, false);
                // The rim is slightly larger than the slab, so its glow shows just outside the
                // slab's lower faces.
                rim.transform.localScale = Vector3.one * 1.04f;
                rim.AddComponent<MeshFilter>().sharedMesh = RimMesh(mesh);
                var rr = rim.AddComponent<MeshRenderer>();
                // Each scar owns its rim material, so it can fade its own rims without touching
                // other scars; OnDestroy frees it.
                if (!myRim) myRim = new Material(RimMat);
                rr.sharedMaterial = myRim;
                rr.shadowCastingMode = ShadowCastingMode.Off;
                var tilt = Vector3.Cross(Vector3.up, outward).normalized;
                // The slab faces outward with the ground normal as up, then pitches 30–58° about
                // the horizontal axis across outward, plus a few degrees of jitter, so it reads as
                // heaved and tilted.
                var rot = Quaternion.AngleAxis(-R(30f, 58f), tilt) * Quaternion.LookRotation(outward, nrm)
                          * Quaternion.Euler(R(-6f, 6f), R(-20f, 20f), R(-8f, 8f));
                go.transform.localScale = new Vector3(wide, thick, sz);
                // Rest sits 0.22 of the size above the ground and is pulled 0.08 of the size back
                // toward the crater. The slab starts 0.8 of its size below rest.
                var rest = at + nrm * sz * 0.22f - outward * sz * 0.08f;
                slabs.Add(new Slab { t = go.transform, rest = rest, from = rest - nrm * sz * 0.8f, rot = rot,
                                     delay = 0.05f + Vector3.Distance(at, centre) / 240f, h = sz });
                go.transform.SetPositionAndRotation(rest - nrm * sz * 0.8f, rot);
                // Hidden until Update reaches its delay.
                go.SetActive(false);
            }
            Plugin.Log.LogInfo("RMADARA_TENGAI scar " + no + " slabs=" + slabs.Count + "/" + count);
        }

        // A copy of the slab glowing along its buried underside.
        static Mesh RimMesh(Mesh src)
        {
            // Copies are cached per source mesh, so each slab variant and colour gets one rim
            // mesh.
            if (rimMeshes.TryGetValue(src, out var rim) && rim) return rim;
            rim = Instantiate(src);
            var vs = rim.vertices;
            var cols = new Color[vs.Length];
            for (int i = 0; i < vs.Length; i++)
            {
                // Glow rises only near the bottom: low is 0 for y ≥ −0.28 and 1 for y ≤ −0.5, so
                // the bottom ring glows fully and the top not at all. Example: y = −0.39 gives low
                // 0.5 and alpha 0.4.
                float low = Mathf.Clamp01((-0.28f - vs[i].y) / 0.22f);
                cols[i] = new Color(1f, 0.45f + 0.3f * low, 0.12f, low * 0.8f);
            }
            rim.colors = cols;
            return rimMeshes[src] = rim;
        }

        internal static Material RimMat
        {
            get
            {
                // The shared additive template is made on first use. BuildSlabs copies it per
                // scar, and Warm can build it ahead of time.
                if (!rimMat)
                {
                    rimMat = Fx.Additive(Texture2D.whiteTexture);
                    VertexColour(rimMat);
                    rimMat.renderQueue = 2995;
                    rimMat.SetColor("_TintColor", new Color(1f, 0.5f, 0.15f, 1f));
                }
                return rimMat;
            }
        }

        /// <summary>
        /// Overload for callers that do not need the top colour.
        /// </summary>
        bool GroundAt(Vector3 xz, float nearY, out Vector3 p, out Vector3 nrm, out Material mat)
            => GroundAt(xz, nearY, out p, out nrm, out mat, out _);
        // Interpolated vertex colour of the hit triangle, where the mesh can be read.
        static bool Blend(Collider col, RaycastHit h, out Color c)
        {
            // Works only for mesh colliders with a valid triangle index. A mesh that is
            // unreadable, or whose read throws, is cached as nulls and then returns false. The
            // result weights the hit triangle's three vertex colours by the barycentric
            // coordinate.
            c = default;
            if (!(col is MeshCollider mc) || h.triangleIndex < 0) return false;
            var m = mc.sharedMesh;
            if (!m) return false;
            if (!blendCache.TryGetValue(m, out var d))
            {
                try { d = m.isReadable ? (m.colors, m.triangles) : (null, null); }
                catch { d = (null, null); }
                blendCache[m] = d;
            }
            // Also returns false when the hit triangle lies beyond the cached index list.
            if (d.c == null || d.c.Length == 0 || d.tri == null || h.triangleIndex * 3 + 2 >= d.tri.Length) return false;
            var b = h.barycentricCoordinate; int tv = h.triangleIndex * 3;
            c = d.c[d.tri[tv]] * b.x + d.c[d.tri[tv + 1]] * b.y + d.c[d.tri[tv + 2]] * b.z;
            return true;
        }

        bool GroundAt(Vector3 xz, float nearY, out Vector3 p, out Vector3 nrm, out Material mat, out Color top)
        {
            // Performs the same downward search as the simpler GroundAt but with a stricter normal
            // limit of 0.5, and also reports the hit's material and top colour.
            mat = null; p = xz; nrm = Vector3.up;
            var got = false; float best = 1e9f;
            Collider col = null; RaycastHit bestHit = default;
            top = new Color(SlabR, SlabG, SlabB, SlabA);  // rock colour until proven otherwise
            foreach (var h in Physics.RaycastAll(new Vector3(xz.x, nearY + 30f, xz.z), Vector3.down, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                var gap = Mathf.Abs(h.point.y - nearY);
                if (gap < best && h.normal.y > 0.5f && Visible(h.collider)) { best = gap; p = h.point; nrm = h.normal; got = true; col = h.collider; bestHit = h; }
            }
            // The vertex colour at the hit replaces the default whenever the mesh can be read.
            if (col && Blend(col, bestHit, out var bl)) top = bl;
            if (col)
            {
                // The renderer that owns the hit collider.
                var mr = col.GetComponent<MeshRenderer>() ?? col.GetComponentInParent<MeshRenderer>();
                var m = mr ? mr.sharedMaterial : null;
                // Records the collider, renderer and shader names for Info.
                LastSlabShader = col.name + "/" + (mr ? mr.name : "-") + "/" + (m && m.shader ? m.shader.name : "-");
                // Only a terrain or triplanar ground material is reused for the slab. Otherwise
                // mat stays null and the slab falls back to the scar's rock material.
                if (m && m.shader && (m.shader.name.Contains("Terrain") || m.shader.name.Contains("Triplanar"))) mat = m;
            }
            return got;
        }

        private static Texture2D BillowTex
        {
            get
            {
                if (billow) return billow;
                // Four octaves of Perlin noise, each with half the weight and 2.1 times the
                // frequency of the last, offset by seed. The sum lies between about 0 and 0.94.
                float Noise(float x, float y, int seed)
                {
                    float s = 0f, a = 0.5f, f = 1f;
                    for (int k = 0; k < 4; k++) { s += a * Mathf.PerlinNoise(x * f + seed * 13.1f, y * f + seed * 7.7f); a *= 0.5f; f *= 2.1f; }
                    return s;
                }
                // Clamp wrapping keeps a frame's edge from sampling the opposite side of the
                // texture.
                billow = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "RMadaraBillow" };
                var px = new Color[256 * 256];
                var rngA = new System.Random(77);
                // Four 128px tiles, one per texture-sheet frame.
                for (int tile = 0; tile < 4; tile++)
                {
                  int tx = (tile % 2) * 128, ty = (tile / 2) * 128;
                  // Each tile gets 6–9 round clumps within 0.2 of a point near the tile's middle,
                  // with radius 0.15–0.29.
                  int clumps = 6 + rngA.Next(4);
                  var cl = new List<(float x, float y, float r)>();
                  for (int c = 0; c < clumps; c++)
                  {
                    float ca = (float)rngA.NextDouble() * 6.283f, rr = (float)rngA.NextDouble() * 0.2f;
                    cl.Add((0.5f + Mathf.Cos(ca) * rr, 0.47f + Mathf.Sin(ca) * rr * 0.8f, 0.15f + (float)rngA.NextDouble() * 0.14f));
                  }
                  for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                  {
                    float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 128f;
                    float bestC = 0f, gv = 0f;
                    foreach (var c in cl)
                    {
                        float d = Mathf.Sqrt((u - c.x) * (u - c.x) + (v - c.y) * (v - c.y)) / c.r;
                        float w = Mathf.Clamp01(1f - d);
                        bestC = Mathf.Max(bestC, w);
                        // bestC is the strongest clump coverage at this pixel. gv grows toward a
                        // clump's rim and on its higher-v side, and feeds the shading.
                        if (w > 0f) gv = Mathf.Max(gv, Mathf.SmoothStep(0f, 0.55f, d) * Mathf.Clamp01((v - c.y) / c.r + 0.6f));
                    }
                    float nz = Noise(u * 6f, v * 6f, tile);
                    float eat = nz - 0.45f;
                    // The mask is the clump union eroded by noise and cut at a soft threshold. It
                    // is multiplied by a square falloff that drops to near zero at the tile
                    // border, so neighbouring frames do not bleed into each other.
                    float m = Mathf.SmoothStep(0.2f, 0.32f, bestC - eat * 0.45f) * Mathf.Clamp01(1f - Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f + 0.05f);
                    // Brightness runs from 0.6 to 1.05, lighter toward clump rims and outside the
                    // clumps, with some noise jitter.
                    float dark = Mathf.Lerp(0.6f, 1.05f, Mathf.Clamp01(gv * 0.85f + (1f - bestC) * 0.5f)) * (0.88f + 0.26f * (nz - 0.5f));
                    // Writes into this tile's quarter of the 256 texture.
                    px[(ty + y) * 256 + tx + x] = new Color(dark, dark, dark, Mathf.Clamp01(m));
                  }
                }
                billow.SetPixels(px); billow.Apply(true);
                return billow;
            }
        }

        internal static Material BillowMat() => Fx.AlphaTex(BillowTex);

        /// <summary>
        /// Starts each particle on a random one of the four tiles and keeps it for life
        /// (frameOverTime 0, startFrame 0–3.99). It also adds a slow random spin of up to 0.25
        /// rad/s either way.
        /// </summary>
        internal static void Sheet(ParticleSystem ps)
        {
            var s = ps.textureSheetAnimation;
            s.enabled = true; s.numTilesX = 2; s.numTilesY = 2;
            s.animation = ParticleSystemAnimationType.WholeSheet;
            s.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            s.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
            s.cycleCount = 1;
            var r = ps.rotationOverLifetime; r.enabled = true; r.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
        }
        private void SheetAll()
        {
            // Applies Sheet to every child system drawn with the billow texture, which excludes
            // the embers because they use a different texture.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r && r.sharedMaterial && r.sharedMaterial.mainTexture == BillowTex) Sheet(ps);
            }
        }

        /// <summary>Point light above the impact, lighting the arena around it.</summary>
        private void BuildLight()
        {
            // Placed 22 × size above centre, with range 150 × size.
            var lo = new GameObject("impact light"); lo.transform.SetParent(transform, false);
            lo.transform.position = centre + Vector3.up * 22f * size;
            light = lo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.52f, 0.22f);
            light.range = 150f * size;
            light.intensity = 0f;          // it comes on with the blast, not before it
            light.shadows = LightShadows.None;
        }

        void BuildParticles()
        {
            float s = size;
            // CRATER DUST — a ring of smoke thrown outward from the impact.
            var dw = new GameObject("dust wall"); dw.transform.SetParent(transform, false);
            // The dust ring starts 4 above the impact.
            dw.transform.position = centre + Vector3.up * 4f;
            dustWall = TengaiLook.Ps(dw.transform, BillowMat(), new Color(0.45f, 0.39f, 0.33f, .75f),
                start: 26f * s, sizeTo: 52f * s, life: 8f, rate: 12f, burst: 0f, cap: 420);
            // The circle shape rotated 90° about x lies flat on the ground, with a radius of 35%
            // of the crater.
            var sh = dustWall.shape; sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = craterR * 0.35f;
            sh.radiusThickness = 0.2f;             // mostly a thin ring, a little filled
            sh.rotation = new Vector3(90f, 0f, 0f);
            var vo = dustWall.velocityOverLifetime; vo.enabled = true;
            vo.space = ParticleSystemSimulationSpace.Local;
            // Radial velocity throws motes outward at 80–115 × size. A limit of 9 with damping
            // slows them quickly, so the ring spreads and then hangs.
            vo.radial = new ParticleSystem.MinMaxCurve(80f * s, 115f * s);
            vo.y = new ParticleSystem.MinMaxCurve(0.3f, 2.2f);
            vo.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vo.z = new ParticleSystem.MinMaxCurve(0f, 0f);   // the radial term carries the horizontal component
            var lv = dustWall.limitVelocityOverLifetime; lv.enabled = true;
            lv.limit = 9f; lv.dampen = 0.12f;
            TengaiLook.Size(dustWall, 0.55f, 1.8f);
            TengaiLook.Grad(dustWall, (0, 0f), (0.05f, 0.9f), (0.55f, 0.75f), (1f, 0f));
            var dm = dustWall.main;
            dm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.46f, 0.40f, 0.34f, 0.9f), new Color(0.66f, 0.58f, 0.49f, 0.85f));
            // Wider than tall so the motes read as a low smoke WALL rather than a puff field.
            dm.startSize3D = true;
            dm.startSizeX = new ParticleSystem.MinMaxCurve(24f * s, 46f * s);
            dm.startSizeY = new ParticleSystem.MinMaxCurve(13f * s, 24f * s);
            dm.startSizeZ = 1f;
            // maxParticleSize is a fraction of the screen, so a close camera is not filled by a
            // single mote.
            dustWall.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.32f;
            dustWall.Emit((int)(150f * s));   // already spread when visible
            dw.AddComponent<TengaiLook.NearFade>().Set(dustWall, 0.85f, 48f);
            int columnCount = no == 1 ? Columns1 : Columns2;
            var across = Vector3.Cross(Vector3.up, toCam).normalized;
            for (int i = 0; i < columnCount; i++)
            {
                // Columns stand 35–70 × size beyond the crater as seen from the camera, spaced 75
                // apart across the view and centred. With 3 columns they sit at −75, 0 and +75
                // (±12 jitter); with 2 at ±37.5.
                var at = centre - toCam * R(35f, 70f) * size + across * ((i - (columnCount - 1) * 0.5f) * 75f + R(-12f, 12f));
                // Snapped to ground when found, otherwise kept at the computed point.
                if (GroundAt(at, centre.y, out var p, out _)) at = p;
                var c = new GameObject("smoke column"); c.transform.SetParent(transform, false);
                c.transform.position = at + Vector3.up * 4f;
                var smoke = TengaiLook.Ps(c.transform, BillowMat(), new Color(0.4f, 0.36f, 0.33f, .85f),
                    start: 10f * s, sizeTo: 16f * s, life: 12f, rate: 15f, burst: 0f, cap: 260);
                var ss = smoke.shape; ss.shapeType = ParticleSystemShapeType.Sphere; ss.radius = 7f * s;
                var sv = smoke.velocityOverLifetime; sv.enabled = true; sv.space = ParticleSystemSimulationSpace.World;
                sv.y = new ParticleSystem.MinMaxCurve(14f, 18f);
                sv.x = new ParticleSystem.MinMaxCurve(-1f, 2.5f); sv.z = new ParticleSystem.MinMaxCurve(-1f, 1f);  // lateral drift
                TengaiLook.Size(smoke, 0.7f, 1.8f);
                TengaiLook.Grad(smoke, (0, 0f), (0.06f, .95f), (0.7f, .75f), (1f, 0f));
                var cl = smoke.colorOverLifetime; cl.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(new Color(0.75f, 0.55f, 0.4f), 0f), new GradientColorKey(Color.white, 0.25f), new GradientColorKey(new Color(1.5f, 1.45f, 1.4f), 1f) },
                          new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                cl.color = g;
                var em = smoke.emission; em.rateOverTime = 9f;   // keeps rising for 20s, not just the burst
                smoke.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.5f;
                c.AddComponent<TengaiLook.NearFade>().Set(smoke, 0.9f, 48f);
                columns.Add(smoke);
                // Twelve puffs are emitted at once so the column exists on its first frame.
                smoke.Emit(12);
            }

            // Embers rising along the cracks as they open; then the fissure breathes a fine ash/steam
            // wisp for the moment the heat rises out of it.
            var emberGo = new GameObject("embers"); emberGo.transform.SetParent(transform, false);
            embers = TengaiLook.Ps(emberGo.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.55f, 0.2f, 1f),
                start: .5f, sizeTo: 1.5f, life: 3f, rate: 5.5f, burst: 0f, cap: 700);
            // A slight negative gravity lets the embers keep drifting upward after their emit
            // velocity.
            var bm = embers.main; bm.gravityModifier = -0.06f;
            var n = embers.noise; n.enabled = true; n.strength = 2.5f; n.frequency = 0.25f; n.scrollSpeed = 0.4f;
            TengaiLook.Grad(embers, (0, 0f), (0.1f, 1f), (0.7f, .8f), (1f, 0f));
            embers.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.03f;
            var wm = new GameObject("fissure wisps"); wm.transform.SetParent(transform, false);
            wisps = TengaiLook.Ps(wm.transform, BillowMat(), new Color(0.36f, 0.33f, 0.31f, .5f),
                start: 7f, sizeTo: 14f, life: 4.5f, rate: 6.5f, burst: 0f, cap: 260);
            TengaiLook.Size(wisps, 0.6f, 2.2f);
            TengaiLook.Grad(wisps, (0, 0f), (0.2f, .6f), (1f, 0f));
            wisps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.2f;
            wm.AddComponent<TengaiLook.NearFade>().Set(wisps, 0.5f, 48f);
        }
        // Ash and embers spring from ALONG the cracks.
        void EmitAlongCracks(ParticleSystem ps, ref float acc, float rate, float rise, float spread)
        {
            if (!ps || crackPts.Count == 0) return;
            // Fractional counts carry over in acc: at rate 75 and a 0.016 s frame, 1.2 builds up,
            // one particle is emitted and 0.2 is kept.
            acc += rate * Time.deltaTime;
            int n = (int)acc; acc -= n;
            if (n <= 0) return;
            // fill uses the same spread time as the reveal, but grows linearly rather than eased.
            float fill = Mathf.Clamp01((Time.time - born) / (SpreadTime * Mathf.Sqrt(size)));
            // Points are drawn from the first fill fraction of crackPts in the order they were
            // walked.
            for (int i = 0; i < n; i++)
            {
                // only from the part of the network already revealed
                var at = crackPts[rng.Next(Mathf.Max(1, (int)(crackPts.Count * fill)))] + Vector3.up * 0.6f;
                // Position is jittered within spread. Velocity is mostly upward at 0.6–1.3 of
                // rise, with a 30% random part drawn from Unity's global random rather than the
                // scar's seeded one.
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = at + UnityEngine.Random.insideUnitSphere * spread,
                    velocity = Vector3.up * rise * R(0.6f, 1.3f) + UnityEngine.Random.insideUnitSphere * rise * 0.3f,
                    applyShapeToPosition = false,
                }, 1);
            }
        }

        void Update()
        {
            if (buildStep < 2)         // slabs on the first frame, particles on the second
            {
                // An exception in either stage is logged and buildStep still advances, so a failed
                // stage is not retried.
                try { if (buildStep == 0) BuildSlabs(rockMat); else { BuildParticles(); SheetAll(); } }
                catch (Exception e) { Plugin.Log.LogWarning("RMADARA_TENGAI scar build " + e); }
                buildStep++;
            }
            var age = Time.time - born;
            // Scars other than number 1 last 7% longer: 28 × 1.07 ≈ 29.96 s.
            var life = Life * (no == 1 ? 1f : 1.07f);
            if (age > life) { Destroy(gameObject); return; }
            // k stays 1 until the last FadeOver seconds, then falls linearly to 0. Example: life
            // 28 and age 25.5 give 1 − 0.5 = 0.5.
            var k = 1f - Mathf.Clamp01((age - (life - FadeOver)) / FadeOver);
            float spread = SpreadTime * Mathf.Sqrt(size);

            // A shock that TRAVELS: each vertex goes live when the front reaches its distance along the crack.
            if (!revealDone && coreMesh)
            {
                // The front eases out. Example: size 4 gives a spread of 3.2 s, so at age 1.6 fill
                // is 0.5 and f is 0.75, and a 200 m crack is lit to 150 m.
                float fill = Mathf.Clamp01(age / spread);
                float f = 1f - (1f - fill) * (1f - fill);
                for (int i = 0; i < vS.Length; i++)
                {
                    var cr = cracks[vCrack[i]];
                    // Alpha ramps from 0 to 1 over the 7 m behind the front, and branches lag by 6
                    // m. In the example above, a vertex at 146 m gets (150 − 146)/7 ≈ 0.57.
                    float a = Mathf.Clamp01((cr.len * f + (cr.depth > 0 ? -6f : 0f) - vS[i]) / 7f);
                    float t = vS[i] / Mathf.Max(1f, cr.len);
                    float shade = 1f - t * 0.55f;
                    float farFade = 1f - Mathf.SmoothStep(0f, 1f, (vDist[i] - FarFrom) / (FarTo - FarFrom));  // fades out far away
                    coreCol[i] = new Color(shade, shade, shade, a * (1f - 0.35f * t) * farFade);
                    gashCol[i] = new Color(1f, 1f, 1f, a * GashAlpha * farFade);
                }
                coreMesh.colors = coreCol; gashMesh.colors = gashCol;
                // Once fully revealed the vertex colours are no longer rewritten, so the last
                // alpha, including the far fade, stays. Later cooling works through material tints
                // only.
                if (fill >= 1f) revealDone = true;
            }
            if (coreMat)
            {
                // Cools from white-hot to a flickering ember
                Color c; float peak;
                // Colour phases: white-hot to hot over the first 3 s, hot to ember until 16 s,
                // then ember with a flicker of 0.72–1.08.
                if (age < 3f) { c = Color.Lerp(HotCore, Hot, age / 3f); peak = 1.35f; }
                else if (age < 16f) { c = Color.Lerp(Hot, Ember, (age - 3f) / 13f); peak = Mathf.Lerp(1.3f, 1f, (age - 3f) / 13f); }
                else { c = Ember; peak = 0.9f + 0.18f * Mathf.Sin(age * 2.1f + Mathf.Sin(age * 0.7f) * 2f); }
                c.a = Mathf.Clamp01(peak * 0.62f) * k;
                // RGB is multiplied by peak whenever peak exceeds 1, so the additive core
                // overbrights. The fade factor k reaches it through alpha.
                coreMat.SetColor("_TintColor", new Color(c.r * Mathf.Max(1f, peak), c.g * Mathf.Max(1f, peak), c.b * Mathf.Max(1f, peak), c.a));
                gashMat.SetColor("_TintColor", new Color(0.06f, 0.035f, 0.025f, 0.95f * k));  // matte DARK, alpha-blended — a hole in the ground, not paint
            }
            if (light)
            {
                // Intensity climbs from 0 to LightPeak over 0.15 s, falls to LightSmoulder by 3 s,
                // then sways between 0.6 and 1.0 of LightSmoulder. The result is scaled by the
                // fade and the square root of size.
                float peak = age < 0.15f ? age / 0.15f * LightPeak
                           : age < 3f ? Mathf.Lerp(LightPeak, LightSmoulder, (age - 0.15f) / 2.85f)
                           : LightSmoulder * (0.8f + 0.2f * Mathf.Sin(age * 2.3f));
                light.intensity = peak * k * Mathf.Sqrt(size);
            }

            foreach (var s in slabs)
            {
                // Slabs whose objects are gone are skipped.
                if (!s.t) continue;
                var a = age - s.delay;
                if (a < 0f) continue;
                // Rises out of the ground once the front reaches it
                if (!s.t.gameObject.activeSelf) { s.t.gameObject.SetActive(true); if (s.h > 14f) Fx.Debris(s.rest + Vector3.up * 2f, s.h * .5f, 2, 30f, 1.3f, 1f); }
                var f = Mathf.Clamp01(a / 0.45f);
                // The rise takes 0.45 s. ease goes from 0 at f = 0 to 1 at f = 1 and overshoots
                // slightly on the way: f = 0.5 gives 1.025, so the slab pops past rest before
                // settling.
                var ease = 1f + 2.2f * Mathf.Pow(f - 1f, 3f) + 1.2f * Mathf.Pow(f - 1f, 2f);
                var p = Vector3.LerpUnclamped(s.from, s.rest, ease);
                if (k < 1f) p -= Vector3.up * s.h * 0.8f * (1f - k);  // leaves with the ground
                s.t.position = p; s.t.rotation = s.rot;
            }

            // EMIT ALONG THE CRACKS: strongest at first, tapering off until the fade
            float heat = age < 5f ? 1f : Mathf.Lerp(1f, 0.35f, (age - 5f) / 15f);
            // Emission stops during the final fade.
            if (age < life - FadeOver)
            {
                EmitAlongCracks(embers, ref emberAcc, 75f * heat * size, 5f, 1.2f);
                EmitAlongCracks(wisps, ref wispAcc, 7f * heat * Mathf.Sqrt(size), 3.5f, 1.5f);
            }
            foreach (var c in columns) if (c)
                {
                    // Tapers off and stops at 20s.  Rate, not enabled: the burst still settles.
                    var em = c.emission;
                    // Example: at 10 s the rate is 9 × 0.8 = 7.2 per second.
                    em.rateOverTime = age < 20f ? 9f * Mathf.Lerp(1f, 0.6f, age / 20f) : 0f;
                }
            // HOT RIM — bright at the blast, cooling to nothing by 10s.
            if (myRim)
            {
                // Rim strength is 1.5 for the first 1.2 s, then drops from 1.3 to 0 at 10 s.
                float r = age < 1.2f ? 1.5f : age < 10f ? Mathf.Lerp(1.3f, 0f, (age - 1.2f) / 8.8f) : 0f;
                if (r <= 0f && !rimOff)   // switched off for good once it has cooled
                { rimOff = true; foreach (var s in slabs) { var g = s.t ? s.t.Find("hot rim") : null; if (g) g.gameObject.SetActive(false); } }
                myRim.SetColor("_TintColor", new Color(1f, 0.5f, 0.15f, Mathf.Clamp01(r * 0.7f) * k));
            }
        }

        /// <summary>
        /// Builds the shared textures and the rim material ahead of time, so the first scar does
        /// not pay for them.
        /// </summary>
        public static void Warm()
        {
            _ = BillowTex;
            _ = CharTex;
            _ = EdgeTex;
            _ = RimMat;
        }

        void OnDestroy()
        {
            // Frees this scar's own meshes and materials and the materials on its particle
            // renderers. The static caches of slab and rim meshes, textures and RimMat are kept
            // for later scars.
            Live.Remove(this);
            if (coreMesh) Destroy(coreMesh);
            if (gashMesh) Destroy(gashMesh);
            if (coreMat) Destroy(coreMat);
            if (gashMat) Destroy(gashMat);
            if (myRim) Destroy(myRim);
            foreach (var r in GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r && r.sharedMaterial) Destroy(r.sharedMaterial);
        }
    }
}
