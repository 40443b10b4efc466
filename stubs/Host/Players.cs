// Stand-in for the game's players: local users and their profiles (keyboard map, loadout), network users, the lobby controller, binding display events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ExtraSkillSlots;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile
    {
        public string fileName, name;
        public KeyboardMap keyboardMap = DefaultKeyboardMap();
        public readonly Loadout loadout = new Loadout();
        public bool saveRequestPending;

        public void RequestEventualSave() { saveRequestPending = true; }

        // A new profile gets the default keys of the extra skill actions.
        static KeyboardMap DefaultKeyboardMap()
        {
            var map = new KeyboardMap();
            foreach (var a in new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill })
                map.CreateElementMap(a.ActionId, Pole.Positive, (KeyCode)a.DefaultKeyboardMap.keyboardKeyCode, ModifierKeyFlags.None);
            return map;
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout target) { bodyLoadoutManager.CopyTo(target.bodyLoadoutManager); }

        public class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) =>
                variants.TryGetValue((bodyIndex, skillSlot), out var v) ? v : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) { variants[(bodyIndex, skillSlot)] = skillVariant; }
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { skins[bodyIndex] = skinIndex; }
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var s) ? s : 0u;
            internal void CopyTo(BodyLoadoutManager t)
            {
                t.variants.Clear(); t.skins.Clear();
                foreach (var kv in variants) t.variants[kv.Key] = kv.Value;
                foreach (var kv in skins) t.skins[kv.Key] = kv.Value;
            }
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;

        // Runs the On hook chain around pushing the profile's bindings to the input player (nothing to push here).
        public void ApplyUserProfileBindingsToRewiredPlayer() =>
            global::On.RoR2.LocalUser.RunApplyUserProfileBindingsToRewiredPlayer(this, self => { });
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        // Host side: signs a user in with this profile (a local network user joins the host's game)
        // and applies the profile's bindings, as sign-in does.
        public static LocalUser AddUser(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile };
            users.Add(user);
            var go = new GameObject("NetworkUser " + profile.fileName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The network user here is a plain local object made at once on sign-in, not one the
            // server spawns for the player's connection as in the game.
            user.currentNetworkUser = go.AddComponent<NetworkUser>();
            user.currentNetworkUser.localUser = user;
            user.ApplyUserProfileBindingsToRewiredPlayer();
            return user;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        public LocalUser localUser;
        public BodyIndex bodyIndexPreference = (BodyIndex)(-1);
        /// <summary>
        /// This hides NetworkBehaviour's own property and is true for any user with a LocalUser
        /// set, unlike Unity's networking, where it tells whether the object is the local
        /// connection's player object.
        /// </summary>
        public bool isLocalPlayer => localUser != null;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    // The character-select screen exists while one is enabled.
    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
    }
}
