/*
 * Server-side damage delivery and target gathering for the character's abilities. The sphere,
 * capsule and box queries share one static 512-collider buffer, pass each collider through Target,
 * and keep one hurtbox per health component. Around also sorts its results by distance and can
 * require line of sight. Blast damages every gathered target at once with a single crit roll,
 * while BlastSpread hands the same list to a SpreadDealer object that deals at most PerStep hits
 * each physics step. Every hit in this file goes through Deal, which builds the DamageInfo,
 * applies it, fires the global hit events and writes the optional trace.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    /// <summary>Hit delivery. Every damaging ability funnels through Deal; area abilities share one sweep + one occlusion check.</summary>
    public static class Combat
    {
        // Optional damage trace sink.
        public static System.Action<string> Trace;

        /// <summary>
        /// Static label read only by the trace; it keeps whatever the last caller assigned, and
        /// SpreadDealer reassigns it before each of its hits.
        /// </summary>
        public static string Source = "";

        /// <summary>Can this hurtbox be damaged by the attacker? Faction rules via RoR2.FriendlyFireManager.</summary>
        public static bool Target(HurtBox hurt, CharacterBody attacker)
        {
            // Rejects a null, healthless or dead target, and any attacker that has no team
            // component.
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent) return false;
            // Compares health components rather than hurtboxes, so every hurtbox on the attacker's
            // own body is excluded.
            if (hurt.healthComponent == attacker.healthComponent) return false;

            CharacterBody victim = hurt.healthComponent.body;
            // Uses the victim body's team when it has a team component, and otherwise falls back
            // to the team stored on the hurtbox itself.
            TeamIndex victimTeam = victim && victim.teamComponent ? victim.teamComponent.teamIndex : hurt.teamIndex;
            if (victimTeam == attacker.teamComponent.teamIndex) return false;
            // Both team checks must pass, so a hurtbox whose own team matches the attacker is
            // skipped even if its body reports another team.
            if (hurt.teamIndex == attacker.teamComponent.teamIndex) return false;

            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        /// <summary>
        /// Body-level counterpart of Target; a victim without a team component is compared as -1.
        /// </summary>
        public static bool TargetBody(CharacterBody victim, CharacterBody attacker)
        {
            if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive) return false;
            if (!attacker.teamComponent) return false;
            if ((victim.teamComponent ? (int)victim.teamComponent.teamIndex : -1) == (int)attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        public static bool Visible(Vector3 a, Vector3 b)
        {
            // True when no world-layer collider crosses the segment; triggers are ignored and
            // entity layers are not tested, so characters never block sight.
            return !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public static Vector3 Point(HurtBox h, Vector3 from)
        {
            Collider c = h ? h.collider : null;
            // Nearest surface point of the hurtbox's collider to from; falls back to the hurtbox
            // position, or to from itself when h is null.
            return c ? c.ClosestPoint(from) : (h ? h.transform.position : from);
        }

        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit, Vector3 force,
            DamageType type = DamageType.Generic, GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default,
            DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Target is checked again here, so a hurtbox that died or changed team since it was
            // gathered returns false without taking damage.
            if (!NetworkServer.active || !Target(hurt, attacker)) return false;
            // Damage scales the attacker's current damage stat, e.g. damage 12 with coefficient
            // 2.5 puts 30 into the DamageInfo; the inflictor defaults to the attacker's object.
            DamageInfo info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, damageSource),
                damageColorIndex = color
            };
            HealthComponent victim = hurt.healthComponent;
            // Health is read before TakeDamage so the trace can report the loss the hit actually
            // caused.
            float before = victim.combinedHealth;
            victim.TakeDamage(info);
            // On-hit events fire only for accepted hits, so blocked damage triggers no on-hit
            // effects.
            if (!info.rejected)
            {
                GlobalEventManager.instance?.OnHitEnemy(info, victim.gameObject);
                GlobalEventManager.instance?.OnHitAll(info, victim.gameObject);
            }
            if (Trace != null)
                Trace("DAMAGE source=" + Combat.Source + " victim=" + (victim.body ? victim.body.name : victim.name)
                    + " team=" + (victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex.ToString() : "?")
                    + " coef=" + coefficient.ToString("0.00") + " loss=" + (before - victim.combinedHealth).ToString("0.0")
                    + " rejected=" + info.rejected);
            // The return value reports acceptance, which Blast uses to count hits.
            return !info.rejected;
        }

        /// <summary>
        /// Shared by Capsule, Around and Box; each query fills at most 512 colliders, and each
        /// method reads its results before the next query can overwrite them.
        /// </summary>
        static readonly Collider[] buffer = new Collider[512];

        /// <summary>
        /// Static, so changing it affects every active SpreadDealer from the next physics step on.
        /// </summary>
        public static int PerStep = 6;

        // Deals a precomputed target list a few hits per physics step.
        public sealed class SpreadDealer : MonoBehaviour
        {
            public CharacterBody attacker;
            public Vector3 center;
            public float coef, proc, force, upward;
            public DamageType type;
            public bool crit;
            public string source;
            public DamageSource damageSource;
            public readonly List<HurtBox> targets = new List<HurtBox>();

            /// <summary>
            /// Pops targets nearest-first; dead or destroyed entries are dropped without using up
            /// the quota. With 14 live targets and PerStep 6, the hits land as 6, 6 and 2 over
            /// three steps, and the object is destroyed in the third.
            /// </summary>
            void FixedUpdate()
            {
                int done = 0;
                while (targets.Count > 0 && done < Combat.PerStep)
                {
                    HurtBox hurt = targets[0];
                    targets.RemoveAt(0);
                    if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker) continue;
                    done++;
                    Vector3 pos = Combat.Point(hurt, center);
                    Vector3 away = pos - center;
                    away.y = 0f;
                    // Push direction is horizontal; a target within 0.1 units horizontally of the
                    // center is pushed straight up instead.
                    away = away.sqrMagnitude < 0.01f ? Vector3.up : away.normalized;
                    // Source is reassigned for every hit so the trace names this dealer even if
                    // other code changed it between steps.
                    Combat.Source = source;
                    // Adds an upward tilt and renormalizes; with away (1,0,0) and upward 0.35 the
                    // direction is about (0.94,0.33,0) before scaling by force.
                    Combat.Deal(attacker, hurt, pos, coef, proc, crit, (away + Vector3.up * upward).normalized * force, type, null,
                        DamageColorIndex.Default, damageSource);
                }
                // Crit, coefficient and targets were fixed at creation; the dealer removes itself
                // once the list is empty or the attacker is gone.
                if (targets.Count == 0 || !attacker) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Gathers targets now with line of sight and deals damage over later steps. Crit is rolled
        /// once for all of them. The return value is the number queued, not the number of hits
        /// landed.
        /// </summary>
        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force,
            DamageType type = DamageType.Generic, float upward = 0.35f, string source = null,
            DamageSource damageSource = DamageSource.NoneSpecified)
        {
            if (!NetworkServer.active || !attacker) return 0;
            List<HurtBox> found = Around(attacker, center, radius, true);
            // No dealer object is created when nothing is in range.
            if (found.Count == 0) return 0;

            SpreadDealer dealer = new GameObject("RMadaraBlastSpread").AddComponent<SpreadDealer>();
            dealer.attacker = attacker;
            dealer.center = center;
            dealer.coef = coefficient;
            dealer.proc = proc;
            dealer.force = force;
            dealer.type = type;
            dealer.upward = upward;
            dealer.crit = attacker.RollCrit();
            dealer.source = source ?? Combat.Source;
            dealer.damageSource = damageSource;
            dealer.targets.AddRange(found);
            return found.Count;
        }

        /// <summary>
        /// Appends to the caller's list, skipping health components that are already listed or are
        /// in exclude, which must not be null. Returns only the number newly added, so repeated
        /// calls along a path can accumulate one list.
        /// </summary>
        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude)
        {
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                HurtBox h = buffer[i].GetComponent<HurtBox>();
                // Target also rejects colliders that carry no HurtBox, because GetComponent then
                // returns null.
                if (!Target(h, attacker) || exclude.Contains(h.healthComponent)) continue;
                bool dup = false;
                foreach (HurtBox e in into) if (e.healthComponent == h.healthComponent) { dup = true; break; }
                if (dup) continue;
                into.Add(h);
                added++;
            }
            return added;
        }

        /// <summary>Targets around a point (distinct by health component, nearest hurtbox). sight=true demands line of sight to the volume — use for abilities around the attacker; false for scripted target points.</summary>
        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true)
        {
            // Maps each health component to the hurtbox whose closest point is nearest the origin.
            Dictionary<HealthComponent, HurtBox> best = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                HurtBox h = buffer[i].GetComponent<HurtBox>();
                if (!Target(h, attacker)) continue;
                Vector3 closest = buffer[i].ClosestPoint(origin);
                // The sight test is skipped for colliders within 0.5 units of the origin (0.25
                // squared), so targets touching the origin are not blocked by the floor they stand
                // on.
                if (sight && (closest - origin).sqrMagnitude > 0.25f && !Visible(origin, closest)) continue;
                if (best.TryGetValue(h.healthComponent, out HurtBox b) &&
                    (Point(h, origin) - origin).sqrMagnitude >= (Point(b, origin) - origin).sqrMagnitude) continue;
                best[h.healthComponent] = h;
            }
            List<HurtBox> list = new List<HurtBox>(best.Values);
            // Ascending distance, which SpreadDealer relies on to hit the nearest targets first.
            list.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
            return list;
        }

        /// <summary>
        /// Damages immediately and always requires line of sight. The returned count includes only
        /// accepted hits.
        /// </summary>
        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force,
            DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = 0.35f,
            DamageSource damageSource = DamageSource.NoneSpecified)
        {
            if (!NetworkServer.active || !attacker) return 0;
            bool crit = attacker.RollCrit();
            int hits = 0;
            foreach (HurtBox h in Around(attacker, center, radius))
            {
                // HashSet.Add returns false for a health component already in the set, so sharing
                // one set across several Blast calls hits each target once.
                if (once != null && !once.Add(h.healthComponent)) continue; // once-per-skill for overlapping breaks
                Vector3 pos = Point(h, center);
                Vector3 away = pos - center;
                away.y = 0f;
                away = away.sqrMagnitude < 0.01f ? Vector3.up : away.normalized;
                if (Deal(attacker, h, pos, coefficient, proc, crit, (away + Vector3.up * upward).normalized * force, type, inflictor,
                    DamageColorIndex.Default, damageSource)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// Raycast results are capped at 32 hits.
        /// </summary>
        static readonly RaycastHit[] rayHits = new RaycastHit[32];

        /// <summary>Hitscan ray → first damageable hurtbox (skips the owner's own meshes/VFX), else first world hit. Returns false = nothing.</summary>
        public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true)
        {
            // RaycastNonAlloc returns hits in no set order, so the loop tracks the nearest
            // accepted hit itself. Hurtboxes that fail Target are passed over, letting the ray
            // continue past allies and the owner. Other colliders under the owner's transform are
            // skipped, and any remaining collider counts as a hit.
            best = default;
            float bestDist = float.MaxValue;
            // With entities false only world geometry is tested.
            int layers = LayerIndex.world.mask | (entities ? LayerIndex.entityPrecise.mask : 0);
            int count = Physics.RaycastNonAlloc(ray, rayHits, range, layers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = rayHits[i];
                if (h.distance >= bestDist || !h.collider) continue;
                HurtBox hurt = h.collider.GetComponent<HurtBox>();
                if (hurt)
                {
                    if (!Target(hurt, owner)) continue;
                }
                else if (owner && h.collider.transform.IsChildOf(owner.gameObject.transform)) continue;
                best = h;
                bestDist = h.distance;
            }
            return bestDist < float.MaxValue;
        }

        /// <summary>Targets in an oriented box (distinct, nearest hurtbox).</summary>
        public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into)
        {
            // The dictionary is cleared first, so it holds only this query's results.
            into.Clear();
            int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                HurtBox h = buffer[i].GetComponent<HurtBox>();
                if (!Target(h, attacker)) continue;
                // A bullseye hurtbox replaces whichever hurtbox was stored first for the same
                // health component.
                if (!into.ContainsKey(h.healthComponent) || h.isBullseye) into[h.healthComponent] = h;
            }
            return into.Count;
        }

        public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight = false)
        {
            List<HurtBox> result = new List<HurtBox>();
            dir = dir.normalized;
            // Compares against the cosine of the half-angle; a half-angle of 45 gives about 0.707.
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            foreach (HurtBox h in Around(attacker, origin, range, sight))
            {
                Vector3 to = Point(h, origin) - origin;
                float d = to.magnitude;
                // Anything within 2.5 units counts regardless of angle; the 0.01 floor prevents
                // division by zero.
                if (d < 2.5f || Vector3.Dot(to / Mathf.Max(0.01f, d), dir) >= cos) result.Add(h);
            }
            return result;
        }

        /// <summary>Flat forward cone with up/down limits (gaze). Point-blank (&lt;2 u) always counts.</summary>
        public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp)
        {
            List<HurtBox> result = new List<HurtBox>();
            fwd.y = 0f;
            fwd = fwd.normalized;
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // The sphere is centered on the middle of the vertical band and is just large enough
            // to enclose it. For range 10, minUp -2 and maxUp 4, the center is 1 unit up and the
            // radius is sqrt(100+9), about 10.44.
            foreach (HurtBox h in Around(attacker, origin + Vector3.up * (minUp + maxUp) * 0.5f, Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * 0.25f), false))
            {
                Vector3 to = Point(h, origin) - origin;
                float up = to.y;
                to.y = 0f;
                float d = to.magnitude;
                // The band and range are measured from the unshifted origin, and horizontal
                // distance is used for the range.
                if (up < minUp || up > maxUp || d > range) continue;
                if (d < 2f || Vector3.Dot(to / Mathf.Max(0.01f, d), fwd) >= cos) result.Add(h);
            }
            return result;
        }

        public static Vector3 Ground(Vector3 p, float down = 60f)
        {
            // Casts from 3 units above, so a point slightly below the floor still finds it;
            // returns p unchanged on a miss.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : p;
        }

        public static bool TryGround(Vector3 p, float down, out Vector3 g)
        {
            // Starts only 1.5 units above and reports whether ground was found, with g set to p on
            // a miss.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var hit, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                g = hit.point;
                return true;
            }
            g = p;
            return false;
        }

        public static bool IsHeavy(CharacterBody b)
        {
            if (!b) return false;
            // Champions and bosses count as heavy regardless of mass; otherwise a motor or
            // rigidbody mass of 700 or more does.
            if (b.isChampion || b.isBoss) return true;
            if (b.characterMotor && b.characterMotor.mass >= 700f) return true;
            return b.rigidbody && b.rigidbody.mass >= 700f;
        }

        /// <summary>
        /// Falls back to 100 when the body has neither a motor nor a rigidbody; b must not be null.
        /// </summary>
        public static float Mass(CharacterBody b) => b.characterMotor ? b.characterMotor.mass : (b.rigidbody ? b.rigidbody.mass : 100f);
    }
}
