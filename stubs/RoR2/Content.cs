// Stand-in for the game's start, content packs and catalogs: runs the providers, fills the catalogs, raises onLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2.ContentManagement;
using RoR2.Skills;
using EntityStates;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public class ContentPackLoadArgs { public float progress; public void ReportProgress(float p) { progress = p; } }
    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }
    public class GetContentPackAsyncArgs : ContentPackLoadArgs { public ContentPack output; }
    public class FinalizeAsyncArgs : ContentPackLoadArgs { }
    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
    public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

    public static class ContentManager
    {
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        internal static List<IContentPackProvider> Collect()
        {
            var l = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => { if (p != null) l.Add(p); });
            return l;
        }
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] a) { if (a != null) foreach (var x in a) if (x != null && !items.Contains(x)) items.Add(x); }
        public int Length => items.Count;
        public T this[int i] => items[i];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        internal void CopyTo(NamedAssetCollection<T> d) { d.items.Clear(); d.items.AddRange(items); }
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            src.bodyPrefabs.CopyTo(dest.bodyPrefabs); src.masterPrefabs.CopyTo(dest.masterPrefabs);
            src.networkedObjectPrefabs.CopyTo(dest.networkedObjectPrefabs); src.survivorDefs.CopyTo(dest.survivorDefs);
            src.skillDefs.CopyTo(dest.skillDefs); src.skillFamilies.CopyTo(dest.skillFamilies);
            src.effectDefs.CopyTo(dest.effectDefs); src.entityStateTypes.CopyTo(dest.entityStateTypes);
        }
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        public static Action onLoad;

        static void Drain(IEnumerator e)
        {
            while (e != null && e.MoveNext()) if (e.Current is IEnumerator inner) Drain(inner);
        }

        // The host calls this once, after the plug-ins loaded.
        public static void StartGame()
        {
            var packs = new List<ContentPack> { Templates.BasePack() };
            var providers = ContentManager.Collect();
            // Each provider step is drained to completion synchronously in this stub, including
            // nested enumerators, while the game runs these coroutines across frames. All
            // providers finish one phase before any provider starts the next.
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Drain(p.GenerateContentPackAsync(args));
                if (args.output.identifier == null) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            var bodies = new List<GameObject>(); var masters = new List<GameObject>(); var net = new List<GameObject>();
            var survivors = new List<SurvivorDef>(); var skills = new List<SkillDef>(); var families = new List<SkillFamily>();
            var effects = new List<EffectDef>(); var states = new List<Type>();
            foreach (var pk in packs)
            {
                bodies.AddRange(pk.bodyPrefabs); masters.AddRange(pk.masterPrefabs); net.AddRange(pk.networkedObjectPrefabs);
                survivors.AddRange(pk.survivorDefs); skills.AddRange(pk.skillDefs); families.AddRange(pk.skillFamilies);
                effects.AddRange(pk.effectDefs); states.AddRange(pk.entityStateTypes);
            }
            BodyCatalog.Set(bodies); MasterCatalog.Set(masters); SurvivorCatalog.Set(survivors);
            SkillCatalog.Set(skills, families); EffectCatalog.Set(effects); EntityStateCatalog.Set(states);
            NetworkPrefabs = net.ToArray();
            onLoad?.Invoke();
        }

        internal static GameObject[] NetworkPrefabs = new GameObject[0];
    }

    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum HullClassification { Human, Golem, BeetleQueen }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        internal static void Set(List<GameObject> l)
        {
            prefabs = l.ToArray();
            // Each body's index is its position in the merged list: the base pack comes first,
            // then each provider in collection order. For example, the third prefab gets BodyIndex
            // 2.
            for (int i = 0; i < prefabs.Length; i++) { var b = prefabs[i].GetComponent<CharacterBody>(); if (b) b.bodyIndex = (BodyIndex)i; }
        }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = Array.IndexOf(prefabs, bodyObject);
            if (i >= 0) return (BodyIndex)i;
            var b = bodyObject.GetComponent<CharacterBody>();
            return b && b.bodyIndex != BodyIndex.None ? b.bodyIndex : FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < prefabs.Length; i++) if (prefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }
        public static GameObject GetBodyPrefab(BodyIndex i) => i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null;
    }

    public static class MasterCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        internal static void Set(List<GameObject> l) { prefabs = l.ToArray(); }
        public static GameObject FindMasterPrefab(string name) { foreach (var p in prefabs) if (p.name == name) return p; return null; }
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];
        internal static void Set(List<SurvivorDef> l) { defs = l.ToArray(); for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i; }
        public static SurvivorIndex FindSurvivorIndex(string cachedName)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].cachedName == cachedName) return (SurvivorIndex)i;
            return SurvivorIndex.None;
        }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) => i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
    }

    public static class EntityStateCatalog
    {
        static readonly List<Type> types = new List<Type>();
        internal static void Set(List<Type> l) { types.Clear(); foreach (var t in l) if (t != null && typeof(EntityState).IsAssignableFrom(t) && !types.Contains(t)) types.Add(t); }
        public static int GetStateIndex(Type t) => types.IndexOf(t);
        public static EntityState InstantiateState(SerializableEntityStateType t)
            => t.stateType != null ? (EntityState)Activator.CreateInstance(t.stateType) : null;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name; public readonly bool isFolder; public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => intVal >= 0 ? 1 << intVal : 0;
        LayerIndex(int i) { intVal = i; }
        /// <summary>
        /// These layer numbers are fixed in this stub, whereas the game resolves its layer indices
        /// from layer names.
        /// </summary>
        public static readonly LayerIndex defaultLayer = new LayerIndex(0), debris = new LayerIndex(10), world = new LayerIndex(11),
            body = new LayerIndex(12), entityPrecise = new LayerIndex(13), projectile = new LayerIndex(14), postProcess = new LayerIndex(20);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public float fixedTime { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public Navigation.NodeGraph groundNodes;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public static class Util
    {
        /// <summary>
        /// The master argument is ignored in this stub. The game applies that master's luck to the
        /// roll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null)
            => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
        public static bool HasEffectiveAuthority(GameObject go)
        {
            if (!go) return false;
            if (!UnityEngine.Networking.NetworkServer.active && !UnityEngine.Networking.NetworkClient.active) return true;
            var nb = go.GetComponent<UnityEngine.Networking.NetworkBehaviour>();
            return !nb || nb.hasAuthority;
        }
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    public class BuffDef : ScriptableObject { public bool canStack; public bool isDebuff; }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50", false), Entangle = Make("bdEntangle", false);
            static BuffDef Make(string n, bool stack) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = n; b.canStack = stack; b.isDebuff = true; return b; }
        }
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public struct Node { public Vector3 position; }
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int i) { nodeIndex = i; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && n.nodeIndex == nodeIndex;
            public override int GetHashCode() => nodeIndex;
        }
        public Node[] nodes = new Node[0];
        /// <summary>
        /// The hull is ignored in this stub, so every node is a candidate. The game only considers
        /// nodes that the given hull may use. Because the comparison is &lt;=, a later node at
        /// equal distance replaces an earlier one.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1; float bd = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++) { float d = (nodes[i].position - position).sqrMagnitude; if (d <= bd) { bd = d; best = i; } }
            return new NodeIndex(best);
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject { }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject { }
}

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour { }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
}
