/*
 * Draws one glowing armour arm per call by reusing pooled instances of the RSusArm rig, giving
 * each a stack of layered materials built from recoloured and masked copies of its texture. The
 * first Make runs Rest, which measures the rig's rest pose into static per-side arrays. Every
 * later posing step scales and aims the arm against those arrays. Each frame, Draw takes an entry
 * through Get, marks it with the frame number, places the root, aims the upper arm, forearm and
 * hand at the shoulder, elbow and wrist targets, curls the fingers and sets layer colours.
 * EndFrame then hides entries under the same parent that were not drawn this frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReanimatedMadaraMod
{
    // One arm built from the rigged RSusArm bundle instance, pooled per parent transform. Layered materials share the skinned mesh:
    // a tinted shell, a depth pre-pass, an edge glow, a rim hull, a line mask and two aura hulls. Per frame the upper arm, forearm
    // and hand are aimed at the given joints and the fingers are curled into a fist or an open palm.
    public static class SusanooArm
    {
        /// <summary>
        /// Every bone is looked up by this prefix plus a side letter and a bone name, for example
        /// Prefix + "r hand".
        /// </summary>
        public const string Prefix = "3kms02t0 ";

        public static bool Enabled = true;
        /// <summary>
        /// Alpha multipliers for each layer, hull widths, and the stub radius as a fraction of the
        /// shoulder-to-elbow distance.
        /// </summary>
        public static float ShellA = 0.95f, ShellBoost = 1.12f, EdgeA = 0.35f, RimA = 0.42f, LineA = 1.2f, AuraA = 0.04f, AuraScale = 0.16f, RimWidth = 0.085f, StubR = 0.13f;
        /// <summary>
        /// Finger curl angles in degrees, signs that flip the curl and the hand's back direction,
        /// and an extra factor on the computed arm scale.
        /// </summary>
        public static float FistCurl = 78f, PalmCurl = 6f, ThumbCurl = 38f, CurlSign = 1f, BackSign = 1f, Grow = 1f;
        /// <summary>
        /// Base and detail RGB that Chakra5 blends between by source brightness.
        /// </summary>
        public static float ArmR = 0.010f, ArmG = 0.035f, ArmB = 0.200f, ArmDetailR = 0.035f, ArmDetailG = 0.130f, ArmDetailB = 0.500f;
        public static Color Edge = new Color(0.05f, 0.13f, 0.45f), Rim = new Color(0.42f, 0.9f, 1f), Con = new Color(0.50f, 0.85f, 1f);
        public static Color AuraC = new Color(0.17f, 0.42f, 0.80f);

        static readonly List<Entry> pool = new List<Entry>();
        /// <summary>
        /// Per-side rest data (index 0 right, 1 left), filled once by Rest and shared by every
        /// pooled entry, so all instances must come from the same rig.
        /// </summary>
        static readonly Quaternion[] rU = new Quaternion[2], rF = new Quaternion[2], rH = new Quaternion[2];
        static readonly Vector3[] dU = new Vector3[2], dF = new Vector3[2], dH = new Vector3[2], pU = new Vector3[2], backH = new Vector3[2];
        static readonly float[] lenU = new float[2];
        static readonly string[] sideName = { "r", "l" };
        public static int TestMode;    // 1 skips posing the bones
        public static int WarmCount = 3;
        /// <summary>
        /// Per-entry bone slots for FindCached, laid out as side*4 + bone index.
        /// </summary>
        static readonly Dictionary<Entry, Transform[]> cache = new Dictionary<Entry, Transform[]>();
        public static float LineLo = 0.50f, LineHi = 0.90f;
        /// <summary>
        /// Generated textures are cached by source texture or noise floor, so each is built only
        /// once.
        /// </summary>
        static readonly Dictionary<Texture2D, Texture2D> chakra = new Dictionary<Texture2D, Texture2D>();
        static readonly Dictionary<Texture2D, Texture2D> lineCache = new Dictionary<Texture2D, Texture2D>();
        static readonly Dictionary<float, Texture2D> flow = new Dictionary<float, Texture2D>();

        sealed class Entry
        {
            public GameObject go, stub;
            public Transform root;
            public Transform upper, fore, hand;
            public SkinnedMeshRenderer[] r = new SkinnedMeshRenderer[2];
            public Material shell, pre, edge, rim, lines, auraIn, aura;
            public Transform[][] fingers;
            public Quaternion[][] fingerRest;
            public Vector3[][] fingerAxis;
            /// <summary>
            /// Starting at -1 makes the first Draw always set which renderer is enabled and makes a
            /// new entry count as unused this frame.
            /// </summary>
            public int side = -1, usedFrame = -1;
            public Quaternion[] restLocal = new Quaternion[8];   // [side*4 + bone: up,fore,hand]
            public Vector3[] backLocal = new Vector3[2];
        }

        /// <summary>
        /// Nothing can be drawn or warmed until the RSusArm model is available.
        /// </summary>
        public static bool Ready { get { return Media.HasModel("RSusArm"); } }

        static Transform Find(Transform root, string n)
        {
            // Linear search over the whole hierarchy, inactive objects included, so callers cache
            // the results.
            foreach (Transform x in root.GetComponentsInChildren<Transform>(true))
                if (x.name == Prefix + n) return x;
            return null;
        }

        /// <summary>
        /// Builds one entry under parent, adds it to the pool inactive and returns it. Get marks it
        /// used.
        /// </summary>
        static Entry Make(Transform parent)
        {
            Entry e = new Entry();
            e.go = Rigs.Instantiate("RSusArm", parent);
            e.root = e.go.transform;
            Animation an = e.go.GetComponent<Animation>();
            if (an) an.enabled = false;
            foreach (SkinnedMeshRenderer sk in e.go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers whose name ends in "_l" fill slot 1 (left); any other fills slot 0, so
                // Draw expects both slots to be present.
                int idx = sk.name.EndsWith("_l") ? 1 : 0;
                e.r[idx] = sk;
                // Fixed local bounds of 8 units centred 3.5 up keep culling from depending on the
                // skinned pose.
                sk.shadowCastingMode = ShadowCastingMode.Off; sk.receiveShadows = false; sk.quality = SkinQuality.Bone4; sk.localBounds = new Bounds(Vector3.up * 3.5f, Vector3.one * 8f);
            }
            Texture2D src = e.r[0] && e.r[0].sharedMaterial ? e.r[0].sharedMaterial.mainTexture as Texture2D : null;
            e.shell = Fx.Transparent(false); e.shell.mainTexture = Chakra5(src); e.shell.SetInt("_Cull", (int)CullMode.Back); e.shell.renderQueue = 2990;
            Living5(e.shell, 0.72f);
            e.pre = Fx.Transparent(false);
            e.pre.mainTexture = Texture2D.whiteTexture;
            e.pre.SetInt("_SrcBlend", (int)BlendMode.Zero);
            e.pre.SetInt("_DstBlend", (int)BlendMode.One);
            e.pre.SetInt("_ZWrite", 1);
            e.pre.SetInt("_Cull", (int)CullMode.Back);
            // Queue 2989 puts this depth-only pass just before the shell. Blend Zero/One leaves
            // colour unchanged but writes depth, so later layers are depth-tested against the
            // arm's nearest surface.
            e.pre.renderQueue = 2989;
            e.pre.SetColor("_TintColor", Color.white);
            e.edge = Fx.Transparent(true);
            e.edge.mainTexture = Texture2D.whiteTexture;
            e.edge.SetInt("_Cull", (int)CullMode.Back);
            e.edge.renderQueue = 2991;
            Living5(e.edge, 0.1f);
            // Hull returns null when the shader has no vertex offset, and every later step skips
            // null layers.
            e.rim = Hull(true, 2992); e.auraIn = Hull(false, 2980); e.aura = Hull(false, 2981);
            foreach (Material u in new[] { e.auraIn, e.aura })
                if (u)
                {
                    u.EnableKeyword("USE_CLOUDS"); u.SetFloat("_CloudsOn", 1); Texture2D flowTex = FlowTex(0.25f); u.SetTexture("_Cloud1Tex", flowTex); u.SetTexture("_Cloud2Tex", flowTex);
                    u.SetTextureScale("_Cloud1Tex", Vector2.one * 0.5f); u.SetTextureScale("_Cloud2Tex", new Vector2(0.8f, 0.35f));
                    u.SetVector("_CutoffScroll", new Vector4(0.02f, 0.3f, -0.03f, 0.22f));
                }
            // Additive line layer from the bright parts of the source texture.
            Texture2D line = src ? LineMaskCached(src) : null;
            // The line layer exists only when a source texture was found.
            if (line) { e.lines = Fx.Additive(line); e.lines.SetInt("_Cull", (int)CullMode.Back); e.lines.renderQueue = 2993; }
            List<Material> mats = new List<Material> { e.shell, e.pre, e.edge };
            if (e.rim) mats.Add(e.rim);
            if (e.lines) mats.Add(e.lines);
            if (e.auraIn) mats.Add(e.auraIn);
            if (e.aura) mats.Add(e.aura);
            // Both renderers get the same material list. Unity draws materials beyond the mesh's
            // submesh count on the last submesh again, which stacks the layers on one mesh.
            foreach (SkinnedMeshRenderer sk in e.r) if (sk) sk.sharedMaterials = mats.ToArray();
            // Rest must run before the finger loop because it fills backH, which is used to find
            // the palm normal.
            if (!rest) Rest(e);
            e.fingers = new Transform[2][]; e.fingerRest = new Quaternion[2][]; e.fingerAxis = new Vector3[2][];
            for (int sd = 0; sd < 2; sd++)
            {
                List<Transform> fl = new List<Transform>();
                // Collects up to 15 bones per side: finger0 to finger4, each with suffixes "", "1"
                // and "2". Missing names are skipped.
                for (int b = 0; b <= 4; b++)
                    foreach (string suf in new[] { "", "1", "2" })
                    {
                        Transform x = Find(e.root, sideName[sd] + " finger" + b + suf);
                        if (x) fl.Add(x);
                    }
                // curl axis: perpendicular to each bone and the palm normal
                e.fingers[sd] = fl.ToArray(); e.fingerRest[sd] = new Quaternion[fl.Count]; e.fingerAxis[sd] = new Vector3[fl.Count];
                {
                    Vector3 palm = e.root.rotation * -backH[sd];
                    for (int i = 0; i < fl.Count; i++)
                    {
                        e.fingerRest[sd][i] = fl[i].localRotation;
                        Transform c = fl[i].childCount > 0 ? fl[i].GetChild(0) : null;
                        // The bone direction points to the first child. A tip with no child uses
                        // the offset from its parent instead.
                        Vector3 bone = c ? c.position - fl[i].position : fl[i].position - fl[i].parent.position;
                        Vector3 ax = Vector3.Cross(bone.normalized, palm).normalized;
                        e.fingerAxis[sd][i] = Quaternion.Inverse(fl[i].rotation) * ax;
                    }
                }
            }
            for (int s = 0; s < 2; s++)
            {
                Transform h = Find(e.root, sideName[s] + " hand");
                e.restLocal[s * 4 + 0] = Find(e.root, sideName[s] + " upperarm").localRotation;
                e.restLocal[s * 4 + 1] = Find(e.root, sideName[s] + " forearm").localRotation;
                e.restLocal[s * 4 + 2] = h.localRotation;
                // Converts the root-space back direction from Rest into the hand's local frame, so
                // Draw can read it back out after posing the hand.
                e.backLocal[s] = Quaternion.Inverse(h.rotation) * (e.root.rotation * backH[s]);
            }
            // shoulder stub: a primitive mesh drawn with the edge material
            e.stub = new GameObject("shoulder root"); e.stub.transform.SetParent(e.root, false);
            // Only the capsule's mesh is kept. The temporary primitive is destroyed.
            var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule); e.stub.AddComponent<MeshFilter>().sharedMesh = capsule.GetComponent<MeshFilter>().sharedMesh; Object.Destroy(capsule);
            var mr = e.stub.AddComponent<MeshRenderer>(); mr.sharedMaterials = new[] { e.edge }; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            // The entry starts inactive; Draw activates it.
            e.upper = null; e.go.SetActive(false); pool.Add(e);
            return e;
        }

        // Bone frames at rest relative to the root, the upper arm's offset and length, and each hand's back direction.
        static void Rest(Entry e)
        {
            // Clears the root's local transform so the measurements come from the unscaled rest
            // pose.
            e.root.localPosition = Vector3.zero; e.root.localRotation = Quaternion.identity; e.root.localScale = Vector3.one;
            Quaternion rootRot = e.root.rotation; Vector3 pos0 = e.root.position;
            for (int s = 0; s < 2; s++)
            {
                Transform up = Find(e.root, sideName[s] + " upperarm"), fo = Find(e.root, sideName[s] + " forearm"), h = Find(e.root, sideName[s] + " hand"), c = Find(e.root, sideName[s] + " finger2"), t = Find(e.root, sideName[s] + " finger1"), st = Find(e.root, sideName[s] + " finger4");
                Quaternion inv = Quaternion.Inverse(rootRot);
                rU[s] = inv * up.rotation; rF[s] = inv * fo.rotation; rH[s] = inv * h.rotation;
                pU[s] = inv * (up.position - pos0);
                // Unit rest directions in root space: upper arm to forearm, forearm to hand, and
                // hand to finger2.
                dU[s] = inv * (fo.position - up.position).normalized; dF[s] = inv * (h.position - fo.position).normalized; dH[s] = inv * (c.position - h.position).normalized;
                // The world upper-arm length, measured at scale 1. Draw divides by it to get the
                // arm scale.
                lenU[s] = Vector3.Distance(up.position, fo.position);
                Vector3 span = inv * (st.position - t.position);
                // finger1 and finger4 span the hand. Their cross product with the hand direction
                // is the back normal, flipped so it never points below root up.
                Vector3 back = Vector3.Cross(dH[s], span).normalized;
                if (Vector3.Dot(back, Vector3.up) < 0f) back = -back;
                backH[s] = back;
                Plugin.Log.LogInfo("RMADARA_SUSARM rest side=" + sideName[s] + " lenU=" + lenU[s].ToString("0.000") + " lenF=" + Vector3.Distance(fo.position, h.position).ToString("0.000") + " dU=" + dU[s] + " dH=" + dH[s] + " back=" + backH[s]);
            }
            rest = true;
        }
        /// <summary>
        /// Static, so Rest runs once per process, on the first Make.
        /// </summary>
        static bool rest;

        static Entry Get(Transform parent)
        {
            // First choice is an entry already under this parent that has not been used this
            // frame, which keeps an arm on the same instance from frame to frame.
            foreach (Entry e in pool) if (e.go && e.usedFrame != Time.frameCount && e.root.parent == parent) { e.usedFrame = Time.frameCount; return e; }
            // Next choice is an unparented or warm-pool entry, which is moved under the parent. If
            // none is free a new one is made, so each Draw in one frame gets its own entry.
            foreach (Entry e in pool) if (e.go && e.usedFrame != Time.frameCount && (!e.root.parent || e.root.parent.name == "RMadaraSusArmWarm")) { e.root.SetParent(parent, false); e.usedFrame = Time.frameCount; return e; }
            Entry n = Make(parent); n.usedFrame = Time.frameCount; return n;
        }

        // Call once the Rigs bundle is ready so the first use spawns nothing mid-effect.
        public static void Warm()
        {
            if (!Ready) return;
            // The holder's name is what Get looks for when it takes warm entries. Each call adds
            // another holder and WarmCount more entries.
            GameObject h = new GameObject("RMadaraSusArmWarm"); Object.DontDestroyOnLoad(h);
            for (int i = 0; i < WarmCount; i++) Make(h.transform);
        }

        /// <summary>
        /// Call after the frame's Draw calls for parent. Any entry under it that was not marked
        /// this frame is hidden, but it stays in the pool.
        /// </summary>
        public static void EndFrame(Transform parent)
        {
            foreach (Entry e in pool)
                if (e.go && e.root.parent == parent && e.usedFrame != Time.frameCount && e.go.activeSelf) e.go.SetActive(false);
        }

        // side 0 = right, 1 = left. S/E/W are shoulder, elbow and wrist; handRot carries the hand's direction and back.
        public static void Draw(Transform parent, Vector3 facing, int side, Vector3 S, Vector3 E, Vector3 W, Vector3 pole, Quaternion handRot, bool fist, float a, float flare, Vector3 stubFrom = default(Vector3))
        {
            // A nearly transparent arm (a at or below 0.005) takes no entry, so EndFrame hides the
            // one this parent used before.
            if (!Ready || a <= 0.005f) return;
            Entry e = Get(parent);
            if (!e.go.activeSelf) e.go.SetActive(true);
            // Only the renderer for the requested side is shown.
            if (e.side != side) { e.side = side; e.r[0].enabled = side == 0; e.r[1].enabled = side == 1; }
            Quaternion body = Quaternion.LookRotation(facing, Vector3.up);
            // The scale matches the rig's rest upper-arm length to the target shoulder-to-elbow
            // distance. For example, lenU 0.5 and |S−E| 1.5 give a scale of 3, times Grow.
            float scale = Vector3.Distance(S, E) / Mathf.Max(0.01f, lenU[side]) * Grow;
            e.root.localScale = Vector3.one * scale; e.root.rotation = body;
            // Places the root so the scaled rest shoulder offset pU lands on S.
            e.root.position = S - body * (pU[side] * scale);
            if (!e.upper) e.upper = Find(e.root, sideName[side] + " upperarm");
            // Stub stretched from stubFrom to the shoulder. default(Vector3)=off.
            if (e.stub)
            {
                // A zero stubFrom means off, so a stub starting at the world origin cannot be
                // drawn.
                bool show = stubFrom != default(Vector3);
                if (e.stub.activeSelf != show) e.stub.SetActive(show);
                if (show)
                {
                    Vector3 span = S - stubFrom; float len = span.magnitude; float r = Vector3.Distance(S, E) * StubR;
                    e.stub.transform.position = (S + stubFrom) * 0.5f; e.stub.transform.rotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
                    // The Unity capsule is 1 unit wide and 2 tall. x and z of 2r give radius r,
                    // and the height becomes len + 1.2r, never less than 2r. Dividing by scale
                    // cancels the parent root's scale.
                    Vector3 ls = new Vector3(r * 2f, Mathf.Max(len * 0.5f + r * 0.6f, r), r * 2f);
                    e.stub.transform.localScale = new Vector3(ls.x / scale, ls.y / scale, ls.z / scale);
                }
            }
            if (TestMode == 1) return;
            Transform upper = FindCached(e, side, "upperarm"), fore = FindCached(e, side, "forearm"), hand = FindCached(e, side, "hand"), finger2 = FindCached(e, side, "finger2");
            // Each bone is reset to its rest local rotation before a from-to delta is applied.
            // Without the reset, deltas and twist would pile up over frames. The upper arm goes
            // first because it moves the forearm and hand positions.
            upper.localRotation = e.restLocal[side * 4]; upper.rotation = Quaternion.FromToRotation(fore.position - upper.position, E - S) * upper.rotation;
            fore.localRotation = e.restLocal[side * 4 + 1]; fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, W - E) * fore.rotation;
            Vector3 dir = handRot * Vector3.forward, back = handRot * Vector3.up * BackSign;
            hand.localRotation = e.restLocal[side * 4 + 2]; hand.rotation = Quaternion.FromToRotation(finger2.position - hand.position, dir) * hand.rotation;
            // Aiming leaves the hand's roll free. This turns it about dir until the stored back
            // vector matches handRot's up, both projected off dir. The guard skips the turn when
            // either vector lies nearly along dir.
            Vector3 curBack = Vector3.ProjectOnPlane(hand.rotation * e.backLocal[side], dir), want = Vector3.ProjectOnPlane(back, dir);
            if (curBack.sqrMagnitude > 1e-6f && want.sqrMagnitude > 1e-6f) hand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(curBack, want, dir), dir) * hand.rotation;
            Transform[] fg = e.fingers[side];
            for (int i = 0; i < fg.Length; i++)
            {
                // Bones whose name contains finger0 count as the thumb and use ThumbCurl in a
                // fist.
                bool thumb = fg[i].name.Contains("finger0");
                // For example, a fist gives 78 degrees (FistCurl times CurlSign 1), a thumb 38 and
                // an open palm 6.
                float ang = (fist ? (thumb ? ThumbCurl : FistCurl) : PalmCurl) * CurlSign;
                fg[i].localRotation = e.fingerRest[side][i] * Quaternion.AngleAxis(ang, e.fingerAxis[side][i]);
            }
            // Shell brightness rises with flare: 0.56 at flare 0 and about 1.008 at flare 1.
            // Alphas are scaled by a and clamped to 0–1.
            float sh = 0.5f * ShellBoost * (1f + flare * 0.8f);
            e.shell.SetColor("_TintColor", new Color(sh, sh, sh, Mathf.Clamp01(ShellA * a)));
            e.edge.SetColor("_TintColor", new Color(Edge.r, Edge.g, Edge.b, Mathf.Clamp01(EdgeA * a * (1f + flare))));
            // The hull offsets are divided by the root scale to cancel the scaling that the root
            // applies.
            if (e.rim) { e.rim.SetFloat("_OffsetAmount", RimWidth / scale); e.rim.SetColor("_TintColor", new Color(Rim.r, Rim.g, Rim.b, Mathf.Clamp01(RimA * a * (1f + flare * 0.8f)))); }
            if (e.lines) e.lines.SetColor("_TintColor", new Color(Con.r, Con.g, Con.b, Mathf.Clamp01(LineA * a * (1f + flare * 0.6f))));
            if (e.aura) { e.aura.SetFloat("_OffsetAmount", AuraScale / scale); e.aura.SetColor("_TintColor", new Color(AuraC.r, AuraC.g, AuraC.b, Mathf.Clamp01(AuraA * a * (1f + flare * 0.5f)))); }
            if (e.auraIn) { e.auraIn.SetFloat("_OffsetAmount", AuraScale * 0.45f / scale); e.auraIn.SetColor("_TintColor", new Color(AuraC.r * 1.15f, AuraC.g * 1.15f, AuraC.b * 1.1f, Mathf.Clamp01(AuraA * 1.2f * a * (1f + flare * 0.5f)))); }
        }

        static Transform FindCached(Entry e, int side, string n)
        {
            Transform[] c;
            if (!cache.TryGetValue(e, out c)) cache[e] = c = new Transform[8];
            // Names other than upperarm, forearm and hand all share slot 3, which only finger2
            // uses.
            int k = side * 4 + (n == "upperarm" ? 0 : n == "forearm" ? 1 : n == "hand" ? 2 : 3);
            if (!c[k]) c[k] = Find(e.root, sideName[side] + " " + n);
            return c[k];
        }

        /// <summary>
        /// Builds a look frame from each direction and up pair, falling back to world up when up is
        /// nearly parallel to the direction, and returns the rotation from the first frame to the
        /// second.
        /// </summary>
        static Quaternion Map(Vector3 dir0, Vector3 up0, Vector3 dir1, Vector3 up1)
        {
            Quaternion q0 = Quaternion.LookRotation(dir0, Vector3.ProjectOnPlane(up0, dir0).sqrMagnitude > 1e-6f ? up0 : Vector3.up);
            return Quaternion.LookRotation(dir1, Vector3.ProjectOnPlane(up1, dir1).sqrMagnitude > 1e-6f ? up1 : Vector3.up) * Quaternion.Inverse(q0);
        }

        /// <summary>
        /// An outline hull material: front faces are culled, so only back faces are drawn, pushed
        /// outward by the vertex offset. It returns null if the shader has no _OffsetAmount.
        /// </summary>
        internal static Material Hull(bool add, int queue)
        {
            Material m = Fx.Transparent(add);
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_Cull", (int)CullMode.Front); m.renderQueue = queue;
            if (!m.HasProperty("_OffsetAmount")) return null;
            m.EnableKeyword("VERTEXOFFSET"); m.SetFloat("_VertexOffsetOn", 1);
            return m;
        }

        // The armour texture remapped by brightness to dark blue with lighter blue detail.
        public static Texture Chakra5(Texture2D src)
        {
            // With no source, the shared Fx.Soft texture is returned.
            if (!src) return Fx.Soft;
            Texture2D done;
            if (chakra.TryGetValue(src, out done)) return done;
            Color[] px = src.GetPixels(); float lo = 1f, hi = 0f;
            // Finds the range of per-pixel max channel, so brightness is normalised to 0–1 below.
            // If every pixel is equal, InverseLerp gives 0 for all of them.
            foreach (Color c in px) { float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); lo = Mathf.Min(lo, m); hi = Mathf.Max(hi, m); }
            for (int i = 0; i < px.Length; i++)
            {
                float v = Mathf.InverseLerp(lo, hi, Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)));
                // For example, v 0.6 gives weave ≈0.57 and fine 0.35, so band ≈0.57 and red
                // ≈0.024. Alpha goes from 0.9 to 0.97 with weave alone.
                float weave = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, v)), fine = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.45f, v)) * 0.35f;
                float band = Mathf.Max(weave, fine);
                px[i] = new Color(Mathf.Lerp(ArmR, ArmDetailR, band), Mathf.Lerp(ArmG, ArmDetailG, band), Mathf.Lerp(ArmB, ArmDetailB, band), Mathf.Lerp(0.9f, 0.97f, weave));
            }
            Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            t.wrapMode = src.wrapMode; t.filterMode = FilterMode.Trilinear; t.name = src.name + "_chakra5";
            // Apply(true, true) builds mipmaps and makes the copy non-readable.
            t.SetPixels(px); t.Apply(true, true);
            return chakra[src] = t;
        }

        internal static Texture2D LineMaskCached(Texture2D src)
        {
            Texture2D done;
            // An entry is rebuilt if its cached texture has been destroyed.
            if (lineCache.TryGetValue(src, out done) && done) return done;
            return lineCache[src] = LineMask(src);
        }

        // White mask whose alpha keeps only the brightest parts of the source, between LineLo and LineHi.
        static Texture2D LineMask(Texture2D src)
        {
            Color[] px = src.GetPixels();
            float lo = 1f, hi = 0f;
            foreach (Color c in px) { float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); lo = Mathf.Min(lo, m); hi = Mathf.Max(hi, m); }
            for (int i = 0; i < px.Length; i++)
            {
                float v = Mathf.InverseLerp(lo, hi, Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)));
                // Keeps only normalised brightness between LineLo and LineHi. For example, v 0.7
                // gives k 0.5 and alpha 0.25, and anything at or below 0.5 gives alpha 0.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(LineLo, LineHi, v));
                px[i] = new Color(1f, 1f, 1f, k * k);
            }
            Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            t.wrapMode = src.wrapMode; t.filterMode = FilterMode.Trilinear; t.name = src.name + "_lines";
            t.SetPixels(px); t.Apply(true, true);
            return t;
        }

        // Scrolling cloud cutout on the material, using the flow texture with the given floor.
        internal static void Living5(Material m, float lo)
        {
            // Shares one flow texture between both cloud slots, with different tiling and opposite
            // horizontal scroll.
            m.EnableKeyword("USE_CLOUDS"); m.SetFloat("_CloudsOn", 1);
            Texture2D f = FlowTex(lo);
            m.SetTexture("_Cloud1Tex", f); m.SetTexture("_Cloud2Tex", f);
            m.SetTextureScale("_Cloud1Tex", Vector2.one * 0.32f); m.SetTextureScale("_Cloud2Tex", new Vector2(0.512f, 0.224f));
            m.SetVector("_CutoffScroll", new Vector4(0.01f, 0.10f, -0.012f, 0.07f));
        }

        static Texture2D FlowTex(float lo)
        {
            Texture2D cached;
            if (flow.TryGetValue(lo, out cached) && cached) return cached;
            // Textures are cached by exact float floor, so each distinct lo makes a new texture.
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, true); t.wrapMode = TextureWrapMode.Repeat; t.name = "RMadaraArmFlow";
            // value noise over a 4x4 grid, tile-exact
            System.Random rng = new System.Random(5);
            float[,] g = new float[4, 4];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) g[i, j] = (float)rng.NextDouble();
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float fx = x / 64f * 4f, fy = y / 64f * 4f;
                    int ix = (int)fx, iy = (int)fy;
                    float sx = Mathf.SmoothStep(0f, 1f, fx - ix), sy = Mathf.SmoothStep(0f, 1f, fy - iy);
                    // Bilinear smoothed value noise with 16-pixel cells. Indices wrap modulo 4, so
                    // the right and top edges blend back into the first cells and the texture
                    // tiles without seams under Repeat.
                    float v = Mathf.Lerp(Mathf.Lerp(g[ix % 4, iy % 4], g[(ix + 1) % 4, iy % 4], sx), Mathf.Lerp(g[ix % 4, (iy + 1) % 4], g[(ix + 1) % 4, (iy + 1) % 4], sx), sy);
                    // never below the floor lo
                    float k = Mathf.Lerp(lo, 1f, Mathf.SmoothStep(0f, 1f, v));
                    // For example, lo 0.72 keeps every pixel between 0.72 and 1 in all four
                    // channels.
                    px[y * 64 + x] = new Color(k, k, k, k);
                }
            t.SetPixels(px); t.Apply(true);
            return flow[lo] = t;
        }
    }
}
