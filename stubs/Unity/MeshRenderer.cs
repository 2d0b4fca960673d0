// Stands in for UnityEngine.MeshRenderer: a renderer of a mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer { }
}
