// Stands in for UnityEngine.Texture, FilterMode and TextureWrapMode: a texture with a size, sampling settings and its pixels
// (rows bottom first).
namespace UnityEngine
{
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        internal Color[] _pixels = new Color[0];
    }
}
