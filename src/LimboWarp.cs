/*
 * Drives distortion effects through the material's _Magnitude value. Play spawns a camera-facing
 * quad that travels from one point to another, growing between two sizes and stretching along a
 * direction. Body instead attaches inflated, bone-skinned copies of a character's renderers that
 * carry the distortion material. Apply swells the magnitude quickly and then lets it decay, and in
 * Play mode it also places, orients and scales the quad. LateUpdate destroys the quad, or in body
 * mode every warp object, once progress reaches 1.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ReanimatedMadaraMod {
    public sealed class LimboWarp : MonoBehaviour {
        Vector3 from, to, along;
        float s0, s1, stretch;
        float life, mag, delay, t;
        Renderer[] rs;
        MaterialPropertyBlock mpb;
        static readonly int MagId = Shader.PropertyToID("_Magnitude");
        Camera cam;
        bool body;
        static Mesh warpQuad;
        /// <summary>
        /// s0 and s1 are the start and end sizes, stretch multiplies width along along, and delay
        /// holds the quad at zero size until it has passed.
        /// </summary>
        public static void Play(Material dm, Vector3 from, Vector3 to, Vector3 along, float s0, float s1, float stretch, float life, float mag, float delay) {
            var go = Fx.Quad(null, dm, "RMadaraLimboWarp");
            go.GetComponent<MeshFilter>().sharedMesh = WarpQuad;
            go.transform.position = from;
            go.transform.localScale = Vector3.zero;
            var w = go.AddComponent<LimboWarp>();
            w.from = from;
            w.to = to;
            w.along = along;
            w.s0 = s0;
            w.s1 = s1;
            w.stretch = stretch;
            w.life = Mathf.Max(0.02f, life);
            w.mag = mag;
            w.delay = delay;
            w.rs = new Renderer[] { go.GetComponent<Renderer>() };
            w.cam = Fx.Cam();
            w.Apply(0);
        }

        /// <summary>
        /// A copy of the shared quad with explicit -Z normals and recalculated tangents, built once
        /// and reused by every Play call.
        /// </summary>
        static Mesh WarpQuad {
            get {
                if (!warpQuad) {
                    warpQuad = new Mesh { name = "RMadaraLimboWarpQuad" };
                    warpQuad.vertices = Fx.QuadMesh.vertices;
                    warpQuad.uv = Fx.QuadMesh.uv;
                    warpQuad.triangles = Fx.QuadMesh.triangles;
                    warpQuad.normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                    warpQuad.RecalculateTangents();
                    warpQuad.RecalculateBounds();
                }

                return warpQuad;
            }
        }

        static readonly Dictionary<Mesh, Mesh> hulls = new Dictionary<Mesh, Mesh>();
        public static float WarpInflate = 0.16f, WarpInflateR = 0.05f;
        public static int MaxRenderers = 8, MaxVerts = 60000;

        /// <summary>
        /// Unlike the echo edge cache, an unreadable or failed mesh caches the source itself, so
        /// the warp still shows at the original size.
        /// </summary>
        static Mesh Hull(SkinnedMeshRenderer s, float world) {
            var src = s.sharedMesh;
            if (hulls.TryGetValue(src, out Mesh m) && m) return m;
            if (!src.isReadable) {
                hulls[src] = src;
                return src;
            }

            float meshSize = src.bounds.size.magnitude, worldSize = s.bounds.size.magnitude;
            // Converts the world thickness into mesh units using the ratio of bounds diagonals.
            float inflate = meshSize > 0.0001f && worldSize > 0.0001f ? world * meshSize / worldSize : world;
            try {
                m = LimboLook.Inflate(src, inflate);
            } catch (Exception) {
                m = src;
            }

            hulls[src] = m;
            Plugin.Log.LogInfo("RMADARA_LIMBO hit hull " + src.name + " verts=" + src.vertexCount + " inflate=" + inflate.ToString("0.###") + (m == src ? " (not inflated)" : ""));
            return m;
        }

        /// <summary>
        /// Adds warp renderers under each usable renderer of tb. The component lives on the first
        /// one created, and delay is left at 0.
        /// </summary>
        public static void Body(Material dm, CharacterBody tb, float life, float mag) {
            // Inflation grows with radius: radius 1 gives 0.16 + 0.05 = 0.21, and a missing body
            // uses radius 0.8.
            float infl = WarpInflate + (tb ? Mathf.Max(tb.radius, 0.5f) : 0.8f) * WarpInflateR;
            var tr = tb && tb.modelLocator ? tb.modelLocator.modelTransform : null;
            if (!tr) return;
            var model = tr.GetComponent<CharacterModel>();
            var rl = new List<Renderer>();
            if (model && model.baseRendererInfos != null)
                foreach (var i in model.baseRendererInfos) if (i.renderer) rl.Add(i.renderer);
            if (rl.Count == 0) rl.AddRange(tr.GetComponentsInChildren<Renderer>());
            var rs = new List<Renderer>();
            GameObject go = null;
            foreach (var rd in rl) {
                if (rs.Count >= MaxRenderers) break;
                if (!rd || !rd.enabled || !rd.gameObject.activeInHierarchy) continue;
                if (rd is ParticleSystemRenderer) continue;
                if (rd is SkinnedMeshRenderer sk && sk.sharedMesh && sk.sharedMesh.vertexCount <= MaxVerts) {
                    var wo = new GameObject("RMadaraLimboBodyWarp");
                    wo.transform.SetParent(sk.transform, false);
                    var wr = wo.AddComponent<SkinnedMeshRenderer>();
                    wr.sharedMesh = Hull(sk, infl);
                    wr.bones = sk.bones;
                    wr.rootBone = sk.rootBone;
                    wr.localBounds = sk.localBounds;
                    wr.updateWhenOffscreen = true;
                    wr.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(dm, Mathf.Max(1, sk.sharedMesh.subMeshCount)));
                    wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    wr.receiveShadows = false;
                    rs.Add(wr);
                    if (!go) go = wo;
                } else if (rd is MeshRenderer) {
                    var mf = rd.GetComponent<MeshFilter>();
                    if (mf && mf.sharedMesh && mf.sharedMesh.vertexCount <= MaxVerts) {
                        var wo = new GameObject("RMadaraLimboBodyWarp");
                        wo.transform.SetParent(rd.transform, false);
                        wo.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        var wr = wo.AddComponent<MeshRenderer>();
                        wr.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(dm, Mathf.Max(1, mf.sharedMesh.subMeshCount)));
                        wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        wr.receiveShadows = false;
                        rs.Add(wr);
                        if (!go) go = wo;
                    }
                }
            }

            // Nothing usable was found, so no component is created.
            if (!go) return;
            var w = go.AddComponent<LimboWarp>();
            w.body = true;
            w.life = Mathf.Max(0.02f, life);
            w.mag = mag;
            w.rs = rs.ToArray();
            w.Apply(0);
        }
        void LateUpdate() {
            t += Time.deltaTime;
            // k is negative while the delay runs; Apply then gives zero swell and zero size.
            float k = (t - delay) / life;
            if (k >= 1) {
            if (body) {
                // Body mode removes each warp object, including the one that holds this component.
                foreach (var r in rs) if (r) Destroy(r.gameObject);
                return;
            }
                Destroy(gameObject);
                return;
            }

            Apply(k);
        }
        void Apply(float k) {
            // fast swell, then bleeds away over the rest of the way.
            float swell = k < 0 ? 0 : k < 0.15f ? k / 0.15f : Mathf.Pow(1 - (k - 0.15f) / 0.85f, 1.6f);
            if (mpb == null) mpb = new MaterialPropertyBlock();
            foreach (var r in rs) {
                if (!r) continue;
                r.GetPropertyBlock(mpb);
                mpb.SetFloat(MagId, mag * swell);
                r.SetPropertyBlock(mpb);
            }

            if (body) return;
            // leaves the body fast and eases as it settles.
            float u = Mathf.Clamp01(k), m = 1 - (1 - u) * (1 - u);
            var p = Vector3.Lerp(from, to, m);
            transform.position = p;
            float s = k < 0 ? 0 : Mathf.Lerp(s0, s1, m);
            if (!cam) cam = Fx.Cam();
            var toCam = cam ? p - cam.transform.position : Vector3.forward;
            if (toCam.sqrMagnitude < 1e-4f) toCam = Vector3.forward;
            toCam.Normalize();
            // The stretch direction is projected onto the view plane so it stays visible on
            // screen.
            var a = along.sqrMagnitude > 1e-4f ? Vector3.ProjectOnPlane(along, toCam) : Vector3.zero;
            if (a.sqrMagnitude > 1e-4f) {
                a.Normalize();
                // With forward toCam and up toCam×a, Unity's right axis becomes a, so the x scale
                // stretches along it.
                transform.rotation = Quaternion.LookRotation(toCam, Vector3.Cross(toCam, a));
                transform.localScale = new Vector3(s * stretch, s, s);
            } else {
                transform.rotation = Quaternion.LookRotation(toCam);
                transform.localScale = Vector3.one * s;
            }
        }
    }
}
