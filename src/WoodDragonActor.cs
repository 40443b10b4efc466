/*
 * Runs one wood-dragon attack as a networked object whose timing is driven from the server by Age.
 * Spawn picks a victim or ground point from an aim ray, chooses a mode from the victim's size,
 * places the object on the ground beside the target and network-spawns it. FixedUpdate then fires
 * one-shot steps in order: a side-sweeping pass at 0.85 s, an impact at Arrive, a hold and damage
 * ticks for victim modes, a finish and splash, and destruction at Life. OnSerialize and
 * OnDeserialize copy the spawn fields to clients, and Start attaches a WoodDragonLook there as
 * well.
 */
using BepInEx.Logging;
using Object = UnityEngine.Object;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod
{
    public sealed class WoodDragonActor : NetworkBehaviour
    {
        /// <summary>
        /// Range limits both aim raycasts in PickTarget and how far along the aim ray a body may be
        /// picked.
        /// </summary>
        public static float Range = 90f;
        public static float Burst = 0.35f;
        /// <summary>
        /// Arrive is the impact time in seconds after startTime; the six ticks follow it every 0.3
        /// s.
        /// </summary>
        public static float Arrive = 1.15f;
        public static float Wrap = 1.75f;
        public static float Crush = 3f;
        /// <summary>
        /// CrushHit is when the finish lands for Coil and Grip, and when the hold stops.
        /// </summary>
        public static float CrushHit = 3.2f;
        public static float Retract = 3.4f;
        /// <summary>
        /// Life is when the server destroys the object; it falls after every finish time.
        /// </summary>
        public static float Life = 5.2f;
        /// <summary>
        /// The Coef values are damage coefficients passed to Combat.Deal and Combat.Blast.
        /// </summary>
        public static float ImpactCoef = 5f;
        public static float TickCoef = 1f;
        public static float FinishCoef = 8f;
        public static float SplashCoef = 3f;
        public static float PassCoef = 2f;
        /// <summary>
        /// The splash grows by the victim's radius while the victim is alive.
        /// </summary>
        public static float SplashRadius = 4f;
        public static float PassRadius = 2.2f;
        /// <summary>
        /// In Plow mode the landing point lies this far beyond the victim, plus its radius.
        /// </summary>
        public static float PlowBeyond = 6f;
        public static float PlowForce = 1100f;
        public static GameObject Prefab;
        /// <summary>
        /// Counts every call to Spawn.
        /// </summary>
        public static int Casts;
        // 0 Coil, 1 Grip, 2 Dive, 3 Plow.
        public const byte Coil = 0;
        public const byte Grip = 1;
        public const byte Dive = 2;
        public const byte Plow = 3;
        /// <summary>
        /// Note stops appending after 200 entries.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Set only in Plow mode, as the ground point under the victim raised by 1.2.
        /// </summary>
        public Vector3 plowVia;
        public GameObject owner, victim;
        /// <summary>
        /// While a victim is alive in a non-Plow mode, FixedUpdate moves point to its core each
        /// tick; in Plow mode it is the fixed landing point.
        /// </summary>
        public Vector3 point, emerge;
        /// <summary>
        /// Read from the same clock as Age, so Age starts at zero on the frame of Spawn.
        /// </summary>
        public float startTime;
        public byte mode;
        /// <summary>
        /// Points to the most recently spawned or started actor.
        /// </summary>
        public static WoodDragonActor Last;
        bool burst;
        /// <summary>
        /// One-shot guards, so each step fires only once even though FixedUpdate keeps checking its
        /// time.
        /// </summary>
        bool passed;
        bool impact;
        bool finished;
        /// <summary>
        /// Counts damage ticks, up to six.
        /// </summary>
        int ticks;

        // Grip crush-hold state.
        Vector3 hold;
        bool holding;
        /// <summary>
        /// The victim's body, looked up once in Start.
        /// </summary>
        CharacterBody vb;

        /// <summary>
        /// True for any non-human hull, a champion or a boss; Spawn picks Coil for these and Plow
        /// for the rest.
        /// </summary>
        public static bool IsGolemSized(CharacterBody c)
        {
            return c && (c.hullClassification != HullClassification.Human || c.isChampion || c.isBoss);
        }

        /// <summary>
        /// Dive and Plow share the early finish at 2.1 s and get no ticks or hold.
        /// </summary>
        public bool DiveLike { get { return mode == Dive || mode == Plow; } }

        /// <summary>
        /// Uses the run's fixed time when a run exists, otherwise Unity's fixed time, which matches
        /// how Spawn sets startTime.
        /// </summary>
        public float Age { get { return (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime; } }

        /// <summary>
        /// Builds a template with a NetworkIdentity, clones it as a network prefab, then drops the
        /// template and registers the clone; Spawn needs Prefab to be set first.
        /// </summary>
        public static void Build()
        {
            GameObject original = new GameObject("RMadaraWoodDragon");
            original.AddComponent<NetworkIdentity>();
            original.AddComponent<WoodDragonActor>();
            Prefab = PrefabAPI.InstantiateClone(original, "RMadaraWoodDragon", true);
            Object.DestroyImmediate(original);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        // Victim is whatever is under the crosshair, or the nearest being
        // near the aim ray, or nobody.
        public static CharacterBody PickTarget(CharacterBody b, Ray aim, out Vector3 point, out string how)
        {
            // Tries four options in order: a targetable hurtbox under the crosshair, the best body
            // near the aim line, a world hit snapped to ground, and last a ground point 30 units
            // ahead.
            point = Vector3.zero;
            RaycastHit rh;
            if (Combat.AimHit(aim, b, Range, out rh, true))
            {
                HurtBox h = rh.collider ? rh.collider.GetComponent<HurtBox>() : null;
                if (h && h.healthComponent && h.healthComponent.body && Combat.Target(h, b))
                {
                    how = "crosshair";
                    point = h.healthComponent.body.corePosition;
                    return h.healthComponent.body;
                }
            }
            CharacterBody near = null;
            float best = float.MaxValue;
            Vector3 rayPos = aim.origin;
            foreach (CharacterBody x in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(x, b) || !x.mainHurtBox)
                    continue;
                Vector3 v = x.corePosition - rayPos;
                float along = Vector3.Dot(v, aim.direction);
                // Skips bodies behind the ray, within 2 units of its origin, or beyond Range.
                if (along < 2f || along > Range)
                    continue;
                float off = (v - aim.direction * along).magnitude;
                // The allowed side offset widens with distance and body size: along 40, radius 1
                // gives 2.5 + 1 + 5.6 = 9.1.
                float allow = 2.5f + Mathf.Max(x.radius, x.bestFitRadius) + along * 0.14f;
                if (off > allow || !Combat.Visible(rayPos, x.corePosition))
                    continue;
                // A lower score wins. It mostly weighs closeness to the line and lightly weighs
                // distance: off 3 at along 40 with allow 9.1 scores 0.33 + 0.16 = 0.49.
                float score = off / allow + along / Range * 0.35f;
                if (score < best)
                {
                    best = score;
                    near = x;
                }
            }
            if (near)
            {
                how = "aimline";
                point = near.corePosition;
                return near;
            }
            RaycastHit wh;
            if (Combat.AimHit(aim, b, Range, out wh, false))
            {
                how = "world";
                Vector3 ground;
                // Snaps the hit to the ground within 6 units below a point just above it;
                // otherwise keeps the raw hit point.
                point = Combat.TryGround(wh.point + Vector3.up, 6f, out ground) ? ground : wh.point;
                return null;
            }
            how = "ahead";
            point = Combat.Ground(aim.origin + Aim.Flat(aim.direction) * 30f + Vector3.up * 10f, 80f);
            return null;
        }

        /// <summary>
        /// Heavy, wide or wide-flying bodies, and bodies with neither motor nor rigidbody, count as
        /// big; these are not held and get no upward finish launch.
        /// </summary>
        public static bool IsBig(CharacterBody c)
        {
            if (!c)
                return false;
            return Combat.IsHeavy(c) || c.radius > 2.2f || (c.isFlying && c.radius > 1.6f)
                || (!c.characterMotor && !c.rigidbody);
        }

        public static void Spawn(CharacterBody b, Ray aim)
        {
            string how;
            Vector3 picked;
            CharacterBody target = PickTarget(b, aim, out picked, out how);
            // No target means Dive; Plow is only chosen when a target exists, which the Plow block
            // below depends on.
            byte mode = target
                ? (IsGolemSized(target) ? Coil : Plow)
                : Dive;
            Vector3 at = target ? target.footPosition : picked;
            Vector3 dir = Aim.Flat(at - b.footPosition);
            float dist = Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(b.footPosition.x, 0f, b.footPosition.z));
            // The rise distance grows with range and victim size: dist 20 and radius 1 give
            // clamp(10, 3, 10) + 1 = 11, so the object rises 4.4 back and 16.5 to the side.
            float back = Mathf.Clamp(dist * 0.5f, 3f, 10f) + (target ? target.radius : 0f);
            // Picks a random side, so repeated casts come from either flank.
            Vector3 side = Vector3.Cross(Vector3.up, dir) * (Random.value < 0.5f ? 1f : -1f);
            Vector3 behind = new Vector3(at.x, Mathf.Max(at.y, b.footPosition.y), at.z) - dir * back * 0.4f + side * back * 1.5f;
            // Plow rises close behind the victim on the caster's side, so the pass and throw run
            // through it away from the caster.
            if (mode == Plow)
                behind = new Vector3(at.x, Mathf.Max(at.y, b.footPosition.y), at.z) - dir * Mathf.Clamp(dist * 0.3f, 2.5f, 5f) + side * 0.6f;

            Vector3 grounded;
            // Probes from 6 units up, down to 90; if no ground is found, it falls back to 4 units
            // in front of the caster.
            if (!Combat.TryGround(behind + Vector3.up * 6f, 90f, out grounded))
                grounded = Combat.Ground(b.footPosition + dir * 4f + Vector3.up * 2f, 30f);

            GameObject go = Object.Instantiate(Prefab, grounded, Quaternion.LookRotation(dir));
            WoodDragonActor a = go.GetComponent<WoodDragonActor>();
            a.owner = b.gameObject;
            a.victim = target ? target.gameObject : null;
            a.point = target ? target.corePosition : picked;
            a.emerge = grounded;
            a.mode = mode;
            if (mode == Plow)
            {
                // The throw lands beyond the victim, away from where the dragon rises.
                Vector3 through = Aim.Flat(target.corePosition - grounded);
                a.point = Combat.Ground(target.corePosition + through * (PlowBeyond + target.radius) + Vector3.up * 3f, 20f) + Vector3.up * 1.2f;
                a.plowVia = Combat.Ground(target.corePosition + Vector3.up * 3f, 20f) + Vector3.up * 1.2f;
            }
            // startTime and the other fields are set before NetworkServer.Spawn so the first
            // serialization carries them.
            a.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            NetworkServer.Spawn(go);
            Casts++;
            Last = a;
            Plugin.Log.LogInfo("RMADARA_WOODDRAGON cast how=" + how + " mode=" + (mode == Plow ? "plow" : mode == Grip ? "grip" : mode == Coil ? "coil" : "dive")
                + " victim=" + (target ? target.name.Replace("(Clone)", "") + " hull=" + target.hullClassification + " champion=" + target.isChampion + " boss=" + target.isBoss + " radius=" + target.radius.ToString("0.0") + " bestFit=" + target.bestFitRadius.ToString("0.0") : "none")
                + " point=" + a.point + " emerge=" + grounded + " dist=" + dist.ToString("0.0") + " height=" + (a.point.y - b.footPosition.y).ToString("0.0"));
        }

        /// <summary>
        /// Runs on server and clients; on a client, victim comes from OnDeserialize.
        /// </summary>
        void Start()
        {
            Last = this;
            if (victim)
                vb = victim.GetComponent<CharacterBody>();
            gameObject.AddComponent<WoodDragonLook>().actor = this;
        }

        CharacterBody Owner { get { return owner ? owner.GetComponent<CharacterBody>() : null; } }

        public bool VictimAlive
        {
            get { return vb && vb.healthComponent && vb.healthComponent.alive; }
        }

        // Where the target stands right now.
        public Vector3 TargetPoint
        {
            // In Plow mode this is the landing point rather than the victim.
            get { return VictimAlive && mode != Plow ? vb.corePosition : point; }
        }

        void FixedUpdate()
        {
            // Only the server runs the timeline; clients just get the spawned state.
            if (!NetworkServer.active)
                return;
            float age = Age;
            CharacterBody o = Owner;
            if (VictimAlive && mode != Plow)
                point = vb.corePosition;
            // The pass sweeps a capsule along the path once, with one crit roll for all hits, and
            // leaves out the live main victim so it isn't struck twice.
            if (!passed && age >= 0.85f && o)
            {
                passed = true;
                List<HurtBox> hits = new List<HurtBox>();
                HashSet<HealthComponent> exclude = new HashSet<HealthComponent>();
                if (VictimAlive && mode != Plow)
                    exclude.Add(vb.healthComponent);
                // Plow sweeps all the way to the landing point; other modes stop at 85% of the way
                // to the target.
                Vector3 towards = mode == Plow ? point : Vector3.Lerp(emerge, TargetPoint, 0.85f);
                Combat.Capsule(o, emerge + Vector3.up * 2f, towards, PassRadius + (mode == Plow ? 0.8f : 0f), hits, exclude);
                bool crit = o.RollCrit();
                Vector3 along = Aim.Flat(towards - emerge);
                foreach (HurtBox h in hits)
                {
                    Vector3 p = Combat.Point(h, emerge);
                    Vector3 side = Vector3.ProjectOnPlane(p - emerge, along);
                    side.y = 0f;
                    // Falls back to the path's perpendicular when a hit lies almost on the path
                    // line, so there is always a push direction.
                    side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.Cross(Vector3.up, along);
                    Combat.Source = "WoodDragonPass";
                    // Plow flings bystanders sideways and up with PlowForce; other modes pop them
                    // straight up.
                    Note(Combat.Deal(o, h, p, PassCoef, 0.5f, crit, (mode == Plow ? (side + Vector3.up * 1.1f).normalized * PlowForce : Vector3.up * 600f), 0, null, 0, DamageSource.Secondary), "pass", h);
                }
            }
            if (!impact && age >= Arrive && o)
            {
                impact = true;
                Combat.Source = "WoodDragonImpact";
                // Plow throws the victim toward the landing point; Coil and Grip strike without
                // knockback; anything else, including a dead victim, turns into a 5-unit blast at
                // point.
                if (mode == Plow && VictimAlive)
                {
                    Note(Combat.Deal(o, vb.mainHurtBox, vb.corePosition, ImpactCoef, 1f, o.RollCrit(), (Aim.Flat(point - emerge) + Vector3.up).normalized * PlowForce, 0, null, 0, DamageSource.Secondary), "impact", vb.mainHurtBox);
                }
                else if (mode != Dive && mode != Plow && VictimAlive)
                {
                    Note(Combat.Deal(o, vb.mainHurtBox, vb.corePosition, ImpactCoef, 1f, o.RollCrit(), Vector3.zero, 0, null, 0, DamageSource.Secondary), "impact", vb.mainHurtBox);
                    if (mode == Coil)
                        StartHold();
                }
                else
                {
                    int n = Combat.Blast(o, point, 5f, ImpactCoef, 1f, 1500f, 0, null, null, 0.35f, DamageSource.Secondary);
                    Log.Add("WD impact dive blast hits=" + n);
                }
            }
            // Runs every tick after StartHold until Hold clears the flag.
            if (holding)
                Hold();
            // Tick k fires at Arrive + 0.3k, so with defaults they land from 1.45 s to 2.95 s, all
            // before CrushHit.
            if (!DiveLike && ticks < 6 && age >= Arrive + 0.3f * (ticks + 1) && o)
            {
                ticks++;
                Combat.Source = "WoodDragonTick";
                if (VictimAlive)
                {
                    Note(Combat.Deal(o, vb.mainHurtBox, vb.corePosition, TickCoef, 0.3f, o.RollCrit(), Vector3.zero, 0, null, 0, DamageSource.Secondary), "tick" + ticks, vb.mainHurtBox);
                }
            }
            float finishAt = DiveLike ? 2.1f
                : CrushHit;
            if (!finished && age >= finishAt && o)
            {
                finished = true;
                holding = false;
                Vector3 at = TargetPoint;
                Combat.Source = "WoodDragonFinish";
                // Holds the victim's health so the splash skips the victim after its direct
                // finish.
                HashSet<HealthComponent> coreDone = new HashSet<HealthComponent>();
                if (!DiveLike && VictimAlive)
                {
                    coreDone.Add(vb.healthComponent);
                    Note(Combat.Deal(o, vb.mainHurtBox, vb.corePosition, FinishCoef, 1f, o.RollCrit(), IsBig(vb) ? Vector3.zero : Vector3.up * 1200f, 0, null, 0, DamageSource.Secondary), "finish", vb.mainHurtBox);
                }
                else
                {
                    int core = Combat.Blast(o, at, 2.5f, FinishCoef, 1f, 1800f, 0, coreDone, null, 0.35f, DamageSource.Secondary);
                    Log.Add("WD finish dive core hits=" + core);
                }
                int splash = Combat.Blast(o, at, SplashRadius + (VictimAlive ? vb.radius : 0f), SplashCoef, 0.5f, 1400f, 0, coreDone, null, 0.35f, DamageSource.Secondary);
                Log.Add("WD splash hits=" + splash);
            }
            // Destroying on the server also removes the object from clients.
            if (age >= Life)
                NetworkServer.Destroy(gameObject);
        }

        void StartHold()
        {
            // Big or dead victims are neither pinned nor stunned.
            if (!VictimAlive || IsBig(vb))
                return;
            holding = true;
            hold = vb.transform.position;
            SetStateOnHurt ssoh = vb.GetComponent<SetStateOnHurt>();
            if (ssoh && ssoh.canBeStunned)
                ssoh.SetStun(CrushHit - Arrive + 0.2f);
        }

        void Hold()
        {
            // Stops once the victim dies or CrushHit passes.
            if (!VictimAlive || Age > CrushHit)
            {
                holding = false;
                return;
            }
            if (vb.characterMotor)
            {
                vb.characterMotor.velocity = Vector3.zero;
                // Adds the offset back to the hold point as root motion, undoing any drift.
                vb.characterMotor.rootMotion += hold - vb.transform.position;
            }
            else if (vb.rigidbody)
            {
                vb.rigidbody.velocity = Vector3.zero;
                vb.rigidbody.position = hold;
            }
        }

        /// <summary>
        /// Writes one line per hit to Log and passes it to Combat.Trace when that is set.
        /// </summary>
        void Note(bool ok, string what, HurtBox h)
        {
            CharacterBody b = h && h.healthComponent ? h.healthComponent.body : null;
            string line = "WD " + what + " victim=" + (b ? b.name.Replace("(Clone)", "") : h ? h.name : "?")
                + " team=" + (b && b.teamComponent ? b.teamComponent.teamIndex.ToString() : "?") + " ok=" + ok + " t=" + Age.ToString("0.00");
            if (Log.Count < 200)
                Log.Add(line);
            Combat.Trace?.Invoke(line);
        }

        /// <summary>
        /// Always resends every field; the write order must match OnDeserialize exactly.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(owner);
            w.Write(victim);
            w.Write(point);
            w.Write(emerge);
            w.Write(startTime);
            w.Write(mode);
            w.Write(plowVia);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            owner = r.ReadGameObject();
            victim = r.ReadGameObject();
            point = r.ReadVector3();
            emerge = r.ReadVector3();
            startTime = r.ReadSingle();
            mode = r.ReadByte();
            plowVia = r.ReadVector3();
        }
    }
}
