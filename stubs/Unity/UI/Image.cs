// Stands in for UnityEngine.UI.Image: keeps its sprite, colour and fill settings.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity also has Sliced and Tiled types.
        /// </summary>
        public enum Type { Simple, Filled }
        public enum FillMethod { Horizontal, Radial360 }
        public enum OriginHorizontal { Left }
        public enum Origin360 { Top }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
    }
}
