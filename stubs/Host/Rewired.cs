// Stand-in for Rewired's keyboard maps: element maps per action, element identifiers from a fixed table by key.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum Pole { Positive, Negative }
    public enum ControllerElementType { Axis, Button }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    [Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }

    // Same numbers as the engine's KeyCode for the keyboard keys.
    public enum KeyboardKeyCode
    {
        /// <summary>
        /// Only some keys exist here, while Rewired's enum names the whole keyboard, so ForKey
        /// finds no element, and returns null, for any other key code cast in.
        /// </summary>
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    // Fields are plain values, so a map whose shown key and element disagree can be made.
    public class ActionElementMap
    {
        static int nextId;
        static readonly KeyboardKeyCode[] elements = (KeyboardKeyCode[])Enum.GetValues(typeof(KeyboardKeyCode));

        public int id, actionId, elementIdentifierId;
        public string elementIdentifierName;
        public KeyboardKeyCode keyboardKeyCode;
        public ModifierKey modifierKey1, modifierKey2, modifierKey3;
        public Pole axisContribution;
        public ControllerElementType elementType;

        // A button map of the key's element (its place in the fixed key table, from 1); null for a non-keyboard key.
        internal static ActionElementMap ForKey(int actionId, Pole pole, KeyboardKeyCode key, ModifierKeyFlags mods)
        {
            int element = Array.IndexOf(elements, key);
            if (element <= 0) return null;
            var m = new ActionElementMap
            {
                id = ++nextId, actionId = actionId, elementIdentifierId = element, elementIdentifierName = key.ToString(),
                keyboardKeyCode = key, axisContribution = pole, elementType = ControllerElementType.Button,
            };
            var found = new List<ModifierKey>();
            foreach (var (flag, k) in new[] { (ModifierKeyFlags.Control, ModifierKey.Control), (ModifierKeyFlags.Alt, ModifierKey.Alt),
                (ModifierKeyFlags.Shift, ModifierKey.Shift), (ModifierKeyFlags.Command, ModifierKey.Command) })
                if ((mods & flag) != 0) found.Add(k);
            if (found.Count > 0) m.modifierKey1 = found[0];
            if (found.Count > 1) m.modifierKey2 = found[1];
            if (found.Count > 2) m.modifierKey3 = found[2];
            return m;
        }

        internal ActionElementMap Copy() => (ActionElementMap)MemberwiseClone();
    }

    public class KeyboardMap
    {
        readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public KeyboardMap() { }
        public KeyboardMap(KeyboardMap source) { foreach (var m in source.maps) maps.Add(m.Copy()); }

        public IEnumerable<ActionElementMap> AllMaps => maps;

        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            var m = ActionElementMap.ForKey(actionId, axisContribution, (KeyboardKeyCode)keyCode, modifierKeyFlags);
            if (m == null) return false;
            maps.Add(m);
            return true;
        }

        public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;

        public void DeleteElementMapsWithAction(int actionId) { maps.RemoveAll(m => m.actionId == actionId); }
    }
}
