// Stand-in for R2API: prefab clones, the language token table, stat hook arguments, sound banks, network compatibility.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        internal static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        static GameObject holder;

        // A copy kept under an inactive holder (its Awake does not run; copies made from it are
        // active like the original), named nameToSet; with a NetworkIdentity and kept among the
        // network prefabs when registerNetwork.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) { holder = new GameObject("PrefabAPI prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork)
            {
                if (!clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
                networkPrefabs.Add(clone);
            }
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { tokens[key] = value; }
    }

    public static class RecalculateStatsAPI
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";

        public class StatHookEventArgs
        {
            public float moveSpeedReductionMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        // Called by CharacterBody.RecalculateStats after base + level: raises the hook with fresh
        // arguments and applies them to the body's stats.
        public static void ApplyTo(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients != null)
                foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
                {
                    try { h(body, args); }
                    catch (Exception e) { new ManualLogSource("R2API.RecalculateStats").Log(LogLevel.Error, e); }
                }
            body.moveSpeed /= 1f + args.moveSpeedReductionMultAdd;
        }
    }

    public static class SoundAPI
    {
        public const string PluginGUID = "com.bepis.r2api.sound";

        public static class SoundBanks
        {
            public static readonly List<byte[]> Loaded = new List<byte[]>();
            public static uint Add(byte[] bank) { Loaded.Add(bank); return (uint)Loaded.Count; }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}

namespace RoR2
{
    // Reader of the token table LanguageAPI fills.
    public static class Language
    {
        public static string GetString(string token) =>
            token != null && R2API.LanguageAPI.tokens.TryGetValue(token, out var s) ? s : token;
    }
}
