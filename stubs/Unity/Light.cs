// Stands in for UnityEngine.Light, LightType and LightShadows: keeps its settings, lights nothing.
namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
