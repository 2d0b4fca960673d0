// Stands in for UnityEngine.BoxCollider: keeps its centre and size; its bounds hold the box as it is turned and scaled.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }
}
