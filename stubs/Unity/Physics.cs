// Stands in for UnityEngine.Physics: queries over the active, enabled colliders of the scene on the layers of the mask, each shape
// met by its bounds and the ground by its surface; no body is moved. Gravity is kept.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each query narrows the scene's colliders through Seen. It then either casts against every
    /// one and keeps the nearest hit, or copies matches into the caller's array until it is full
    /// and returns how many it copied.
    /// </summary>
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Casts(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Casts(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Nearest(Casts(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), out hitInfo);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Seen(layerMask, queryTriggerInteraction).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Seen(mask, queryTriggerInteraction).Where(c => Meets(c.bounds, center, halfExtents, orientation)), results);

        // The colliders a query sees: active and enabled, on a layer of the mask, and triggers unless the query ignores them.
        static IEnumerable<Collider> Seen(int layerMask, QueryTriggerInteraction triggers)
            => Engine.Find<Collider>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        static IEnumerable<RaycastHit> Casts(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            foreach (var c in Seen(layerMask, triggers))
                if (c.Cast(origin, direction, radius, maxDistance, out var hit)) yield return hit;
        }

        static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            foreach (var hit in hits)
                if (!any || hit.distance < nearest.distance) { nearest = hit; any = true; }
            return any;
        }

        static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int count = 0;
            foreach (var c in found)
            {
                if (count == results.Length) break;
                results[count++] = c;
            }
            return count;
        }

        // A box turned by orientation meets the bounds when neither lies apart from the other along the other's own axes.
        static bool Meets(Bounds bounds, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var turned = new Bounds(center, Vector3.zero);
            var local = new Bounds(Quaternion.Inverse(orientation) * (bounds.center - center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                turned.Encapsulate(center + orientation * Vector3.Scale(halfExtents, sign));
                local.Encapsulate(Quaternion.Inverse(orientation) * (bounds.center + Vector3.Scale(bounds.extents, sign) - center));
            }
            return !Apart(turned, bounds) && !Apart(local, new Bounds(Vector3.zero, halfExtents * 2f));
        }

        static bool Apart(Bounds a, Bounds b)
        {
            for (int i = 0; i < 3; i++)
                if (a.max[i] < b.min[i] || b.max[i] < a.min[i]) return true;
            return false;
        }
    }
}
