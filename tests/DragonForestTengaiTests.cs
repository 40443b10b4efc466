using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using ReanimatedMadaraMod;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ReanimatedMadara.Tests
{
    // Jobs 5, 6 and 7 (Wood Dragon, Deep Forest Emergence, Tengai Shinsei) run from the start as a user would.
    public class DragonForestTengaiStartTests
    {
        // A low base damage keeps every enemy alive through the whole skill, so each hit shows.
        const string Weak = "[Body]\nBase damage = 1\n\n[Debug]\nVerbose log = true\n";

        static List<string> Lines(string output, string part) =>
            output.Split('\n').Where(l => l.Contains(part)).ToList();

        static float Num(string line, string key) =>
            float.Parse(Regex.Match(line, key + @"=(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void WoodDragonCoilsTheLargeCrushesAroundThenPlowsAFlyerAfterItsCooldown()
        {
            // The second press comes during the cooldown, the third 0.4 s before it ends: both are refused.
            string o = Start.Run(Weak, "enemy:large@0,15", "enemy:small@3,15", "enemy:flyer@-10,20",
                "aim:0,1.5,15", "m2", "m2", "wait:3.5", "aim:-10,4.5,20", "wait:8", "m2", "wait:0.6", "m2", "wait:1.3");
            Assert.DoesNotContain("STEP_FAILED", o);
            var casts = Lines(o, "RMADARA_WOODDRAGON cast");
            Assert.Equal(2, casts.Count);
            Assert.Contains("mode=coil victim=GolemBody", casts[0]);
            Assert.Contains("mode=plow victim=WispBody", casts[1]);
            Assert.Matches(@"STATUS m2 .* m2=0/12\.0 ", o);

            var golem = Lines(o, "DAMAGE source=WoodDragon").Where(l => l.Contains("victim=GolemBody")).ToList();
            Assert.Single(golem, l => l.Contains("WoodDragonImpact") && l.Contains("coef=5.00"));
            Assert.Equal(6, golem.Count(l => l.Contains("WoodDragonTick") && l.Contains("coef=1.00")));
            Assert.Single(golem, l => l.Contains("WoodDragonFinish") && l.Contains("coef=8.00"));
            Assert.Single(Lines(o, "DAMAGE source=WoodDragonFinish victim=LemurianBody"), l => l.Contains("coef=3.00"));

            // The flyer is reached: plowed through, then struck on impact.
            Assert.Single(Lines(o, "DAMAGE source=WoodDragonPass victim=WispBody"), l => l.Contains("coef=2.00"));
            Assert.Single(Lines(o, "DAMAGE source=WoodDragonImpact victim=WispBody"), l => l.Contains("coef=5.00"));
            Assert.Matches(@"STATUS wait:1.3 .*enemies=\[GolemBody:\d+\.\d LemurianBody:\d+\.\d WispBody:\d+\.\d\]", o);
        }

        [Fact]
        public void DeepForestEruptsWithin15mAndLashesEveryHalfSecondFor13s()
        {
            // The golem 120 m out stands beyond every tree's reach.
            string o = Start.Run(Weak, "enemy:small@5,5", "enemy:boss@0,-12", "enemy:flyer@-6,-4", "enemy:large@0,120",
                "shift", "wait:14");
            Assert.DoesNotContain("STEP_FAILED", o);
            Assert.Single(Lines(o, "RMADARA_FOREST cast"));
            Assert.Matches(@"STATUS shift .* shift=0/36\.0 ", o);
            // The near ring and the trees farther out.
            Assert.True(Num(Lines(o, "FOREST look trees=").Single(), "trees") > 10);

            var erupt = Lines(o, "FOREST erupt victim=");
            Assert.Equal(new[] { "LemurianBody", "TitanBody", "WispBody" }, erupt.Select(l => Regex.Match(l, @"victim=(\w+)").Groups[1].Value).OrderBy(n => n));
            Assert.All(Lines(o, "DAMAGE source=ForestErupt"), l => Assert.Contains("coef=3.00", l));
            var lashes = Lines(o, "FOREST lash victim=TitanBody");
            Assert.InRange(lashes.Count, 26, 27);
            var times = lashes.Select(l => Num(l, "t")).ToList();
            Assert.InRange(times.First(), 0.75f, 0.8f);
            Assert.InRange(times.Last(), 13.2f, 13.76f);
            Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), d => Assert.InRange(d, 0.45f, 0.55f));
            Assert.All(Lines(o, "DAMAGE source=ForestLash"), l => Assert.Contains("coef=0.75", l));
            Assert.DoesNotContain("victim=GolemBody", o);
        }

        [Fact]
        public void TengaiDropsTwoMeteorsWithFalloffAndBossCapAndShattersTheForest()
        {
            // The second r comes while the strike lives: it is refused. The forest is raised 6 s
            // later, so it still lashes when the first meteor lands.
            string o = Start.Run("[Debug]\nVerbose log = true\n", "enemy:boss@0,35", "enemy:large@40,40", "enemy:flyer@0,120",
                "enemy:small@0,200", "enemy:large@6,-6", "aim:0,0,30", "r", "r", "wait:6", "shift", "wait:18.2");
            Assert.DoesNotContain("STEP_FAILED", o);
            Assert.Contains("RMADARA_TENGAI cast target=(0.00, 0.00, 30.00)", Lines(o, "RMADARA_TENGAI cast").Single());
            Assert.Single(Lines(o, "TENGAI_CAMERA fov 60 -> "));
            Assert.InRange(Num(Lines(o, "RMADARA_TENGAI boom=1").Single(), "age"), 18f, 18.1f);
            Assert.InRange(Num(Lines(o, "RMADARA_TENGAI boom=2").Single(), "age"), 24f, 24.1f);
            Assert.Single(Lines(o, "RMADARA_TENGAI scar 1 slabs="));
            Assert.Single(Lines(o, "RMADARA_TENGAI scar 2 slabs="));
            // The shattered forest ends early: no lash after it.
            var all = o.Split('\n');
            int shattered = System.Array.FindIndex(all, l => l.Contains("FOREST shattered from=(0.00, 0.00, 30.00)"));
            Assert.True(shattered > 0 && all.Take(shattered).Any(l => l.Contains("FOREST lash victim=")));
            Assert.DoesNotContain(all.Skip(shattered), l => l.Contains("FOREST lash victim="));

            var hits = Lines(o, "TENGAI_DAMAGE");
            foreach (var no in new[] { 1, 2 })
            {
                var titan = hits.Single(l => l.Contains("impact=" + no + " victim=TitanBody"));
                Assert.Contains("coef=" + (no == 1 ? "40.00" : "50.00") + " boss=True capped=True", titan);
                Assert.True(Num(titan, "loss") <= 0.2f * 2100f + 0.5f, titan);
            }
            // The flyer ~90 m out takes less than the core's 4000 %; the walker 170 m out is beyond reach.
            Assert.InRange(Num(hits.Single(l => l.Contains("impact=1 victim=WispBody")), "coef"), 20f, 30f);
            Assert.DoesNotContain(hits, l => l.Contains("victim=LemurianBody"));

            // With the camera assist off, the view is left alone.
            o = Start.Run("[R Tengai Shinsei]\nCamera assist = false\n\n[Debug]\nVerbose log = true\n", "enemy:small@0,20", "aim:0,0,20", "r", "wait:3");
            Assert.Single(Lines(o, "RMADARA_TENGAI cast"));
            Assert.Empty(Lines(o, "TENGAI_CAMERA"));
        }
    }
}

