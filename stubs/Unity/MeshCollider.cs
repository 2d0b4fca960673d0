// Stands in for UnityEngine.MeshCollider: a shape of a mesh. The only one here is the ground, whose surface a component beside it
// gives (the game's heightmap); a ray meets it where it passes from above the surface to below it.
namespace UnityEngine
{
    // A surface of heights over a piece of ground.
    internal interface IGround
    {
        Bounds Bounds { get; }
        // The surface's height under a point, false off the ground.
        bool HeightUnder(Vector3 point, out float height);
    }

    public class MeshCollider : Collider
    {
        const float Step = 0.1f;

        IGround Ground => GetComponent<IGround>();

        public override Bounds bounds => Ground?.Bounds ?? base.bounds;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            IGround ground = Ground;
            if (ground == null) return base.Cast(origin, direction, radius, maxDistance, out hit);
            Bounds box = ground.Bounds;
            box.extents += Vector3.one * (radius + Step);
            if (!Enter(box, origin, direction, maxDistance, out float near, out float far, out _)) return false;
            // Stepped along the ray, then the step where it went from above the surface to under it halved down to the crossing.
            bool Above(float t) => ground.HeightUnder(origin + direction * t, out float h) && origin.y + direction.y * t - radius > h;
            bool Under(float t) => ground.HeightUnder(origin + direction * t, out float h) && origin.y + direction.y * t - radius <= h;
            bool wasAbove = Above(near);
            for (float last = near, t; last < far; last = t)
            {
                t = Mathf.Min(last + Step, far);
                if (wasAbove && Under(t))
                {
                    for (int i = 0; i < 16; i++)
                    {
                        float mid = (last + t) * 0.5f;
                        if (Under(mid)) t = mid; else last = mid;
                    }
                    Vector3 at = origin + direction * t;
                    ground.HeightUnder(at, out float y);
                    float east = ground.HeightUnder(at + Vector3.right, out float e) ? e : y;
                    float north = ground.HeightUnder(at + Vector3.forward, out float n) ? n : y;
                    hit = new RaycastHit
                    {
                        distance = t, point = new Vector3(at.x, y, at.z), collider = this,
                        normal = new Vector3(y - east, 1f, y - north).normalized
                    };
                    return true;
                }
                wasAbove = Above(t);
            }
            return false;
        }
    }
}
