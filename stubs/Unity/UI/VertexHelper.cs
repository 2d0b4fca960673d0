// Stands in for UnityEngine.UI.VertexHelper and UIVertex: collects the vertices and triangles a graphic builds.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> _vertices = new List<UIVertex>();
        readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;
        public void Clear() { _vertices.Clear(); _indices.Clear(); }
        public void AddVert(UIVertex v) => _vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
    }
}

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        /// <summary>
        /// Sets only the white colour; Unity's simpleVert also fills normal and tangent.
        /// </summary>
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
