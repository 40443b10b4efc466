/*
 * Casting is gated on whether the caster already owns a live strike actor, tracked in a static
 * owner-to-actor dictionary that the skill checks, Spawn and the actor's Start and OnDestroy all
 * read or update. The cast state turns the caster toward a flattened aim direction, roots it,
 * plays the cast action and sound, and on the server calls TengaiActor.Spawn. Spawn picks a
 * landing point through AimPoint and GroundBelow and an approach direction through Path, then
 * network-spawns the actor with the owner's damage and crit captured. Every machine times the two
 * impacts from the serialized start time and tells TengaiLook to react. Only the server gathers
 * targets into a queue, drains it a few hits per physics step through Deal, and destroys the actor
 * after Life once the queue is empty.
 */
using RoR2;
using RoR2.Skills;
using EntityStates;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;

namespace ReanimatedMadaraMod
{
    // Tengai skill: only usable while the owner has no active Tengai.
    public sealed class TengaiSkillDef : SkillDef
    {
        /// <summary>
        /// False when the skill or its body is missing, or while ActiveFor finds a live actor for
        /// this body, so a second cast cannot start until the first actor is destroyed.
        /// </summary>
        public override bool CanExecute(GenericSkill s)
        {
            return s && s.characterBody && !TengaiActor.ActiveFor(s.characterBody.gameObject) && base.CanExecute(s);
        }
        public override bool IsReady(GenericSkill s)
        {
            return s && s.characterBody && !TengaiActor.ActiveFor(s.characterBody.gameObject) && base.IsReady(s);
        }
    }

    // The cast state: plays the cast action, roots briefly and spawns the actor on the server;
    // the actor runs on after the state ends.
    public sealed class TengaiCast : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Duration is the whole state length and the span of the cast action; RootFor is how long
        /// movement is zeroed and the stronger interrupt priority holds.
        /// </summary>
        public const float Duration = 1.5f, RootFor = 1.1f;

        private ActionPlay act;
        private Vector3 dir;
        private bool spawned;

