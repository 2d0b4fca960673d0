// Stands in for UnityEngine.LODGroup and LOD: keeps its levels of detail, each with its renderers.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }
}
