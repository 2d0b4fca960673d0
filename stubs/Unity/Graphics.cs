// Stands in for UnityEngine.Graphics: GPU copies, which copy nothing here.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }
}
