using System.Linq;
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
        /// Outlines every skinned mesh named meshName under the rig with Limbo's hull builder, each
        /// shell placed beside its source so it follows the same skin group's activation.
        /// </summary>
        public static void Add(GameObject rig, string meshName, float width)
        {
            if (!rig || width <= 0f) return;
            var faces = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name == meshName).ToArray();
            LimboLook.BuildHulls(faces, width, Mat(), meshName + " outline");
        }
    }
}