namespace ReanimatedMadara.Tests
{
    // The rules the dragon, the forest and Tengai rest on, in the start's world.
    public class DragonForestTengaiRuleTests
    {
        static CharacterBody Me => World.Me;

        static Vector3 Foot => Me.footPosition;

        static CharacterBody Enemy(string kind, Vector3 offset)
        {
            var p = Foot + offset;
            return Host.SpawnEnemy(kind, p.x, p.z);
        }

        static Ray AimAt(Vector3 point) => new Ray(Me.inputBank.aimOrigin, (point - Me.inputBank.aimOrigin).normalized);

        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        static Vector3 Out(Vector3 p, Vector3 from) => new Vector3(p.x - from.x, 0f, p.z - from.z).normalized;

        static GameObject Block(Vector3 at, Vector3 size, bool seen)
        {
            var go = new GameObject("RMadaraTestBlock") { layer = LayerIndex.world.intVal };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            if (seen) go.AddComponent<MeshRenderer>();
            return go;
        }

        static void Clear(params GameObject[] more)
        {
            Host.Held.Clear();
            foreach (var e in Host.Enemies) if (e) Object.Destroy(e.gameObject);
            Host.Enemies.Clear();
            foreach (var go in more) if (go) Object.Destroy(go);
            foreach (var a in Object.FindObjectsOfType<WoodDragonActor>()) Object.Destroy(a.gameObject);
            foreach (var a in Object.FindObjectsOfType<ForestActor>()) Object.Destroy(a.gameObject);
            foreach (var a in Object.FindObjectsOfType<TengaiActor>()) Object.Destroy(a.gameObject);
            foreach (var s in Object.FindObjectsOfType<TengaiScar>()) Object.Destroy(s.gameObject);
            Host.Tick();
        }

