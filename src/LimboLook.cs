/*
 * Builds a scaled copy of the body rig that stands beside the caster's target and is posed frame
 * by frame through a fixed run of seven blows, timed by the actor's age. Start makes the clone,
 * gives every skinned renderer one shared inverted-texture material, and adds inflated skinned
 * shells for a dark edge and, when a distortion material is found, a refraction haze. LateUpdate
 * calls Show every frame. Show picks the blow, moves the clone when a new blow starts unless a
 * swap hold is active, scrubs the clip and fades the renderers. It also fires impact, ripple and
 * flash effects as the actor's strike and swap counters rise. On the client with authority over
 * the owner, the X skill becomes the swap skill while the clone is out, and its saved stock and
 * recharge come back when the clone swaps, finishes or is destroyed.
 */
using System;
using System.Collections.Generic;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace ReanimatedMadaraMod;
// Limbo's look: the body rig, posed blow by blow beside the target, with
// an inverted body material, an edge hull and a distortion haze.
public sealed class LimboLook : MonoBehaviour {
    // Clip key, first and last frame sampled, and the frame the blow lands on.
    private static readonly (string key, float first, float last, float hit)[] Blows = {
        ("cmb01",4,24, 13), ("cmb02",2,22, 10), ("cmb00",0,18, 4),
        ("cmb03",0,30, 10), ("cmb01",4,24, 13), ("cmb02",2,22, 10),
        ("cmb10",0,34, 14) };
    // The side of the target the clone stands on at each blow.
    private static readonly float[] SideDeg =
        { 82f, -95f, 100f, -76f, 90f, -104f, 86f };
    /// <summary>
    /// Supplies age, target, point, owner and the strike and swap counters; it must be set before
    /// Start, because Start's Show(0f) and BeginSwapSkill read it without a null check.
    /// </summary>
    public LimboActor actor;
    GameObject clone, hull, haze;
    Renderer[] hazeRends;
    Animation anim;
    Renderer[] rends, hullRends;
    ParticleSystem wisps;
    Material bodyMat, edge;
    /// <summary>
    /// Starts at -1 so the first Show treats blow 0 as new and places the clone.
    /// </summary>
    int shown = -1;
    /// <summary>
    /// Age at which the current blow's first sampled frame plays; the clip time and fadeIn are
    /// measured from it.
    /// </summary>
    float blowStart;
    /// <summary>
    /// Static, so every clone overwrites the same status line and the last Show to run wins.
    /// </summary>
    public static string LastInfo = "";
    public static float Scale = 1.5f;
    /// <summary>
    /// Impact tuning read on every strike; with HitMag and HitMagFin at 0 the central warp in
    /// Impact is skipped.
    /// </summary>
    public static float HitLife = 0.30f, HitLifeFin = 0.40f, HitMag = 0f,
        HitMagFin = 0f, HitSize = 1.6f, HitSizeR = 1.5f, FinScale = 1.6f,
        ContactUp = 1.6f, LobeLife = 0.17f, LobeMag = 3.5f, LobeLen = 1.3f,
        LobeW = 0.55f, LobeSpread = 14f, WarpLife = 0.30f, WarpLifeFin = 0.45f,
        WarpMag = 3.4f, WarpMagFin = 4.4f;
    public static int Lobes = 0, LobesFin = 0; // >0 turns the lobes back on
    /// <summary>
    /// NegLight and NegEmit are read only when the shared negative material is first built; ShadeA
    /// is read every frame.
    /// </summary>
    public static float ShadeA = 0.9f, NegLight = 0.55f, NegEmit = 0.45f;
    /// <summary>
    /// Seconds after a swap during which Show only turns the clone and does not move it to the next
    /// blow's spot.
    /// </summary>
    public static float SwapHold = 0.75f;
    public static Color EdgeCol = new Color(0f, 0f, 0f, 0.75f);
    /// <summary>
    /// Haze shells are pushed 0.09 out, against 0.035 for the edge hull, so the haze sits outside
    /// the edge.
    /// </summary>
    public static float HazeInflate = 0.09f;
    /// <summary>
    /// Addressable keys tried in this order; the first that loads wins.
    /// </summary>
    static readonly string[] DistortKeys = {
        "RoR2/Base/Common/VFX/Distortion/matDistortionFaded.mat",
        "RoR2/Base/Common/VFX/matDistortionFaded.mat",
        "RoR2/Base/Common/VFX/Distortion/matDistortion.mat",
        "RoR2/Base/Common/VFX/matDistortion.mat" };
    public static float RippleA = 0.10f;
    public static float FlashLife = 0.16f;
    float holdUntil;
    /// <summary>
    /// Stays at zero until the first placement; Show treats zero as "not placed yet" and skips the
    /// ripple there.
    /// </summary>
    Vector3 clonePos;
    Quaternion cloneRot;
    /// <summary>
    /// Set once the closing ripple has fired so it plays a single time.
    /// </summary>
    bool fxEnd;
    /// <summary>
    /// One block shared by all clones; GetPropertyBlock refills it for each renderer before _Fade
    /// is written.
    /// </summary>
    static MaterialPropertyBlock fadeMpb;
    /// <summary>
    /// Built once and shared by every clone; NegativeMat returns the cached one.
    /// </summary>
    static Material negMat;
    static Texture2D negTex;
    static Sprite swapIcon;
    static Texture2D sharpRing;
    static Material distort;
    /// <summary>
    /// Attempts so far and the real time of the last one; distortAt starts at -99 so the first
    /// access tries at once.
    /// </summary>
    static int distortTries;
    static float distortAt = -99f;
    /// <summary>
    /// Count of slot-diagnostic log lines written, at most three, spaced by swapDiagAt.
    /// </summary>
    int swapDiag;
    float swapDiagAt;
    /// <summary>
    /// Time a remote swap was seen; zero means no flash is pending at the owner's new spot.
    /// </summary>
    float remoteFlashAt;
    int seenSwap;
    /// <summary>
    /// Set by LocalSwap so the swap-counter rise that follows is not replayed as a remote swap.
    /// </summary>
    bool localSwapped;
    /// <summary>
    /// Last strike number handled; each rise of actor.strikeNo plays one Impact.
    /// </summary>
    int lastStrike;
    // The swap icon: the X icon inverted into an opaque texture.
    public static Sprite SwapIcon {
        // Built on first use and cached; if the icon is missing, Invert returns a white texture,
        // so the sprite is still created.
        get { if (!swapIcon) { var f = Media.Icon("x_limbo");
                var t = Invert(f ? f.texture : null);
                swapIcon = Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                    new Vector2(0.5f, 0.5f)); }
            return swapIcon; }
    }
    // While the clone is out the X slot becomes Limbo: Swap; the saved
    // stock and stopwatch are restored when the override is removed.
    GenericSkill xSkill;
    bool swapOn;
    int savedStock;
    /// <summary>
    /// savedAt is when the override went on; the time since then is credited to the recharge
    /// stopwatch on revert.
    /// </summary>
    float savedWatch, savedAt;
    void Start() {
        clone = Rigs.Instantiate("RMadara");
        clone.transform.localScale = Vector3.one * Scale;
        anim = clone.GetComponent<Animation>();
        // Autoplay is stopped so the pose comes only from the clip time that Show sets and
        // samples.
        if (anim) { anim.playAutomatically = false; anim.Stop(); }
        bodyMat = NegativeMat();
        edge = Fx.Transparent(false);
        edge.mainTexture = Texture2D.whiteTexture;
        edge.SetColor("_TintColor", EdgeCol);
        // Culling front faces leaves the inflated shell's back faces, which show just at the silhouette.
        edge.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front); // front faces: inside-out, flush edge
        // Queue 3001 draws the edge after the standard transparent queue (3000).
        edge.renderQueue = 3001;
        // Includes inactive children; shadows are off on the clone and later on its shells.
        foreach (var r in rends = clone.GetComponentsInChildren<SkinnedMeshRenderer>(
                true)) { r.sharedMaterial = bodyMat; r.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off; }
        hull = new GameObject("RMadaraLimboEdge");
        hull.transform.SetParent(clone.transform, false);
        hullRends = BuildHulls(rends, 0.035f, edge, "edge");
        // The whole-model refraction haze: same mesh and bones, pushed a
        // little further out and drawn with the distortion material.
        var dist = Distort;
        // Without a distortion material no haze is built and hazeRends stays null, which Show
        // checks.
        if (dist) {
            haze = new GameObject("RMadaraLimboHaze");
            haze.transform.SetParent(clone.transform, false);
            hazeRends = BuildHulls(rends, HazeInflate, dist, "haze");
        }
        // Places and poses the clone before its first rendered frame.
        Show(0f);
        BeginSwapSkill();
    }
    // Copies the mesh with every vertex pushed outward. Vertices that
    // share a position are pushed along the averaged normal so no seam
    // splits.
    internal static Mesh Inflate(Mesh src, float d) {
        // Works on a copy so the shared source mesh is left unchanged.
        var mesh = Object.Instantiate(src);
        var v = mesh.vertices;
        var n = mesh.normals;
        // Without one normal per vertex the copy comes back uninflated.
        if (n == null || n.Length != v.Length)
            return mesh;
        // Positions are snapped to a 1/400 grid (2.5 mm), so for example x = 0.1003 and x = 0.1010
        // both round to 40 and share a bucket.
        var buckets = new Dictionary<Vector3Int, Vector3>();
        for (var i = 0; i < v.Length; i++) {
            var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 400f),
                Mathf.RoundToInt(v[i].y * 400f),
                Mathf.RoundToInt(v[i].z * 400f));
            // On the first hit acc stays zero, so the bucket starts at that vertex's normal.
            buckets.TryGetValue(key, out var acc);
            buckets[key] = acc + n[i];
        }
        for (var i = 0; i < v.Length; i++) {
            var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 400f),
                Mathf.RoundToInt(v[i].y * 400f),
                Mathf.RoundToInt(v[i].z * 400f));
            // If a bucket's normals cancel out, the normalized sum is zero and those vertices do
            // not move.
            v[i] += buckets[key].normalized * d;
        }
        mesh.vertices = v;
        mesh.RecalculateBounds();
        return mesh;
    }
    // One inflated shell per skinned renderer, same bones and bounds so it
    // animates in lockstep.
    internal static Renderer[] BuildHulls(Renderer[] rends, float d, Material m, string name) {
        var made = new List<Renderer>();
        foreach (var r in rends) {
            // Only skinned renderers with a mesh get a shell; the others are skipped.
            if (!(r is SkinnedMeshRenderer smr) || !smr.sharedMesh) continue;
            var mesh = Inflate(smr.sharedMesh, d);
            var go = new GameObject(name);
            // The shell sits beside the source under the same parent, with the same local
            // transform.
            go.transform.SetParent(smr.transform.parent, false);
            go.transform.localPosition = smr.transform.localPosition;
            go.transform.localRotation = smr.transform.localRotation;
            var h = go.AddComponent<SkinnedMeshRenderer>();
            h.sharedMesh = mesh;
            // Sharing bones and root bone makes the shell follow every sampled pose; copied bounds
            // and updateWhenOffscreen keep it skinned when the source bounds leave view.
            h.bones = smr.bones;
            h.rootBone = smr.rootBone;
            h.localBounds = smr.localBounds;
            h.updateWhenOffscreen = true;
            h.sharedMaterial = m;
            h.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            made.Add(h);
        }
        return made.ToArray();
    }
    void OnDestroy() {
        // The hull and haze are children of the clone and go with it; their inflated meshes are
        // this clone's own copies.
        foreach (var set in new[] { hullRends, hazeRends })
            if (set != null) foreach (var h in set) if (h) Object.Destroy(((SkinnedMeshRenderer)h).sharedMesh);
        if (clone) Object.Destroy(clone);
        // The player gets X back the instant the clone goes away.
        EndSwapSkill();
    }
    /// <summary>
    /// Returns a new mipmapped RGBA32 copy with the colour channels flipped; a null or unreadable
    /// source yields the white texture.
    /// </summary>
    public static Texture2D Invert(Texture2D src) {
        if (!src) return Texture2D.whiteTexture;
        Color32[] px;
        try { px = src.GetPixels32(); } catch { return Texture2D.whiteTexture; }
        for (var i = 0; i < px.Length; i++) {
            var c = px[i];
            // Alpha is kept. For example (200, 50, 0, 255) becomes (55, 205, 255, 255).
            px[i] = new Color32((byte)(255 - c.r), (byte)(255 - c.g),
                (byte)(255 - c.b), c.a);
        }
        var t = new Texture2D(src.width, src.height,
            TextureFormat.RGBA32, true);
        t.wrapMode = src.wrapMode;
        t.filterMode = FilterMode.Bilinear;
        t.anisoLevel = 4;
        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    public static Material NegativeMat() {
        // The first call builds the material from the body texture, and later calls reuse it.
        if (negMat) return negMat;
        negTex = Invert(Media.Texture("Storm_3mdrbody_edo.png"));
        negMat = new Material(Rigs.Mat("Storm_3mdrbody_edo.png")) {
            mainTexture = negTex,
            color = new Color(NegLight, NegLight, NegLight) };
        if (negMat.HasProperty("_SpecularStrength"))
            negMat.SetFloat("_SpecularStrength", 0f); // no sheen / gloss sparks
        WoodKit.Glow(negMat, new Color(NegEmit, NegEmit, NegEmit));
        negMat.EnableKeyword("DITHER");
        if (negMat.HasProperty("_DitherOn"))
            negMat.SetFloat("_DitherOn", 1f);
        return negMat;
    }

    // Reverts any other clone's override for the same owner before setting
    // ours, so a double cast cannot leak an override onto the body.
    void BeginSwapSkill() {
        // The owner may be gone, in which case nothing is overridden.
        var owner = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
        // Only the client with authority over the owner's body changes its skill slot.
        if (!owner || !owner.hasEffectiveAuthority) return;
        var slots = owner.GetComponent<ExtraSkillLocator>();
        if (!slots || !slots.extraFirst || SkillSetup.LimboSwap == null) return;
        // Any other clone of the same owner that still holds the override gives it back first.
        foreach (var other in Object.FindObjectsOfType<LimboLook>())
            if (other != this && other.swapOn && other.actor &&
                other.actor.owner == actor.owner)
                other.EndSwapSkill();
        xSkill = slots.extraFirst;
        savedStock = xSkill.stock;
        savedWatch = xSkill.rechargeStopwatch;
        savedAt = Time.time;
        xSkill.SetSkillOverride(this, SkillSetup.LimboSwap,
            GenericSkill.SkillOverridePriority.Replacement);
        // One charge so the swap can be used at once, whatever X had.
        xSkill.stock = 1;
        swapOn = true;
        Plugin.Log.LogInfo("RMADARA_LIMBO_SWAP ready (X = Limbo: Swap) savedStock=" +
            savedStock + " savedWatch=" + savedWatch.ToString("0.00"));
    }
    public void EndSwapSkill() {
        // Calls after the first do nothing; OnDestroy, LocalSwap and Show can each reach this.
        if (!swapOn || !xSkill) { swapOn = false; return; }
        swapOn = false;
        xSkill.UnsetSkillOverride(this, SkillSetup.LimboSwap,
            GenericSkill.SkillOverridePriority.Replacement);
        var interval = xSkill.finalRechargeInterval;
        xSkill.stock = savedStock;
        // A partly spent charge keeps recharging as if never interrupted, capped 0.05 s short of
        // the interval. For example, savedWatch 2 and 3 s away with interval 8 gives min(5, 7.95)
        // = 5.
        if (savedStock < xSkill.maxStock)
            xSkill.rechargeStopwatch = Mathf.Min(savedWatch + (Time.time - savedAt),
                Mathf.Max(0f, interval - 0.05f));
        Plugin.Log.LogInfo("RMADARA_LIMBO_SWAP reverted (X = Limbo) stock=" +
            xSkill.stock + " stopwatch=" + xSkill.rechargeStopwatch.ToString("0.00") +
            "/" + interval.ToString("0.0"));
    }
    /// <summary>
    /// Returns the first clone of this owner that still holds the override, or null.
    /// </summary>
    public static LimboLook For(GameObject owner) {
        foreach (var c in Object.FindObjectsOfType<LimboLook>())
            if (c && c.actor && c.actor.owner == owner && c.swapOn) return c;
        return null;
    }
    public Vector3 ClonePos => clonePos;
    /// <summary>
    /// Moves the clone to p, holds it there for SwapHold seconds facing the target, and flashes at
    /// p.
    /// </summary>
    public void SwapTo(Vector3 p) {
        var b = actor.TargetBody;
        var to = b ? b.corePosition : actor.point;
        clonePos = p;
        holdUntil = Time.time + SwapHold;
        var d = Aim.Flat(to - p);
        // If the target is at p, the clone keeps its earlier facing.
        if (d.sqrMagnitude > 1e-4f) cloneRot = Quaternion.LookRotation(d);
        Flash(p);
    }
    // The swap on the client who cast it: the clone takes the old spot at
    // once, both ends flash, and X is given back.
    public void LocalSwap(Vector3 oldFoot, Vector3 newFoot) {
        localSwapped = true;
        SwapTo(oldFoot);
        Flash(newFoot);
        EndSwapSkill();
    }
    /// <summary>
    /// A white additive core (size 3.4) under a dark ring (size 4.2) that lasts 0.06 s longer; the
    /// root is removed after 0.6 s.
    /// </summary>
    public static void Flash(Vector3 p) {
        var root = new GameObject("RMadaraLimboSwapFlash");
        root.transform.position = p + Vector3.up * 1.1f;
        root.AddComponent<DestroyAfter>().life = 0.6f;
        var cam = Fx.Cam();
        var core = Fx.Quad(root.transform, Fx.Additive(Fx.Soft), "core");
        core.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor",
            Color.white);
        var coreRing = core.AddComponent<LimboRing>();
        coreRing.size = 3.4f;
        coreRing.cam = cam;
        coreRing.life = FlashLife;
        var ring = Fx.Quad(root.transform, Fx.AlphaTex(Fx.Ring), "ring");
        ring.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor",
            new Color(0f, 0f, 0f, 0.85f));
        var outer = ring.AddComponent<LimboRing>();
        outer.size = 4.2f;
        outer.cam = cam;
        outer.life = FlashLife + 0.06f;
    }
    /// <summary>
    /// Each blow starts 0.25 s before its strike time; the list is searched from the end so the
    /// latest started blow wins, and from FinalAt - 0.25 the finisher (6) is chosen.
    /// </summary>
    int BlowIndex(float age) {
        if (age >= LimboActor.FinalAt - 0.25f) return 6;
        for (var b = LimboActor.StrikeAt.Length - 1; b >= 0; b--)
            if (age >= LimboActor.StrikeAt[b] - 0.25f) return b;
        return 0;
    }

    void LateUpdate() {
        // With the actor gone this component removes itself, and OnDestroy then takes the clone
        // and gives X back.
        if (!actor) { Destroy(this); return; }
        Show(actor.Age);
    }
    void Show(float age) {
        if (!clone) return;
        var body = actor.TargetBody;
        var owner = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
        var at = body ? body.corePosition : actor.point;
        // Radius at least 0.5, or 0.8 with no target body.
        var r = body ? Mathf.Max(body.radius, 0.5f) : 0.8f;
        var i = BlowIndex(age);
        var blow = Blows[i];
        var strikeAt = i == 6 ? LimboActor.FinalAt : LimboActor.StrikeAt[i];
        float fadeIn, fadeOut, finish, k;
        // The clone moves only when the blow changes; between changes it stays put.
        if (i != shown) {
            shown = i;
            // Puts the hit frame on the strike time at 30 fps. For cmb01, (13 - 4) / 30 = 0.3 s
            // before the strike.
            blowStart = strikeAt - (blow.hit - blow.first) / 30f;
            var cam = Fx.Cam();
            // Beside the target, across the camera's view (or the owner's
            // when there is no camera).
            var viewDir = cam
                ? Aim.Flat(at - cam.transform.position)
                : (owner ? Aim.Flat(at - owner.corePosition) : Vector3.forward);
            // -viewDir points from the target toward the viewer; turning it by SideDeg puts the
            // clone off to one side, e.g. 90° is square to the view.
            var rel = Quaternion.Euler(0f, SideDeg[i], 0f) * -viewDir;
            // The spot is r + 1.1 out from the target's feet; with r = 0.5 that is 1.6.
            var ideal = (body ? body.footPosition
                : Combat.Ground(at + Vector3.up, 6f))
                + rel * (r + 1.1f);
            // Snapped to ground found from 3 above, within 8, when there is any.
            if (Combat.TryGround(ideal + Vector3.up * 3f, 8f, out var g))
                ideal = g;
            // For a flying target the clone hangs 0.9 below its core instead of on the ground.
            if (body && body.isFlying)
                ideal = new Vector3(ideal.x, at.y - 0.9f, ideal.z);
            if (Time.time < holdUntil) {
                var hold = Aim.Flat(at - clonePos);
                if (hold.sqrMagnitude > 1e-4f) cloneRot = Quaternion.LookRotation(hold);
            } else {
                var old = clonePos;
                clonePos = ideal;
                cloneRot = Quaternion.LookRotation(Aim.Flat(at - ideal));
                // A smaller ripple marks the spot the clone leaves, then Blink marks the new one.
                if (old != Vector3.zero) Ripple(old, 0.8f);
                Blink(ideal);
            }
        }
        if (actor.swapCount > seenSwap) {
            seenSwap = actor.swapCount;
            // A swap caused by LocalSwap on this client was already shown, so only the flag is
            // cleared.
            if (!localSwapped) { SwapTo(actor.swapPos); remoteFlashAt = Time.time; }
            localSwapped = false;
        }
        // On remote clients the flash at the owner's new spot waits until
        // the owner has actually moved, or half a second at most.
        if (remoteFlashAt > 0f) {
            var ownerBody = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
            if (!ownerBody) remoteFlashAt = 0f;
            else {
                var moved = ownerBody.footPosition - actor.swapPos;
                // The owner counts as moved once more than 2 away (squared distance 4) from the
                // swap point.
                if (moved.sqrMagnitude > 4f || Time.time - remoteFlashAt > 0.5f) {
                    Flash(ownerBody.footPosition);
                    remoteFlashAt = 0f;
                }
            }
        }
        clone.transform.SetPositionAndRotation(clonePos, cloneRot);
        if (anim && anim[blow.key]) {
            var st = anim[blow.key];
            if (!anim.IsPlaying(blow.key)) anim.Play(blow.key);
            st.speed = 0f;
            // The clip is frozen (speed 0) and scrubbed by hand, clamped to frames first..last.
            // For cmb01 at 0.1 s into the blow: 4 + 3 = frame 7, so time 7/30 s.
            st.time = Mathf.Clamp(blow.first + (age - blowStart) * 30f,
                blow.first, blow.last) / 30f;
            anim.Sample(); // positions only; the spot stays ours
        }
        // Fades in over the first 0.12 s of the blow.
        fadeIn = Mathf.Clamp01((age - blowStart) / 0.12f);
        // Fades out over the 0.1 s before the next blow starts; the finisher uses 99 so it never
        // fades here.
        fadeOut = Mathf.Clamp01(((i < 6
            ? (i + 1 < LimboActor.StrikeAt.Length ? LimboActor.StrikeAt[i + 1]
                : LimboActor.FinalAt) - 0.25f
            : 99f) - age) / 0.1f);
        // After the finisher, everything fades from 1 to 0 over 0.5 s starting at FinalAt + 0.25.
        finish = 1f - Mathf.Clamp01((age - LimboActor.FinalAt - 0.25f) / 0.5f);
        // For example 0.06 s into a blow gives fadeIn 0.5, so k is 0.5 if the other two factors
        // are 1.
        k = fadeIn * fadeOut * finish;
        if (fadeMpb == null) fadeMpb = new MaterialPropertyBlock();
        foreach (var rend in rends) {
            rend.GetPropertyBlock(fadeMpb);
            fadeMpb.SetFloat("_Fade", Mathf.Clamp01(ShadeA * k));
            rend.SetPropertyBlock(fadeMpb);
        }
        // The haze can only be on or off, so it shows only while k is above 0.25.
        if (hazeRends != null)
            foreach (var h in hazeRends)
                if (h) h.enabled = k > 0.25f;
        edge.SetColor("_TintColor", new Color(EdgeCol.r, EdgeCol.g, EdgeCol.b,
            EdgeCol.a * k));
        if (actor.strikeNo > lastStrike) {
            lastStrike = actor.strikeNo;
            // Strike 7 is treated as the finisher.
            Impact(at, r, lastStrike == 7, body);
        }
        if (!fxEnd && age > LimboActor.FinalAt + 0.3f) {
            fxEnd = true;
            Ripple(clonePos, 1f);
        }
        // X is handed back once the finisher time has passed.
        if (swapOn && age > LimboActor.FinalAt) EndSwapSkill();
        // Logs the slot state at most three times, 0.5 s apart.
        if (swapOn && xSkill && swapDiag < 3 && Time.time >= swapDiagAt) {
            swapDiag++;
            swapDiagAt = Time.time + 0.5f;
            Plugin.Log.LogInfo("RMADARA_LIMBO_SWAP slot skill=" +
                (xSkill.skillDef ? xSkill.skillDef.skillName : "-") +
                " stock=" + xSkill.stock + "/" + xSkill.maxStock +
                " canExecute=" + xSkill.CanExecute());
        }
        LastInfo = "age=" + age.ToString("0.00") + " blow=" + i + " clip=" + blow.key +
            " k=" + k.ToString("0.00") + " clone=" + clonePos.ToString("F1") +
            " target=" + (body ? body.name.Replace("(Clone)", "") : "none") +
            " strikes=" + lastStrike;
    }
    // A thin bright ring on transparent, for the ripple quads.
    static Texture2D SharpRing {
        get {
            if (!sharpRing) {
                // 256×256 texture whose alpha peaks at 0.9 of the radius and falls to 0 at 0.035
                // either side; a pixel at 0.92 gets 1 - 0.02/0.035 ≈ 0.43.
                sharpRing = new Texture2D(256, 256, TextureFormat.RGBA32, true) {
                    wrapMode = TextureWrapMode.Clamp };
                var px = new Color[256 * 256];
                var c = 127.5f;
                for (var y = 0; y < 256; y++)
                    for (var x = 0; x < 256; x++) {
                        var d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;
                        var al = Mathf.Clamp01(1f - Mathf.Abs(d - 0.9f) / 0.035f);
                        px[y * 256 + x] = new Color(1f, 1f, 1f, al);
                    }
                sharpRing.SetPixels(px);
                sharpRing.Apply(true);
            }
            return sharpRing;
        }
    }
    void Blink(Vector3 p) {
        Ripple(p, 1f);
    }
    /// <summary>
    /// k scales every ring's size and the alpha of both drawn rings; the distortion quad is added
    /// only when the material exists, and the pale ring starts 0.06 s late.
    /// </summary>
    public static void Ripple(Vector3 p, float k) {
        var root = new GameObject("RMadaraLimboRipple");
        root.transform.position = p + Vector3.up * 1.2f;
        root.AddComponent<DestroyAfter>().life = 0.8f;
        var cam = Fx.Cam();
        var dist = Distort;
        if (dist) {
            var warp = Fx.Quad(root.transform, dist, "distort").AddComponent<LimboRing>();
            warp.size = 4.2f * k;
            warp.cam = cam;
            warp.life = 0.4f;
        }
        var dark = Fx.Quad(root.transform, Fx.AlphaTex(SharpRing), "dark");
        dark.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor",
            new Color(0f, 0f, 0f, RippleA * 1.6f * k));
        var darkRing = dark.AddComponent<LimboRing>();
        darkRing.size = 2.3f * k;
        darkRing.cam = cam;
        darkRing.life = 0.32f;
        var pale = Fx.Quad(root.transform, Fx.Additive(SharpRing), "pale");
        pale.GetComponent<Renderer>().sharedMaterial.SetColor("_TintColor",
            new Color(0.5f, 0.55f, 0.6f, RippleA * k));
        var paleRing = pale.AddComponent<LimboRing>();
        paleRing.size = 2.8f * k;
        paleRing.cam = cam;
        paleRing.life = 0.4f;
        paleRing.delay = 0.06f;
    }
    // The game's distortion material, tried a few times a few seconds
    // apart; falls back to any loaded matDistortion material.
    public static Material Distort {
        // At most four attempts, each at least 5 s of real time after the last; after that a null
        // result stays null.
        get {
            if (!distort && distortTries < 4 &&
                Time.realtimeSinceStartup - distortAt > 5f) {
                distortAt = Time.realtimeSinceStartup;
                distortTries++;
                var found = "";
                foreach (var key in DistortKeys) {
                    try {
                        // Load failures are swallowed so the next key is tried.
                        distort = Addressables.LoadAssetAsync<Material>(key)
                            .WaitForCompletion();
                    } catch (Exception) { }
                    if (distort) {
                        found = key;
                        // A copy, so changes made to it do not touch the loaded asset.
                        distort = new Material(distort);
                        break;
                    }
                }
                if (!distort)
                    foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                        if (m && m.name.StartsWith("matDistortion")) {
                            distort = new Material(m);
                            found = "loaded:" + m.name;
                            break;
                        }
                Plugin.Log.LogInfo("RMADARA_LIMBO distortion try " + distortTries +
                    " = " + (distort ? found + " shader=" + distort.shader.name : "none"));
            }
            return distort;
        }
    }
    void Impact(Vector3 at, float r, bool fin, CharacterBody tb) {
        var root = new GameObject("RMadaraLimboImpact");
        root.transform.position = at;
        root.AddComponent<DestroyAfter>().life = 1.5f;
        var dist = Distort;
        if (dist) {
            // Blows are aimed from ContactUp above the clone's feet.
            var from = clonePos + Vector3.up * ContactUp;
            var hit = Contact(tb, at, r, from);
            var dir = hit - from;
            // If the contact point is at the source, the flat direction from clone to target is
            // used.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Aim.Flat(at - clonePos);
            var scale = fin ? FinScale : 1f;
            // With r = 0.5: 1.6 + 0.5 × 1.5 = 2.35, or 3.76 for the finisher at ×1.6.
            var size = (HitSize + r * HitSizeR) * scale;
            if ((fin ? HitMagFin : HitMag) > 0f)
                LimboWarp.Play(dist, hit, hit, Vector3.zero, size * 0.3f, size, 1f,
                    fin ? HitLifeFin : HitLife, fin ? HitMagFin : HitMag, 0f);
            var lobes = fin ? LobesFin : Lobes;
            var len = r * 2f + LobeLen * scale;
            // Each lobe is jittered by up to ±LobeSpread in yaw and pitch; later lobes live 15%
            // longer and start 0.03 s later.
            for (var n = 0; n < lobes; n++) {
                var yaw = Quaternion.AngleAxis(
                    UnityEngine.Random.Range(-LobeSpread, LobeSpread), Vector3.up);
                var pitch = UnityEngine.Random.Range(-LobeSpread, LobeSpread);
                var side = Vector3.Cross(dir, Vector3.up);
                // When dir is vertical the cross product vanishes, so world right is used as the
                // pitch axis.
                side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                var lobe = yaw * Quaternion.AngleAxis(pitch, side) * dir;
                LimboWarp.Play(dist, hit, hit + lobe * len, lobe, size * LobeW,
                    size * LobeW * 0.35f, 2.2f, LobeLife * (1f + n * 0.15f), LobeMag,
                    0.015f + n * 0.03f);
            }
            LimboWarp.Body(dist, tb, fin ? WarpLifeFin : WarpLife,
                fin ? WarpMagFin : WarpMag);
        }
        LimboEcho.Strike(tb, (tb ? tb.corePosition : at) -
            (clonePos + Vector3.up * ContactUp), fin, dist);
        var dust = TengaiLook.Ps(root.transform, Fx.AlphaTex(TengaiLook.Puff),
            new Color(0.33f, 0.29f, 0.27f, 0.6f), 0.6f, 1.4f, 0.5f, 0.9f, 0f, 30,
            ParticleSystemSimulationSpace.World);
        TengaiLook.Size(dust, 0.5f, 1.6f);
        TengaiLook.Grad(dust, new[] { (0f, 0f), (0.15f, 1f), (1f, 0f) });
        var main = dust.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f, fin ? 9f : 5f);
        var shape = dust.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = r * 0.6f;
        dust.Emit(fin ? 22 : 9);
        // Debris only for the finisher on a grounded target.
        if (tb && !tb.isFlying && fin)
            Fx.Debris(tb.footPosition, r, 8, 9f, 0.8f, 1f, WoodKit.EarthMat);
        Snd.Sfx(fin ? "Impact_Heavy" : "Sus_Hit", gameObject);
        if (fin)
            ShakeEmitter.CreateSimpleShakeEmitter(at,
                new Wave { amplitude = 0.8f, frequency = 18f }, 0.35f, 40f, true);
    }
    // Where the blow meets the target: the closest point on its hurt box
    // (nudged inward), or a point on its radius toward the clone.
    static Vector3 Contact(CharacterBody tb, Vector3 at, float r, Vector3 src) {
        // The hurt-box collider is queried only when it is not a non-convex MeshCollider, which
        // ClosestPoint cannot handle.
        try {
            var col = tb && tb.mainHurtBox ? tb.mainHurtBox.collider : null;
            if (col && (!(col is MeshCollider mc) || mc.convex)) {
                var p = col.ClosestPoint(src);
                // A source inside the collider gets its own position back, so it falls through to
                // the radius point.
                if ((p - src).sqrMagnitude > 1e-4f)
                    return p + (at - p).normalized * Mathf.Min(0.15f, (at - p).magnitude);
            }
        } catch (Exception) { }
        // Fallback: 0.7 of the radius from the centre toward the source, or the centre itself if
        // they coincide.
        var off = src - at;
        return off.sqrMagnitude > 1e-4f ? at + off.normalized * r * 0.7f : at;
    }
}
