// Stands in for UnityEngine.Collider: a shape that keeps its flags; the base shape is a point at its position, and a query finds a
// shape by its bounds (an axis-aligned box).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // The box of this local centre and size, turned and scaled with the transform, as an axis-aligned box around it.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                    new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f))));
            return box;
        }

        // Where a sphere of this radius (0 for a ray), moved from origin along direction (a unit vector), first touches the shape
        // within maxDistance: its bounds grown by the radius. A cast that starts inside them meets nothing.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds box = bounds;
            box.extents += Vector3.one * radius;
            if (!Enter(box, origin, direction, maxDistance, out float near, out _, out int axis) || axis < 0) return false;
            var normal = Vector3.zero;
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { distance = near, point = origin + direction * near - normal * radius, normal = normal, collider = this };
            return true;
        }

        // The distances within maxDistance at which a ray enters and leaves the box, and the axis of the face it enters by (-1 when it
        // starts inside).
        internal static bool Enter(Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out float near, out float far, out int axis)
        {
            near = 0f;
            far = maxDistance;
            axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(direction[i]) < 1E-06f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i]) return false;
                    continue;
                }
                float t1 = (box.min[i] - origin[i]) / direction[i], t2 = (box.max[i] - origin[i]) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }
    }
}