        public override void OnEnter()
        {
            base.OnEnter();
            var aim = GetAimRay();
            // Stored so FixedUpdate can keep re-applying the same facing while the caster is
            // rooted.
            dir = Aim.Flat(aim.direction);
            if (characterDirection) characterDirection.forward = dir;
            characterBody.SetAimTimer(2f);
            StartAimMode(2f, false);
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                // Kept in a field so OnExit ends this same action; it stays null when the body has
                // no CharVisual.
                act = new ActionPlay { clip = "spl1s", startF = 0f, endF = 44f, duration = Duration };
                cv.PlayAction(act);
            }
            Snd.Voice(characterBody, "Tengai", 3f, false);
            Snd.Sfx("Chakra_Burst", gameObject);
            if (NetworkServer.active) // spawn the actor; it carries the strike
            {
                // Clients never call Spawn here; they receive the actor through the network spawn
                // and its serialized fields.
                TengaiActor.Spawn(characterBody, aim);
                spawned = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // For the first 1.1s movement input is cleared and facing re-forced every step; from
            // 1.1s to 1.5s the caster can move while the state still runs.
            if (fixedAge < RootFor && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                if (characterDirection) characterDirection.forward = dir;
            }
            // Only the authority ends the state, and the change reaches other machines through the
            // state machine.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var cv = CharVisual.Find(characterBody);
            if (cv && act != null) cv.EndAction(act);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // While rooted, only PrioritySkill or higher can interrupt; after RootFor ordinary
            // Skill-level states can.
            return fixedAge < RootFor ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        }
    }

    // The networked Tengai actor: lands where the owner aimed, then strikes at Impact1 and again at
    // Impact2 (Second times stronger) within OuterRadius, full strength inside CoreRadius and falling
    // off to Floor at the edge. Damage uses the owner's damage stat at cast time; crit is rolled per
    // impact; bosses take at most BossCap of their full health per hit.
    public sealed class TengaiActor : NetworkBehaviour
    {
        public static GameObject Prefab;
        public static float Impact1 = 18f, Impact2 = 24f, Life = 32f;
        public static float CoreRadius = 30f, OuterRadius = 160f, CoreCoef = 40f, Second = 1.25f;
        public static float Floor = 0.15f, BossCap = 0.2f;

        public GameObject owner;
        public Vector3 target, approach;
        public float startTime;
        public float damageStat, critChance;
        public int team;

        /// <summary>
        /// Measured on the same clock Spawn used for startTime, the run's fixed time when a run
        /// exists.
        /// </summary>
        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;

        public static void Build()
        {
            var root = new GameObject("RMadaraTengai");
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<TengaiActor>();
            // The clone is registered as a networked prefab and the temporary root is destroyed;
            // Spawn needs Prefab, so Build must run first.
            Prefab = PrefabAPI.InstantiateClone(root, "RMadaraTengai", true);
            Object.DestroyImmediate(root);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        // Landing rule: if the aim ray hits something within Reach, land there, snapped to the ground
        // below it when there is any. Otherwise step back along the flat aim direction from Fallback
        // until ground is found below; failing that, land on the ground under the caster.
        public static float Reach = 100f, ReachStep = 10f, Fallback = 40f;
        /// <summary>
        /// WalkNormal is the lowest surface normal.y treated as standable, which allows slopes up
        /// to about 57°; NodeNear is the search radius for a ground node.
        /// </summary>
        public static float WalkNormal = 0.55f, NodeNear = 14f;
        /// <summary>
        /// Holds the most recent landing summary that AimPoint also writes to the log.
        /// </summary>
        public static string LastLand = "";

        public static Vector3 AimPoint(CharacterBody b, Ray aim, out string how)
        {
            var corePos = b.corePosition;
            var feet = b.footPosition;
            var flatFwd = Aim.Flat(aim.direction);
            float toCore = Vector3.Distance(aim.origin, corePos);
            // Probes the full Range only to describe, for the log, what the aim ray would reach.
            string raySaw = Combat.AimHit(aim, b, Range, out var full, entities: true)
                ? (full.collider ? full.collider.name : "?") + "@" + Vector3.Distance(full.point, corePos).ToString("0") + "m"
                : "none";
            // The ray starts at the aim origin, which may sit behind the body, so its length adds
            // that gap; e.g. an origin 8m behind the core gives a 109m ray, and the hit must still
            // lie within 100m of the core.
            if (Combat.AimHit(aim, b, Reach + toCore + 1f, out var hit, entities: true)
                && Vector3.Distance(hit.point, corePos) <= Reach)
            {
                bool enemy = hit.collider && hit.collider.GetComponent<HurtBox>();
                bool flatTop = !enemy && hit.normal.y >= WalkNormal;
                // Enemies and flat tops are probed from 2m above the hit; walls and steep scenery
                // from 0.5m out along the normal, so the search looks down in front of the
                // surface. NaN means the hit nearest the probe wins.
                if (GroundBelow(enemy || flatTop ? hit.point + Vector3.up * 2f : hit.point + hit.normal * 0.5f,
                        float.NaN, out var grounded))
                {
                    how = enemy ? "ray-enemy" : flatTop ? "ray-ground" : "ray-scenery";
                }
                else
                {
                    grounded = hit.point; // nothing walkable below
                    how = "ray-raw";
                }
                LastLand = "reason=" + how + " flatDist=" + new Vector3(grounded.x - feet.x, 0f, grounded.z - feet.z).magnitude.ToString("0.0")
                    + " dist3=" + (grounded - feet).magnitude.ToString("0.0") + " dy=" + (grounded.y - feet.y).ToString("0.0")
                    + " rayWithinReach=" + (how.StartsWith("ray") ? (hit.collider ? hit.collider.name : "?") + "@" + Vector3.Distance(hit.point, corePos).ToString("0") + "m n.y=" + hit.normal.y.ToString("0.00") : "-")
                    + " rayFull600=" + raySaw + " reach=" + Reach.ToString("0");
                Plugin.Log.LogInfo("RMADARA_TENGAI_LAND " + LastLand + " point=" + grounded.ToString("F1"));
                return grounded;
            }
            // nothing hit within Reach — step back along the flat aim until ground is below
            how = raySaw == "none" ? "capped-nohit" : "capped-beyond";
            var p = feet; bool found = false;
            // With Fallback 40 and ReachStep 10 this probes at 40, 30, 20 and 10m ahead, each from
            // 30m above, preferring ground nearest foot height; the stepback suffix is added only
            // below 40m.
            for (float s = Fallback; s > 1f && !found; s -= ReachStep)
            {
                found = GroundBelow(feet + flatFwd * s + Vector3.up * 30f, feet.y, out p);
                if (found && s < Fallback) how += "-stepback" + s.ToString("0");
            }
            // Last resort: Combat.Ground is asked for ground from just above the feet.
            if (!found) { p = Combat.Ground(feet + Vector3.up, 60f); how = "fallback-under"; }
            LastLand = "reason=" + how + " flatDist=" + new Vector3(p.x - feet.x, 0f, p.z - feet.z).magnitude.ToString("0.0") + " dist3=" + (p - feet).magnitude.ToString("0.0") + " dy=" + (p.y - feet.y).ToString("0.0") + " rayWithinReach=-" + " rayFull600=" + raySaw + " reach=" + Reach.ToString("0");
            Plugin.Log.LogInfo("RMADARA_TENGAI_LAND " + LastLand + " point=" + p.ToString("F1"));
            return p;
        }

        // Walkable ground under (from) within 600m, nearest to nearY (or to the ray origin when nearY is
        // NaN); hits near a ground node are preferred. False when nothing walkable is below.
        private static readonly RaycastHit[] downHits = new RaycastHit[64];
        private static bool GroundBelow(Vector3 from, float nearY, out Vector3 g)
        {
            g = from;
            // Only world geometry is hit and triggers ignored; at most 64 hits are stored, and
            // they come back unordered, so the loop compares distances itself.
            int n = Physics.RaycastNonAlloc(from + Vector3.up * 0.5f, Vector3.down, downHits, 600f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (n <= 0) return false;
            var nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            bool useNodes = nodes != null;
            RaycastHit? walkable = null, anyHit = null;
            float bestWalkable = float.MaxValue, bestAny = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = downHits[i];
                if (!h.collider || h.normal.y < WalkNormal) continue; // sheer cliff faces never count as under-you
                if (h.collider.name == "RMadaraTrunkCollider") continue; // the trunk never counts as under-you
                // With nearY NaN the ranking is distance from the probe origin, otherwise
                // closeness in height to nearY.
                float d = float.IsNaN(nearY) ? h.distance : Mathf.Abs(h.point.y - nearY);
                if (d < bestAny) { bestAny = d; anyHit = h; }
                // Without a SceneInfo node graph every walkable hit counts as on the ground.
                bool onGround = !useNodes || NodeNearby(nodes, h.point);
                if (onGround && d < bestWalkable) { bestWalkable = d; walkable = h; }
            }
            // A walkable hit beside a ground node wins; otherwise the best walkable hit without a
            // node is used.
            var pick = walkable ?? anyHit;
            if (pick == null) return false;
            g = pick.Value.point;
            return true;
        }
        // Whether a ground node lies within NodeNear of the point.
        static bool NodeNearby(RoR2.Navigation.NodeGraph nodes, Vector3 p)
        {
            // An exception while searching counts as a nearby node, so the hit stays eligible.
            try { return nodes.FindClosestNode(p, RoR2.HullClassification.Human, NodeNear) != RoR2.Navigation.NodeGraph.NodeIndex.invalid; }
            catch { return true; }
        }

        // Approach direction: the first elevation/yaw pair whose line from the caster's head to points
        // 500/1500/3000m back from the target along it meets no world geometry; 25° straight ahead otherwise.
        public static float[] Elevs = { 36, 33, 39, 30, 42, 27, 45, 24 };
        public static float[] Yaws = { 0, 15, -15, 30, -30, 50, -50, 75, -75 };
        /// <summary>
        /// Elevations are tried outward from 36° and yaws outward from straight ahead, up to 72
        /// directions with three linecasts each; note the linecast runs from the head, not from the
        /// target.
        /// </summary>
        static Vector3 Path(CharacterBody b, Vector3 target, Vector3 flatFwd, out float elev, out float yawOff)
        {
            var head = b.corePosition + Vector3.up * 1.5f;
            foreach (float e in Elevs)
                foreach (float yaw in Yaws)
                {
                    var dir = (Quaternion.AngleAxis(yaw, Vector3.up) * (flatFwd * Mathf.Cos(e * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(e * Mathf.Deg2Rad))).normalized;
                    bool clear = true;
                    foreach (float n in new[] { 500f, 1500f, 3000f })
                    {
                        if (Physics.Linecast(head, target + dir * n, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        elev = e;
                        yawOff = yaw;
                        return dir;
                    }
                }
            elev = 25f;
            yawOff = 0f;
            // The 25° fallback keeps the aimed yaw with no clearance check.
            return (flatFwd * Mathf.Cos(25f * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(25f * Mathf.Deg2Rad)).normalized;
        }

        public static void Spawn(CharacterBody b, Ray aim)
        {
            // Checked again here so a cast cannot create a second actor for one owner.
            if (ActiveFor(b.gameObject)) return;
            string how;
            var target = AimPoint(b, aim, out how);
            var fwd = Path(b, target, Aim.Flat(aim.direction), out float elev, out float yawOff);
            var go = UnityEngine.Object.Instantiate(Prefab, target, Quaternion.LookRotation(fwd));
            var a = go.GetComponent<TengaiActor>();
            a.owner = b.gameObject;
            a.target = target;
            a.approach = fwd;
            a.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            // Damage and crit are copied at cast time; later stat changes do not affect this
            // strike's hits.
            a.damageStat = b.damage;
            a.critChance = b.crit;
            // Team defaults to index 1 when the body has no team component.
            a.team = b.teamComponent ? (int)b.teamComponent.teamIndex : 1;
            // Registered before the network spawn; Start registers again on every machine, so
            // clients also fill their own dictionary.
            active[b.gameObject] = a;
            NetworkServer.Spawn(go);
            Casts++;
            Plugin.Log.LogInfo("RMADARA_TENGAI cast target=" + target + " how=" + how + " pathElev=" + elev
                + " pathYaw=" + yawOff + " dist=" + (target - b.footPosition).magnitude.ToString("0.0")
                + " damageStat=" + b.damage.ToString("0.0"));
        }

        public readonly List<string> Log = new List<string>();
        public static int Casts;
        /// <summary>
        /// Keyed by owner; entries for destroyed actors are removed lazily by ActiveFor and by
        /// OnDestroy.
        /// </summary>
        static readonly Dictionary<GameObject, TengaiActor> active = new Dictionary<GameObject, TengaiActor>();
        public static bool ActiveFor(GameObject owner)
        {
            if (!owner) return false;
            // The Unity null check on a is false once the actor is destroyed, so that entry is
            // dropped below.
            if (active.TryGetValue(owner, out var a) && a) return true;
            active.Remove(owner);
            return false;
        }
        /// <summary>
        /// Counts only actors still alive.
        /// </summary>
        public static int Count => active.Values.Count(a => a);

        /// <summary>
        /// Pending hits: hurtbox, damage coefficient, proc coefficient and the point used for
        /// position and push direction.
        /// </summary>
        private readonly List<(HurtBox h, float coef, float proc, Vector3 at)> queue = new List<(HurtBox, float, float, Vector3)>();
        /// <summary>
        /// Shared by every actor; an overlap is cut off at 4096 colliders.
        /// </summary>
        static readonly Collider[] buffer = new Collider[4096];
        private bool hit1, hit2;
        private int impactNo;
        private bool critNow;

        private void Start()
        {
            // On clients owner comes from OnDeserialize, so the dictionary entry appears once the
            // serialized data has arrived.
            if (owner) active[owner] = this;
            gameObject.AddComponent<TengaiLook>().actor = this;
        }

        private void FixedUpdate()
        {
            float age = Age;
            // The flags make each impact fire once; both fire on every machine, but only the
            // server deals damage.
            if (!hit1 && age >= Impact1)
            {
                hit1 = true;
                ImpactEvent(1, 1f);
            }
            if (!hit2 && age >= Impact2)
            {
                hit2 = true;
                ImpactEvent(2, Second);
            }
            if (!NetworkServer.active) return;
            int did = 0;
            // At most PerStep hits per step; 40 queued targets take three steps (15, 15, 10).
            while (queue.Count > 0 && did < PerStep)
            {
                var e = queue[0];
                queue.RemoveAt(0);
                did++;
                Deal(e.h, e.coef, e.proc, e.at);
            }
            // Destroyed only after Life has passed and every queued hit has landed.
            if (age >= Life && queue.Count == 0) NetworkServer.Destroy(gameObject);
        }

        public static int PerStep = 15;
        /// <summary>
        /// Rejects the owner and anything on the actor's team by either the body's or the hurtbox's
        /// team, then leaves the final call to FriendlyFireManager.
        /// </summary>
        bool IsTarget(HurtBox h)
        {
            if (!h || !h.healthComponent || !h.healthComponent.alive) return false;
            var tb = h.healthComponent.body;
            if (owner && tb && tb.gameObject == owner) return false;
            if ((int)(tb && tb.teamComponent ? tb.teamComponent.teamIndex : h.teamIndex) == team) return false;
            if ((int)h.teamIndex == team) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(h.healthComponent, (TeamIndex)team);
        }

        void ImpactEvent(int no, float mul)
        {
            if (NetworkServer.active) Impact(no, mul);
            var look = GetComponent<TengaiLook>();
            if (look) look.ImpactNow(no);
        }

        private void Impact(int no, float mul)
        {
            impactNo = no;
            // One roll covers every hit of this impact, so all of them crit or none do.
            critNow = Util.CheckRoll(critChance);
            // collect hurtboxes within OuterRadius, keeping the one nearest the target per entity,
            // then queue hits nearest first
            var best = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(target, OuterRadius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var h = buffer[i].GetComponent<HurtBox>();
                if (!IsTarget(h)) continue;
                if (best.TryGetValue(h.healthComponent, out var prev))
                {
                    // Keeps only the hurtbox nearest the target for each health component, so each
                    // entity is hit once per impact.
                    if ((Combat.Point(h, target) - target).sqrMagnitude >= (Combat.Point(prev, target) - target).sqrMagnitude) continue;
                }
                best[h.healthComponent] = h;
            }
            foreach (var h in best.Values.OrderBy(x => (Combat.Point(x, target) - target).sqrMagnitude))
            {
                var pt = Combat.Point(h, target);
                float d = (pt - target).magnitude;
                // Full strength within 30m, then linear falloff to 0.15 at 160m; at 95m the
                // fraction is (95-30)/130 = 0.5, f = 0.575, coefficient 40×0.575 = 23 on the first
                // impact and 28.75 on the second. Hits beyond the core use proc 0.5.
                float f = d <= CoreRadius ? 1f : Mathf.Lerp(1f, Floor, Mathf.Clamp01((d - CoreRadius) / (OuterRadius - CoreRadius)));
                queue.Add((h, CoreCoef * mul * f, d <= CoreRadius ? 1f : 0.5f, pt));
            }
            Plugin.Log.LogInfo("RMADARA_TENGAI impact=" + no + " targets=" + best.Count + " at=" + target
                + " ownerAlive=" + (owner && owner.GetComponent<CharacterBody>() && owner.GetComponent<CharacterBody>().healthComponent.alive));
        }

        private void Deal(HurtBox h, float coef, float proc, Vector3 p)
        {
            if (!h || !h.healthComponent || !h.healthComponent.alive) return;
            var hc = h.healthComponent;
            var tb = hc.body;
            // Damage is the cast-time damage stat times the queued coefficient.
            var dmg = damageStat * coef;
            bool big = tb && (tb.isChampion || tb.isBoss);
            float cap = hc.fullCombinedHealth * BossCap;
            bool capped = false;
            // Example: a boss with 10000 full health caps at 2000; a 60 stat at coefficient 40
            // gives 2400, cut to 2000, or to 1000 before a crit doubles it.
            if (big && dmg * (critNow ? 2f : 1f) > cap) // cap includes crit doubling
            {
                dmg = cap / (critNow ? 2f : 1f);
                capped = true;
            }
            bool heavy = Combat.IsHeavy(tb);
            var dir = p - target; dir.y = 0f;
            // Push direction is horizontal from the target to the hit point, falling back to
            // straight up for a hit on the centre.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up;
            // Knockback is 3000 times min(1, coef/40 + 0.3): full for core hits, 1350 for an edge
            // hit at coefficient 6, and none for bodies Combat.IsHeavy reports as heavy.
            var info = new DamageInfo
            {
                attacker = owner,
                inflictor = gameObject,
                damage = dmg,
                crit = critNow,
                position = p,
                force = heavy ? Vector3.zero : (dir + Vector3.up * 0.6f).normalized * 3000f * Mathf.Min(1f, coef / CoreCoef + 0.3f),
                procCoefficient = proc,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                damageColorIndex = DamageColorIndex.Default
            };
            // Read before the hit so the log can show the health actually lost.
            float before = hc.combinedHealth;
            hc.TakeDamage(info);
            // raise the on-hit events so procs and effects see the strike
            if (!info.rejected && owner)
            {
                // Skipped when the hit was rejected or the owner no longer exists.
                GlobalEventManager.instance?.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance?.OnHitAll(info, hc.gameObject);
            }
            string line = "TENGAI_DAMAGE impact=" + impactNo + " victim=" + (tb ? tb.name.Replace("(Clone)", "") : hc.name)
                + " team=" + (tb && tb.teamComponent ? tb.teamComponent.teamIndex.ToString() : "?")
                + " dist=" + (p - target).magnitude.ToString("0.0") + " coef=" + coef.ToString("0.00")
                + " boss=" + big + " capped=" + capped + " full=" + hc.fullCombinedHealth.ToString("0")
                + " loss=" + (before - hc.combinedHealth).ToString("0") + " crit=" + critNow + " rejected=" + info.rejected;
            Combat.Trace?.Invoke(line);
            // The per-actor log keeps only the first 400 lines.
            if (Log.Count < 400) Log.Add(line);
        }

        private void OnDestroy()
        {
            // Removes the entry only if it still points to this actor, so a newer actor for the
            // same owner stays registered.
            if (owner && active.TryGetValue(owner, out var a) && a == this) active.Remove(owner);
        }

        /// <summary>
        /// Length of the full-range aim probe AimPoint uses for its log description.
        /// </summary>
        public static float Range = 600f;
        /// <summary>
        /// Sends owner, target, approach and start time on every update; damage, crit and team are
        /// not sent, as only the server uses them. Write order must match OnDeserialize.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(owner);
            w.Write(target);
            w.Write(approach);
            w.Write(startTime);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            owner = r.ReadGameObject();
            target = r.ReadVector3();
            approach = r.ReadVector3();
            startTime = r.ReadSingle();
        }
    }
}
