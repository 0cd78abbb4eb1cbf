// Stand-in for UnityEngine's physics queries (PhysicsModule): a small world of box colliders (world AABBs)
// answering raycasts, sphere casts and sphere/box overlaps with layer masks and trigger handling.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        private static readonly List<Collider> s_all = new List<Collider>();

        public Collider()
        {
            s_all.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // World-space axis-aligned bounds; a plain Collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        internal bool InWorld => !m_destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal static List<Collider> Snapshot()
        {
            s_all.RemoveAll(c => c.m_destroyed);
            return new List<Collider>(s_all);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        // The box's eight local corners taken through the transform, enclosed in an AABB.
        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 h = size * 0.5f;
                Vector3 min = Vector3.positiveInfinity;
                Vector3 max = Vector3.negativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    Vector3 w = t != null ? t.TransformPoint(corner) : corner;
                    min = Vector3.Min(min, w);
                    max = Vector3.Max(max, w);
                }
                var b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
        }
    }

    public struct RaycastHit
    {
        internal Collider m_collider;

        public Collider collider => m_collider;

        public float distance { get; set; }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(CastAll(origin, Math.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The sphere is tested against each collider's AABB, not against its true shape as in
            // Unity, so a rotated box overlaps anywhere in its enclosing box.
            return Fill(OverlapAll(b => b.SqrDistance(position) <= radius * radius, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The oriented query box is widened to its own AABB and tested against collider AABBs,
            // so both boxes count over their axis-aligned hulls, unlike Unity, which tests the
            // rotated shapes.
            Bounds query = OrientedBoxBounds(center, halfExtents, orientation);
            return Fill(OverlapAll(b => b.Intersects(query), mask, queryTriggerInteraction), results);
        }

        private static Bounds OrientedBoxBounds(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y,
                    (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                Vector3 w = center + orientation * c;
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.InWorld)
            {
                return false;
            }
            int layer = c.gameObject.layer;
            if (layer < 0 || layer > 31 || (layerMask & (1 << layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            }
            return true;
        }

        private static List<Collider> OverlapAll(Func<Bounds, bool> test, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Collider.Snapshot())
            {
                if (Accepts(c, layerMask, q) && test(c.bounds))
                {
                    found.Add(c);
                }
            }
            return found;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in hits)
            {
                if (!any || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        // Every accepted collider the ray (or a sphere of the given radius swept along it) reaches within
        // maxDistance, in registry order. Colliders the cast starts inside are not reported, as in Unity.
        private static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f || maxDistance < 0f || float.IsNaN(maxDistance))
            {
                return hits;
            }
            foreach (Collider c in Collider.Snapshot())
            {
                if (!Accepts(c, layerMask, q))
                {
                    continue;
                }
                // Every collider is tested by its world AABB, so a rotated BoxCollider is hit
                // anywhere in its enclosing axis-aligned box, unlike Unity, which tests the
                // oriented box itself.
                Bounds b = c.bounds;
                if (radius > 0f)
                {
                    // Growing the AABB by the radius on every side leaves square corners and
                    // edges. A sphere cast here can therefore hit near a box corner where Unity's
                    // swept sphere, whose shape rounds them, would pass by.
                    b.Expand(radius * 2f);
                }
                if (RayBox(origin, dir, b, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    Vector3 p = origin + dir * t;
                    hits.Add(new RaycastHit
                    {
                        m_collider = c,
                        distance = t,
                        normal = normal,
                        point = p - normal * radius
                    });
                }
            }
            return hits;
        }

        // Slab test. False when the origin is strictly inside the box or the ray misses it.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float tHit, out Vector3 normal)
        {
            tHit = 0f;
            normal = Vector3.zero;
            Vector3 min = b.min;
            Vector3 max = b.max;
            bool inside = o.x > min.x && o.x < max.x && o.y > min.y && o.y < max.y && o.z > min.z && o.z < max.z;
            if (inside)
            {
                return false;
            }
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = min[i], hi = max[i];
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - oi) / di;
                float t2 = (hi - oi) / di;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                }
                if (t2 < tMax)
                {
                    tMax = t2;
                }
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (axis < 0 || tMax < 0f || tMin < 0f)
            {
                return false;
            }
            tHit = tMin;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = n;
            return true;
        }
    }
}
