// Stands in for UnityEngine.MeshFilter: keeps its mesh.
namespace UnityEngine
{
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
}
