/*
 * Keeps the two extra-skill actions bound in each RoR2 profile's keyboard map and stores the
 * chosen keys in the mod's config. Before a profile's bindings reach the Rewired player, Check
 * runs Repair, which rebinds any element whose fired element differs from the one its key would
 * get alone. On the first check of a profile in this process, it restores the remembered keys or
 * gives X and C, then records the result. Whenever bindings change, Remember records the current
 * keys for each local user already checked. After any change, Check saves the profile and raises
 * onBindingsChanged, and that event in turn runs Remember.
 */
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    // Keeps Madara's extra skill keys (extra skills 1 and 2) bound, X and C by default.
    //  * every extra-skill action element whose shown key and element disagree is deleted
    //    and created again for that key (Repair);
    //  * a profile seen for the first time gets its remembered keys back, or X and C if
    //    nothing is remembered, unless the key is already used by another action;
    //  * whenever bindings change, the current keys are remembered.
    // The choice is remembered per profile in this mod's config file.
    public static class Inputs
    {
        const string Section = "Extra skill keys (managed automatically)";

        /// <summary>
        /// Profile file names already checked in this process, so the restore and default step
        /// happens once per profile per run.
        /// </summary>
        static readonly HashSet<string> checkedProfiles = new HashSet<string>();

        /// <summary>
        /// A new array on each read, with the first extra skill at index 0 and the second at index
        /// 1.
        /// </summary>
        static int[] Slots => new[] {
            ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
            ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId };

        static void Log(string text)
        {
            Plugin.Log.LogInfo("RMADARA_KEYS " + text);
        }

        public static void Install()
        {
            // Check runs before orig, so repaired or assigned elements are in the map when orig
            // applies it. A thrown exception is logged and orig still runs.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (System.Exception e) { Plugin.Log.LogWarning("RMADARA_KEYS check skipped: " + e); }
                orig(self);
            };
            RoR2.InputBindingDisplayController.onBindingsChanged += () =>
            {
                try
                {
                    foreach (var user in RoR2.LocalUserManager.readOnlyLocalUsersList)
                        Remember(user.userProfile);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("RMADARA_KEYS remember skipped: " + e); }
            };
        }

        // Element id each key gets when it is bound alone to an action, cached by key code.
        static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();

        // Element that a single key should become for an extra-skill action, found by
        // binding it on a copy of the map.
        static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int cached;
            if (expectedId.TryGetValue((int)key, out cached))
                return cached;
            // The probe works on a copy, so the real map is untouched. The result is -1 when no
            // element for the action appears, and that -1 is cached too.
            var probe = new KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            int id = -1;
            foreach (var m in probe.AllMaps)
                if (m.actionId == action) { id = m.elementIdentifierId; break; }
            expectedId[(int)key] = id;
            return id;
        }

        static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            var found = new List<ActionElementMap>();
            foreach (var m in map.AllMaps)
                if (m.actionId == action) found.Add(m);
            return found;
        }

        static KeyCode Key(ActionElementMap m) { return (KeyCode)m.keyboardKeyCode; }

        static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            var flags = ModifierKeyFlags.None;
            foreach (var key in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
                switch (key)
                {
                    case ModifierKey.Control: flags |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: flags |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: flags |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: flags |= ModifierKeyFlags.Command; break;
                }
            return flags;
        }

        /// <summary>
        /// True when the action has no bindings, or when every binding's element is the default
        /// map's element, the Alpha1 or Alpha2 element for this slot, or the value computed from X
        /// or C. Any other element means a choice that must be kept.
        /// </summary>
        static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            var found = Bindings(map, action);
            if (found.Count == 0) return true; // unusable: give it a key
            bool first = slot == 0;
            int defaultId = (first ? ExtraSkillSlots.RewiredAction.FirstExtraSkill
                : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            int expected = ExpectedId(map, action, first ? KeyCode.Alpha1 : KeyCode.Alpha2);
            int oldDefaultId = (int)(first ? KeyCode.X : KeyCode.C) - 21;
            foreach (var m in found)
            {
                int id = m.elementIdentifierId;
                if (id != defaultId && id != expected && id != oldDefaultId) return false;
            }
            return true;
        }

        static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            // Bindings returns a separate list, so deleting from the map inside this loop does not
            // disturb the iteration.
            foreach (var m in Bindings(map, action))
            {
                if (m.elementType != ControllerElementType.Button || m.keyboardKeyCode == KeyboardKeyCode.None)
                    continue;
                var key = Key(m);
                int expected = ExpectedId(map, action, key);
                // Skips keys the probe could not place and elements already matching. Rebound
                // elements keep their axis contribution and modifiers.
                if (expected < 0 || expected == m.elementIdentifierId) continue;
                Log("repair action " + action + ": shown " + key + " but element " +
                    m.elementIdentifierId + " (" + m.elementIdentifierName + ") fired; rebound to " + key);
                var axis = m.axisContribution;
                var mods = Modifiers(m);
                map.DeleteElementMap(m.id);
                map.CreateElementMap(action, axis, key, mods);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Only the first binding is described, as the key name, then a colon and the numeric
        /// modifier flags when any are set. No binding gives an empty string.
        /// </summary>
        static string Describe(KeyboardMap map, int action)
        {
            var found = Bindings(map, action);
            if (found.Count == 0) return "";
            var m = found[0];
            var mods = Modifiers(m);
            return Key(m) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        /// <summary>
        /// Reads the format Describe writes. An unknown key name or a bad number throws inside the
        /// try and gives false, as does KeyCode.None.
        /// </summary>
        static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None; mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            var bits = text.Split(':');
            try
            {
                key = (KeyCode)System.Enum.Parse(typeof(KeyCode), bits[0]);
                if (bits.Length > 1) mods = (ModifierKeyFlags)int.Parse(bits[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            // Refuses a key and modifier pair that another action already uses, leaving the
            // current binding and logging what is kept.
            foreach (var other in map.AllMaps)
                if (other.actionId != action && (int)other.keyboardKeyCode == (int)key
                    && Modifiers(other) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why +
                        "): already used by action " + other.actionId + "; keeping " +
                        Describe(map, action));
                    return false;
                }
            var found = Bindings(map, action);
            // A single binding that already has this key, these modifiers and the expected element
            // needs no change, so no save is triggered.
            if (found.Count == 1 && Key(found[0]) == key && Modifiers(found[0]) == mods
                && ExpectedId(map, action, key) == found[0].elementIdentifierId)
                return false;
            // Replaces every binding of the action with one positive-pole element.
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        // This profile's memory, in this mod's own config file
        static BepInEx.Configuration.ConfigEntry<string> Entry(RoR2.UserProfile profile)
        {
            // One entry per profile file name, defaulting to an empty string, which Check reads as
            // nothing remembered.
            return Plugin.Instance.Config.Bind(Section,
                "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Madara restores them if they are lost). Delete the line to give this profile X and C again.");
        }

        static void Check(RoR2.UserProfile profile)
        {
            // Profiles without a keyboard map or file name are skipped entirely, and are not
            // marked as checked.
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            var map = profile.keyboardMap;
            var slots = Slots;
            bool changed = false;
            // Correct elements whose shown key and fired element disagree.
            foreach (var action in slots) changed |= Repair(map, action);

            if (checkedProfiles.Add(profile.fileName))
            {
                var entry = Entry(profile);
                // Splitting an empty value gives one empty part, so the remembered branch fails
                // and the empty-value branch gives X and C. A value like "V,B" gives two parts and
                // restores V and B to slots still unchosen. A non-empty value that is not two
                // parses assigns nothing.
                var remembered = entry.Value.Split(',');
                for (int i = 0; i < 2; i++)
                {
                    // Slots the player has set to a non-default key are left alone.
                    if (!Unchosen(map, slots[i], i)) continue;
                    KeyCode key; ModifierKeyFlags mods;
                    if (remembered.Length == 2 && TryParse(remembered[i], out key, out mods))
                        changed |= Assign(map, slots[i], key, mods, "restoring this profile's own choice");
                    else if (entry.Value == "")
                        // nothing remembered for this profile yet: defaults
                        changed |= Assign(map, slots[i],
                            i == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None, "first launch default");
                }
                // Written even when nothing changed, so the profile always has a recorded value
                // after its first check.
                entry.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slots[0]) +
                    " 2=" + Describe(map, slots[1]));
            }

            if (changed)
            {
                // persist the changed bindings and refresh the binding displays
                profile.RequestEventualSave();
                // Raising the event also runs Remember for every local user.
                if (RoR2.InputBindingDisplayController.onBindingsChanged != null)
                    RoR2.InputBindingDisplayController.onBindingsChanged();
            }
        }

        // Remember the current keys so the next profile load restores them.
        static void Remember(RoR2.UserProfile profile)
        {
            // Profiles never checked are ignored, so a change seen before the first Check cannot
            // overwrite the remembered keys.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            var map = profile.keyboardMap;
            var slots = Slots;
            // The single | makes both slots get repaired. With || the second repair would be
            // skipped whenever the first changed something.
            if (Repair(map, slots[0]) | Repair(map, slots[1]))
                profile.RequestEventualSave();
            var entry = Entry(profile);
            string desc = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            // The config is written only when the description differs, and each write is logged.
            if (entry.Value != desc) { entry.Value = desc; Log("remembered profile " + profile.fileName + " extra skill keys " + desc); }
        }
    }
}
