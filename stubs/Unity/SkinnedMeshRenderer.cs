// Stands in for UnityEngine.SkinnedMeshRenderer: a renderer of a skinned mesh.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer { }
}
