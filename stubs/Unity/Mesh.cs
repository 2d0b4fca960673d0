// Stands in for UnityEngine.Mesh: keeps its bounds and vertex count.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int vertexCount { get; set; }
    }
}
