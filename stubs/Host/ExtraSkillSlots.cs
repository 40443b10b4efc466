// Stand-in for the ExtraSkillSlots plug-in: extra skill locator and input bank, their action ids and default keys, and their activation in the main state.
using EntityStates;
using Rewired;
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond;

        void Awake() { if (!GetComponent<ExtraInputBankTest>()) gameObject.AddComponent<ExtraInputBankTest>(); }
    }

    // The host pushes these buttons as it pushes the input bank's.
    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2;
    }

    public sealed class RewiredAction
    {
        public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, KeyboardKeyCode.Alpha1);
        public static readonly RewiredAction SecondExtraSkill = new RewiredAction(101, KeyboardKeyCode.Alpha2);

        public int ActionId { get; }
        public ActionElementMap DefaultKeyboardMap { get; }

        RewiredAction(int id, KeyboardKeyCode key)
        {
            ActionId = id;
            DefaultKeyboardMap = ActionElementMap.ForKey(id, Pole.Positive, key, ModifierKeyFlags.None);
        }
    }

    public static class ExtraInputs
    {
        // Called by GenericCharacterMain at the end of its input handling (authority): a held
        // extra button runs its extra skill, a fresh press when the skill must be pressed.
        public static void Perform(GenericCharacterMain main)
        {
            var go = main.outer ? main.outer.gameObject : null;
            var slots = go ? go.GetComponent<ExtraSkillLocator>() : null;
            if (!slots) return;
            var bank = go.GetComponent<ExtraInputBankTest>() ?? go.AddComponent<ExtraInputBankTest>();
            GenericCharacterMain.Handle(slots.extraFirst, bank.extraSkill1);
            GenericCharacterMain.Handle(slots.extraSecond, bank.extraSkill2);
        }
    }
}
