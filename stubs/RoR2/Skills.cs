// Stand-in for the game's skills: skill defs and families, the skill slot with stock, recharge and overrides, the skill locator.
using System.Collections.Generic;
using UnityEngine;
using EntityStates;
using RoR2.Skills;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, canceledFromSprinting,
            cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress;
        public int skillIndex = -1;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot && skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || !IsReady(skillSlot)) return false;
            var m = skillSlot.stateMachine;
            return m && m.nextState == null && m.CanInterruptState(interruptPriority);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var s = EntityStateCatalog.InstantiateState(activationState);
            if (s is BaseSkillState bss) bss.activatorSkillSlot = skillSlot;
            return s;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = InstantiateNextState(skillSlot);
            if (state == null || !skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (beginSkillCooldownOnSkillEnd) skillSlot.runningState = state;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public int catalogIndex = -1;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }

    public static class SkillCatalog
    {
        static SkillDef[] defs = new SkillDef[0];
        static SkillFamily[] families = new SkillFamily[0];
        internal static void Set(List<SkillDef> d, List<SkillFamily> f)
        {
            defs = d.ToArray(); families = f.ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].skillIndex = i;
            for (int i = 0; i < families.Length; i++) families[i].catalogIndex = i;
        }
        public static int FindSkillIndexByName(string name)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].skillName == name) return i;
            return -1;
        }
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Replacement }
        struct Override { public object source; public SkillDef def; public SkillOverridePriority priority; }

        [SerializeField] private SkillFamily _skillFamily;
        public string skillName;
        public int stock;
        public float rechargeStopwatch, cooldownScale = 1f;
        internal EntityState runningState;
        readonly List<Override> overrides = new List<Override>();
        SkillDef current;
        EntityStateMachine machine;
        bool started;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill
        {
            get
            {
                if (!_skillFamily) return null;
                var b = characterBody;
                var lo = b && b.master ? b.master.loadout : null;
                if (lo == null) return _skillFamily.defaultSkillDef;
                uint v = lo.bodyLoadoutManager.GetSkillVariant(b.bodyIndex, System.Array.IndexOf(GetComponents<GenericSkill>(), this));
                return v < _skillFamily.variants.Length ? _skillFamily.variants[v].skillDef : _skillFamily.defaultSkillDef;
            }
        }
        public SkillDef skillDef => current ? current : Resolve();
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        /// <summary>
        /// The maximum comes only from the skill's baseMaxStock; in the game, extra stock granted
        /// by items on the body is added to it, which this stub leaves out.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd => skillDef && skillDef.beginSkillCooldownOnSkillEnd;
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval * cooldownScale) : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public EntityStateMachine stateMachine
        {
            get
            {
                var name = skillDef ? skillDef.activationStateMachineName : null;
                if (!machine || machine.customName != name) machine = EntityStateMachine.FindByCustomName(gameObject, name);
                return machine;
            }
        }

        SkillDef Resolve()
        {
            SkillDef best = baseSkill; int pr = -1;
            foreach (var o in overrides) if ((int)o.priority >= pr) { pr = (int)o.priority; best = o.def; }
            return best;
        }

        void Changed()
        {
            var before = current;
            current = Resolve();
            if (current == before) return;
            runningState = null;
            if (current && current.fullRestockOnAssign) stock = maxStock;
            if (stock > maxStock) stock = maxStock;
        }

        void Start() { current = Resolve(); stock = maxStock; started = true; }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (var o in overrides) if (o.source == source && o.def == skillDef && o.priority == priority) return;
            overrides.Add(new Override { source = source, def = skillDef, priority = priority });
            Changed();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.def == skillDef && o.priority == priority);
            Changed();
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!started) Start();
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        bool StateRunning()
        {
            if (runningState == null) return false;
            var m = runningState.outer;
            if (m && (m.state == runningState || m.nextState == runningState)) return true;
            runningState = null;
            return false;
        }

        void FixedUpdate()
        {
            var d = skillDef;
            if (!d || stock >= maxStock || d.rechargeStock <= 0 || StateRunning()) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + d.rechargeStock);
                rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - interval;
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill { public bool enabled; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}
