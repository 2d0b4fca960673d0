// Stands in for UnityEngine.Texture2D and TextureFormat: a texture that keeps its pixels and reads them from the active
// render texture (image files are ImageConversion's, in its own module).
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        static Texture2D _white, _black;

        /// <summary>
        /// Ignores textureFormat and mipChain, so no mipmaps exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture => _white ?? (_white = Filled(Color.white, "UnityWhite"));
        public static Texture2D blackTexture => _black ?? (_black = Filled(Color.black, "UnityBlack"));
        static Texture2D Filled(Color color, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = color;
            return t;
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }
        public void SetPixels32(Color32[] colors)
        {
            _pixels = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++) _pixels[i] = colors[i];
        }
        /// <summary>
        /// Empty; Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    _pixels[(destY + y) * width + destX + x] = from._pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        public byte[] GetRawTextureData()
        {
            var bytes = new byte[_pixels.Length * 4];
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = _pixels[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return bytes;
        }

        public void LoadRawTextureData(byte[] data)
        {
            // Copies as many whole pixels as data holds; Unity throws when data is too short.
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
    }
}
