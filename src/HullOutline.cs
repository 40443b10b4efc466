using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Inverted-hull outline: a sibling SkinnedMeshRenderer on the same bones, its mesh pushed out
    /// along the normals by the width and drawn with a dark material that culls front faces, so only
    /// the rim past the mesh's silhouette shows.
    /// </summary>
    public static class HullOutline
    {
        public static float FaceWidth = 0.005f;           // model units (metres) on the face mesh
        public static Color Ink = new Color(0.03f, 0.025f, 0.03f);
        static Material ink;
        // Inflated copies, shared by every rig instance of one source mesh and width.
        static readonly Dictionary<(Mesh, float), Mesh> hulls = new Dictionary<(Mesh, float), Mesh>();

        static Material Mat()
        {
            if (ink) return ink;
            ink = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            ink.name = "RMadaraOutline";
            ink.color = Ink;
            if (ink.HasProperty("_Cull")) ink.SetInt("_Cull", (int)CullMode.Front);
            if (ink.HasProperty("_SpecularStrength")) ink.SetFloat("_SpecularStrength", 0f);
            return ink;
        }

        /// <summary>
        /// Outlines every skinned mesh named meshName under the rig, each shell placed beside its
        /// source so it follows the same skin group's activation.
        /// </summary>
        public static void Add(GameObject rig, string meshName, float width)
        {
            if (!rig || width <= 0f) return;
            foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name != meshName || !smr.sharedMesh) continue;
                Mesh mesh;
                if (!hulls.TryGetValue((smr.sharedMesh, width), out mesh) || !mesh)
                {
                    mesh = LimboLook.Inflate(smr.sharedMesh, width);
                    mesh.name = smr.sharedMesh.name + "_outline";
                    hulls[(smr.sharedMesh, width)] = mesh;
                }
                var go = new GameObject(meshName + " outline");
                go.transform.SetParent(smr.transform.parent, false);
                go.transform.localPosition = smr.transform.localPosition;
                go.transform.localRotation = smr.transform.localRotation;
                go.transform.localScale = smr.transform.localScale;
                var h = go.AddComponent<SkinnedMeshRenderer>();
                h.sharedMesh = mesh;
                h.bones = smr.bones;
                h.rootBone = smr.rootBone;
                h.localBounds = smr.localBounds;
                h.updateWhenOffscreen = true;
                var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = Mat();
                h.sharedMaterials = mats;
                h.shadowCastingMode = ShadowCastingMode.Off;
                h.receiveShadows = false;
            }
        }
    }
}
