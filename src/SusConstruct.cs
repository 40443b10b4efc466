/*
 * Drives a rigged Susano'o model, a cage plus two arms, that follows the character while the
 * caller feeds strikes into Tick, and fades it out afterwards. Each Tick builds the rig the first
 * time it is needed and moves a 0–1 envelope. It then smooths the root toward the chest and poses
 * each arm from a guard pose, a hand-authored strike curve or sampled recorded motion. A two-bone
 * solve in Pose writes the bones, and Look retints the layered materials. Static fields hold the
 * shared tuning, the generated textures, the motion table and the sets of meshes already
 * processed. Live counts the instances currently shown, and Hide and Destroy keep that count
 * balanced.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ReanimatedMadaraMod
{
    // Susano'o construct - the RSus5 cage and arms rigged to follow Madara, shown while
    // his strikes arrive and faded out after them.
    public sealed class SusConstruct
    {
        /// <summary>
        /// Cached 128×1 gradient made on demand by FresRamp; being static, it is shared by every
        /// instance.
        /// </summary>
        private static Texture2D fresRamp;
        /// <summary>
        /// The followed character visual; it supplies the body, the Presentation transform and the
        /// chest point that Tick and NearFade read.
        /// </summary>
        private readonly CharVisual madara;
        /// <summary>
        /// StormPose scales sampled wrist and elbow offsets by Scale × grow × (lenU + lenF) /
        /// StormArmLen, so the recorded motion fits this rig's arm length.
        /// </summary>
        const float StormArmLen = 2.646f;           // arm length the storm motion data is expressed in
        /// <summary>
        /// Null until the first Tick calls Build. Destroy nulls it again, so a later Tick rebuilds
        /// everything.
        /// </summary>
        private GameObject go;
        private Transform root;
        /// <summary>
        /// Index 0 is the right arm and 1 the left, matching sideN; Tick uses side +1 for index 0
        /// and −1 for index 1.
        /// </summary>
        private readonly Arm[] arms = new Arm[2];
        /// <summary>
        /// Arm and joint renderers use the same right/left indexing as arms.
        /// </summary>
        private readonly SkinnedMeshRenderer[] armR = new SkinnedMeshRenderer[2];
        private readonly SkinnedMeshRenderer[] jointR = new SkinnedMeshRenderer[2]; // rs5 joints_r/l
        /// <summary>
        /// The "rs5 cage" transform; Tick rescales it and offsets it during the build-up.
        /// </summary>
        private Transform cage;
        private SkinnedMeshRenderer cageR, spineR, girdleR;
        /// <summary>
        /// Smoothed root placement. rootRot includes the rib lead yaw, while aimRot follows the
        /// facing direction only and is what StormPose aims from.
        /// </summary>
        private Vector3 rootPos;
        private Quaternion rootRot, aimRot;
        /// <summary>
        /// False after Hide, so the next shown frame snaps the root instead of sliding in from a
        /// stale spot.
        /// </summary>
        private bool placed;
        /// <summary>
        /// MoveTowards raises it at 1/BuildT per second and lowers it at 1/FadeT per second; Hide
        /// sets it back to 0.
        /// </summary>
        private float env;              // 0 gone, 1 formed
        /// <summary>
        /// Hide and Destroy decrement Live only while this is true, so one instance is never
        /// subtracted twice.
        /// </summary>
        private bool shown;             // counted in Live while true
        // Materials
        private Material neutral, aLit;
        private Material[] armMats;
        private Material[] cageMats;
        private static MaterialPropertyBlock fadeMpb;
        private Material aShell, aEdge, aRim, aLines, aAura;
        private Material cShell, cEdge, cRim, cLines;
        /// <summary>
        /// Separate looks for the left and right arm and joint renderers, so each side can carry
        /// its own near-camera fade in Look.
        /// </summary>
        private Look5 lArm, lJoint, lArmL, lJointL, lRib, lSpine, lGirdle;
        /// <summary>
        /// ApplyMats compares this against Neutral to detect a toggle.
        /// </summary>
        private bool lastNeutral;
        private bool matsSet;
        /// <summary>
        /// Blade materials, created lazily by the first DrawBlade call on this instance and
        /// released in Destroy.
        /// </summary>
        private Material bPre, bShell, bEdge, bRim;
        private static Texture2D bladeRamp, bladeEdge;
        /// <summary>
        /// Lazily filled clip→motion table shared by all instances; see Motion.
        /// </summary>
        private static Dictionary<string, SMotion> motions;
        /// <summary>
        /// Starts well above Linger, so nothing is wanted before the first strike arrives.
        /// </summary>
        private float sinceStrike = 99f;
        /// <summary>
        /// Starts well above BuildT, so the build values read as finished until a new appearance
        /// resets this to 0.
        /// </summary>
        private float buildAge = 99f;
        /// <summary>
        /// World shoulder positions for both sides, rewritten on every shown Tick.
        /// </summary>
        public readonly Vector3[] Shoulder = new Vector3[2];
        /// <summary>
        /// Shared count of instances that are currently visible.
        /// </summary>
        public static int Live;
        /// <summary>
        /// Tick hides the construct while the RSus5 model is unavailable.
        /// </summary>
        public static bool Ready { get { return Media.HasModel("RSus5"); } }

        /// <summary>
        /// When false, Tick calls Hide every frame.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// When true, every renderer gets the single plain material, and both Look and DrawBlade
        /// are skipped.
        /// </summary>
        public static bool Neutral = false;
        /// <summary>
        /// Applied to the cage, spine and girdle renderers on every shown Tick.
        /// </summary>
        public static bool ShowCage = true;
        public static bool ShowArms = true;
        // The Susano'o at Madara's scale. SockX/Y/Z locate the right shoulder attach in the
        // construct frame (left = X mirrored).
        public static float Scale = 0.82f, CageScale = 0.64f;
        /// <summary>
        /// Root offset from the chest in units of Scale: wantPos = chest + up·CageY·Scale −
        /// aim·CageBack·Scale. With the defaults that is 0.041 down and 0.049 back.
        /// </summary>
        public static float CageY = -0.05f, CageBack = 0.06f;
        public static float SockX = 0.588f, SockY = 1.969f, SockZ = -0.171f;
        /// <summary>
        /// Exponential follow rates; each frame covers 1 − exp(−dt·rate) of the remaining gap. At
        /// 60 fps that is about 31% for Follow = 22 and 21% for YawFollow = 14.
        /// </summary>
        public static float Follow = 22f, YawFollow = 14f;
        // The construct grows out of his chest over BuildT, scale-bounces as it seats, then
        // stays for Linger after the last strike so it never flickers on brief attack gaps.
        public static float BuildPivotY = 1.2f, BuildT = 0.16f;
        /// <summary>
        /// With the defaults the envelope reaches 1 in 0.16 s, holds 0.5 s past the last strike,
        /// then takes 0.3 s to fall from 1 to 0.
        /// </summary>
        public static float Linger = 0.5f, FadeT = 0.3f;
        // Strike timing: share of the approach spent winding up, follow-through time,
        // recovery speed back to the guard and the acceleration curve of the swing.
        public static float WindFrac = 0.55f, FollowT = 0.14f, RecoverK = 7f, AccelPow = 2.2f;
        // Guard - the arm held up between strikes. Offsets from the shoulder (sideways, up,
        // forward), in units of Scale.
        public static Vector3 Guard = new Vector3(0.75f, -0.55f, 0.25f);
        /// <summary>
        /// Elbow bend direction in the guard, on the same sideways/up/forward axes; GuardPose
        /// normalizes it, so only its direction matters.
        /// </summary>
        public static Vector3 GuardPole = new Vector3(0.75f, -0.15f, -0.65f);
        /// <summary>
        /// GuardFwdUp tilts the guard's hand-forward vector up or down; GuardCurl is the finger
        /// curl in degrees.
        /// </summary>
        public static float GuardFwdUp = -0.25f, GuardCurl = 34f;
        /// <summary>
        /// BackSign flips the wanted hand-back direction in Pose, and CurlSign flips the finger
        /// bend. ThumbScale scales the curl of fingers 00–02. TwistShare is the share of the hand
        /// twist, clamped to ±120°, that Pose also gives forearm02.
        /// </summary>
        public static float BackSign = 1f, CurlSign = 1f, ThumbScale = 0.6f, TwistShare = 0.5f;
        // Colour of the plain (Neutral) material.
        public static Color NeutralC = new Color(0.56f, 0.57f, 0.6f);
        public static float ArmShellA = 0.9f, CageShellA = 0.4f, EdgeA = 0.22f, RimA = 0.5f, LineA = 1.1f, AuraA = 0.05f, AuraScale = 0.07f, RimWidth = 0.045f;
        /// <summary>
        /// ContactSide is the sideways offset, in metres, that StrikePose adds to the target when
        /// placing a contact point.
        /// </summary>
        public static float CageLine = 0.8f, CageRim = 0.85f, ContactSide = 0.6f;
        // Baked vertex colours run from Deep to Lit toward KeyDir.
        public static Color ArmAlbedo = new Color(0.075f, 0.095f, 0.3f), ArmEmit = new Color(0.035f, 0.07f, 0.3f), CageTint = new Color(0.07f, 0.12f, 0.42f), Deep = new Color(0.035f, 0.045f, 0.26f), Lit = new Color(0.17f, 0.33f, 0.86f);
        /// <summary>
        /// Normalized in Bake, where light = 0.25 + 0.75·max(0, n·KeyDir) and picks the colour
        /// between Deep and Lit.
        /// </summary>
        public static Vector3 KeyDir = new Vector3(0.25f, 1f, 0.35f);
        /// <summary>
        /// Bake multiplies the light of cage vertices whose normal faces inward toward the vertical
        /// axis by this factor.
        /// </summary>
        public static float InnerDark = 0.5f;
        /// <summary>
        /// When true, Build writes baked vertex colours into the arm and cage meshes.
        /// </summary>
        public static bool BakeColours = false;
        public static float ArmEmitK = 0f;
        public static float ArmAlbK = 1f;
        public static float FresPow = 2.2f, FresBoost = 1.6f;
        /// <summary>
        /// Bone name side letters, in the same order as arms.
        /// </summary>
        private static readonly string[] sideN = new string[] { "r", "l" };
        /// <summary>
        /// Meshes that Bake has already written, so a shared mesh is coloured once even across
        /// rebuilds.
        /// </summary>
        private static readonly HashSet<Mesh> baked = new HashSet<Mesh>();
        // Backface handling for the cage: the rear band's vertex alpha is lowered toward BackA
        // around the centre line and rises back to full toward the sides.
        public static bool BackMask = true;
        public static float BackZSign = 1f;                // z-extreme sign of the cage meshes' rear side
        public static float BackA = 0.22f;                 // alpha floor at the very back (the translucent floor, not zero)
        public static float BackIn = 0.2f, BackOut = 0.62f; // smoothstep band in lateral |x|: full mask inside BackIn, none beyond BackOut
        /// <summary>
        /// Meshes that MaskBack has already written, for the same reason as baked.
        /// </summary>
        static readonly HashSet<Mesh> masked = new HashSet<Mesh>();
        // Colours of the spirit look: body, lines and rim.
        public static Color Body = new Color(0.035f, 0.07f, 0.27f);
        /// <summary>
        /// Look and DrawBlade use these colours at reduced strength: lines are halved in Look, and
        /// the blade edge is scaled by BladeEdgeK.
        /// </summary>
        public static Color LineCol = new Color(0.42f, 0.88f, 1f);
        public static Color RimCol = new Color(0.35f, 0.8f, 1f);
        // Near-camera fade: parts closer to the camera than NearFar fade down to NearMinA at NearIn.
        public static float NearIn = 3f, NearFar = 5.5f, NearMinA = 0.06f;
        // Per-bone emphasis: the limbs, the joints (quieted) and the cage pieces.
        public static float JointK = 0.4f, JointRimK = 0.1f;
        /// <summary>
        /// Per-look shell alphas. Joints use ArmA × JointK, which is 0.32 with the defaults.
        /// </summary>
        public static float ArmA = 0.8f, RibA = 0.3f, SpineA = 0.08f;
        /// <summary>
        /// Alphas of the line layer; joints and the girdle have no line layer.
        /// </summary>
        public static float ArmLineA = 1.0f, RibLineA = 0.7f, SpineLineA = 0.18f;
        /// <summary>
        /// RimA5 is the arm rim alpha; joints get RimA5 × JointRimK (0.06), and the cage pieces use
        /// CageRimA5.
        /// </summary>
        public static float RimA5 = 0.6f, CageRimA5 = 0.3f;
        /// <summary>
        /// Look sets _OffsetAmount to RimW / Scale because the root is scaled, so 0.012 becomes
        /// about 0.0146 in mesh units.
        /// </summary>
        public static float RimW = 0.012f;               // rim offset in metres
        /// <summary>
        /// Aura5 is the aura alpha at full envelope; AuraW is its offset, also divided by Scale in
        /// Look.
        /// </summary>
        public static float Aura5 = 0.035f; public static float AuraW = 0.05f;
        /// <summary>
        /// Passed to SusanooArm.Living5 for every shell material here and for the blade shell.
        /// </summary>
        public static float FlowLo = 0.62f;
        /// <summary>
        /// Line textures keyed by pattern kind. LineTex also checks the cached object, so a
        /// destroyed texture is regenerated.
        /// </summary>
        static readonly Dictionary<int, Texture2D> lineTex = new Dictionary<int, Texture2D>();
        /// <summary>
        /// BladeEdgeK scales the blade edge colour; BladeShellA is the blade shell alpha at full
        /// strength.
        /// </summary>
        public static float BladeEdgeK = 0.85f, BladeShellA = 0.45f;
        // The storm motion: the Susanoo's own recorded combat moves drive the arm while a move
        // plays, re-aimed at the target and blended in from the current pose.
        public static bool StormMotion = true;
        /// <summary>
        /// UseStorm tests clip names against this string with Contains and also needs an entry in
        /// the motion table.
        /// </summary>
        public static string StormStrikes = "cmb01,cmb02,cmb03,cmb05";   // the moves that use the storm motion
        public static float BlendIn = 0.14f;             // seconds from the move step to full storm pose
        /// <summary>
        /// Finger curl that storm moves with a fixed curl ease toward after their aim frame.
        /// </summary>
        public static float FollowCurl = 34f;
        /// <summary>
        /// Largest change of hand twist, in degrees per second, that Pose allows.
        /// </summary>
        public static float TwistMax = 540f;
        /// <summary>
        /// NearRel0 and NearRel1 bound how much closer to the camera the arm may be than the chest
        /// before it fades. NearRate is how fast, per second, each arm's nearS moves toward its
        /// target fade.
        /// </summary>
        public static float NearRel0 = 0.8f, NearRel1 = 2.2f, NearRate = 7f;
        /// <summary>
        /// Fraction of the recorded rib yaw that Tick adds to the root rotation.
        /// </summary>
        public static float RibLead = 0.2f;
        /// <summary>
        /// Largest pitch, in degrees, that StormPose applies when re-aiming a move at the target.
        /// </summary>
        public static float MaxPitch = 55f;
        /// <summary>
        /// For moves whose fixed curl is negative, curl = recorded flex × CurlK.
        /// </summary>
        public static float CurlK = 0.34f;
        /// <summary>
        /// Frame of each move whose wrist direction StormPose turns toward the target. Motion
        /// copies these when it first builds its table.
        /// </summary>
        public static int Aim01 = 14, Aim02 = 10, Aim03 = 10, Aim05 = 16;
        /// <summary>
        /// Fixed finger curl per move; a negative value, as for cmb05, means the recorded flex is
        /// used instead.
        /// </summary>
        public static float Curl01 = 14f, Curl02 = 30f, Curl03 = 10f, Curl05 = -1f;
        /// <summary>
        /// StormPose keeps the wrist at least this fraction of the full arm length away from the
        /// shoulder.
        /// </summary>
        public static float MinExt = 0.45f;
        public static float WristMax = 22f;               // max degrees between forearm and hand in the storm pose
        /// <summary>
        /// Sideways offset, in metres, added to the target before the storm move is aimed.
        /// </summary>
        public static float StormSide = 1f;
        /// <summary>
        /// When true, StormPose logs one line for each new hit key on each arm.
        /// </summary>
        public static bool LogStorm = true;
        /// <summary>
        /// Look writes the smaller of the two arms' near fades here on every call.
        /// </summary>
        public static float NearLog = 1f;

        /// <summary>
        /// Only stores the visual; the rig and materials are built by the first Tick that needs
        /// them.
        /// </summary>
        public SusConstruct(CharVisual v)
        {
            madara = v;
        }

        public float Envelope { get { return env; } }

        /// <summary>
        /// Builds a dark-blue to cyan gradient. The blend weight is smoothstepped over t from 0.25
        /// to 1, so the first quarter stays at the dark end. A destroyed texture fails the Unity
        /// null check and is rebuilt.
        /// </summary>
        private static Texture2D FresRamp()
        {
            if (fresRamp) return fresRamp;
            fresRamp = new Texture2D(128, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color[] px = new Color[128];
            for (int i = 0; i < 128; i++)
            {
                float t = i / 127f;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, t));
                px[i] = Color.Lerp(new Color(0f, 0.02f, 0.12f), new Color(0.38f, 0.86f, 1f), k);
            }
            fresRamp.SetPixels(px);
            fresRamp.Apply();
            return fresRamp;
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects and root included, returns the first
        /// transform whose name matches exactly, and returns null if none does. Build uses the arm
        /// bone results without checking them, so those names must exist in the rig.
        /// </summary>
        private static Transform Find(Transform root, string n)
        {
            foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
                if (c.name == n) return c;
            return null;
        }

        /// <summary>
        /// Instantiates the rig, gathers renderers and bones, measures rest data for both arms,
        /// optionally writes vertex colours, creates the materials, then leaves the object inactive
        /// until Tick shows it. The Animation component is disabled so it does not drive the bones
        /// that Pose writes.
        /// </summary>
        private void Build()
        {
            go = Rigs.Instantiate("RSus5", null);
            go.name = "RMadara Susanoo construct";
            root = go.transform;
            Animation anim = go.GetComponent<Animation>();
            if (anim) anim.enabled = false;
            cage = Find(root, "rs5 cage");
            // Shadows are turned off and skinning runs even when offscreen. Each renderer is
            // classified by the first name test it passes, in the order written.
            foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.quality = SkinQuality.Bone4;
                r.updateWhenOffscreen = true;
                if (r.name.Contains("arm_r")) armR[0] = r;
                else if (r.name.Contains("arm_l")) armR[1] = r;
                else if (r.name.Contains("ribs")) cageR = r;
                else if (r.name.Contains("spine")) spineR = r;
                else if (r.name.Contains("girdle")) girdleR = r;
                else if (r.name.Contains("joints_r")) jointR[0] = r;
                else if (r.name.Contains("joints_l")) jointR[1] = r;
            }
            // The root is reset to the identity so the lengths and hand axes below are measured in
            // unscaled model space; Pose later multiplies them by Scale.
            root.position = Vector3.zero;
            root.rotation = Quaternion.identity;
            root.localScale = Vector3.one;
            for (int s = 0; s < 2; s++)
            {
                Arm a = new Arm();
                // Bone name prefix for this side, such as "3mss01t0_r " followed by the bone name.
                string p = "3mss01t0_" + sideN[s] + " ";
                a.up = Find(root, p + "upperarm");
                a.f1 = Find(root, p + "forearm01");
                a.f2 = Find(root, p + "forearm02");
                a.wr = Find(root, p + "hand01");
                a.palm = Find(root, p + "hand02");
                // Rest local rotations. Pose restores them every frame before re-aiming, so the
                // rotations never pile up.
                a.rUp = a.up.localRotation;
                a.rF1 = a.f1.localRotation;
                a.rF2 = a.f2.localRotation;
                a.rWr = a.wr.localRotation;
                a.lenU = Vector3.Distance(a.up.position, a.f1.position);
                a.lenF = Vector3.Distance(a.f1.position, a.wr.position);

                // Centroid of up to four fingertip bones; Max(1, count) avoids dividing by zero
                // when none is found.
                List<Vector3> tips = new List<Vector3>();
                foreach (string n in new string[] { "finger03", "finger06", "finger09", "finger12" })
                {
                    Transform t = Find(root, p + n);
                    if (t) tips.Add(t.position);
                }
                Vector3 tipC = Vector3.zero;
                foreach (Vector3 v in tips) tipC += v;
                tipC /= Mathf.Max(1, tips.Count);

                Vector3 handFwd = (tipC - a.wr.position).normalized;
                // The hand-back vector is the normal of the plane spanned by hand-forward and the
                // finger03→finger12 line; both of those bones must exist.
                Vector3 across = Find(root, p + "finger12").position - Find(root, p + "finger03").position;
                Vector3 handBack = Vector3.Cross(handFwd, across).normalized;
                // Stored in wrist-local space, so Pose can recover the current hand axes from
                // wr.rotation after moving the arm.
                a.handFwdL = Quaternion.Inverse(a.wr.rotation) * handFwd;
                a.handBackL = Quaternion.Inverse(a.wr.rotation) * handBack;

                List<Transform> fl = new List<Transform>();
                // Probes finger00 to finger14; numbers missing from the rig are skipped.
                for (int i = 0; i < 15; i++)
                {
                    Transform f = Find(root, p + "finger" + i.ToString("00"));
                    if (f) fl.Add(f);
                }
                a.fingers = fl.ToArray();
                a.fRest = new Quaternion[fl.Count];
                a.fAxis = new Vector3[fl.Count];
                a.thumb = new bool[fl.Count];
                for (int i = 0; i < fl.Count; i++)
                {
                    a.fRest[i] = fl[i].localRotation;
                    Transform child = fl[i].childCount > 0 ? fl[i].GetChild(0) : null;
                    // Bone direction runs to the first child, or from the parent for a bone
                    // without children.
                    Vector3 bone = (child ? child.position - fl[i].position : fl[i].position - fl[i].parent.position).normalized;
                    // The curl axis is perpendicular to the bone and the palm normal, and is
                    // stored in the finger's local space for Pose.
                    Vector3 axis = Vector3.Cross(bone, -handBack).normalized;
                    a.fAxis[i] = Quaternion.Inverse(fl[i].rotation) * axis;
                    // Reads the two-digit suffix; fingers 00–02 count as thumb and get ThumbScale
                    // in Pose.
                    int fingerNo = int.Parse(fl[i].name.Substring(fl[i].name.Length - 2));
                    a.thumb[i] = fingerNo <= 2;
                }
                arms[s] = a;
                Plugin.Log.LogInfo("RMADARA_SUS5 rest side=" + sideN[s] + " lenU=" + a.lenU.ToString("0.00") + " lenF=" + a.lenF.ToString("0.00") + " fingers=" + fl.Count.ToString());
            }
            // Both steps write sharedMesh colours, so every renderer using that mesh is affected;
            // the static sets keep each mesh from being processed twice.
            if (BackMask)
            {
                if (cageR) MaskBack(cageR.sharedMesh);
                if (girdleR) MaskBack(girdleR.sharedMesh);
            }
            if (BakeColours)
            {
                foreach (SkinnedMeshRenderer r in armR)
                    if (r) Bake(r.sharedMesh, false);
                if (cageR) Bake(cageR.sharedMesh, true);
                if (spineR) Bake(spineR.sharedMesh, true);
                if (girdleR) Bake(girdleR.sharedMesh, true);
            }
            Materials();
            go.SetActive(false);
        }

        /// <summary>
        /// Writes white vertex colours with an alpha that fades the rear of the cage. lateral is |x
        /// − centre| over the half-width (0–1). rear reaches 1 at 40% of the half-depth behind the
        /// centre, toward −z when BackZSign is 1. A vertex at the very back on the centre line gets
        /// BackA (0.22), one at lateral ≥ 0.62 keeps 1, and front vertices keep 1.
        /// </summary>
        private static void MaskBack(Mesh m)
        {
            if (!m || masked.Contains(m)) return;
            masked.Add(m);
            Vector3[] verts = m.vertices;
            Bounds b = m.bounds;
            Color[] cols = new Color[verts.Length];
            float halfW = Mathf.Max(0.01f, b.extents.x);
            for (int i = 0; i < verts.Length; i++)
            {
                float lateral = Mathf.Abs(verts[i].x - b.center.x) / halfW;
                float rear = Mathf.Clamp01((b.center.z - verts[i].z) * BackZSign / Mathf.Max(0.01f, b.extents.z) * 2.5f);
                float alpha = Mathf.Lerp(1f, Mathf.Lerp(BackA, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(BackIn, BackOut, lateral))), rear);
                cols[i] = new Color(1f, 1f, 1f, alpha);
            }
            m.colors = cols;
        }

        /// <summary>
        /// Bakes colours between Deep and Lit, with alpha 1, from a fixed key light. light runs
        /// from 0.25 to 1, so the Deep end is only reached after darkening. For cage meshes, a
        /// normal that points inward (dot with the horizontal radial below −0.2) halves the light
        /// with InnerDark = 0.5; for example, lambert 0 gives 0.125.
        /// </summary>
        private void Bake(Mesh m, bool cageMesh)
        {
            if (!m || baked.Contains(m)) return;
            baked.Add(m);
            Vector3[] verts = m.vertices;
            Vector3[] norms = m.normals;
            Color[] cols = new Color[verts.Length];
            Vector3 key = KeyDir.normalized;
            for (int i = 0; i < verts.Length; i++)
            {
                float lambert = Mathf.Max(0f, Vector3.Dot(norms[i], key));
                float light = 0.25f + 0.75f * lambert;
                if (cageMesh)
                {
                    Vector3 radial = new Vector3(verts[i].x, 0f, verts[i].z);
                    if (radial.sqrMagnitude > 0.0001f && Vector3.Dot(norms[i], radial.normalized) < -0.2f)
                        light *= InnerDark;
                }
                Color c = Color.Lerp(Deep, Lit, light);
                c.a = 1f;
                cols[i] = c;
            }
            m.colors = cols;
        }

        /// <summary>
        /// Gaussian bump of width w around c. The distance wraps on the unit interval, so a band
        /// near 0 continues past 1 across the repeat seam; for example x = 0.98 and c = 0.05 give d
        /// = 0.07.
        /// </summary>
        private static float Band(float x, float c, float w)
        {
            float d = Mathf.Abs(x - c);
            d = Mathf.Min(d, 1f - d);
            return Mathf.Exp(-d * d / (2f * w * w));
        }

        /// <summary>
        /// Generates a 256×256 alpha pattern with white RGB, mipmapped, and caches it per kind.
        /// Kind 0 has faint lines at u 0.05 and 0.95, a line at u 0.5 and strong rings at v 0.25
        /// and 0.75. Kind 1 has two bands at v 0.1 and 0.9. Any other kind has 11 stripes across u
        /// plus two half-strength rings.
        /// </summary>
        private static Texture2D LineTex(int kind)
        {
            Texture2D cached;
            if (lineTex.TryGetValue(kind, out cached) && cached) return cached;
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                name = "RMadaraSus5Lines" + kind.ToString()
            };
            Color[] px = new Color[65536];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float v = (y + 0.5f) / 256f;
                    float a;
                    if (kind == 0)
                    {
                        a = Mathf.Max(Mathf.Max(Band(u, 0.05f, 0.01f), Band(u, 0.95f, 0.01f)) * 0.2f,
                            Mathf.Max(Band(u, 0.5f, 0.008f) * 0.55f, Mathf.Max(Band(v, 0.25f, 0.01f), Band(v, 0.75f, 0.01f)) * 0.8f));
                    }
                    else if (kind == 1)
                    {
                        a = Mathf.Max(Band(v, 0.1f, 0.035f), Band(v, 0.9f, 0.035f));
                    }
                    else
                    {
                        // frac is the position inside one of 11 stripes, and edge its distance to
                        // the nearest stripe boundary, so the first term peaks at 1 on each
                        // boundary.
                        float frac = u * 11f - Mathf.Floor(u * 11f);
                        float edge = Mathf.Min(frac, 1f - frac);
                        a = Mathf.Max(Mathf.Exp(-edge * edge / 0.00405f), Mathf.Max(Band(v, 0.25f, 0.012f), Band(v, 0.75f, 0.012f)) * 0.5f);
                    }
                    px[y * 256 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);
            return lineTex[kind] = tex;
        }

        /// <summary>
        /// Builds the layered look of one renderer group, drawn in queue order: aura at qb−1, a
        /// depth pass at qb, the shell at qb+1, lines at qb+2 and the rim at qb+3. A negative kind
        /// gives no lines, and the aura is optional. The alphas are kept for Look to scale.
        /// </summary>
        private Look5 MakeLook(int kind, int qb, float shellA, float lineA, float rimA, bool aura)
        {
            Look5 L = new Look5 { shellA = shellA, lineA = lineA, rimA = rimA };
            L.pre = Fx.Transparent(false);
            L.pre.mainTexture = Texture2D.whiteTexture;
            // Zero/One blending leaves the colour untouched while ZWrite is on, so this pass only
            // lays depth, and the layers after it show just the nearest surface of the mesh.
            L.pre.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            L.pre.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            L.pre.SetInt("_ZWrite", 1);
            L.pre.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            L.pre.renderQueue = qb;
            L.pre.SetColor("_TintColor", Color.white);
            L.shell = Fx.Transparent(false);
            L.shell.mainTexture = Texture2D.whiteTexture;
            L.shell.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            L.shell.renderQueue = qb + 1;
            SusanooArm.Living5(L.shell, FlowLo);
            if (kind >= 0)
            {
                L.lines = Fx.Additive(LineTex(kind));
                L.lines.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                L.lines.renderQueue = qb + 2;
            }
            L.rim = SusanooArm.Hull(true, qb + 3);
            if (aura) L.aura = SusanooArm.Hull(false, qb - 1);
            return L;
        }

        private void Materials()
        {
            // A rebuild after the construct's object was removed drops the earlier set first.
            DropMats();
            // Falls back to the Standard shader when the game shader is not found, and turns
            // culling off where the shader supports it.
            neutral = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            neutral.color = NeutralC;
            if (neutral.HasProperty("_Cull")) neutral.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (neutral.HasProperty("_SpecularStrength")) neutral.SetFloat("_SpecularStrength", 0.15f);
            // Queue bases keep the groups apart: the arms take 2977–2981, the spine 2983–2986 and
            // the ribs and girdle 2987–2990, below the blade's 2994–2997.
            lArm = MakeLook(0, 2978, ArmA, ArmLineA, RimA5, true);
            // Joints have no line layer and no aura, and their shell and rim are scaled down by
            // JointK and JointRimK.
            lJoint = MakeLook(-1, 2978, ArmA * JointK, 0f, RimA5 * JointRimK, false);
            lArmL = MakeLook(0, 2978, ArmA, ArmLineA, RimA5, true);
            lJointL = MakeLook(-1, 2978, ArmA * JointK, 0f, RimA5 * JointRimK, false);
            lSpine = MakeLook(2, 2983, SpineA, SpineLineA, CageRimA5, false);
            lRib = MakeLook(1, 2987, RibA, RibLineA, CageRimA5, false);
            lGirdle = MakeLook(-1, 2987, RibA, 0f, CageRimA5, false);
        }

        // Destroys the neutral and look materials that Materials() made; the textures stay cached.
        private void DropMats()
        {
            // Includes neutral even when it is null; Unity's null check skips every entry that is
            // null or already destroyed.
            List<Material> mats = new List<Material> { neutral };
            foreach (Look5 l in new[] { lArm, lJoint, lArmL, lJointL, lSpine, lRib, lGirdle })
                if (l != null) mats.AddRange(l.Mats());
            foreach (Material m in mats)
                if (m) UnityEngine.Object.Destroy(m);
        }

        /// <summary>
        /// Reassigns materials when this instance has not set them yet or when Neutral has changed
        /// since the last assignment, so toggling Neutral swaps the looks live.
        /// </summary>
        private void ApplyMats()
        {
            if (matsSet && lastNeutral == Neutral) return;
            matsSet = true;
            lastNeutral = Neutral;
            for (int s = 0; s < 2; s++)
            {
                if (armR[s])
                    armR[s].sharedMaterials = Neutral ? new Material[] { neutral } : (s == 0 ? lArm : lArmL).Mats();
                if (jointR[s])
                    jointR[s].sharedMaterials = Neutral ? new Material[] { neutral } : (s == 0 ? lJoint : lJointL).Mats();
            }
            if (cageR) cageR.sharedMaterials = Neutral ? new Material[] { neutral } : lRib.Mats();
            if (spineR) spineR.sharedMaterials = Neutral ? new Material[] { neutral } : lSpine.Mats();
            if (girdleR) girdleR.sharedMaterials = Neutral ? new Material[] { neutral } : lGirdle.Mats();
        }

        /// <summary>
        /// Deactivates the object, gives back its Live count once, and clears the envelope and
        /// placement. Dropping each arm's init and seg makes the next appearance snap to the guard
        /// and treat any hit as a new segment.
        /// </summary>
        public void Hide()
        {
            if (go && go.activeSelf) go.SetActive(false);
            if (shown)
            {
                shown = false;
                Live--;
            }
            env = 0f;
            placed = false;
            foreach (Arm a in arms)
            {
                if (a != null)
                {
                    a.init = false;
                    a.seg = null;
                }
            }
        }

        /// <summary>
        /// Releases the object and every material this instance created. Static textures, the
        /// motion table and the mesh sets stay, and a later Tick rebuilds because go is null.
        /// </summary>
        public void Destroy()
        {
            if (go) UnityEngine.Object.Destroy(go);
            go = null;
            DropMats();
            foreach (Material m in new[] { bPre, bShell, bEdge, bRim })
                if (m) UnityEngine.Object.Destroy(m);
            if (shown)
            {
                shown = false;
                Live--;
            }
        }

        /// <summary>
        /// Submits a blade mesh at matrix M for this frame with a four-layer look. The alpha is
        /// scaled by the camera's distance to the segment from M's origin to its +Z unit point. For
        /// example, a distance of 4.25 gives InverseLerp 0.5, smoothstep 0.5, and a factor of
        /// Lerp(0.06, 1, 0.5) = 0.53.
        /// </summary>
        public void DrawBlade(Mesh m, Matrix4x4 M, float a)
        {
            if (Neutral || !m || a <= 0.01f) return;
            Camera cam = Fx.Cam();
            if (cam)
            {
                Vector3 p0 = M.MultiplyPoint3x4(Vector3.zero);
                Vector3 p1 = M.MultiplyPoint3x4(Vector3.forward);
                float dist = SegDist(cam.transform.position, p0, p1);
                a *= Mathf.Lerp(NearMinA, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearIn, NearFar, dist)));
            }
            if (a <= 0.01f) return;
            // Built once per instance, on its first drawn blade. The two textures sit in static
            // fields and are rebuilt whenever an instance builds its set.
            if (!bShell)
            {
                bladeRamp = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                bladeEdge = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                // Ramp alpha rises smoothly from 0 at the bottom row to 1 at 20% of the height and
                // is constant across x.
                Color[] ramp = new Color[256];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 4; x++)
                        ramp[y * 4 + x] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.2f, y / 63f)));
                bladeRamp.SetPixels(ramp);
                bladeRamp.Apply();
                // Edge alpha is non-zero only where u > 0.7, and it ramps in over the first
                // quarter of v.
                Color[] edge = new Color[4096];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float u = x / 63f;
                        float v = y / 63f;
                        edge[y * 64 + x] = new Color(1f, 1f, 1f,
                            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, u)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.25f, v)));
                    }
                }
                bladeEdge.SetPixels(edge);
                bladeEdge.Apply();
                // The same depth-only pass as the depth layer in MakeLook.
                bPre = Fx.Transparent(false);
                bPre.mainTexture = Texture2D.whiteTexture;
                bPre.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                bPre.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                bPre.SetInt("_ZWrite", 1);
                bPre.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                bPre.renderQueue = 2994;
                bPre.SetColor("_TintColor", Color.white);
                bShell = Fx.Transparent(false);
                bShell.mainTexture = bladeRamp;
                bShell.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                bShell.renderQueue = 2995;
                SusanooArm.Living5(bShell, FlowLo);
                bEdge = Fx.Additive(bladeEdge);
                // The edge layer draws both faces.
                bEdge.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                bEdge.renderQueue = 2996;
                bRim = SusanooArm.Hull(true, 2997);
            }
            // Tints are refreshed on every call from the faded alpha, so one material set serves
            // blades with different strengths.
            bShell.SetColor("_TintColor", new Color(Body.r, Body.g, Body.b, Mathf.Clamp01(BladeShellA * a)));
            bEdge.SetColor("_TintColor", new Color(LineCol.r * BladeEdgeK, LineCol.g * BladeEdgeK, LineCol.b * BladeEdgeK, Mathf.Clamp01(1.6f * a)));
            if (bRim)
            {
                bRim.SetFloat("_OffsetAmount", 0.015f);
                bRim.SetColor("_TintColor", new Color(RimCol.r * 0.5f, RimCol.g * 0.5f, RimCol.b * 0.5f, Mathf.Clamp01(0.5f * a)));
            }
            Graphics.DrawMesh(m, M, bPre, 0);
            Graphics.DrawMesh(m, M, bShell, 0);
            Graphics.DrawMesh(m, M, bEdge, 0);
            if (bRim) Graphics.DrawMesh(m, M, bRim, 0);
        }

        /// <summary>
        /// Returns the arm's smoothed wrist target, which Pose may still pull in to reach; returns
        /// the zero vector before Build.
        /// </summary>
        public Vector3 HandPos(int s)
        {
            if (arms[s] == null) return Vector3.zero;
            return arms[s].W;
        }

        /// <summary>
        /// Hand-forward direction used for the last pose; returns world forward before Build.
        /// </summary>
        public Vector3 HandFwd(int s)
        {
            if (arms[s] == null) return Vector3.forward;
            return arms[s].fwd;
        }

        /// <summary>
        /// Hand-back direction used for the last pose; returns world up before Build.
        /// </summary>
        public Vector3 HandBack(int s)
        {
            if (arms[s] == null) return Vector3.up;
            return arms[s].back;
        }

        /// <summary>
        /// Per-frame driver; a non-empty hits list means striking this frame. With dt = 1/60 and
        /// BuildT = 0.16 the envelope rises by about 0.104 per frame, so it is full after about 10
        /// frames.
        /// </summary>
        public void Tick(List<Hit> hits, float dt)
        {
            if (!Enabled || !Ready || madara == null || !madara.body)
            {
                Hide();
                return;
            }
            if (!go) Build();

            bool striking = hits.Count > 0;
            sinceStrike = striking ? 0f : sinceStrike + dt;
            bool want = striking || sinceStrike < Linger;
            // The build timer restarts only when the construct appears from nothing, so strikes
            // that arrive during a fade do not replay the grow animation.
            if (want && env <= 0f) buildAge = 0f;
            env = Mathf.MoveTowards(env, want ? 1f : 0f, dt / (want ? BuildT : FadeT));
            buildAge += dt;
            if (env <= 0f)
            {
                Hide();
                return;
            }
            // Shown frames activate the object and register with Live once.
            if (!go.activeSelf) go.SetActive(true);
            if (!shown)
            {
                shown = true;
                Live++;
            }
            ApplyMats();

            Transform pres = madara.Presentation;
            InputBankTest bank = madara.body.inputBank;
            // Aim is flattened to the horizontal; it falls back to the presentation's forward and
            // then to world forward when nearly vertical or zero.
            Vector3 aim = bank ? bank.aimDirection : pres.forward;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.01f)
            {
                aim = pres.forward;
                aim.y = 0f;
            }
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward;
            Quaternion face = Quaternion.LookRotation(aim, Vector3.up);
            Vector3 chest = madara.Chest();

            // Each non-mirrored storm hit that is still inside its frames overwrites ribYaw, so
            // the last such hit in the list decides the lean.
            float ribYaw = 0f;
            foreach (Hit h in hits)
            {
                if (UseStorm(h.clip))
                {
                    SMotion mo = Motion(h.clip);
                    if (!mo.mirror && h.frame <= mo.n - 1)
                        ribYaw = RibLead * SampleRib(mo, h.frame);
                }
            }

            Vector3 wantPos = chest + Vector3.up * CageY * Scale - aim * CageBack * Scale;
            // The first frame after Hide snaps the root to its target.
            if (!placed)
            {
                rootPos = wantPos;
                rootRot = face;
                aimRot = face;
                placed = true;
            }
            rootPos = Vector3.Lerp(rootPos, wantPos, 1f - Mathf.Exp(-dt * Follow));
            // The root takes the rib lean; aimRot does not, so storm re-aiming stays on the plain
            // facing.
            rootRot = Quaternion.Slerp(rootRot, face * Quaternion.AngleAxis(ribYaw, Vector3.up), 1f - Mathf.Exp(-dt * YawFollow));
            aimRot = Quaternion.Slerp(aimRot, face, 1f - Mathf.Exp(-dt * YawFollow));

            // grown is a cubic ease-out, so build 0.5 gives 0.875. bounce is a 6% sine bump that
            // starts at 0.6·BuildT (0.096 s), lasts 0.18 s and peaks at 1.06.
            float build = Mathf.Clamp01(buildAge / BuildT);
            float grown = 1f - Mathf.Pow(1f - build, 3f);
            float bounce = 1f + 0.06f * Mathf.Sin(Mathf.Clamp01((buildAge - BuildT * 0.6f) / 0.18f) * Mathf.PI);
            // While wanted, the size grows from 0.55 to 1 × bounce; while fading, it shrinks from
            // 1 to 0.85 with env. For example, grown 0.875 without bounce gives 0.944 × Scale.
            float size = Scale * (want ? Mathf.Lerp(0.55f, 1f, grown) * bounce : Mathf.Lerp(0.85f, 1f, env));
            root.position = rootPos;
            root.rotation = rootRot;
            // The root keeps Scale; growth reaches the cage through cageS and the arms through
            // size/Scale.
            root.localScale = Vector3.one * Scale;
            // Relative to the already scaled root, so at full size this is just CageScale.
            float cageS = CageScale * size / Scale;
            // The cage starts at 30% size. The position offset keeps its point at height
            // BuildPivotY·cageS fixed, so it grows out of that point: BuildPivotY·cageS·rise +
            // BuildPivotY·cageS·(1 − rise) = BuildPivotY·cageS.
            float rise = Mathf.Lerp(0.3f, 1f, grown);
            if (cage)
            {
                cage.localScale = Vector3.one * cageS * rise;
                cage.localPosition = Vector3.up * BuildPivotY * cageS * (1f - rise);
            }
            Vector3 fr = rootRot * Vector3.forward;
            Vector3 right = rootRot * Vector3.right;
            // Foot height is the floor for the wrist (+0.5) and the elbow (+0.35).
            float foot = madara.body.footPosition.y;

            for (int s = 0; s < 2; s++)
            {
                Arm arm = arms[s];
                float side = s == 0 ? 1f : -1f;
                Vector3 sideV = right * side;
                // The socket moves with the cage growth about the same pivot; the left side
                // mirrors X.
                Vector3 shoulder = root.TransformPoint(new Vector3(SockX * side * rise, BuildPivotY + (SockY - BuildPivotY) * rise, SockZ * rise) * cageS);
                Shoulder[s] = shoulder;

                Hit? hit = null;
                // The last hit for this side wins; SideOf sends cmb03 to the left arm and every
                // other clip to the right.
                foreach (Hit h in hits)
                    if (SideOf(h.clip) == s) hit = h;

                Vector3 W, pole, fwd, back;
                float curl;
                // The guard is recomputed every frame; strike and storm poses overwrite it,
                // otherwise it is what the arm recovers toward.
                GuardPose(shoulder, sideV, fr, out W, out pole, out fwd, out back, out curl);
                bool posed = false;
                if (hit.HasValue)
                {
                    Hit cur = hit.Value;
                    // A new hit key starts a segment: the start pose is the arm's current state,
                    // or the guard if the arm has never been posed.
                    if (arm.seg != cur.key)
                    {
                        arm.seg = cur.key;
                        arm.W0 = arm.init ? arm.W : W;
                        arm.pole0 = arm.init ? arm.pole : pole;
                        arm.fwd0 = arm.init ? arm.fwd : fwd;
                        arm.back0 = arm.init ? arm.back : back;
                        arm.curl0 = arm.init ? arm.curl : curl;
                    }
                    // posed is true while the strike or storm drives the arm directly; false means
                    // Tick eases toward the returned pose instead.
                    posed = UseStorm(cur.clip)
                        ? StormPose(cur, arm, shoulder, sideV, size / Scale, ref W, ref pole, ref fwd, ref back, ref curl)
                        : StrikePose(cur, arm, shoulder, sideV, side, fr, ref W, ref pole, ref fwd, ref back, ref curl);
                }
                // The first frame after Build or Hide takes the target as it is.
                if (!arm.init)
                {
                    arm.W = W;
                    arm.pole = pole;
                    arm.fwd = fwd;
                    arm.back = back;
                    arm.curl = curl;
                    arm.init = true;
                }
                else if (posed)
                {
                    arm.W = W;
                    arm.pole = pole;
                    arm.fwd = fwd;
                    arm.back = back;
                    arm.curl = curl;
                }
                else
                {
                    // Exponential recovery; with RecoverK = 7 at 60 fps, k ≈ 0.11 of the gap per
                    // frame.
                    float k = 1f - Mathf.Exp(-dt * RecoverK);
                    arm.W = Vector3.Lerp(arm.W, W, k);
                    arm.pole = Vector3.Slerp(arm.pole, pole, k);
                    arm.fwd = Vector3.Slerp(arm.fwd, fwd, k).normalized;
                    arm.back = Vector3.Slerp(arm.back, back, k).normalized;
                    arm.curl = Mathf.Lerp(arm.curl, curl, k);
                }
                // While growing, the wrist starts high and out beside the shoulder and blends to
                // its target as grown reaches 1.
                if (grown < 1f)
                    arm.W = Vector3.Lerp(shoulder + Vector3.up * 0.9f + sideV * 0.9f + fr * 0.3f, arm.W, grown);
                // Keeps the wrist target at least 0.5 above the feet.
                if (arm.W.y < foot + 0.5f) arm.W.y = foot + 0.5f;
                Pose(arm, shoulder, arm.W, arm.pole, arm.fwd, arm.back, arm.curl, foot, size / Scale);
            }

            if (cageR) cageR.enabled = ShowCage;
            if (spineR) spineR.enabled = ShowCage;
            if (girdleR) girdleR.enabled = ShowCage;
            foreach (SkinnedMeshRenderer r in armR)
                if (r) r.enabled = ShowArms;
            foreach (SkinnedMeshRenderer r in jointR)
                if (r) r.enabled = ShowArms;
            // Look runs only in the spirit look; Neutral keeps the plain material untouched.
            if (!Neutral) Look(env, build);
        }

        /// <summary>
        /// Only cmb03 uses the left arm (index 1).
        /// </summary>
        private static int SideOf(string clip)
        {
            return clip == "cmb03" ? 1 : 0;
        }

        /// <summary>
        /// Guard hold in front of the shoulder with a slow shared sway of ±0.05·Scale at 1.7 rad/s.
        /// With the defaults W sits 0.615 out, 0.451 down and 0.205 forward, and back is made
        /// perpendicular to fwd.
        /// </summary>
        private void GuardPose(Vector3 S, Vector3 sideV, Vector3 fr, out Vector3 W, out Vector3 pole, out Vector3 fwd, out Vector3 back, out float curl)
        {
            float sway = Mathf.Sin(Time.time * 1.7f) * 0.05f;
            W = S + sideV * Guard.x * Scale + Vector3.up * (Guard.y + sway) * Scale + fr * Guard.z * Scale;
            pole = (sideV * GuardPole.x + Vector3.up * GuardPole.y + fr * GuardPole.z).normalized;
            fwd = (fr * 0.55f + Vector3.up * GuardFwdUp + sideV * 0.15f).normalized;
            back = Vector3.ProjectOnPlane(sideV + Vector3.up * 0.3f, fwd).normalized;
            curl = GuardCurl;
        }

        /// <summary>
        /// Quadratic ease-out; for example, 0.5 gives 0.75.
        /// </summary>
        private static float EaseOut(float x)
        {
            x = Mathf.Clamp01(x);
            return 1f - (1f - x) * (1f - x);
        }

        /// <summary>
        /// Quadratic Bézier from a to b pulled toward c; t = 0.5 gives 0.25a + 0.5c + 0.25b.
        /// </summary>
        private static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            float u = 1f - t;
            return u * u * a + 2f * u * t * c + t * t * b;
        }

        /// <summary>
        /// Authored strike in three phases: ease from the segment start to the wind-up, swing along
        /// a Bézier to the contact point at hitAge, then follow through. For example, hitAge 0.3
        /// gives a wind-up until 0.165. Mid-swing the curve is at 0.5^2.2 ≈ 0.22, and play 0.6
        /// gives a follow time of min(0.14, 0.15) = 0.14. Afterwards it returns false with the
        /// follow pose, so Tick eases there with 70% curl.
        /// </summary>
        private bool StrikePose(Hit h, Arm a, Vector3 S, Vector3 sideV, float side, Vector3 fr, ref Vector3 W, ref Vector3 pole, ref Vector3 fwd, ref Vector3 back, ref float curl)
        {
            Vector3 up = Vector3.up;
            float sc = Scale;
            Vector3 tgt = h.target;
            Vector3 dir = (tgt - S).normalized;
            Vector3 wind, hitP, follow, ctrl, poleWind, poleHit, fwdHit, backHit;
            float curlWind, curlHit;
            switch (h.clip)
            {
                case "cmb01":
                    // cmb01 reaches straight at the target, offset sideways, to 96% of the full
                    // arm length.
                    Vector3 reach = (tgt + sideV * ContactSide - S).normalized;
                    hitP = S + reach * (a.lenU + a.lenF) * Scale * 0.96f;
                    wind = S + sideV * 1.7f * sc + up * 0.6f * sc - fr * 0.7f * sc;
                    follow = hitP + dir * 0.4f * sc;
                    ctrl = S + sideV * 2.1f * sc + dir * 1.8f * sc + up * 0.4f * sc;
                    poleWind = (sideV * 0.8f + up * 0.35f - fr * 0.6f).normalized;
                    poleHit = (sideV * 0.7f + up * 0.4f + fr * 0.2f).normalized;
                    curlWind = 40f;
                    curlHit = 6f;
                    fwdHit = dir;
                    backHit = Vector3.ProjectOnPlane(up, dir).normalized;
                    break;
                // cmb02 winds up high above and behind the shoulder and comes down onto the
                // target.
                case "cmb02":
                    wind = S + up * 3f * sc - fr * 0.9f * sc + sideV * 0.5f * sc;
                    hitP = tgt + up * 0.1f + sideV * ContactSide;
                    follow = hitP - up * 0.9f * sc + fr * 0.5f * sc;
                    ctrl = S + up * 3.4f * sc + fr * 2.2f * sc + sideV * 1f * sc;
                    poleWind = (sideV + up * 0.6f - fr * 0.5f).normalized;
                    poleHit = (sideV + up * 0.5f).normalized;
                    curlWind = 30f;
                    curlHit = 70f;
                    fwdHit = (dir - up * 0.4f).normalized;
                    backHit = Vector3.ProjectOnPlane(-fr, fwdHit).normalized;
                    break;
                // cmb03 swings across from far out on its side to the far side of the target.
                case "cmb03":
                    wind = S + sideV * 2.6f * sc + fr * 0.1f * sc + up * 0.3f * sc;
                    hitP = tgt - sideV * 0.8f * sc;
                    follow = tgt - sideV * 2.6f * sc - fr * 0.4f * sc;
                    ctrl = S + sideV * 2.4f * sc + fr * 2.8f * sc + up * 0.2f * sc;
                    poleWind = (up + sideV * 0.3f).normalized;
                    poleHit = (up * 0.8f - fr * 0.4f).normalized;
                    curlWind = 20f;
                    curlHit = 45f;
                    fwdHit = (-sideV * 0.7f + fr * 0.7f).normalized;
                    backHit = up;
                    break;
                // Any other clip uses this high wind-up with a downward, inward follow-through.
                default:
                    wind = S + up * 2.6f * sc + sideV * 1.5f * sc - fr * 0.6f * sc;
                    hitP = tgt + up * 0.3f + sideV * ContactSide * 0.5f;
                    follow = hitP - up * 1f * sc - sideV * 1.8f * sc;
                    ctrl = S + up * 2.8f * sc + fr * 1.8f * sc + sideV * 1.5f * sc;
                    poleWind = (sideV + up * 0.7f - fr * 0.4f).normalized;
                    poleHit = (sideV + up * 0.2f).normalized;
                    curlWind = 75f;
                    curlHit = 78f;
                    fwdHit = (dir - up * 0.3f - sideV * 0.3f).normalized;
                    backHit = Vector3.ProjectOnPlane(up, fwdHit).normalized;
                    break;
            }
            float hitT = Mathf.Max(0.06f, h.hitAge);
            float windT = hitT * WindFrac;
            // Follow-through is half of what remains after contact, at least 0.06 s and at most
            // FollowT.
            float followT = Mathf.Min(FollowT, Mathf.Max(0.06f, (h.play - h.hitAge) * 0.5f));
            float age = h.age;
            Vector3 windFwd = (hitP - wind).normalized;
            // Wind-up: eases from the segment start so a strike that interrupts another begins
            // where the arm is.
            if (age < windT)
            {
                float t = EaseOut(age / windT);
                W = Vector3.Lerp(a.W0, wind, t);
                pole = Vector3.Slerp(a.pole0, poleWind, t).normalized;
                fwd = Vector3.Slerp(a.fwd0, windFwd, t).normalized;
                back = Vector3.Slerp(a.back0, backHit, t).normalized;
                curl = Mathf.Lerp(a.curl0, curlWind, t);
                return true;
            }
            // Swing: AccelPow > 1 makes it speed up into contact. The hand direction arrives at t
            // ≈ 0.77 and the curl at t ≈ 0.67.
            if (age < hitT)
            {
                float t = Mathf.Pow((age - windT) / (hitT - windT), AccelPow);
                W = Bez(wind, ctrl, hitP, t);
                pole = Vector3.Slerp(poleWind, poleHit, t).normalized;
                fwd = Vector3.Slerp(windFwd, fwdHit, Mathf.Min(1f, t * 1.3f)).normalized;
                back = backHit;
                curl = Mathf.Lerp(curlWind, curlHit, Mathf.Min(1f, t * 1.5f));
                return true;
            }
            // Follow-through: the hand slides on from the contact point while holding the contact
            // orientation.
            if (age < hitT + followT)
            {
                float t = EaseOut((age - hitT) / followT);
                W = Vector3.Lerp(hitP, follow, t);
                pole = poleHit;
                fwd = fwdHit;
                back = backHit;
                curl = curlHit;
                return true;
            }
            W = follow;
            pole = poleHit;
            fwd = fwdHit;
            back = backHit;
            curl = curlHit * 0.7f;
            return false;
        }

        /// <summary>
        /// Builds the table once. The Aim values are copied then, so later changes to Aim01–Aim05
        /// do not reach it. Returns null for a null or unknown clip; cmb03 plays mirrored.
        /// </summary>
        private static SMotion Motion(string clip)
        {
            if (motions == null)
            {
                motions = new Dictionary<string, SMotion>();
                motions["cmb01"] = new SMotion { d = SusMotionData.cmb01, n = 46, aim = Aim01 };
                motions["cmb02"] = new SMotion { d = SusMotionData.cmb02, n = 45, aim = Aim02 };
                motions["cmb03"] = new SMotion { d = SusMotionData.cmb03, n = 47, aim = Aim03, mirror = true };
                motions["cmb05"] = new SMotion { d = SusMotionData.cmb05, n = 48, aim = Aim05 };
            }
            SMotion m;
            if (clip == null || !motions.TryGetValue(clip, out m)) return null;
            return m;
        }

        /// <summary>
        /// True only if storm motion is on, the clip is listed and a motion exists for it.
        /// </summary>
        private static bool UseStorm(string clip)
        {
            return StormMotion && clip != null && StormStrikes.Contains(clip) && Motion(clip) != null;
        }

        /// <summary>
        /// Reads three floats at offset o and negates x for mirrored motion.
        /// </summary>
        private static Vector3 V(float[] d, int o, bool mir)
        {
            Vector3 v = new Vector3(d[o], d[o + 1], d[o + 2]);
            if (mir) v.x = -v.x;
            return v;
        }

        /// <summary>
        /// Each frame is a record of 33 floats: the elbow at offset 3, wrist 6, hand forward 9,
        /// hand back 12 and flex 15. A fractional frame blends the neighbouring records; F = 10.4
        /// uses records 10 and 11 (offsets 330 and 363) at t = 0.4. Mirroring negates x, and back
        /// is negated as well.
        /// </summary>
        private static void Sample(SMotion m, float F, out Vector3 E, out Vector3 W, out Vector3 fwd, out Vector3 back, out float flex)
        {
            F = Mathf.Clamp(F, 0f, m.n - 1);
            int i0 = Mathf.FloorToInt(F);
            int i1 = Mathf.Min(i0 + 1, m.n - 1);
            float t = F - i0;
            int o0 = i0 * 33;
            int o1 = i1 * 33;
            float[] d = m.d;
            bool mir = m.mirror;
            E = Vector3.Slerp(V(d, o0 + 3, mir), V(d, o1 + 3, mir), t);
            W = Vector3.Slerp(V(d, o0 + 6, mir), V(d, o1 + 6, mir), t);
            fwd = Vector3.Slerp(V(d, o0 + 9, mir), V(d, o1 + 9, mir), t).normalized;
            back = Vector3.Slerp(V(d, o0 + 12, mir), V(d, o1 + 12, mir), t).normalized;
            if (mir) back = -back;
            flex = Mathf.Lerp(d[o0 + 15], d[o1 + 15], t);
        }

        /// <summary>
        /// Rib yaw sits at offset 32 of each record; LerpAngle takes the short way across ±180°.
        /// </summary>
        private static float SampleRib(SMotion m, float F)
        {
            F = Mathf.Clamp(F, 0f, m.n - 1);
            int i0 = Mathf.FloorToInt(F);
            int i1 = Mathf.Min(i0 + 1, m.n - 1);
            return Mathf.LerpAngle(m.d[i0 * 33 + 32], m.d[i1 * 33 + 32], F - i0);
        }

        /// <summary>
        /// Plays a recorded move re-aimed at the target. The motion is rotated so the aim frame's
        /// wrist direction points at the target plus StormSide: first a yaw on the horizontal
        /// plane, then a pitch clamped to ±MaxPitch. Offsets are scaled to this arm's length. It
        /// returns false once the frame passes the last record, so Tick recovers.
        /// </summary>
        private bool StormPose(Hit h, Arm a, Vector3 S, Vector3 sideV, float grow, ref Vector3 W, ref Vector3 pole, ref Vector3 fwd, ref Vector3 back, ref float curl)
        {
            SMotion mo = Motion(h.clip);
            if (h.frame > mo.n - 1 + 0.01f) return false;
            Vector3 elbowF, wristF, fwdF, backF;
            float flex;
            Sample(mo, h.frame, out elbowF, out wristF, out fwdF, out backF, out flex);
            Vector3 aimWrist;
            Sample(mo, mo.aim, out _, out aimWrist, out _, out _, out _);

            Vector3 up = Vector3.up;
            Vector3 aimReach = aimRot * aimWrist;
            Vector3 toTarget = h.target + sideV * StormSide - S;
            Vector3 flatAim = Vector3.ProjectOnPlane(aimReach, up);
            Vector3 flatTarget = Vector3.ProjectOnPlane(toTarget, up);
            float yawFix = flatAim.sqrMagnitude > 0.0001f && flatTarget.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(flatAim, flatTarget, up) : 0f;
            Quaternion yawQ = Quaternion.AngleAxis(yawFix, up);
            Quaternion pitchQ = Quaternion.FromToRotation(yawQ * aimReach, toTarget);
            float pitch;
            Vector3 axis;
            pitchQ.ToAngleAxis(out pitch, out axis);
            // ToAngleAxis gives 0–360°; this converts to a signed angle before clamping.
            if (pitch > 180f) pitch -= 360f;
            pitch = Mathf.Clamp(pitch, -MaxPitch, MaxPitch);
            pitchQ = Quaternion.AngleAxis(pitch, axis);
            Quaternion frame = pitchQ * yawQ * aimRot;

            float k = Scale * grow * (a.lenU + a.lenF) / StormArmLen;
            Vector3 wrist = S + frame * wristF * k;
            Vector3 poleT = (frame * elbowF).normalized;
            Vector3 fwdT = frame * fwdF;
            Vector3 backT = frame * backF;
            float fixedCurl = h.clip == "cmb01" ? Curl01 : h.clip == "cmb02" ? Curl02 : h.clip == "cmb03" ? Curl03 : Curl05;
            // With a fixed curl, the curl eases to FollowCurl between frames aim+3 and aim+9; for
            // cmb01 with Aim01 = 14, that is frames 17 to 23.
            float curlT = fixedCurl >= 0f ? fixedCurl : flex * CurlK;
            if (fixedCurl >= 0f)
                curlT = Mathf.Lerp(fixedCurl, FollowCurl, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((h.frame - mo.aim - 3f) / 6f)));
            // For the mirrored move, hand-back is replaced by world up projected off the hand
            // direction.
            if (mo.mirror)
            {
                Vector3 upBack = Vector3.ProjectOnPlane(Vector3.up, fwdT);
                if (upBack.sqrMagnitude > 0.0001f) backT = upBack.normalized;
            }
            // Limits the wrist bend: if the hand is more than WristMax from the forearm line, it
            // is pulled back to exactly WristMax. For example, 44° becomes Slerp(…, 0.5) = 22°.
            if (fixedCurl >= 0f)
            {
                Vector3 fore = (wrist - (S + frame * elbowF * k)).normalized;
                float ang = Vector3.Angle(fore, fwdT);
                if (ang > WristMax) fwdT = Vector3.Slerp(fore, fwdT, WristMax / ang).normalized;
            }
            Vector3 reach = wrist - S;
            float full = (a.lenU + a.lenF) * Scale * grow;
            // If the reach is too short, the wrist is pushed out along it, or along the pole when
            // the reach is nearly zero.
            if (reach.magnitude < MinExt * full)
                wrist = S + (reach.sqrMagnitude > 1e-06f ? reach.normalized : poleT) * MinExt * full;

            if (LogStorm && a.logged != h.key)
            {
                a.logged = h.key;
                Plugin.Log.LogInfo("RMADARA_SUS6 storm clip=" + h.clip + " frame=" + h.frame.ToString("0.0") + " yawFix=" + yawFix.ToString("0") + " pitch=" + pitch.ToString("0") + " reach=" + (wristF.magnitude * k).ToString("0.00") + " target=" + toTarget.magnitude.ToString("0.00"));
            }

            // Blends from the segment start over BlendIn seconds. W is slerped around the
            // shoulder, so the hand swings on an arc instead of cutting through it.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(h.age / Mathf.Max(0.01f, BlendIn)));
            W = S + Vector3.Slerp(a.W0 - S, wrist - S, blend);
            pole = Vector3.Slerp(a.pole0, poleT, blend).normalized;
            fwd = Vector3.Slerp(a.fwd0, fwdT, blend).normalized;
            back = Vector3.Slerp(a.back0, backT, blend).normalized;
            curl = Mathf.Lerp(a.curl0, curlT, blend);
            return true;
        }

        /// <summary>
        /// Two-bone solve. The reach is clamped to 30–98.5% of the arm, and the elbow comes from
        /// the law of cosines, bent toward the pole projected off the reach line (or up if they are
        /// parallel). With lu = lf = 1 and dist = 1.2: along = 1.44/2.4 = 0.6 and off = √(1 − 0.36)
        /// = 0.8.
        /// </summary>
        private void Pose(Arm a, Vector3 S, Vector3 W, Vector3 poleDir, Vector3 fwd, Vector3 back, float curl, float foot, float grow)
        {
            float lu = a.lenU * Scale * grow;
            float lf = a.lenF * Scale * grow;
            Vector3 toW = W - S;
            float dist = Mathf.Clamp(toW.magnitude, 0.3f * (lu + lf), 0.985f * (lu + lf));
            Vector3 dir = toW.sqrMagnitude > 1e-06f ? toW.normalized : Vector3.down;
            Vector3 wrist = S + dir * dist;
            float along = (lu * lu - lf * lf + dist * dist) / (2f * dist);
            float off = Mathf.Sqrt(Mathf.Max(0f, lu * lu - along * along));
            Vector3 bend = Vector3.ProjectOnPlane(poleDir, dir);
            if (bend.sqrMagnitude < 1e-05f) bend = Vector3.ProjectOnPlane(Vector3.up, dir);
            bend.Normalize();
            Vector3 elbow = S + dir * along + bend * off;
            // Keeps the elbow at least 0.35 above the feet.
            if (elbow.y < foot + 0.35f) elbow.y = foot + 0.35f;

            // Each bone is reset to its rest rotation and then turned so its child lands on the
            // target. Parents go first because each step reads child positions that the previous
            // rotation moved.
            a.up.position = S;
            a.up.localRotation = a.rUp;
            a.up.rotation = Quaternion.FromToRotation(a.f1.position - a.up.position, elbow - S) * a.up.rotation;
            a.f1.localRotation = a.rF1;
            a.f1.rotation = Quaternion.FromToRotation(a.wr.position - a.f1.position, wrist - a.f1.position) * a.f1.rotation;
            a.f2.localRotation = a.rF2;
            a.wr.localRotation = a.rWr;

            // The wrist is turned so the hand-forward axis matches fwd, then twisted about fwd so
            // the hand-back axis lines up with back × BackSign.
            Quaternion aimed = Quaternion.FromToRotation(a.wr.rotation * a.handFwdL, fwd) * a.wr.rotation;
            Vector3 curBack = Vector3.ProjectOnPlane(aimed * a.handBackL, fwd);
            Vector3 wantBack = Vector3.ProjectOnPlane(back * BackSign, fwd);
            float twist = 0f;
            if (curBack.sqrMagnitude > 1e-06f && wantBack.sqrMagnitude > 1e-06f)
                twist = Vector3.SignedAngle(curBack, wantBack, fwd);
            // Rate-limited twist with dt no smaller than 1/240 s; at 60 fps that allows 9° per
            // frame.
            if (a.twInit)
                twist = Mathf.MoveTowardsAngle(a.prevTw, twist, TwistMax * Mathf.Max(Time.deltaTime, 0.004166667f));
            a.prevTw = twist;
            a.twInit = true;
            Quaternion hand = Quaternion.AngleAxis(twist, fwd) * aimed;
            Vector3 fore = (wrist - a.f1.position).normalized;
            // Part of the twist goes to forearm02, at most 60° with the defaults. The hand's world
            // rotation is set afterwards, so its final orientation is unchanged.
            float share = Mathf.Clamp(twist, -120f, 120f) * TwistShare;
            a.f2.rotation = Quaternion.AngleAxis(share, fore) * a.f2.rotation;
            a.wr.rotation = hand;

            // Each finger bends from rest about its stored local axis.
            for (int i = 0; i < a.fingers.Length; i++)
            {
                float c = curl * CurlSign * (a.thumb[i] ? ThumbScale : 1f);
                a.fingers[i].localRotation = a.fRest[i] * Quaternion.AngleAxis(c, a.fAxis[i]);
            }
        }

        /// <summary>
        /// Distance from p to the segment ab; a degenerate segment measures to a.
        /// </summary>
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Fade factor for one arm. d is the camera's nearest distance to the upper arm, the
        /// forearm and the hand (to finger index 8 when present). near goes from 0 at NearIn to 1
        /// at NearFar. rel fades the arm as it gets nearer the camera than the chest: d = 6 and
        /// chest 7.5 give a difference of 1.5, rel 0.5 and a result of 0.53.
        /// </summary>
        private float NearFade(int s)
        {
            Arm a = arms[s];
            Camera cam = Fx.Cam();
            if (a == null || !cam || !a.up) return 1f;
            Vector3 c = cam.transform.position;
            Vector3 tip = a.fingers != null && a.fingers.Length > 8 ? a.fingers[8].position : a.wr.position;
            float d = Mathf.Min(SegDist(c, a.up.position, a.f1.position), Mathf.Min(SegDist(c, a.f1.position, a.wr.position), SegDist(c, a.wr.position, tip)));
            float near = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearIn, NearFar, d));
            float rel = 1f;
            if (madara != null && madara.body)
            {
                float toChest = Vector3.Distance(c, madara.Chest());
                rel = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NearRel0, NearRel1, toChest - d));
            }
            return Mathf.Lerp(NearMinA, 1f, Mathf.Min(near, rel));
        }

        /// <summary>
        /// Applies the envelope to every look's tints. flare brightens the lines and rim and
        /// lightens the shell at the start of a build, falling to 0 once build reaches about 0.71.
        /// Inside Set, env is this parameter, not the field; it is reassigned per arm pair to fold
        /// in that side's near fade, then restored.
        /// </summary>
        private void Look(float env, float build)
        {
            float flare = 1f - Mathf.Clamp01(build * 1.4f);
            void Set(Look5 L)
            {
                if (L == null) return;
                float f = Mathf.Clamp01(env);
                L.shell.SetColor("_TintColor", new Color(Body.r * (1f + flare * 0.6f), Body.g * (1f + flare * 0.6f), Body.b * (1f + flare * 0.4f), Mathf.Clamp01(L.shellA * f)));
                if (L.lines)
                    L.lines.SetColor("_TintColor", new Color(LineCol.r * 0.5f, LineCol.g * 0.5f, LineCol.b * 0.5f, Mathf.Clamp01(L.lineA * f * (1f + flare))));
                if (L.rim)
                {
                    L.rim.SetFloat("_OffsetAmount", RimW / Scale);
                    L.rim.SetColor("_TintColor", new Color(RimCol.r * 0.5f, RimCol.g * 0.5f, RimCol.b * 0.5f, Mathf.Clamp01(L.rimA * f * (1f + flare))));
                }
                if (L.aura)
                {
                    L.aura.SetFloat("_OffsetAmount", AuraW / Scale);
                    L.aura.SetColor("_TintColor", new Color(SusanooArm.AuraC.r, SusanooArm.AuraC.g, SusanooArm.AuraC.b, Mathf.Clamp01(Aura5 * f)));
                }
            }
            Set(lRib);
            Set(lSpine);
            Set(lGirdle);
            // nearS moves toward the current fade at NearRate per second, with dt no smaller than
            // 1/240 s.
            float rate = Mathf.Max(Time.deltaTime, 0.004166667f) * NearRate;
            arms[0].nearS = Mathf.MoveTowards(arms[0].nearS, NearFade(0), rate);
            arms[1].nearS = Mathf.MoveTowards(arms[1].nearS, NearFade(1), rate);
            float baseEnv = env;
            float nearR = arms[0].nearS;
            float nearL = arms[1].nearS;
            env = baseEnv * nearR;
            Set(lArm);
            Set(lJoint);
            env = baseEnv * nearL;
            Set(lArmL);
            Set(lJointL);
            env = baseEnv;
            // A faded arm, with nearS at or below 0.6, stops writing depth in its depth pass, so
            // it does not hide transparent layers drawn after it.
            lArm.pre.SetInt("_ZWrite", nearR > 0.6f ? 1 : 0);
            lJoint.pre.SetInt("_ZWrite", nearR > 0.6f ? 1 : 0);
            lArmL.pre.SetInt("_ZWrite", nearL > 0.6f ? 1 : 0);
            lJointL.pre.SetInt("_ZWrite", nearL > 0.6f ? 1 : 0);
            NearLog = nearR < nearL ? nearR : nearL;
        }

        /// <summary>
        /// Per-arm state. Build fills the bones, rest rotations, curl axes and lengths. W, pole,
        /// fwd, back and curl are the current smoothed target, and the fields ending in 0 hold the
        /// pose at segment start. seg and logged remember hit keys, prevTw and twInit drive the
        /// twist limiter, and nearS is the smoothed near fade.
        /// </summary>
        private sealed class Arm
        {
            public Transform up, f1, f2, wr, palm;
            public Transform[] fingers;
            public Quaternion[] fRest;
            public Vector3[] fAxis;
            public bool[] thumb;
            public Quaternion rUp, rF1, rF2, rWr;
            public Vector3 handFwdL, handBackL;
            public float lenU, lenF;
            public Vector3 W, pole, fwd, back;
            public float curl;
            public bool init;
            public object seg;
            public object logged;
            public Vector3 W0, pole0, fwd0, back0;
            public float curl0;
            public float prevTw;
            public bool twInit;
            public float nearS = 1f;
        }

        /// <summary>
        /// One renderer group's layered materials plus their base alphas.
        /// </summary>
        private sealed class Look5
        {
            public Material pre, shell, lines, rim, aura;
            public float shellA, lineA, rimA;

            /// <summary>
            /// Order is the depth pass and shell, then lines, rim and aura when present; it becomes
            /// the renderer's material list.
            /// </summary>
            public Material[] Mats()
            {
                List<Material> list = new List<Material> { pre, shell };
                if (lines) list.Add(lines);
                if (rim) list.Add(rim);
                if (aura) list.Add(aura);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Recorded move: d holds n frame records of 33 floats, aim is the frame re-aimed at the
        /// target, and mirror flips it to the other side.
        /// </summary>
        private sealed class SMotion
        {
            public float[] d;
            public int n;
            public int aim;
            public bool mirror;
        }

        /// <summary>
        /// One active strike from the caller. key identifies the segment. age is the time since it
        /// began and hitAge the time of contact, both in seconds. play is its total length, frame
        /// the motion frame to sample, and target the world point it aims at.
        /// </summary>
        public struct Hit
        {
            public object key;
            public string clip;
            public float age;
            public float hitAge;
            public float play;
            public float frame;
            public Vector3 target;
        }
    }
}
