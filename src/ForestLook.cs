using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ReanimatedMadaraMod {
    /// <summary>The forest as every peer sees it, grown from the actor's synced spots and seed:
    /// the roots' eruption, trees that rise in a wave outward, a root at each tree that lashes
    /// the enemies near it, trunks the wall run can climb, and the fade before the actor ends.</summary>
    public sealed class ForestLook : MonoBehaviour {
        public static readonly List<ForestLook> Live = new List<ForestLook>();
        public static float GrowTime = 0.6f, WaveSpeed = 70f, FadeTime = 1.4f, LashTime = 0.45f;
        public static int EruptSpikes = 16;

        public ForestActor actor;
        GameObject root;
        bool erupted, shattered;
        int ticks;
        readonly List<Tree> trees = new List<Tree>();

        sealed class Tree {
            public Transform t, grow, trunk, crown;
            public GrowLimb limb;
            public Collider col;
            public Vector3 spot;
            public float at, h, lashAt = -99f;
        }

        static float RandRange(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);

        void Start() {
            Live.Add(this);
            root = new GameObject("RMadaraForestLook");
            // The seed is synced, so every peer grows the same trees.
            var rng = new System.Random(actor.seed);
            var c = actor.center;
            for (int i = 0; i < actor.spots.Count; i++) {
                var p = actor.spots[i];
                var d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(c.x, c.z));
                // The near ring rises with the eruption; the rest follow in a wave outward, so a
                // tree 100 out rises about 1.4 s later.
                bool near = i < actor.nearCount;
                float h = near ? RandRange(rng, 16f, 22f) : d < ForestActor.MidRadius ? RandRange(rng, 13f, 19f) : RandRange(rng, 11f, 17f);
                trees.Add(Plant(p, Aim.Flat(p - c), h, rng, ForestActor.Erupt + (near ? 0f : d / WaveSpeed)));
            }
            // A peer that joins late does not replay the eruption or the lashes already past.
            erupted = actor.Age > ForestActor.Erupt + 0.5f;
            Combat.Trace?.Invoke("FOREST look trees=" + trees.Count + " near=" + actor.nearCount);
        }

        Tree Plant(Vector3 p, Vector3 outward, float h, System.Random rng, float at) {
            var tr = new Tree { spot = p, h = h, at = at };
            tr.t = new GameObject("RMadaraTree").transform;
            tr.t.SetParent(root.transform, false);
            tr.t.SetPositionAndRotation(p, Quaternion.Euler(0f, RandRange(rng, 0f, 360f), 0f));
            // Growth scales this node only; the root limb and the collider keep their own size.
            tr.grow = new GameObject("grow").transform;
            tr.grow.SetParent(tr.t, false);
            tr.grow.localScale = new Vector3(0.6f, 0f, 0.6f);
            tr.trunk = Piece(WoodKit.Roots[rng.Next(WoodKit.Roots.Length)], tr.grow, h, -0.6f);
            tr.crown = Piece(WoodKit.Leaves[rng.Next(WoodKit.Leaves.Length)], tr.grow, h * 0.55f, h * 0.6f);
            // The lashing root arches out from the foot, away from the centre.
            tr.limb = new GrowLimb(tr.t, 5, WoodKit.Bark, h * 0.4f, 0.45f, rng, 9f);
            tr.limb.root.SetPositionAndRotation(p + Vector3.up * 0.3f,
                Quaternion.FromToRotation(Vector3.up, (outward + Vector3.up * 0.6f).normalized));
            tr.limb.whipAmp = 3f; tr.limb.whipFreq = 1.6f; tr.limb.whipPhase = RandRange(rng, 0f, 6.28f);
            tr.limb.Pose(0f, 1f, 0f);
            // The trunk on the world layer: the wall run climbs it, ground probes skip it by name.
            var cgo = new GameObject("RMadaraTrunkCollider") { layer = LayerIndex.world.intVal };
            cgo.transform.SetParent(tr.t, false);
            var cap = cgo.AddComponent<CapsuleCollider>();
            cap.direction = 1; cap.height = h; cap.center = Vector3.up * h * 0.5f; cap.radius = 0.5f + h * 0.03f;
            cap.enabled = false;
            tr.col = cap;
            return tr;
        }

        /// <summary>A kit cut scaled to metres, its mesh's foot set at height y and centred on the
        /// tree's axis.</summary>
        static Transform Piece(string name, Transform parent, float metres, float y) {
            var go = WoodKit.Piece(name, parent);
            float s = WoodKit.ScaleFor(name, metres);
            go.transform.localScale = Vector3.one * s;
            var mf = go.GetComponent<MeshFilter>();
            var b = mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds();
            go.transform.localPosition = new Vector3(-b.center.x * s, y - b.min.y * s, -b.center.z * s);
            return go.transform;
        }

        void Update() {
            if (!actor || shattered) return;
            float t = actor.Age;
            if (!erupted && t >= ForestActor.Erupt) {
                erupted = true;
                Erupt();
            }
            // One lash per step, as the actor ticks; steps missed between frames are not replayed.
            if (t >= ForestActor.LashStart + ForestActor.Step * ticks && t <= ForestActor.LashEnd + 0.01f) {
                ticks = Mathf.FloorToInt((t - ForestActor.LashStart) / ForestActor.Step) + 1;
                Lash(t);
            }
            // The fade runs over FadeTime and ends 0.2 s before the actor's Life.
            float fade = 1f - Mathf.Clamp01((t - (ForestActor.Life - 0.2f - FadeTime)) / FadeTime);
            foreach (var tr in trees) {
                // Back overshoots a little: the tree springs up past its height and settles.
                float k = Mathf.Clamp01((t - tr.at) / GrowTime), g = k > 0f ? WoodKit.Back(k, 1.2f) : 0f;
                tr.grow.localScale = new Vector3(0.6f + 0.4f * Mathf.Clamp01(g), g, 0.6f + 0.4f * Mathf.Clamp01(g));
                // A lash is one pulse of LashTime: the root reaches out fully and pulls toward its
                // target, then falls back to its arch.
                float u = (t - tr.lashAt) / LashTime, w = u >= 0f && u <= 1f ? Mathf.Sin(u * Mathf.PI) : 0f;
                tr.limb.whipK = w;
                tr.limb.Pose(k * (0.55f + 0.45f * w), 1f, t);
                tr.col.enabled = k >= 0.9f && fade > 0.5f;
            }
            if (fade < 1f) WoodKit.Fade(root, fade);
        }

        void Erupt() {
            var c = actor.center;
            // The ground ring spans the eruption's Radius: ShockwaveFx's ring grows to 1.5 x scale.
            if (Fx.Shockwave)
                EffectManager.SpawnEffect(Fx.Shockwave, new EffectData { origin = c, scale = ForestActor.Radius * 2f / 1.5f }, false);
            WoodDragonLook.Earth(c, 1.4f);
            // Spikes of root burst up across the eruption's Radius, the far ones a little later.
            // SpikeBurst removes its own object once they have sunk.
            var spikes = new GameObject("RMadaraForestSpikes");
            spikes.transform.SetParent(root.transform, false);
            spikes.transform.position = c;
            var burst = spikes.AddComponent<SpikeBurst>();
            for (int i = 0; i < EruptSpikes; i++) {
                var off = Random.insideUnitCircle * (ForestActor.Radius - 1f);
                string name = WoodKit.Spikes[i % WoodKit.Spikes.Length];
                var piece = WoodKit.Piece(name, spikes.transform);
                piece.transform.position = Combat.Ground(c + new Vector3(off.x, 3f, off.y), 10f) - Vector3.up * 0.4f;
                piece.transform.rotation = WoodDragonLook.Tilt(new Vector3(off.x, 0f, off.y), Random.Range(10f, 35f));
                burst.Add(piece.transform, WoodKit.ScaleFor(name, Random.Range(3f, 6.5f)), off.magnitude / 60f);
            }
            Snd.Sfx("Wood_Burst", gameObject);
        }

        /// <summary>Each grown tree lashes the nearest enemy within its reach, the same reach the
        /// actor's lash tick gathers; an enemy is lashed by one tree a step.</summary>
        void Lash(float t) {
            var ob = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
            if (!ob) return;
            var seen = new HashSet<HealthComponent>();
            var hits = new List<HurtBox>();
            int lashed = 0;
            foreach (var tr in trees) {
                if (t < tr.at + GrowTime * 0.5f) continue;
                hits.Clear();
                Combat.Capsule(ob, tr.spot - Vector3.up * 4f, tr.spot + Vector3.up * ForestActor.Height,
                    ForestActor.TreeReach, hits, seen);
                if (hits.Count == 0) continue;
                foreach (var h in hits) seen.Add(h.healthComponent);
                var at = Combat.Point(hits[0], tr.spot);
                tr.lashAt = t;
                tr.limb.whipTo = at - tr.limb.root.position;
                WoodKit.Fling(at, Aim.Flat(at - tr.spot) * 6f + Vector3.up * 3f, 1.6f, 0.9f);
                lashed++;
            }
            if (lashed > 0) Snd.Sfx("Wood_Crack", gameObject);
        }

        /// <summary>A meteor's impact breaks the forest: grown trunks and crowns fly away from
        /// from, and the forest ends early (on the server the actor goes too).</summary>
        public void Shatter(Vector3 from) {
            if (shattered) return;
            shattered = true;
            foreach (var tr in trees) {
                if (!tr.t || tr.grow.localScale.y < 0.5f) continue;
                var away = Aim.Flat(tr.spot - from);
                foreach (var piece in new[] { tr.trunk, tr.crown }) {
                    if (!piece || !piece.GetComponent<Renderer>()) continue;
                    piece.SetParent(null, true);
                    var f = piece.gameObject.AddComponent<Flung>();
                    f.vel = away * Random.Range(12f, 26f) + Vector3.up * Random.Range(6f, 14f);
                    f.spin = Random.insideUnitSphere * 120f;
                    f.life = Random.Range(1.4f, 2.4f);
                    f.size = piece.localScale.x;
                }
                WoodKit.Fling(tr.spot + Vector3.up * tr.h * 0.3f, away * 14f + Vector3.up * 6f, 2.4f, 1.4f);
            }
            if (actor) WoodDragonLook.Earth(actor.center, 1.6f);
            if (root) Destroy(root);
            Combat.Trace?.Invoke("FOREST shattered from=" + from);
            if (NetworkServer.active && actor) NetworkServer.Destroy(actor.gameObject);
        }

        void OnDestroy() {
            Live.Remove(this);
            if (root) Destroy(root);
        }
    }
}
