/*
 * Swaps a character model's own renderers and animators for a separately instantiated rig under a
 * presentation pivot, then drives that rig each frame with legacy Animation clips and procedural
 * bone edits. Build wires the rig into the model, creating skins, remapping the child locator and
 * framing the model panel; Start caches the bones and starts the first loop. Each LateUpdate then
 * places and turns the pivot (facing, wall running, flips), picks a clip from the current action,
 * the air state or the ground speed, and layers lean, gesture sampling and tuck on top in that
 * order. Lobby displays and bodiless models take a short branch that only manages lobby clips, and
 * FollowSkin mirrors the skin controller's index onto the rig.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using R2API;
using RoR2;
using RoR2.Skills;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// A value of 1000 makes Unity run this LateUpdate after components with the default order of
    /// 0, so the bone edits here land on top of poses those components wrote in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        /// <summary>
        /// Slerp factor from world up toward the surface normal, used as the body's up axis on a
        /// trunk; against a vertical trunk 0.22 tilts up by about 0.22 × 90 ≈ 20 degrees.
        /// </summary>
        public static float TrunkLean = 0.22f;            // 0 full horizontal, 1 wall-perpendicular
        // Displayed skins. Index 0 is the default slot; the rest are full-body texture swaps.
        public static readonly string[] SkinTex = { null, "Storm_3mdrbody_revived.png", null };   // null = rig default
        /// <summary>
        /// SkinTex, SkinIds, SkinTokens, SkinIcons, SkinRig and SkinGroup are parallel arrays
        /// indexed by skin slot and must keep one length; SkinIds.Length also bounds the Skin{i}
        /// children searched under Rig.
        /// </summary>
        public static readonly string[] SkinIds = { "RMadaraSkinEdo", "RMadaraSkinRevived", "RMadaraSkinWood" };
        public static readonly string[] SkinTokens = { "RMADARA_SKIN_DEFAULT", "RMADARA_SKIN_REVIVED", "RMADARA_SKIN_WOOD" };
        public static readonly string[] SkinIcons = { "skin_default", "skin_revived", "skin_wood" };
        public static readonly string[] SkinRig = { null, null, "RMadaraWood" };                   // RMadaraWood is an extra bundle
        /// <summary>
        /// The value is the i of the "Skin"+i child that stays active, so slots 0 and 1 both show
        /// Skin0, slot 2 shows Skin2, and a Skin1 child is switched off for every slot.
        /// </summary>
        public static readonly int[] SkinGroup = { 0, 0, 2 };                                      // Skin group under Rig: default/revived vs wood
        /// <summary>
        /// Stored only by a non-display Build; a display built before any gameplay model creates
        /// its own array and does not store it.
        /// </summary>
        public static SkinDef[] SharedSkins;                                                       // built once; every CharVisual reuses them
        public const string EdoAtlas = "Storm_3mdrbody_edo.png";

        private RMadaraRemoteMotion motion;
        /// <summary>
        /// Resolves lazily; while For(body) returns nothing the Unity bool test fails and the
        /// lookup is retried on the next access.
        /// </summary>
        private RMadaraRemoteMotion Motion => motion ? motion : (motion = RMadaraRemoteMotion.For(body));
        /// <summary>
        /// Compared against the relayed serial in LateUpdate so each relayed jump is checked for a
        /// flip once.
        /// </summary>
        int seenJumpSerial;                     // relayed jump ordinal already in the flip
        public bool isDisplay;
        public CharacterBody body;
        public Transform Presentation, Rig;
        private WallRun wall;
        private Quaternion wallRot = Quaternion.identity;
        private float wallBlend;
        private Vector3 wallPos;
        /// <summary>
        /// Smoothed signed distance of the core position from the wall contact along the normal;
        /// wallDistKnown false makes the first wall frame take the raw distance instead of easing
        /// from a stale value.
        /// </summary>
        private float wallDist;
        private bool wallDistKnown;
        public Animation Anim;
        public ActionPlay Action;               // per-skill authored clip override; beats the state machine
        public Gesture Gest;                    // override-layer pose sampled on top

        public string Current => current;
        public bool Dying;

        public SkinnedMeshRenderer[] GhostSources;
        string current;
        /// <summary>
        /// Starts at -1 so FollowSkin applies the first valid index it sees.
        /// </summary>
        int shownSkin = -1;

        public static CharVisual Find(CharacterBody b)
        {
            // Returns null when the body, its model locator or the model transform is missing.
            return b && b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<CharVisual>() : null;
        }

        // Bones are found by name inside Rig, cached per suffix.
        Transform[] bones;
        /// <summary>
        /// upper[i] marks bones under the spine; cachePos and cacheRot are reused buffers for
        /// ApplyGesture and share the bones array's length, set in Start.
        /// </summary>
        bool[] upper;
        Vector3[] cachePos;
        Quaternion[] cacheRot;
        /// <summary>
        /// Every rig bone name is this prefix plus a suffix such as "head", which is what Bone
        /// receives.
        /// </summary>
        public const string Prefix = "3mdr00t0 ";
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        /// <summary>
        /// A cached transform is reused only while it still passes the Unity bool test; a miss is
        /// cached as null, which fails that test, so a missing bone is searched again on every call
        /// with a linear scan for the first exact name match.
        /// </summary>
        public Transform Bone(string suffix)
        {
            if (boneCache.TryGetValue(suffix, out var f) && f) return f;
            // The scan includes inactive children, so bones under a switched-off skin group are
            // still found.
            if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
            string n = Prefix + suffix;
            f = null;
            foreach (Transform t in bones) if (t.name == n) { f = t; break; }
            boneCache[suffix] = f;
            return f;
        }

        public static CharVisual Build(GameObject model, bool display)
        {
            // The base geometry is removed and its animators switched off.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            foreach (Animator a in model.GetComponentsInChildren<Animator>(true)) a.enabled = false;

            var v = model.AddComponent<CharVisual>();
            v.isDisplay = display;
            // A presentation pivot between the model root and the rig.
            var pres = new GameObject("RMadara presentation pivot");
            pres.transform.SetParent(model.transform, false);
            v.Presentation = pres.transform;
            // The rig hangs under the pivot so LateUpdate can move and turn the whole rig without
            // touching the model root.
            var rig = Rigs.Instantiate("RMadara", pres.transform);
            v.Rig = rig.transform;
            v.Anim = rig.GetComponent<Animation>();
            HullOutline.Add(rig, "kao_0", HullOutline.FaceWidth);
            // Filled here because Build runs before Start and RemapChildLocator needs Bone; Start
            // rescans it.
            v.bones = rig.GetComponentsInChildren<Transform>(true);
            // the lobby display gets a small fill light in front of the face
            if (display)
            {
                var head = v.bones.FirstOrDefault(b => b.name == Prefix + "head");
                if (head)
                {
                    var li = new GameObject("RMadara lobby face light");
                    li.transform.SetParent(head, false);
                    // The light sits 0.55 in front of the model and 0.08 above the head, and is
                    // parented to the head so it follows head motion.
                    li.transform.position = head.position + model.transform.forward * 0.55f + Vector3.up * 0.08f;
                    var fill = li.AddComponent<Light>();
                    fill.type = LightType.Point; fill.range = 1.3f; fill.intensity = 1.1f;
                    fill.color = new Color(1f, 0.93f, 0.86f);
                    fill.shadows = LightShadows.None;
                }
            }

            // Only gameplay models get SusanooStrike; the lobby display does not.
            if (!display) model.AddComponent<SusanooStrike>().madara = v;

            var cm = model.GetComponent<CharacterModel>();
            if (cm)
            {
                // Every rig renderer, inactive ones included, becomes a base renderer with its
                // current shared material as default and shadow casting on.
                var infos = rig.GetComponentsInChildren<Renderer>(true).Select(r => new CharacterModel.RendererInfo
                {
                    renderer = r, defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false
                }).ToList();
                cm.baseRendererInfos = infos.ToArray();
                // The skins are defined once and reused by the lobby display.
                SkinDef[] skins;
                // A display reuses SharedSkins only if a gameplay Build has already run; otherwise
                // it falls through and builds its own.
                if (display && SharedSkins != null) skins = SharedSkins;
                else
                {
                    var made = new List<SkinDef>();
                    // Only slots that pass SkinOrder become SkinDefs, so the skin list index
                    // equals the slot only when no slot is dropped; FollowSkin maps back through
                    // SkinOrder.
                    foreach (int i in SkinOrder)
                    {
                        var sd = ScriptableObject.CreateInstance<SkinDef>();
                        sd.name = SkinIds[i]; sd.nameToken = SkinTokens[i]; sd.icon = Media.Icon(SkinIcons[i]);
                        sd.rootObject = model; sd.baseSkins = new SkinDef[0];
                        sd.rendererInfos = SkinInfos(infos, i);
                        sd.gameObjectActivations = SkinActivations(rig.transform, i);
                        sd.meshReplacements = new SkinDef.MeshReplacement[0];
                        sd.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                        sd.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                        // Looks up RoR2.SkinDefParams.FromSkinDef by reflection; if the type or
                        // method is absent the step is skipped, and if the skinDefParams field is
                        // absent SetValue is skipped through the null-conditional.
                        var fromSkinDef = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        if (fromSkinDef != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(sd, fromSkinDef.Invoke(null, new object[] { sd }));
                        made.Add(sd);
                    }
                    skins = made.ToArray();
                    if (!display) SharedSkins = skins;
                }
                var sk = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
                sk.skins = skins;
            }

            // Runs after the rig exists because the remap resolves names through Bone.
            v.RemapChildLocator(model);

            // a model panel frames its focus point and camera through these two transforms
            if (!display)
            {
                var panel = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                var focus = new GameObject("RMadaraPanelFocus").transform;
                focus.SetParent(model.transform, false);
                // Focus point 1 unit above the model root; the camera sits 1.2 to the left, 1.3 up
                // and 4 along the model's local +z.
                focus.localPosition = new Vector3(0f, 1f, 0f);
                var cam = new GameObject("RMadaraPanelCamera").transform;
                cam.SetParent(model.transform, false);
                cam.localPosition = new Vector3(-1.2f, 1.3f, 4f);
                panel.focusPointTransform = focus;
                panel.cameraPositionTransform = cam;
                // Bounds for the panel's zoom distance.
                panel.minDistance = 2.2f;
                panel.maxDistance = 6.5f;
                panel.modelRotation = Quaternion.identity;
            }
            return v;
        }

        // the default renderer infos, with the edo atlas swapped for the skin's own texture
        static CharacterModel.RendererInfo[] SkinInfos(List<CharacterModel.RendererInfo> infos, int s)
        {
            // The equality test below matches only when Rigs.Mat yields the same material object
            // the renderers already carry.
            var atlas = Rigs.Mat(EdoAtlas);
            var res = infos.ToArray();
            for (int i = 0; i < res.Length; i++)
                if (res[i].defaultMaterial == atlas && SkinTex[s] != null) res[i].defaultMaterial = Rigs.Mat(SkinTex[s]);
            return res;
        }

        // only the skin's own group under Rig is active
        static SkinDef.GameObjectActivation[] SkinActivations(Transform rig, int s)
        {
            // Transform.Find looks only at direct children of the rig; a missing Skin{i} child
            // adds no activation, and the one present child whose index equals SkinGroup[s] is
            // switched on.
            var list = new List<SkinDef.GameObjectActivation>();
            for (int i = 0; i < SkinIds.Length; i++)
            {
                var g = rig.Find("Skin" + i);
                if (g) list.Add(new SkinDef.GameObjectActivation { gameObject = g.gameObject, shouldActivate = i == SkinGroup[s] });
            }
            return list.ToArray();
        }

        public static ItemDisplayRuleSet NoRules;   // shared no-rules set

        // Installs an item display rule set with empty groups so no item visuals hang off the rig.
        public static void InstallRules()
        {
            try
            {
                // the group layout is taken from the stock Commando rule set
                var src = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                // The Commando rule set serves only as a template for group counts; the chain
                // expects its ModelLocator and CharacterModel to exist, and a missing one throws
                // into the catch.
                var rules = src ? src.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet : null;
                if (!rules) return;
                var t = typeof(ItemDisplayRuleSet);
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                NoRules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                NoRules.name = "idrsRMadaraNone";
                // Each runtime group array is copied at the same length with every group emptied,
                // so each index present in the Commando set exists here but carries no display
                // rules.
                foreach (var f in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    var fi = t.GetField(f, flags);
                    if (fi == null) continue;
                    var groups = fi.GetValue(rules) as DisplayRuleGroup[];
                    if (groups == null) continue;
                    var none = new DisplayRuleGroup[groups.Length];
                    for (int i = 0; i < groups.Length; i++) none[i] = new DisplayRuleGroup { rules = new ItemDisplayRule[0] };
                    fi.SetValue(NoRules, none);
                }
                // Applied to every CharacterModel under both plugin prefabs, inactive ones
                // included.
                foreach (var host in new[] { Plugin.Body, Plugin.Display })
                    if (host) foreach (var cm in host.GetComponentsInChildren<CharacterModel>(true)) cm.itemDisplayRuleSet = NoRules;
                Plugin.Log.LogInfo("RMADARA_ITEMS no-display rule set installed");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("RMADARA_ITEMS " + e.Message); }
        }

        // The cloned model's ChildLocator names bones of the base rig: point them at this rig's bones,
        // and add the names it lacks so lookups by name resolve too.
        void RemapChildLocator(GameObject model)
        {
            var cl = model.GetComponent<ChildLocator>();
            if (!cl) return;
            // Keys are ChildLocator names, values are rig bone suffixes; several names share a
            // bone, e.g. HandR, MuzzleRight and GunR all resolve to "r hand".
            var map = new Dictionary<string, string>
            {
                ["Head"] = "head", ["Chest"] = "spine1", ["Pelvis"] = "pelvis",
                ["HandR"] = "r hand", ["HandL"] = "l hand",
                ["MuzzleRight"] = "r hand", ["MuzzleLeft"] = "l hand",
                ["Stomach"] = "spine", ["FootR"] = "r foot", ["FootL"] = "l foot",
                ["ThighR"] = "r thigh", ["ThighL"] = "l thigh",
                ["UpperArmR"] = "r upperarm", ["UpperArmL"] = "l upperarm",
                ["LowerArmR"] = "r forearm", ["LowerArmL"] = "l forearm",
                ["CalfR"] = "r calf", ["CalfL"] = "l calf",
                ["GunR"] = "r hand", ["GunL"] = "l hand", ["Neck"] = "neck",
                ["Base"] = "trall", ["LeftJet"] = "spine1",
            };
            // The array is edited in place, so existing entries keep their indices and index-based
            // lookups for them still work.
            var pairs = cl.transformPairs;
            if (pairs == null) return;
            for (int i = 0; i < pairs.Length; i++)
                if (map.TryGetValue(pairs[i].name, out var bone))
                {
                    // A name whose bone cannot be found keeps its old transform.
                    var t = Bone(bone);
                    if (t) pairs[i].transform = t;
                }
            // New names are appended after the existing ones; a name already present is skipped
            // even if its remap above failed.
            var planted = pairs.ToList();
            foreach (var kv in map)
            {
                if (planted.Any(p => p.name == kv.Key)) continue;
                var t = Bone(kv.Value);
                if (t) planted.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
            }
            cl.transformPairs = planted.ToArray();
        }

        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            // Bodyless models take the lobby branch in LateUpdate.
            body = cm ? cm.body : null;     // null on the lobby ghost
            bones = Rig.GetComponentsInChildren<Transform>(true);
            // Cleared along with the rescan so no lookup from Build refers to an outdated array.
            boneCache.Clear();
            var spine = Bone("spine");
            // IsChildOf is also true for the spine itself, so spine and everything above it count
            // as upper body while pelvis and legs do not; with no spine bone every entry is false.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            // The display starts the lobby idle and immediately crossfades into the intro clip
            // over it.
            if (isDisplay) { PlayLoop("charsel_nut0", 1f); LobbyPose(LobbyIntro); }
            else PlayLoop("nut0", 1f);
        }

        // skins whose bundle or texture is missing drop their slot
        public static int[] SkinOrder => Enumerable.Range(0, SkinIds.Length)
            .Where(s => SkinRig[s] == null || Media.HasModel(SkinRig[s]))
            .Where(s => SkinTex[s] == null || System.IO.File.Exists(System.IO.Path.Combine(Media.Assets, SkinTex[s])))
            .ToArray();

        /// <summary>
        /// Degrees of yaw written to the pivot every lobby frame.
        /// </summary>
        public static float LobbyYaw = -28f;
        public static string LobbyIntro = "charsel11";   // first lobby clip, played once from a standing start
        /// <summary>
        /// Until this time LateUpdate lets the lobby clip play before freezing it or going back to
        /// the idle.
        /// </summary>
        private float lobbyPoseUntil;

        /// <summary>
        /// Ground speed sets run1 playback to speed / RunRef clamped to [RunMin, RunMax]: 4.5 gives
        /// 0.5, clamped up to 0.65; 18 gives 2, clamped down to 1.9.
        /// </summary>
        public static float RunRef = 9f;
        public static float RunMin = 0.65f;
        public static float RunMax = 1.9f;
        /// <summary>
        /// Degrees of lean at full weight for the spine, spine1, neck and head; a zero entry is
        /// skipped.
        /// </summary>
        public static float LeanSpine = 22f;
        /// <summary>
        /// Zero turns off the straightening pass in ApplyUpright.
        /// </summary>
        public static float UprightGain = 0f;
        /// <summary>
        /// Rate per second for uprightW, so going from 0 to 1 takes 1/8 s.
        /// </summary>
        public static float UprightIn = 8f;
        public static float LeanSpine1 = 18f;
        public static float LeanNeck = 3f;
        public static float LeanHead = 0f;

        float yawNow;                   // the yaw actually drawn, chasing Action.yaw
        float legWeight;
        /// <summary>
        /// Rates per second for legWeight: 14 reaches full leg weight in about 0.07 s, 7 releases
        /// it in about 0.14 s.
        /// </summary>
        public static float LegsIn = 14f, LegsOut = 7f;
        /// <summary>
        /// Seconds a committed gesture keeps once the body starts moving.
        /// </summary>
        public static float TailYield = 0.14f;

        /// <summary>
        /// None means no jump clip is being driven, Up plays the rise of jmp0, Crest holds a frozen
        /// frame of HoldClip.
        /// </summary>
        enum AirSt { None, Up, Crest }
        AirSt air = AirSt.None;
        bool groundedBefore = true;
        /// <summary>
        /// A second state of the jmp0 clip under its own name, so the frozen crest can crossfade
        /// from the rising jmp0 state.
        /// </summary>
        const string HoldClip = "jmp0_hold";
        /// <summary>
        /// Reset to 0 whenever grounded, so it holds only the current jump's lowest vertical speed.
        /// </summary>
        float airMin;                   // deepest vertical velocity of the current air phase
        float landUntil;
        const string LandClip = "lan0";
        /// <summary>
        /// A landing clip plays only when the air phase went below this vertical speed.
        /// </summary>
        public const float HardLandVy = -6f;

        float prevVy;
        /// <summary>
        /// Counts StartHold calls: one per entry into the crest or falling hold.
        /// </summary>
        public int FallEntries;

        /// <summary>
        /// Timers start at -9 so their windows read as long over at scene start.
        /// </summary>
        float snapFrom = -9f;
        Vector3[] snapPos;
        Quaternion[] snapRot;
        float snapLen;
        bool gestApplied;

        float flipStart = -9f, settleFrom = -9f;
        public static float FlipTime = 0.5f;
        public static float FlipPivot = 0.95f;
        static readonly string[] capeBones =
        {
            "l frontcape bone1", "l frontcape bone2", "l frontcape bone3", "l frontcape bone4",
            "r frontcape bone1", "r frontcape bone2", "r frontcape bone3", "r frontcape bone4",
            "l sidecape bone1", "l sidecape bone2", "r sidecape bone1", "r sidecape bone2",
            "l backcape bone1", "l backcape bone2", "r backcape bone1", "r backcape bone2"
        };
        /// <summary>
        /// Fraction slerped each frame toward the cape rest pose captured at flip start, damping
        /// the clip's cape motion.
        /// </summary>
        public static float CapeDamp = 0.65f;
        public static string FlipClip = "dsf0";
        /// <summary>
        /// Frames at 30 fps: 2 to 17 is 15 frames, 0.5 s of clip, played in FlipTime of 0.5 s, so
        /// at speed 1.
        /// </summary>
        public static float FlipFrom = 2f;
        public static float FlipTo = 17f;
        public static float FlipSettle = 0.22f;
        /// <summary>
        /// Degrees of limb rotation at full tuck weight in the procedural flip.
        /// </summary>
        public static float TuckHip = 100f;
        public static float TuckKnee = 120f;
        public static float TuckArm = 55f;
        public static float TuckElbow = 75f;
        public static float TuckSpine = 22f;

        public bool Flipping => Time.time - flipStart < FlipTime;
        /// <summary>
        /// Ignored while wall running. Captures the cape rest rotations, then either plays the flip
        /// clip as an action with the pelvis locked, or leaves flipStart to drive the procedural
        /// ApplyFlip and ApplyTuck.
        /// </summary>
        public void StartFlip()
        {
            if (wall && wall.ViewRunning) return;
            flipStart = Time.time; settleFrom = -9f;
            capeRest = new Quaternion[capeBones.Length];
            // A missing cape bone stores identity so capeRest stays aligned with capeBones.
            for (int i = 0; i < capeBones.Length; i++) { var b = Bone(capeBones[i]); capeRest[i] = b ? b.localRotation : Quaternion.identity; }
            if (Anim && Anim[FlipClip])
            {
                flipAct = new ActionPlay { clip = FlipClip, startF = FlipFrom, endF = FlipTo, duration = FlipTime };
                var pelvis = Bone("pelvis"); if (pelvis) pelvisLock = pelvis.localPosition;
                PlayAction(flipAct);
                // Resetting the air state makes AirStep choose a fresh rise or hold once the flip
                // action ends.
                air = AirSt.None;
            }
        }
        public bool Settling => Time.time - settleFrom < FlipSettle;
        Quaternion[] capeRest;
        ActionPlay flipAct;
        Vector3 pelvisLock;
        /// <summary>
        /// True only while the flip action is the one playing.
        /// </summary>
        bool ClipFlip => flipAct != null && Action == flipAct;

        // the flip clip ends: freeze its last frame, and if still airborne hold the jump's crest pose
        void SettleFlip()
        {
            // Clearing current makes the next PlayLoop crossfade even into the clip that was
            // playing before.
            Action = null; current = null;
            settleFrom = Time.time;
            // FlipTo / 30 is about 0.567 s; speed 0 plus Sample shows that last frame at once.
            var f = Anim[FlipClip]; if (f) { f.time = FlipTo / 30f; f.speed = 0f; Anim.Sample(); }
            var mtn = Motion;
            bool g = mtn ? mtn.Grounded : (body.characterMotor && body.characterMotor.isGrounded);
            var jump = Anim["jmp0"];
            // Grounded or without jmp0 the settle is cancelled, which also stops the cape
            // ease-back.
            if (g || !jump) { settleFrom = -9f; return; }
            if (!Anim[HoldClip]) Anim.AddClip(jump.clip, HoldClip);
            // Without a motion source the seed velocity is 0.
            float v0 = mtn ? mtn.Velocity.y : 0f;
            StartHold(FlipSettle);
            // Seeding the air state makes the next AirStep continue the fall: groundedBefore false
            // means it sees no take-off, so the rise is not restarted.
            groundedBefore = false; prevVy = v0; airMin = Mathf.Min(airMin, v0);
        }

        public string AirPhase => air.ToString();
        public const float UpStartF = 1f, UpEndF = 10f, HoldF = 20f;
        public const float UpTime = 0.42f;
        public const float CrestBlend = 0.40f;
        public const float WalkOffBlend = 0.18f;
        public const float CrestVy = 3f;
        /// <summary>
        /// Returns true when it has chosen the clip this frame (airborne, or inside a landing
        /// window), false to let LateUpdate pick run or idle.
        /// </summary>
        bool AirStep(CharacterMotor m, Vector3 vel, float flat)
        {
            bool ground = m.isGrounded;
            float vy = vel.y;
            // first is the frame of touchdown, lost the frame of leaving the ground.
            bool first = ground && !groundedBefore, lost = !ground && groundedBefore;
            groundedBefore = ground;
            var up = Anim["jmp0"];
            if (!up) return false;
            if (!Anim[HoldClip]) Anim.AddClip(up.clip, HoldClip);
            if (!ground)
            {
                airMin = Mathf.Min(airMin, vy);
                // If another clip took over, the state drops to None so the branches below pick a
                // clip again.
                if (air == AirSt.Up && current != "jmp0") air = AirSt.None;
                if (air == AirSt.Crest && current != HoldClip) air = AirSt.None;
                // The rise restarts from frame 1 on take-off or when vertical speed jumps by more
                // than 3 in a frame, e.g. a second jump from -2 to 8.
                if (vy > 4f && (lost || vy - prevVy > 3f))
                    StartUp(up, 0f);
                else if (air == AirSt.None)
                {
                    // A rise noticed late starts 0.12 s further into the clip.
                    if (vy > 4f)
                        StartUp(up, 0.12f);
                    else
                    {                                                   // walked off a ledge: freeze the pose and blend into the hold
                        // Walking off a ledge freezes every enabled clip where it is so the hold
                        // blends from that pose.
                        foreach (AnimationState s in Anim) if (s.enabled) s.speed = 0f;
                        StartHold(WalkOffBlend);
                    }
                }
                else if (air == AirSt.Up)
                {
                    // Stops the rise at frame 10 (about 0.333 s) while still climbing.
                    if (up.time >= UpEndF / 30f) up.speed = 0f;
                    // Below 3 units/s the pose crossfades to the frozen hold over 0.4 s.
                    if (vy < CrestVy) { up.speed = 0f; StartHold(CrestBlend); }
                }
                prevVy = vy;
                return true;
            }
            prevVy = vy;
            // Only a hard fall with the landing clip present plays it, crossfading over 0.08 s.
            if (first && air != AirSt.None && airMin < HardLandVy && Anim[LandClip])
            {
                var land = Anim[LandClip]; land.wrapMode = WrapMode.ClampForever; land.speed = 1f;
                Anim.CrossFade(LandClip, 0.08f); land.time = 0f; current = LandClip;
                // The landing window is 0.1 s when moving faster than 1.5 horizontally, otherwise
                // 0.3 s.
                landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
            }
            if (first || ground) { air = AirSt.None; airMin = 0f; }
            if (Time.time < landUntil && current == LandClip)
            {
                // Starting to move mid-landing cuts what remains of the window to 0.1 s.
                if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
                return true;
            }
            return false;
        }
        void StartUp(AnimationState js, float t)
        {
            // Plays frames 1 to 10 in UpTime: (10 - 1) / 30 / 0.42 ≈ 0.714 playback speed.
            js.wrapMode = WrapMode.ClampForever; js.speed = UpTime > 0f ? (UpEndF - UpStartF) / 30f / UpTime : 1f;
            Anim.CrossFade(js.name, 0.08f); js.time = UpStartF / 30f + t;
            current = js.name; air = AirSt.Up;
        }
        void StartHold(float blend)
        {
            var hold = Anim[HoldClip];
            // Frame 20 of the clip (about 0.667 s) frozen; both callers add HoldClip before
            // calling.
            hold.wrapMode = WrapMode.ClampForever; hold.speed = 0f; hold.time = HoldF / 30f;
            Anim.CrossFade(HoldClip, blend); current = HoldClip; air = AirSt.Crest;
            FallEntries++;
        }

        void PlayLoop(string clip, float speed)
        {
            // A missing clip is a no-op; the speed is updated even when the clip is already
            // current.
            var st = Anim[clip]; if (!st) return;
            st.speed = speed;
            // The crossfade happens only on a change of clip: 0.2 s into idle, 0.12 s into
            // anything else.
            if (current != clip) { Anim.CrossFade(clip, clip == "nut0" ? 0.2f : 0.12f); current = clip; }
        }
        public void PlayAction(ActionPlay a)
        {
            var st = Anim[a.clip];
            if (!st) { Plugin.Log.LogWarning("RMADARA_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            st.wrapMode = WrapMode.ClampForever;
            st.time = a.startF / 30f;
            // Plays frames startF to endF in duration seconds, e.g. 0 to 30 in 0.5 s gives speed
            // 2; the duration floor of 0.01 keeps the divisor above zero.
            st.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            Anim.CrossFade(a.clip, 0.08f);
            current = a.clip;
            Anim[a.clip].time = a.startF / 30f;
        }
        public void EndAction(ActionPlay a)
        {
            // Ending an action that was already replaced leaves the newer one running.
            if (Action == a) { Action = null; current = null; }
        }

        // A new gesture over a running one crossfades from a snapshot of the pose shown.
        public void PlayGesture(Gesture g, float crossFade = 0.1f)
        {
            // A snapshot is taken only when the previous gesture was applied last frame; the
            // snapshot crossfade then replaces the new gesture's own fade-in.
            if (Gest != null && gestApplied && bones != null)
            {
                // Buffers are reallocated only when the bone count changes.
                if (snapPos == null || snapPos.Length != bones.Length)
                { snapPos = new Vector3[bones.Length]; snapRot = new Quaternion[bones.Length]; }
                for (int i = 0; i < bones.Length; i++) { snapPos[i] = bones[i].localPosition; snapRot[i] = bones[i].localRotation; }
                snapFrom = Time.time;
                snapLen = crossFade;
                g.fadeIn = 0f;
            }
            g.started = Time.time;
            Gest = g;
        }
        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            // Only shortens: the end becomes at most now plus fade.
            if (Gest == g) { g.duration = Mathf.Min(g.duration, g.Age + fade); g.fadeOut = fade; }
        }

        public void LobbyPose(string clip)
        {
            var st = Anim[clip]; if (!st) return;
            st.wrapMode = WrapMode.ClampForever; st.speed = 1f;
            Anim.CrossFade(clip, 0.1f); st.time = 0f;
            current = clip;
            // Lets LateUpdate freeze the intro or return to the idle once the clip's length has
            // passed.
            lobbyPoseUntil = Time.time + st.length;
        }

        void LateUpdate()
        {
            // Once dying, the rig keeps its last pose and nothing here updates it.
            if (Dying) return;
            FollowSkin();
            if (isDisplay || !body)
            {
                // the lobby intro freezes on its last frame; anything else returns to the lobby idle
                if (current == LobbyIntro && Time.time > lobbyPoseUntil)
                {
                    var st = Anim[LobbyIntro];
                    if (st && st.speed != 0f)
                        { st.time = st.length; st.speed = 0f; st.weight = 1f; }
                }
                else if (current != LobbyIntro && current != "charsel_nut0" && Time.time > lobbyPoseUntil)
                    PlayLoop("charsel_nut0", 1f);
                if (isDisplay && Presentation) Presentation.localRotation = Quaternion.Euler(0f, LobbyYaw, 0f);
                return;
            }
            // The frame death is seen only sets the flag; updates stop from the next frame.
            if (!body.healthComponent.alive) { Dying = true; return; }

            float aim = Action != null ? Action.yaw : 0f;
            // At 900 degrees per second a 90 degree turn takes 0.1 s.
            yawNow = Mathf.MoveTowardsAngle(yawNow, aim, Time.deltaTime * 900f);

            Quaternion raw = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward)
                                                     : body.gameObject.transform.rotation;

            // Fetched lazily and retried while the body has no WallRun.
            if (!wall) wall = body.GetComponent<WallRun>();
            bool onWall = wall && wall.ViewRunning;
            // At 8 per second the wall blend goes from 0 to 1 in 0.125 s.
            wallBlend = Mathf.MoveTowards(wallBlend, onWall ? 1f : 0f, Time.deltaTime * 8f);
            if (onWall)
            {
                // Forward follows travel along the wall, up follows the wall normal.
                wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);

                // keep the body at a smoothed distance from the wall
                var n = wall.ViewNormal;
                var cpos = body.corePosition;
                float d = Vector3.Dot(cpos - wall.ViewContact, n);
                // Exponential smoothing toward the measured distance at rate HoldF (20); at 60 fps
                // each frame covers 1 - e^(-1/3) ≈ 28% of the gap.
                wallDist = wallDistKnown ? Mathf.Lerp(wallDist, d, 1f - Mathf.Exp(-Time.deltaTime * HoldF)) : d;
                wallDistKnown = true;
                // Projects the core back onto the smoothed distance and pushes it 0.06 out along
                // the normal.
                wallPos = cpos - n * wallDist + n * 0.06f;
                if (wall.ViewSurface == "RMadaraTrunkCollider")   // on a trunk the body leans only partly toward the surface
                {
                    var leanUp = Vector3.Slerp(Vector3.up, n, TrunkLean).normalized;
                    // Faces into the trunk, flattened onto the leaned up axis; when that is nearly
                    // zero the earlier wallRot stays.
                    var fwd = Vector3.ProjectOnPlane(-n, leanUp);
                    if (fwd.sqrMagnitude > 0.0001f) wallRot = Quaternion.LookRotation(fwd.normalized, leanUp);
                    // On a trunk the position follows the feet, 0.05 out from the surface.
                    wallPos = body.footPosition + n * 0.05f;
                }
            }
            else wallDistKnown = false;
            Quaternion target = onWall ? wallRot : raw * Quaternion.AngleAxis(yawNow, Vector3.up);
            // The first frame seeds presRot with the current rotation so the slerp does not start
            // from identity.
            if (!presRotSet) { presRot = Presentation.rotation; presRotSet = true; }
            // Frame-rate independent smoothing at rate 18 on a wall and 20 elsewhere.
            presRot = Quaternion.Slerp(presRot, target, 1f - Mathf.Exp(-Time.deltaTime * (onWall ? 18 : 20)));
            Presentation.rotation = presRot;

            var modelTf = body.modelLocator ? body.modelLocator.modelParentTransform : null;
            // Adds the feet's offset from the model parent to this model's root, falling back to
            // the raw foot position.
            Presentation.position = modelTf
                ? transform.position + (body.footPosition - modelTf.position)
                : body.footPosition;
            if (wallBlend > 0f)
                Presentation.position = Vector3.Lerp(Presentation.position, wallPos, wallBlend * wallBlend * (3f - 2f * wallBlend));
            // a relayed second jump of a remote player starts the flip
            var mtn = Motion;
            // Only a remote motion source relays jumps; local flips come through StartFlip calls
            // elsewhere.
            if (mtn && mtn.Remote && mtn.JumpSerial != seenJumpSerial)
            {
                seenJumpSerial = mtn.JumpSerial;
                // Only a second or later jump flips.
                if (mtn.JumpCount >= 2) StartFlip();
            }
            // Runs after the pivot is placed so the flip rotates the final pose about its pivot.
            ApplyFlip(onWall);
            // holdEnd keeps an action running past its duration; an expired flip clip settles
            // instead of just ending.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration)
            {
                if (ClipFlip) SettleFlip();
                else Action = null;
            }
            // a held action oscillates between loopA and loopB once its duration is over
            if (Action != null && Action.loopPeriod > 0f && Action.Age >= Action.duration && current == Action.clip)
            {
                var st = Anim[Action.clip];
                float ph = (Action.Age - Action.duration) / Action.loopPeriod;
                // Ping-pongs between loopA and loopB with a cosine ease: at phase 0 it shows
                // loopA, at 0.5 loopB, at 1 loopA again.
                if (st) { st.speed = 0f; st.time = Mathf.Lerp(Action.loopA, Action.loopB, 0.5f - 0.5f * Mathf.Cos(ph * 2f * Mathf.PI)) / 30f; }
            }
            if (Action == null)
            {
                var m = body.characterMotor;
                var rmtn = Motion;
                // Without a motion source velocity is zero, so the body shows idle and AirStep
                // sees no vertical speed.
                var vel = rmtn ? rmtn.Velocity : Vector3.zero;
                float speed = new Vector2(vel.x, vel.z).magnitude;
                if (onWall)
                {
                    if (wall.ViewStanding) PlayLoop("nut0", 1f);
                    else
                    {
                        var wvel = Vector3.ProjectOnPlane(vel, wall.ViewNormal);
                        // Wall-run playback is the in-plane speed / 8.5 clamped to [0.5, 1.7].
                        PlayLoop("run1", Mathf.Clamp(wvel.magnitude / 8.5f, 0.5f, 1.7f));
                    }
                }
                else if (!m || !AirStep(m, vel, speed))
                {
                    if (speed > 1.2f) PlayLoop("run1", Mathf.Clamp(speed / RunRef, RunMin, RunMax));
                    else PlayLoop("nut0", 1f);
                }
            }

            if (ClipFlip)
            {
                // the pelvis stays put during the flip clip and is released over its last fifth
                var pelvis = Bone("pelvis");
                float p = Action.Age / Mathf.Max(0.01f, Action.duration);
                // The lock holds fully until 80% of the clip, then eases to none by its end
                // through a clamped smoothstep.
                if (pelvis) pelvis.localPosition = Vector3.Lerp(pelvis.localPosition, pelvisLock, 1f - Mathf.SmoothStep(0f, 1f, (p - 0.8f) / 0.2f));
                // After 0.12 s, touching the ground aborts the flip clip.
                if (Action.Age > 0.12f && body.characterMotor && body.characterMotor.isGrounded)
                    { Action = null; current = null; }
                // Each frame pulls the cape 65% of the way toward its captured rest pose.
                for (int i = 0; i < capeBones.Length; i++) { var b = Bone(capeBones[i]); if (b && capeRest != null) b.localRotation = Quaternion.Slerp(b.localRotation, capeRest[i], CapeDamp); }
            }
            else if (capeRest != null && Time.time - settleFrom < FlipSettle)
            {
                // the cape eases back from its rest pose while the flip settles
                float restT = CapeDamp * (1f - Mathf.SmoothStep(0f, 1f, (Time.time - settleFrom) / Mathf.Max(0.01f, FlipSettle)));
                // The pull starts at CapeDamp and eases to 0 over FlipSettle.
                for (int i = 0; i < capeBones.Length; i++) { var b = Bone(capeBones[i]); if (b) b.localRotation = Quaternion.Slerp(b.localRotation, capeRest[i], restT); }
            }

            // Order matters: lean, then gesture, then tuck, each editing the pose the previous
            // steps left.
            ApplyUpright(onWall);
            ApplyGesture();
            ApplyTuck();
        }

        /// <summary>
        /// Called every frame but does work only when the controller's index changes. The index
        /// counts SkinDefs built from SkinOrder, so it is mapped back to a slot; an index beyond
        /// the order falls back to slot 0.
        /// </summary>
        void FollowSkin()
        {
            var sc = GetComponent<ModelSkinController>();
            if (!sc || !Rig) return;
            int cur = sc.currentSkinIndex;
            if (cur == shownSkin || cur < 0) return;
            shownSkin = cur;
            int[] order = SkinOrder;
            int s = cur < order.Length ? order[cur] : 0;
            for (int i = 0; i < SkinIds.Length; i++)
            {
                var g = Rig.Find("Skin" + i);
                if (g && g.gameObject.activeSelf != (i == SkinGroup[s])) g.gameObject.SetActive(i == SkinGroup[s]);
            }
            // the gear variants are texture swaps over one mesh: point the atlas material at the variant's texture
            var atlas = Rigs.Mat(EdoAtlas);
            var target = SkinTex[s] != null ? Rigs.Mat(SkinTex[s]) : atlas;
            var others = SkinTex.Where(x => x != null).Select(Rigs.Mat).ToList();
            var cm = GetComponent<CharacterModel>();
            var infos = cm ? cm.baseRendererInfos : null;
            // Writes both the base renderer info and the live renderer's shared material.
            if (infos != null) for (int i = 0; i < infos.Length; i++)
                if (infos[i].defaultMaterial == atlas || others.Contains(infos[i].defaultMaterial))
                {
                    infos[i].defaultMaterial = target;
                    if (infos[i].renderer) infos[i].renderer.sharedMaterial = target;
                }
            Plugin.Log.LogInfo("RMADARA_SKIN show index=" + cur + " skin=" + SkinIds[s] + " display=" + isDisplay);
        }

        public Vector3 Chest()
        {
            var chest = Bone("spine1");
            // Falls back to the core position, or to 1 unit above the model when there is no body.
            if (!chest) return body ? body.corePosition : transform.position + Vector3.up;
            return chest.position;
        }

        float uprightW;
        public static bool UprightLog;
        Quaternion presRot;
        bool presRotSet;
        // leans the upper body forward while running on the ground
        void ApplyUpright(bool onWall)
        {
            // Weight rises only while running on the ground with no action and no wall; leans
            // rotate about the pivot's forward axis.
            var rmtn = Motion;
            bool run = !onWall && Action == null && current == "run1" && body
                && (rmtn ? rmtn.Grounded : (body.characterMotor && body.characterMotor.isGrounded));
            uprightW = Mathf.MoveTowards(uprightW, run ? 1f : 0f, Time.deltaTime * UprightIn);
            var axis = presRot * Vector3.forward;
            // The segment log is built only when UprightLog is on.
            string log = UprightLog ? "UPRIGHT run=" + run : null;
            if (log != null)
                foreach (var seg in new[] { ("spine", "spine1"), ("spine1", "neck"), ("neck", "head") })
                {
                    var a = Bone(seg.Item1); var b = Bone(seg.Item2);
                    if (a && b)
                    {
                        var v = Vector3.ProjectOnPlane(b.position - a.position, axis);
                        if (v.sqrMagnitude >= 1e-6f) log += " " + seg.Item1 + "->" + seg.Item2 + " " + Vector3.SignedAngle(Vector3.up, v, axis).ToString("+0.0;-0.0");
                    }
                }
            if (uprightW > 0f)
            {
                // Rotates each segment's parent back by gain × weight of its measured angle from
                // up in the plane around the axis.
                if (UprightGain > 0f)
                    foreach (var seg in new[] { ("spine", "spine1"), ("spine1", "neck"), ("neck", "head") })
                    {
                        var a = Bone(seg.Item1); var b = Bone(seg.Item2);
                        if (!a || !b) continue;
                        var v = Vector3.ProjectOnPlane(b.position - a.position, axis);
                        if (v.sqrMagnitude < 1e-6f) continue;
                        float ang = Vector3.SignedAngle(Vector3.up, v, axis);
                        a.rotation = Quaternion.AngleAxis(-ang * UprightGain * uprightW, axis) * a.rotation;
                    }
                // Smoothstep of uprightW.
                float w = uprightW * uprightW * (3f - 2f * uprightW);
                if (LeanSpine != 0f)
                {
                    // the thighs keep their pose while the spine leans
                    var sp = Bone("spine"); var lt = Bone("l thigh"); var rt = Bone("r thigh");
                    if (sp && lt && rt)
                    {
                        // Thigh world poses are saved and restored so the spine rotation does not
                        // carry the legs.
                        var lp = lt.position; var rp = rt.position; var lr = lt.rotation; var rr = rt.rotation;
                        sp.rotation = Quaternion.AngleAxis(-LeanSpine * w, axis) * sp.rotation;
                        lt.SetPositionAndRotation(lp, lr); rt.SetPositionAndRotation(rp, rr);
                    }
                }
                foreach (var bl in new[] { ("spine1", LeanSpine1), ("neck", LeanNeck), ("head", LeanHead) })
                {
                    if (bl.Item2 == 0f) continue;
                    var t = Bone(bl.Item1);
                    if (t) t.rotation = Quaternion.AngleAxis(-bl.Item2 * w, axis) * t.rotation;
                }
            }
            if (log != null) Combat.Trace?.Invoke(log + " w=" + uprightW.ToString("0.00"));
        }
        // procedural flip when no flip clip is playing: a full turn about the presentation's right axis
        void ApplyFlip(bool onWall)
        {
            // Skips while a flip clip plays and for 0.05 s past its window, so the procedural turn
            // runs only for flips started without the clip.
            if (ClipFlip || (flipAct != null && Time.time - flipStart < FlipTime + 0.05f)) return;
            float raw = (Time.time - flipStart) / FlipTime;
            if (raw < 0f || raw >= 1f || onWall) return;
            // Smoothstep of progress, so the 360 degree turn starts and ends slowly.
            float t = raw * raw * (3f - 2f * raw);
            var q = Quaternion.AngleAxis(360f * t, presRot * Vector3.right);
            var pivot = Presentation.position + Vector3.up * FlipPivot;
            Presentation.rotation = q * presRot;
            // Rotates the position around a point FlipPivot above the feet, turning the body about
            // that point rather than about its feet.
            Presentation.position = pivot + q * (Presentation.position - pivot);
        }
        // tucks the limbs during the procedural flip
        void ApplyTuck()
        {
            // Any clip flip started before disables the procedural tuck.
            if (ClipFlip || flipAct != null) return;
            float raw = (Time.time - flipStart) / FlipTime;
            if (raw <= 0f || raw >= 1f || (wall && wall.ViewRunning)) return;
            // Weight ramps in over the first quarter and out over the last; at raw 0.125 the
            // ramp-in is smoothstep(0.5) = 0.5.
            float w = Mathf.SmoothStep(0f, 1f, raw / 0.25f) * (1f - Mathf.SmoothStep(0f, 1f, (raw - 0.75f) / 0.25f));
            if (w <= 0f) return;
            var axis = presRot * Vector3.right;
            // Applies deg × w about the world-space right axis ahead of the bone's current
            // rotation.
            void Rot(string bone, float deg)
            {
                var b = Bone(bone);
                if (b) b.rotation = Quaternion.AngleAxis(deg * w, axis) * b.rotation;
            }
            Rot("spine1", -TuckSpine);
            Rot("l thigh", -TuckHip); Rot("r thigh", -TuckHip);
            Rot("l calf", TuckKnee); Rot("r calf", TuckKnee);
            Rot("l upperarm", -TuckArm); Rot("r upperarm", -TuckArm);
            Rot("l forearm", -TuckElbow); Rot("r forearm", -TuckElbow);
        }

        // Samples the gesture clip over the animated pose: the upper body takes it fully, the legs
        // only while the gesture asks for them.
        void ApplyGesture()
        {
            // Reset first so PlayGesture takes a snapshot only after a frame in which a gesture
            // was actually applied.
            gestApplied = false;
            var g = Gest;
            // An action suppresses the gesture without clearing it; its age keeps counting.
            if (g == null || Action != null) return;
            float age = g.Age;
            if (age >= g.duration) { Gest = null; return; }
            var clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }
            bool grounded = body && body.characterMotor && body.characterMotor.isGrounded;
            // Squared horizontal speed: 4 means 2 units/s.
            float sq = body && Motion ? new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude : 0f;
            // a committed gesture cuts its tail short once the body moves
            if (g.commit && age > g.Play && sq > 4f && g.duration - age > TailYield)
            {
                // The shortened tail also becomes the fade-out.
                g.duration = age + TailYield;
                g.fadeOut = TailYield;
            }
            // Fade-in times fade-out; e.g. a 0.1 s fade-in at age 0.05 gives 0.5.
            float w = (g.fadeIn > 0f ? Mathf.Clamp01(age / g.fadeIn) : 1f) * Mathf.Clamp01((g.duration - age) / g.fadeOut);
            // Still means grounded under about 1.1 units/s (squared 1.2).
            bool still = grounded && sq < 1.2f;
            bool legs = (g.commit && grounded) || (g.fullBodyWhenStill && still) || (age >= g.legsFrom && age < g.legsUntil);
            legWeight = Mathf.MoveTowards(legWeight, legs ? 1f : 0f, Time.deltaTime * (legs ? LegsIn : LegsOut));
            // Caches the animated pose before sampling overwrites it.
            for (int i = 0; i < bones.Length; i++) { cachePos[i] = bones[i].localPosition; cacheRot[i] = bones[i].localRotation; }
            var rigPos = Rig.localPosition;
            var rigRot = Rig.localRotation;
            // Sampling writes the rig's transforms; its local pose is restored after so the clip
            // cannot move the rig root.
            clip.SampleAnimation(Rig.gameObject, g.Frame / 30f);
            Rig.localPosition = rigPos;
            Rig.localRotation = rigRot;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == Rig) continue;
                // Upper-body bones take w, the rest w × legWeight; at 0.999 or above the sampled
                // pose stays unblended.
                float bw = upper[i] ? w : w * legWeight;
                if (bw >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, bw);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, bw);
            }
            // Snapshot crossfade progress; snapLen 0 gives k = 1 and skips it.
            float k = snapLen > 0f ? (Time.time - snapFrom) / snapLen : 1f;
            if (k < 1f && snapPos != null && snapPos.Length == bones.Length)
            {
                // p falls from 1 to 0 with smoothstep, pulling from the snapshot toward the new
                // gesture.
                float p = 1f - k * k * (3f - 2f * k);
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == Rig) continue;
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, snapPos[i], p);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], p);
                }
            }
            // Marks that a gesture pose was applied this frame for the next PlayGesture.
            gestApplied = true;
        }
    }
}
