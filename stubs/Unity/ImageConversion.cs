// Stands in for UnityEngine.ImageConversion and UnityEngine.Experimental.Rendering.GraphicsFormat: there is no image encoder here, so encoding yields no bytes.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeArrayToJPG(System.Array array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
            => new byte[0];
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm }
}
