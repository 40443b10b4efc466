/*
 * Creates and runs a networked area attack. Spawn grounds a centre under the caster, picks a seed,
 * scatters tree positions with PickSpots, and network-spawns a copy of the prefab that Build
 * makes. On the server, FixedUpdate fires one eruption into a cylinder around the centre, then on
 * a fixed schedule lashes anything in reach of a tree, queueing hits and dealing a limited number
 * per physics step. Hit deals the damage, then slows heavy or immovable victims, or stuns and
 * roots the others. Serialization sends the centre, seed and tree list to clients, and the server
 * destroys the actor once Life has passed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod {
    public sealed class ForestActor : NetworkBehaviour {
        public static GameObject Prefab;
        /// <summary>
        /// Spawn counts casts here, and both Spawn and Start set Last, so Last is the newest actor
        /// on this machine.
        /// </summary>
        public static int Casts;
        public static ForestActor Last;
        public static float Range = 45f, Radius = 15f, Height = 22f;
        /// <summary>
        /// Times in seconds, measured by Age. Lash ticks fall at 0.75, 1.25 and so on up to 13.75,
        /// which gives 27 ticks.
        /// </summary>
        public static float Erupt = 0.25f, LashStart = 0.75f, LashEnd = 13.75f, Step = 0.5f;
        public static float Life = 16.4f;
        /// <summary>
        /// Each lash tick deals LashCoefPerSec times Step, which is 0.75 with these values.
        /// </summary>
        public static float EruptCoef = 3f, LashCoefPerSec = 1.5f, RootTime = 1.5f;
        public static float ForestRadius = 100f, TreeReach = 9f, FarSpacing = 7.5f;
        public static float GridCell = 9f, LevelUp = 60f, LevelDown = 60f;
        public static float MidRadius = 50f;
        /// <summary>
        /// The tree counts are sent as bytes, so near, mid and far trees together must stay under
        /// 256. With these values the most is 10 + 28 + 34 = 72.
        /// </summary>
        public static int NearTrees = 10, MidTrees = 28, FarTrees = 34, FarClusters = 9;
        public static int PerStep = 10;

        /// <summary>
        /// The first nearCount entries of spots are the trees close to the centre. The rest are mid
        /// and far trees.
        /// </summary>
        public int nearCount;
        public GameObject owner;
        public Vector3 center;
        public float startTime;
        public int seed;
        public readonly List<Vector3> spots = new List<Vector3>();
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Holds each health component that has been rooted, so Entangle is given at most once per
        /// victim per cast.
        /// </summary>
        private readonly HashSet<HealthComponent> rooted = new HashSet<HealthComponent>();
        private bool erupted;
        private int ticks;
        private bool crit;
        /// <summary>
        /// A FIFO of pending hits: the hurtbox, damage coefficient, proc coefficient, and whether
        /// the hit came from the eruption.
        /// </summary>
        private readonly List<(HurtBox h, float coef, float proc, bool erupt)> queue =
            new List<(HurtBox, float, float, bool)>();

        /// <summary>
        /// Uses the same clock as startTime in Spawn: the run's fixed time when a run exists,
        /// otherwise Unity's.
        /// </summary>
        public float Age => (Run.instance ? Run.instance.fixedTime : Time.fixedTime) - startTime;

        /// <summary>
        /// Must run before Spawn, which instantiates Prefab. The temporary source object is
        /// destroyed once it has been cloned and registered.
        /// </summary>
        public static void Build() {
            var go = new GameObject("RMadaraForest");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<ForestActor>();
            Prefab = PrefabAPI.InstantiateClone(go, "RMadaraForest", true);
            Object.DestroyImmediate(go);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        /// <summary>Where the toll falls: where the aim rests against the world when
        /// there is one in reach, otherwise the foot of the ground along the aim.</summary>
        public static Vector3 AimPoint(CharacterBody b, Ray aim, out string how) {
            // Takes the aim hit only when it lies within Range + 2 of the feet and ground is found
            // below it.
            if (Combat.AimHit(aim, b, Range + 8f, out var hit, true) &&
                (hit.point - b.footPosition).magnitude <= Range + 2f &&
                Combat.TryGround(hit.point + Vector3.up * 2f, 40f, out var struck)) {
                how = "aim";
                return struck;
            }
            var flat = Aim.Flat(aim.direction);
            var reach = Range;
            // Shortens the reach to the flat distance to whatever the aim strikes. For example, a
            // wall 20 m ahead gives a reach of 20 instead of 45.
            if (Combat.AimHit(aim, b, 400f, out var far, true))
                reach = Mathf.Min(Range,
                    Vector3.Distance(new Vector3(far.point.x, 0f, far.point.z),
                                     new Vector3(b.footPosition.x, 0f, b.footPosition.z)));
            if (Combat.TryGround(b.footPosition + flat * reach + Vector3.up * 20f, 60f, out var ahead)) {
                how = "ahead";
                return ahead;
            }
            how = "under";
            // The last resort is the ground 6 m ahead along the flat aim.
            return Combat.Ground(b.footPosition + flat * 6f + Vector3.up * 2f, 30f);
        }

        public static void Spawn(CharacterBody b, Ray aim) {
            var how = "self";
            var o = b.footPosition;
            // Snaps the centre to the ground under the feet when there is any.
            if (Combat.TryGround(o + Vector3.up * 2f, 30f, out var under)) o = under;
            var go = Object.Instantiate(Prefab, o, Quaternion.identity);
            var a = go.GetComponent<ForestActor>();
            a.owner = b.gameObject;
            a.center = o;
            // The seed lies in [1, 2^30). PickSpots runs here only, and clients receive the
            // resulting spots through OnSerialize.
            a.seed = Random.Range(1, 1 << 30);
            PickSpots(a, b.footPosition);
            // Set before NetworkServer.Spawn so that the first serialization carries it.
            a.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            NetworkServer.Spawn(go);
            Casts++;
            Last = a;
            Plugin.Log.LogInfo("RMADARA_FOREST cast how=" + how + " center=" + o +
                               " dist=" + Vector3.Distance(o, b.footPosition).ToString("0.0"));
        }

        void Start() {
            Last = this;
            // Runs on the server and on every client, so each copy gets its own ForestLook.
            gameObject.AddComponent<ForestLook>().actor = this;
        }

        CharacterBody Owner => owner ? owner.GetComponent<CharacterBody>() : null;

        List<HurtBox> Gather(CharacterBody ob) => Gather(ob, false);

        /// <summary>Every hurtbox caught by a tick: the ring around the centre, or,
        /// for the lash, anything within reach of a tree.</summary>
        List<HurtBox> Gather(CharacterBody ob, bool lash) {
            // A lash radius of 109 covers every tree, since trees sit within 100 of the centre and
            // reach 9 beyond. The capsule also extends 6 below the centre and 6 above Height.
            var r = lash ? ForestRadius + TreeReach : Radius;
            var hits = new List<HurtBox>();
            Combat.Capsule(ob, center - Vector3.up * 6f,
                center + Vector3.up * (Height + 6f), r + 1f, hits, new HashSet<HealthComponent>());
            if (!lash) {
                // The eruption keeps targets within Radius plus half the body radius on the flat.
                // A body of radius 2 gives 16. Targets must also lie from 4 below the centre to
                // Height above it.
                hits.RemoveAll(h => {
                    var v = Combat.Point(h, center) - center;
                    var dy = v.y;
                    v.y = 0f;
                    return v.magnitude > Radius +
                                         (h.healthComponent.body ? h.healthComponent.body.radius * 0.5f : 0f) ||
                           dy < -4f || dy > Height;
                });
                return hits;
            }
            // A target is kept if any single tree has it within TreeReach plus half its body
            // radius on the flat, and within -4..Height of that tree's height.
            hits.RemoveAll(h => {
                var p = Combat.Point(h, center);
                var pr = h.healthComponent.body ? h.healthComponent.body.radius * 0.5f : 0f;
                foreach (var t in spots) {
                    var v = p - t;
                    var dy = v.y;
                    v.y = 0f;
                    if (v.magnitude <= TreeReach + pr && dy >= -4f && dy <= Height) return false;
                }
                return true;
            });
            return hits;
        }

        /// <summary>
        /// True when nothing in the world lies within 6 m straight up from 0.6 above the point.
        /// </summary>
        static bool Headroom(Vector3 p) =>
            !Physics.Raycast(p + Vector3.up * 0.6f, Vector3.up, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        static float FlatDistance(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        static void PickSpots(ForestActor a, Vector3 ownerFoot) {
            var rng = new System.Random(a.seed ^ 0x5F3759);
            Vector3 C = a.center;
            var s = a.spots;
            s.Clear();
            // Makes up to 120 tries at NearTrees trees. The square root pushes distances toward
            // the outer end of 4..14. A try is rejected when it lands within 4.6 of another tree,
            // more than 9 off the centre's height, under a roof, or within 3.5 of the caster.
            // Fewer trees may result.
            for (int i = 0; i < 120 && s.Count < NearTrees; i++) {
                var d = Mathf.Lerp(4f, 14f, Mathf.Sqrt((float)rng.NextDouble()));
                var ang = (float)rng.NextDouble() * 6.2832f;
                var p = C + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * d;
                if (s.Any(x => FlatDistance(x, p) < 4.6f)) continue;
                if (!Combat.TryGround(p + Vector3.up * 10f, 30f, out var g) || Mathf.Abs(g.y - C.y) > 9f) continue;
                if (!Headroom(g) || FlatDistance(g, ownerFoot) < 3.5f) continue;
                s.Add(g);
            }
            a.nearCount = s.Count;

            var candidates = new List<Vector3>();
            float cell = GridCell;
            // Runs from -100 to 98 in steps of 9, which is 23 values per axis and 529 cells. Each
            // cell is jittered by up to 40% of a cell.
            for (float i = -ForestRadius; i <= ForestRadius; i += cell)
                for (float j = -ForestRadius; j <= ForestRadius; j += cell) {
                    var off = new Vector3(i + ((float)rng.NextDouble() - 0.5f) * cell * 0.8f, 0f,
                                          j + ((float)rng.NextDouble() - 0.5f) * cell * 0.8f);
                    var dist = off.magnitude;
                    if (dist < 13f || dist > ForestRadius) continue;
                    var origin = C + off + Vector3.up * LevelUp;
                    // Every world surface hit in the 120 m downward cast can yield a candidate, so
                    // stacked floors each get one. Slopes with normal.y of 0.72 or less are
                    // skipped.
                    foreach (var hit in Physics.RaycastAll(origin, Vector3.down,
                                 LevelUp + LevelDown, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        if (hit.normal.y <= 0.72f) continue;
                        if (!TengaiScar.Visible(hit.collider)) continue;
                        if (!Headroom(hit.point)) continue;
                        candidates.Add(hit.point);
                    }
                }
            // A Fisher–Yates shuffle driven by the same seeded generator.
            for (int i = candidates.Count - 1; i > 0; i--) {
                int j = rng.Next(i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }
            int mid = 0, farN = 0;
            foreach (var g in candidates) {
                float d = FlatDistance(g, C);
                bool isMid = d < MidRadius;
                if (isMid && mid >= MidTrees) continue;
                if (!isMid && farN >= FarTrees) continue;
                // Spacing is checked only against trees within 9 in height, so trees on different
                // levels may stand over one another. The near trees count in this check too.
                if (s.Any(x => FlatDistance(x, g) < (isMid ? 6.5f : 8f) && Mathf.Abs(x.y - g.y) < 9f)) continue;
                // The man's own circle is kept clear.
                if (FlatDistance(g, ownerFoot) < 6f) continue;
                s.Add(g);
                if (isMid) mid++;
                else farN++;
                // Stops as soon as both quotas are full.
                if (mid >= MidTrees && farN >= FarTrees) break;
            }
            a.Log.Add("FOREST spots near=" + a.nearCount + " mid=" + mid + " far=" + farN +
                      " candidates=" + candidates.Count + " levels(min/max dy)=" +
                      (s.Count > 0 ? s.Min(x => x.y - C.y).ToString("0") + "/" + s.Max(x => x.y - C.y).ToString("0") : "-"));
        }

        void FixedUpdate() {
            // Only the server deals damage and ends the actor. Clients just hold the serialized
            // state.
            if (!NetworkServer.active) return;
            float t = Age;
            var ob = Owner;
            if (ob && !erupted && t >= Erupt) {
                erupted = true;
                // Crit is a shared field that each lash tick rolls again. A queued hit uses
                // whatever roll is current when it is dealt.
                crit = ob.RollCrit();
                foreach (var h in Gather(ob)) queue.Add((h, EruptCoef, 1f, true));
                Log.Add("FOREST erupt targets=" + queue.Count);
            }
            // At most one tick fires per FixedUpdate, so when frames run late the ticks catch up
            // one step at a time.
            if (ob && t >= LashStart + Step * ticks && t <= LashEnd + 0.01f) {
                ticks++;
                crit = ob.RollCrit();
                var lashed = Gather(ob, true);
                foreach (var h in lashed) queue.Add((h, LashCoefPerSec * Step, 0.5f, false));
                if (ticks <= 2 || ticks % 4 == 0) Log.Add("FOREST tick=" + ticks + " targets=" + lashed.Count);
            }
            int done = 0;
            // Deals at most PerStep hits per physics step, oldest first. Without an owner nothing
            // is dealt and no new hits are queued.
            while (ob && queue.Count > 0 && done < PerStep) {
                var it = queue[0];
                queue.RemoveAt(0);
                done++;
                Hit(ob, it.h, it.coef, it.proc, it.erupt);
            }
            // Hits still in the queue at this point are dropped with the object.
            if (t >= Life) NetworkServer.Destroy(gameObject);
        }

        void Hit(CharacterBody ob, HurtBox h, float coef, float proc, bool erupt) {
            // Hurtboxes that are gone or dead by the time they are dealt get no damage.
            if (!h || !h.healthComponent || !h.healthComponent.alive) return;
            var victim = h.healthComponent.body;
            Combat.Source = erupt ? "ForestErupt" : "ForestLash";
            var ok = Combat.Deal(ob, h, Combat.Point(h, center), coef, proc, crit, Vector3.zero,
                DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Utility);
            if (victim) {
                // Heavy targets, and bodies with neither motor nor rigidbody, get Slow50 for Step
                // + 0.6 = 1.1 s. This outlasts the 0.5 s gap between ticks.
                if (Combat.IsHeavy(victim) || (!victim.characterMotor && !victim.rigidbody)) {
                    if (victim.healthComponent.alive) victim.AddTimedBuff(RoR2Content.Buffs.Slow50, Step + 0.6f);
                }
                else {
                    if (erupt) {
                        var stun = victim.GetComponent<SetStateOnHurt>();
                        if (stun && stun.canBeStunned) stun.SetStun(0.5f);
                    }
                    // The root is applied only on a victim's first hit.
                    if (rooted.Add(h.healthComponent) && victim.healthComponent.alive) {
                        victim.AddTimedBuff(RoR2Content.Buffs.Entangle, RootTime);
                    }
                }
            }
            var line = "FOREST " + (erupt ? "erupt" : "lash") + " victim=" +
                       (victim ? victim.name.Replace("(Clone)", "") : h.healthComponent.name) +
                       " team=" + (victim && victim.teamComponent ? victim.teamComponent.teamIndex.ToString() : "?") +
                       " ok=" + ok + " t=" + Age.ToString("0.00");
            // Log keeps at most 300 entries, but every line still goes to Trace.
            if (Log.Count < 300) Log.Add(line);
            Combat.Trace?.Invoke(line);
        }

        /// <summary>
        /// Writes the full state on every call and reports it as changed. The counts are cast to
        /// bytes.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) {
            w.Write(owner);
            w.Write(center);
            w.Write(startTime);
            w.Write(seed);
            w.Write((byte)nearCount);
            w.Write((byte)spots.Count);
            foreach (var p in spots) w.Write(p);
            return true;
        }

        /// <summary>
        /// Reads the fields in exactly the order OnSerialize writes them.
        /// </summary>
        public override void OnDeserialize(NetworkReader r, bool initial) {
            owner = r.ReadGameObject();
            center = r.ReadVector3();
            startTime = r.ReadSingle();
            seed = r.ReadInt32();
            nearCount = r.ReadByte();
            int n = r.ReadByte();
            spots.Clear();
            for (int i = 0; i < n; i++) spots.Add(r.ReadVector3());
        }
    }
}
