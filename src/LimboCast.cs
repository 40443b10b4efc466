/*
 * Two skill states for Madara's shade, plus a brief screen colour inversion. LimboCast turns to
 * the aim direction, starts the cast visuals and sounds, and spawns a LimboActor on the server.
 * LimboSwapState looks up the caller's shade, uses SafeSpot to find a free standing point by the
 * shade's clone, and on the authority teleports there, tells the LimboLook about the swap, and
 * pulses LimboInvert. On a host the server swap and the authority teleport both run, and both go
 * through the same SafeSpot test. LimboInvert builds one global post-processing volume the first
 * time it is pulsed and switches it fully on or off by unscaled time.
 */
using System.Linq;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    // Extra skill 1: faces the aim direction, plays the cast action, voice and sound, and
    // on the server spawns the shade.
    public sealed class LimboCast : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Used both as the length of the cast action and as the time at which the authority leaves
        /// the state.
        /// </summary>
        public const float Duration = 0.45f;

        ActionPlay act;
        Vector3 dir;

        public override void OnEnter()
        {
            base.OnEnter();
            var aim = GetAimRay();
            dir = Aim.Flat(aim.direction);
            if (characterDirection) characterDirection.forward = dir;
            characterBody.SetAimTimer(1.5f); StartAimMode(1.5f, false);
            var vis = CharVisual.Find(characterBody);
            if (vis) { act = new ActionPlay { clip = "cma00", startF = 0f, endF = 14f, duration = Duration }; vis.PlayAction(act); }
            Snd.Voice(characterBody, "Limbo", 2f, false);
            Snd.Sfx("Chakra_Burst", gameObject);
            // Only the spawn is limited to the server. Facing, visuals and sounds run on every
            // instance of the state.
            if (UnityEngine.Networking.NetworkServer.active) LimboActor.Spawn(characterBody, aim);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var vis = CharVisual.Find(characterBody);
            // act stays null when no visual was found on entry, so EndAction only ends an action
            // that was started.
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Skill; }
    }

    // Extra skill 2: instant swap with the live shade.
    public sealed class LimboSwapState : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Time after entry at which the authority returns to the main state.
        /// </summary>
        public static float Duration = 0.12f;

        // Distance to step into a wall found next to the destination. 0 disables the probe.
        public static float ProbeIntoWall = 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 before = characterBody.footPosition;
            // Finds the first live LimboActor whose owner is this object, by searching every
            // LimboActor in the scene.
            var actor = Object.FindObjectsOfType<LimboActor>()
                .FirstOrDefault(x => x && x.owner == gameObject);
            // On a host, both this server swap and the authority path below run. The server swaps
            // only where the authority path finds a free spot by the shade's clone.
            if (UnityEngine.Networking.NetworkServer.active && actor
                && SafeSpot(characterBody, actor.GetComponent<LimboLook>().ClonePos, out _, out _)) actor.ServerSwap(before);
            // Past this point only the authority moves the body. Other instances stop after the
            // optional server swap.
            if (!isAuthority) return;
            var look = LimboLook.For(gameObject);
            if (!look) { Plugin.Log.LogInfo("RMADARA_LIMBO_SWAP no live shade"); return; }
            Vector3 clone = look.ClonePos;

            // 1) the spot under the shade - as long as it is a free place
            Vector3 dest; string how;
            bool ok = SafeSpot(characterBody, clone, out dest, out how);
            Plugin.Log.LogInfo("RMADARA_LIMBO_SWAP from=" + before.ToString("F2") + " clone=" + clone.ToString("F2")
                + " dest=" + dest.ToString("F2") + " safe=" + ok + " how=" + how);
            if (!ok) return; // no free place: no swap

            // face toward the shade's target, or the shade's spot
            Vector3 footOffset = characterBody.transform.position - characterBody.footPosition;
            // Faces the shade's target when it has one, else the clone. A zero vector, when dest
            // equals that point, fails the check below and leaves the facing as it was.
            Vector3 faceTo = Aim.Flat((actor && actor.TargetBody ? actor.TargetBody.corePosition : clone) - dest);

            // 2) instant teleport to the destination
            if (characterMotor)
            {
                characterMotor.Motor.SetPositionAndRotation(dest + footOffset, transform.rotation, true);
                // Velocity is cleared so movement from before the swap does not carry on at the
                // new spot.
                characterMotor.velocity = Vector3.zero;
            }
            else transform.position = dest + footOffset;
            if (characterDirection)
                if (faceTo.sqrMagnitude > 0.0001f) characterDirection.forward = faceTo;
            // look gets both ends of the swap.
            look.LocalSwap(before, dest);
            Snd.Sfx("Chakra_Burst", gameObject);
            LimboInvert.Pulse();
        }

        static bool Free(RoR2.CharacterBody b, Vector3 foot)
        {
            // The capsule radius is at least 0.4 and its height is 1.8. With body radius 0.5, r is
            // 0.45, and the capsule spans 0.08 to 1.8 above the foot, so the floor itself is not
            // counted as a blocker. With body radius 2, r is 1.8 and both centres sit near 1.9,
            // which gives almost a sphere.
            float r = Mathf.Max(0.4f, b.radius * 0.9f), h = 1.8f;
            int mask = RoR2.LayerIndex.world.mask | RoR2.LayerIndex.defaultLayer.mask;
            return !Physics.CheckCapsule(foot + Vector3.up * (r + 0.08f),
                                         foot + Vector3.up * Mathf.Max(r + 0.1f, h - r), r, mask,
                                         QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns true with a free foot position near want, and a text for the log. On failure
        /// dest is the body's own foot position.
        /// </summary>
        public static bool SafeSpot(RoR2.CharacterBody b, Vector3 want, out Vector3 dest, out string how)
        {
            Vector3 foot;
            if (ProbeIntoWall > 0f)
            {
                // target against a wall -> step a little into it
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
                    if (Physics.Raycast(want + Vector3.up, dir, out RaycastHit wall, 12f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    { want = new Vector3(wall.point.x, want.y, wall.point.z) + dir * ProbeIntoWall; break; }
            }
            // The ground search starts 2.5 above the wanted point, so a clone slightly below the
            // floor still finds ground.
            if (Combat.TryGround(want + Vector3.up * 2.5f, 7f, out foot) && Free(b, foot))
            {
                dest = foot; how = "clone spot"; return true;
            }
            // shade's spot blocked: nearest free place on a ring around it
            for (float radius = 0.6f; radius <= 3.01f; radius += 0.6f)
                for (int bearing = 0; bearing < 12; bearing++)
                {
                    Vector3 p = want + Quaternion.Euler(0f, bearing * 30f, 0f) * Vector3.forward * radius;
                    // Candidates with world geometry between the shade and them, 1 m up, are
                    // skipped, so the swap never lands on the far side of a wall.
                    if (Physics.Linecast(want + Vector3.up, p + Vector3.up, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    if (Combat.TryGround(p + Vector3.up * 2.5f, 7f, out foot) && Free(b, foot))
                    { dest = foot; how = "nearest free point " + radius.ToString("0.0") + " m"; return true; }
                }
            dest = b.footPosition; how = "no safe point within 3 m (swap skipped)"; return false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Skill; }
    }

    // Briefly inverts the screen colours through a colour-grading LUT.
    public sealed class LimboInvert : MonoBehaviour
    {
        public static bool On = true;

        // seconds
        public static float Len = 0.12f;

        /// <summary>
        /// Shared by all pulses, created on the first pulse and kept across scene loads.
        /// </summary>
        static UnityEngine.Rendering.PostProcessing.PostProcessVolume vol;
        static LimboInvert inst;
        float until;

        public static void Pulse()
        {
            if (!On) return;
            try
            {
                if (!vol)
                {
                    var grading = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.ColorGrading>();
                    grading.gradingMode.overrideState = true; grading.gradingMode.value = UnityEngine.Rendering.PostProcessing.GradingMode.LowDefinitionRange;
                    // 32x32x32 strip LUT with every channel inverted
                    var lut = new Texture2D(1024, 32, TextureFormat.RGBA32, false, true)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                    var px = new Color[1024 * 32];
                    // Lays out 32 slices of 32 by 32 side by side. Red comes from x mod 32, green
                    // from y and blue from x / 32, each inverted. At x 33 and y 0, red and blue
                    // are both 1 - 1/31, about 0.968, and green is 1.
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 1024; x++)
                            px[y * 1024 + x] = new Color(1f - (x % 32) / 31f, 1f - y / 31f, 1f - (x / 32) / 31f, 1f);
                    lut.SetPixels(px);
                    lut.Apply(false);
                    grading.ldrLut.overrideState = true; grading.ldrLut.value = lut;
                    grading.ldrLutContribution.overrideState = true; grading.ldrLutContribution.value = 1f;
                    grading.enabled.overrideState = true; grading.enabled.value = true;
                    // Priority 900 on the post-process layer. The weight starts at 0, so the
                    // volume shows nothing until the lines after this block.
                    vol = UnityEngine.Rendering.PostProcessing.PostProcessManager.instance.QuickVolume(
                        RoR2.LayerIndex.postProcess.intVal, 900f, grading);
                    vol.weight = 0f;
                    UnityEngine.Object.DontDestroyOnLoad(vol.gameObject);
                    // The component lives on the volume's object, so its Update is what turns the
                    // inversion off again.
                    inst = vol.gameObject.AddComponent<LimboInvert>();
                }
                // Each pulse pushes the end time to Len from now. Unscaled time is unaffected by
                // Time.timeScale.
                inst.until = Time.unscaledTime + Len;
                vol.weight = 1f;
            }
            catch (System.Exception e)
            {
                // A failure only logs the message, so the swap itself is not interrupted.
                Plugin.Log.LogWarning("RMADARA_LIMBO_INVERT " + e.Message);
            }
        }

        void Update()
        {
            if (!vol) return;
            // The weight is either full or zero, so there is no fade.
            vol.weight = Time.unscaledTime < until ? 1f : 0f;
        }
    }
}
