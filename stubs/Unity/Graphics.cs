// Stands in for UnityEngine.Graphics: Blit copies a texture's pixels into a render texture, stretched to its size.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = source._pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }
}
