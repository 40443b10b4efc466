/*
 * Plays this character's sound and voice events and emits a pooled chakra burst effect. Snd loads
 * the sound bank once and posts events, and its Voice method keeps one voice line per body at a
 * time. PrimaryVoice plans at most one voice line per primary attack string and passes it through
 * Snd.Voice with its own cooldown. ChakraBurst builds its particle systems and generated textures
 * on first use under a holder that survives scene loads, then emits particles straight into those
 * systems for small flecks or full bursts.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    public static class Snd
    {
        public static void Init()
        {
            // The bank is read as raw bytes and handed to R2API's SoundAPI, so no voice or effect
            // event can play if the file is absent; in that case only a warning is logged.
            var path = Path.Combine(Media.Assets, "Audio", "RMadara.bnk");
            if (File.Exists(path))
                SoundAPI.SoundBanks.Add(File.ReadAllBytes(path));
            else Plugin.Log.LogWarning("RMADARA_AUDIO bank missing");
        }

        /// <summary>
        /// Returns the playing ID from AkSoundEngine.PostEvent, or 0 when the target GameObject is
        /// null or destroyed, in which case nothing is posted but the trace still runs.
        /// </summary>
        public static uint Sfx(string key, GameObject at)
        {
            uint id = at ? AkSoundEngine.PostEvent("Play_RMadara_" + key, at) : 0;
            Combat.Trace?.Invoke($"SFX Play_RMadara_{key} playingId={id} rt={Time.realtimeSinceStartup:0.000}");
            return id;
        }

        /// <summary>
        /// Maps a body's instance ID to the Time.time at which its current voice line ends; entries
        /// are overwritten on each new line.
        /// </summary>
        readonly static Dictionary<int, float> voiceUntil = new Dictionary<int, float>();

        // voices are body-scoped: at most one alive at a time (length = clip length)
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false)
        {
            // A missing body counts as "not played", and callers such as PrimaryVoice read false
            // that way.
            if (!body)
                return false;
            int id = body.GetInstanceID();
            float now = Time.time;
            // A line still playing blocks any new one, grunt or not, so a busy body returns false
            // before the grunt roll.
            if (voiceUntil.TryGetValue(id, out float until) && now < until)
                return false;
            // Grunts pass only when Random.value is at most 0.55, about 55% of calls, and a
            // dropped grunt returns before the slot is reserved, so it never blocks a later line.
            if (grunt && UnityEngine.Random.value > 0.55f)
                return false;
            // The slot is reserved before posting, so the body stays busy for the full length even
            // if the event does not play. Example: length 1.2 at Time.time 10 blocks other lines
            // until 11.2.
            voiceUntil[id] = now + length;
            // The language loadout only changes the event prefix: "VE_" plus key for English, "V_"
            // plus key otherwise.
            bool english = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            Sfx((english ? "VE_" : "V_") + key, body.gameObject);
            Combat.Trace?.Invoke($"VOICE {(english ? "VE_" : "V_")}{key}");
            return true;
        }

    }

    // voice line on one planned stage of a primary string; self-throttled so spam clicks stay quiet
    public static class PrimaryVoice
    {
        /// <summary>
        /// last starts at -999 so the first planned line is never held back by the cooldown; target
        /// -1 means no line is planned for the current string.
        /// </summary>
        sealed class SwingState { public float last = -999f; public int target = -1; }
        readonly static Dictionary<int, SwingState> state = new Dictionary<int, SwingState>();

        /// <summary>
        /// Must be called for each stage of a string, starting at stage 0, because only stage 0
        /// sets the plan. finisher is the stage index that ends the string.
        /// </summary>
        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length)
        {
            if (!body)
                return;
            int id = body.GetInstanceID();
            // State is created lazily per body instance ID and kept between strings so the
            // cooldown spans strings.
            if (!state.TryGetValue(id, out var s))
                state[id] = s = new SwingState();
            if (stage == 0)
            {
                // string start: coin flip whether the voice plays on the first or on the last hit
                s.target = UnityEngine.Random.value < Tuning.PrimaryVoiceChance.Value ? (UnityEngine.Random.value < 0.5f ? 0 : finisher) : -1;
                Combat.Trace?.Invoke($"PRIMARYVOICE string start plan={s.target}");
            }
            // Any stage other than the planned one returns here. Example: finisher 2 with plan 2
            // returns at stages 0 and 1 and plays at stage 2.
            if (s.target != stage)
                return;
            // The plan is used up before the cooldown check, so a string whose planned line is
            // blocked by the cooldown stays silent for the rest of that string.
            s.target = -1;
            float age = Time.time - s.last;
            if (age < Tuning.PrimaryVoiceCooldown.Value)
            {
                Combat.Trace?.Invoke($"PRIMARYVOICE cooldown skip age={age:0.0}");
                return;
            }
            // The cooldown clock restarts only when Snd.Voice actually plays, so a line blocked by
            // another voice does not delay the next attempt.
            if (Snd.Voice(body, key, length))
            {
                s.last = Time.time;
                Combat.Trace?.Invoke($"PRIMARYVOICE played {key} stage={stage}");
            }
        }
    }

    // One-shot chakra burst at a point: soft core, hot and rim puffs, chunks and an expanding
    // ring, all on pooled particle systems with generated textures.
    public static class ChakraBurst
    {
        /// <summary>
        /// Shared particle systems and textures, created once by Warm and the texture getters and
        /// reused by every burst.
        /// </summary>
        static Transform holder;
        static ParticleSystem core, hot, rim, ring, frag;
        static Texture2D thinRing, chunk, puff;

        /// <summary>
        /// RingK scales ring size against the scaled radius; the alpha fields scale each layer's
        /// emitted color alpha, and Size scales the burst radius.
        /// </summary>
        public static float RingK = 2.6f;
        public static float HotAlpha = 0.85f, RimAlpha = 0.50f, CoreAlpha = 1f, RingAlpha = 1f, FragAlpha = 1f;
        public static float Size = 1f;
        static readonly Color CoreC = new Color(0.85f, 0.96f, 1f), HotC = new Color(0.7f, 0.9f, 1f),
                              RimC = new Color(0.15f, 0.45f, 1f), FragC = new Color(0.75f, 0.92f, 1f),
                              RingC = new Color(0.75f, 0.93f, 1f);

        static Material Mat(Texture tex, bool add)
        {
            var m = add ? Fx.Additive(tex) : Fx.AlphaTex(tex);
            // particles carry vertex color and alpha: neutral tint, vertex color and alpha on
            m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.SetFloat("_VertexColorOn", 1f); m.EnableKeyword("VERTEXCOLOR");
            m.SetFloat("_VertexAlphaOn", 1f); m.EnableKeyword("VERTEXALPHA");
            return m;
        }

        /// <summary>
        /// Builds one child particle system under holder. Particles start at a random rotation,
        /// size is multiplied by the size curve over lifetime, and color and alpha follow the
        /// gradient. maxScreen caps on-screen particle size.
        /// </summary>
        static ParticleSystem Sys(string name, Material m, int max, ParticleSystemRenderMode mode, AnimationCurve size, Gradient col, float drag = 0f, float gravity = 0f, float maxScreen = 2f)
        {
            var ps = Fx.Particles(holder, m, Color.white, 1f, 1f, 0f, max);
            ps.gameObject.name = "RMadaraChakra " + name;
            var main = ps.main;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = mode; r.maxParticleSize = maxScreen;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, size);
            var colorModule = ps.colorOverLifetime; colorModule.enabled = true;
            colorModule.color = col;
            // Drag works as limit-velocity with a limit of 0, so dampen pulls each particle's
            // speed toward zero over its life.
            if (drag > 0f)
            {
                var lv = ps.limitVelocityOverLifetime; lv.enabled = true;
                lv.limit = 0f; lv.dampen = drag;
            }
            return ps;
        }

        static Gradient G(params float[] ak) => GC(Color.white, Color.white, ak);
        /// <summary>
        /// ak holds flat pairs of time and alpha. Example: G(0,1,.7,.9,1,0) gives alpha 1 at time
        /// 0, 0.9 at time 0.7 and 0 at time 1. An odd trailing value is ignored because of the
        /// integer division.
        /// </summary>
        static Gradient GC(Color c0, Color c1, params float[] ak)
        {
            var g = new Gradient();
            var ka = new GradientAlphaKey[ak.Length / 2];
            for (int i = 0; i < ka.Length; i++) ka[i] = new GradientAlphaKey(ak[i * 2 + 1], ak[i * 2]);
            g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) }, ka);
            return g;
        }

        // time/value pairs, smoothed
        static AnimationCurve C(params float[] k)
        {
            var curve = new AnimationCurve();
            for (int i = 0; i < k.Length; i += 2) curve.AddKey(new Keyframe(k[i], k[i + 1]));
            // A tangent weight of 0 smooths every key, so each size curve eases through its points
            // rather than bending sharply at them.
            for (int i = 0; i < curve.length; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }

        // thin bright ring with a faint inner glow
        static Texture2D ThinRing
        {
            get
            {
                if (thinRing) return thinRing;
                thinRing = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[256 * 256];
                const float half = 127.5f;
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        // d is the distance from the texture centre, scaled so 1 is the
                        // half-width.
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(half, half)) / half;
                        // outer fades the ring to zero between d 0.965 and 0.985, and a rises from
                        // 0 to full between d 0.86 and 0.89. Example: d 0.9 gives alpha 1, while d
                        // 0.78 gets only the inner glow, 0.25 × 0.5 = 0.125.
                        float outer = Mathf.Clamp01((.985f - d) / .02f);
                        float a = Mathf.Clamp01((d - .86f) / .03f) * outer;
                        a = Mathf.Max(a, .25f * Mathf.Clamp01((d - .7f) / .16f) * outer);
                        px[y * 256 + x] = new Color(1f, 1f, 1f, a);
                    }
                thinRing.SetPixels(px);
                thinRing.Apply(true);
                return thinRing;
            }
        }

        // rounded square chunk
        static Texture2D Chunk
        {
            get
            {
                if (chunk) return chunk;
                chunk = new Texture2D(32, 32, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = Mathf.Abs(x / 31f * 2f - 1f);
                        float dy = Mathf.Abs(y / 31f * 2f - 1f);
                        // A superellipse distance with exponent 1.4 rounds the square's corners.
                        // Alpha is 1 inside d 0.75 and falls to 0 at d 1; a corner pixel has d ≈
                        // 1.64 and is fully clear.
                        float d = Mathf.Pow(Mathf.Pow(dx, 1.4f) + Mathf.Pow(dy, 1.4f), 1f / 1.4f);
                        px[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) / 0.25f));
                    }
                chunk.SetPixels(px);
                chunk.Apply(true);
                return chunk;
            }
        }

        /// <summary>
        /// Bilinear value noise with smoothstep weights. The grid needs cells+1 entries per side,
        /// and clamping x and y to cells-1 keeps x+1 and y+1 in range when u or v equals cells.
        /// </summary>
        static float Noise(float[,] grid, int cells, float u, float v)
        {
            int x = Mathf.Min(cells - 1, (int)u);
            int y = Mathf.Min(cells - 1, (int)v);
            float sx = Mathf.SmoothStep(0f, 1f, u - x);
            float sy = Mathf.SmoothStep(0f, 1f, v - y);
            return Mathf.Lerp(Mathf.Lerp(grid[x, y], grid[x + 1, y], sx), Mathf.Lerp(grid[x, y + 1], grid[x + 1, y + 1], sx), sy);
        }

        // soft cloudy puff: radial falloff eroded by two octaves of value noise
        static Texture2D Puff
        {
            get
            {
                if (puff) return puff;
                puff = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                // The fixed seed gives the same puff shape on every run.
                var rng = new System.Random(41);
                var coarse = new float[9, 9];
                var fine = new float[17, 17];
                for (int i = 0; i < 9; i++)
                    for (int j = 0; j < 9; j++)
                        coarse[i, j] = (float)rng.NextDouble();
                for (int i = 0; i < 17; i++)
                    for (int j = 0; j < 17; j++)
                        fine[i, j] = (float)rng.NextDouble();
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float u = x / 63f, v = y / 63f;
                        float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                        float n = Noise(coarse, 8, u * 8f, v * 8f) * 0.65f + Noise(fine, 16, u * 16f, v * 16f) * 0.35f;
                        // Alpha is the radial falloff minus the noise erosion, clamped and squared
                        // to soften the edge. At the centre it stays 1 even at maximum noise (1.5
                        // − 0.6 = 0.9, then / 0.35 clamps to 1).
                        float a = Mathf.Clamp01(((1f - d) * 1.5f - n * 0.6f) / 0.35f);
                        px[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                    }
                puff.SetPixels(px);
                puff.Apply(true);
                return puff;
            }
        }

        public static void Warm()
        {
            // Idempotent: holder existing means every system has already been built, so Flecks and
            // Burst can call this each time.
            if (holder) return;
            var go = new GameObject("RMadaraChakraBurst");
            // DontDestroyOnLoad keeps the pooled systems and their particles alive across stage
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            holder = go.transform;
            // core: big bright soft sphere per hit (additive, colored) - the volumetric chakra look
            core = Sys("core", Mat(Fx.Soft, true), 60, ParticleSystemRenderMode.Billboard,
                C(0f, .35f, .15f, .9f, .7f, 1f, 1f, 1.1f),
                G(0f, 1, .7f, .9f, 1, 0));
            // hot: bright-centre medium puffs, cyan-white (additive)
            hot = Sys("hot", Mat(Puff, true), 300, ParticleSystemRenderMode.Billboard,
                C(0f, .4f, .3f, .9f, 1f, 1.25f),
                GC(Color.white, new Color(.35f, .6f, 1f),
                   0f, 0f, .05f, 1f, .45f, .7f, 1f, 0f), 0.08f);
            var rot = hot.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            // rim: dark-blue edge-burn puffs flying out past the hot core (alpha; additive reads as glow)
            rim = Sys("rim", Mat(Puff, false), 300, ParticleSystemRenderMode.Billboard,
                C(0f, .5f, .35f, .95f, 1f, 1.3f),
                G(0f, 0f, .06f, 1f, .5f, .55f, 1f, 0f), 0.08f);
            // expanding shockwave ring (additive thin ring)
            ring = Sys("ring", Mat(ThinRing, true), 40, ParticleSystemRenderMode.Billboard,
                C(0f, .08f, .3f, .9f, 1f, 1f),
                G(0f, 1, .55f, .7f, 1, 0));
            // Chunks alone use gravity (1.4), lighter drag and a 0.35 screen-size cap, so they arc
            // down and stay small up close.
            frag = Sys("frag", Mat(Chunk, true), 300, ParticleSystemRenderMode.Billboard,
                C(0f, 1f, .7f, .75f, 1f, .3f),
                G(0f, 1, .6f, .9f, 1, 0), 0.05f, 1.4f, .35f);
        }

        /// <summary>
        /// Emits one particle whose position, velocity, size, lifetime and color override the
        /// system defaults.
        /// </summary>
        static void E(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c)
        {
            ps.Emit(new ParticleSystem.EmitParams { position = p, velocity = v, startSize = size, startLifetime = life, startColor = c }, 1);
        }

        // skipped when the camera is within 2m of the point
        public static void Flecks(Vector3 at, float r, int n, float size)
        {
            Warm();
            var cam = Fx.Cam();
            // A missing camera does not block emission, because the distance check only runs when
            // Fx.Cam returns one.
            if (cam && Vector3.Distance(cam.transform.position, at) < 2f) return;
            for (int i = 0; i < n; i++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                // Each fleck starts 0.4 to 1 times r out along a random direction, moves outward
                // at 1.2 to 2.6, and drifts upward by 0.6.
                E(hot, at + dir * r * UnityEngine.Random.Range(.4f, 1f), dir * UnityEngine.Random.Range(1.2f, 2.6f) + Vector3.up * .6f,
                  size * UnityEngine.Random.Range(.7f, 1.2f), UnityEngine.Random.Range(.22f, .38f),
                  new Color(.45f, .82f, 1f, .9f));
            }
        }

        // abilities build on flecks: huge soft core + hot puffs biased along dir exploding out of
        // the core + slower dark-blue edge burn + shockwave ring + light chunks.
        // R = sphere radius, power = ring boost, more chunks and a camera shake above 1.
        public static void Burst(Vector3 at, float R, float power, Vector3 dir = default)
        {
            Warm();
            var cam = Fx.Cam();
            // The camera check uses R before Size scaling. Example: R 2 skips the burst when the
            // camera is within 4.2 m.
            if (cam && Vector3.Distance(cam.transform.position, at) < R * 1.6f + 1f) return;
            R *= Size;
            // Chunk size grows with the square root of the radius, so larger bursts get only
            // slightly larger chunks.
            float scl = Mathf.Sqrt(R);
            // Without a usable dir (the default zero vector included), puffs and chunks lean
            // straight up.
            var up = dir.sqrMagnitude > .01f ? dir.normalized : Vector3.up;
            E(core, at, Vector3.zero, R * 1.6f, .22f, new Color(CoreC.r, CoreC.g, CoreC.b, CoreAlpha));
            // hot puffs, a rim puff on every other one
            {
                // Example: R 2 gives round(13) = 13 hot puffs, and rim puffs on even indices give
                // 7; the count stays within 8 to 20.
                int n = Mathf.Clamp(Mathf.RoundToInt(8 + R * 2.5f), 8, 20);
                for (int i = 0; i < n; i++)
                {
                    var dh = (UnityEngine.Random.onUnitSphere * 0.6f + up * 1.1f).normalized;
                    E(hot, at + dh * R * .1f, dh * R * UnityEngine.Random.Range(2.2f, 3.6f),
                      R * UnityEngine.Random.Range(.6f, .95f), UnityEngine.Random.Range(.25f, .42f),
                      new Color(HotC.r, HotC.g, HotC.b, HotAlpha * UnityEngine.Random.Range(.75f, 1f)));
                    if (i % 2 == 0)
                    {
                        var dr = (UnityEngine.Random.onUnitSphere + up * 0.8f).normalized;
                        E(rim, at + dr * R * .3f, dr * R * UnityEngine.Random.Range(2.4f, 3.4f),
                          R * UnityEngine.Random.Range(.7f, 1.05f), UnityEngine.Random.Range(.35f, .55f),
                          new Color(RimC.r, RimC.g, RimC.b, RimAlpha * UnityEngine.Random.Range(.7f, 1f)));
                    }
                }
            }
            // chunks: small, few, biased up and out
            {
                // Power raises the chunk count. Example: R 2 at power 1 gives 12 chunks and at
                // power 2 gives 14, capped at 16.
                int n = Mathf.Clamp(Mathf.RoundToInt(8 + R * 2f * (0.5f + power * .5f)), 8, 16);
                for (int i = 0; i < n; i++)
                {
                    var chunkDir = (UnityEngine.Random.onUnitSphere * .7f + up + Vector3.up * .25f).normalized;
                    E(frag, at + chunkDir * R * .2f, chunkDir * R * UnityEngine.Random.Range(5f, 9f),
                      UnityEngine.Random.Range(.45f, .8f) * scl, UnityEngine.Random.Range(.4f, .7f),
                      new Color(FragC.r, FragC.g, FragC.b, FragAlpha));
                }
            }
            // The ring sits still and grows through its size curve; higher power lengthens its
            // life, from 0.25 s at power 1.
            E(ring, at, Vector3.zero, R * RingK, .2f + .05f * power, new Color(RingC.r, RingC.g, RingC.b, RingAlpha * .85f));
            // Only power strictly above 1 adds a short camera shake at the burst point.
            if (power > 1f)
                ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = .7f, frequency = 22f }, .18f, 25f, true);
        }
    }
}
