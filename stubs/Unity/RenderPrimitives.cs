// Stand-in for Unity's built-in primitives: PrimitiveType and the meshes of the primitive objects (for GameObject.CreatePrimitive).
namespace UnityEngine
{
    /// <summary>
    /// Only Sphere and Capsule exist in this stub; Unity's PrimitiveType also has Cylinder, Cube,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1 }

    internal static class Primitives
    {
        // The primitive object: its mesh on a MeshFilter, a MeshRenderer and the matching collider.
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            // Each object gets its own new material here, whereas Unity's primitives share the one
            // built-in Default-Material.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<CapsuleCollider>();
            return go;
        }

        // A latitude/longitude sphere of radius 0.5; the capsule (height 2, radius 0.5, along Y) splits it at the equator.
        internal static Mesh MeshOf(PrimitiveType type)
        {
            const int seg = 24, rings = 16;
            float half = type == PrimitiveType.Capsule ? 0.5f : 0f;
            int rows = type == PrimitiveType.Capsule ? rings + 2 : rings + 1;
            var v = new Vector3[rows * (seg + 1)]; var n = new Vector3[v.Length]; var uv = new Vector2[v.Length];
            int k = 0;
            for (int r = 0; r < rows; r++)
            {
                int ri = type == PrimitiveType.Capsule && r > rings / 2 ? r - 1 : r;
                float lat = Mathf.PI * ri / rings, y = Mathf.Cos(lat), rad = Mathf.Sin(lat);
                float off = type == PrimitiveType.Capsule ? (r <= rings / 2 ? half : -half) : 0f;
                for (int s = 0; s <= seg; s++, k++)
                {
                    float lon = 2f * Mathf.PI * s / seg;
                    n[k] = new Vector3(rad * Mathf.Cos(lon), y, rad * Mathf.Sin(lon));
                    v[k] = n[k] * 0.5f + new Vector3(0f, off, 0f);
                    uv[k] = new Vector2((float)s / seg, 1f - (float)r / (rows - 1));
                }
            }
            var t = new int[(rows - 1) * seg * 6]; k = 0;
            for (int r = 0; r < rows - 1; r++)
                for (int s = 0; s < seg; s++)
                {
                    int a = r * (seg + 1) + s, b = a + seg + 1;
                    t[k++] = a; t[k++] = a + 1; t[k++] = b; t[k++] = a + 1; t[k++] = b + 1; t[k++] = b;
                }
            var m = new Mesh { name = type.ToString() };
            m.vertices = v; m.normals = n; m.uv = uv; m.triangles = t;
            return m;
        }
    }
}
