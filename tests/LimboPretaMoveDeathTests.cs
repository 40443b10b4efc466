using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using Example;
using ExtraSkillSlots;
using ReanimatedMadaraMod;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ReanimatedMadara.Tests
{
    // Jobs 8, 9, 10 and 11 (Limbo, Preta Path, movement, death) run from the start as a user would.
    public class LimboPretaMoveDeathStartTests
    {
        const string Verbose = "[Debug]\nVerbose log = true\n";

        static List<string> Lines(string output, string part) =>
            output.Split('\n').Where(l => l.Contains(part)).ToList();

        static string Status(string output, string step) => Lines(output, "STATUS " + step + " ").Single();

        static float Y(string status) => float.Parse(Regex.Match(status, @"pos=\([-\d.]+,([-\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);
        static float Z(string status) => float.Parse(Regex.Match(status, @"pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void LimboStrikesSixTimesThenFinishesMovesOnWhenItsTargetFallsAndSwapsOnce()
        {
            // The aimed walker falls at the fourth blow; the second x swaps, the third is refused
            // (one swap per Limbo, and Limbo itself cools down).
            string o = Start.Run(Verbose, "enemy:small@0,10", "enemy:small@3,12", "enemy:large@-8,10", "aim:0,1,10",
                "x", "wait:1", "x", "x", "wait:3");
            Assert.DoesNotContain("STEP_FAILED", o);
            Assert.Contains("how=crosshair target=LemurianBody point=(0.00, 1.00, 10.00)", Lines(o, "RMADARA_LIMBO cast").Single());
            var strikes = Lines(o, "DAMAGE source=Limbo");
            Assert.Equal(7, strikes.Count);
            Assert.All(strikes.Take(6), l => Assert.Contains("source=LimboStrike victim=LemurianBody(Clone) team=Monster coef=2.20", l));
            Assert.Contains("source=LimboFinal victim=LemurianBody(Clone) team=Monster coef=5.00", strikes[6]);
            // Both walkers fell (the second to the blows after the first fell); the golem is untouched.
            Assert.Matches(@"STATUS wait:3 .*enemies=\[(gone|LemurianBody:0\.0) (gone|LemurianBody:0\.0) GolemBody:480\.0\]", o);

            Assert.Contains("RMADARA_LIMBO_SWAP ready (X = Limbo: Swap)", o);
            var swap = Lines(o, "RMADARA_LIMBO_SWAP from=").Single();
            Assert.Contains("safe=True", swap);
            var x = Lines(o, "STATUS x ").Select(l => Regex.Match(l, @"pos=\S+").Value).ToList();
            Assert.True(Z(Status(o, "wait:1")) < 0.5f && Z(x[1]) > 8f, o);
            Assert.Equal(x[1], x[2]);
            Assert.Single(Lines(o, "RMADARA_LIMBO_SWAP reverted (X = Limbo) stock=0"));
            Assert.Matches(@" x=0/12\.9 ", Lines(o, "STATUS x ")[1]);
        }

        [Fact]
        public void PretaAbsorbsProjectilesIntoBarrierUpToFullHealthLetsMeleeThroughAndCoolsDownFromRelease()
        {
            // Eight walkers 15 m out; the c pressed again during the cooldown is refused.
            var enemies = Enumerable.Range(0, 8).Select(i => "enemy:small@" + (i * 3 - 10) + ",15");
            string o = Start.Run(Verbose, enemies.Concat(new[] { "c:2", "shoot", "melee", "wait:1", "c", "wait:7.2", "c:6" }).ToArray());
            Assert.DoesNotContain("STEP_FAILED", o);
            var holds = Lines(o, "RMADARA_PRETA_HOLD ");
            Assert.Equal(4, holds.Count);
            Assert.Matches(@"release reason=key stance=2\.0\d\ds", holds[1]);
            Assert.Matches(@"release reason=cap stance=5\.000s", holds[3]);
            // The cooldown runs from the release: full at it, a second less a second later.
            Assert.Matches(@" c=0/8\.0 ", Status(o, "c:2"));
            Assert.Matches(@" c=0/7\.0 ", Status(o, "wait:1"));
            Assert.Matches(@" c=0/(7\.0|6\.9) ", Status(o, "c"));

            var absorbed = Lines(o, "RMADARA_PRETA ABSORB");
            Assert.Equal(8, absorbed.Count);
            Assert.All(absorbed, l => Assert.Contains("why=projectile:LemurianFireball", l));
            var gains = Lines(o, "RMADARA_PRETA_BARRIER").Select(l => Regex.Match(l, @"\(\+(\d+),").Groups[1].Value);
            Assert.Equal(new[] { "26", "26", "26", "26", "26", "26", "6", "0" }, gains);
            Assert.Contains("stance total 160/160", Lines(o, "RMADARA_PRETA_BARRIER").Last());
            Assert.Matches(@"STATUS shoot hp=160\.0/160\.0 barrier=1(59|60)\.\d", o);
            // Close hits pass: each walker's blow takes barrier.
            var passed = Lines(o, "RMADARA_PRETA pass");
            Assert.Equal(8, passed.Count);
            Assert.All(passed, l => Assert.Contains("why=melee/close", l));
            Assert.Matches(@"STATUS melee hp=160\.0/160\.0 barrier=8\d\.\d", o);
        }

        [Fact]
        public void HeRunsAlongAWallAtItsSpeedJumpsOffAndHisSecondJumpIsBoosted()
        {
            // 40 m/s lies beyond the setting's range: it is clamped to 25.
            string fast = Start.Run(Verbose + "\n[Wall Run]\nSpeed at base movement = 40\n",
                "enemy:small@-5,5", "enemy:large@-10,30", "wall@1.2,0", "aim:0,2,200", "move:0,1", "jump", "wait:0.6");
            Assert.Contains("WALLRUN start surface=Wall speed=25.0", fast);

            string o = Start.Run(Verbose + "\n[Body]\nDouble jump boost = 1.6\n\n[Wall Run]\nSpeed at base movement = 12\n",
                "enemy:small@-5,5", "enemy:large@-10,30", "wall@1.2,0", "aim:0,2,200", "move:0,1",
                "jump", "wait:0.1", "wait:0.6", "wait:0.2", "jump", "wait:0.1", "wait:0.3", "jump", "wait:0.1", "wait:0.9", "jump", "wait:0.1");
            Assert.DoesNotContain("STEP_FAILED", o);
            Assert.Contains("WALLRUN start surface=Wall speed=12.0", o);
            var st = Lines(o, "STATUS ");
            // Along the wall at 12 m/s: 2.4 m in 0.2 s.
            Assert.InRange(Z(Status(o, "wait:0.2")) - Z(Status(o, "wait:0.6")), 2.2f, 2.5f);
            Assert.Single(Lines(o, "WALLRUN stop jump"));
            // The wall jump is his first; the next press is the boosted second, the last is refused.
            int[] jumps = st.Select((l, i) => l.StartsWith("STATUS jump ") ? i : -1).Where(i => i >= 0).ToArray();
            float Rise(int j) => Y(st[j + 1]) - Y(st[j]);
            float ground = Rise(jumps[0]), wallJump = Rise(jumps[1]), second = Rise(jumps[2]), third = Rise(jumps[3]);
            Assert.InRange(wallJump, ground - 0.15f, ground + 0.15f);
            Assert.True(second > ground * 1.45f, "ground " + ground + " second " + second);
            Assert.True(third < 0f, "third " + third);
        }

        [Fact]
        public void DeathRagdollsVoicesAndKeepsTheBodyWhileHisTengaiFalls()
        {
            // The second r, while the strike lives, is refused.
            string o = Start.Run(Verbose, "enemy:boss@0,60", "enemy:large@5,58", "aim:0,0,60", "r", "r", "wait:3.5",
                "kill", "wait:10.5", "wait:8", "wait:14");
            Assert.DoesNotContain("STEP_FAILED", o);
            Assert.Single(Lines(o, "RMADARA_TENGAI cast"));
            Assert.Single(Lines(o, "VOICE V_Death"));
            Assert.Single(Lines(o, "SFX Play_RMadara_V_Death"));
            Assert.Single(Lines(o, "RMADARA_RAGDOLL spawned"));
            Assert.Contains("DEAD", Status(o, "wait:10.5"));
            // His meteor still lands after he died, then his body goes.
            Assert.Contains("ownerAlive=False", Lines(o, "RMADARA_TENGAI impact=1").Single());
            Assert.Equal(2, Lines(o, "TENGAI_DAMAGE impact=1").Count);
            Assert.Contains("DEAD", Status(o, "wait:8"));
            Assert.Contains("player=gone", Status(o, "wait:14"));

            // Without a strike falling his body goes after 10 s.
            string plain = Start.Run(Verbose, "enemy:small@5,5", "enemy:small@-5,5", "kill", "wait:9.5", "wait:1");
            Assert.Single(Lines(plain, "RMADARA_RAGDOLL spawned"));
            Assert.Contains("DEAD", Status(plain, "wait:9.5"));
            Assert.Contains("player=gone", Status(plain, "wait:1"));
        }
    }
}

namespace ReanimatedMadara.Tests
{
    // The rules Limbo, Preta Path, his movement and his death rest on, in the start's world.
    public class LimboPretaMoveDeathRuleTests
    {
        static CharacterBody Me => World.Me;

        static Vector3 Foot => Me.footPosition;

        static CharacterBody Enemy(string kind, float x, float z) => Host.SpawnEnemy(kind, Foot.x + x, Foot.z + z);

        static Ray AimAt(Vector3 point) => new Ray(Me.inputBank.aimOrigin, (point - Me.inputBank.aimOrigin).normalized);

        static void Clear(params Object[] more)
        {
            Host.Held.Clear();
            Host.Move = Vector3.zero;
            Host.AimAt = null;
            foreach (var e in Host.Enemies) if (e) Object.Destroy(e.gameObject);
            Host.Enemies.Clear();
            foreach (var o in more) if (o) Object.Destroy(o is Component c ? c.gameObject : o);
            foreach (var a in Object.FindObjectsOfType<LimboActor>()) Object.Destroy(a.gameObject);
            foreach (var a in Object.FindObjectsOfType<TengaiActor>()) Object.Destroy(a.gameObject);
            foreach (var s in Object.FindObjectsOfType<TengaiScar>()) Object.Destroy(s.gameObject);
            Preta.End(Host.Player);
            Host.Tick();
            Host.Run(1f);
        }

        // Absorbed: projectiles from any distance and other hits from beyond 6 m. Passed: close
        // hits, falls, damage over time, armor-bypassing hits and hits with no attacker.
        [Theory]
        [InlineData("projectile", 2.5f, true)]
        [InlineData("ranged", 12f, true)]
        [InlineData("close", 3f, false)]
        [InlineData("fall", 12f, false)]
        [InlineData("dot", 12f, false)]
        [InlineData("bypass", 12f, false)]
        [InlineData("environment", 12f, false)]
        public void PretaAbsorbsOnlyProjectilesAndFarHits(string kind, float dist, bool absorbed)
        {
            GameObject shot = null;
            try
            {
                var e = Enemy("small", 0f, dist);
                Host.Tick();
                var hc = Me.healthComponent;
                hc.health = hc.fullHealth; hc.barrier = 0f;
                if (kind == "projectile")
                {
                    shot = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball"), e.corePosition, Quaternion.identity);
                    shot.GetComponent<ProjectileController>().owner = e.gameObject;
                }
                var info = new DamageInfo
                {
                    attacker = kind == "environment" || kind == "fall" ? null : e.gameObject, inflictor = shot ? shot : e.gameObject,
                    damage = 30f, position = e.corePosition,
                    damageType = kind == "fall" ? DamageType.FallDamage : kind == "bypass" ? DamageType.BypassArmor : DamageType.Generic,
                    dotIndex = kind == "dot" ? DotController.DotIndex.Bleed : DotController.DotIndex.None,
                };
                Preta.Begin(Me, 1f);
                Me.healthComponent.TakeDamage(info);
                Assert.Equal(absorbed, info.rejected);
                Assert.Equal(absorbed ? 1 : 0, Preta.Gained(Me).Item1);
                Assert.Equal(absorbed ? 0.16f * hc.fullCombinedHealth : 0f, hc.barrier, 0.01f);
                Assert.Equal(absorbed ? hc.fullHealth : hc.fullHealth - 30f * (kind == "bypass" ? 1f : 100f / (100f + Me.armor)), hc.health, 0.01f);
            }
            finally { Clear(shot); }
        }

        // Each absorbed hit adds 16 % of full health until the stance has gained 100 %; a new stance
        // starts again from nothing; once it ends, hits land.
        [Fact]
        public void PretaBarrierStopsAtFullHealthAStance()
        {
            try
            {
                var e = Enemy("small", 0f, 12f);
                Host.Tick();
                var hc = Me.healthComponent;
                hc.health = hc.fullHealth; hc.barrier = 0f;
                float full = hc.fullCombinedHealth;
                void Hit() => hc.TakeDamage(new DamageInfo { attacker = e.gameObject, inflictor = e.gameObject, damage = 10f, position = e.corePosition });
                Preta.Begin(Me, 1f);
                for (int i = 0; i < 8; i++) Hit();
                Assert.Equal(8, Preta.Gained(Me).Item1);
                Assert.Equal(full, Preta.Gained(Me).Item2, 0.01f);
                Assert.Equal(full, hc.barrier, 0.01f);
                hc.barrier = 0f;
                Preta.Begin(Me, 1f);
                Hit();
                Assert.Equal(0.16f * full, hc.barrier, 0.01f);
                Preta.End(Me);
                Hit();
                Assert.True(hc.barrier < 0.16f * full - 1f);
                Assert.Equal(0, Preta.Gained(Me).Item1);
            }
            finally { Clear(); }
        }

        // When its target falls the shade moves on to the enemy nearest the target's last place
        // (not the nearest to him), within 30 m; with nobody left it stops and goes.
        [Fact]
        public void LimboMovesOnToTheEnemyNearestItsLastPointThenStops()
        {
            try
            {
                var first = Enemy("small", 0f, 10f);
                var next = Enemy("small", 4f, 13f);      // 5 m from the first, 13.6 m from him
                var last = Enemy("small", -2f, -6f);     // 6.3 m from him, 16 m from the first, 20 m from the next
                Host.Tick();
                LimboActor.Spawn(Me, AimAt(first.corePosition));
                var a = LimboActor.Last;
                Assert.Equal(first.gameObject, a.target);
                first.healthComponent.Suicide();
                Host.Tick();
                Assert.Equal(next.gameObject, a.target);
                Host.Run(0.6f);
                Assert.Contains(a.Log, l => l.StartsWith("LIMBO strike1 victim=LemurianBody team=Monster heavy=False ok=True"));
                Assert.True(next.healthComponent.health < next.healthComponent.fullHealth);
                next.healthComponent.Suicide();
                Host.Tick();
                Assert.Equal(last.gameObject, a.target);
                last.healthComponent.Suicide();
                Host.Tick();
                Assert.Contains(a.Log, l => l.StartsWith("LIMBO no targets left"));
                // It lingers 0.6 s past the next blow's time.
                Host.Run(LimboActor.StrikeAt[1] + 0.6f - a.Age - 0.1f);
                Assert.True(a);
                Host.Run(0.2f);
                Assert.False(a);
            }
            finally { Clear(); }
        }

        // Until the finisher the x slot is Limbo: Swap with one use; the finisher launches an
        // ordinary enemy and gives x back. A swap trades places with the shade and gives x back at
        // once; a second press swaps nothing, and nor does one with no free spot by the shade.
        [Fact]
        public void LimboSwapsPlacesOnceUntilTheFinisher()
        {
            GameObject block = null;
            try
            {
                var x = Me.GetComponent<ExtraSkillLocator>().extraFirst;
                var e = Enemy("large", 0f, 10f);
                var small = Enemy("small", 3f, 10f);
                small.healthComponent.health = 1e5f; // lives through every blow
                Host.Tick();
                x.stock = 1;
                Host.AimAt = small.corePosition;
                Host.Press("x");
                var a = LimboActor.Last;
                Assert.Equal(small.gameObject, a.target);
                Assert.Same(SkillSetup.LimboSwap, x.skillDef);
                Host.Run(LimboActor.FinalAt - a.Age - 0.05f);
                Assert.Same(SkillSetup.LimboSwap, x.skillDef);
                Host.Run(0.1f);
                Assert.Same(SkillSetup.Limbo, x.skillDef);
                Assert.Equal(0, x.stock);
                Assert.True(small.characterMotor.velocity.y > 5f, small.characterMotor.velocity.ToString());
                Object.Destroy(a.gameObject);
                Host.Run(0.2f);

                // The shade's spot and the ring around it walled in: neither he nor the shade moves.
                x.stock = 1;
                Host.AimAt = e.corePosition;
                Host.Press("x");
                a = LimboActor.Last;
                Host.Run(0.5f);
                block = new GameObject("RMadaraTestBlock") { layer = LayerIndex.world.intVal };
                block.transform.position = LimboLook.For(Me.gameObject).ClonePos + Vector3.up * 3f;
                block.AddComponent<BoxCollider>().size = new Vector3(7f, 12f, 7f);
                var stood = Me.footPosition;
                Host.Press("x");
                Assert.Equal(0, a.swapCount);
                Assert.True((Me.footPosition - stood).magnitude < 0.3f);
                Object.Destroy(a.gameObject);
                Object.Destroy(block);
                Host.Run(0.2f);

                x.stock = 1;
                Host.AimAt = e.corePosition;
                Host.Press("x");
                a = LimboActor.Last;
                Assert.Equal(e.gameObject, a.target);
                Host.Run(0.5f);
                var look = LimboLook.For(Me.gameObject);
                var clone = look.ClonePos;
                var before = Me.footPosition;
                Host.Press("x");
                Assert.True((Me.footPosition - clone).magnitude < 0.3f, Me.footPosition + " vs " + clone);
                Assert.Equal(1, a.swapCount);
                Assert.True((look.ClonePos - before).magnitude < 0.3f);
                Assert.Same(SkillSetup.Limbo, x.skillDef);
                Assert.Null(LimboLook.For(Me.gameObject));
                var after = Me.footPosition;
                int casts = LimboActor.Casts;
                Host.Press("x");
                Assert.Equal(1, a.swapCount);
                Assert.Equal(casts, LimboActor.Casts);
                Assert.True((Me.footPosition - after).magnitude < 0.3f);
            }
            finally { Clear(block); Me.GetComponent<ExtraSkillLocator>().extraFirst.stock = 1; }
        }

        // A wall 1.2 m to his right, 40 m long, along his forward travel (+z).
        static GameObject WallBeside()
        {
            var go = new GameObject("RMadaraTestWall") { layer = LayerIndex.world.intVal };
            go.transform.position = Foot + new Vector3(1.2f, 5f, 15f);
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 10f, 40f);
            return go;
        }

        // Aim along +z at that pitch (degrees, down negative), far off.
        static void Aim(float pitch) =>
            Host.AimAt = Me.inputBank.aimOrigin + new Vector3(0f, Mathf.Sin(pitch * Mathf.Deg2Rad), Mathf.Cos(pitch * Mathf.Deg2Rad)) * 200f;

        // Jumps beside the wall, moving along it, and runs on it from near the top of the jump.
        static WallRun RunOnWall()
        {
            Aim(0f);
            Host.Move = Vector3.forward;
            Host.Press("jump");
            Host.Run(0.7f);
            var wr = Me.GetComponent<WallRun>();
            Assert.True(wr.ViewRunning);
            return wr;
        }

        // Along the wall at the configured speed times his move speed over its base; travel
        // steeper downward than the minimum angle (-12 degrees) drops him.
        [Theory]
        [InlineData(-8f, false, true)]
        [InlineData(-16f, false, false)]
        [InlineData(0f, true, true)]
        public void WallRunKeepsHisSpeedAndTravelAboveTheMinimumAngle(float pitch, bool sprint, bool stays)
        {
            var wall = WallBeside();
            try
            {
                Host.Tick();
                var wr = RunOnWall();
                Me.isSprinting = sprint;
                Aim(pitch);
                Host.Run(0.2f);
                Assert.Equal(stays, wr.ViewRunning);
                if (stays)
                {
                    float speed = Tuning.WallSpeed.Value * (sprint ? Me.sprintingSpeedMultiplier : 1f);
                    Assert.Equal(speed, Me.characterMotor.velocity.magnitude, 0.3f);
                    Assert.Equal(pitch, Mathf.Asin(Me.characterMotor.velocity.normalized.y) * Mathf.Rad2Deg, 1.5f);
                }
            }
            finally { Me.isSprinting = false; Clear(wall); }
        }

        // A jump on the wall is the wall run's: up and out from the wall, counted as his first
        // jump, the main state's jump not taken as well.
        [Fact]
        public void AJumpOnTheWallPushesHimOffItAsHisFirstJump()
        {
            var wall = WallBeside();
            try
            {
                Host.Tick();
                var wr = RunOnWall();
                float x = Me.footPosition.x;
                Host.Held.Add("jump");
                Host.Tick();
                Host.Held.Remove("jump");
                Assert.False(wr.ViewRunning);
                Assert.Equal(1, Me.characterMotor.jumpCount);
                var v = Me.characterMotor.velocity;
                Assert.InRange(v.y, Me.jumpPower - 1f, Me.jumpPower);
                Assert.True(v.x < -0.5f * Me.jumpPower, v.ToString());
                Host.Run(0.2f);
                Assert.False(wr.ViewRunning);
                Assert.True(Me.footPosition.x < x - 0.4f, x + " -> " + Me.footPosition.x);
            }
            finally { Clear(wall); }
        }

        // Only a jump in the air after one already used is boosted and flips: not one from the
        // ground, nor the first after walking off; a third is refused.
        [Theory]
        [InlineData("ground", 0f, false)]
        [InlineData("second", 1.3f, true)]
        [InlineData("offLedge", 1f, false)]
        [InlineData("third", 0f, false)]
        public void OnlyTheSecondJumpIsBoostedAndFlips(string when, float boost, bool flips)
        {
            try
            {
                var m = Me.characterMotor;
                var cv = CharVisual.Find(Me);
                Host.Run(0.6f);
                Assert.True(m.isGrounded);
                if (when == "offLedge") { Me.transform.position += Vector3.up * 6f; Host.Tick(); }
                if (when == "second" || when == "third") { Host.Press("jump"); Host.Run(0.2f); }
                if (when == "third") { Host.Press("jump"); Host.Run(0.6f); }
                int before = m.jumpCount;
                float vy = m.velocity.y;
                Host.Held.Add("jump");
                Host.Tick();
                Host.Held.Remove("jump");
                if (when == "third")
                {
                    Assert.Equal(2, m.jumpCount);
                    Assert.True(m.velocity.y < vy);
                }
                else
                {
                    Assert.Equal(before + 1, m.jumpCount);
                    Assert.Equal(Me.jumpPower * (when == "ground" ? 1f : boost), m.velocity.y, 0.6f);
                }
                Assert.Equal(flips, cv.Flipping);
            }
            finally { Clear(); }
        }

        // Another body of his, through its own master, away from the shared player.
        static CharacterBody SpawnHim(Vector3 at)
        {
            var go = new GameObject("RMadaraTestMaster");
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = Host.Survivor.bodyPrefab;
            NetworkServer.Spawn(go);
            return master.SpawnBody(at, Quaternion.identity);
        }

        static bool SusanooShownNear(CharacterBody b) => Object.FindObjectsOfType<Transform>()
            .Any(t => t.name == "RMadara Susanoo construct" && t.gameObject.activeInHierarchy && (t.position - b.corePosition).magnitude < 8f);

        // On death his Susanoo hides and his figure becomes a ragdoll; at most four corpses are
        // kept, each for 14 s; his body goes after 10 s unless his Tengai strike still falls.
        [Fact]
        public void DeathHidesTheSusanooKeepsFourRagdollsFor14sAndTheBodyWhileTengaiFalls()
        {
            var bodies = new List<CharacterBody>();
            try
            {
                var at = Foot + new Vector3(40f, 0f, -40f);
                for (int i = 0; i < 5; i++) bodies.Add(SpawnHim(at + Vector3.right * 4f * i));
                Host.Run(0.3f);
                var first = bodies[0];
                // His primary held raises the Susanoo for the second strike.
                for (int i = 0; i < 70; i++) { first.inputBank.skill1.PushState(i < 69); Host.Tick(); }
                Assert.True(SusanooShownNear(first));
                TengaiActor.Spawn(first, new Ray(first.corePosition, Vector3.back));
                var tengai = Object.FindObjectsOfType<TengaiActor>().Single(t => t.owner == first.gameObject);

                var corpses = bodies.Select(b => CharVisual.Find(b).Presentation.gameObject).ToList();
                foreach (var b in bodies) { b.healthComponent.Suicide(); Host.Tick(); }
                Assert.False(SusanooShownNear(first));
                Assert.All(bodies, b => Assert.IsType<RMadaraDeath>(b.GetComponent<EntityStateMachine>().state));
                // The oldest corpse made way for the fifth.
                Assert.False(corpses[0]);
                foreach (var c in corpses.Skip(1))
                {
                    Assert.Null(c.transform.parent);
                    Assert.Equal(11, c.GetComponentsInChildren<Rigidbody>().Length);
                    Assert.Equal(10, c.GetComponentsInChildren<CharacterJoint>().Length);
                }

                Host.Run(10.3f);
                Assert.True(first);
                Assert.All(bodies.Skip(1), b => Assert.False(b));
                Assert.All(corpses.Skip(1), c => Assert.True(c));
                Host.Run(3.8f);
                Assert.All(corpses, c => Assert.False(c));
                Assert.True(first);
                Object.Destroy(tengai.gameObject);
                Host.Run(0.1f);
                Assert.False(first);
            }
            finally
            {
                foreach (var b in bodies) if (b) Object.Destroy(b.gameObject);
                foreach (var m in Object.FindObjectsOfType<CharacterMaster>().Where(m => m.name == "RMadaraTestMaster")) Object.Destroy(m.gameObject);
                Clear();
            }
        }
    }
}
