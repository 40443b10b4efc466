/*
 * Builds the character's skill definitions and the entity states behind the primary combo, and
 * replaces the body's main state so jumps defer to wall running. SkillSetup.Build creates each
 * SkillDef through Make, gives it a single-variant SkillFamily and writes that family into one of
 * six GenericSkill slots, four standard and two extra. UchihaCombo runs one strike per press:
 * static fields carry the chain index between presses, timing comes from clip frame numbers, and
 * victims are queued and damaged in batches on the server. A hit freezes the state's clock for a
 * short hit-stop. ComboSlow stores an expiry time on the body that the stat hook turns into a
 * movement slow.
 */
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using ExtraSkillSlots;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// Each field stays null until Build assigns it, and Build overwrites all of them on every
        /// call.
        /// </summary>
        public static SkillDef Combo, WoodDragon, Forest, Tengai, Limbo, Preta, LimboSwap;

        /// <summary>
        /// Applies single-charge, cooldown-on-use defaults, registers both language tokens and adds
        /// the def to Plugin.Skills; callers then override single fields on the returned def.
        /// </summary>
        private static T Make<T>(string key, string title, string description,
            System.Type state, string machine, float cooldown, string icon) where T : SkillDef
        {
            var d = ScriptableObject.CreateInstance<T>();
            // For key "m1" this gives name "RMadara_m1", name token "RMADARA_SKILL_M1" and
            // description token "RMADARA_SKILL_M1_DESC".
            d.name = d.skillName = "RMadara_" + key;
            d.skillNameToken = "RMADARA_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            // One stock, refilled one at a time, and each use needs and spends one, so the skill
            // works as a plain cooldown.
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }

        private static SkillDef Placeholder(string key, string title, string phase, string icon)
        {
            var d = Make<SkillDef>(key, title,
                "<style=cIsUtility>Not built yet</style> (Pass 01 " + phase + "). Pressing it plays a short placeholder pose.",
                typeof(NotBuiltYet), "Weapon", 1f, icon);
            d.mustKeyPress = true;
            d.isCombatSkill = false;
            d.cancelSprintingOnActivation = false;
            return d;
        }

        /// <summary>
        /// Each call adds fresh ExtraSkillLocator and GenericSkill components, so it is meant to
        /// run once per body.
        /// </summary>
        public static void Build(GameObject body)
        {
            Combo = Make<SkillDef>("m1", "Uchiha Combat Arts",
                "A five-strike combo that tracks your aim, flyers included: a lunging <style=cIsDamage>280%</style> palm strike, then Susanoo's arms join in for a <style=cIsDamage>340%</style> thrust and a <style=cIsDamage>370%</style> smash, a leaping <style=cIsDamage>390%</style> blade spin, and a <style=cIsDamage>500%</style> finisher that <style=cIsUtility>staggers</style> ordinary enemies. The Susanoo strikes reach up to 7m.",
                typeof(UchihaCombo), "Weapon", 0f, "m1_combo");
            // Cooldown 0 with zero required and consumed stock lets the primary be used on every
            // press.
            Combo.stockToConsume = 0;
            Combo.requiredStock = 0;
            // Any is the lowest priority, so a press only starts the combo from states that accept
            // any interrupt, such as the main state; it never cuts into a running UchihaCombo,
            // which asks for Skill or higher, and chaining goes through the combo's own press
            // buffer.
            Combo.interruptPriority = InterruptPriority.Any;
            Combo.cancelSprintingOnActivation = true;

            WoodDragon = Make<SkillDef>("m2", "Wood Release: Wood Dragon",
                "Summon a Wood Dragon that bursts from the ground and lunges at the targeted enemy, flyers included, for <style=cIsDamage>500%</style>. Large enemies are <style=cIsUtility>coiled</style> and constricted 6 times for <style=cIsDamage>100%</style>, then crushed for <style=cIsDamage>800%</style>, with <style=cIsDamage>300%</style> to everything nearby. Smaller enemies are plowed straight through and thrown aside for <style=cIsDamage>200%</style> on its way into the ground",
                typeof(WoodDragonCast), "Weapon", 12f, "m2_wooddragon");
            WoodDragon.mustKeyPress = true;
            // Skill priority can cut a combo stage only after its hit, when UchihaCombo lowers its
            // minimum to Skill.
            WoodDragon.interruptPriority = InterruptPriority.Skill;

            Forest = Make<SkillDef>("shift", "Wood Release: Deep Forest Emergence",
                "A forest erupts all around you, up to <style=cIsUtility>100m</style> out and on the ground above and below you. Roots erupt for <style=cIsDamage>300%</style> and <style=cIsUtility>stagger</style>, then every tree lashes enemies near it, flyers included, for <style=cIsDamage>150%</style> per second for <style=cIsUtility>13s</style>. Enemies are <style=cIsUtility>rooted</style> for 1.5s on the first hit, and bosses are slowed. Wall-run up the trunks.",
                typeof(ForestCast), "Weapon", 36f, "shift_forest");
            Forest.mustKeyPress = true;
            Forest.interruptPriority = InterruptPriority.Skill;

            Tengai = Make<TengaiSkillDef>("r", "Tengai Shinsei",
                "Weave the seal and call two meteors down on the aimed point. The first lands after <style=cIsUtility>18s</style>, the second at <style=cIsUtility>24s</style>: each crushes everything within 30m for <style=cIsDamage>4000%</style> (the second <style=cIsDamage>5000%</style>) and its shockwave reaches <style=cIsDamage>160m</style>. Bosses lose at most <style=cIsHealth>20%</style> of their health per meteor. You can keep fighting while they fall.",
                typeof(TengaiCast), "Weapon", 160f, "r_tengai");
            Tengai.mustKeyPress = true;
            // PrioritySkill meets even the combo's pre-hit minimum, so Tengai can interrupt a
            // strike at any point.
            Tengai.interruptPriority = InterruptPriority.PrioritySkill;
            Tengai.cancelSprintingOnActivation = true;

            Limbo = Make<SkillDef>("x", "Limbo: Border Jail",
                "Send your unseen shadow from Limbo after the targeted enemy. It strikes from every side as invisible force: 6 blows for <style=cIsDamage>220%</style> each, then <style=cIsDamage>500%</style>, <style=cIsUtility>staggering</style> and finally launching ordinary enemies. If the target falls, it moves on to the nearest enemy.",
                typeof(LimboCast), "Weapon", 14f, "x_limbo");
            Limbo.mustKeyPress = true;

            LimboSwap = Make<SkillDef>("x_swap", "Limbo: Swap",
                "Swap places with your Limbo shade in an instant. One use per Limbo.",
                typeof(LimboSwapState), "Weapon", 0f, "x_limbo");
            // Make loaded the Limbo icon; this swaps in the separate swap icon.
            LimboSwap.icon = LimboLook.SwapIcon;
            // With no stock requirement, use or recharge and a cooldown of 0, the swap carries no
            // cost of its own.
            LimboSwap.requiredStock = 0;
            LimboSwap.stockToConsume = 0;
            LimboSwap.rechargeStock = 0;
            LimboSwap.mustKeyPress = true;
            LimboSwap.isCombatSkill = false;
            LimboSwap.cancelSprintingOnActivation = false;
            LimboSwap.interruptPriority = InterruptPriority.Skill;

            Preta = Make<SkillDef>("c", "Preta Path: Chakra Absorption",
                "Hold to keep your palm out, up to <style=cIsUtility>5s</style>, and drain incoming projectiles and ranged energy attacks. Each one absorbed deals no damage and grants a <style=cIsHealing>barrier</style> of <style=cIsHealing>16%</style> max health, up to a <style=cIsHealing>full health bar</style>. Melee, falls and damage over time still get through. The cooldown starts when you let go.",
                typeof(PretaCast), "Weapon", 8f, "c_preta");
            Preta.mustKeyPress = true;
            Preta.isCombatSkill = false;
            // Like Tengai, this can interrupt a combo stage before its hit lands.
            Preta.interruptPriority = InterruptPriority.PrioritySkill;
            // Overrides Make's default so the 8s cooldown only begins once the held state ends.
            Preta.beginSkillCooldownOnSkillEnd = true;

            var sl = body.GetComponent<SkillLocator>();
            // The standard passive slot is switched off.
            sl.passiveSkill.enabled = false;
            Assign(sl.primary, Combo, "Primary");
            Assign(sl.secondary, WoodDragon, "Secondary");
            Assign(sl.utility, Forest, "Utility");
            Assign(sl.special, Tengai, "Special");

            // Limbo and Preta go in the two extra skill slots.
            var ext = body.AddComponent<ExtraSkillLocator>();
            // The two added GenericSkill components get distinct skill names so the Limbo and
            // Preta slots can be told apart.
            ext.extraFirst = body.AddComponent<GenericSkill>();
            ext.extraSecond = body.AddComponent<GenericSkill>();
            ext.extraFirst.skillName = "RMadaraLimbo";
            ext.extraSecond.skillName = "RMadaraPreta";
            Assign(ext.extraFirst, Limbo, "Limbo");
            Assign(ext.extraSecond, Preta, "Preta");

            // Voice bank selection (JP or EN).
            VoiceLoadout.Register(body, "RMADARA",
                Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => Plugin.Families.Add(f),
                d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Builds a one-variant family named "RMadaraFamily" plus the slot label, stores it in the
        /// GenericSkill's non-public _skillFamily field by reflection and registers it in
        /// Plugin.Families.
        /// </summary>
        private static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "RMadaraFamily" + slot;
            fam.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant
                {
                    skillDef = d,
                    viewableNode = new ViewablesCatalog.Node(d.skillName, false, null)
                }
            };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(s, fam);
            Plugin.Families.Add(fam);
        }
    }

    // Main state: yields the jump to an active wall run and boosts the double jump.
    public sealed class RMadaraMain : GenericCharacterMain
    {
        /// <summary>
        /// A wall run that owns the jump swallows it; otherwise an air jump gets extra vertical
        /// speed and a flip.
        /// </summary>
        public override void ProcessJump()
        {
            var wr = GetComponent<WallRun>();
            if (wr && wr.OwnsJump())
            {
                // Clearing the flag consumes the press, so the base class never sees it and no
                // normal jump fires.
                jumpInputReceived = false;
                return;
            }
            var cm = characterMotor;
            int before = cm ? cm.jumpCount : 0;
            // True whenever the motor is airborne at the moment of the press, so a jump off the
            // ground never qualifies for the boost.
            bool justLeftGround = cm && !cm.isGrounded;
            base.ProcessJump();
            // Counts as an air jump only if a jump was already used and the base call raised the
            // count; for example jumpCount 1 rising to 2 in the air multiplies vertical velocity
            // by DoubleJumpBoost.
            if (cm && justLeftGround && before >= 1 && cm.jumpCount > before)
            {
                var v = cm.velocity;
                v.y *= Tuning.DoubleJumpBoost.Value;
                cm.velocity = v;
                var cv = CharVisual.Find(characterBody);
                // The flip is skipped while remote motion is forced.
                if (cv && !RMadaraRemoteMotion.ForceRemote) cv.StartFlip();
            }
        }
    }

    // Flattens a direction onto the horizontal plane.
    internal static class Aim
    {
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A zero or near-vertical vector, with horizontal length at most 0.01, falls back to
            // world forward so callers always get a unit vector.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }
    }

    // Planted-foot movement slow applied through the stat hook while a combo
    // strike is in progress.
    public sealed class ComboSlow : MonoBehaviour
    {
        /// <summary>
        /// Time.fixedTime at which the slow ends; 0 means no slow.
        /// </summary>
        public float until;

        /// <summary>
        /// Zero or negative seconds clears the slow; an unchanged end time is ignored so stats are
        /// not recalculated for nothing, and any real change marks stats dirty so Hook runs again.
        /// </summary>
        public static void Set(CharacterBody b, float secondsFromNow)
        {
            if (!b) return;
            var cs = b.GetComponent<ComboSlow>() ?? b.gameObject.AddComponent<ComboSlow>();
            float u = secondsFromNow > 0f ? Time.fixedTime + secondsFromNow : 0f;
            if (Mathf.Abs(u - cs.until) < 1e-4f) return;
            cs.until = u;
            b.MarkAllStatsDirty();
        }

        /// <summary>
        /// True only while an end time is set and not yet reached.
        /// </summary>
        public static bool Active(CharacterBody b)
        {
            var cs = b ? b.GetComponent<ComboSlow>() : null;
            return cs && cs.until > 0f && Time.fixedTime < cs.until;
        }

        /// <summary>
        /// Clears an expired slow and dirties stats so speed comes back even if Set is never called
        /// again.
        /// </summary>
        void FixedUpdate()
        {
            if (until > 0f && Time.fixedTime >= until)
            {
                until = 0f;
                var b = GetComponent<CharacterBody>();
                if (b) b.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Adds 1/f − 1 to the move-speed reduction, which R2API divides speed by as 1 plus the
        /// total; with M1PlantedSpeed 0.25 it adds 3, leaving a quarter of normal speed on its own.
        /// The clamp keeps f between 0.05 (adds 19) and 1 (adds nothing).
        /// </summary>
        public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b) return;
            var cs = b.GetComponent<ComboSlow>();
            if (!cs || cs.until <= 0f || Time.fixedTime >= cs.until) return;
            float f = Mathf.Clamp(Tuning.M1PlantedSpeed.Value, 0.05f, 1f);
            args.moveSpeedReductionMultAdd += 1f / f - 1f;
        }
    }

    /// <summary>
    /// One combo strike per state instance; stage picks the strike, and the state leads either to
    /// the next stage or to the main state.
    /// </summary>
    public sealed class UchihaCombo : BaseSkillState
    {
        public int stage;
        /// <summary>
        /// Static, so the chain index and the last end time are shared by every UchihaCombo
        /// instance in the process; the initial -9 makes a first press start at stage 0.
        /// </summary>
        static int nextStage;
        static float lastEnd = -9f;
        public const int Hits = 5;

        /// <summary>
        /// Frame numbers refer to the clip at 30 fps; pre speeds up the frames before the hit and
        /// post those from hit to end.
        /// </summary>
        struct Spec
        {
            public string clip;
            public float end, hit, tail;              // clip frames
            public float pre, post;                   // clip speed-ups
            public float step;                        // step distance before the hit
            public float legsAfterHit;
        }

        static readonly Spec[] Specs =
        {
            new Spec { clip="cmb00", end=12f, hit=4f, tail=27f, pre=1f, post=1.3f, step=1.7f, legsAfterHit=6f },
            new Spec { clip="cmb01", end=30f, hit=13f, tail=45f, pre=1.5f, post=2.5f, step=0.9f, legsAfterHit=4f },
            new Spec { clip="cmb02", end=28f, hit=10f, tail=44f, pre=1.5f, post=2.5f, step=0.9f, legsAfterHit=4f },
            new Spec { clip="cmb03", end=32f, hit=10f, tail=46f, pre=2.6f, post=1.9f, step=2f, legsAfterHit=6f },
            new Spec { clip="cmb05", end=40f, hit=16f, tail=47f, pre=1.5f, post=2f, step=1.2f, legsAfterHit=6f },
        };

        // Stage timing from the clip frames at 30 fps.
        static float PreS(Spec s) { return s.hit / 30f / s.pre; }
        /// <summary>
        /// For stage 0: PreS = 4/30/1 = 0.133s, PostS = 8/30/1.3 = 0.205s, so BaseDuration is
        /// 0.338s and HitT is 0.394.
        /// </summary>
        static float PostS(Spec s) { return (s.end - s.hit) / 30f / s.post; }
        public static float HitT(int s) { var sp = Specs[s]; return PreS(sp) / (PreS(sp) + PostS(sp)); }
        public static float BaseDuration(int s) { var sp = Specs[s]; return PreS(sp) + PostS(sp); }

        public static float SlowPre = 0.07f;
        public static float SlowPost = 0.07f;
        public static float LegsPre = 0.12f;         // legs ease in before the hit
        public static float LegsPost = 0.12f;        // and release after it
        public static float FaceTurn = 300f;         // deg/s while aiming into the strike
        public static float FaceLock = 0.08f;        // facing locks right at the hit
        public static float BufferFrom = 0.1f;       // press buffering opens

        // Hit-stop per stage in seconds.
        public static float[] HitStop = { 0.04f, 0.045f, 0.05f, 0.055f, 0.075f };
        /// <summary>
        /// Camera shake amplitude per stage; stage 0 shakes nothing.
        /// </summary>
        public static float[] ShakeAmp = { 0f, 0.2f, 0.45f, 0.5f, 0.9f };
        /// <summary>
        /// Queued victims dealt per fixed step, doubled for the finisher.
        /// </summary>
        public static int DealsPerStep = 6;
        /// <summary>
        /// Caps both the hit effects per strike and the Susanoo impact visuals.
        /// </summary>
        public static int MaxImpactFx = 4;
        public static float FlyerPush = 140f;
        /// <summary>
        /// Horizontal deceleration in m/s² used to brake down to the planted speed.
        /// </summary>
        public static float PlantBrake = 70f;

        /// <summary>
        /// Planted-slow window in seconds of fixedAge.
        /// </summary>
        float slowFrom, slowUntil;
        bool slowOn;
        readonly List<HurtBox> pending = new List<HurtBox>();
        Spec spec;
        float duration, scale, fullSpeed;
        /// <summary>
        /// fired makes the hit happen once; queued records a buffered press; plantedOff marks that
        /// the slow has been cleared.
        /// </summary>
        bool fired, queued, plantedOff;
        Gesture gest;
        Vector3 fwd;
        OneClick click;
        public bool chained;
        Vector3 face, stepDir;
        float pauseLeft;
        /// <summary>
        /// Captured when the hit fires, so victims dealt over later steps share one label, crit
        /// roll and coefficient.
        /// </summary>
        string pendingSource;
        bool pendingCrit;
        float pendingCoef;
        int fxLeft;

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority picks the stage: it continues the chain if the previous stage
            // ended under 0.6s ago and otherwise restarts; other peers get it through
            // OnDeserialize.
            if (isAuthority)
                stage = (Time.time - lastEnd < 0.600f) ? nextStage : 0;
            // Keeps the index inside the five-entry tables even if a bad value was deserialized.
            stage = Mathf.Clamp(stage, 0, 4);
            spec = Specs[stage];
            click = new OneClick(chained);
            // Attack speed is floored at 0.1 so the scale never divides by zero.
            scale = Tuning.M1Duration.Value / Mathf.Max(0.1f, attackSpeedStat);
            // Hit-stop is subtracted because the freeze adds that time back; stage 0 at scale 1
            // gives 0.338 − 0.04 = 0.298s, with 0.12s as the floor.
            duration = Mathf.Max(0.12f, BaseDuration(stage) * scale - HitStop[stage]);
            fwd = Aim.Flat(GetAimRay().direction);
            if (characterDirection) characterDirection.forward = fwd;
            face = fwd;
            // The step follows move input, or the aim when standing still.
            var m = inputBank ? new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z) : Vector3.zero;
            // Move input longer than 0.2 sets the step direction; anything weaker steps along the
            // aim.
            stepDir = m.sqrMagnitude > 0.04f ? m.normalized : fwd;
            // Both aim timers outlast the strike so the body keeps facing the aim through its end.
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.3f);

            float hitSec = HitT(stage) * duration;
            // Recovery frames at 1.6x rate, scaled with the attack.
            float tailSec = (spec.tail - spec.end) / 30f / 1.6f * scale;
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                gest = new Gesture
                {
                    commit = true,
                    clip = spec.clip,
                    startF = 0f,
                    endF = spec.end,
                    hitF = spec.hit,
                    hitFrac = HitT(stage),
                    tailF = spec.tail,
                    tailSeconds = tailSec,
                    playSeconds = duration,
                    duration = duration + tailSec + 0.12f,
                    fadeIn = stage == 0 ? 0.05f : 0.03f,
                    fadeOut = 0.160f,
                    legsFrom = Mathf.Max(0f, hitSec - LegsPre * scale),
                    legsUntil = hitSec + LegsPost * scale
                };
                cv.PlayGesture(gest, stage == 0 ? 0.12f : 0.05f);
            }

            // If the previous stage's slow is still on, moveSpeed is divided back by the planted
            // factor to recover unslowed speed; 3 m/s under a 0.25 slow gives 12.
            fullSpeed = characterBody.moveSpeed / Mathf.Max(0.05f,
                ComboSlow.Active(characterBody) ? Mathf.Clamp(Tuning.M1PlantedSpeed.Value, 0.05f, 1f) : 1f);
            // The slow covers the whole press.
            slowFrom = 0f;
            // The 0.02s margin runs the slow slightly past the state's end.
            slowUntil = duration + 0.02f;
            Snd.Sfx(stage == 0 ? "Swing" : stage == 4 ? "Sus_SwingHeavy" : "Sus_Swing", gameObject);
            PrimaryVoice.Swing(characterBody, stage, 4,
                stage == 4 ? "Atk_Heavy" : "Atk1", stage == 4 ? 1.2f : 0.6f);
        }

        // Deals queued hits on the server, at most max per call.
        void DealPending(int max)
        {
            // Damage is server-only; clients queue nothing and return at once.
            if (pending.Count == 0 || !NetworkServer.active) return;
            var body = characterBody;
            Vector3 origin = body.corePosition;
            int taken = 0;
            // Victims are taken in order; dead or destroyed entries are dropped without counting
            // toward max.
            while (pending.Count > 0 && taken < max)
            {
                var h = pending[0];
                pending.RemoveAt(0);
                if (!h || !h.healthComponent || !h.healthComponent.alive) continue;
                taken++;
                Vector3 at = Combat.Point(h, origin);
                Combat.Source = pendingSource;
                // Knockback away from the character, slightly upward, and
                // flatter against flyers.
                var vb = h.healthComponent.body;
                // A victim without a motor or off the ground is treated as flying.
                bool fly = vb && (vb.isFlying || !vb.characterMotor || !vb.characterMotor.isGrounded);
                bool tail = stage == 4;
                // The finisher pushes harder and keeps the upward lift for flyers too.
                float force = tail ? 1800f : (fly ? FlyerPush : 450f);
                Vector3 push = ((at - origin).normalized * (tail ? 1f : 0.6f) +
                    Vector3.up * (fly && !tail ? 0.05f : 0.25f)).normalized * force;
                // The finisher stuns.
                var damageType = tail ? DamageType.Stun1s : DamageType.Generic;
                // An impact effect spawns only when Deal reports a hit and the per-strike effect
                // budget is not used up.
                if (Combat.Deal(body, h, at, pendingCoef, Tuning.M1Proc.Value, pendingCrit, push, damageType,
                    null, DamageColorIndex.Default, DamageSource.Primary) && fxLeft > 0)
                {
                    fxLeft--;
                    Fx.Emit(Fx.Hit, at, tail ? 1.6f : 1f, origin, 0f, null);
                }
            }
        }

        /// <summary>
        /// The capsule follows the full 3D aim, so targets above or below are reachable; the later
        /// sphere adds anything touching the body, deduplicated by health component.
        /// </summary>
        public static List<HurtBox> Victims(CharacterBody b, Ray aim, int stage)
        {
            float reach = stage >= 2 ? Tuning.M1Reach34.Value : Tuning.M1Reach12.Value;
            float radius = stage >= 2 ? 2.6f : (stage == 1 ? 2.1f : 1.7f);
            Vector3 origin = b.corePosition;
            Vector3 d = aim.direction.normalized;
            var list = new List<HurtBox>();
            var seen = new HashSet<HealthComponent>();
            // The capsule ends at reach minus radius so its rounded tip reaches the full reach;
            // reach 7 at stage 2 ends it at 4.4m, and its 2.6m radius brings the edge to 7m.
            Combat.Capsule(b, origin + d * 0.4f, origin + d * Mathf.Max(0.5f, reach - radius),
                radius, list, seen);
            // Anything pressed against the character also counts.
            foreach (var h in Combat.Around(b, origin, stage >= 2 ? 3.2f : 2.4f, false))
            {
                bool have = false;
                foreach (var e in list)
                    if (e.healthComponent == h.healthComponent) { have = true; break; }
                if (!have) list.Add(h);
            }
            return list;
        }

        void Hit()
        {
            var body = characterBody;
            Ray aim = GetAimRay();
            // Stage 0 to 4 read M1Hit1 to M1Hit5 in turn.
            float coef = stage == 0 ? Tuning.M1Hit1.Value : stage == 1 ? Tuning.M1Hit2.Value
                : stage == 2 ? Tuning.M1Hit3.Value : stage == 3 ? Tuning.M1Hit4.Value
                : Tuning.M1Hit5.Value;
            bool tail = stage == 4;
            var hits = Victims(body, aim, stage);
            // The first batch is dealt at once; the rest drain through DealPending in later steps
            // and on exit.
            if (NetworkServer.active)
            {
                pendingSource = "M1." + (stage + 1);
                pendingCrit = body.RollCrit();
                pendingCoef = coef;
                fxLeft = MaxImpactFx;
                pending.AddRange(hits);
                DealPending(tail ? DealsPerStep * 2 : DealsPerStep);
            }
            // Susanoo impact visuals on up to MaxImpactFx victims.
            if (stage > 0)
            {
                float wT = tail ? RMSusImpact.WFinisher : stage == 2 ? RMSusImpact.WSmash : RMSusImpact.WSword;
                int shown = 0;
                foreach (var h in hits)
                {
                    if (!h || shown >= MaxImpactFx) continue;
                    shown++;
                    RMSusImpact.Hit(Combat.Point(h, body.corePosition), body.corePosition,
                        wT, tail);
                }
            }
            // Logs the aim pitch in degrees, from the arcsine of the aim's vertical component.
            Combat.Trace?.Invoke("M1_HIT stage=" + (stage + 1) + " victims=" + hits.Count +
                " aimPitch=" + (Mathf.Asin(Mathf.Clamp(aim.direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0") +
                " t=" + fixedAge.ToString("0.000") + " time=" + Time.time.ToString("0.000"));
            if (hits.Count > 0)
            {
                Snd.Sfx("M1Hit" + (stage + 1), gameObject);
                // The swing freezes on contact.
                pauseLeft = HitStop[stage];
                if (gest != null) gest.Pause(pauseLeft);
                // The slow outlasts the freeze.
                ComboSlow.Set(body, Mathf.Max(0.05f, slowUntil - fixedAge + pauseLeft));
                if (ShakeAmp[stage] > 0f)
                    ShakeEmitter.CreateSimpleShakeEmitter(body.corePosition,
                        new Wave { amplitude = ShakeAmp[stage], frequency = 22f },
                        tail ? 0.28f : 0.18f, 30f, true);
            }
            else if (tail) Snd.Sfx("Impact_Heavy", gameObject);
        }

        public override void FixedUpdate()
        {
            // Undoing the base class's fixedAge increment holds t still for the freeze, while
            // damage, velocity damping and press buffering go on.
            base.FixedUpdate();
            // Hit-stop: the clock stops while queued hits keep being dealt.
            if (pauseLeft > 0f)
            {
                pauseLeft -= Time.fixedDeltaTime;
                fixedAge -= Time.fixedDeltaTime;
                DealPending(stage == 4 ? DealsPerStep * 2 : DealsPerStep);
                // Horizontal velocity is damped during the freeze.
                if (isAuthority && characterMotor)
                {
                    var cur = characterMotor.velocity;
                    // Keeps 20% of horizontal velocity each frozen step; vertical velocity is kept
                    // whole.
                    characterMotor.velocity = new Vector3(cur.x * 0.2f, cur.y, cur.z * 0.2f);
                }
                if (isAuthority && click.Queue(inputBank.skill1, fixedAge / duration > BufferFrom)) queued = true;
                return;
            }
            float t = fixedAge / duration;
            float hitFrac = HitT(stage);

            // Small step along stepDir before the hit, while grounded with ground ahead.
            if (characterMotor && isAuthority && spec.step > 0f && t < hitFrac &&
                characterMotor.isGrounded && GroundAhead())
            {
                // sin(πx)·π/2 integrates to 1 over x in 0..1, so dividing the step by the pre-hit
                // time moves the body about step × M1Step in total by the hit.
                float bell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / hitFrac)) * Mathf.PI * 0.5f;
                characterMotor.rootMotion += stepDir *
                    (spec.step * Tuning.M1Step.Value / (hitFrac * duration)) * bell * Time.fixedDeltaTime;
            }

            fwd = Aim.Flat(GetAimRay().direction);
            float hitSec = hitFrac * duration;
            // Facing turns toward the aim at 300°/s except within 0.08s of the hit, where it holds
            // still so the strike lands along a fixed line.
            if (Mathf.Abs(fixedAge - hitSec) >= FaceLock)
                face = Vector3.RotateTowards(face, fwd, FaceTurn * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            if (characterDirection) characterDirection.forward = face;

            if (!fired && t >= hitFrac) { fired = true; Hit(); }
            DealPending(stage == 4 ? DealsPerStep * 2 : DealsPerStep);

            // With slowFrom 0 this runs on the first step and starts the slow for the rest of the
            // stage.
            if (!slowOn && fixedAge >= slowFrom)
            {
                slowOn = true;
                ComboSlow.Set(characterBody, slowUntil - fixedAge);
            }
            if (!plantedOff && fixedAge >= slowUntil)
            {
                plantedOff = true;
                ComboSlow.Set(characterBody, 0f);
            }
            // While planted, brake horizontal speed down to the slowed value.
            if (slowOn && !plantedOff && isAuthority && characterMotor && characterMotor.isGrounded)
            {
                var v = characterMotor.velocity;
                var flat = new Vector3(v.x, 0f, v.z);
                // The cap is unslowed speed times the planted factor: 12 m/s at 0.25 caps at 3
                // m/s, approached at 70 m/s² rather than clipped.
                float cap = fullSpeed * Mathf.Clamp(Tuning.M1PlantedSpeed.Value, 0.05f, 1f);
                if (flat.magnitude > cap)
                {
                    flat = Vector3.MoveTowards(flat, flat.normalized * cap, PlantBrake * Time.fixedDeltaTime);
                    characterMotor.velocity = new Vector3(flat.x, v.y, flat.z);
                }
            }

            // A press during this stage is remembered and chains the next one.
            if (isAuthority && click.Queue(inputBank.skill1, t > BufferFrom)) queued = true;

            // lastEnd and nextStage are written even without a buffered press, so a new press
            // within 0.6s carries the chain on from the main state; stage 4 wraps to 0.
            if (isAuthority && t >= 1f)
            {
                lastEnd = Time.time;
                nextStage = (stage + 1) % Hits;
                if (queued)
                {
                    outer.SetNextState(new UchihaCombo
                    {
                        stage = nextStage,
                        chained = true
                    });
                    return;
                }
                outer.SetNextStateToMain();
            }
        }

        bool GroundAhead()
        {
            // Casts down 2.4m from 0.8m above a point 0.6m along the step, so ground up to 1.6m
            // below the feet counts.
            return Physics.Raycast(characterBody.footPosition + stepDir * 0.6f + Vector3.up * 0.8f,
                Vector3.down, 2.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public override void OnExit()
        {
            // Remaining queued victims are all dealt on exit while the attacker is alive, so an
            // interrupted strike still lands.
            if (NetworkServer.active && characterBody && characterBody.healthComponent &&
                characterBody.healthComponent.alive)
                DealPending(999);
            var cv = CharVisual.Find(characterBody);
            // The gesture is ended early only when another kind of state takes over; going to the
            // next stage or to main leaves it to run out its own tail.
            if (cv && gest != null && !(outer.nextState is UchihaCombo)
                && !(outer.nextState is GenericCharacterMain))
                cv.EndGesture(gest, 0.14f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Harder to interrupt until the hit lands.
            return fixedAge < duration * HitT(stage) ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        }

        /// <summary>
        /// Stage is sent as one byte, enough for 0 to 4.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); }
    }

    /// <summary>
    /// Plays a short pose and a voice line for a skill, logs which def and slot started it, and
    /// returns to main after 0.55s.
    /// </summary>
    public sealed class NotBuiltYet : BaseSkillState
    {
        const float Duration = 0.55f;
        ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                // A short idle pose as the placeholder.
                act = new ActionPlay { clip = "inn0", startF = 0f, endF = 16f, duration = Duration };
                cv.PlayAction(act);
            }
            Snd.Voice(characterBody, "NotReady", 2.5f, false);
            // Falls back to "?" when the activating slot or its def is not set.
            Plugin.Log.LogInfo("RMADARA_PLACEHOLDER skill=" + (activatorSkillSlot && activatorSkillSlot.skillDef ? activatorSkillSlot.skillDef.skillName : "?") +
                " slot=" + (activatorSkillSlot ? activatorSkillSlot.skillName : "?"));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, once Duration has passed.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var cv = CharVisual.Find(characterBody);
            // Ending the action here stops the pose when the state is left early as well.
            if (cv && act != null) cv.EndAction(act);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

}
