using System;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// The voice language as a loadout row: a GenericSkill on the body that no skill slot uses,
    /// whose family holds a Japanese variant (0) and an English one (1). Lang's values are the
    /// variant indices.
    /// </summary>
    public static class VoiceLoadout
    {
        public enum Lang { Japanese = 0, English = 1 }
        public const string SlotName = "RMadaraVoice";
        static SkillDef jp, en;

        public static void Register(GameObject body, string tokenPrefix, Sprite jpIcon, Sprite enIcon,
            Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            jp = Make(tokenPrefix, "JP", "Japanese Voice", "He speaks in Japanese.", jpIcon);
            en = Make(tokenPrefix, "EN", "English Voice", "He speaks in English.", enIcon);
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = SlotName;
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "RMadaraFamilyVoice";
            // The variant order is the Lang order.
            fam.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant { skillDef = jp, viewableNode = new ViewablesCatalog.Node(jp.skillName, false, null) },
                new SkillFamily.Variant { skillDef = en, viewableNode = new ViewablesCatalog.Node(en.skillName, false, null) },
            };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(slot, fam);
            addFamily(fam);
            addSkill(jp);
            addSkill(en);
        }

        static SkillDef Make(string prefix, string key, string title, string description, Sprite icon)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = "RMadara_Voice" + key;
            d.skillNameToken = prefix + "_VOICE_" + key;
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = icon;
            // The row is never activated; its state only has to be a known one.
            d.activationState = new SerializableEntityStateType(typeof(VoiceIdle));
            d.activationStateMachineName = "Weapon";
            d.baseRechargeInterval = 0f;
            d.isCombatSkill = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            return d;
        }

        /// <summary>
        /// The language a body speaks: its master's loadout where there is one, else the variant
        /// its voice row holds.
        /// </summary>
        public static Lang Get(CharacterBody body)
        {
            if (!body) return Lang.Japanese;
            var master = body.master;
            if (master && master.loadout != null) return Get(master.loadout, body.bodyIndex);
            foreach (var s in body.GetComponents<GenericSkill>())
                if (s.skillName == SlotName) return en && s.skillDef == en ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        /// <summary>
        /// The variant a loadout (a master's, or a profile's in the lobby) chose for the voice row
        /// of that body. The row's index is its place among the body prefab's GenericSkills.
        /// </summary>
        public static Lang Get(Loadout loadout, BodyIndex bodyIndex)
        {
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (loadout == null || !prefab) return Lang.Japanese;
            var slots = prefab.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].skillName == SlotName)
                    return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i) == 1u ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }
    }

    /// <summary>
    /// The voice variants' activation state. The row is no skill slot, so nothing enters it; if
    /// anything did, it would hand straight back to the main state.
    /// </summary>
    public sealed class VoiceIdle : EntityState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
}
