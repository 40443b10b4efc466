/*
 * Keeps a per-body stance window keyed by CharacterBody and hooks damage so that, on the server,
 * hits classified as absorbable are dropped instead of reaching the game's TakeDamage. Begin opens
 * a window, Grace resets its end, Gained reads it and End removes it; Classify reads and updates
 * the same Stance record when it absorbs a hit. Install must run before any of this has effect: it
 * adds the damage and bullet hooks and builds the effect prefab that Classify spawns. The counters
 * and the capped Log list are static and shared by every body.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using BepInEx;
using BepInEx.Configuration;

// Preta stance: while it is active, a projectile or a ranged shot from outside
// melee range is absorbed instead of dealing damage. Each absorbed hit grants
// barrier, capped per stance. Falls, damage over time, armor/block-bypassing
// hits, environment hits and close-up hits pass through as usual.

namespace ReanimatedMadaraMod
{
    public static class Preta
    {
        public static float Window = 2.25f;
        /// <summary>
        /// Distance in world units past the attacker's radius; a hit from farther than this counts
        /// as ranged. The bullet hook and Classify use the same rule.
        /// </summary>
        public static float FarMelee = 6f;
        public static int Absorbed;
        public static int Passed;
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Both are fractions of fullCombinedHealth: one absorbed hit grants at most 16% of it, one
        /// stance at most 100%.
        /// </summary>
        public static float BarrierPer = 0.16f, BarrierCap = 1f;

        /// <summary>
        /// until is an absolute Time.fixedTime, gained is the barrier already granted in this
        /// stance and n counts the hits it absorbed.
        /// </summary>
        private sealed class Stance { public float until; public float gained; public int n; }
        private static readonly Dictionary<CharacterBody, Stance> active = new Dictionary<CharacterBody, Stance>();

        /// <summary>
        /// Stays true through the tick where fixedTime equals until. An expired entry remains in
        /// the dictionary until End runs or Begin replaces it.
        /// </summary>
        public static bool Active(CharacterBody b) => b && active.TryGetValue(b, out var s) && Time.fixedTime <= s.until;

        /// <summary>
        /// Replaces any earlier stance, so n, gained and the barrier cap start over. Example: d = 1
        /// at fixedTime 10 gives until = 11.05.
        /// </summary>
        public static void Begin(CharacterBody b, float d) { if (b) active[b] = new Stance { until = Time.fixedTime + d + 0.05f }; }

        /// <summary>
        /// Sets the end to now + d with no margin and keeps the counters; it can shorten as well as
        /// extend, and does nothing without an entry.
        /// </summary>
        public static void Grace(CharacterBody b, float d) { if (b && active.TryGetValue(b, out var s)) s.until = Time.fixedTime + d; }

        /// <summary>
        /// Still returns the counts of an expired stance until End removes it.
        /// </summary>
        public static (int, float) Gained(CharacterBody b) => b && active.TryGetValue(b, out var s) ? (s.n, s.gained) : (0, 0f);

        public static void End(CharacterBody b) { if (b) active.Remove(b); }

        public static GameObject AbsorbFx;

        public static void Install()
        {
            // Returning without orig drops the hit entirely; if classification throws, the hit
            // falls through to orig and deals damage.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
            {
                try
                {
                    if (self && self.body && info != null && Active(self.body) && Classify(self, info)) return;
                }
                catch (Exception e) { Plugin.Log.LogWarning("RMADARA_PRETA " + e.Message); }
                orig(self, info);
            };
            // bullets fired from outside melee range at a body in stance hit without their hit effect
            On.RoR2.BulletAttack.DefaultHitCallbackImplementation += (On.RoR2.BulletAttack.orig_DefaultHitCallbackImplementation orig, BulletAttack ba, ref BulletAttack.BulletHit hit) =>
            {
                // fx keeps the bullet's own hit effect so the finally block can put it back.
                GameObject fx = null; bool muted = false;
                try
                {
                    var hurtBox = hit.hitHurtBox;
                    var victim = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                    var attacker = ba.owner ? ba.owner.GetComponent<CharacterBody>() : null;
                    // attacker != victim keeps a body's own bullets from being muted.
                    if (victim && Active(victim) && attacker && attacker != victim &&
                        Vector3.Distance(attacker.corePosition, victim.corePosition) - attacker.radius > FarMelee)
                    { fx = ba.hitEffectPrefab; ba.hitEffectPrefab = null; muted = true; }
                }
                catch (Exception e) { Plugin.Log.LogWarning("RMADARA_PRETA bullet " + e.Message); }
                // The finally restores the prefab even if orig throws, so the muting covers only
                // this one hit.
                try { return orig(ba, ref hit); }
                finally { if (muted) ba.hitEffectPrefab = fx; }
            };
            AbsorbFx = FxPrefab();
        }

        /// <summary>
        /// Returns true only for an absorbed hit. The first matching branch wins: a projectile hit
        /// carrying a DoT index passes, because the DoT check comes before the projectile check.
        /// </summary>
        private static bool Classify(HealthComponent hc, DamageInfo info)
        {
            if (!NetworkServer.active) return false; // clients are not in this loop
            var b = hc.body;
            var attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            // a hit whose inflictor is a projectile counts as projectile work
            bool isProjectile = info.inflictor && info.inflictor.GetComponent<ProjectileController>();
            // -1 when the attacker object has no CharacterBody, which never exceeds FarMelee, so
            // such a non-projectile hit falls into the melee/close pass branch.
            float dist = attacker ? Vector3.Distance(attacker.corePosition, b.corePosition) - attacker.radius : -1;
            string why;
            bool absorb;
            // fall damage is checked first, since it carries no attacker
            if ((ulong)(info.damageType & DamageType.FallDamage) != 0)
            { absorb = false; why = "fall"; }
            else if (info.dotIndex != DotController.DotIndex.None)
            { absorb = false; why = "dot:" + info.dotIndex; }
            else if ((ulong)(info.damageType & (DamageType.BypassArmor | DamageType.BypassBlock)) != 0)
            { absorb = false; why = "bypass"; }
            // no attacker: an environment hit, which is never absorbed
            else if (!info.attacker)
            { absorb = false; why = "noAttacker(environment)"; }
            else if (isProjectile)
            { absorb = true; why = "projectile:" + info.inflictor.name.Replace("(Clone)", ""); }
            else if (dist > FarMelee)
            { absorb = true; why = "rangedEnergy dist=" + dist.ToString("0.0"); }
            else
            { absorb = false; why = "melee/close dist=" + dist.ToString("0.0"); }
            var line = "PRETA " + (absorb ? "ABSORB" : "pass") + " attacker=" + (attacker ? attacker.name.Replace("(Clone)", "") : info.attacker ? info.attacker.name : "none")
                     + " inflictor=" + (info.inflictor ? info.inflictor.name.Replace("(Clone)", "") : "none") + " dmg=" + info.damage.ToString("0.0") + " type=" + info.damageType + " why=" + why;
            // Only the first 300 lines are kept in memory; later ones reach the plugin log alone.
            if (Log.Count < 300) Log.Add(line);
            Plugin.Log.LogInfo("RMADARA_" + line); // always in LogOutput.log: this is how the rule is verified
            if (!absorb) { Passed++; return false; } // hits that are not absorbed deal damage as usual
            Absorbed++;
            info.rejected = true;
            Mute(info.inflictor);
            // Active returned true for this body, so the entry exists.
            var s = active[b];
            s.n++;
            // absorbed hits grant barrier, capped per stance
            var full = hc.fullCombinedHealth;
            // Example with full = 500: each hit adds min(80, 500 - gained). After six hits gained
            // is 480, the seventh adds 20 and any later hit adds 0. Max keeps add from going
            // negative if the cap is lowered during a stance.
            float add = Mathf.Min(full * BarrierPer, Mathf.Max(0f, full * BarrierCap - s.gained));
            float before = hc.barrier;
            if (add > 0) { s.gained += add; hc.AddBarrier(add); }
            line += " barrier " + before.ToString("0") + "->" + hc.barrier.ToString("0") + " (+" + add.ToString("0") + ", stance total " + s.gained.ToString("0") + "/" + (full * BarrierCap).ToString("0") + ")";
            // Logs only the barrier text appended to line just above.
            Plugin.Log.LogInfo("RMADARA_PRETA_BARRIER" + line.Substring(line.IndexOf(" barrier")));
            var palm = Palm(b);
            // Uses the hit position unless it is zero, then the attacker's core, then a point 3
            // units ahead of the body.
            var src = info.position != Vector3.zero ? info.position : attacker ? attacker.corePosition : b.corePosition + b.transform.forward * 3f;
            // genericFloat tells the effect whether barrier was granted (1) or the cap had been
            // reached (0).
            var fx = new EffectData { origin = palm, start = src, genericFloat = add > 0 ? 1f : 0f, rootObject = b.gameObject };
            EffectManager.SpawnEffect(AbsorbFx, fx, true);
            return true;
        }

        // the attack still resolves visually client-side; silence what would boom on the palm
        private static void Mute(GameObject inflictor)
        {
            // Mute edits components of the live inflictor object, not a prefab.
            if (!inflictor) return;
            try
            {
                foreach (var c in inflictor.GetComponents<MonoBehaviour>())
                {
                    if (c is ProjectileSingleTargetImpact si) si.impactEffect = null;
                    if (c is ProjectileExplosion ex) ex.explosionEffect = null;
                    if (c is ProjectileImpactExplosion ie) ie.impactEffect = null;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("RMADARA_PRETA mute " + e.Message); }
        }

        /// <summary>
        /// Places the point 0.35 units ahead of the named hand bone, or 0.8 units ahead of the
        /// body's core when no visual or bone is found.
        /// </summary>
        public static Vector3 Palm(CharacterBody b)
        {
            var cv = CharVisual.Find(b);
            if (cv)
            {
                var tr = cv.GetComponentsInChildren<Transform>();
                var hand = System.Linq.Enumerable.FirstOrDefault(tr, t => t.name == "3mdr00t0 r hand");
                if (hand) return hand.position + b.transform.forward * 0.35f;
            }
            return b.corePosition + b.transform.forward * 0.8f;
        }

        private static GameObject FxPrefab()
        {
            // A template is built, cloned with PrefabAPI as a non-networked prefab and then
            // destroyed; only the clone is registered and returned. DoNotPool keeps the effect
            // from being pooled.
            var go = new GameObject("RMadaraPretaAbsorb");
            var ec = go.AddComponent<EffectComponent>();
            ec.applyScale = false; ec.parentToReferencedTransform = false;
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            go.AddComponent<PretaAbsorbFx>();
            var p = PrefabAPI.InstantiateClone(go, "RMadaraPretaAbsorb", false);
            UnityEngine.Object.DestroyImmediate(go);
            Fx.Effects.Add(new EffectDef(p));
            return p;
        }
    }
}
