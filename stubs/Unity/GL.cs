// Stands in for UnityEngine.GL: immediate-mode drawing. Clear fills the active render texture; nothing else is drawn (no
// shader runs here).
namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null)
                for (int i = 0; i < RenderTexture.active._pixels.Length; i++) RenderTexture.active._pixels[i] = backgroundColor;
        }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