        // The dragon's target: under the crosshair, else the best near the aim line in sight, else
        // nobody (the world point hit, or the ground 30 m ahead); a golem-sized or champion target
        // is coiled, any other plowed, and without one the dragon dives.
        [Theory]
        [InlineData("large", 0f, false, "crosshair", WoodDragonActor.Coil)]
        [InlineData("boss", 0f, false, "crosshair", WoodDragonActor.Coil)]
        [InlineData("flyer", 2f, false, "aimline", WoodDragonActor.Plow)]
        [InlineData("small", 0f, true, "world", WoodDragonActor.Dive)]
        [InlineData(null, 0f, false, "world", WoodDragonActor.Dive)]
        [InlineData("sky", 0f, false, "ahead", WoodDragonActor.Dive)]
        public void DragonPicksItsTargetAndMode(string kind, float miss, bool walled, string how, byte mode)
        {
            GameObject wall = null;
            try
            {
                var enemy = kind == null || kind == "sky" ? null : Enemy(kind, new Vector3(0f, 0f, 20f));
                if (walled) wall = Block(Foot + new Vector3(0f, 5f, 10f), new Vector3(20f, 10f, 1f), true);
                Host.Tick();
                var aimAt = enemy ? enemy.corePosition + Vector3.right * miss : kind == "sky" ? Foot + new Vector3(0f, 80f, 10f) : Foot + new Vector3(0f, 0f, 20f);
                var picked = WoodDragonActor.PickTarget(Me, AimAt(aimAt), out var point, out var saw);
                Assert.Equal(how, saw);
                Assert.Equal(walled ? null : enemy, picked);
                if (kind == "sky")
                    Assert.True(Flat(point, Foot) > 29f && Flat(point, Foot) < 31f && Mathf.Abs(point.y - Foot.y) < 0.1f, point.ToString());
                int casts = WoodDragonActor.Casts;
                WoodDragonActor.Spawn(Me, AimAt(aimAt));
                Assert.Equal(casts + 1, WoodDragonActor.Casts);
                Assert.Equal(mode, WoodDragonActor.Last.mode);
                Assert.Equal(picked ? picked.gameObject : null, WoodDragonActor.Last.victim);
            }
            finally { Clear(wall); }
        }

