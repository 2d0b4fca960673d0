// Stands in for UnityEngine.LineRenderer and LineTextureMode: a renderer that keeps its points, widths and colours.
namespace UnityEngine
{
    public enum LineTextureMode { Stretch }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[value]; System.Array.Copy(_positions, p, System.Math.Min(value, _positions.Length)); _positions = p; }
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; }
    }
}
