/*
 * Drives the visuals of a two-meteor strike whose timing comes from a TengaiActor. Start sizes
 * both fall paths and builds each meteor from cached rig meshes, materials and particle systems.
 * Update then samples the actor's Age every frame to place the rocks, dim the sky, steer the
 * camera, pre-sample ground, play sound and throw debris. ImpactNow, called with 1 or 2, sets
 * boom1 or boom2 and runs Boom, which spawns fireballs, dust, boulders, a crater and shake, and
 * hands the rock over to a TengaiScar. Scene-wide changes are captured on first use and put back
 * in OnDestroy, which also destroys the root holding everything built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace ReanimatedMadaraMod {
    /// <summary>
    /// One instance per cast, attached to a GameObject; Start must run after actor is assigned,
    /// because it reads actor.approach and actor.target.
    /// </summary>
    public sealed class TengaiLook : MonoBehaviour {
        /// <summary>
        /// Supplies approach, target, Age and owner, which every per-frame step reads; Update does
        /// nothing while it is null or destroyed.
        /// </summary>
        public TengaiActor actor;
        /// <summary>
        /// Incremented once per Start and only used to tag log lines, so logs from overlapping
        /// casts can be told apart.
        /// </summary>
        public static int Casts;
        public static TengaiLook Last;
        public static bool TrackLog;
        public static bool ShakeTrace;
        /// <summary>
        /// Height is the vertical drop that Start divides by the sine of the approach elevation to
        /// get meteor A's slant path length; Diameter and Diameter2 are the world diameters of
        /// meteors A and B, applied as the uniform scale of each meteor root.
        /// </summary>
        public static float Height = 1800f, Elev = 40f, Diameter = 820f, Diameter2 = 900f;
        public static float BYaw = 24f, BElev = 4f;

        /// <summary>
        /// Place grows the shadow radius from ShadowMin to ShadowMax between ages 1 and 14;
        /// ShadowMax is also the half-width of the sampled ground mesh the shadow is drawn on.
        /// </summary>
        public static float ShadowMax = 170f, ShadowMin = 30f;
        /// <summary>
        /// Ground vertices keep full alpha up to 3 units of height offset from the target and then
        /// fade to zero over this many more units.
        /// </summary>
        public static float ShadowRiseFade = 7f;
        /// <summary>
        /// Ground cells whose highest corner sits at or above this height are left out of the
        /// shadow mesh.
        /// </summary>
        public static float ShadowMaxRise = 12f;
        public static float ShadowAlpha = 0.74f;

        /// <summary>
        /// LateUpdate raises every rig camera's far plane to at least this value so the rocks stay
        /// visible while they are thousands of units away; OnDestroy restores the recorded values.
        /// </summary>
        public static float FarClip = 9000f;

        /// <summary>
        /// Base rock colour; Drive lerps it up to 75% toward Haze as camera distance grows.
        /// </summary>
        public static Color RockTint = new Color(0.62f, 0.52f, 0.44f);
        public static Color Haze = new Color(0.62f, 0.6f, 0.66f);
        /// <summary>
        /// Default glow colour of a meteor; Start gives meteor B a redder one.
        /// </summary>
        public static Color Heat = new Color(1f, 0.5f, 0.16f);
        /// <summary>
        /// Target tint for ambient colours in Sky, and for fog colours in SkyDriver when DuskFog is
        /// above zero.
        /// </summary>
        public static Color Dusk = new Color(0.62f, 0.32f, 0.22f);

        /// <summary>
        /// Extra scale on the rock and glow children, so a meteor's visible radius is d * RockFill
        /// * rmax; the gap, clearance and camera-inside checks all use that product.
        /// </summary>
        public static float RockFill = 1.1f;

        /// <summary>
        /// Meteor B's brightening begins RevealAt seconds after Impact1 and is smoothed to full
        /// over RevealOver seconds.
        /// </summary>
        public static float RevealAt = 1.6f, RevealOver = 1.4f;
        /// <summary>
        /// Extra distance added to the sum of both radii when Start sizes meteor B's path, so the
        /// rocks never touch in flight.
        /// </summary>
        public static float SepMargin = 120f;

        /// <summary>
        /// SolveOnce tries sideways shifts from 0 to ShiftMax in ShiftStep increments; CamClear is
        /// the distance beyond the visible radius that the camera must keep from a meteor's path.
        /// </summary>
        public static float ShiftMax = 420f, ShiftStep = 15f, ShiftRate = 160f, CamClear = 60f;
        /// <summary>
        /// Scale factor for the second impact; it multiplies the size, speed and count of most Boom
        /// effects.
        /// </summary>
        public static float BBig = 2f;

        /// <summary>
        /// CamFov is added to the current field of view; CamPitch is how many degrees the view is
        /// tilted upward at the start.
        /// </summary>
        public static float CamFov = 9f, CamPitch = 24f;
        /// <summary>
        /// CamIn blends the FOV override in; LookIn is both the tilt duration and the age window in
        /// which the tilt can begin; CamOutAt is the age at which the override is removed, blended
        /// out over CamOut.
        /// </summary>
        public static float CamIn = 2.5f, LookIn = 2f, CamOutAt = 25f, CamOut = 2.5f;

        /// <summary>
        /// When true, CameraAssist tilts the view back down by CamPitch once CamOutAt is reached.
        /// </summary>
        public static bool ReAimBack = false;

        public static Color ShadowCol = new Color(0.035f, 0.018f, 0.012f, 1f);
        /// <summary>
        /// Exponent in Remaining: 1 gives constant speed along the path, larger values make the
        /// start slower and the end faster.
        /// </summary>
        public static float Approach = 1.0f;
        /// <summary>
        /// PreImpactClear is the camera clearance used before a meteor lands; ChunkClear is both
        /// the distance inside which chunk renderers are fully transparent and the width of their
        /// fade band.
        /// </summary>
        public static float PreImpactClear = 6, ChunkClear = 45;
        public static Vector3 TumbleAxis = new Vector3(0.12f, 0.2f, 1f).normalized;
        /// <summary>
        /// Tumble rate in degrees per second of age about TumbleAxis, multiplied by each meteor's
        /// spin factor in Drive.
        /// </summary>
        public static float Tumble = 3f;
        /// <summary>
        /// After sinking starts, the rock moves SinkDist diameters over SinkTime seconds along a
        /// down-and-away direction.
        /// </summary>
        public static float SinkDist = 0.75f, SinkTime = 1.9f;
        /// <summary>
        /// Fade-out length in milliseconds used when Cut stops a looping sound.
        /// </summary>
        public static int DroneCutMs = 120;
        /// <summary>
        /// Frames Boom waits before HandOff hides the rock; the value is raised to 1 when lower.
        /// </summary>
        public static int HandOffFrames = 2;
        /// <summary>
        /// Maximum on-screen particle size given to the impact fireball, dust and shock systems, in
        /// place of the 3 that Ps sets.
        /// </summary>
        public static float DustMaxScreen = 0.2f;
        public static float Shake1 = 1.1f, Shake2 = 1.4f, ShakeLen1 = 0.35f, ShakeLen2 = 0.45f, ShakeFreq = 20f;
        /// <summary>
        /// Fraction of directional light intensity and of ambient intensity removed at full sky
        /// weight.
        /// </summary>
        public static float LightDim = 0.35f, AmbientDim = 0.3f;

        /// <summary>
        /// Seconds before each impact at which Update prepares that impact's scar.
        /// </summary>
        public static float ScarLead = 1.0f;
        /// <summary>
        /// Ground sample rows raycast per Update for each pending job; at 2, one 41-row grid takes
        /// 21 frames.
        /// </summary>
        public static int GroundRowsPerFrame = 2;
        public static bool ShadowOn = false;

        /// <summary>
        /// Status line rebuilt every Update from the current age, meteor distances, sky weight and
        /// counts.
        /// </summary>
        public static string LastInfo = "";
        /// <summary>
        /// Instances whose sky effect has started; SkyDriver drives the shared volume with the
        /// highest weight among them, so overlapping casts do not fight over it.
        /// </summary>
        static readonly HashSet<TengaiLook> live = new HashSet<TengaiLook>();
        /// <summary>
        /// Written into the shared fog every frame by SkyDriver; DuskFog above zero also blends the
        /// stage fog colours toward Dusk by that fraction.
        /// </summary>
        public static float FogIntensity = 0.30f, FogOne = 0.9f, DuskFog = 0f;
        /// <summary>
        /// Per-role cache of the normal-smoothed rock mesh and its glow shell; static, so each role
        /// is built once and then shared by every cast.
        /// </summary>
        static readonly Dictionary<string, (Mesh rock, Mesh glow)> meshes
            = new Dictionary<string, (Mesh rock, Mesh glow)>();
        /// <summary>
        /// Largest vertex distance from the origin in each role's smoothed mesh, in unit-diameter
        /// space; BuildMeteor copies it into Meteor.rmax.
        /// </summary>
        static readonly Dictionary<string, float> meshMaxR = new Dictionary<string, float>();

        /// <summary>
        /// Field names read and written by reflection on the fog settings object; indices match
        /// stageFog.
        /// </summary>
        static readonly string[] fogColors = { "fogColorStart", "fogColorMid", "fogColorEnd" };
        /// <summary>
        /// Fog colours captured from the current scene's global volumes, or grey defaults,
        /// refreshed whenever the active scene changes.
        /// </summary>
        static readonly Color[] stageFog = new Color[3];
        public static float ScarBig = 1.45f;
        public static float QuakeDelay = 0.25f;
        /// <summary>
        /// Parallel arrays: shake i fires once when age passes QuakeShakeAt[i], only between the
        /// two impacts, with the matching amplitude and length; bit i of quakeShakes marks it as
        /// done.
        /// </summary>
        public static float[] QuakeShakeAt = { 19.6f, 21.2f, 22.4f };
        public static float[] QuakeShakeAmp = { 0.2f, 0.3f, 0.4f };
        public static float[] QuakeShakeLen = { 0.9f, 0.8f, 0.6f };

        /// <summary>
        /// Property ID written through a MaterialPropertyBlock by Fade and UpdateChunks to set a
        /// per-renderer opacity.
        /// </summary>
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        /// <summary>
        /// Samples per side of every ground grid, giving 40 cells per side; the literal 40 in
        /// GroundRows and Ground is GroundN - 1 and has to change with it.
        /// </summary>
        const int GroundN = 41;

        /// <summary>
        /// Set the first time impact 1 starts the quake sound, so it only starts once per cast.
        /// </summary>
        bool quake;
        int quakeShakes;
        /// <summary>
        /// Smallest measured distance between the two rock surfaces while both fall; starts at
        /// float.MaxValue and is logged at impact 1.
        /// </summary>
        float minGap;
        /// <summary>
        /// Darkness estimate from 0 to 1, computed once when the sky effect starts; it strengthens
        /// rock emission and softens dimming.
        /// </summary>
        float night;
        GameObject root;
        GameObject shadow;
        Material shadowMat;
        float ambient0;
        /// <summary>
        /// Ambient colours captured when the sky effect starts and written back in OnDestroy.
        /// </summary>
        Color amb0, ambSky0, ambEq0, ambGr0;
        bool skyOn;
        /// <summary>
        /// Unit directions from the target back up each fall path; Start sets both to the same
        /// vector, so the meteors share one line and are separated only by distance along it.
        /// </summary>
        Vector3 uA, uB;
        /// <summary>
        /// Slant path lengths from the landing point at age 0 for meteors A and B.
        /// </summary>
        float L0A, L0B;
        /// <summary>
        /// Set once per impact by ImpactNow; once set, Place stops driving that meteor.
        /// </summary>
        bool boom1, boom2;
        bool rumble;
        bool finishLine;
        /// <summary>
        /// Time.time at which Update may spawn the next pair of trailing rocks.
        /// </summary>
        float nextDebris;
        Meteor mA, mB;
        string sceneAtStart;
        static MaterialPropertyBlock mpb;
        TengaiScar scar1, scar2;
        static Texture2D shadowTex;
        static Texture2D craterTex;
        static Texture2D crackTex;
        static Shader spriteShader;
        bool diag1;
        Mesh shadowMesh;
        Vector3[] shadowV;
        float[] shadowRise;
        Color[] shadowC;
        int shadowFrame;
        /// <summary>
        /// Horizontal direction from the camera to the target, fixed the first time UpdateAway
        /// runs; used for the sideways path shift, the sink direction and the solve.
        /// </summary>
        Vector3 fAway;
        bool awaySet;
        /// <summary>
        /// Makes SolveOnce compute the sideways shift only once, so paths never move mid-fall.
        /// </summary>
        bool solved;
        /// <summary>
        /// Previous positions and Time.time used by Track to estimate velocity; lastAt starts at -1
        /// so the first call only records.
        /// </summary>
        Vector3 lastA, lastB;
        float lastAt = -1f;
        /// <summary>
        /// Speed extremes and largest direction deviation per meteor; the minimums start at 1e9 so
        /// the first sample replaces them.
        /// </summary>
        float spMinA = 1e9f, spMaxA, devA;
        float spMinB = 1e9f, spMaxB, devB;
        int nA, nB;
        static Mesh[] closedRocks;
        Vector3 shPrevPos;
        bool shPrev;
        /// <summary>
        /// Handle of the FOV override, needed to remove it at CamOutAt or in OnDestroy.
        /// </summary>
        CameraTargetParams.CameraParamsOverrideHandle camHandle;
        bool camOn;
        /// <summary>
        /// Stops the FOV override from being added again after it has been removed.
        /// </summary>
        bool camOffDone;
        CameraRigController camRig;
        Vector3 lookFrom, lookTo;
        /// <summary>
        /// Time.time when the current tilt blend started; -1 means no blend is running.
        /// </summary>
        float lookStart = -1f;
        float lookLen;
        /// <summary>
        /// 0 before any tilt, 1 once the upward tilt has begun, 2 once the downward tilt has begun.
        /// </summary>
        int lookPhase;
        /// <summary>
        /// Fog effect and post-process volume shared by all instances; EnsureVolume creates them
        /// once and keeps the volume across scene loads.
        /// </summary>
        static PostProcessEffectSettings sharedFog;
        static PostProcessVolume shared;
        /// <summary>
        /// This instance's current sky weight, read by SkyDriver; OnDestroy sets it to 0.
        /// </summary>
        float myW;
        /// <summary>
        /// Scene for which stageFog was last captured.
        /// </summary>
        static string fogScene;
        /// <summary>
        /// Wwise playing IDs of the rumble and quake loops; 0 means nothing to stop.
        /// </summary>
        uint rumbleId;
        uint quakeId;
        static Mesh rockMesh;
        static Texture2D puff;

        /// <summary>
        /// Directional lights enabled when the sky effect started, with their original intensity
        /// and colour for the restore in OnDestroy.
        /// </summary>
        readonly List<(Light light, float intensity, Color color)> lights = new List<(Light light, float intensity, Color color)>();
        /// <summary>
        /// Every camera whose far plane LateUpdate may have raised, with its value at first sight.
        /// </summary>
        readonly List<(Camera cam, float far)> cams = new List<(Camera cam, float far)>();
        readonly List<Chunks> chunks = new List<Chunks>();
        /// <summary>
        /// Short-lived objects from impacts and debris; Unity's overloaded bool makes destroyed
        /// entries count as false, so fx.Count(x =&gt; x) counts only live ones.
        /// </summary>
        readonly List<GameObject> fx = new List<GameObject>();
        /// <summary>
        /// Crater materials fading out: start time, duration and the full colour to fade from.
        /// </summary>
        readonly List<(Material mat, float start, float length, Color color)> fades = new List<(Material mat, float start, float length, Color color)>();
        /// <summary>
        /// Ground sample grids keyed by radius; Update fills the 95 and 130 grids ahead of time so
        /// Boom's crater meshes reuse them.
        /// </summary>
        readonly Dictionary<float, GroundJob> groundJobs = new Dictionary<float, GroundJob>();
        /// <summary>
        /// Meshes Ground built for the shadow and craters; OnDestroy destroys them.
        /// </summary>
        readonly List<Mesh> groundMeshes = new List<Mesh>();
        /// <summary>
        /// Deferred boulder spawns; Update runs at most two per frame so an impact's boulders are
        /// spread over several frames.
        /// </summary>
        readonly Queue<Action> later = new Queue<Action>();

        void Start() {
            Last = this;
            sceneAtStart = SceneManager.GetActiveScene().name;
            root = new GameObject("RMadaraTengaiLook");
            root.transform.SetParent(transform, false);
            // Falls back to forward tilted upward when the actor's approach vector is near zero,
            // so normalising never divides by zero.
            uA = actor.approach.sqrMagnitude > 0.01f ? actor.approach.normalized : (Vector3.forward + Vector3.up * 0.25f).normalized;
            // Clamping y to at least 0.05 keeps the elevation at about 2.9 degrees or more, so the
            // sine used next never approaches zero.
            float elev = Mathf.Asin(Mathf.Clamp(uA.y, 0.05f, 1f)) * Mathf.Rad2Deg;
            uB = uA;
            // Slant length that gives a drop of Height: for example uA.y = 0.5 gives 30 degrees
            // and L0A = 1800 / 0.5 = 3600.
            L0A = Height / Mathf.Sin(elev * Mathf.Deg2Rad);
            // With the defaults, sumRadii = (820 + 900) * 0.5 * 1.1 + 120 = 1066 and halfDiff = 80
            // * 0.5 * 1.1 = 44, so B's centre must stay at least 1022 farther up the shared line
            // than A's.
            float sumRadii = (Diameter + Diameter2) * 0.5f * RockFill + SepMargin;
            float halfDiff = (Diameter2 - Diameter) * 0.5f * RockFill;
            // Fraction of B's path still left when A lands, given linear motion; the floor of 0.05
            // below keeps the division bounded.
            float lateFrac = 1f - TengaiActor.Impact1 / TengaiActor.Impact2;
            // L0B is the largest of 1.2 * L0A, L0A + 1022 and 1022 / lateFrac, so the gap holds
            // both at the start and at A's impact; with L0A = 3600 the first two give 4320 and
            // 4622.
            L0B = Mathf.Max(L0A * 1.2f, Mathf.Max(L0A + sumRadii - halfDiff, (sumRadii - halfDiff) / Mathf.Max(0.05f, lateFrac)));
            // Predicted surface gaps at age 0 and at A's impact, computed only for the log line.
            float gapStart = L0B - L0A + halfDiff - (Diameter + Diameter2) * 0.5f * RockFill;
            float gapImpact = L0B * lateFrac + halfDiff - (Diameter + Diameter2) * 0.5f * RockFill;
            minGap = float.MaxValue;
            Casts++;
            Plugin.Log.LogInfo("RMADARA_TENGAI_SEP cast=" + Casts + " predicted gap-minus-radii t0=" + gapStart.ToString("0")
                + " tImpact1=" + gapImpact.ToString("0") + " L0A=" + L0A.ToString("0") + " L0B=" + L0B.ToString("0"));
            // Fixed seeds make each meteor's chunk layout the same on every cast.
            mA = BuildMeteor("RMeteorA", Diameter, 11);
            mB = BuildMeteor("RMeteorB", Diameter2, 23);
            mB.heat = new Color(1f, 0.32f, 0.2f);
            // The shadow is a ground-hugging mesh textured white and tinted ShadowCol; ShadowPrep
            // then records its vertices so ShadowAlphaNow can reshape its alpha each frame.
            if (ShadowOn) {
                shadowMat = new Material(SpriteShader()) { renderQueue = 2990 };
                shadowMat.mainTexture = Texture2D.whiteTexture;
                shadowMat.color = ShadowCol;
                shadow = Ground("RMadaraTengaiShadow", ShadowMax, shadowMat, ShadowMaxRise, ShadowRiseFade);
                ShadowPrep();
            }
            // Positions both meteors before their first rendered frame so they never show at the
            // origin.
            Place(0f);
            Plugin.Log.LogInfo("RMADARA_TENGAI look start elev=" + elev.ToString("0") + " L0A=" + L0A.ToString("0")
                + " L0B=" + L0B.ToString("0") + " target=" + actor.target);
        }

        /// <summary>
        /// Builds the static caches (textures, meshes, chunk rig) ahead of time so the first cast
        /// does not stall on them.
        /// </summary>
        public static void Warm() {
            if (!crackTex) BuildCraterTex();
            _ = ShadowTex;
            ClosedRock(0);
            TengaiScar.Warm();
            Meshes("RMeteorA");
            Meshes("RMeteorB");
            Destroy(Rigs.Instantiate("RMeteorChunks", null));
            _ = Puff;
        }

        /// <summary>
        /// Returns a copy whose normals are averaged over all vertices sharing a position, so seams
        /// split for UVs shade smoothly; the source mesh is left untouched.
        /// </summary>
        static Mesh SmoothNormals(Mesh src) {
            Mesh mesh = Instantiate(src);
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            // Without one normal per vertex there is nothing to orient against, so plain
            // recalculation is used instead.
            if (normals == null || normals.Length != verts.Length) {
                mesh.RecalculateNormals();
                return mesh;
            }
            var sums = new Dictionary<Vector3Int, Vector3>();
            // Positions are rounded to 1/1000 of a unit, so split vertices closer than that are
            // treated as one point.
            Func<Vector3, Vector3Int> key = p => new Vector3Int(Mathf.RoundToInt(p.x * 1000f), Mathf.RoundToInt(p.y * 1000f), Mathf.RoundToInt(p.z * 1000f));
            int[] tris = mesh.triangles;
            for (int t = 0; t < tris.Length; t += 3) {
                Vector3 p0 = verts[tris[t]];
                Vector3 p1 = verts[tris[t + 1]];
                Vector3 p2 = verts[tris[t + 2]];
                // The cross product is left unnormalised, so larger triangles weigh more in the
                // averaged normal.
                Vector3 face = Vector3.Cross(p1 - p0, p2 - p0);
                for (int k = 0; k < 3; k++) {
                    Vector3Int id = key(verts[tris[t + k]]);
                    sums[id] = (sums.TryGetValue(id, out Vector3 sum) ? sum : Vector3.zero) + face;
                }
            }
            for (int v = 0; v < verts.Length; v++) {
                Vector3 n = (sums.TryGetValue(key(verts[v]), out Vector3 sum) ? sum : normals[v]).normalized;
                // Flips the averaged normal if it points against the original, keeping the mesh's
                // facing.
                normals[v] = Vector3.Dot(n, normals[v]) < 0f ? -n : n;
            }
            mesh.normals = normals;
            return mesh;
        }

        /// <summary>
        /// Builds or returns the cached rock mesh and glow shell for a role; the rig is spawned
        /// only to read its skinned mesh and is destroyed straight away.
        /// </summary>
        static (Mesh rock, Mesh glow) Meshes(string role) {
            if (meshes.TryGetValue(role, out var cached)) return cached;
            GameObject rig = Rigs.Instantiate(role, null);
            Mesh smooth = SmoothNormals(rig.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh);
            Destroy(rig);
            Mesh glow = Instantiate(smooth);
            Vector3[] normals = glow.normals;
            Vector3[] verts = glow.vertices;
            Color[] colors = new Color[verts.Length];
            for (int i = 0; i < verts.Length; i++) {
                // Weights the vertices whose normals face local -Z, which Drive turns toward the
                // target; a normal straight back gives (1 - 0.1) / 0.8 clamped to 1, so w = 1, and
                // a sideways normal gives w = 0.
                float back = Mathf.Clamp01((Vector3.Dot(normals[i], Vector3.back) - 0.1f) / 0.8f);
                float w = back * back;
                // Colour runs from orange at w = 0 to (1, 1, 0.85) at w = 1, with alpha w, so only
                // the leading face glows.
                colors[i] = new Color(1f, 0.6f + 0.4f * w, 0.25f + 0.6f * w * w, w);
                // Pushes the glow shell 1.2% outward so it sits just outside the rock surface
                // instead of fighting it for depth.
                verts[i] *= 1.012f;
            }
            glow.vertices = verts;
            glow.colors = colors;
            glow.RecalculateBounds();
            float maxR = 0f;
            // Measured on the smoothed mesh in unit-diameter space; a perfect unit sphere would
            // give 0.5.
            foreach (Vector3 v in smooth.vertices) maxR = Mathf.Max(maxR, v.magnitude);
            meshMaxR[role] = maxR;
            Plugin.Log.LogInfo("RMADARA_TENGAI mesh " + role + " maxR=" + maxR.ToString("0.000") + " (unit diameter)");
            var pair = (smooth, glow);
            meshes[role] = pair;
            return pair;
        }

        /// <summary>
        /// Builds one meteor under root: rock, chunk lumps, glow shell, camera-facing halo, smoke,
        /// fire, embers and a cloud ring, all scaled from diameter d.
        /// </summary>
        Meteor BuildMeteor(string role, float d, int seed) {
            Meteor m = new Meteor { d = d };
            // Called first so meshMaxR holds this role's radius before it is read; if the entry is
            // missing, rmax keeps its default of 0.53.
            Meshes(role);
            if (meshMaxR.TryGetValue(role, out float maxR)) m.rmax = maxR;
            m.go = new GameObject("RMadaraMeteor_" + role);
            m.go.transform.SetParent(root.transform, false);
            // Children are authored in unit-diameter space, so this scale makes the rock d wide.
            m.go.transform.localScale = Vector3.one * d;
            var pair = Meshes(role);
            Material baseMat = Rigs.Mat(role == "RMeteorA" ? "Storm_3mdrspl1_meteoa_0.png" : "Storm_3mdrspl1_meteob_0.png");
            m.rockMat = new Material(baseMat);
            m.rockMat.color = RockTint;
            // Value 2 is Unity's back-face culling.
            if (m.rockMat.HasProperty("_Cull")) m.rockMat.SetInt("_Cull", 2);
            // Where the shader supports an emission texture, the rock's own texture is used so
            // Drive's _EmColor lights the same pattern.
            if (m.rockMat.HasProperty("_EmTex")) {
                m.rockMat.SetTexture("_EmTex", baseMat.mainTexture);
                m.rockMat.SetFloat("_EmPower", 1f);
            }
            m.rock = new GameObject("rock");
            m.rock.transform.SetParent(m.go.transform, false);
            m.rock.AddComponent<MeshFilter>().sharedMesh = pair.rock;
            MeshRenderer rockRenderer = m.rock.AddComponent<MeshRenderer>();
            rockRenderer.sharedMaterial = m.rockMat;
            rockRenderer.shadowCastingMode = ShadowCastingMode.Off;
            m.lumps = Rigs.Instantiate("RMeteorChunks", m.go.transform);
            Animation anim = m.lumps.GetComponent<Animation>();
            // The chunk rig's own animation is turned off so the random placement below stays as
            // set.
            if (anim) anim.enabled = false;
            System.Random rng = new System.Random(seed);
            foreach (Transform t in m.lumps.GetComponentsInChildren<Transform>()) {
                if (!t.name.StartsWith("chunk_")) continue;
                // About 45% of chunks are hidden by zero scale; the rest are pushed out up to 9%,
                // scaled 1.04 to 1.20 and turned up to 20 degrees, giving each meteor a lumpy
                // silhouette.
                if (rng.NextDouble() < 0.45) {
                    t.localScale = Vector3.zero;
                } else {
                    t.localPosition *= 1f + (float)rng.NextDouble() * 0.09f;
                    t.localScale = Vector3.one * (1.04f + (float)rng.NextDouble() * 0.16f);
                    t.localRotation = Quaternion.Euler((float)rng.NextDouble() * 20f, (float)rng.NextDouble() * 20f, 0f);
                }
            }
            foreach (SkinnedMeshRenderer smr in m.lumps.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                smr.sharedMaterial = m.rockMat;
                smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 2f);
                smr.shadowCastingMode = ShadowCastingMode.Off;
            }
            m.lumps.SetActive(false);
            // The rock and glow get the same RockFill scale, so the glow shell stays aligned with
            // the rock.
            m.rock.transform.localScale = Vector3.one * RockFill;

            m.glowMat = Fx.Additive(baseMat.mainTexture);
            m.glowMat.EnableKeyword("VERTEXCOLOR");
            m.glowMat.SetFloat("_VertexColorOn", 1f);
            m.glowMat.EnableKeyword("VERTEXALPHA");
            m.glowMat.SetFloat("_VertexAlphaOn", 1f);
            m.glowMat.SetInt("_Cull", 2);
            // Queue 3001 draws the additive glow after the ordinary transparent queue.
            m.glowMat.renderQueue = 3001;
            m.glow = new GameObject("heat");
            m.glow.transform.SetParent(m.go.transform, false);
            m.glow.transform.localScale = Vector3.one * RockFill;
            m.glow.AddComponent<MeshFilter>().sharedMesh = pair.glow;
            MeshRenderer glowRenderer = m.glow.AddComponent<MeshRenderer>();
            glowRenderer.sharedMaterial = m.glowMat;
            glowRenderer.shadowCastingMode = ShadowCastingMode.Off;

            // The halo is parented to root rather than the meteor, so it inherits no scale or
            // tumble; Drive sets its position, rotation and size every frame.
            m.haloMat = Fx.Additive(Fx.Soft);
            m.haloMat.renderQueue = 2995;
            m.halo = Fx.Quad(root.transform, m.haloMat, "corona");

            // World simulation space leaves smoke behind as the rock moves, forming a trail; sizes
            // scale with d.
            m.smoke = Ps(m.go.transform, Fx.AlphaTex(Puff), new Color(0.24f, 0.2f, 0.18f, 0.75f), d * 0.55f, d * 1.1f, 6f, 9f, 0f, 160, ParticleSystemSimulationSpace.World);
            var shape = m.smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.42f;
            var emission = m.smoke.emission;
            emission.rateOverTime = 9f;
            Size(m.smoke, 1f, 2.2f);
            Grad(m.smoke, new[] { (0f, 0f), (0.12f, 0.8f), (0.6f, 0.5f), (1f, 0f) });

            m.fire = Ps(m.go.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.5f, 0.15f, 1f), d * 0.2f, d * 0.45f, 0.9f, 1.6f, 0f, 120, ParticleSystemSimulationSpace.World);
            shape = m.fire.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.5f;
            shape.rotation = new Vector3(180f, 0f, 0f);
            emission = m.fire.emission;
            emission.rateOverTime = 30f;
            Size(m.fire, 1f, 0.3f);
            Grad(m.fire, new[] { (0f, 0f), (0.1f, 0.9f), (0.5f, 0.5f), (1f, 0f) });

            // Embers start with zero emission; Drive turns them on after age 9 and Boom fires a
            // burst from them at impact.
            m.embers = Ps(m.go.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.62f, 0.25f, 1f), 6f, 16f, 3f, 5f, 40f, 160, ParticleSystemSimulationSpace.World);
            shape = m.embers.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;
            var main = m.embers.main;
            main.gravityModifier = 2f;
            emission = m.embers.emission;
            emission.rateOverTime = 0f;
            Grad(m.embers, new[] { (0f, 1f), (0.7f, 0.8f), (1f, 0f) });

            m.ring = new GameObject("cloudring");
            m.ring.transform.SetParent(m.go.transform, false);
            // The ring simulates in local space so its puffs turn with the spin Drive applies,
            // staying a ring around the rock.
            ParticleSystem ringPs = Ps(m.ring.transform, Fx.AlphaTex(Puff), new Color(0.3f, 0.24f, 0.22f, 0.7f), d * 0.5f, d * 0.9f, 30f, 30f, 0f, 30, ParticleSystemSimulationSpace.Local);
            shape = ringPs.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.05f;
            shape.radiusThickness = 0.25f;
            Grad(ringPs, new[] { (0f, 1f), (1f, 1f) });

            // Fades smoke and fire particles as they near the camera, so flying past or through a
            // trail does not fill the screen.
            m.smoke.gameObject.AddComponent<NearFade>().Set(m.smoke, 0.75f, 250f);
            m.fire.gameObject.AddComponent<NearFade>().Set(m.fire, 1f, 250f);
            m.go.SetActive(true);
            return m;
        }

        /// <summary>
        /// Creates a looping system with zero emission under parent; callers must set a rate or
        /// call Emit to get particles. It is stopped and cleared before configuring because Unity
        /// rejects some main-module changes, such as duration, while a system is playing.
        /// </summary>
        internal static ParticleSystem Ps(Transform parent, Material mat, Color c, float s0, float s1, float l0, float l1, float speed, int max, ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.World) {
            GameObject go = new GameObject("ps");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(l0, l1);
            main.startSize = new ParticleSystem.MinMaxCurve(s0, s1);
            main.startSpeed = speed;
            main.startColor = c;
            main.maxParticles = max;
            main.simulationSpace = space;
            // Shape scaling lets the transform scale the emitter shape (for example the meteor's
            // scale of d) without scaling particle sizes.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Random start rotation in radians, about one full turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            // Caps particles at three screen heights; Boom lowers it for its big systems.
            renderer.maxParticleSize = 3f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The named form: start sizes from start to sizeTo, one lifetime, rate particles per
        /// second, and burst particles emitted at once.
        /// </summary>
        internal static ParticleSystem Ps(Transform parent, Material mat, Color c, float start, float sizeTo, float life, float rate, float burst, int cap) {
            ParticleSystem ps = Ps(parent, mat, c, start, sizeTo, life, life, 0f, cap, ParticleSystemSimulationSpace.World);
            var emission = ps.emission;
            emission.rateOverTime = rate;
            if (burst > 0f) ps.Emit((int)burst);
            return ps;
        }

        /// <summary>
        /// Size multiplier runs linearly from a at birth to b at death.
        /// </summary>
        internal static void Size(ParticleSystem ps, float a, float b) {
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, a, 1f, b));
        }

        /// <summary>
        /// Colour stays white so startColor shows through; each key is (life fraction, alpha), so
        /// (0, 0) then (0.12, 0.8) fades a particle in over its first 12% of life.
        /// </summary>
        internal static void Grad(ParticleSystem ps, params (float, float)[] keys) {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                keys.Select(k => new GradientAlphaKey(k.Item2, k.Item1)).ToArray());
            col.color = g;
        }

        /// <summary>
        /// Scar 1 uses scale 1 and radius 95, scar 2 ScarBig and 130, the same radii as the
        /// pre-sampled ground jobs and Boom's craters.
        /// </summary>
        TengaiScar PrepareScar(int no, Meteor m) {
            Camera cam = Fx.Cam();
            Vector3 target = actor.target;
            // Horizontal direction from the target toward the camera, or back along the approach
            // when there is no camera.
            Vector3 toCam = cam ? Vector3.ProjectOnPlane(cam.transform.position - target, Vector3.up).normalized : -uA;
            return TengaiScar.Prepare(target, no, no == 1 ? 1f : ScarBig, no == 1 ? 95f : 130f, toCam, m != null ? m.rockMat : null);
        }

        /// <summary>
        /// Returns the grid for radius R, creating empty buffers on first use; keys are exact
        /// floats, so callers must pass identical values to share a grid.
        /// </summary>
        GroundJob Job(float R) {
            if (!groundJobs.TryGetValue(R, out GroundJob job)) {
                job = new GroundJob { R = R, v = new Vector3[GroundN * GroundN], ok = new bool[GroundN * GroundN], uv = new Vector2[GroundN * GroundN] };
                groundJobs[R] = job;
            }
            return job;
        }

        /// <summary>
        /// Samples up to rows more grid rows, resuming at job.row, so a grid can be filled over
        /// several frames.
        /// </summary>
        void GroundRows(GroundJob job, int rows) {
            Vector3 target = actor.target;
            float R = job.R;
            int done = 0;
            while (done < rows && job.row < GroundN) {
                for (int col = 0; col < GroundN; col++) {
                    int row = job.row;
                    // Maps column 0..40 to -1..1; with R = 95 the samples are 4.75 units apart.
                    float x = col / 40f * 2f - 1f;
                    float z = row / 40f * 2f - 1f;
                    Vector3 probe = target + new Vector3(x * R, 0f, z * R);
                    float y = target.y;
                    bool found = false;
                    // Casts down from 40 units above over 120 units against world geometry,
                    // ignoring triggers.
                    foreach (RaycastHit hit in Physics.RaycastAll(probe + Vector3.up * 40f, Vector3.down, 120f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        // Among the hits that pass TengaiScar.Visible, keeps the one whose height
                        // is closest to the target's, so a bridge or overhang far above or below
                        // is not chosen.
                        if (TengaiScar.Visible(hit.collider) && (!found || Mathf.Abs(hit.point.y - target.y) < Mathf.Abs(y - target.y))) {
                            y = hit.point.y;
                            found = true;
                        }
                    }
                    int idx = row * GroundN + col;
                    // Stored relative to the target and lifted 0.7 units so meshes built on it sit
                    // just above the ground.
                    job.v[idx] = new Vector3(x * R, y - target.y + 0.7f, z * R);
                    job.uv[idx] = new Vector2((x + 1f) * 0.5f, (z + 1f) * 0.5f);
                    // Samples with no usable hit keep the target's height and are flagged, so
                    // Ground can leave out their cells.
                    job.ok[idx] = found;
                }
                done++;
                job.row++;
            }
        }

        /// <summary>
        /// Builds a ground-hugging mesh of radius R centred on the target from the sampled grid,
        /// finishing the sampling at once if Update has not.
        /// </summary>
        GameObject Ground(string name, float R, Material mat, float maxRise = 1e9f, float riseFade = 0f) {
            GroundJob job = Job(R);
            if (!job.Done) GroundRows(job, GroundN);
            Vector3[] verts = job.v;
            bool[] ok = job.ok;
            Vector2[] uv = job.uv;
            List<int> tris = new List<int>();
            Vector3 target = actor.target;
            float cell = 2f * R / 40f;
            for (int row = 0; row < 40; row++) {
                for (int col = 0; col < 40; col++) {
                    int k = row * GroundN + col;
                    float lo = 1e9f, hi = -1e9f;
                    bool all = true;
                    foreach (int q in new[] { k, k + 1, k + GroundN, k + GroundN + 1 }) {
                        lo = Mathf.Min(lo, verts[q].y);
                        hi = Mathf.Max(hi, verts[q].y);
                        all &= ok[q];
                    }
                    // A cell is kept only when all four corners hit ground, their height spread is
                    // under 0.8 of a cell (3.8 units at R = 95) and the highest corner is below
                    // maxRise, so steep drops and walls are skipped.
                    if (all && hi - lo < cell * 0.8f && hi < maxRise)
                        tris.AddRange(new[] { k, k + GroundN, k + 1, k + 1, k + GroundN, k + GroundN + 1 });
                }
            }
            Mesh mesh = new Mesh { name = name };
            groundMeshes.Add(mesh);
            mesh.vertices = verts;
            mesh.uv = uv;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Vertex alpha is 1 up to 3 units of height offset and then falls to 0 over riseFade;
            // with riseFade 7, a vertex 6.5 units off gets 0.5.
            if (riseFade > 0f) {
                Color[] colors = new Color[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                    colors[i] = new Color(1f, 1f, 1f, 1f - Mathf.Clamp01((Mathf.Abs(verts[i].y) - 3f) / riseFade));
                mesh.colors = colors;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            // The vertices are relative to the target, so the object sits exactly on it.
            go.transform.position = target;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Uses the default shader of a throwaway SpriteRenderer, falling back to the Fx.AlphaTex
        /// shader when none is found; the result is cached for later calls.
        /// </summary>
        static Shader SpriteShader() {
            if (spriteShader) return spriteShader;
            try {
                GameObject probe = new GameObject("RMadaraSpriteProbe");
                SpriteRenderer sr = probe.AddComponent<SpriteRenderer>();
                spriteShader = sr.sharedMaterial ? sr.sharedMaterial.shader : null;
                Destroy(probe);
            } catch (Exception e) {
                Plugin.Log.LogWarning("RMADARA sprite shader probe failed: " + e.Message);
            }
            if (!spriteShader) {
                spriteShader = Fx.AlphaTex(Texture2D.whiteTexture).shader;
                Plugin.Log.LogWarning("RMADARA shadow falls back to Cloud Remap");
            } else {
                Plugin.Log.LogInfo("RMADARA shadow shader=" + spriteShader.name);
            }
            return spriteShader;
        }

        /// <summary>
        /// 128-pixel disc: alpha stays 1 out to 62% of the radius, then falls smoothly to 0 at the
        /// edge.
        /// </summary>
        static Texture2D ShadowTex {
            get {
                if (!shadowTex)
                    shadowTex = Radial(128, r => 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.62f) / 0.38f)));
                return shadowTex;
            }
        }

        /// <summary>
        /// Builds an n-by-n white texture whose alpha is f of the distance from the centre, scaled
        /// so the edge midpoints are 1; corners beyond 1 get alpha 0.
        /// </summary>
        static Texture2D Radial(int n, Func<float, float> f) {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color[] px = new Color[n * n];
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++) {
                for (int x = 0; x < n; x++) {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;
                    px[y * n + x] = new Color(1f, 1f, 1f, r > 1f ? 0f : f(r));
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        static void BuildCraterTex() {
            // Crater disc: alpha 0.9 out to 35% of the radius, then a smooth falloff to 0 at the
            // edge.
            craterTex = Radial(256, r => 0.9f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.35f) / 0.65f))));
            crackTex = new Texture2D(512, 512, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            float[] ink = new float[512 * 512];
            // Fixed seed, so the crack pattern comes out the same on every build.
            System.Random rng = new System.Random(GroundN);
            // Random-walks a crack from p one pixel per step, stamping a tapering stroke into ink
            // and sometimes branching.
            void Line(Vector2 p, float ang, float len, float w, int depth) {
                float step = 1f;
                float run = 0f;
                while (run < len) {
                    // Most steps turn by at most plus or minus 0.11 radians; about 3% turn by up
                    // to plus or minus 0.7 for sharp kinks.
                    ang += ((float)rng.NextDouble() - 0.5f) * (rng.NextDouble() < 0.03 ? 1.4f : 0.22f);
                    p += new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * step;
                    // Width tapers toward the tip with exponent 0.75, with Perlin noise varying it
                    // between 75% and 125%.
                    float width = w * Mathf.Pow(1f - run / len, 0.75f) * (0.75f + 0.5f * Mathf.PerlinNoise(run * 0.04f, w * 7f));
                    float strength = 0.45f + 0.55f * Mathf.PerlinNoise(run * 0.025f + w * 3f, depth * 5.3f);
                    for (int dy = -3; dy <= 3; dy++) {
                        for (int dx = -3; dx <= 3; dx++) {
                            int x = (int)p.x + dx;
                            int y = (int)p.y + dy;
                            if (x >= 0 && y >= 0 && x < 512 && y < 512) {
                                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                                // Each pixel within a 7-by-7 stamp gets width minus its distance,
                                // so strokes wider than about 3 pixels are cut off by the stamp
                                // size.
                                float v = Mathf.Clamp01(width - dist) * strength;
                                // Keeps the maximum rather than adding, so crossing cracks do not
                                // darken where they overlap.
                                if (v > ink[y * 512 + x]) ink[y * 512 + x] = v;
                            }
                        }
                    }
                    // Branches up to depth 3, with a chance per step of 1.7% on main lines and
                    // 1.2% deeper; a branch turns 0.5 to 1.1 radians to one side, runs 35 to 70%
                    // of the remaining length and is 0.65 as wide.
                    if (depth < 3 && rng.NextDouble() < (depth == 0 ? 0.017 : 0.012)) {
                        Line(p, ang + (rng.NextDouble() < 0.5 ? 1f : -1f) * (0.5f + (float)rng.NextDouble() * 0.6f),
                            (len - run) * (0.35f + (float)rng.NextDouble() * 0.35f), width * 0.65f, depth + 1);
                    }
                    run += step;
                }
            }
            // Twenty roughly evenly spaced main cracks start 14 to 34 pixels from the centre and
            // run outward 72 to 256 pixels.
            for (int i = 0; i < 20; i++) {
                float ang = i / 20f * 6.283f + (float)rng.NextDouble() * 0.25f;
                Line(new Vector2(256f, 256f) + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (14f + (float)rng.NextDouble() * 20f),
                    ang, 512f * (0.14f + (float)rng.NextDouble() * 0.36f), 1.4f + (float)rng.NextDouble() * 2.8f, 0);
            }
            Color[] px = new Color[512 * 512];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, ink[i]);
            crackTex.SetPixels(px);
            crackTex.Apply(true);
        }

        /// <summary>
        /// Clamped smoothstep: Smooth01(0.25) = 0.15625, Smooth01(0.5) = 0.5, and 0 or 1 outside the 0..1 range.
        /// </summary>
        static float Smooth01(float x) {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Distance still to travel along a path of length L0 landing at age land; with Approach 1
        /// it is linear, so age = land / 2 leaves L0 / 2 and age at or past land leaves 0.
        /// </summary>
        static float Remaining(float age, float land, float L0) {
            float t = Mathf.Clamp01(age / land);
            return L0 * (1f - Mathf.Pow(t, Approach));
        }

        /// <summary>
        /// Builds a one-line summary of a meteor's parts for the log: which renderers and meshes
        /// exist and how many chunks are visible.
        /// </summary>
        static string Diag(Meteor m) {
            if (m == null || !m.go) return "none";
            MeshFilter rockFilter = m.rock ? m.rock.GetComponent<MeshFilter>() : null;
            MeshRenderer rockRenderer = m.rock ? m.rock.GetComponent<MeshRenderer>() : null;
            MeshFilter glowFilter = m.glow ? m.glow.GetComponent<MeshFilter>() : null;
            int shown = 0, total = 0;
            if (m.lumps) {
                foreach (Transform t in m.lumps.GetComponentsInChildren<Transform>(true)) {
                    if (!t.name.StartsWith("chunk_")) continue;
                    total++;
                    if (t.localScale.sqrMagnitude > 1e-6f) shown++;
                }
            }
            SkinnedMeshRenderer[] smrs = m.lumps ? m.lumps.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            return "rockActive=" + (m.rock && m.rock.activeInHierarchy)
                + " rockMesh=" + (!rockFilter || !rockFilter.sharedMesh ? "NULL" : rockFilter.sharedMesh.name + "/" + rockFilter.sharedMesh.vertexCount)
                + " rockRenderer=" + (rockRenderer && rockRenderer.enabled)
                + " rockMat=" + (rockRenderer && rockRenderer.sharedMaterial ? rockRenderer.sharedMaterial.name : "NULL")
                + " glowMesh=" + (!glowFilter || !glowFilter.sharedMesh ? "NULL" : glowFilter.sharedMesh.vertexCount.ToString())
                + " lumps=" + shown + "/" + total
                + " lumpSMR=" + smrs.Length
                + " lumpMesh=" + (smrs.Length == 0 || !smrs[0].sharedMesh ? "NULL" : smrs[0].sharedMesh.vertexCount.ToString())
                + " scale=" + m.go.transform.lossyScale.x.ToString("0");
        }

        /// <summary>
        /// Sets _Fade on every non-particle renderer under o whose material has that property,
        /// through one shared property block.
        /// </summary>
        static void Fade(GameObject o, float a) {
            if (!o) return;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.SetFloat(FadeId, Mathf.Clamp01(a));
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>()) {
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial && r.sharedMaterial.HasProperty("_Fade"))
                    r.SetPropertyBlock(mpb);
            }
        }

        /// <summary>
        /// Positions and shades one falling meteor for the given age; appear is when it starts to
        /// show and spin scales and signs its tumble.
        /// </summary>
        void Drive(Meteor m, Vector3 u, float L0, float land, float age, float appear, float spin) {
            if (m == null || !m.go || !m.go.activeSelf) return;
            Vector3 target = actor.target;
            float left = Remaining(age, land, L0);
            // Adds half the diameter so that at landing the rock's centre sits half a diameter
            // above the target along u, offset sideways by the solved shift.
            Vector3 pos = target + fAway * m.shift + u * (left + m.d * 0.5f);
            m.go.transform.position = pos;
            // LookRotation(u) points local +Z back up the path, so the glow weighted toward -Z
            // faces the target.
            m.go.transform.rotation = Quaternion.LookRotation(u) * Quaternion.AngleAxis(age * Tumble * spin, TumbleAxis);
            // Ramps from 0 to 1 over the 2.5 seconds after appear.
            float appearW = Smooth01((age - appear) / 2.5f);
            Camera cam = Fx.Cam();
            float camDist = cam ? Vector3.Distance(cam.transform.position, pos) : left;
            // Haze is 0 within 1200 units of the camera and 1 beyond 5000.
            float haze = Mathf.Clamp01((camDist - 1200f) / 3800f);
            // Heat starts at 35% of the appear ramp and reaches full at 80% of the landing time.
            float heat = appearW * (0.35f + 0.65f * Smooth01(age / (land * 0.8f)));
            float surfDist = camDist - m.d * 0.5f;
            // farW rises over 60..960 units from the rock surface to the camera, and nearW over
            // 25..135, so glow and halo thin out and vanish as the camera gets close.
            float farW = Mathf.Clamp01((surfDist - 60f) / 900f);
            float nearW = Mathf.Clamp01((surfDist - 25f) / 110f);
            bool isB = m == mB;
            // Only meteor B fades its rock in; A is opaque from age 0.
            float rockAlpha = isB ? appearW : 1f;
            Fade(m.rock, rockAlpha);
            Fade(m.lumps, rockAlpha);
            float reveal = isB ? Smooth01((age - (TengaiActor.Impact1 + RevealAt)) / RevealOver) : 0f;
            // Meteor B stays at 10% presence until its reveal, then rises to full; heat is never
            // below presence, so B glows at full strength once revealed.
            float presence = isB ? 0.1f + 0.9f * reveal : 1f;
            if (isB) heat = Mathf.Max(heat * presence, presence);
            m.rockMat.color = Color.Lerp(RockTint, Haze, haze * 0.75f);
            if (m.rockMat.HasProperty("_EmColor")) {
                // Emission blends a dark rock tone toward a hazy one with distance, up to 2.6
                // times brighter at full night, plus the heat colour by heat and reveal.
                m.rockMat.SetColor("_EmColor", Color.Lerp(new Color(0.17f, 0.11f, 0.085f), new Color(0.38f, 0.35f, 0.4f), haze) * appearW * (1f + 1.6f * night)
                    + m.heat * (0.1f * heat + 0.5f * reveal));
            }
            // Meteor A's glow shell fades in from 3.5 to 1 second before landing; with land = 10
            // it starts at 6.5 and is full at 9.
            float glowIn = m == mA ? Smooth01((age - (land - 3.5f)) / 2.5f) : 1f;
            m.glowMat.SetColor("_TintColor", new Color(m.heat.r, m.heat.g, m.heat.b,
                glowIn * Mathf.Clamp01(0.42f * (1f + 1.1f * reveal) * Mathf.Clamp01(heat * (1f - haze * 0.5f)) * (0.35f + 0.65f * farW) * nearW)));
            if (cam) {
                // Set 0.35 diameters beyond the rock as seen from the camera, so the corona draws
                // behind it; it faces the camera and pulses between 1.4 and 1.7 diameters.
                m.halo.transform.position = pos + (pos - cam.transform.position).normalized * m.d * 0.35f;
                m.halo.transform.rotation = cam.transform.rotation;
                m.halo.transform.localScale = Vector3.one * m.d * (1.55f + 0.15f * Mathf.Sin(age * 3f));
            }
            m.haloMat.SetColor("_TintColor", new Color(m.heat.r, m.heat.g * 0.9f, m.heat.b, 0.3f * presence * (0.4f + 0.6f * heat) * (1f - haze * 0.6f) * farW));
            var emission = m.smoke.emission;
            emission.rateOverTime = appearW * 9f * farW * presence;
            emission = m.fire.emission;
            // The fire system is kept at zero rate here, so it emits nothing while falling.
            emission.rateOverTime = 0f;
            emission = m.embers.emission;
            // Embers only stream from age 9 onward.
            emission.rateOverTime = age > 9f ? 25f : 0f;
            m.ring.transform.localRotation = Quaternion.AngleAxis(age * 6f, Vector3.forward);
            Fade(m.ring, appearW);
            foreach (ParticleSystemRenderer pr in m.ring.GetComponentsInChildren<ParticleSystemRenderer>()) {
                Material mat = pr.sharedMaterial;
                // The ring's alpha follows the appear ramp and fades out over the last 2 seconds
                // before landing.
                if (mat) mat.SetColor("_TintColor", new Color(0.3f, 0.24f, 0.22f, 0.7f * appearW * (1f - Smooth01((age - land + 2f) / 2f))));
            }
        }

        /// <summary>
        /// Updates both meteors and the shadow for an age; UpdateAway runs first because the solve
        /// and Drive read fAway.
        /// </summary>
        void Place(float age) {
            UpdateAway();
            if (!boom1) {
                // Clear runs before Drive so the one-time sideways shift is in place before the
                // first position is written.
                Clear(mA, uA, L0A, TengaiActor.Impact1, age);
                Drive(mA, uA, L0A, TengaiActor.Impact1, age, 0f, 1f);
            }
            if (!boom2) {
                Clear(mB, uB, L0B, TengaiActor.Impact2, age);
                Drive(mB, uB, L0B, TengaiActor.Impact2, age, 4f, -1.3f);
            }
            if (!boom1 && !boom2 && mA != null && mB != null && mA.go && mB.go) {
                // Centre distance minus both visible radii; a negative value would mean the rocks
                // overlap.
                float gap = Vector3.Distance(mA.go.transform.position, mB.go.transform.position) - (mA.d * mA.rmax + mB.d * mB.rmax) * RockFill;
                if (gap < minGap) minGap = gap;
            }
            float grow = Smooth01((age - 1f) / 13f);
            float rad = Mathf.Lerp(ShadowMin, ShadowMax, grow);
            // After impact 2 the shadow fades out over 3 seconds; before that its alpha grows from
            // 0.15 with the radius.
            float alpha = boom2 ? Mathf.Lerp(ShadowAlpha, 0f, Smooth01((age - TengaiActor.Impact2) / 3f)) : Mathf.Lerp(0.15f, ShadowAlpha, grow);
            ShadowAlphaNow(rad, alpha);
        }

        /// <summary>
        /// Records the shadow mesh's vertices and their rise alpha so ShadowAlphaNow can rebuild
        /// colours without touching the mesh geometry.
        /// </summary>
        void ShadowPrep() {
            MeshFilter filter = shadow ? shadow.GetComponent<MeshFilter>() : null;
            shadowMesh = filter ? filter.sharedMesh : null;
            if (!shadowMesh) return;
            shadowV = shadowMesh.vertices;
            Color[] colors = shadowMesh.colors;
            shadowRise = new float[shadowV.Length];
            for (int i = 0; i < shadowV.Length; i++)
                shadowRise[i] = colors != null && colors.Length == shadowV.Length ? colors[i].a : 1f;
            shadowC = new Color[shadowV.Length];
        }

        void ShadowAlphaNow(float rad, float alpha) {
            // Runs at most every other frame, as rewriting the colour array is the costly part.
            if (!shadowMesh || Time.frameCount - shadowFrame < 2) return;
            shadowFrame = Time.frameCount;
            for (int i = 0; i < shadowV.Length; i++) {
                // Horizontal distance over the current radius, with the radius floored at 1; the
                // profile matches ShadowTex, full out to 62% then a smooth edge.
                float r = new Vector2(shadowV[i].x, shadowV[i].z).magnitude / Mathf.Max(1f, rad);
                float w = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.62f) / 0.38f));
                // Multiplies by the rise alpha so the shadow still fades on slopes.
                shadowC[i] = new Color(1f, 1f, 1f, alpha * w * shadowRise[i]);
            }
            shadowMesh.colors = shadowC;
        }

        void Update() {
            if (!actor) return;
            // Adds the time since the last fixed step, capped at one fixed step, so positions move
            // smoothly between fixed updates.
            float age = actor.Age + Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);
            // Order matters: Place moves the rocks before Track measures them and before the hide,
            // sink and hand-off checks read them.
            Place(age);
            Track(age);
            Sky(age);
            CameraAssist(age);
            TraceShake(age);
            // Prepares each scar ScarLead seconds before its impact, only if that impact has not
            // happened and no scar exists yet.
            if (!boom1 && !scar1 && age >= TengaiActor.Impact1 - ScarLead) scar1 = PrepareScar(1, mA);
            if (!boom2 && !scar2 && age >= TengaiActor.Impact2 - ScarLead) scar2 = PrepareScar(2, mB);
            // From age 3, samples the near grid first and the far one only once the near one is
            // done, a few rows per frame, so Boom's crater mesh finds its grid ready.
            if (age >= 3f) {
                if (!boom1) {
                    GroundJob near = Job(95f);
                    if (!near.Done) GroundRows(near, GroundRowsPerFrame);
                }
                if (!boom2) {
                    GroundJob far = Job(130f);
                    if (!far.Done && Job(95f).Done) GroundRows(far, GroundRowsPerFrame);
                }
            }
            // The rumble loop starts at age 2.5; Boom stops it at impact 1.
            if (!rumble && age >= 2.5f) {
                rumble = true;
                rumbleId = GlobalSound("Tengai_Rumble");
            }
            // The voice line plays once at age 13, only while the owner's body is alive.
            if (!finishLine && age >= 13f) {
                finishLine = true;
                CharacterBody body = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
                if (body && body.healthComponent.alive) Snd.Voice(body, "TengaiFinish", 2f, false);
            }
            // Between age 12 and impact 2 a pair of rocks drops every 0.45 s, then every 0.22 s
            // from age 16, from A before impact 1 and from B after.
            if (age >= 12f && age < TengaiActor.Impact2 && Time.time >= nextDebris) {
                nextDebris = Time.time + (age < 16f ? 0.45f : 0.22f);
                Debris(age < TengaiActor.Impact1 ? mA : mB);
            }
            if (!diag1 && age >= 8f) {
                diag1 = true;
                Plugin.Log.LogInfo("RMADARA_TENGAI_DIAG cast=" + Casts + " A[" + Diag(mA) + "] B[" + Diag(mB) + "]");
            }
            HideIfCamInside(mA, boom1);
            HideIfCamInside(mB, boom2);
            Sink(mA);
            Sink(mB);
            HandOff(mA);
            HandOff(mB);
            // Each quake shake fires once, only after impact 1 and before impact 2; its bit in
            // quakeShakes keeps it from repeating.
            for (int i = 0; i < QuakeShakeAt.Length; i++) {
                if ((quakeShakes & 1 << i) == 0 && boom1 && !boom2 && age >= QuakeShakeAt[i]) {
                    quakeShakes |= 1 << i;
                    ShakeEmitter.CreateSimpleShakeEmitter(actor.target, new Wave { amplitude = QuakeShakeAmp[i], frequency = 9f }, QuakeShakeLen[i], 1500f, false);
                }
            }
            UpdateChunks();
            UpdateFades();
            // Runs at most two deferred boulder spawns per frame.
            for (int i = 0; i < 2 && later.Count > 0; i++) later.Dequeue()();
            LastInfo = "age=" + age.ToString("0.0")
                + " A=" + (mA != null && mA.go && mA.go.activeSelf ? (mA.go.transform.position - actor.target).magnitude.ToString("0") : "-")
                + " B=" + (mB != null && mB.go && mB.go.activeSelf ? (mB.go.transform.position - actor.target).magnitude.ToString("0") : "-")
                + " sky=" + (shared ? shared.weight.ToString("0.00") : "-")
                + " chunks=" + chunks.Count
                + " fx=" + fx.Count(x => x)
                + " cam=" + camOn
                + " camPitch=" + (camRig && camRig.sceneCam ? (Mathf.Asin(Mathf.Clamp(camRig.sceneCam.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0.0") : "-")
                + " lookPhase=" + lookPhase;
        }

        /// <summary>
        /// True when the camera is within the meteor's visible radius plus clear of its centre;
        /// false when there is no camera or meteor.
        /// </summary>
        bool CamInside(Meteor m, float clear) {
            Camera cam = Fx.Cam();
            if (m == null || !m.go || !cam) return false;
            return Vector3.Distance(cam.transform.position, m.go.transform.position) < m.d * RockFill * m.rmax + clear;
        }

        /// <summary>
        /// Computes the camera-to-target direction but stores only the first result, so later
        /// camera moves do not swing the paths.
        /// </summary>
        void UpdateAway() {
            Camera cam = Fx.Cam();
            Vector3 away = cam ? Vector3.ProjectOnPlane(actor.target - cam.transform.position, Vector3.up) : Vector3.zero;
            // Within 2 horizontal units of the target, or with no camera, falls back to the
            // approach direction flattened; if uA is straight up that is zero and stays zero after
            // Normalize.
            if (away.sqrMagnitude < 4f) away = new Vector3(uA.x, 0f, uA.z);
            away.Normalize();
            if (awaySet) return;
            fAway = away;
            awaySet = true;
        }

        /// <summary>
        /// Distance from p to the segment from a to b; the floor on the squared length keeps a
        /// zero-length segment from dividing by zero.
        /// </summary>
        static float SegDist(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Finds the smallest sideways shift along fAway that keeps the camera CamClear beyond each
        /// meteor's surface over its whole path, then applies the larger of the two to both.
        /// </summary>
        void SolveOnce(float age) {
            if (solved) return;
            Camera cam = Fx.Cam();
            if (!cam || mA == null || mB == null || !mA.go || !mB.go) return;
            solved = true;
            Vector3 camPos = cam.transform.position;
            float shift = 0f;
            foreach (var (m, u, L0) in new[] { (mA, uA, L0A), (mB, uB, L0B) }) {
                // With rmax 0.53, meteor A needs 820 * 1.1 * 0.53 + 60, about 538 units of
                // clearance.
                float clear = m.d * RockFill * m.rmax + CamClear;
                // If no tested shift clears the camera, ShiftMax is used.
                float need = ShiftMax;
                for (float s = 0f; s <= ShiftMax; s += ShiftStep) {
                    Vector3 end = actor.target + fAway * s + u * (m.d * 0.5f);
                    if (SegDist(camPos, end + u * L0, end) >= clear) {
                        need = s;
                        break;
                    }
                }
                shift = Mathf.Max(shift, need);
            }
            // Both meteors get the same shift, so they stay on parallel lines and their separation
            // along u is unchanged.
            mA.shift = mB.shift = shift;
            Plugin.Log.LogInfo("RMADARA_TENGAI_SOLVE cast=" + Casts + " shift=" + shift.ToString("0") + " (solved once at age " + age.ToString("0.00") + ", fixed for the whole fall)");
        }

        /// <summary>
        /// Only triggers the one-time solve; Place calls it before each Drive.
        /// </summary>
        void Clear(Meteor m, Vector3 u, float L0, float land, float age) {
            SolveOnce(age);
        }

        /// <summary>
        /// Estimates each falling meteor's speed and its angle away from -u between frames for the
        /// log; measurements are only collected after age 0.3.
        /// </summary>
        void Track(float age) {
            if (mA == null || mB == null || !mA.go || !mB.go) return;
            Vector3 posA = mA.go.transform.position;
            Vector3 posB = mB.go.transform.position;
            float dt = Time.time - lastAt;
            if (lastAt > 0f && dt > 0.0001f) {
                if (!boom1 && mA.go.activeSelf) {
                    Vector3 vel = (posA - lastA) / dt;
                    float speed = vel.magnitude;
                    // Below 1 unit per second the direction is meaningless, so the deviation is
                    // taken as 0.
                    float dev = speed > 1f ? Vector3.Angle(vel, -uA) : 0f;
                    if (age > 0.3f) {
                        spMinA = Mathf.Min(spMinA, speed);
                        spMaxA = Mathf.Max(spMaxA, speed);
                        devA = Mathf.Max(devA, dev);
                        nA++;
                    }
                    if (TrackLog) Plugin.Log.LogInfo("RMADARA_TENGAI_TRACK cast=" + Casts + " A age=" + age.ToString("0.000") + " speed=" + speed.ToString("0.0") + " devDeg=" + dev.ToString("0.00"));
                }
                if (!boom2 && mB.go.activeSelf) {
                    Vector3 vel = (posB - lastB) / dt;
                    float speed = vel.magnitude;
                    float dev = speed > 1f ? Vector3.Angle(vel, -uB) : 0f;
                    if (age > 0.3f) {
                        spMinB = Mathf.Min(spMinB, speed);
                        spMaxB = Mathf.Max(spMaxB, speed);
                        devB = Mathf.Max(devB, dev);
                        nB++;
                    }
                    if (TrackLog) Plugin.Log.LogInfo("RMADARA_TENGAI_TRACK cast=" + Casts + " B age=" + age.ToString("0.000") + " speed=" + speed.ToString("0.0") + " devDeg=" + dev.ToString("0.00"));
                }
            }
            lastA = posA;
            lastB = posB;
            lastAt = Time.time;
        }

        /// <summary>
        /// Log text with the frame count, speed range and largest direction deviation for one
        /// meteor.
        /// </summary>
        string PathSummary(bool isA) {
            if (!isA) return "B frames=" + nB + " speed min/max=" + spMinB.ToString("0.0") + "/" + spMaxB.ToString("0.0") + " maxDirDevDeg=" + devB.ToString("0.00");
            return "A frames=" + nA + " speed min/max=" + spMinA.ToString("0.0") + "/" + spMaxA.ToString("0.0") + " maxDirDevDeg=" + devA.ToString("0.00");
        }

        /// <summary>
        /// Permanently hides a meteor's solid parts once the camera comes within clearance, using
        /// the larger CamClear after impact; its particle systems keep running.
        /// </summary>
        void HideIfCamInside(Meteor m, bool boomed) {
            if (m == null || m.hidden || !m.go || !m.go.activeSelf || !CamInside(m, boomed ? CamClear : PreImpactClear)) return;
            m.hidden = true;
            foreach (GameObject o in new[] { m.rock, m.glow, m.halo, m.lumps }) {
                if (o) o.SetActive(false);
            }
            Plugin.Log.LogInfo("RMADARA_TENGAI hide " + (m == mA ? "A" : "B") + " camera within clearance age=" + actor.Age.ToString("0.00") + " boomed=" + boomed);
        }

        /// <summary>
        /// Moves the rock down and away from the camera, quadratic in time: at t = 0.5 it has gone
        /// a quarter of SinkDist diameters; the rock fades from t = 0.35 and the meteor is
        /// deactivated at t = 1.
        /// </summary>
        void Sink(Meteor m) {
            if (m == null || m.sinkAt < 0f || !m.go || !m.go.activeSelf) return;
            float t = Mathf.Clamp01((Time.time - m.sinkAt) / SinkTime);
            Vector3 dir = (Vector3.down * 0.6f + fAway * 0.8f).normalized;
            m.go.transform.position = m.sinkFrom + dir * m.d * SinkDist * t * t;
            if (m.rockMat.HasProperty("_EmColor"))
                m.rockMat.SetColor("_EmColor", Color.Lerp(new Color(0.5f, 0.18f, 0.06f), new Color(0.05f, 0.03f, 0.02f), t));
            Fade(m.rock, 1f - Smooth01((t - 0.35f) / 0.65f));
            if (t >= 1f) m.go.SetActive(false);
        }

        /// <summary>
        /// Returns one of five cached deformed spheres; the index wraps for any integer, including
        /// negatives, so -1 gives 4.
        /// </summary>
        internal static Mesh ClosedRock(int i) {
            if (closedRocks == null) {
                closedRocks = new Mesh[5];
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Mesh baseMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
                Destroy(sphere);
                for (int k = 0; k < closedRocks.Length; k++) {
                    Mesh mesh = Instantiate(baseMesh);
                    mesh.name = "RMadaraClosedRock" + k;
                    Vector3[] verts = mesh.vertices;
                    // Each variant is squashed differently, flatter in y for lower k.
                    Vector3 squash = new Vector3(1f, 0.55f + 0.1f * k, 0.8f + 0.05f * k);
                    for (int v = 0; v < verts.Length; v++) {
                        Vector3 n = verts[v].normalized;
                        float noise = Mathf.PerlinNoise(n.x * 1.8f + k * 3.1f, n.y * 1.8f + n.z * 1.3f) * 0.55f + Mathf.PerlinNoise(n.z * 4f + k, n.x * 4f - n.y) * 0.18f;
                        // Noise sets the radius, floored at 0.62, so no dent cuts deep into the
                        // rock.
                        float r = Mathf.Max(0.62f, 0.78f + noise * 0.5f);
                        verts[v] = Vector3.Scale(n * 0.5f * r, squash);
                    }
                    mesh.vertices = verts;
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    closedRocks[k] = mesh;
                }
            }
            return closedRocks[(i % closedRocks.Length + closedRocks.Length) % closedRocks.Length];
        }

        /// <summary>
        /// Queues count boulder spawns; index copies the loop variable so each closure keeps its
        /// own value.
        /// </summary>
        void Boulders(Vector3 t, Vector3 toCam, float big, Material mat, int count) {
            for (int i = 0; i < count; i++) {
                int index = i;
                later.Enqueue(() => Boulder(t, toCam, big, mat, index));
            }
        }

        /// <summary>
        /// Spawns one physics boulder beside impact point t, thrown mostly away from the camera;
        /// big scales its size, distance and speed.
        /// </summary>
        void Boulder(Vector3 t, Vector3 toCam, float big, Material mat, int i) {
            GameObject go = new GameObject("RMadaraTengaiBoulder");
            go.layer = LayerIndex.debris.intVal;
            Vector3 side = Vector3.Cross(Vector3.up, toCam).normalized;
            // Mixes 0.2 to 1 of the away-from-camera direction with up to a full unit sideways,
            // then normalises.
            Vector3 dir = (-toCam * UnityEngine.Random.Range(0.2f, 1f) + side * UnityEngine.Random.Range(-1f, 1f)).normalized;
            float size = UnityEngine.Random.Range(4f, 11f) * Mathf.Sqrt(big);
            // Placed 15 to 45 units out, times big, and lifted by 0.6 of its size plus 2 so it
            // starts above ground.
            go.transform.position = t + dir * UnityEngine.Random.Range(15f, 45f) * big + Vector3.up * (size * 0.6f + 2f);
            go.transform.rotation = UnityEngine.Random.rotation;
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = ClosedRock(i);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            go.AddComponent<SphereCollider>().radius = 0.38f;
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.mass = 400f;
            body.velocity = dir * UnityEngine.Random.Range(14f, 34f) * big + Vector3.up * UnityEngine.Random.Range(28f, 52f) * Mathf.Sqrt(big);
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.5f;
            // Only the first four boulders of a batch get a fire trail, which is removed after 3.5
            // seconds.
            if (i < 4) {
                ParticleSystem trail = Ps(go.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.5f, 0.15f, 1f), size * 0.5f, size * 0.9f, 0.4f, 0.8f, 0f, 30, ParticleSystemSimulationSpace.World);
                var emission = trail.emission;
                emission.rateOverTime = 20f;
                Grad(trail, new[] { (0f, 0.7f), (1f, 0f) });
                Destroy(trail.gameObject, 3.5f);
            }
            // Not parented to root, so a boulder survives OnDestroy; BoulderLife removes it after
            // 20 to 25 seconds.
            go.AddComponent<BoulderLife>().life = UnityEngine.Random.Range(20f, 25f);
        }

        /// <summary>
        /// Records each rig camera's far plane the first time it is seen, or the value another
        /// cast recorded before raising it, then raises it to at least FarClip.
        /// </summary>
        void LateUpdate() {
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) {
                Camera cam = rig ? rig.sceneCam : null;
                if (!cam) continue;
                if (!cams.Any(x => x.cam == cam))
                    cams.Add((cam, FindObjectsOfType<TengaiLook>().SelectMany(t => t.cams).Where(x => x.cam == cam).Select(x => x.far).DefaultIfEmpty(cam.farClipPlane).First()));
                if (cam.farClipPlane < FarClip) cam.farClipPlane = FarClip;
            }
        }

        /// <summary>
        /// When ShakeTrace is on, logs the camera's shake, angles, FOV and movement per frame for
        /// the first 30 seconds.
        /// </summary>
        void TraceShake(float age) {
            if (!ShakeTrace || !camRig || !camRig.sceneCam) return;
            if (!(age < 30f)) return;
            Transform camT = camRig.sceneCam.transform;
            Vector3 euler = camT.eulerAngles;
            Vector3 shake = ShakeEmitter.ComputeTotalShakeAtPoint(camT.position);
            Plugin.Log.LogInfo("RMADARA_SHAKE age=" + age.ToString("0.000") + " shake=" + shake.magnitude.ToString("0.000")
                + " pitch=" + Mathf.DeltaAngle(0f, euler.x).ToString("0.00") + " yaw=" + euler.y.ToString("0.00")
                + " roll=" + Mathf.DeltaAngle(0f, euler.z).ToString("0.00") + " fov=" + camRig.sceneCam.fieldOfView.ToString("0.0")
                + " step=" + (shPrev ? Vector3.Distance(camT.position, shPrevPos).ToString("0.000") : "-"));
            shPrevPos = camT.position;
            shPrev = true;
        }

        /// <summary>
        /// Only acts for the owner's local authority and when the setting is on; widens the FOV for
        /// a while and eases the view upward at the start.
        /// </summary>
        void CameraAssist(float age) {
            GameObject owner = actor.owner;
            if (!owner || !Tuning.TengaiCamera.Value || !Util.HasEffectiveAuthority(owner)) return;
            CameraTargetParams targetParams = owner.GetComponent<CameraTargetParams>();
            if (!targetParams || !targetParams.cameraParams) return;
            if (!camRig) {
                foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) {
                    if (rig && rig.target == owner) {
                        camRig = rig;
                        break;
                    }
                }
            }
            if (!camOn && !camOffDone && age < CamOutAt && camRig && camRig.sceneCam) {
                CharacterCameraParamsData data = default;
                // Uses 60 as the base when the current field of view is 20 or less.
                float fov = camRig.sceneCam.fieldOfView > 20f ? camRig.sceneCam.fieldOfView : 60f;
                data.fov.value = fov + CamFov;
                data.fov.alpha = 1f;
                camHandle = targetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 0.6f }, CamIn);
                camOn = true;
                Combat.Trace?.Invoke("TENGAI_CAMERA fov " + fov.ToString("0") + " -> " + (fov + CamFov).ToString("0"));
            }
            // Removes the override once at CamOutAt; camOffDone keeps the earlier block from
            // adding it back.
            if (camOn && age >= CamOutAt) {
                targetParams.RemoveParamsOverride(camHandle, CamOut);
                camOn = false;
                camOffDone = true;
            }
            if (!camRig || !camRig.sceneCam || camRig.cameraMode == null) return;
            var instance = camRig.cameraMode.DebugGetInstanceData(camRig) as CameraModePlayerBasic.InstanceData;
            if (instance == null) return;
            // The upward tilt can only start while age is below LookIn; a look created after that
            // gets no tilt.
            if (lookPhase == 0 && age < LookIn) {
                lookPhase = 1;
                lookFrom = camRig.sceneCam.transform.forward;
                // Turns the current forward up to CamPitch degrees toward straight up without
                // changing its length.
                lookTo = Vector3.RotateTowards(lookFrom, Vector3.up, CamPitch * Mathf.Deg2Rad, 0f);
                lookStart = Time.time;
                lookLen = LookIn;
            }
            if (ReAimBack && lookPhase <= 1 && age >= CamOutAt) {
                lookPhase = 2;
                lookFrom = camRig.sceneCam.transform.forward;
                lookTo = Vector3.RotateTowards(lookFrom, Vector3.down, CamPitch * Mathf.Deg2Rad, 0f);
                lookStart = Time.time;
                lookLen = CamOut;
            }
            if (lookStart < 0f) return;
            float t = Mathf.Clamp01((Time.time - lookStart) / lookLen);
            // Writes the eased direction into the player camera's pitch and yaw every frame of the
            // blend, overriding player aim until it ends.
            instance.SetPitchYawFromLookVector(Vector3.Slerp(lookFrom, lookTo, Smooth01(t)));
            if (t >= 1f) lookStart = -1f;
        }

        /// <summary>
        /// Captures the stage fog colours once per scene, then creates the shared fog volume once,
        /// if a RampFog type can be found.
        /// </summary>
        static void EnsureVolume() {
            string scene = SceneManager.GetActiveScene().name;
            if (fogScene != scene) {
                fogScene = scene;
                // Grey defaults with alphas 0, 0.5 and 1 stand in when no global volume has a
                // RampFog.
                for (int i = 0; i < 3; i++)
                    stageFog[i] = new Color(0.5f, 0.5f, 0.55f, i == 0 ? 0f : i == 1 ? 0.5f : 1f);
                foreach (PostProcessVolume volume in FindObjectsOfType<PostProcessVolume>()) {
                    // Skips local volumes and the shared volume itself, so its own values are
                    // never taken as the stage's.
                    if (!volume || !volume.isGlobal || volume == shared || !volume.sharedProfile) continue;
                    foreach (PostProcessEffectSettings setting in volume.sharedProfile.settings) {
                        // Matched by type name and read by reflection, as the type is only known
                        // at run time.
                        if (!setting || setting.GetType().Name != "RampFog") continue;
                        for (int j = 0; j < 3; j++) {
                            if (setting.GetType().GetField(fogColors[j])?.GetValue(setting) is ColorParameter param)
                                stageFog[j] = param.value;
                        }
                    }
                }
            }
            // The volume lives across scenes, so after the first creation only the fog colours are
            // refreshed.
            if (shared) return;
            try {
                // Searches every loaded assembly for a type named RampFog that derives from
                // PostProcessEffectSettings; assemblies that throw are skipped.
                Type fogType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(asm => {
                        try {
                            return asm.GetType("RampFog");
                        } catch {
                            return null;
                        }
                    })
                    .FirstOrDefault(x => x != null && typeof(PostProcessEffectSettings).IsAssignableFrom(x));
                if (fogType == null) return;
                sharedFog = (PostProcessEffectSettings)ScriptableObject.CreateInstance(fogType);
                sharedFog.enabled.Override(true);
                // Global quick volume at priority 120 with weight 0, so it has no effect until
                // SkyDriver raises the weight.
                shared = PostProcessManager.instance.QuickVolume(LayerIndex.postProcess.intVal, 120f, sharedFog);
                shared.weight = 0f;
                DontDestroyOnLoad(shared.gameObject);
                shared.gameObject.AddComponent<SkyDriver>();
                Plugin.Log.LogInfo("RMADARA_TENGAI sky volume created layer=" + LayerIndex.postProcess.intVal);
            } catch (Exception e) {
                Plugin.Log.LogWarning("RMADARA_TENGAI sky volume failed " + e.Message);
            }
        }

        void Sky(float age) {
            // Rises over the first 6 seconds and falls over 6 seconds starting 1 second after
            // impact 2.
            float w = Smooth01(age / 6f) * (1f - Smooth01((age - (TengaiActor.Impact2 + 1f)) / 6f));
            myW = w;
            // Dimming is eased by up to 55% on stages that are already dark.
            float dim = w * (1f - 0.55f * night);
            // The first frame with any dimming captures the original lighting and estimates night;
            // later frames only apply.
            if (!skyOn && dim > 0f) {
                skyOn = true;
                ambient0 = RenderSettings.ambientIntensity;
                Color amb = RenderSettings.ambientSkyColor * RenderSettings.ambientIntensity;
                float sun = 0f;
                foreach (Light light in FindObjectsOfType<Light>()) {
                    if (light && light.type == LightType.Directional && light.enabled)
                        sun = Mathf.Max(sun, light.intensity * light.color.grayscale);
                }
                // Brightness from ambient and the strongest directional light: ambient 0.3 and sun
                // 0.5 give 1 - (0.48 + 0.3) = 0.22.
                night = Mathf.Clamp01(1f - (amb.grayscale * 1.6f + sun * 0.6f));
                Plugin.Log.LogInfo("RMADARA_TENGAI stage light amb=" + amb.grayscale.ToString("0.00") + " sun=" + sun.ToString("0.00") + " night=" + night.ToString("0.00"));
                amb0 = RenderSettings.ambientLight;
                ambSky0 = RenderSettings.ambientSkyColor;
                ambEq0 = RenderSettings.ambientEquatorColor;
                ambGr0 = RenderSettings.ambientGroundColor;
                // While an earlier cast's sky is live the scene is already dimmed, so its recorded
                // originals are taken instead.
                TengaiLook first = live.FirstOrDefault(x => x && x.skyOn);
                if (first) {
                    night = first.night;
                    ambient0 = first.ambient0;
                    amb0 = first.amb0;
                    ambSky0 = first.ambSky0;
                    ambEq0 = first.ambEq0;
                    ambGr0 = first.ambGr0;
                    lights.AddRange(first.lights);
                }
                EnsureVolume();
                live.Add(this);
                // Otherwise only directional lights enabled at this moment are recorded and changed.
                foreach (Light light in FindObjectsOfType<Light>()) {
                    if (!first && light && light.type == LightType.Directional && light.enabled)
                        lights.Add((light, light.intensity, light.color));
                }
            }
            if (!skyOn) return;
            foreach (var (light, intensity, color) in lights) {
                if (!light) continue;
                // At full weight, intensity drops by LightDim and the colour moves 70% toward
                // orange.
                light.intensity = intensity * (1f - LightDim * dim);
                light.color = Color.Lerp(color, new Color(1f, 0.58f, 0.42f), 0.7f * dim);
            }
            RenderSettings.ambientIntensity = ambient0 * (1f - AmbientDim * dim);
            RenderSettings.ambientLight = Color.Lerp(amb0, Dusk, 0.3f * dim);
            RenderSettings.ambientSkyColor = Color.Lerp(ambSky0, Dusk, 0.3f * dim);
            RenderSettings.ambientEquatorColor = Color.Lerp(ambEq0, Dusk, 0.25f * dim);
            RenderSettings.ambientGroundColor = Color.Lerp(ambGr0, Dusk * 0.7f, 0.2f * dim);
        }

        /// <summary>
        /// Plays a Wwise event on a temporary emitter that follows the camera and is destroyed
        /// after 18 seconds; returns the playing ID.
        /// </summary>
        static uint GlobalSound(string key) {
            Camera cam = Fx.Cam();
            GameObject go = new GameObject("RMadara tengai sound");
            if (cam) go.transform.position = cam.transform.position;
            go.AddComponent<AkGameObj>();
            Destroy(go, 18f);
            uint id = AkSoundEngine.PostEvent("Play_RMadara_" + key, go);
            Combat.Trace?.Invoke("SFX Play_RMadara_" + key + " playingId=" + id + " (listener)");
            if (cam) go.AddComponent<FollowCam>();
            return id;
        }

        /// <summary>
        /// Stops a playing ID with a linear fade of DroneCutMs; ID 0 is ignored.
        /// </summary>
        static void Cut(uint id) {
            if (id != 0u) AkSoundEngine.StopPlayingID(id, DroneCutMs, AkCurveInterpolation.AkCurveInterpolation_Linear);
        }

        /// <summary>
        /// Starts impact 1 or 2; repeated calls for the same number do nothing.
        /// </summary>
        public void ImpactNow(int no) {
            if (no == 1 && !boom1) {
                boom1 = true;
                Plugin.Log.LogInfo("RMADARA_TENGAI_SEP cast=" + Casts + " measured min gap-minus-max-radii=" + minGap.ToString("0")
                    + " m (must be > 0) shiftA=" + (mA != null ? mA.shift.ToString("0") : "-")
                    + " shiftB=" + (mB != null ? mB.shift.ToString("0") : "-")
                    + " hiddenA=" + (mA != null && mA.hidden));
                Plugin.Log.LogInfo("RMADARA_TENGAI_PATH cast=" + Casts + " " + PathSummary(true));
                Boom(mA, 1);
            }
            if (no == 2 && !boom2) {
                boom2 = true;
                Plugin.Log.LogInfo("RMADARA_TENGAI_PATH cast=" + Casts + " " + PathSummary(false));
                Boom(mB, 2);
            }
        }

        /// <summary>
        /// Runs once, on or after the frame Boom set, and hides the rock, lumps, glow, halo and
        /// ring; the smoke and embers go on until the meteor is destroyed.
        /// </summary>
        void HandOff(Meteor m) {
            if (m == null || m.handOffAt < 0 || Time.frameCount < m.handOffAt || !m.go) return;
            m.handOffAt = -1;
            foreach (GameObject o in new[] { m.rock, m.lumps }) {
                if (o) o.SetActive(false);
            }
            m.glow.SetActive(false);
            m.halo.SetActive(false);
            m.ring.SetActive(false);
        }

        void Debris(Meteor m) {
            // Skips when more than 60 effect objects are alive.
            if (m == null || !m.go || !m.go.activeSelf || fx.Count(x => x) > 60) return;
            for (int i = 0; i < 2; i++) {
                // Spawned 0.45 diameters below the centre with up to 0.3 diameters of horizontal
                // scatter.
                Vector3 pos = m.go.transform.position - Vector3.up * m.d * 0.45f + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, Vector3.up) * m.d * 0.3f;
                GameObject rock = new GameObject("RMadaraTengaiRock");
                rock.layer = LayerIndex.debris.intVal;
                rock.transform.position = pos;
                rock.transform.rotation = UnityEngine.Random.rotation;
                float size = UnityEngine.Random.Range(4f, 10f);
                rock.transform.localScale = Vector3.one * size;
                rock.AddComponent<MeshFilter>().sharedMesh = RockMesh;
                MeshRenderer renderer = rock.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = m.rockMat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                ParticleSystem trail = Ps(rock.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.5f, 0.15f, 1f), 1.5f, 3f, 0.5f, 0.9f, 0f, 40, ParticleSystemSimulationSpace.World);
                var emission = trail.emission;
                emission.rateOverTime = 30f;
                Grad(trail, new[] { (0f, 0.8f), (1f, 0f) });
                Rigidbody body = rock.AddComponent<Rigidbody>();
                body.mass = 50f;
                // Thrown down and along -uA for either meteor, plus random jitter.
                body.velocity = -uA * 30f + Vector3.down * 70f + UnityEngine.Random.insideUnitSphere * 10f;
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 2f;
                rock.AddComponent<SphereCollider>().radius = 0.45f;
                // Keeps its world position when parented, so OnDestroy removes it with root if it
                // outlives the cast.
                rock.transform.SetParent(root.transform, true);
                Destroy(rock, 7f);
                fx.Add(rock);
            }
        }

        /// <summary>
        /// Cached sphere with each vertex pushed out by a random 0.75 to 1.2; the fixed seed gives
        /// the same rock every time.
        /// </summary>
        static Mesh RockMesh {
            get {
                if (!rockMesh) {
                    GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    rockMesh = Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);
                    Vector3[] verts = rockMesh.vertices;
                    System.Random rng = new System.Random(5);
                    for (int i = 0; i < verts.Length; i++) verts[i] *= 0.75f + (float)rng.NextDouble() * 0.45f;
                    rockMesh.vertices = verts;
                    rockMesh.RecalculateNormals();
                    Destroy(sphere);
                }
                return rockMesh;
            }
        }

        /// <summary>
        /// Cached 128-pixel smoke sprite: a round smoothstep falloff broken up by value noise,
        /// slightly lighter toward the bottom rows.
        /// </summary>
        internal static Texture2D Puff {
            get {
                if (!puff) {
                    puff = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                    System.Random rng = new System.Random(19);
                    float[,] grid = new float[7, 7];
                    for (int gx = 0; gx <= 6; gx++)
                        for (int gy = 0; gy <= 6; gy++)
                            grid[gx, gy] = (float)rng.NextDouble();
                    Color[] px = new Color[128 * 128];
                    for (int y = 0; y < 128; y++) {
                        for (int x = 0; x < 128; x++) {
                            // Maps the pixel onto a 6-cell grid; the index is capped at 5 so the
                            // last pixel still has a cell to its right and above.
                            float fx = x / 127f * 6f;
                            float fy = y / 127f * 6f;
                            int ix = Mathf.Min(5, (int)fx);
                            int iy = Mathf.Min(5, (int)fy);
                            float tx = Mathf.SmoothStep(0f, 1f, fx - ix);
                            float ty = Mathf.SmoothStep(0f, 1f, fy - iy);
                            float noise = Mathf.Lerp(Mathf.Lerp(grid[ix, iy], grid[ix + 1, iy], tx), Mathf.Lerp(grid[ix, iy + 1], grid[ix + 1, iy + 1], tx), ty);
                            float r = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f)) / 63.5f;
                            float a = Mathf.Clamp01(1f - r);
                            // Smoothstep falloff from the centre, scaled to 70 to 100% by the
                            // noise.
                            a = a * a * (3f - 2f * a) * (0.7f + 0.3f * noise);
                            float shade = 0.78f + 0.22f * (1f - y / 128f) * (0.6f + 0.4f * noise);
                            px[y * 128 + x] = new Color(shade, shade, shade, a);
                        }
                    }
                    puff.SetPixels(px);
                    puff.Apply(true);
                }
                return puff;
            }
        }

        /// <summary>
        /// Builds the impact for meteor m: shatters nearby ForestLook instances, spawns flash,
        /// fireball, dust, shock ring, boulders and crater, shakes, plays sound and starts the
        /// scar.
        /// </summary>
        void Boom(Meteor m, int no) {
            foreach (ForestLook forest in ForestLook.Live.ToArray()) {
                // Forest looks whose centre is within 220 units of the target are shattered.
                if (forest && forest.actor && Vector3.Distance(forest.actor.center, actor.target) < 220f)
                    forest.Shatter(actor.target);
            }
            Vector3 target = actor.target;
            float big = no == 1 ? 1f : BBig;
            Camera cam = Fx.Cam();
            // Horizontal direction toward the camera; the flashes and fireball below are pushed
            // along -toCam, behind the impact as seen from the camera.
            Vector3 toCam = cam ? Vector3.ProjectOnPlane(cam.transform.position - target, Vector3.up).normalized : -uA;
            if (m != null && m.go && !m.hidden) {
                m.hidden = true;
                // Keeps the rock on screen for HandOffFrames more frames before HandOff hides it.
                m.handOffAt = Time.frameCount + Mathf.Max(1, HandOffFrames);
                foreach (ParticleSystem ps in new[] { m.smoke, m.fire }) {
                    var stop = ps.emission;
                    stop.rateOverTime = 0f;
                }
                var embers = m.embers.emission;
                embers.rateOverTime = 0f;
                // The ember burst scales with big: 60 particles for impact 1, 120 with the default
                // BBig of 2.
                m.embers.Emit((int)(60f * big));
                Destroy(m.go, 9f);
            } else if (m != null && m.go) {
                Destroy(m.go, 9f);
            }

            GameObject core = Fx.Quad(root.transform, Fx.Additive(Fx.Soft), "RMadaraTengaiCore");
            core.transform.position = target - toCam * 60f + Vector3.up * 25f * big;
            core.AddComponent<Billboard>().Set(80f * big, no == 1 ? 0.35f : 0.6f, new Color(1f, 0.98f, 0.9f));
            fx.Add(core);

            GameObject afterglow = Fx.Quad(root.transform, Fx.Additive(Fx.Soft), "RMadaraTengaiAfterglow");
            afterglow.transform.position = target - toCam * 90f + Vector3.up * 40f * big;
            afterglow.AddComponent<Billboard>().Set(160f * big, 1.6f, new Color(1f, 0.5f, 0.18f) * 0.6f);
            fx.Add(afterglow);

            GameObject fireball = new GameObject("RMadaraTengaiFireball");
            fireball.transform.SetParent(root.transform, false);
            fireball.transform.position = target - toCam * 35f + Vector3.up * 5f;
            ParticleSystem fire = Ps(fireball.transform, Fx.Additive(Fx.Soft), new Color(1f, 0.55f, 0.2f, 1f), 40f * big, 95f * big, 1.4f, 2.6f, 25f * big, 90, ParticleSystemSimulationSpace.World);
            var shape = fire.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 35f * big;
            Size(fire, 0.6f, 1.6f);
            Grad(fire, new[] { (0f, 1f), (0.35f, 0.75f), (1f, 0f) });
            ColorOver(fire, new Color(1f, 0.85f, 0.55f), new Color(0.5f, 0.1f, 0.04f));
            fire.GetComponent<ParticleSystemRenderer>().maxParticleSize = DustMaxScreen;
            fire.Emit((int)(60f * big));
            // Fades the fireball near the camera over a 48-unit band.
            fireball.AddComponent<NearFade>().Set(fire, 1f, 48f);
            Destroy(fireball, 8f);
            fx.Add(fireball);

            GameObject dust = new GameObject("RMadaraTengaiDust");
            dust.transform.SetParent(root.transform, false);
            dust.transform.position = target - toCam * 40f + Vector3.up * 6f;
            ParticleSystem dustPs = Ps(dust.transform, TengaiScar.BillowMat(), new Color(0.42f, 0.36f, 0.31f, 0.85f), 16f * big, 38f * big, 5f, 8.5f, 0f, 220, ParticleSystemSimulationSpace.World);
            TengaiScar.Sheet(dustPs);
            shape = dustPs.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 60f * big;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var velocity = dustPs.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Dust is emitted on a flat ring turned to lie on the ground and pushed outward at 18
            // to 45 units per second times big, while the velocity limit damps it down toward 14.
            velocity.radial = new ParticleSystem.MinMaxCurve(18f * big, 45f * big);
            velocity.y = new ParticleSystem.MinMaxCurve(3f, 10f);
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var limit = dustPs.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 14f;
            limit.dampen = 0.18f;
            Size(dustPs, 0.7f, 2f);
            Grad(dustPs, new[] { (0f, 0f), (0.08f, 0.9f), (0.6f, 0.7f), (1f, 0f) });
            var dustMain = dustPs.main;
            dustMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.26f, 0.22f, 0.9f), new Color(0.55f, 0.48f, 0.41f, 0.85f));
            dustPs.GetComponent<ParticleSystemRenderer>().maxParticleSize = DustMaxScreen;
            dustPs.Emit((int)(110f * big));
            dust.AddComponent<NearFade>().Set(dustPs, 0.85f, 48f);
            Destroy(dust, 11f);
            fx.Add(dust);

            GameObject shock = new GameObject("RMadaraTengaiShock");
            shock.transform.SetParent(root.transform, false);
            shock.transform.position = target + Vector3.up * 3f;
            ParticleSystem shockPs = Ps(shock.transform, TengaiScar.BillowMat(), new Color(0.6f, 0.53f, 0.45f, 0.8f), 14f, 26f, 1.3f, 1.8f, 0f, 160, ParticleSystemSimulationSpace.World);
            TengaiScar.Sheet(shockPs);
            shape = shockPs.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 8f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            velocity = shockPs.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // The shock ring starts at 8 units and races outward at 130 to 150 units per second,
            // times big, then dies within 1.8 seconds.
            velocity.radial = new ParticleSystem.MinMaxCurve(130f * big, 150f * big);
            Grad(shockPs, new[] { (0f, 0.9f), (0.7f, 0.5f), (1f, 0f) });
            shockPs.GetComponent<ParticleSystemRenderer>().maxParticleSize = DustMaxScreen;
            shockPs.Emit(140);
            shock.AddComponent<NearFade>().Set(shockPs, 0.8f, 48f);
            Destroy(shock, 3f);
            fx.Add(shock);

            // Impact 1 throws 9 boulders and impact 2 throws 14, spawned a couple per frame
            // through the later queue.
            Boulders(target, toCam, big, m != null ? m.rockMat : null, no == 1 ? 9 : 14);

            if (!craterTex) BuildCraterTex();
            float radius = no == 1 ? 95f : 130f;
            Material craterMat = Fx.AlphaTex(craterTex);
            craterMat.renderQueue = 2991;
            craterMat.SetColor("_TintColor", new Color(0.05f, 0.035f, 0.03f, 0.7f));
            // Uses the same radius as the pre-sampled grid and drops cells rising 10 units or
            // more.
            Ground("RMadaraTengaiCrater" + no, radius, craterMat, 10f, 0f);
            // UpdateFades fades the crater tint out over 8 seconds.
            fades.Add((craterMat, Time.time, 8f, new Color(0.05f, 0.035f, 0.03f, 0.7f)));

            ShakeEmitter.CreateSimpleShakeEmitter(target, new Wave { amplitude = no == 1 ? Shake1 : Shake2, frequency = ShakeFreq }, no == 1 ? ShakeLen1 : ShakeLen2, 1200f, true);
            GlobalSound("Tengai_Impact");
            if (no == 2) GlobalSound("Tengai_Impact2");
            GlobalSound("Tengai_Fissure");
            // Impact 1 stops the rumble and starts the quake loop once; impact 2 stops the quake.
            if (no == 1) {
                Cut(rumbleId);
                rumbleId = 0u;
                if (!quake) {
                    quake = true;
                    quakeId = GlobalSound("Tengai_Quake");
                }
            } else {
                Cut(quakeId);
                quakeId = 0u;
            }
            TengaiScar scar = no == 1 ? scar1 : scar2;
            // Starts a scar prepared in Update, or builds one now if none was prepared.
            if (scar) scar.Begin();
            else TengaiScar.Make(target, no, no == 1 ? 1f : ScarBig, radius, toCam, m != null ? m.rockMat : null);
            Camera now = Fx.Cam();
            Plugin.Log.LogInfo("RMADARA_TENGAI boom=" + no + " age=" + actor.Age.ToString("0.00")
                + (m != null ? " shift=" + m.shift.ToString("0") + " hidden=" + m.hidden + " camToRockSurface="
                    + (now && m.go ? (Vector3.Distance(now.transform.position, m.go.transform.position) - m.d * RockFill * m.rmax).ToString("0") : "-") : ""));
        }

        /// <summary>
        /// Colour runs from a at birth to b at death, while alpha falls from 1 to 0.75 at 35% of
        /// life and then to 0.
        /// </summary>
        static void ColorOver(ParticleSystem ps, Color a, Color b) {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.75f, 0.35f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        /// <summary>
        /// Moves chunk bones with simple gravity and spin, shrinks them to 55% over 6 seconds and
        /// fades each renderer near the camera; destroyed chunk sets are dropped at the end.
        /// </summary>
        void UpdateChunks() {
            float dt = Time.deltaTime;
            foreach (Chunks chunk in chunks) {
                if (!chunk.go) continue;
                float life = Time.time - chunk.born;
                for (int i = 0; i < chunk.bones.Length; i++) {
                    chunk.vel[i] += Vector3.down * 32f * dt;
                    // The world-space velocity is turned into the chunk root's local space before
                    // it moves the bone.
                    chunk.bones[i].localPosition += chunk.go.transform.InverseTransformVector(chunk.vel[i] * dt);
                    chunk.bones[i].localRotation *= Quaternion.Euler(chunk.spin[i] * dt);
                    chunk.bones[i].localScale = Vector3.one * Mathf.Lerp(1f, 0.55f, Smooth01(life / 6f));
                }
                Camera cam = Fx.Cam();
                if (cam && chunk.rends != null) {
                    if (mpb == null) mpb = new MaterialPropertyBlock();
                    for (int i = 0; i < chunk.rends.Length; i++) {
                        Renderer r = chunk.rends[i];
                        if (!r || !chunk.rb[i]) continue;
                        // Opacity is 0 within ChunkClear of the renderer's bounds and 1 at twice
                        // that; renderers below 0.02 are disabled outright.
                        float a = Mathf.Clamp01((Vector3.Distance(cam.transform.position, r.bounds.ClosestPoint(cam.transform.position)) - ChunkClear) / ChunkClear);
                        mpb.SetFloat(FadeId, a);
                        r.SetPropertyBlock(mpb);
                        bool show = a > 0.02f;
                        if (r.enabled != show) r.enabled = show;
                    }
                }
            }
            chunks.RemoveAll(c => !c.go);
        }

        void UpdateFades() {
            foreach (var (mat, start, length, color) in fades) {
                if (!mat) continue;
                float t = Mathf.Clamp01((Time.time - start) / length);
                // Quadratic fade: at half the length the alpha is still 75% of full.
                mat.SetColor("_TintColor", new Color(color.r, color.g, color.b, color.a * (1f - t * t)));
            }
        }

        /// <summary>
        /// Undoes every scene-wide change this instance made and destroys what it owns.
        /// </summary>
        void OnDestroy() {
            foreach (TengaiScar scar in new[] { scar1, scar2 }) {
                // Only scars that were prepared but never started are removed; started ones are
                // left to run.
                if (scar && !scar.gameObject.activeSelf) Destroy(scar.gameObject);
            }
            foreach (var (light, intensity, color) in lights) {
                if (!light) continue;
                light.intensity = intensity;
                light.color = color;
            }
            // Ambient settings are only put back in the scene where they were captured, so another
            // scene's lighting is not overwritten.
            if (skyOn && SceneManager.GetActiveScene().name == sceneAtStart) {
                RenderSettings.ambientIntensity = ambient0;
                RenderSettings.ambientLight = amb0;
                RenderSettings.ambientSkyColor = ambSky0;
                RenderSettings.ambientEquatorColor = ambEq0;
                RenderSettings.ambientGroundColor = ambGr0;
            }
            myW = 0f;
            Cut(rumbleId);
            Cut(quakeId);
            // Removing this instance lets SkyDriver drop the shared volume weight on its next
            // frame.
            live.Remove(this);
            if (camOn && actor && actor.owner) {
                CameraTargetParams targetParams = actor.owner.GetComponent<CameraTargetParams>();
                if (targetParams) targetParams.RemoveParamsOverride(camHandle, 0.5f);
                camOn = false;
            }
            // Restores each camera's far plane to the value recorded when first seen.
            foreach (var (cam, far) in cams) {
                if (cam) cam.farClipPlane = far;
            }
            // Destroying root removes the meteors, shadow, craters and effects built under it.
            if (root) Destroy(root);
            foreach (Mesh mesh in groundMeshes) {
                if (mesh) Destroy(mesh);
            }
            if (shadowMat) Destroy(shadowMat);
            foreach (var fade in fades) {
                if (fade.mat) Destroy(fade.mat);
            }
            Plugin.Log.LogInfo("RMADARA_TENGAI look cleaned (sky restored, lights=" + lights.Count + ", cams=" + cams.Count + ")");
        }

        /// <summary>
        /// State of one chunk set moved by UpdateChunks: bones with their velocity and spin,
        /// renderers with flags, and the birth time that drives shrinking.
        /// </summary>
        sealed class Chunks {
            public Renderer[] rends;
            public bool[] rb;
            public GameObject go;
            public Transform[] bones;
            public Vector3[] vel;
            public Vector3[] spin;
            public float born;
            public float scale;
        }

        /// <summary>
        /// Everything belonging to one falling meteor: the scaled root with its parts, their
        /// materials and particle systems, and its motion and hand-off state.
        /// </summary>
        sealed class Meteor {
            public GameObject go;
            public GameObject rock;
            public GameObject lumps;
            public GameObject glow;
            public GameObject halo;
            public GameObject ring;
            public Material rockMat;
            public Material glowMat;
            public Material haloMat;
            public ParticleSystem smoke;
            public ParticleSystem fire;
            public ParticleSystem embers;
            public float d;
            /// <summary>
            /// Sideways offset along fAway from SolveOnce, the same for both meteors.
            /// </summary>
            public float shift;
            /// <summary>
            /// Once true, HideIfCamInside and Boom skip hiding this meteor's parts again.
            /// </summary>
            public bool hidden;
            public Vector3 sinkFrom;
            public Color heat = Heat;
            /// <summary>
            /// Largest vertex radius in unit-diameter space; 0.53 stands until BuildMeteor copies
            /// the measured value.
            /// </summary>
            public float rmax = 0.53f;
            /// <summary>
            /// Time.time when sinking began; a negative value means Sink does nothing.
            /// </summary>
            public float sinkAt = -1f;
            /// <summary>
            /// Frame number at which HandOff hides the rock; -1 means no hand-off is pending.
            /// </summary>
            public int handOffAt = -1;
        }

        /// <summary>
        /// A ground grid of radius R being filled row by row; row is the next row to sample.
        /// </summary>
        sealed class GroundJob {
            public float R;
            public int row;
            public Vector3[] v;
            public bool[] ok;
            public Vector2[] uv;
            public bool Done => row >= GroundN;
        }

        /// <summary>
        /// Shrinks a boulder to nothing over its last 3 seconds, never below 1% scale, and destroys
        /// it at life.
        /// </summary>
        sealed class BoulderLife : MonoBehaviour {
            public float life;
            float born;
            Vector3 s0;
            Renderer r;

            void Start() {
                born = Time.time;
                s0 = transform.localScale;
                r = GetComponent<Renderer>();
            }

            void LateUpdate() {
                float age = Time.time - born;
                if (age > life) {
                    Destroy(gameObject);
                    return;
                }
                if (age > life - 3f) transform.localScale = s0 * Mathf.Max(0.01f, (life - age) / 3f);
                Camera cam = Fx.Cam();
                // Hides the boulder while the camera is roughly inside it.
                if (cam && r) r.enabled = Vector3.Distance(cam.transform.position, transform.position) > transform.localScale.x * 0.7f + 3f;
            }
        }

        /// <summary>
        /// Lives on the shared volume and sets its weight each frame to the highest weight among
        /// live instances, then writes the fog values.
        /// </summary>
        sealed class SkyDriver : MonoBehaviour {
            void LateUpdate() {
                float w = 0f;
                // Drops destroyed instances before reading their weights.
                live.RemoveWhere(x => !x);
                foreach (TengaiLook look in live) w = Mathf.Max(w, look.myW);
                if (!shared) return;
                shared.weight = w;
                if (!sharedFog) return;
                SetF("fogIntensity", FogIntensity);
                SetF("fogOne", FogOne);
                if (DuskFog > 0f) {
                    for (int i = 0; i < 3; i++) {
                        if (sharedFog.GetType().GetField(fogColors[i])?.GetValue(sharedFog) is ColorParameter param) {
                            Color stage = stageFog[i];
                            Color c = Color.Lerp(stage, Dusk, DuskFog);
                            // Keeps the stage colour's alpha, so only the hue moves toward Dusk.
                            c.a = stage.a;
                            param.overrideState = true;
                            param.value = c;
                        }
                    }
                }
            }

            /// <summary>
            /// Sets a float fog parameter by field name and marks it overridden; missing fields are
            /// ignored.
            /// </summary>
            static void SetF(string field, float v) {
                if (sharedFog.GetType().GetField(field)?.GetValue(sharedFog) is FloatParameter param) {
                    param.overrideState = true;
                    param.value = v;
                }
            }
        }

        /// <summary>
        /// Keeps a sound emitter at the camera so the sound follows the listener.
        /// </summary>
        sealed class FollowCam : MonoBehaviour {
            void LateUpdate() {
                Camera cam = Fx.Cam();
                if (cam) transform.position = cam.transform.position;
            }
        }

        /// <summary>
        /// Lowers each particle's alpha near the camera, every frame.
        /// </summary>
        internal sealed class NearFade : MonoBehaviour {
            ParticleSystem ps;
            ParticleSystem.Particle[] buf;
            float baseA;
            float range = 48f;

            /// <summary>
            /// Sizes the buffer to the system's current maxParticles, so Set must come after that
            /// is final.
            /// </summary>
            public void Set(ParticleSystem p, float a, float fadeRange = 48f) {
                ps = p;
                baseA = a;
                range = fadeRange;
                buf = new ParticleSystem.Particle[p.main.maxParticles];
            }

            void LateUpdate() {
                Camera cam = Fx.Cam();
                if (!ps || !cam) return;
                int count = ps.GetParticles(buf);
                Vector3 camPos = cam.transform.position;
                for (int i = 0; i < count; i++) {
                    // Alpha is 0 until the distance minus half the particle size passes 12, and
                    // full at 12 + range; with range 48, a 20-unit particle is clear at 22 units
                    // and fully opaque at 70.
                    float w = Mathf.Clamp01((Vector3.Distance(camPos, buf[i].position) - buf[i].GetCurrentSize(ps) * 0.5f - 12f) / range);
                    Color32 c = buf[i].startColor;
                    c.a = (byte)(255f * baseA * w);
                    buf[i].startColor = c;
                }
                ps.SetParticles(buf, count);
            }
        }

        /// <summary>
        /// Camera-facing flash that grows from 0.6 to 1.2 times size and fades with (1 - t) squared
        /// over its life, then destroys itself.
        /// </summary>
        sealed class Billboard : MonoBehaviour {
            float size;
            float life;
            float born;
            Color col;
            Material m;

            public void Set(float s, float l, Color c) {
                size = s;
                life = l;
                col = c;
                born = Time.time;
                // Uses the renderer's own material instance, so changing its tint affects no other
                // object.
                m = GetComponent<Renderer>().material;
            }

            void LateUpdate() {
                float t = Mathf.Clamp01((Time.time - born) / life);
                Camera cam = Fx.Cam();
                if (cam) transform.rotation = cam.transform.rotation;
                transform.localScale = Vector3.one * size * (0.6f + 0.6f * t);
                m.SetColor("_TintColor", new Color(col.r, col.g, col.b, (1f - t) * (1f - t)));
                if (t >= 1f) Destroy(gameObject);
            }
        }
    }
}
