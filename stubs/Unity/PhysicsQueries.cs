// Stand-in for Unity's Physics queries: rays and overlaps computed against the live colliders' shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point, normal, barycentricCoordinate;
        public float distance;
        public int triangleIndex;
        public Collider collider => col;
        public Transform transform => col ? col.transform : null;
        public Rigidbody rigidbody => col ? col.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        // No contacts are simulated here, so there is nothing for an ignored pair to change.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        // Live, enabled colliders of an active GameObject on a layer of the mask, honouring triggers.
        static IEnumerable<(Collider c, Shape s)> Candidates(int mask, QueryTriggerInteraction q)
        {
            Collider.all.RemoveAll(c => !c);
            foreach (var c in Collider.all.ToArray())
            {
                if (!c || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal counts as hitting triggers here, which matches Unity only while
                // Physics.queriesHitTriggers stays at its default of true.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                // Shapes come from the colliders' current transforms on each query, so a move made
                // this frame counts at once, while Unity with autoSyncTransforms off, its default,
                // queries positions as of the last physics sync.
                var s = c.WorldShape();
                if (s.valid) yield return (c, s);
            }
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var (c, s) in Candidates(mask, q))
                if (s.Ray(origin, d, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { col = c, point = origin + d * t, normal = n, distance = t, triangleIndex = -1 });
            // Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc give ordered
            // results and a short array keeps the nearest ones, while Unity returns them in no set
            // order.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        static List<Collider> Overlap(Func<Shape, bool> touches, int mask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Candidates(mask, q)) if (touches(s)) found.Add(c);
            return found;
        }
        static Func<Shape, bool> Sphere(Vector3 p, float r) => s => (s.Closest(p) - p).sqrMagnitude <= r * r;
        static Func<Shape, bool> Capsule(Vector3 p0, Vector3 p1, float r) => s => s.SegmentDistance(p0, p1) <= r;
        static Func<Shape, bool> Box(Vector3 c, Vector3 half, Quaternion rot)
        {
            var qb = Shape.Box(c, rot, Collider.Abs(half));
            return s => s.box ? Shape.BoxesOverlap(qb, s) : qb.SegmentDistance(s.a, s.b) <= s.r;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Sphere(position, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
    }
}
