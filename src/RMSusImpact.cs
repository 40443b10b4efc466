/*
 * Spawns chakra-style impact effects: a sword hit or explicit call goes through ChakraImpact,
 * which either fires a small repeat burst or claims a pooled slot for a full impact. A full impact
 * emits a detonation and, on ground, dust, then drives the slot's point light and fade, may start
 * its lingering Yasaka field, and may add a camera shake. RMChakraDet holds six shared particle
 * systems on a persistent holder, built once by Warm, which each of its public emitters calls
 * first. Static state shared across calls includes the slot pool, the last full impact's time and
 * place, and the impact counters.
 */
namespace ReanimatedMadaraMod
{
    using System;
    using System.Collections.Generic;
    using RoR2;
    using UnityEngine;

    /// <summary>Chakra detonation burst + lasting Yasaka field, drawn from a shared pool of impact slots.</summary>
    public static class RMSusImpact
    {
        /// <summary>
        /// Counts of full and lite impacts, incremented by ChakraImpact on each path.
        /// </summary>
        public static int Fulls, Lites;

        /// <summary>
        /// Both multiply the detonation radius; with these defaults a full impact passes R * 0.7425
        /// to Detonation.
        /// </summary>
        public static float MagaK = 0.55f, YasakaK = 1.35f;
        /// <summary>
        /// A repeating impact within 0.45 s and 9 units of the last full repeating impact becomes a
        /// lite burst.
        /// </summary>
        public static float RepeatWindow = 0.45f, RepeatDist = 9f;
        /// <summary>
        /// LiteCount is the k given to Detonation on the lite path: k 0.4 gives 10 hot puffs, 6
        /// embers and a life factor of 0.82.
        /// </summary>
        public static float LiteSize = 0.75f, LiteCount = 0.4f;
        /// <summary>
        /// Weight thresholds in ChakraImpact: the field starts at w &gt;= FieldMinW, shake at w
        /// &gt;= ShakeMinW, ground dust at w &gt;= DustMinW with a ground hit.
        /// </summary>
        public static float FieldMinW = 0.45f, ShakeMinW = 0.45f, DustMinW = 0.3f;
        public static float ScreenK = 0.6f;
        /// <summary>
        /// Computed once when the class initialises, 6 * 0.6 = 3.6; assigning ScreenK later does
        /// not change it.
        /// </summary>
        public static float RefRadius = 6f * ScreenK;
        public static float WSword = 0.32f, WSmash = 0.4f, WFinisher = 0.5f;
        /// <summary>
        /// Vertical lift Hit adds to the impact point: 1.4 for normal hits, 0.6 for heavy ones.
        /// </summary>
        public static float SwordLift = 1.4f, HeavyLift = 0.6f;
        public static readonly Color LightC = new Color(0.35f, 0.65f, 1f);

        /// <summary>
        /// Starting at -9 makes Time.time - lastFull at least 9, above RepeatWindow, so the first
        /// impact is never lite.
        /// </summary>
        static float lastFull = -9f;
        static Vector3 lastFullAt;

        /// <summary>
        /// One pooled impact: a root object carrying a light, its fade and a field; busyUntil is
        /// the time after which the slot may be claimed again.
        /// </summary>
        sealed class Slot
        {
            public GameObject root;
            public Light light;
            public RMLightFade fade;
            public RMYasakaField field;
            public float busyUntil;
        }
        static readonly List<Slot> slots = new List<Slot>();
        static Transform holder;

        /// <summary>
        /// Creates the persistent holder on first use, then a child root per slot, and appends it
        /// to the pool.
        /// </summary>
        static Slot NewSlot()
        {
            if (!holder)
            {
                var g = new GameObject("RMadaraSusImpacts");
                UnityEngine.Object.DontDestroyOnLoad(g);
                holder = g.transform;
            }
            var s = new Slot();
            var root = s.root = new GameObject("RMadaraSusImpact");
            root.transform.SetParent(holder, false);

            s.light = root.AddComponent<Light>();
            s.light.color = LightC;
            // Zero intensity and a disabled field keep a new slot dark and idle until ChakraImpact
            // drives it.
            s.light.intensity = 0f;
            s.fade = root.AddComponent<RMLightFade>();
            s.fade.life = 0.45f;

            s.field = root.AddComponent<RMYasakaField>();
            s.field.enabled = false;

            slots.Add(s);
            return s;
        }

