/*
 * Spawns a short-lived after-image burst on a character. Strike collects the body's mesh renderers
 * and, for each readable skinned mesh, adds a dark inflated hull skinned to the same bones. It
 * also drops a few static ghost copies of the current pose that slide away along the hit
 * direction. Every hull and ghost becomes a Piece on one LimboEcho component; LateUpdate advances
 * its age and Apply moves, scales and fades each Piece through a MaterialPropertyBlock. When the
 * age reaches life the component destroys itself, and OnDestroy destroys every object and baked
 * mesh recorded in owned.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace ReanimatedMadaraMod {
    public sealed class LimboEcho : MonoBehaviour {
        /// <summary>
        /// Lifetimes in seconds: Life for a normal strike, LifeFin when Strike is called with fin.
        /// </summary>
        public static float Life = 0.42f;
        public static float LifeFin = 0.40f;
        public static float FollowT = 0.15f;
        /// <summary>
        /// Body radii that set bigBlend: radius 1 or less gives 0, radius 1.5 or more gives 1, and
        /// radius 1.25 gives 0.5.
        /// </summary>
        public static float BigR = 1.5f, SmallR = 1f;
        public static float BigA = 0.28f, BigGrow = 0.03f;
        public static float PushCapM = 1.6f;
        public static float EchoA = 0.6f, EchoAStep = 0.14f;
        public static float Push = 0.9f, PushStep = 0.7f, PushFin = 1.5f;
        public static float Grow = 0.1f, GrowStep = 0.07f;
        public static float EdgeA = 0.9f, EdgeW = 0.06f, EdgeWR = 0.025f;
        public static float EchoMag = 2.4f;
        /// <summary>
        /// MaxRenderers caps how many source renderers get ghosts; meshes with more than MaxVerts
        /// vertices are skipped entirely.
        /// </summary>
        public static int Echoes = 2, EchoesFin = 3, MaxRenderers = 8, MaxVerts = 60000;
        public static Color EchoCol = new Color(0.025f, 0.020f, 0.050f, 1f);
        /// <summary>
        /// Shared across all echoes and keyed by the source mesh, so each mesh is inflated only
        /// once. A null entry marks a mesh that could not be inflated; since the lookup also
        /// requires a live value, such meshes are re-checked and yield null again.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> edgeHulls = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// One animated element: either a moving ghost with a transform, or an edge hull with no
        /// transform that stays on the bones and only fades.
        /// </summary>
        sealed class Piece {
            public Transform tr;
            public Renderer[] rs;
            public Vector3 p0, p1, s0;
            public float grow, delay, a0, mag;
            public bool edge;
        }
        readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Everything this echo created that is not a child of its own GameObject: ghosts, edge
        /// objects under the target's bones and baked meshes. OnDestroy removes them.
        /// </summary>
        readonly List<UObject> owned = new List<UObject>();
        Transform follow;
        /// <summary>
        /// followOff is the target's displacement since the strike; it is added to every ghost
        /// position.
        /// </summary>
        Vector3 followStart, followOff;
        float life;
        static Material echoMat, edgeMat;
        static Material EchoMat {
            get {
                if (!echoMat) {
                    echoMat = Fx.Transparent(false);
                    echoMat.mainTexture = Texture2D.whiteTexture;
                    echoMat.SetColor("_TintColor", EchoCol);
                    // Queue 3002 draws the ghosts after the edge hulls, which use 3001.
                    echoMat.renderQueue = 3002;
                }
                return echoMat;
            }
        }
        static Material EdgeMat {
            get {
                if (!edgeMat) {
                    edgeMat = Fx.Transparent(false);
                    edgeMat.mainTexture = Texture2D.whiteTexture;
                    edgeMat.SetColor("_TintColor", Color.black);
                    // Front-face culling draws only the inner faces of the inflated hull, so it
                    // shows as a dark rim around the body rather than covering it.
                    edgeMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
                    edgeMat.renderQueue = 3001;
                }
                return edgeMat;
            }
        }
        /// <summary>
        /// world is the desired hull thickness in world units; the result is cached per source
        /// mesh.
        /// </summary>
        static Mesh EdgeHull(SkinnedMeshRenderer s, float world) {
            Mesh src = s.sharedMesh;
            if (edgeHulls.TryGetValue(src, out Mesh m) && m) return m;
            if (!src.isReadable) {
                edgeHulls[src] = null;
                return null;
            }
            float meshSize = src.bounds.size.magnitude, worldSize = s.bounds.size.magnitude;
            // Converts the world thickness into mesh units using the ratio of the two bounds
            // diagonals. For example, a mesh diagonal of 200 with a world diagonal of 2 turns 0.1
            // world units into 10 mesh units.
            float inflate = meshSize > 0.0001f && worldSize > 0.0001f ? world * meshSize / worldSize : world;
            try {
                m = LimboLook.Inflate(src, inflate);
            } catch (Exception) {
                m = null;
            }
            edgeHulls[src] = m;
            return m;
        }
        /// <summary>
        /// Creates one echo for body tb. dir is the push direction, fin selects the longer and
        /// stronger variant, and dm, when set, adds a second renderer per ghost whose _Magnitude is
        /// driven alongside the alpha.
        /// </summary>
        public static void Strike(CharacterBody tb, Vector3 dir, bool fin, Material dm) {
            try {
                var tr = tb && tb.modelLocator ? tb.modelLocator.modelTransform : null;
                if (!tr) return;
                var model = tr.GetComponent<CharacterModel>();
                var rl = new List<Renderer>();
                if (model && model.baseRendererInfos != null)
                    foreach (var i in model.baseRendererInfos) if (i.renderer) rl.Add(i.renderer);
                // Falls back to every child renderer when the CharacterModel lists none.
                if (rl.Count == 0) rl.AddRange(tr.GetComponentsInChildren<Renderer>());
                // Flattens the vertical part so ghosts drift mostly sideways; a near-zero
                // direction becomes world forward.
                dir.y *= 0.35f;
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                float r = Mathf.Max(tb.radius, 0.5f);
                var go = new GameObject("RMadaraLimboEcho");
                var e = go.AddComponent<LimboEcho>();
                e.life = fin ? LifeFin : Life;
                e.follow = tb.gameObject.transform;
                e.followStart = e.follow.position;
                float bigBlend = Mathf.Clamp01((r - SmallR) / Mathf.Max(0.01f, BigR - SmallR));
                // Ghost count per renderer: 2, or 3 with fin, and one fewer for fully big bodies,
                // but never below 1.
                int n = Mathf.Max(1, (fin ? EchoesFin : Echoes) - (bigBlend >= 1 ? 1 : 0));
                int kept = 0;
                foreach (var rd in rl) {
                    if (kept >= MaxRenderers) break;
                    if (!rd || !rd.enabled || !rd.gameObject.activeInHierarchy) continue;
                    if (rd is ParticleSystemRenderer) continue;
                    Mesh pose = null;
                    int subs = 1;
                    if (rd is SkinnedMeshRenderer sk && sk.sharedMesh && sk.sharedMesh.vertexCount <= MaxVerts) {
                        // Edge thickness grows with radius: radius 1 gives 0.06 + 0.025 = 0.085.
                        var hull = EdgeHull(sk, EdgeW + r * EdgeWR);
                        if (hull) {
                            var eo = new GameObject("RMadaraLimboEchoEdge");
                            eo.transform.SetParent(sk.transform, false);
                            var ev = eo.AddComponent<SkinnedMeshRenderer>();
                            ev.sharedMesh = hull;
                            ev.bones = sk.bones;
                            ev.rootBone = sk.rootBone;
                            ev.localBounds = sk.localBounds;
                            ev.updateWhenOffscreen = true;
                            ev.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(EdgeMat, Mathf.Max(1, hull.subMeshCount)));
                            ev.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            e.pieces.Add(new Piece { rs = new Renderer[] { ev }, edge = true, a0 = EdgeA });
                            e.owned.Add(eo);
                        }
                        try {
                            pose = new Mesh();
                            // Bakes the current skinned pose into a fresh mesh that the ghosts can
                            // show as a static MeshRenderer.
                            sk.BakeMesh(pose, false);
                            e.owned.Add(pose);
                            subs = sk.sharedMesh.subMeshCount;
                        } catch (Exception) {
                            pose = null;
                        }
                    } else if (rd is MeshRenderer) {
                        var mf = rd.GetComponent<MeshFilter>();
                        if (mf && mf.sharedMesh && mf.sharedMesh.vertexCount <= MaxVerts) {
                            pose = mf.sharedMesh;
                            subs = pose.subMeshCount;
                        }
                    }
                    // Only renderers that produced a usable pose count toward MaxRenderers.
                    if (!pose || pose.vertexCount == 0) continue;
                    kept++;
                    var src = rd.transform;
                    for (int k = 0; k < n; k++) {
                        var g = new GameObject("RMadaraLimboEchoGhost");
                        g.transform.SetPositionAndRotation(src.position, src.rotation);
                        // Fit also moves g so its mesh bounds centre lands on the renderer's
                        // bounds centre, so p0 below must be read after this call.
                        g.transform.localScale = Fit(rd, pose, g.transform);
                        g.AddComponent<MeshFilter>().sharedMesh = pose;
                        var mr = g.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(EchoMat, Mathf.Max(1, subs)));
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        var pr = new List<Renderer> { mr };
                        // The extra renderer's presence matters to Apply, which tints index 0 and
                        // sets _Magnitude on the others.
                        if (dm) {
                            var wo = new GameObject("warp");
                            wo.transform.SetParent(g.transform, false);
                            wo.AddComponent<MeshFilter>().sharedMesh = pose;
                            var wr = wo.AddComponent<MeshRenderer>();
                            wr.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(dm, Mathf.Max(1, subs)));
                            wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            pr.Add(wr);
                        }
                        // Distance grows per ghost and is capped. Without fin: k=0 gives 0.9 and
                        // k=1 gives min(1.6, 1.6) = 1.6. With fin: k=1 gives min(2.4, 2.2) = 2.2.
                        float push = Mathf.Min((Push + PushStep * k) * (fin ? PushFin : 1f), PushCapM + (fin ? 0.6f : 0));
                        var side = UnityEngine.Quaternion.AngleAxis(UnityEngine.Random.Range(-12f, 12f), Vector3.up);
                        // Each later ghost starts 0.025 s later, rises 0.08 per step, and starts
                        // fainter. On small bodies k=0 has alpha 0.6 and k=1 has 0.46; on big
                        // bodies these are 0.28 and 0.2. Growth blends toward BigGrow in the same
                        // way.
                        e.pieces.Add(new Piece {
                            tr = g.transform, rs = pr.ToArray(),
                            p0 = g.transform.position, p1 = g.transform.position + side * dir * push + Vector3.up * 0.08f * k,
                            s0 = g.transform.localScale,
                            grow = Mathf.Lerp(Grow + GrowStep * k, BigGrow, bigBlend),
                            delay = 0.025f * k,
                            a0 = Mathf.Lerp(Mathf.Max(0.15f, EchoA - EchoAStep * k), BigA - 0.08f * k, bigBlend),
                            mag = EchoMag
                        });
                        e.owned.Add(g);
                    }
                }
                // Sets the first frame immediately so nothing shows at full alpha before the first
                // LateUpdate.
                e.Apply(0);
            } catch (Exception x) {
                Plugin.Log.LogWarning("RMADARA_LIMBO echo " + x.Message);
            }
        }
        static readonly HashSet<Mesh> logged = new HashSet<Mesh>();
        /// <summary>
        /// Returns the scale for a ghost of pose that matches rd's on-screen size. It keeps the
        /// renderer's lossy scale unless the scaled mesh diagonal and the world bounds diagonal
        /// differ by a ratio outside 0.6 to 1.6.
        /// </summary>
        static Vector3 Fit(Renderer rd, Mesh pose, Transform g) {
            var ls = rd.transform.lossyScale;
            float msize = pose.bounds.size.magnitude, bsize = rd.bounds.size.magnitude;
            float pw = msize * Mathf.Abs(ls.x);
            var s = ls;
            // For example, a mesh diagonal of 2, lossy x of 0.01 and world diagonal of 2 give a
            // ratio of 100, so a uniform scale of 2/2 = 1 is used instead.
            if (msize > 1e-4f && (pw < 1e-4f || bsize / pw < 0.6f || bsize / pw > 1.6f)) s = Vector3.one * (bsize / msize);
            g.localScale = s;
            g.position += rd.bounds.center - g.TransformPoint(pose.bounds.center);
            var src = rd is SkinnedMeshRenderer sk ? sk.sharedMesh : pose;
            // Logs once per source mesh, because the HashSet Add returns false for repeats.
            if (src && logged.Add(src)) Plugin.Log.LogInfo("RMADARA_LIMBO echo " + src.name + " poseSize=" + msize.ToString("0.00") + " worldSize=" + bsize.ToString("0.00") + " lossy=" + ls.x.ToString("0.###") + " scale=" + s.x.ToString("0.###"));
            return s;
        }
        void LateUpdate() {
            t += Time.deltaTime;
            if (t >= life) {
                Destroy(gameObject);
                return;
            }
            Apply(t);
        }
        float t;
        MaterialPropertyBlock mpb;
        static readonly int TintId = Shader.PropertyToID("_TintColor"), MagId = Shader.PropertyToID("_Magnitude");
        void Apply(float age) {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // Tracks the target only during the first FollowT seconds; after that the last offset
            // is kept.
            if (follow && age <= FollowT) followOff = follow.position - followStart;
            foreach (var q in pieces) {
                // Normalised progress per piece after its own delay. The 0.05 floor keeps the
                // divisor positive.
                float k = Mathf.Clamp01((age - q.delay) / Mathf.Max(0.05f, life - q.delay));
                bool on = age >= q.delay;
                // Alpha ramps up over the first 8% and then falls with power 1.4. For example,
                // life 0.42, delay 0.025 and age 0.2 give k ≈ 0.443 and a ≈ 0.495.
                float a = !on ? 0 : k < 0.08f ? k / 0.08f : Mathf.Pow(1 - (k - 0.08f) / 0.92f, 1.4f);
                if (q.tr) {
                    // leaves the body fast and eases as it settles.
                    float m = 1 - (1 - k) * (1 - k);
                    q.tr.position = Vector3.Lerp(q.p0, q.p1, m) + followOff;
                    q.tr.localScale = q.s0 * (1 + q.grow * m);
                }
                for (int i = 0; i < q.rs.Length; i++) {
                    var r = q.rs[i];
                    if (!r) continue;
                    // Renderers are disabled while almost invisible, including before their delay.
                    r.enabled = on && a > 0.01f;
                    r.GetPropertyBlock(mpb);
                    if (i == 0) {
                        var col = q.edge ? Color.black : EchoCol;
                        col.a = q.a0 * a;
                        mpb.SetColor(TintId, col);
                    } else mpb.SetFloat(MagId, q.mag * a);
                    r.SetPropertyBlock(mpb);
                }
            }
        }
        void OnDestroy() {
            // Owned objects are not children of this GameObject, so they need explicit
            // destruction.
            foreach (var o in owned) if (o) Destroy(o);
        }
    }
}
