// Stands in for UnityEngine.RenderTexture, RenderTextureFormat and RenderTextureReadWrite: a render target that keeps its
// pixels (GL.Clear fills the active one, Graphics.Blit copies into one, Texture2D.ReadPixels reads it).
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height, _pixels = new Color[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }
}