        /// <summary>
        /// Builds the particle systems and tops the pool up to four slots; ChakraImpact can grow it
        /// to eight.
        /// </summary>
        public static void Warm()
        {
            RMChakraDet.Warm();
            while (slots.Count < 4) NewSlot();
        }

        /// <summary>Sword-hit impact a sliver ahead along the motion.</summary>
        public static void Hit(Vector3 p, Vector3 from, float w, bool heavy)
        {
            // Horizontal offset toward `from`: p moves min(1, 0.35 * along), so 0.77 units for
            // heavy hits and 0.49 for normal ones; offsets shorter than 0.1 units are not
            // normalised and p stays put.
            var d = from - p; d.y = 0f;
            var along = heavy ? 2.2f : 1.4f;
            if (d.sqrMagnitude > 0.01f) p += d.normalized * Mathf.Min(1f, 0.35f * along);
            // Passing repeat = true lets rapid sword hits fold into lite bursts.
            ChakraImpact(p + Vector3.up * (heavy ? HeavyLift : SwordLift), RefRadius, w, true);
        }

        public static void ChakraImpact(Vector3 at, float radius, float w, bool repeat)
        {
            // Effect radius scales with weight: a Hit with w 0.5 gives R = 3.6 * 0.5 = 1.8.
            var R = radius * w;

            var near = repeat && Time.time - lastFull < RepeatWindow && (at - lastFullAt).sqrMagnitude < RepeatDist * RepeatDist;

            bool ground;
            // The ray starts 0.6 above `at` and reaches R * 0.8 + 1.5 down, 2.94 for R 1.8; the
            // return value is ignored and ground is read from whether a collider was hit.
            Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out var hit, R * 0.8f + 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            ground = hit.collider != null;

            // The lite path uses no slot, light, field, dust or shake, and leaves lastFull alone,
            // so the window is measured from the last full impact.
            if (near)
            {
                Lites++;
                RMChakraDet.Detonation(at + (ground ? Vector3.up * 0.4f * w : Vector3.zero), R * MagaK * YasakaK * LiteSize, LiteCount);
                return;
            }

            Fulls++;
            // Only repeating impacts set the reference, so non-repeating calls never turn later
            // hits into lite ones.
            if (repeat)
            {
                lastFull = Time.time;
                lastFullAt = at;
            }
            // Drops entries whose root object was destroyed.
            slots.RemoveAll(s => s == null || !s.root);
            Slot slot = null;
            // Takes the first free slot in list order; when none is free it adds one below eight
            // slots, else reuses slots[0] even while busy, restarting its light and field.
            foreach (var s in slots) if (Time.time >= s.busyUntil) { slot = s; break; }
            if (slot == null) slot = slots.Count < 8 ? NewSlot() : slots[0];

            // k scales busy time, light fade and field life: w 0.5 gives Lerp(0.45, 1, 0.5) =
            // 0.725 and a busy time of 1.015 s; Lerp clamps, so w <= 0 gives 0.45.
            var k = w >= 1f ? 1f : Mathf.Lerp(0.45f, 1f, w);
            slot.busyUntil = Time.time + 1.4f * k;
            slot.root.transform.position = at;

            // On ground the burst is lifted 0.4 * min(1, 2w), the full 0.4 from w 0.5 up.
            RMChakraDet.Detonation(at + (ground ? Vector3.up * 0.4f * Mathf.Min(1f, w * 2f) : Vector3.zero), R * MagaK * YasakaK, 1f);
            if (ground && w >= DustMinW) RMChakraDet.GroundDust(hit.point, hit.normal, R);

            // Peak light intensity follows sqrt(w): w 0.25 gives 3.5, w >= 1 gives 7.
            var pk = w >= 1f ? 7f : 7f * Mathf.Sqrt(w);
            slot.light.range = R * 5f;
            slot.light.intensity = pk;
            slot.fade.life = 1.15f * k;
            // The light's intensity is set before Restart, so if the fade's Start runs after this
            // on a new slot it reads the same peak.
            slot.fade.Restart(pk);

            // Disabling the field below the threshold also stops a field still running from an
            // earlier use of a reused slot.
            if (w >= FieldMinW)
            {
                slot.field.Begin(at, R, ground, ground ? hit.point : at, ground ? hit.normal : Vector3.up, k);
            }
            else
            {
                slot.field.enabled = false;
            }

            // Shake amplitude is 1.3 * min(1, 1.2w), reaching 1.3 from w about 0.83, over a radius
            // of 5R for 0.3 s.
            if (w >= ShakeMinW)
                ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 1.3f * Mathf.Min(1f, w * 1.2f), frequency = 22f }, 0.3f, R * 5f, true);
        }
    }

    /// <summary>Fades the attached light's intensity linearly to zero over its life.</summary>
    public sealed class RMLightFade : MonoBehaviour
    {
        public float life = 1f;
        float born, startIntensity;
        Light l;

        /// <summary>
        /// Start captures whatever intensity the light has on the first frame and starts the fade
        /// from it.
        /// </summary>
        void Start()
        {
            born = Time.time;
            l = GetComponent<Light>();
            startIntensity = l ? l.intensity : 0f;
        }

        /// <summary>
        /// Resets the fade clock and peak so a reused slot fades from the new intensity.
        /// </summary>
        public void Restart(float intensity)
        {
            born = Time.time;
            startIntensity = intensity;
            if (!l) l = GetComponent<Light>();
        }

        void Update()
        {
            // Linear: at half of life the light is at half its start intensity; Clamp01 holds it
            // at zero afterwards while the component keeps running.
            if (l) l.intensity = startIntensity * Mathf.Clamp01(1f - (Time.time - born) / life);
        }
    }

    /// <summary>Yasaka drawn small: blue tongues and sparks lapping up from the blast, with a delayed
    /// bloom at its center.</summary>
    public sealed class RMYasakaField : MonoBehaviour
    {
        /// <summary>
        /// Life in seconds before lifeScale, tongues per second at the start, and the delay before
        /// the bloom.
        /// </summary>
        public static float Life = 0.8f, TongueRate = 40f, BloomAt = 0.09f;

        Vector3 at, gp, gn;
        float r, acc, born = -9f, lifeScale = 1f;
        bool ground, bloomed;

        /// <summary>
        /// Resets the age, accumulator and bloom flag so a reused field starts fresh.
        /// </summary>
        public void Begin(Vector3 p, float radius, bool onGround, Vector3 groundPoint, Vector3 normal, float lifeScale = 1f)
        {
            at = p; r = radius; ground = onGround; gp = groundPoint; gn = normal;
            born = Time.time; acc = 0f; bloomed = false; this.lifeScale = lifeScale;
            enabled = true;
        }

        void Update()
        {
            // The lifetime in seconds: 0.8 times the life scale.
            var span = Life * this.lifeScale;
            var age = Time.time - born;
            // After its span the field disables itself, which stops Update until the next Begin.
            if (age > span)
            {
                enabled = false;
                return;
            }
            // One bloom per Begin: a detonation of radius r * 0.33 raised 0.35r above the centre.
            if (!bloomed && age >= BloomAt)
            {
                bloomed = true;
                RMChakraDet.Detonation(at + Vector3.up * r * 0.35f, r * RMSusImpact.MagaK * 0.6f, 1f);
            }
            // The emission rate falls linearly from 40 * lifeScale to zero over the span, with the
            // fractional part carried between frames; at lifeScale 1 about 16 tongues come out in
            // all.
            acc += Time.deltaTime * TongueRate * this.lifeScale * (1f - age / span);

            // Builds a plane basis from the normal; Cross with forward vanishes when n is near
            // forward, so right is used instead.
            Vector3 n = ground ? gn : Vector3.up;
            var t = Vector3.Cross(n, Vector3.forward);
            if (t.sqrMagnitude < 0.01f) t = Vector3.Cross(n, Vector3.right);
            t.Normalize();
            var b = Vector3.Cross(n, t);
            while (acc >= 1f)
            {
                acc -= 1f;
                // Random point in a disc of radius 0.75r on that plane, raised 0.15 along the
                // normal.
                var o = UnityEngine.Random.insideUnitCircle * r * 0.75f;
                var p = (ground ? gp : at) + t * o.x + b * o.y + n * 0.15f;
                // Tongue height is 1.1–2, cut by up to 26% toward the disc edge and scaled by r /
                // 4.5 when r is below 4.5.
                var ht = UnityEngine.Random.Range(1.1f, 2f) * (1f - 0.35f * o.magnitude / r) * Mathf.Min(1f, r / 4.5f);
                // Centred 0.45 of its height along the normal, sized 0.85 * ht wide by ht tall.
                RMChakraDet.Tongue(p + n * ht * 0.45f, n * UnityEngine.Random.Range(1.6f, 2.8f), ht * 0.85f, ht, UnityEngine.Random.Range(0.45f, 0.7f), new Color(0.5f, 0.78f, 1f, UnityEngine.Random.Range(0.5f, 0.75f)));
                // About nine tongues in ten also get a spark.
                if (UnityEngine.Random.value < 0.9f)
                    RMChakraDet.Spark(p + n * UnityEngine.Random.Range(0.3f, 1.2f), n * UnityEngine.Random.Range(3f, 6f) + UnityEngine.Random.insideUnitSphere, UnityEngine.Random.Range(0.14f, 0.24f), UnityEngine.Random.Range(0.5f, 0.9f));
            }
        }
    }

    /// <summary>Maga flare (hot white-blue core that opens, cools + lifts into smoke, ~1s) + Yasaka
    /// rim (tight electric-blue shell that flashes and vanishes) + the fine opaque rising dust.</summary>
    public static class RMChakraDet
    {
        public static float HotAlpha = 0.85f, RimAlpha = 0.3f, CoreAlpha = 1f, DustAlpha = 0.6f;
        /// <summary>
        /// Size scales every detonation radius, DetCore the core flash size, DetColumn the rise
        /// speed of the flame puffs.
        /// </summary>
        public static float Size = 1f, DetCore = 2.1f, DetColumn = 1.35f;

        static readonly Color CoreC = new Color(0.85f, 0.96f, 1f);
        static readonly Color HotC = new Color(0.7f, 0.9f, 1f);
        static readonly Color RimC = new Color(0.15f, 0.45f, 1f);
        static readonly Color DustCol = new Color(0.50f, 0.45f, 0.39f, 0.38f);

        /// <summary>
        /// Non-null once Warm has run; Warm uses it as its only-once guard.
        /// </summary>
        static Transform holder;
        static ParticleSystem core, hot, rim, dust, tongue, ember;
        static Texture2D puff, tongueTex;

        /// <summary>
        /// Wraps an additive or alpha material from Fx with a half-grey tint and vertex colour and
        /// alpha turned on.
        /// </summary>
        static Material Mat(Texture tex, bool add)
        {
            var m = add ? Fx.Additive(tex) : Fx.AlphaTex(tex);
            m.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            m.SetFloat("_VertexColorOn", 1f);
            m.EnableKeyword("VERTEXCOLOR");
            m.SetFloat("_VertexAlphaOn", 1f);
            m.EnableKeyword("VERTEXALPHA");
            return m;
        }

        /// <summary>
        /// Builds one system under the holder with random start rotation, a size curve and colour
        /// gradient over lifetime; drag sets a velocity limit of zero with that dampen factor, and
        /// maxScreen caps particle screen size.
        /// </summary>
        static ParticleSystem Sys(string name, Material m, int max, ParticleSystemRenderMode mode, AnimationCurve size, Gradient col, float drag = 0f, float gravity = 0f, float maxScreen = 2f)
        {
            var ps = Fx.Particles(holder, m, Color.white, 1f, 1f, 0f, max);
            ps.gameObject.name = "RMadaraSusDet " + name;
            var main = ps.main;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = mode;
            pr.maxParticleSize = maxScreen;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            var co = ps.colorOverLifetime;
            co.enabled = true;
            co.color = col;
            if (drag > 0f)
            {
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.limit = 0f;
                limit.dampen = drag;
            }
            return ps;
        }

        /// <summary>
        /// Alpha keys come as (time, alpha) pairs: G(0, 1, .7, .9, 1, 0) is alpha 1 at 0, 0.9 at
        /// 0.7 and 0 at the end; an odd trailing value is dropped.
        /// </summary>
        static Gradient G(params float[] ak) { return GC(Color.white, Color.white, ak); }
        static Gradient GC(Color c0, Color c1, params float[] ak)
        {
            var g = new Gradient();
            var alpha = new GradientAlphaKey[ak.Length / 2];
            for (int i = 0; i < alpha.Length; i++) alpha[i] = new GradientAlphaKey(ak[i * 2 + 1], ak[i * 2]);
            g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) }, alpha);
            return g;
        }
        /// <summary>
        /// Keys come as (time, value) pairs, each tangent then smoothed.
        /// </summary>
        static AnimationCurve C(params float[] k)
        {
            var c = new AnimationCurve();
            for (int i = 0; i < k.Length; i += 2) c.AddKey(new Keyframe(k[i], k[i + 1]));
            for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0f);
            return c;
        }

        static Texture2D Puff
        {
            get
            {
                // Generated once and cached; the fixed seed 41 gives the same texture on each
                // generation.
                if (puff) return puff;
                puff = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = "RMadaraSusPuff"
                };
                var rng = new System.Random(41);
                var coarse = new float[9, 9];
                for (int i = 0; i < 9; i++) for (int j = 0; j < 9; j++) coarse[i, j] = (float)rng.NextDouble();
                var fine = new float[17, 17];
                for (int i = 0; i < 17; i++) for (int j = 0; j < 17; j++) fine[i, j] = (float)rng.NextDouble();
                // Bilinear value noise with smoothstep weights between grid points.
                float V(float[,] grid, int cells, float u, float v)
                {
                    // Clamping lets u equal cells at the far edge (x 63 gives 8) read the last cell at
                    // fraction 1. The grids hold cells + 1 points per side, 9 and 17.
                    int i = Mathf.Min(cells - 1, (int)u), j = Mathf.Min(cells - 1, (int)v);
                    float su = Mathf.SmoothStep(0, 1, u - i), sv = Mathf.SmoothStep(0, 1, v - j);
                    return Mathf.Lerp(Mathf.Lerp(grid[i, j], grid[i + 1, j], su), Mathf.Lerp(grid[i, j + 1], grid[i + 1, j + 1], su), sv);
                }
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // Dividing by 63 maps the last pixel to exactly 1.
                    float u = x / 63f, v = y / 63f;
                    float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                    float n = V(coarse, 8, u * 8, v * 8) * .65f + V(fine, 16, u * 16, v * 16) * .35f;
                    // Alpha falls with distance from the centre, eaten away by noise: at the
                    // centre it saturates to 1, and at d = 1, the edge midpoints, it is zero for
                    // any noise.
                    float a = Mathf.Clamp01(((1f - d) * 1.5f - n * .6f) / .35f);
                    a *= a;
                    px[y * 64 + x] = new Color(1, 1, 1, a);
                }
                puff.SetPixels(px);
                // The texture was created with mipmaps, so Apply(true) rebuilds them from the new
                // pixels.
                puff.Apply(true);
                return puff;
            }
        }

        static Texture2D TongueTex
        {
            get
            {
                if (tongueTex) return tongueTex;
                tongueTex = new Texture2D(32, 64, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = "RMadaraSusTongue"
                };
                var px = new Color[32 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // u runs -1 to 1 across the width and v 0 to 1 up the height; the flame
                        // narrows from half-width 0.8 to 0.25 and its centre sways more toward the
                        // top.
                        var u = x / 31f * 2 - 1;
                        var v = y / 63f;
                        var half = Mathf.Lerp(0.8f, 0.25f, Mathf.Pow(v, 0.8f));
                        var center = 0.1f * Mathf.Sin(v * 7f) * v;
                        // Fades in over the lowest 18% of height, out over the top half, and to
                        // zero at the side edges.
                        var a = 0.8f * Mathf.SmoothStep(0, 1, (1f - Mathf.Abs(u)) / 0.35f) * Mathf.Exp(-Mathf.Pow((u - center) / half, 2f) * 3.2f) * Mathf.SmoothStep(0, 1, v / 0.18f) * Mathf.SmoothStep(0, 1, (1f - v) / 0.5f);
                        px[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                    }
                }
                tongueTex.SetPixels(px);
                tongueTex.Apply(true);
                return tongueTex;
            }
        }

        /// <summary>
        /// Builds all six shared systems once under a holder kept across scene loads.
        /// </summary>
        public static void Warm()
        {
            if (holder) return;
            var g = new GameObject("RMadaraSusDetFx");
            UnityEngine.Object.DontDestroyOnLoad(g);
            holder = g.transform;

            core = Sys("core", Mat(Fx.Soft, true), 60, ParticleSystemRenderMode.Billboard,
                C(0f, .35f, .15f, .9f, .7f, 1f, 1f, 1.1f),
                G(0f, 1f, .7f, .9f, 1f, 0f));

            hot = Sys("hot", Mat(Puff, true), 400, ParticleSystemRenderMode.Billboard,
                C(0f, .4f, .3f, .9f, 1f, 1.25f),
                GC(Color.white, new Color(.35f, .6f, 1f), 0f, 0f, .05f, 1f, .45f, .7f, 1f, 0f),
                .08f, maxScreen: 2f);
            var hotRot = hot.rotationOverLifetime;
            hotRot.enabled = true;
            hotRot.z = new ParticleSystem.MinMaxCurve(-.8f, .8f);

            rim = Sys("rim", Mat(Puff, false), 400, ParticleSystemRenderMode.Billboard,
                C(0f, .5f, .35f, .95f, 1f, 1.3f),
                G(0f, 0f, .06f, 1f, .5f, .55f, 1f, 0f),
                .08f, maxScreen: 2f);

            dust = Sys("dust", Fx.SmokeMat, 500, ParticleSystemRenderMode.Billboard,
                C(0f, .4f, .3f, .85f, 1f, 1.25f),
                G(0f, 0f, .08f, 1f, .5f, .55f, 1f, 0f),
                .1f, -.05f, 2f);
            var drot = dust.rotationOverLifetime;
            drot.enabled = true;
            drot.z = new ParticleSystem.MinMaxCurve(-.6f, .6f);

            var mt = Mat(TongueTex, false);
            // 3000 is the start of Unity's transparent render queue.
            mt.renderQueue = 3000;
            tongue = Sys("tongue", mt, 300, ParticleSystemRenderMode.Billboard,
                C(0f, .55f, .4f, 1f, 1f, .75f),
                G(0f, 0f, .2f, 1f, .6f, .6f, 1f, 0f),
                .05f, -.15f, .35f);
            var tm = tongue.main;
            // No start rotation and per-axis size keep tongues upright, with width and height set
            // from EmitParams.startSize3D.
            tm.startRotation = 0f;
            tm.startSize3D = true;

            ember = Sys("ember", Mat(Fx.Soft, true), 300, ParticleSystemRenderMode.Billboard,
                C(0f, 1f, .6f, .8f, 1f, .2f),
                G(0f, 0f, .1f, 1f, .7f, .8f, 1f, 0f),
                .06f, -.25f, .03f);
        }

        /// <summary>
        /// Random brightness 0.8–1.15 with a slight blue shift; alpha varies 60–100% of the base.
        /// </summary>
        static Color DustTint()
        {
            var d = DustCol;
            var s = UnityEngine.Random.Range(.8f, 1.15f);
            return new Color(d.r * s, d.g * s, d.b * s * UnityEngine.Random.Range(.92f, 1.05f), d.a * UnityEngine.Random.Range(.6f, 1f));
        }

        public static void Tongue(Vector3 p, Vector3 v, float w, float h, float life, Color c)
        {
            Warm();
            tongue.Emit(new ParticleSystem.EmitParams
            {
                position = p,
                velocity = v,
                startSize3D = new Vector3(w, h, 1f),
                startLifetime = life,
                startColor = c
            }, 1);
        }

        /// <summary>
        /// Emits one particle, overriding position, velocity, size, lifetime and colour.
        /// </summary>
        static void E(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c)
        {
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = p,
                velocity = v,
                startSize = size,
                startLifetime = life,
                startColor = c
            }, 1);
        }

        /// <summary>
        /// k below 1 shrinks particle counts and lifetimes; the lifted second core puff only
        /// appears at k &gt;= 0.6, so lite bursts at 0.4 lack it.
        /// </summary>
        public static void Detonation(Vector3 at, float R, float k = 1f)
        {
            Warm();
            R *= Size;
            var life = k >= 1f ? 1f : Mathf.Lerp(.7f, 1f, k);
            E(core, at + Vector3.up * R * .3f, Vector3.zero, R * DetCore, .34f * life, new Color(CoreC.r, CoreC.g, CoreC.b, CoreAlpha));
            if (k >= .6f)
                E(core, at + Vector3.up * R * .9f, Vector3.up * R * 2f, R * 1.3f, .4f, new Color(.6f, .85f, 1f, CoreAlpha * .7f));

            // Clearing the low bit keeps n even so flames and rim puffs pair up: k 0.5 rounds to
            // 13, giving 12, with a floor of 6.
            int n = k >= 1f ? 26 : Mathf.Max(6, Mathf.RoundToInt(26 * k)) & ~1;
            int m = k >= 1f ? 14 : Mathf.Max(3, Mathf.RoundToInt(14 * k));
            for (int i = 0; i < n; i++)
            {
                // Even indices are upward flame puffs, odd ones outward bursts that each add a rim
                // puff, so n / 2 rim puffs come out.
                bool flame = i % 2 == 0;
                var dir = UnityEngine.Random.onUnitSphere;
                // Makes y positive, 0.1 to 0.7, so bursts lean upward.
                dir.y = Mathf.Abs(dir.y) * .6f + .1f;
                E(hot, at + (flame ? Vector3.up * R * .3f : dir * R * .15f),
                    flame ? (Vector3.up * UnityEngine.Random.Range(2.4f, 4.2f) * DetColumn + new Vector3(dir.x, 0f, dir.z) * .6f) * R : dir * R * UnityEngine.Random.Range(1.8f, 2.8f),
                    R * UnityEngine.Random.Range(.75f, 1.15f), UnityEngine.Random.Range(.45f, .7f) * life,
                    new Color(HotC.r, HotC.g, HotC.b, HotAlpha * UnityEngine.Random.Range(.8f, 1f)));
                if (i % 2 == 1)
                {
                    dir = UnityEngine.Random.onUnitSphere;
                    dir.y = Mathf.Abs(dir.y) * .7f + .1f;
                    E(rim, at + dir * R * .35f, dir * R * UnityEngine.Random.Range(2.4f, 3.4f) + Vector3.up * R,
                        R * UnityEngine.Random.Range(.85f, 1.25f), UnityEngine.Random.Range(.55f, .8f) * life,
                        new Color(RimC.r, RimC.g, RimC.b, RimAlpha * UnityEngine.Random.Range(.8f, 1f)));
                }
            }
            for (int i = 0; i < m; i++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                // Embers lean upward more strongly, then the direction is normalised.
                dir.y = Mathf.Abs(dir.y) + .4f;
                E(ember, at + dir * R * .2f, dir.normalized * R * UnityEngine.Random.Range(2.5f, 5f),
                    UnityEngine.Random.Range(.25f, .45f), UnityEngine.Random.Range(.5f, .9f), new Color(.7f, .9f, 1f, .9f));
            }
        }

        public static void Spark(Vector3 p, Vector3 v, float size, float life)
        {
            Warm();
            E(ember, p, v, size, life, new Color(.65f, .88f, 1f, .85f));
        }

        /// <summary>
        /// Ten dust puffs in a ring at 0.35R, raised 0.6 along the surface normal or world up when
        /// the normal is near zero.
        /// </summary>
        public static void GroundDust(Vector3 g, Vector3 n, float R)
        {
            Warm();
            var up = n.sqrMagnitude > .1f ? n : Vector3.up;
            for (int i = 0; i < 10; i++)
            {
                var c = UnityEngine.Random.insideUnitCircle.normalized;
                var d = new Vector3(c.x, 0f, c.y);
                var tint = DustTint();
                // Replaces DustTint's alpha with 0.24–0.42 at the default DustAlpha.
                tint.a = DustAlpha * UnityEngine.Random.Range(.4f, .7f);
                E(dust, g + d * R * .35f + up * .6f,
                    (d * UnityEngine.Random.Range(1.2f, 2.2f) + up * UnityEngine.Random.Range(.4f, 1f)) * R * .6f,
                    R * UnityEngine.Random.Range(.45f, .7f), UnityEngine.Random.Range(.9f, 1.3f), tint);
            }
        }
    }
}
