// Stand-in for Unity's renderers, MeshFilter, Light, Camera, RenderSettings and Graphics: they keep their values; bounds and skinning are computed.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum SkinQuality { Bone4 = 4 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        [System.NonSerialized] bool instanced;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; } }

        // The first read gives this renderer its own copies, as in the host.
        public Material material
        {
            get
            {
                if (!instanced && mats.Length > 0)
                {
                    mats = (Material[])mats.Clone();
                    for (int i = 0; i < mats.Length; i++) if (mats[i]) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock p) { block.values.Clear(); foreach (var kv in p.values) block.values[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock p) { p.values.Clear(); foreach (var kv in block.values) p.values[kv.Key] = kv.Value; }

        [SerializeField] bool hasLocalBounds;
        [SerializeField] Bounds local;
        internal virtual Bounds MeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;

        public Bounds localBounds
        {
            get => hasLocalBounds ? local : MeshBounds;
            set { local = value; hasLocalBounds = true; }
        }

        // World-space box around the renderer's local bounds.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var m = BoundsSpace.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var wb = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return wb;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds
        {
            get { var mf = GetComponent<MeshFilter>(); return mf && mf.sharedMesh ? mf.sharedMesh.bounds : base.MeshBounds; }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        internal override Bounds MeshBounds => sharedMesh ? sharedMesh.bounds : base.MeshBounds;
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;

        // Linear blend skinning of the shared mesh in the current bone pose, into this renderer's space.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            var src = sharedMesh;
            if (!src) { mesh.vertices = new Vector3[0]; return; }
            var v = src.vertices; var n = src.normals; var bw = src.boneWeights; var bp = src.bindposes;
            var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                skin[i] = bones[i] && i < bp.Length ? toLocal * bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
            if (bw.Length == v.Length && skin.Length > 0)
                for (int i = 0; i < v.Length; i++)
                {
                    var w = bw[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    void Add(int b, float wt)
                    {
                        if (wt == 0f || b < 0 || b >= skin.Length) return;
                        p += skin[b].MultiplyPoint3x4(v[i]) * wt;
                        if (n.Length == v.Length) q += skin[b].MultiplyVector(n[i]) * wt;
                    }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    v[i] = p;
                    if (n.Length == v.Length) n[i] = q.normalized;
                }
            mesh.vertices = v; mesh.normals = n; mesh.uv = src.uv; mesh.colors = src.colors;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetSubMesh(s), s);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView = 60f;
        public float farClipPlane = 1000f;

        public Camera() { lock (all) all.Add(this); }

        // The first live, enabled, active camera tagged "MainCamera"; failing that, the first such camera made.
        public static Camera main
        {
            get
            {
                lock (all)
                {
                    all.RemoveAll(c => !c);
                    Camera first = null;
                    foreach (var c in all)
                        if (c.enabled && c.gameObject && c.gameObject.activeInHierarchy)
                        {
                            if (c.gameObject.tag == "MainCamera") return c;
                            if (!first) first = c;
                        }
                    return first;
                }
            }
        }
    }

    public static class RenderSettings
    {
        public static float ambientIntensity = 1f;
        public static Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }
}
