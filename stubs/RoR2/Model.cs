// Stand-in for the game's model side: model locator, character model, child locator, skins, item display rules, model panel.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform, modelParentTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;

        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }

        /// <summary>
        /// Only puts each renderer's default material back each frame; overlays, item displays,
        /// visibility and shadow mode are not handled in this stub, unlike the game's
        /// CharacterModel, which also draws overlays and item displays.
        /// </summary>
        void LateUpdate()
        {
            if (baseRendererInfos == null) return;
            foreach (var i in baseRendererInfos)
                if (i.renderer && i.defaultMaterial && i.renderer.sharedMaterial != i.defaultMaterial) i.renderer.sharedMaterial = i.defaultMaterial;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
    }

    public struct ItemDisplayRule { public string childName; }
    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0], runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public float minDistance = 1.5f, maxDistance = 10f;
        public Quaternion modelRotation = Quaternion.identity;
    }

    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }

        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        /// <summary>
        /// Projectile ghost and minion skin replacements are empty structs that Apply never reads,
        /// so those parts of a skin do nothing here, unlike the game, where a skin can also change
        /// projectile ghosts and the skins of minions.
        /// </summary>
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        // Finds, under the model being skinned, the object at the same path that t has under rootObject.
        Transform Map(Transform t, Transform model)
        {
            if (!t || !rootObject || rootObject.transform == model) return t;
            var path = new List<string>();
            for (var p = t; p && p != rootObject.transform; p = p.parent) path.Insert(0, p.name);
            var cur = model;
            foreach (var n in path)
            {
                Transform next = null;
                for (int i = 0; i < cur.childCount && !next; i++) if (cur.GetChild(i).name == n) next = cur.GetChild(i);
                if (!next) return null;
                cur = next;
            }
            return cur;
        }

        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            var model = modelObject.transform;
            if (baseSkins != null) foreach (var s in baseSkins) if (s) s.Apply(modelObject);
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var ri in rendererInfos ?? new CharacterModel.RendererInfo[0])
            {
                var t = Map(ri.renderer ? ri.renderer.transform : null, model);
                var r = t ? t.GetComponent<Renderer>() : null;
                if (!r) continue;
                var copy = ri; copy.renderer = r;
                if (ri.defaultMaterial) r.sharedMaterial = ri.defaultMaterial;
                infos.Add(copy);
            }
            var cm = modelObject.GetComponent<CharacterModel>();
            if (cm && infos.Count > 0) cm.baseRendererInfos = infos.ToArray();
            foreach (var a in gameObjectActivations ?? new GameObjectActivation[0])
            {
                var t = Map(a.gameObject ? a.gameObject.transform : null, model);
                if (t) t.gameObject.SetActive(a.shouldActivate);
            }
            foreach (var m in meshReplacements ?? new MeshReplacement[0])
            {
                var t = Map(m.renderer ? m.renderer.transform : null, model);
                if (!t) continue;
                var smr = t.GetComponent<SkinnedMeshRenderer>();
                if (smr) smr.sharedMesh = m.mesh;
                else { var mf = t.GetComponent<MeshFilter>(); if (mf) mf.sharedMesh = m.mesh; }
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        void Start() { if (currentSkinIndex < 0 && skins != null && skins.Length > 0) ApplySkin(0); }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
