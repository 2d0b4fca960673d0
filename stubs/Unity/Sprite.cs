// Stands in for UnityEngine.Sprite: a rectangle of a texture, drawn as one quad around its pivot.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };

        /// <summary>
        /// Always one four-corner quad; Unity's default tight mesh from Sprite.Create can have more
        /// vertices, following the opaque pixels.
        /// </summary>
        public Vector2[] vertices
        {
            get
            {
                Vector2 lo = -pivot / pixelsPerUnit, hi = (rect.size - pivot) / pixelsPerUnit;
                return new[] { new Vector2(lo.x, lo.y), new Vector2(lo.x, hi.y), new Vector2(hi.x, hi.y), new Vector2(hi.x, lo.y) };
            }
        }

        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f, h = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[]
                {
                    new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h),
                    new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h)
                };
            }
        }

        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
    }
}