        // The near ring lies 4-14 m out and 4.6 m apart, the mid trees within 50 m and the far ones
        // within 100 m up to their quotas, spaced, clear of his own circle, on seen ground with
        // headroom (none under a roof nor on it, unseen).
        [Fact]
        public void ForestPicksItsSpots()
        {
            var roof = Block(Foot + new Vector3(25f, 3f, 0f), new Vector3(20f, 0.5f, 20f), false);
            try
            {
                Host.Tick();
                UnityEngine.Random.InitState(12);
                ForestActor.Spawn(Me, AimAt(Foot + Vector3.forward * 10f));
                var a = ForestActor.Last;
                var c = a.center;
                var s = a.spots;
                Assert.InRange(a.nearCount, 6, ForestActor.NearTrees);
                for (int i = 0; i < a.nearCount; i++)
                {
                    Assert.InRange(Flat(s[i], c), 4f - 0.01f, 14f + 0.01f);
                    Assert.True(Flat(s[i], Foot) >= 3.5f);
                    for (int j = 0; j < i; j++) Assert.True(Flat(s[i], s[j]) >= 4.6f);
                }
                var rest = s.Skip(a.nearCount).ToList();
                Assert.Equal(ForestActor.MidTrees, rest.Count(p => Flat(p, c) < ForestActor.MidRadius));
                Assert.Equal(ForestActor.FarTrees, rest.Count(p => Flat(p, c) >= ForestActor.MidRadius));
                for (int i = a.nearCount; i < s.Count; i++)
                {
                    float d = Flat(s[i], c);
                    Assert.InRange(d, 13f, ForestActor.ForestRadius);
                    Assert.True(Flat(s[i], Foot) >= 6f);
                    for (int j = 0; j < i; j++) Assert.True(Flat(s[i], s[j]) >= (d < ForestActor.MidRadius ? 6.5f : 8f));
                    var o = s[i] - roof.transform.position;
                    Assert.False(Mathf.Abs(o.x) < 10f && Mathf.Abs(o.z) < 10f, "under the roof: " + s[i]);
                }
            }
            finally { Clear(roof); }
        }

        // The eruption takes those within 15 m (3.00), at most 10 hits a step; the others are stunned
        // and rooted once however often lashed, a boss or heavy body slowed instead; trees lash only
        // within 9 m of a tree.
        [Fact]
        public void ForestHitsWithinReachAtMostTenAStepAndRootsOnce()
        {
            try
            {
                UnityEngine.Random.InitState(7);
                ForestActor.Spawn(Me, AimAt(Foot + Vector3.forward * 10f));
                var a = ForestActor.Last;
                var c = a.center;
                var small = new List<CharacterBody>();
                for (int i = 0; i < 11; i++)
                {
                    float ang = i * Mathf.PI * 2f / 12f;
                    small.Add(Enemy("small", new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 10f));
                }
                var boss = Enemy("boss", new Vector3(Mathf.Cos(-0.5236f), 0f, Mathf.Sin(-0.5236f)) * 10f);
                // A golem 17 m out, just beyond the eruption, beside a tree; a flyer in a gap.
                var ring = Enumerable.Range(0, 72).Select(k => c + new Vector3(Mathf.Cos(k * 0.0873f), 0f, Mathf.Sin(k * 0.0873f)) * 17f);
                var large = Enemy("large", ring.OrderBy(p => a.spots.Min(t => Flat(t, p))).First() - Foot);
                // The gap nearest to a tree's reach from outside it.
                Vector3 gap = Vector3.zero;
                float gapTo = float.MaxValue;
                for (float x = -90f; x <= 90f; x += 1f)
                    for (float z = -90f; z <= 90f; z += 1f)
                    {
                        var p = c + new Vector3(x, 0f, z);
                        float to = a.spots.Min(t => Flat(t, p));
                        if (Flat(p, c) > 30f && Flat(p, c) < 95f && to > 10f && to < gapTo) { gap = p; gapTo = to; }
                    }
                Assert.InRange(gapTo, 10f, 11f);
                var flyer = Enemy("flyer", gap - Foot);

                int Erupted() => a.Log.Count(l => l.StartsWith("FOREST erupt victim="));
                for (int i = 0; i < 60 && !a.Log.Any(l => l.StartsWith("FOREST erupt targets=")); i++) Host.Tick();
                Assert.Contains("FOREST erupt targets=12", a.Log);
                Assert.Equal(10, Erupted());
                Host.Tick();
                Assert.Equal(12, Erupted());
                Assert.All(small, b => Assert.IsType<EntityStates.StunState>(EntityStateMachine.FindByCustomName(b.gameObject, "Body").state));
                Assert.All(small, b => Assert.True(b.HasBuff(RoR2Content.Buffs.Entangle)));
                Assert.True(boss.HasBuff(RoR2Content.Buffs.Slow50) && !boss.HasBuff(RoR2Content.Buffs.Entangle));

                // Lashed at 0.75, 1.25 and 1.75 s; the root of 1.5 s from 0.25 s is not renewed.
                while (a.Age < 2f) Host.Tick();
                Assert.True(a.Log.Count(l => l.StartsWith("FOREST lash victim=LemurianBody")) >= 11 * 3);
                Assert.All(small, b => Assert.False(b.HasBuff(RoR2Content.Buffs.Entangle)));
                Assert.True(large.HasBuff(RoR2Content.Buffs.Slow50) && !large.HasBuff(RoR2Content.Buffs.Entangle));
                Assert.DoesNotContain(a.Log, l => l.StartsWith("FOREST erupt victim=GolemBody"));
                Assert.Contains(a.Log, l => l.StartsWith("FOREST lash victim=GolemBody"));
                Assert.DoesNotContain(a.Log, l => l.Contains("victim=WispBody"));
                Assert.True(flyer.healthComponent.health == flyer.healthComponent.fullHealth);
            }
            finally { Clear(); }
        }

