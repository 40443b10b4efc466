/*
 * Binds the mod's tunable settings into a BepInEx config file and builds the character rigs from
 * model data in code. Rigs turns each role's bones, skinned meshes and clips into a hidden
 * template GameObject on first request, then hands out instantiated copies. Materials, static
 * meshes and templates are cached in static dictionaries keyed by texture, "role/name" and role,
 * so repeated requests reuse the same objects. Gesture and ActionPlay are timing records that map
 * elapsed game time to a clip frame. Tuning.Bind has to run before any of its ConfigEntry fields
 * is read, since they stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Mage;
using HG;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Orbs;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace ReanimatedMadaraMod
{
    public static class Tuning
    {
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle, BaseHealth, BaseArmor, BaseDamage,
            MoveSpeed, SprintMultiplier, Acceleration, JumpPower, AirControl, DoubleJumpBoost;
        public static ConfigEntry<int> JumpCount;
        public static ConfigEntry<bool> TengaiCamera;
        public static ConfigEntry<float> M1Hit1, M1Hit2, M1Hit3, M1Hit4, M1Hit5, M1Proc, M1Duration;
        public static ConfigEntry<float> M1Reach12, M1Reach34, M1Step, M1PlantedSpeed;
        public static ConfigEntry<float> PrimaryVoiceChance, PrimaryVoiceCooldown;
        /// <summary>
        /// Each Bind call takes a section, key, default and description, and a value already saved
        /// in the config file takes the place of the default. Changing a section or key string
        /// makes BepInEx treat it as a new entry, so the old saved value stops being read. The two
        /// Wall Run entries carry an AcceptableValueRange of 2 to 25 and -30 to 0.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            BaseHealth = c.Bind("Body", "Base health", 160f, "Base max health (+30% per level like vanilla).");
            BaseArmor = c.Bind("Body", "Base armor", 20f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7.5f, "Base move speed (m/s). Vanilla survivors 7.");
            SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.5f, "Sprint speed multiplier. Vanilla 1.45.");
            Acceleration = c.Bind("Body", "Acceleration", 90f, "Ground acceleration. Vanilla 80.");
            JumpPower = c.Bind("Body", "Jump power", 17f, "Jump power. Vanilla 15-16.");
            JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = a double jump, like Mercenary; he has no mobility skill).");
            DoubleJumpBoost = c.Bind("Body", "Double jump boost", 1.3f,
                "Vertical speed of the second jump as a multiple of the first (it is also a forward flip).");
            AirControl = c.Bind("Body", "Air control", 0.75f, "Air control (0-1). Commando 0.25, living Madara 0.6.");
            // ---- the five-strike combo --------------------
            M1Hit1 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Hit 1 damage", 2.8f, "Lunging palm strike coefficient (280%).");
            M1Hit2 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Hit 2 damage", 3.4f, "Susanoo hand thrust coefficient (340%).");
            M1Hit3 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Hit 3 damage", 3.7f, "Susanoo overhead arm smash coefficient (370%).");
            M1Hit4 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Hit 4 damage", 3.9f, "Leaping spin strike coefficient (390%).");
            M1Hit5 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Hit 5 damage", 5f, "Susanoo finisher coefficient (500%), staggers ordinary enemies.");
            M1Proc = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Proc coefficient", 1f,
                "Proc coefficient of every M1 hit (one damage call per target per hit).");
            M1Duration = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Speed scale", 1f,
                "Multiplier on every M1 swing duration (lower = faster). Attack speed still applies.");
            M1Reach12 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Reach hits 1-2", 5f,
                "Reach (m) of hits 1 and 2 along the aim (any pitch).");
            M1Reach34 = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Reach hits 3-5", 7f,
                "Reach (m) of hits 3 to 5 along the aim (any pitch).");
            M1Step = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Step scale", 1f,
                "Scale on the short forward step each strike takes (0 = no step). Never steps off a ledge.");
            M1PlantedSpeed = c.Bind("M1 Uchiha Combat Arts (5-strike chain)", "Planted move speed", 0.25f,
                "Free move speed multiplier during each strike of the combo (Pass 03: his own movement comes from each strike's lunge, aimed along your movement input, so the planted Storm stances never skate). 1 = no slowdown.");
            PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.35f,
                "Chance (0-1) that one M1 combo string (first strike to chain reset) says one voice line. At most one line per string.");
            PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 8f,
                "Minimum seconds between two primary-attack voice lines (grunts included).");
            TengaiCamera = c.Bind("R Tengai Shinsei", "Camera assist", true,
                "While your own Tengai Shinsei falls, widen the field of view a little and ease the camera up a few degrees (eased back after the impacts). You keep full control.");
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f, new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.", new AcceptableValueRange<float>(2f, 25f)));
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f, new ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall.", new AcceptableValueRange<float>(-30f, 0f)));
            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines for troubleshooting.");
        }
    }

    /// <summary>
    /// One model per role, built once in code into a template; every copy of him
    /// is an instantiate of that template.
    /// </summary>
    public static class Rigs
    {
        /// <summary>
        /// One hidden template per role, built by Make and kept across scene loads.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture name, with a null texture mapped to "" so both share one material.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed "role/name"; these are plain meshes without bone weights.
        /// </summary>
        static readonly Dictionary<string, Mesh> statics = new Dictionary<string, Mesh>();

        /// <summary>Scale of the eye coat texels about the iris centre.</summary>
        public static float PupilScale = 1f;
        /// <summary>
        /// Pivot for the iris UV scaling in Make.
        /// </summary>
        public static readonly Vector2 IrisCentre = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// V reads the first three floats and Q the first four, in x, y, z, w order, matching
        /// Unity's Quaternion constructor.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        /// <summary>
        /// Cached per texture, so every mesh using the same texture shares one material instance.
        /// It uses the game's deferred standard shader and falls back to Unity's Standard shader
        /// when that one can't be found.
        /// </summary>
        public static Material Mat(string texture)
        {
            string key = texture ?? "";
            Material m;
            if (materials.TryGetValue(key, out m)) return m;
            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = Color.white;
            // A _Cull value of 0 turns culling off, so both faces render.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0); // double-sided coat
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.08f);
            var tex = Media.Texture(texture);
            // The texture is assigned only when Media.Texture returns a live object; otherwise the
            // material stays plain white.
            if (tex) m.mainTexture = tex;
            return materials[key] = m;
        }

        /// <summary>Returns a fresh instance of the role's rig, under the given parent.</summary>
        public static GameObject Instantiate(string role, Transform parent = null)
        {
            // The first call for a role builds the template and keeps it inactive, so the template
            // itself never renders or animates. Every copy therefore starts inactive and is
            // switched on after instantiation.
            GameObject template;
            if (!templates.TryGetValue(role, out template))
            {
                template = Make(role, Media.Model(role));
                template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template);
                templates[role] = template;
            }
            // Passing false keeps the template's local transform relative to the new parent
            // instead of preserving a world position.
            var go = UnityEngine.Object.Instantiate(template, parent, false);
            go.name = role;
            go.SetActive(true);
            return go;
        }

        /// <summary>The shared mesh of one static part of a role's pack.</summary>
        public static Mesh StaticMesh(string role, string name, out string texture)
        {
            // texture is cleared first so that both null returns leave it null.
            texture = null;
            var data = Media.Model(role);
            if (data == null) return null;
            var part = data.meshes.FirstOrDefault(x => x.name == name);
            if (part == null) return null;
            texture = part.texture;
            Mesh mesh;
            // The cache is checked only after texture is filled, so cache hits still report the
            // texture. The "&& mesh" test rebuilds a cached mesh that Unity has destroyed.
            if (statics.TryGetValue(role + "/" + name, out mesh) && mesh) return mesh;
            // The arrays are flat: three floats per position and normal, two per UV, and the
            // vertex count comes from the positions. For example, 300 position floats give 100
            // vertices.
            int n = part.v.Length / 3;
            var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(part.v[i * 3], part.v[i * 3 + 1], part.v[i * 3 + 2]);
                nm[i] = new Vector3(part.n[i * 3], part.n[i * 3 + 1], part.n[i * 3 + 2]);
                uv[i] = new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]);
            }
            // UInt32 indices let a part exceed 65,535 vertices.
            mesh = new Mesh { name = role + "_" + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = v; mesh.normals = nm; mesh.uv = uv; mesh.triangles = part.tri;
            mesh.RecalculateBounds();
            return statics[role + "/" + name] = mesh;
        }

        /// <summary>
        /// Builds the rig root with a legacy Animation component, then the bone hierarchy, one
        /// SkinnedMeshRenderer per mesh of each skin, and one AnimationClip per clip in the data.
        /// </summary>
        static GameObject Make(string role, ModelData data)
        {
            GameObject root = new GameObject("RMadaraRig_" + role);
            var anim = root.AddComponent<Animation>();
            // AlwaysAnimate keeps the bones posed even while the rig is off screen.
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            // All bones are created before any is parented, so a bone's parent index may point at
            // any bone in the list, earlier or later.
            var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                var b = data.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s);
            }
            Transform bodyParent = root.transform;     // where the body mesh objects land
            // For RMadara the body meshes go under an extra Skin0 object, so a skin can be chosen
            // by toggling the sibling Skin objects.
            if (role == "RMadara")
            {
                var skin0 = new GameObject("Skin0").transform;
                skin0.SetParent(root.transform, false);   // active: it IS skin 0
                bodyParent = skin0;
            }
            var skins = new List<(Transform parent, MeshData[] meshes)> { (bodyParent, data.meshes) };
            // Extra skins start at SkinRig index 1. Empty or unavailable entries are skipped,
            // which can leave gaps in the Skin numbers. Each skin's meshes bind to this role's
            // bone array, so their bone indices must follow this role's bone order.
            if (role == "RMadara")
                for (int i = 1; i < CharVisual.SkinRig.Length; i++)
                {
                    string file = CharVisual.SkinRig[i];
                    if (string.IsNullOrEmpty(file) || !Media.HasModel(file)) continue;
                    var go = new GameObject("Skin" + i);
                    go.transform.SetParent(root.transform, false);
                    go.SetActive(false);
                    skins.Add((go.transform, Media.Model(file).meshes));
                }
            foreach (var skin in skins)
                foreach (var m in skin.meshes)
                {
                    var go = new GameObject(m.name);
                    go.transform.SetParent(skin.parent, false);
                    var rend = go.AddComponent<SkinnedMeshRenderer>();
                    var mesh = new Mesh { name = role + "_" + m.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    int n = m.v.Length / 3;
                    var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n]; var bw = new BoneWeight[n];
                    // Eye meshes are picked out only by these name fragments.
                    bool irisCoat = m.name.Contains("eye_l_") || m.name.Contains("eye_r_");
                    for (int i = 0; i < n; i++)
                    {
                        v[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                        nm[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]);
                        uv[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
                        if (irisCoat)
                            uv[i] = IrisCentre + (uv[i] - IrisCentre) * PupilScale;
                        // Each vertex has exactly four bone influences, taken four at a time from
                        // bi and bw.
                        bw[i] = new BoneWeight { boneIndex0 = m.bi[i * 4], boneIndex1 = m.bi[i * 4 + 1], boneIndex2 = m.bi[i * 4 + 2], boneIndex3 = m.bi[i * 4 + 3],
                            weight0 = m.bw[i * 4], weight1 = m.bw[i * 4 + 1], weight2 = m.bw[i * 4 + 2], weight3 = m.bw[i * 4 + 3] };
                    }
                    mesh.vertices = v; mesh.normals = nm; mesh.uv = uv; mesh.triangles = m.tri; mesh.boneWeights = bw;
                    // Bind poses come from the rest transforms set above, so this line must follow
                    // the bone setup and run before any animation moves the bones.
                    mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                    mesh.RecalculateBounds();
                    rend.sharedMesh = mesh;
                    rend.bones = bones;
                    rend.rootBone = bones[0];
                    rend.updateWhenOffscreen = true;
                    // The local bounds are a fixed box centred 1 m up: 20 m across for RSusanoo
                    // and 6 m for every other role.
                    rend.localBounds = new Bounds(Vector3.up, Vector3.one * (role == "RSusanoo" ? 20 : 6));
                    rend.sharedMaterial = Mat(m.texture);
                }
            // Each bone's path is built by walking its parent chain to give "parent/child" names
            // relative to the rig root, which is the form SetCurve expects. Skin objects never
            // appear in these paths because bones hang directly off the root.
            var paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string p = data.bones[i].name;
                for (int q = data.bones[i].parent; q >= 0; q = data.bones[q].parent) p = data.bones[q].name + "/" + p;
                paths[i] = p;
            }
            foreach (var clip in data.clips)
            {
                // Clips are legacy because they are played by the Animation component. A
                // non-looping clip uses ClampForever, so it holds its last frame.
                var animClip = new AnimationClip { legacy = true, frameRate = 30, wrapMode = clip.loop ? WrapMode.Loop : WrapMode.ClampForever };
                // The frames are spread evenly across the duration. For example, a 1 s clip with
                // 31 frames gives dt = 1/30. A single-frame clip falls back to 1/30.
                float dt = clip.frames.Length > 1 ? clip.duration / (clip.frames.Length - 1) : 1f / 30f;
                for (int bi = 0; bi < bones.Length; bi++)
                    for (int comp = 0; comp < 10; comp++)
                    {
                        var keys = new Keyframe[clip.frames.Length];
                        bool constCurve = true;
                        float first = 0f;
                        for (int f = 0; f < keys.Length; f++)
                        {
                            var t = clip.frames[f].bones[bi];
                            float val = comp < 3 ? t.p[comp] : comp < 7 ? t.q[comp - 3] : t.s[comp - 7];
                            keys[f] = new Keyframe(f * dt, val);
                            if (f == 0) first = val;
                            else if (val != first) constCurve = false;
                        }
                        // A channel that never changes is cut down to two keys, at 0 and at the
                        // clip duration. Curves that already have two keys or fewer are left as
                        // they are.
                        if (constCurve && keys.Length > 2) keys = new[] { keys[0], new Keyframe(clip.duration, first) };
                        for (int k = 0; k < keys.Length; k++)
                        {
                            // The tangents are the slopes to the neighbouring keys, so the curve
                            // runs close to linear between frames, with flat slopes at both ends.
                            // The 1e-4 floor avoids dividing by zero when two keys share a time.
                            keys[k].inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) / Mathf.Max(1e-4f, keys[k].time - keys[k - 1].time) : 0f;
                            keys[k].outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) / Mathf.Max(1e-4f, keys[k + 1].time - keys[k].time) : 0f;
                        }
                        // For example, comp 4 gives "localRotation.y" and comp 8 gives
                        // "localScale.y".
                        string prop = comp < 3 ? "localPosition." + "xyz"[comp] : comp < 7 ? "localRotation." + "xyzw"[comp - 3] : "localScale." + "xyz"[comp - 7];
                        animClip.SetCurve(paths[bi], typeof(Transform), prop, new AnimationCurve(keys));
                    }
                // Flips quaternion key signs where needed so rotation does not interpolate the
                // long way round between frames.
                animClip.EnsureQuaternionContinuity();
                anim.AddClip(animClip, clip.name);
            }
            return root;
        }
    }

    /// <summary>
    /// One beat of his own acting: a gesture played over a clip's frame window.
    /// - fadeIn/fadeOut: seconds of bone blend to/from the gesture.
    /// - fullBodyWhenStill: where no move animation is moving him (still, jump, fall), the mask
    ///   turns off for the gesture's length -- the gesture owns his whole body.
    /// - hitF/hitFrac: keyframe at the watched moment; start..hitF fills hitFrac of the
    ///   duration (default half, so the impact lands mid-gesture), hitF..end the rest.
    /// - tailF/tailSeconds: once its play time is over the gesture runs on from its end frame
    ///   to tailF over tailSeconds.
    /// </summary>
    public sealed class Gesture
    {
        public string clip;
        public float startF, endF, duration;
        public float fadeIn = 0.06f, fadeOut = 0.12f;
        public bool fullBodyWhenStill = true;
        /// <summary>
        /// A hitF of -1 (or a hitFrac at or outside 0..1) means there is no hit keyframe, and Frame
        /// moves linearly from startF to endF.
        /// </summary>
        public float hitF = -1, hitFrac = 0.5f;
        /// <summary>
        /// The tail runs only when tailF is greater than endF and tailSeconds is positive; the
        /// default -1 disables it.
        /// </summary>
        public float tailF = -1;
        /// <summary>
        /// Time.time at the moment the gesture begins; Age is measured from here.
        /// </summary>
        public float started;
        public float playSeconds;            // 0 = the whole duration
        public float tailSeconds;
        public float legsFrom, legsUntil;
        public bool commit;
        /// <summary>
        /// Total seconds of pauses already folded in by Pause.
        /// </summary>
        float pausedDone;
        float pauseFrom = -1, pauseUntil = -1;
        /// <summary>
        /// Length of the latest pause so far, capped at its end time. It keeps reporting that full
        /// length after the pause ends, until the next Pause folds it into pausedDone.
        /// </summary>
        float PauseNow { get { return pauseFrom < 0 ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom; } }
        /// <summary>
        /// For example, with started = 10, a 0.5 s pause at 11 and Time.time = 12, Age is 12 − 10 −
        /// 0 − 0.5 = 1.5.
        /// </summary>
        public float Age { get { return Time.time - started - pausedDone - PauseNow; } }
        public bool Paused { get { return Time.time < pauseUntil; } }

        /// <summary>
        /// Ignored while a pause is still running, so overlapping calls neither stack nor extend
        /// it.
        /// </summary>
        public void Pause(float s)
        {
            if (Paused) return;
            pausedDone += PauseNow;
            pauseFrom = Time.time;
            pauseUntil = Time.time + s;
        }

        /// <summary>
        /// A playSeconds of 0 or less falls back to duration.
        /// </summary>
        public float Play { get { return playSeconds > 0 ? playSeconds : duration; } }

        /// <summary>
        /// Past the play time, with a tail set, the frame eases from endF to tailF. Otherwise
        /// progress p is clamped to 0..1, so without a tail the frame holds endF. With a hit
        /// keyframe, two Hermite segments meet at hitF at progress hitFrac.
        /// </summary>
        public float Frame
        {
            get
            {
                float age = Age, play = Play;
                if (age > play && tailF > endF && tailSeconds > 0f)
                    return Mathf.Lerp(endF, tailF, Smooth01((age - play) / tailSeconds));
                float p = Mathf.Clamp01(age / play);
                if (hitF < 0 || hitFrac <= 0f || hitFrac >= 1f)
                    return Mathf.Lerp(startF, endF, p);
                // s1 and s2 are the frames per unit of progress on each side of the hit, and their
                // mean m is used as the tangent at the hit so speed stays continuous there. Each
                // tangent is multiplied by its segment's share of the progress to fit the
                // segment's 0..1 parameter.
                float s1 = (hitF - startF) / hitFrac, s2 = (endF - hitF) / (1f - hitFrac);
                float m = 0.5f * (s1 + s2);
                // For example, with startF 0, hitF 10, endF 30 and hitFrac 0.5, s1 is 20, s2 is 40
                // and m is 30. The first half uses tangents 8.5 and 15, and reaches frame 10 at p
                // = 0.5. The 0.85 and 0.8 factors soften the outer ends.
                if (p < hitFrac) { float s = p / hitFrac; return Hermite(startF, hitF, s1 * 0.85f * hitFrac, m * hitFrac, s); }
                float t = (p - hitFrac) / (1f - hitFrac);
                return Hermite(hitF, endF, m * (1f - hitFrac), s2 * 0.8f * (1f - hitFrac), t);
            }
        }

        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // Mixes 35% smoothstep with 65% linear. At x = 0.25 it gives about 0.217; at 0.5 it
            // gives 0.5.
            return (x * x) * (3f - 2f * x) * 0.35f + x * 0.65f;
        }

        static float Hermite(float p0, float p1, float m0, float m1, float s)
        {
            // Cubic Hermite basis: at s = 0 the result is p0 and at s = 1 it is p1, and m0 and m1
            // set the slopes at those ends.
            float h00 = 2 * s * s * s - 3 * s * s + 1, h10 = s * s * s - 2 * s * s + s, h01 = -2 * s * s * s + 3 * s * s, h11 = s * s * s - s * s;
            return h00 * p0 + h10 * m0 + h01 * p1 + h11 * m1;
        }
    }

    /// <summary>Play a clip to its end, then freeze the last frame until the timer runs out.</summary>
    public sealed class ActionPlay
    {
        public string clip;
        public float startF, endF, duration, started;
        public float yaw;                    // body turn held for the play's length
        public bool holdEnd;
        public float loopA, loopB;           // 0/0 until set: ping-pong frames, one period is two runs
        public float loopPeriod;
        public float Age { get { return Time.time - started; } }
        /// <summary>
        /// Lerps from startF to endF over duration and then holds endF. The 0.01 s floor stops a
        /// zero duration from dividing by zero. Age counts raw time with no pausing.
        /// </summary>
        public float Frame { get { return Mathf.Lerp(startF, endF, Mathf.Clamp01(Age / Mathf.Max(0.01f, duration))); } }
    }
}
