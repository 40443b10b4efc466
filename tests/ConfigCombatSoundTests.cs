/*
 * Checks the mod's config, melee combo, targeting, voices, animation timing, item displays and
 * model-pack reader against a simulated game world. The first class runs whole sessions through
 * Start.Run, which takes optional config text and scripted steps and returns the output as text;
 * the tests then pick tagged lines out of that text. The second class drives the shared world
 * directly: Host.Tick and Host.Run advance time, and Host.Held and Host.Press feed buttons.
 * Because the world is shared between tests, each test that spawns enemies calls Clear at its
 * start and end, and the one that edits tuning values restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using Example;
using ReanimatedMadaraMod;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ReanimatedMadara.Tests
{
    // Jobs 2, 4, 13 and 15 run from the start as a user would.
    public class ConfigCombatSoundStartTests
    {
        /// <summary>
        /// Config fragment that turns verbose tracing on; without it the DAMAGE and SFX lines are
        /// absent, as the plain run in the first test checks.
        /// </summary>
        const string Verbose = "[Debug]\nVerbose log = true\n";

        /// <summary>
        /// A line matches only where the prefix directly follows "] ", so Lines(o, "VOICE ") picks
        /// "] VOICE ..." but not "] PRIMARYVOICE played".
        /// </summary>
        static List<string> Lines(string output, string prefix) =>
            output.Split('\n').Where(l => l.Contains("] " + prefix)).ToList();

        [Fact]
        public void ConfigEditsChangeHimAndVerboseTurnsTraceOn()
        {
            // A value that does not parse ("fast") is a harmless mistake: it keeps its default.
            string edited = Start.Run("[Body]\nBase health = 300\nMove speed = fast\n\n" + Verbose
                + "\n[M1 Uchiha Combat Arts (5-strike chain)]\nHit 1 damage = 5\n", "enemy:large@0,4", "aim:0,1,4", "m1", "wait:0.5");
            // The STATUS line after the enemy step shows 300.0/300.0 from Base health = 300; the
            // unedited run below shows 160.0/160.0.
            Assert.Contains("STATUS enemy:large@0,4 hp=300.0/300.0", edited);
            // Hit 1 damage = 5 shows as coef=5.00, and Single also requires exactly one
            // first-strike DAMAGE line.
            Assert.Contains("coef=5.00", Lines(edited, "DAMAGE source=M1.1").Single());
            Assert.NotEmpty(Lines(edited, "SFX Play_RMadara_Swing"));
            Assert.NotEmpty(Lines(edited, "M1_HIT stage=1 victims=1"));
            Assert.DoesNotContain("STEP_FAILED", edited);

            // With no config text, verbose stays off, so the same steps leave no DAMAGE or SFX
            // lines.
            string plain = Start.Run(null, "enemy:large@0,4", "aim:0,1,4", "m1", "wait:0.5");
            Assert.Contains("STATUS enemy:large@0,4 hp=160.0/160.0", plain);
            Assert.Empty(Lines(plain, "DAMAGE"));
            Assert.Empty(Lines(plain, "SFX"));
            // Nothing is traced here, so the golem's health in the status line (400.0 to 479.9 by
            // this pattern) is the only sign of the strike.
            Assert.Matches(@"STATUS wait:0.5 .*enemies=\[GolemBody:4[0-7]\d\.\d\]", plain);
        }

        [Fact]
        public void PrimaryChainsFiveStrikes()
        {
            string o = Start.Run(Verbose, "enemy:small@0,4", "enemy:large@1.5,4", "aim:0,1,4", "m1:3");
            // Keeps only golem hits and turns each into "stage:coef", e.g. "DAMAGE source=M1.3 ...
            // coef=3.70" gives "3:3.70".
            var coefs = Lines(o, "DAMAGE source=M1.").Where(l => l.Contains("GolemBody"))
                .Select(l => Regex.Match(l, @"source=M1\.(\d) .*coef=([\d.]+)")).Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value).ToList();
            Assert.Equal(new[] { "1:2.80", "2:3.40", "3:3.70", "4:3.90", "5:5.00" }, coefs.Take(5));
            // The small enemy must be gone or at 0.0, and the golem's whole hit points must come
            // out below 480.
            var left = Regex.Match(o, @"STATUS m1:3 .*enemies=\[(gone|LemurianBody:0\.0) GolemBody:(\d+)\.\d\]");
            Assert.True(left.Success && int.Parse(left.Groups[2].Value) < 480, o);
            // The Susanoo strikes are the four after the first.
            var storm = Lines(o, "RMADARA_SUS6 storm").Select(l => Regex.Match(l, @"clip=(\w+)").Groups[1].Value).Take(4);
            Assert.Equal(new[] { "cmb01", "cmb02", "cmb03", "cmb05" }, storm);
            // At most one primary voice line per string.
            int strings = Lines(o, "PRIMARYVOICE string start").Count;
            Assert.True(strings >= 2);
            Assert.True(Lines(o, "PRIMARYVOICE played").Count <= strings);
            Assert.DoesNotContain("STEP_FAILED", o);
        }

        [Theory]
        [InlineData("en", "VE_")]
        [InlineData("jp", "V_")]
        public void ActionsPostTheirEventsAndVoicesWaitInTheChosenLanguage(string lang, string prefix)
        {
            // The lobby step picks the voice language before anything else runs; the session then
            // uses m2, shift and r, then kill.
            string o = Start.Run(Verbose, "lobby:voice=" + lang, "enemy:large@0,6", "aim:0,1,6", "m2", "wait:2.5", "shift", "r", "wait:2.5", "kill");
            Assert.Contains("RMADARA_SELECT_VOICE lang=" + (lang == "en" ? "English" : "Japanese"), o);
            // Keeps the text after "VOICE ", the event key, so with "en" a line ending "VOICE
            // VE_Forest" yields "VE_Forest".
            var voices = Lines(o, "VOICE ").Select(l => l.Substring(l.IndexOf("VOICE ") + 6).Trim()).ToList();
            // The Tengai line comes while the forest line still plays, so it is refused.
            Assert.Equal(new[] { "WoodDragon", "Forest", "Death" }.Select(k => prefix + k), voices);
            // The trailing space stops an event name from also matching a longer one that starts
            // with it.
            foreach (var e in new[] { "Chakra_Burst", "Wood_Burst", prefix + "WoodDragon" })
                Assert.NotEmpty(Lines(o, "SFX Play_RMadara_" + e + " "));
            Assert.Equal(3, Lines(o, "SFX Play_RMadara_Chakra_Burst").Count);
        }

        [Fact]
        public void LoadInstallsHisItemDisplayRules()
        {
            Assert.Contains("RMADARA_ITEMS no-display rule set installed", Start.Run(null));
        }
    }
}

namespace ReanimatedMadara.Tests
{
    // The rules the combo, the sounds and the displays rest on, in the start's world.
    public class ConfigCombatSoundRuleTests
    {
        /// <summary>
        /// The player body in the shared world that every rule test acts on.
        /// </summary>
        static CharacterBody Me => World.Me;

        /// <summary>
        /// The offset is taken from the player's position, but only its x and z reach SpawnEnemy,
        /// so any y in the offset is dropped.
        /// </summary>
        static CharacterBody Enemy(string kind, Vector3 offset)
        {
            var p = Me.transform.position + offset;
            return Host.SpawnEnemy(kind, p.x, p.z);
        }

        /// <summary>
        /// Releases held buttons, destroys the enemies still alive (the if skips destroyed ones),
        /// empties the list, then runs one second of world time before anything else happens.
        /// </summary>
        static void Clear()
        {
            Host.Held.Clear();
            foreach (var e in Host.Enemies) if (e) Object.Destroy(e.gameObject);
            Host.Enemies.Clear();
            Host.Run(1f);
        }

        /// <summary>
        /// Null whenever the Weapon state machine is in any state other than UchihaCombo.
        /// </summary>
        static UchihaCombo Strike => EntityStateMachine.FindByCustomName(Me.gameObject, "Weapon").state as UchihaCombo;

        // Ticks until the combo state is gone (or the limit), returning the stages seen per tick.
        static List<int> RunCombo(int maxTicks = 400)
        {
            // One entry per tick: the combo stage, or -1 when no combo state is running.
            var stages = new List<int>();
            for (int i = 0; i < maxTicks; i++)
            {
                Host.Tick();
                var s = Strike;
                stages.Add(s == null ? -1 : s.stage);
                // Stops at the first empty tick that follows a tick with a stage, so [-1, 0, 0,
                // -1] ends on its fourth entry, while leading -1s before the combo starts do not
                // stop it.
                if (s == null && stages.Count > 1 && stages[stages.Count - 2] >= 0) break;
            }
            return stages;
        }

        /// <summary>
        /// A NaN in any component makes the whole sum NaN, so one check covers each vector.
        /// </summary>
        static bool Finite(Transform t) =>
            !float.IsNaN(t.localPosition.x + t.localPosition.y + t.localPosition.z) &&
            !float.IsNaN(t.localRotation.x + t.localRotation.y + t.localRotation.z + t.localRotation.w);

        [Fact]
        public void HeldPrimaryStrikesFiveTimesStunsSlowsAndBuildsTheSusanoo()
        {
            Clear();
            var me = Me;
            var golem = Enemy("large", new Vector3(0f, 0f, 4f));
            Host.AimAt = golem.corePosition;
            Host.Tick();
            float speed = me.moveSpeed, hp = golem.healthComponent.health;
            var bones = me.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true);
            var live = new Dictionary<int, int>();
            var slowed = new List<float>();
            bool nan = false;
            // 9 is above every stage, so after Math.Min it stays 9 unless the golem was stunned;
            // otherwise it holds the earliest stage seen during a stun.
            int fx = 0, last = -1, stunnedAt = 9;
            var stages = new List<int>();
            Host.Held.Add("m1");
            // Ends once the fifth strike (stage 4) has run and the combo state is gone, or after
            // 600 ticks.
            for (int i = 0; i < 600 && !(last == 4 && Strike == null); i++)
            {
                Host.Tick();
                var s = Strike;
                if (s != null && s.stage != last) { last = s.stage; stages.Add(last); }
                // Releasing the button once stage 4 starts keeps the held primary from chaining
                // further, so the stages end at 4.
                if (s != null && last == 4) Host.Held.Remove("m1");
                // For each stage, records the largest live Susanoo count, and for every combo tick
                // it records the move speed.
                if (s != null) { live[s.stage] = Math.Max(live.GetValueOrDefault(s.stage), SusConstruct.Live); slowed.Add(me.moveSpeed); }
                if (EntityStateMachine.FindByCustomName(golem.gameObject, "Body").state is StunState) stunnedAt = Math.Min(stunnedAt, last);
                fx = Math.Max(fx, Object.FindObjectsOfType<SmokeFx>().Length);
                nan |= !bones.All(Finite);
            }
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, stages);
            Assert.True(golem.healthComponent.health < hp);
            Assert.Equal(4, stunnedAt);   // the fifth strike stuns, and only it
            Assert.True(fx > 0, "hit effects");
            Assert.False(nan, "no NaN bone values on a chained strike's first frame");
            // No Susanoo appears on the first strike; the next assertion requires one on each
            // later strike.
            Assert.Equal(0, live[0]);
            Assert.All(new[] { 1, 2, 3, 4 }, k => Assert.True(live[k] > 0, "Susanoo on strike " + (k + 1)));
            // Some combo tick must run at the base speed times M1PlantedSpeed, to within 0.01.
            Assert.Contains(slowed, v => Math.Abs(v - speed * Tuning.M1PlantedSpeed.Value) < 0.01f);
            // 1.2 s after the string, all Susanoo constructs must be gone and the speed must be
            // back to its base to three decimals.
            Host.Run(1.2f);
            Assert.Equal(0, SusConstruct.Live);
            Assert.Equal(speed, me.moveSpeed, 3);
            Clear();
        }

        [Fact]
        public void PressesChainWithinTheWindowOrByBufferAndHitStopHoldsTheStrike()
        {
            Clear();
            Host.AimAt = Me.transform.position + new Vector3(0f, 1f, 4f);
            // Alone, one press runs one strike (nothing to hit, so no hit-stop).
            Host.Press("m1");
            // The aim point has no enemy, so the single press yields only stage 0.
            var alone = RunCombo();
            Assert.Equal(new[] { 0 }, alone.Where(s => s >= 0).Distinct());
            // A press within 0.6 s of its end takes the next strike; a later one starts over.
            Host.Press("m1");
            // RunCombo returned as the state ended, so this press falls inside the window and
            // starts the second strike.
            Assert.Equal(1, Strike.stage);
            RunCombo();
            // 0.7 s is past the 0.6 s window, so the next press starts again at stage 0.
            Host.Run(0.7f);
            Host.Press("m1");
            Assert.Equal(0, Strike.stage);
            // A press during the strike is buffered and chains straight on, with no idle tick between.
            Host.Run(0.1f);
            Host.Press("m1");
            var chained = RunCombo();
            // The tick before the first stage-1 tick must still be stage 0; a -1 there would mean
            // an idle tick between the strikes.
            int firstOne = chained.IndexOf(1);
            Assert.True(firstOne > 0 && chained[firstOne - 1] == 0, string.Join(",", chained));
            Host.Run(1f);
            // With a victim, the strike freezes for its hit-stop: it lasts that much longer.
            var golem = Enemy("large", new Vector3(0f, 0f, 3f));
            Host.AimAt = golem.corePosition;
            Host.Tick();
            Host.Press("m1");
            var hit = RunCombo();
            // Counts the stage-0 ticks in each run; the only difference between them is the
            // victim, so the surplus is the hit-stop in ticks.
            int extra = hit.Count(s => s == 0) - alone.Count(s => s == 0);
            Assert.InRange(extra, 2, 3);  // HitStop[0] = 0.04 s at 60 ticks/s
            Clear();
        }

        [Fact]
        public void OneClickCountsAFreshPressOrALongHoldPastTheBuffer()
        {
            World.Load();
            var b = new InputBankTest.ButtonState();
            b.PushState(true);
            // Held from before: not a press until released, and a hold counts only past the buffer.
            var c = new OneClick(false);
            Assert.False(c.Queue(b, false));
            // Held past OneClick.HoldMin; the call with false below still refuses it, and the call
            // with true accepts it.
            Host.Run(OneClick.HoldMin + 0.05f);
            Assert.False(c.Queue(b, false));
            Assert.True(c.Queue(b, true));
            // A chained one keeps the earlier press's time; a fresh one restarts it.
            Assert.True(new OneClick(true).Queue(b, true));
            Assert.False(new OneClick(false).Queue(b, true));
            // Released then pressed again: counts at once, buffer or not.
            var d = new OneClick(false);
            // The release alone does not count as a press; the fresh press after it does.
            b.PushState(false);
            Assert.False(d.Queue(b, true));
            b.PushState(true);
            Assert.True(d.Queue(b, false));
        }

        [Fact]
        public void CombatPicksOnlyLiveEnemiesNearestFirstAndWallsBlockSight()
        {
            Clear();
            var me = Me;
            var o = me.corePosition;
            var near = Enemy("small", new Vector3(2f, 0f, 0f));
            var far = Enemy("large", new Vector3(-5f, 0f, 0f));
            var behind = Enemy("small", new Vector3(0f, 0f, -6f));
            // A box on the world layer stands at z = -3, between the player and the enemy behind
            // at z = -6.
            var wall = new GameObject("TestWall") { layer = LayerIndex.world.intVal };
            wall.transform.position = me.transform.position + new Vector3(0f, 1f, -3f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
            Host.Tick();
            HurtBox H(CharacterBody b) => b.GetComponentInChildren<HurtBox>();
            // Neither the player's own hurt box nor one enemy as seen from another counts as a
            // target.
            Assert.False(Combat.Target(me.GetComponentInChildren<HurtBox>(), me));
            Assert.True(Combat.Target(H(near), me));
            Assert.False(Combat.Target(H(near), near));
            Assert.False(Combat.Target(H(far), near));
            // Ordered by distance: near at 2, far at 5, behind at 6, all inside the 8 m radius.
            var seen = Combat.Around(me, o, 8f, false).Select(h => h.healthComponent.body).ToList();
            Assert.Equal(new[] { near, far, behind }, seen);
            // With the sight check on, the wall hides the enemy behind.
            Assert.Equal(new[] { near, far }, Combat.Around(me, o, 8f, true).Select(h => h.healthComponent.body));
            List<CharacterBody> Bodies(List<HurtBox> l) => l.Select(h => h.healthComponent.body).ToList();
            Assert.Equal(new[] { near }, Bodies(Combat.Cone(me, o, Vector3.right, 8f, 30f)));
            Assert.Equal(new[] { near, far }, Bodies(Combat.Cone(me, o, Vector3.left, 8f, 30f)));
            Assert.Equal(new[] { near, behind }, Bodies(Combat.Front(me, o, Vector3.back, 8f, 30f, -2f, 4f)));
            Assert.Empty(Combat.Front(me, o, Vector3.back, 8f, 30f, 1f, 4f));
            var box = new Dictionary<HealthComponent, HurtBox>();
            // The box around the spot 6 m back finds only the enemy behind and stores it under its
            // HealthComponent.
            Assert.Equal(1, Combat.Box(me, o + Vector3.back * 6f, new Vector3(1f, 2f, 1f), Quaternion.identity, box));
            Assert.Same(behind.healthComponent, box.Keys.Single());
            // The capsule skips the excluded and any body already listed.
            var into = new List<HurtBox> { H(near) };
            // near is already listed in into, so along the 6 m capsule to the left only far is
            // added.
            Assert.Equal(1, Combat.Capsule(me, o, o + Vector3.left * 6f, 2f, into, new HashSet<HealthComponent>()));
            Assert.Equal(0, Combat.Capsule(me, o, o + Vector3.left * 6f, 2f, new List<HurtBox>(), new HashSet<HealthComponent> { near.healthComponent, far.healthComponent }));
            // A blast hits each body once per skill, and never the dead.
            var once = new HashSet<HealthComponent>();
            Assert.Equal(2, Combat.Blast(me, o, 8f, 0.1f, 0f, 0f, once: once));
            // The second blast shares the same set, so every body it reaches was already hit and
            // it counts 0.
            Assert.Equal(0, Combat.Blast(me, o, 8f, 0.1f, 0f, 0f, once: once));
            Assert.True(Combat.Deal(me, H(near), o, 100f, 0f, false, Vector3.zero));
            Assert.False(near.healthComponent.alive);
            // 100 damage killed near, so a second Deal on it returns false, and Around no longer
            // lists it.
            Assert.False(Combat.Deal(me, H(near), o, 1f, 0f, false, Vector3.zero));
            Assert.DoesNotContain(near, Combat.Around(me, o, 8f, false).Select(h => h.healthComponent.body));
            Object.Destroy(wall);
            Clear();
        }

        [Fact]
        public void OneVoicePerBodyAtATimeInTheLoadoutsLanguage()
        {
            Clear();
            var me = Me;
            var other = Enemy("small", new Vector3(3f, 0f, 3f));
            Host.Run(3f);
            // Counts only the events posted after this point.
            int n = AkSoundEngine.Posted.Count;
            Assert.True(Snd.Voice(me, "A", 0.5f));
            // B is refused because A, 0.5 s long, is still playing on the same body.
            Assert.False(Snd.Voice(me, "B", 0.5f));
            // Another body can speak at the same time.
            Assert.True(Snd.Voice(other, "C", 0.5f));
            Host.Run(0.55f);
            Assert.True(Snd.Voice(me, "D", 0.5f));
            var posted = AkSoundEngine.Posted.Skip(n).Select(p => p.name).ToList();
            string lang = VoiceLoadout.Get(me) == VoiceLoadout.Lang.English ? "VE_" : "V_";
            // The other body's line takes the V_ prefix, whatever the player's language is.
            Assert.Equal(new[] { "Play_RMadara_" + lang + "A", "Play_RMadara_V_C", "Play_RMadara_" + lang + "D" }, posted);
            // The loadout row picks the language: variant 1 is English.
            var loadout = new Loadout();
            // Finds the voice slot's row among the body prefab's GenericSkill components.
            int row = Array.FindIndex(BodyCatalog.GetBodyPrefab(me.bodyIndex).GetComponents<GenericSkill>(), s => s.skillName == VoiceLoadout.SlotName);
            // A new loadout gives Japanese; setting variant 1 in that row switches it to English.
            Assert.Equal(VoiceLoadout.Lang.Japanese, VoiceLoadout.Get(loadout, me.bodyIndex));
            loadout.bodyLoadoutManager.SetSkillVariant(me.bodyIndex, row, 1u);
            Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(loadout, me.bodyIndex));
            Clear();
        }

        [Fact]
        public void PrimaryVoiceSpeaksOnceAStringThenWaitsItsCooldown()
        {
            Clear();
            // Saved so the finally block can restore the shared tuning values.
            float chance = Tuning.PrimaryVoiceChance.Value, cooldown = Tuning.PrimaryVoiceCooldown.Value;
            var speaker = Enemy("small", new Vector3(3f, 0f, -3f));
            int Lines(float c)
            {
                Tuning.PrimaryVoiceChance.Value = c;
                int n = AkSoundEngine.Posted.Count;
                // Five swings, 0.2 s apart, make one string lasting 1 s; only events posted on the
                // speaker are counted.
                for (int stage = 0; stage < 5; stage++) { PrimaryVoice.Swing(speaker, stage, 4, "Atk1", 0.1f); Host.Run(0.2f); }
                return AkSoundEngine.Posted.Skip(n).Count(p => p.gameObject == speaker.gameObject);
            }
            try
            {
                Tuning.PrimaryVoiceCooldown.Value = 2.5f;
                // With a 2.5 s cooldown, the first string speaks once. The second begins 1 s
                // later, inside the cooldown. After 1.6 s more, the third begins about 3.6 s after
                // the first line, past the cooldown, yet chance 0 keeps it silent. The fourth, at
                // chance 1, speaks again.
                Assert.Equal(1, Lines(1f));
                Assert.Equal(0, Lines(1f));   // 1 s later: within the cooldown
                Host.Run(1.6f);
                Assert.Equal(0, Lines(0f));
                Assert.Equal(1, Lines(1f));
            }
            finally
            {
                Tuning.PrimaryVoiceChance.Value = chance;
                Tuning.PrimaryVoiceCooldown.Value = cooldown;
                Clear();
            }
        }

        [Fact]
        public void GestureAndActionFramesFollowTheirTiming()
        {
            World.Load();
            var g = new Gesture { startF = 0f, hitF = 10f, endF = 20f, hitFrac = 0.5f, playSeconds = 1f, tailF = 30f, tailSeconds = 1f, duration = 3f };
            float At(float age) { g.started = Time.time - age; return g.Frame; }
            // Play runs from startF to endF over playSeconds, passing hitF at hitFrac: age 0.5
            // gives 10 and age 1 gives 20. The tail then runs to tailF over tailSeconds, so age
            // 1.5 gives 25, and from age 2 on the frame stays 30.
            Assert.Equal(0f, At(0f), 3);
            Assert.Equal(10f, At(0.5f), 3);
            Assert.Equal(20f, At(1f), 3);
            Assert.Equal(25f, At(1.5f), 3);
            Assert.Equal(30f, At(2.5f), 3);
            // A pause stops the age; a second pause during it neither extends nor restarts it.
            g.started = Time.time;
            g.Pause(0.1f);
            Host.Run(0.05f);
            g.Pause(1f);
            Host.Run(0.25f);
            // Of the 0.3 s that passed, the first 0.1 s pause is removed; the second pause, made
            // during it, adds nothing, so the age is 0.2.
            Assert.Equal(0.2f, g.Age, 2);
            var a = new ActionPlay { startF = 5f, endF = 15f, duration = 0f, started = Time.time };
            Host.Tick();
            // With duration 0 the action sits at endF at once.
            Assert.Equal(15f, a.Frame, 3);
            a.duration = 2f; a.started = Time.time - 1f;
            // One second into two, it sits halfway from 5 to 15.
            Assert.Equal(10f, a.Frame, 3);
        }

        [Fact]
        public void HisModelGetsTheEmptyItemDisplayRuleSet()
        {
            var model = Me.modelLocator.modelTransform.GetComponent<CharacterModel>();
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody")
                .GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet;
            Assert.Same(CharVisual.NoRules, model.itemDisplayRuleSet);
            // The empty set has as many item and equipment groups as Commando's set, but every
            // item group is empty.
            Assert.Equal(commando.runtimeItemRuleGroups.Length, model.itemDisplayRuleSet.runtimeItemRuleGroups.Length);
            Assert.Equal(commando.runtimeEquipmentRuleGroups.Length, model.itemDisplayRuleSet.runtimeEquipmentRuleGroups.Length);
            Assert.All(model.itemDisplayRuleSet.runtimeItemRuleGroups, r => Assert.Empty(r.rules));
            // The lobby display model shares the same empty set.
            Assert.Same(CharVisual.NoRules, Host.Survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).itemDisplayRuleSet);
        }

        // A pack holding one model: one bone, one mesh on pool arrays, one clip whose first channel
        // is a pool array (floats 1, 2, 3 stored as bit deltas, stride 1); the rest are constants.
        static byte[] Pack(string fault)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Each fault spoils one part of an otherwise valid pack: the magic here, the version
            // next, and further on the pool length, a track length or the end of the data.
            w.Write(System.Text.Encoding.ASCII.GetBytes(fault == "magic" ? "HZP2" : "HZP1"));
            w.Write(fault == "version" ? 2 : 1);
            uint B(float f) => BitConverter.SingleToUInt32Bits(f);
            // Writes the declared word count, then the words as four byte planes: first the lowest
            // byte of every word, then every word's second byte, and so on.
            void Planes(uint[] words, int declared)
            {
                w.Write(declared);
                for (int k = 0; k < 4; k++) foreach (var x in words) w.Write((byte)(x >> (8 * k)));
            }
            w.Write(1); w.Write(3); w.Write(1);
            w.Write(1); w.Write(3); w.Write(0);
            // The first pool holds the bits of 1f, then the differences to 2f and 3f, so the
            // reader must add each word to the running sum. With "truncated" it declares 4 words,
            // writes 3 and stops, leaving the reader short of bytes.
            Planes(new[] { B(1f), B(2f) - B(1f), B(3f) - B(2f) }, fault == "truncated" ? 4 : 3);
            if (fault == "truncated") return ms.ToArray();
            Planes(new uint[] { 0, 1, 2 }, 3);
            w.Write(1); w.Write("M");
            // One bone, root, with parent -1 and ten rest values; 1 sits at index 6, as in the
            // clip's constant channels below.
            w.Write(1); w.Write("root"); w.Write(-1); for (int k = 0; k < 10; k++) w.Write(k == 6 ? 1f : 0f);
            w.Write(1); w.Write("body"); w.Write((byte)0); w.Write(0);
            foreach (var index in new[] { 0, -1, -1, -1, -1, 0 }) w.Write(index);
            w.Write(1); w.Write("idle"); w.Write(1f); w.Write((byte)1);
            // The 3 matches the three values that channel 0 takes from its pool, read as frames[2]
            // below; "track" writes 2, and the load fails with "track length idle".
            w.Write(fault == "track" ? 2 : 3); w.Write(1);
            // Flag 1 then an index: channel 0 reads pool 0, the same words as the vertices, so its
            // frames give 1, 2 and 3.
            w.Write((byte)1); w.Write(0);
            // Flag 0 then a float: the other nine channels are constants, 1 for channel 6 and 0.5
            // for the rest.
            for (int ch = 1; ch < 10; ch++) { w.Write((byte)0); w.Write(ch == 6 ? 1f : 0.5f); }
            // One byte beyond a complete pack, which the reader refuses as trailing bytes.
            if (fault == "trailing") w.Write((byte)0);
            return ms.ToArray();
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("magic", "bad magic")]
        [InlineData("version", "version 2")]
        [InlineData("track", "track length idle")]
        [InlineData("trailing", "trailing bytes")]
        [InlineData("truncated", "RMadaraModels.bin")]
        public void ModelPackReadsItsFormatAndRefusesBrokenFiles(string fault, string message)
        {
            // A unique temp name, so parallel or repeated runs do not share a file.
            var file = Path.Combine(Path.GetTempPath(), "rmadara-pack-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(file, Pack(fault));
            try
            {
                if (message != null)
                {
                    // Any exception derived from SystemException passes; for "truncated", only the
                    // file name must appear in the message.
                    var e = Assert.ThrowsAny<SystemException>(() => RMadaraPack.Load(file));
                    Assert.Contains(message, e.Message);
                    return;
                }
                var m = RMadaraPack.Load(file)["M"];
                // The pool words decode back to 1, 2 and 3, and the second pool gives the triangle
                // indices.
                Assert.Equal(new[] { 1f, 2f, 3f }, m.meshes[0].v);
                Assert.Equal(new[] { 0, 1, 2 }, m.meshes[0].tri);
                Assert.Null(m.meshes[0].n);
                // Channel 0 follows the pool across the three frames, while q[3] and s[2] come
                // from the constants.
                Assert.Equal(new[] { 1f, 2f, 3f }, m.clips[0].frames.Select(f => f.bones[0].p[0]));
                Assert.Equal(0.5f, m.clips[0].frames[2].bones[0].s[2]);
                Assert.Equal(1f, m.clips[0].frames[1].bones[0].q[3]);
            }
            finally { File.Delete(file); }
        }
    }
}
