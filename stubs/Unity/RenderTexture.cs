// Stands in for UnityEngine.RenderTexture, RenderTextureFormat and RenderTextureReadWrite: a render target; nothing is drawn into it.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }
}
