/*
 * Tests the lobby display, the extra skill keys and the network state of his actors. Some tests
 * run the whole program through Start.Run with step arguments and match markers in its log. Others
 * call World.Load, drive the game in process with Host.Run and Host.Tick, and inspect components
 * directly. One test copies the build output, minus one file, to a temp folder and runs it as a
 * separate dotnet process. The helpers Remembered, Only, ProbeId and Copy are shared across tests,
 * and cleanup in finally blocks destroys what a test made and then ticks once, because Unity's
 * Object.Destroy takes effect only after the current frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using ExtraSkillSlots;
using ReanimatedMadaraMod;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ReanimatedMadara.Tests
{
    // Jobs 3 (lobby), 12 (extra skill keys) and 14 (network), and the rules they rest on.
    public class LobbyKeysNetworkTests
    {
        /// <summary>
        /// Must match the section the keys keeper writes to, since Remembered binds under it and
        /// the config text passed to Start.Run uses it as its header.
        /// </summary>
        const string KeysSection = "Extra skill keys (managed automatically)";
        /// <summary>
        /// Action ids of the two extra skill actions, used both to find their keyboard maps and to
        /// build the expected log lines.
        /// </summary>
        static readonly int First = RewiredAction.FirstExtraSkill.ActionId, Second = RewiredAction.SecondExtraSkill.ActionId;

        /// <summary>
        /// Counts literal occurrences; Regex.Escape stops any metacharacters in the marker from
        /// acting as regex syntax.
        /// </summary>
        static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

        // ---------------------------------------------------------------- job 3, lobby

        [Fact]
        public void LobbyShowsEachSkinAndPlaysTheSelectionVoiceOncePerChoice()
        {
            // His body spawned after the last visit wears the skin chosen there.
            string output = Start.Run(null, "lobby:skin=2:voice=jp", "lobby:skin=0:voice=jp", "lobby:skin=1:voice=en", "enemy:small@0,4");
            Assert.DoesNotContain("STEP_FAILED", output);
            Assert.Contains("RMADARA_SKIN show index=1 skin=RMadaraSkinRevived display=True", output);
            Assert.Contains("RMADARA_SKIN show index=2 skin=RMadaraSkinWood display=True", output);
            Assert.Contains("RMADARA_SKIN show index=0 skin=RMadaraSkinEdo display=True", output);
            // Only this line has display=False, and it must carry index 1, the skin from the final
            // visit.
            Assert.Contains("RMADARA_SKIN show index=1 skin=RMadaraSkinRevived display=False", output);
            // One voice per visit of the screen, in the chosen language.
            Assert.Equal(1, Count(output, "RMADARA_SELECT_VOICE lang=English event=Play_RMadara_VE_Select"));
            Assert.Equal(2, Count(output, "RMADARA_SELECT_VOICE lang=Japanese event=Play_RMadara_V_Select"));
        }

        // The display's rig plays the lobby intro and holds its last frame; Revived swaps the
        // atlas texture, Wood Clone switches to its own rig group.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void LobbyDisplayShowsTheRigAndAppliesTheSkin(int skin)
        {
            // Loads the in-process game so that Host.Survivor and its display prefab are
            // available.
            World.Load();
            var display = Object.Instantiate(Host.Survivor.displayPrefab);
            display.SetActive(true);
            try
            {
                display.GetComponentInChildren<ModelSkinController>().ApplySkin(skin);
                // Gives the display 0.2 s to apply the skin and start the intro before anything is
                // inspected.
                Host.Run(0.2f);
                var cv = display.GetComponentInChildren<CharVisual>();
                Assert.True(cv.isDisplay);
                Assert.Equal("RMadara", cv.Rig.name);
                Assert.True(cv.Rig.IsChildOf(cv.Presentation));
                Assert.Equal(CharVisual.LobbyIntro, cv.Current);
                var intro = cv.Anim[CharVisual.LobbyIntro];
                Assert.True(intro.enabled && intro.speed > 0f);
                // Skins 0 and 1 share the Skin0 group; only skin 2 switches to Skin2.
                Assert.Equal(skin != 2, cv.Rig.Find("Skin0").gameObject.activeSelf);
                Assert.Equal(skin == 2, cv.Rig.Find("Skin2").gameObject.activeSelf);
                // Skin 1 expects the revived texture and the other skins expect the Edo atlas, so
                // for skin 2 the expected atlas is EdoAtlas.
                var atlas = Rigs.Mat(skin == 1 ? "Storm_3mdrbody_revived.png" : CharVisual.EdoAtlas);
                var infos = cv.GetComponent<CharacterModel>().baseRendererInfos;
                Assert.Contains(infos, i => i.defaultMaterial == atlas && i.renderer.sharedMaterial == atlas);
                // The other atlas must not remain as any default material, which proves the
                // texture was replaced and not added alongside.
                Assert.DoesNotContain(infos, i => i.defaultMaterial == Rigs.Mat(skin == 1 ? CharVisual.EdoAtlas : "Storm_3mdrbody_revived.png"));
                // Running for the clip's full length must leave it held on its last frame: speed 0
                // and time equal to its length to three decimals.
                Host.Run(intro.length);
                Assert.Equal(CharVisual.LobbyIntro, cv.Current);
                Assert.Equal(0f, intro.speed);
                Assert.Equal(intro.length, intro.time, 3);
            }
            finally { Object.Destroy(display); Host.Tick(); }
        }

        // A skin whose optional file is missing drops its slot; the later skins move up.
        [Theory]
        [InlineData("RMadaraSkins.bin", "index=1 skin=RMadaraSkinRevived", "index=0 skin=RMadaraSkinEdo")]
        [InlineData("Storm_3mdrbody_revived.png", "index=1 skin=RMadaraSkinWood", "index=0 skin=RMadaraSkinEdo")]
        public void SkinOrderDropsSkinsWhoseFilesAreMissing(string missing, string shownForSkin1, string shownForSkin2)
        {
            // A unique folder name keeps concurrent runs from sharing files.
            var dir = Path.Combine(Path.GetTempPath(), "rmadara-noskin-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Copies every file of the test output into bin, keeping subfolders, except the
                // one named by missing.
                foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(AppContext.BaseDirectory, f);
                    // The filter compares only the file name, so a file with that name is skipped
                    // in every subfolder.
                    if (Path.GetFileName(f) == missing) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, "bin", rel)));
                    File.Copy(f, Path.Combine(dir, "bin", rel));
                }
                Directory.CreateDirectory(Path.Combine(dir, "run"));
                var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(dir, "run"), RedirectStandardOutput = true };
                // Runs the copied Example.dll with two lobby steps that choose skins 1 and 2.
                foreach (var a in new[] { Path.Combine(dir, "bin", "Example.dll"), "lobby:skin=1", "lobby:skin=2" }) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                // Standard output is read to the end before WaitForExit so that a full pipe cannot
                // block the child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                var shown = Regex.Matches(output, @"RMADARA_SKIN show (index=\d+ skin=\w+)").Select(m => m.Groups[1].Value).ToArray();
                // With the revived texture missing, Wood moves up to index 1 and index 2 no longer
                // exists, so the test expects the second step to show index 0, Edo.
                Assert.Equal(new[] { shownForSkin1, shownForSkin2 }, shown);
            }
            finally { Directory.Delete(dir, true); }
        }

        // ---------------------------------------------------------------- job 12, extra skill keys

        [Fact]
        public void KeysFirstSeenProfileGetsXAndCAndARememberedChoiceIsRestored()
        {
            // No config text is given, so the host profile has no remembered keys and gets the
            // defaults.
            string first = Start.Run(null, "keys");
            Assert.Contains("RMADARA_KEYS action " + First + " -> X (first launch default)", first);
            Assert.Contains("RMADARA_KEYS action " + Second + " -> C (first launch default)", first);
            Assert.Contains("RMADARA_KEYS profile host extra skill 1=X 2=C", first);

            // The next load, with the keys this profile chose remembered in the config.
            string next = Start.Run("[" + KeysSection + "]\nProfile host = V:1,B\n", "keys");
            Assert.Contains("RMADARA_KEYS action " + First + " -> V (restoring this profile's own choice)", next);
            Assert.Contains("RMADARA_KEYS action " + Second + " -> B (restoring this profile's own choice)", next);
            Assert.Contains("RMADARA_KEYS profile host extra skill 1=V:1 2=B", next);
            Assert.DoesNotContain("first launch default", next);
        }

        /// <summary>
        /// Binds the same config entry the keeper uses for a profile; its default is empty, and an
        /// empty value is what the test treats as nothing remembered.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<string> Remembered(string profile)
        {
            return Plugin.Instance.Config.Bind(KeysSection, "Profile " + profile, "", "");
        }

        /// <summary>
        /// Assert.Single fails unless the action has exactly one keyboard map, so a duplicate
        /// binding left by the keeper fails the test.
        /// </summary>
        static ActionElementMap Only(UserProfile p, int action)
        {
            return Assert.Single(p.keyboardMap.AllMaps, m => m.actionId == action);
        }

        // Each branch of the keys keeper on a profile it has not seen yet: defaults, restore,
        // a player's own key kept, a broken binding repaired, a key used elsewhere not taken.
        [Theory]
        [InlineData("default", "", "X,C")]
        [InlineData("restore", "V:1,B", "V:1,B")]
        [InlineData("own", "", "G,C")]
        [InlineData("repair", "", "G,C")]
        [InlineData("conflict", "", "Alpha1,C")]
        public void KeysKeeperBranches(string kind, string remembered, string expected)
        {
            World.Load();
            // A fresh random file name gives each case a profile and a config entry the keeper has
            // never seen.
            var profile = new UserProfile { fileName = "t-" + kind + "-" + Guid.NewGuid().ToString("N") };
            var map = profile.keyboardMap;
            if (remembered != "") Remembered(profile.fileName).Value = remembered;
            if (kind == "own" || kind == "repair")
            {
                // Replaces whatever the first action had with a single map on G.
                map.DeleteElementMapsWithAction(First);
                map.CreateElementMap(First, Pole.Positive, KeyCode.G, ModifierKeyFlags.None);
                // Shown as G, but the element of H fires.
                if (kind == "repair") Only(profile, First).elementIdentifierId = ProbeId(KeyCode.H);
            }
            // Binds X to a different action first, so the default X for the first action is taken
            // and the test expects Alpha1 in its place.
            if (kind == "conflict") map.CreateElementMap(7, Pole.Positive, KeyCode.X, ModifierKeyFlags.None);
            // Applying the profile to the Rewired player is what runs the keys keeper.
            new LocalUser { userProfile = profile }.ApplyUserProfileBindingsToRewiredPlayer();
            Assert.Equal(expected, Remembered(profile.fileName).Value);
            // For "V:1,B" the parts are "V:1" and "B"; a part with a colon suffix is expected to
            // carry the Control modifier, and one without it no modifier.
            var parts = expected.Split(',');
            for (int i = 0; i < 2; i++)
            {
                var m = Only(profile, i == 0 ? First : Second);
                var key = parts[i].Split(':');
                Assert.Equal(key[0], m.keyboardKeyCode.ToString());
                // The element id must equal the one a fresh map assigns to that key, which is how
                // the repair case is checked.
                Assert.Equal(ProbeId((KeyCode)m.keyboardKeyCode), m.elementIdentifierId);
                Assert.Equal(key.Length > 1 ? ModifierKey.Control : ModifierKey.None, m.modifierKey1);
            }
            // X must still be bound exactly once, to the other action, so the keeper left it
            // alone.
            if (kind == "conflict") Assert.Single(map.AllMaps, m => (KeyCode)m.keyboardKeyCode == KeyCode.X);
            Assert.True(profile.saveRequestPending);
        }

        /// <summary>
        /// Finds the element id Rewired assigns to a key by creating a throwaway map and reading
        /// back its only element.
        /// </summary>
        static int ProbeId(KeyCode key)
        {
            var probe = new KeyboardMap();
            probe.CreateElementMap(1, Pole.Positive, key, ModifierKeyFlags.None);
            return probe.AllMaps.Single().elementIdentifierId;
        }

        // A key the player picks is remembered in the config when the bindings change (a broken
        // one repaired first); putting it back is remembered too.
        [Fact]
        public void KeysChosenByThePlayerAreRemembered()
        {
            World.Load();
            // Uses the live host profile so that the keeper's bindings-changed handler acts on it.
            var profile = Host.User.userProfile;
            var entry = Remembered(profile.fileName);
            try
            {
                profile.keyboardMap.DeleteElementMapsWithAction(Second);
                profile.keyboardMap.CreateElementMap(Second, Pole.Positive, KeyCode.V, ModifierKeyFlags.Shift);
                // Leaves the map shown as Shift+V but pointing at B's element, so the handler must
                // repair it before remembering it.
                Only(profile, Second).elementIdentifierId = ProbeId(KeyCode.B);
                // Cleared so the assertion below proves that the handler itself requested a save.
                profile.saveRequestPending = false;
                InputBindingDisplayController.onBindingsChanged();
                // The first key is unchanged, and the test expects Shift+V to be remembered as
                // V:4.
                Assert.Equal("X,V:4", entry.Value);
                Assert.Equal(ProbeId(KeyCode.V), Only(profile, Second).elementIdentifierId);
                Assert.True(profile.saveRequestPending);
            }
            finally
            {
                // Puts the second key back on C and fires the event again, so the remembered value
                // returns to the default pair.
                profile.keyboardMap.DeleteElementMapsWithAction(Second);
                profile.keyboardMap.CreateElementMap(Second, Pole.Positive, KeyCode.C, ModifierKeyFlags.None);
                InputBindingDisplayController.onBindingsChanged();
            }
            Assert.Equal("X,C", entry.Value);
        }

        // ---------------------------------------------------------------- job 14, network

        static T Copy<T>(T actor) where T : NetworkBehaviour
        {
            // Serializes with the initial-state flag and reads the bytes into a new component on
            // an inactive object, so its Awake does not run before the comparison.
            var w = new NetworkWriter();
            // The initial state must write something, or the round trip would compare defaults.
            Assert.True(actor.OnSerialize(w, true));
            var go = new GameObject("copy");
            go.SetActive(false);
            var copy = go.AddComponent<T>();
            copy.OnDeserialize(new NetworkReader(w.ToArray()), true);
            return copy;
        }

        [Fact]
        public void NetworkActorsAndComboStateReadBackWhatTheyWrite()
        {
            var me = World.Me;
            var large = Host.SpawnEnemy("large", 0f, 14f);
            var small = Host.SpawnEnemy("small", 3f, 9f);
            // The aim points at the large enemy, which is why the dragon is expected to take it as
            // its victim.
            var aim = new Ray(me.corePosition, (large.corePosition - me.corePosition).normalized);
            GameObject[] made = null;
            try
            {
                ForestActor.Spawn(me, aim);
                WoodDragonActor.Spawn(me, aim);
                // Limbo is aimed at the small enemy instead, so it needs its own ray.
                LimboActor.Spawn(me, new Ray(me.corePosition, (small.corePosition - me.corePosition).normalized));
                TengaiActor.Spawn(me, aim);
                // Gives the actors 1.2 s to pick targets and fill their state before copying.
                Host.Run(1.2f);
                var forest = ForestActor.Last; var dragon = WoodDragonActor.Last; var limbo = LimboActor.Last;
                // Tengai is found by its owner rather than through a Last field.
                var tengai = Object.FindObjectsOfType<TengaiActor>().Single(t => t.owner == me.gameObject);
                // Swapping first gives swapPos and swapCount non-default values, so the round trip
                // really tests them.
                limbo.ServerSwap(new Vector3(1f, 0f, 2f));
                made = new[] { forest.gameObject, dragon.gameObject, limbo.gameObject, tengai.gameObject };

                var f = Copy(forest);
                // Guards against an empty forest passing the comparison trivially.
                Assert.True(forest.spots.Count > 0 && forest.nearCount > 0);
                Assert.Equal((forest.owner, forest.center, forest.startTime, forest.seed, forest.nearCount), (f.owner, f.center, f.startTime, f.seed, f.nearCount));
                Assert.Equal(forest.spots, f.spots);

                var d = Copy(dragon);
                Assert.Equal(large.gameObject, dragon.victim);
                Assert.Equal((dragon.owner, dragon.victim, dragon.point, dragon.emerge, dragon.startTime, dragon.mode, dragon.plowVia),
                    (d.owner, d.victim, d.point, d.emerge, d.startTime, d.mode, d.plowVia));

                var l = Copy(limbo);
                Assert.True(limbo.strikeNo >= 1 && limbo.target);
                Assert.Equal((limbo.owner, limbo.target, limbo.point, limbo.startTime, limbo.strikeNo, limbo.swapPos, limbo.swapCount),
                    (l.owner, l.target, l.point, l.startTime, l.strikeNo, l.swapPos, l.swapCount));

                var t = Copy(tengai);
                Assert.Equal((tengai.owner, tengai.target, tengai.approach, tengai.startTime), (t.owner, t.target, t.approach, t.startTime));

                // The combo round trip uses the overloads without the initial-state flag; stage 3
                // must read back unchanged.
                var combo = new UchihaCombo { stage = 3 };
                var w = new NetworkWriter();
                combo.OnSerialize(w);
                var c = new UchihaCombo();
                c.OnDeserialize(new NetworkReader(w.ToArray()));
                Assert.Equal(3, c.stage);
            }
            finally
            {
                // made stays null if spawning threw before it was set, and destroyed objects test
                // false.
                foreach (var go in made ?? new GameObject[0]) if (go) Object.Destroy(go);
                // Removes every object made by Copy, found by its name.
                foreach (var copy in Object.FindObjectsOfType<GameObject>().Where(g => g.name == "copy")) Object.Destroy(copy);
                Object.Destroy(large.gameObject); Object.Destroy(small.gameObject);
                Host.Tick();
            }
        }

        // A copy of his body that this peer does not drive: velocity, grounding and jumps are
        // measured from how it moves.
        [Fact]
        public void RemoteBodyMotionIsMeasured()
        {
            var me = World.Me;
            // The local player's own body is driven here, so it must not count as remote.
            Assert.False(RMadaraRemoteMotion.For(me).Remote);
            var copy = Object.Instantiate(Plugin.Body, new Vector3(40f, 0f, 40f), Quaternion.identity);
            copy.SetActive(true);
            try
            {
                var body = copy.GetComponent<CharacterBody>();
                var motion = RMadaraRemoteMotion.For(body);
                Assert.True(motion.Remote);
                // The height of the transform above the feet at spawn, used as the resting height
                // of the scripted path.
                float rest = copy.transform.position.y - body.footPosition.y;
                var pos = new Vector3(40f, rest, 40f);
                float vy = 0f;
                bool airborne = false;
                // Runs at 6 m/s, jumps at 0.3 s and again at 0.7 s, then lands.
                for (int i = 1; i <= 120; i++)
                {
                    // At the 60 Hz step the existing comment implies, a launch at 15 m/s under 30
                    // m/s² would land after 1 s. The second jump, at step 42, starts at about 3.6
                    // m and lands about 1.2 s later, near step 114, before the loop ends.
                    if (i == 18 || i == 42) { vy = 15f; airborne = true; }
                    // Gravity is applied to the velocity before the position moves, one fixed step
                    // at a time.
                    if (airborne) { vy -= 30f * Time.fixedDeltaTime; pos.y += vy * Time.fixedDeltaTime; }
                    // Clamping at the resting height ends the jump and zeroes the vertical speed.
                    if (pos.y <= rest) { pos.y = rest; vy = 0f; airborne = false; }
                    pos.x += 6f * Time.fixedDeltaTime;
                    copy.transform.position = pos;
                    Host.Tick();
                    // At step 15, before any jump, the measured horizontal speed must be close to
                    // the scripted 6 m/s.
                    if (i == 15) { Assert.True(motion.Grounded); Assert.Equal(0, motion.Jumps); Assert.InRange(motion.Velocity.x, 5.5f, 6.5f); }
                    // Twelve steps after the first jump the vertical speed is 15 − 30·0.2 = 9 m/s,
                    // so it must still be rising.
                    if (i == 30) { Assert.False(motion.Grounded); Assert.Equal(1, motion.Jumps); Assert.True(motion.Velocity.y > 0f); }
                    if (i == 50) { Assert.False(motion.Grounded); Assert.Equal(2, motion.Jumps); }
                }
                // After landing, Jumps resets to 0 while JumpSerial keeps the total of two.
                Assert.True(motion.Grounded);
                Assert.Equal(0, motion.Jumps);
                Assert.Equal(2, motion.JumpSerial);
            }
            finally { Object.Destroy(copy); Host.Tick(); }
        }
    }
}