        // The trunks stand as world colliders the wall run can lean on; the forest fades (the trunks
        // let go, their looks swap to fading twins) and is removed at its end.
        [Fact]
        public void ForestStandsFadesAndIsRemoved()
        {
            try
            {
                ForestActor.Spawn(Me, AimAt(Foot + Vector3.forward * 10f));
                var a = ForestActor.Last;
                Host.Run(2.5f);
                var look = a.GetComponent<ForestLook>();
                Assert.Contains(look, ForestLook.Live);
                var trunks = Object.FindObjectsOfType<Collider>().Where(k => k.name == "RMadaraTrunkCollider").ToList();
                Assert.Equal(a.spots.Count, trunks.Count(k => k.enabled));
                var near = a.spots[0];
                var from = near + Out(near, a.center) * 6f + Vector3.up * 2f;
                Assert.True(Physics.Raycast(from, (near + Vector3.up * 2f - from).normalized, out var hit, 10f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
                Assert.Equal("RMadaraTrunkCollider", hit.collider.name);

                // On to 0.6 s before its Life: mid-fade.
                a.startTime -= ForestActor.Life - 0.6f - a.Age;
                Host.Tick();
                Assert.Equal(0, trunks.Count(k => k && k.enabled));
                var bark = trunks[0].transform.parent.GetComponentsInChildren<MeshRenderer>().First();
                Assert.NotSame(WoodKit.Original(bark), bark.sharedMaterial);
                Host.Run(0.7f);
                Assert.False(a);
                Assert.DoesNotContain(look, ForestLook.Live);
                Assert.DoesNotContain(Object.FindObjectsOfType<Collider>(), k => k.name == "RMadaraTrunkCollider");
            }
            finally { Clear(); }
        }

        // Within 30 m the full 4000 % (5000 % for the second), falling off linearly to 15 % at 160 m,
        // nothing beyond; a boss loses at most 20 % of its full health a meteor, crit included.
        [Fact]
        public void TengaiFallsOffAndCapsBosses()
        {
            try
            {
                var at = Foot + new Vector3(0f, 0f, 40f);
                var boss = Enemy("boss", new Vector3(0f, 0f, 45f));
                var mid = Enemy("large", new Vector3(95f, 0f, 40f));
                var beyond = Enemy("small", new Vector3(0f, 0f, 40f + 175f));
                Host.Tick();
                TengaiActor.Spawn(Me, AimAt(at));
                var a = Object.FindObjectsOfType<TengaiActor>().Single(x => x.owner == Me.gameObject);
                Assert.True(Flat(a.target, at) < 0.1f);
                a.startTime -= TengaiActor.Impact1 - 0.05f;
                Host.Run(0.2f);
                var first = a.Log.Where(l => l.StartsWith("TENGAI_DAMAGE impact=1")).ToList();
                Assert.Equal(2, first.Count);
                Assert.Contains("coef=40.00 boss=True capped=True", first.Single(l => l.Contains("TitanBody")));
                var golem = first.Single(l => l.Contains("GolemBody"));
                float d = float.Parse(Regex.Match(golem, @"dist=([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                float coef = float.Parse(Regex.Match(golem, @"coef=([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                Assert.InRange(d, 90f, 96f);
                Assert.Equal(40f * (1f - 0.85f * (d - 30f) / 130f), coef, 0.02f);

                // A far greater damage, always critical: the boss still loses at most 20 %.
                a.damageStat = 5000f;
                a.critChance = 100f;
                float before = boss.healthComponent.combinedHealth;
                a.startTime -= TengaiActor.Impact2 - a.Age - 0.05f;
                Host.Run(0.2f);
                var second = a.Log.Single(l => l.StartsWith("TENGAI_DAMAGE impact=2 victim=TitanBody"));
                Assert.Contains("coef=50.00 boss=True capped=True", second);
                Assert.Contains("crit=True", second);
                Assert.InRange(before - boss.healthComponent.combinedHealth, 1f, 0.2f * boss.healthComponent.fullCombinedHealth + 0.01f);
                Assert.False(mid.healthComponent.alive);
                Assert.DoesNotContain(a.Log, l => l.Contains("victim=LemurianBody"));
                Assert.Equal(beyond.healthComponent.fullHealth, beyond.healthComponent.health);
            }
            finally { Clear(); }
        }

        // Two casters' strikes overlap: the later sky, started on a stage already dimmed and ended
        // last, still gives the stage its own light back.
        [Fact]
        public void OverlappingTengaiSkiesGiveTheStageItsOwnLightBack()
        {
            try
            {
                var other = Enemy("small", new Vector3(6f, 0f, 0f));
                var sun = Object.FindObjectsOfType<Light>().Single(l => l.type == LightType.Directional);
                float intensity = sun.intensity, ambient = RenderSettings.ambientIntensity;
                Color color = sun.color, sky = RenderSettings.ambientSkyColor;
                Host.Tick();
                TengaiActor.Spawn(Me, AimAt(Foot + new Vector3(0f, 0f, 40f)));
                Host.Run(2f);
                Assert.True(sun.intensity < intensity);
                TengaiActor.Spawn(other, new Ray(other.corePosition, Vector3.forward));
                Host.Run(2f);
                foreach (var owner in new[] { Me, other })
                {
                    Object.Destroy(Object.FindObjectsOfType<TengaiActor>().Single(x => x.owner == owner.gameObject).gameObject);
                    Host.Tick();
                }
                Assert.Equal((intensity, color, ambient, sky), (sun.intensity, sun.color, RenderSettings.ambientIntensity, RenderSettings.ambientSkyColor));
            }
            finally { Clear(); }
        }

        // One strike at a time: while his strike lives the special is neither ready nor cast again,
        // even with a stock, and a direct spawn is refused too; once it ends he may cast again.
        [Fact]
        public void TengaiRefusesASecondCastWhileItsStrikeLives()
        {
            var special = Me.skillLocator.special;
            try
            {
                Clear();
                Host.Run(1.6f);
                special.stock = 1;
                Assert.True(special.IsReady());
                int casts = TengaiActor.Casts;
                Host.AimAt = Foot + new Vector3(0f, 0f, 30f);
                Host.Press("r");
                Assert.Equal(casts + 1, TengaiActor.Casts);
                Assert.True(TengaiActor.ActiveFor(Me.gameObject));
                Host.Run(1.6f);
                special.stock = 1;
                Assert.False(special.IsReady());
                Assert.False(special.CanExecute());
                Host.Press("r");
                TengaiActor.Spawn(Me, AimAt(Foot + new Vector3(0f, 0f, 30f)));
                Assert.Equal(casts + 1, TengaiActor.Casts);
                Assert.Single(Object.FindObjectsOfType<TengaiActor>(), x => x.owner == Me.gameObject);

                foreach (var x in Object.FindObjectsOfType<TengaiActor>()) Object.Destroy(x.gameObject);
                Host.Tick();
                Assert.False(TengaiActor.ActiveFor(Me.gameObject));
                Assert.True(special.IsReady());
            }
            finally { Host.AimAt = null; Clear(); Host.Run(1.6f); }
        }
    }
}
