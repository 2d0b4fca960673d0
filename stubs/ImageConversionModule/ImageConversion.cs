// Stands in for UnityEngine.ImageConversion: PNG and JPEG files decoded into and encoded from a texture's pixels (or raw
// RGBA32 bytes) through SkiaSharp. A texture's rows run bottom first, an image file's top first.
using SkiaSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            var info = new SKImageInfo(1, 1, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using (var codec = SKCodec.Create(new SKMemoryStream(data)))
            {
                if (codec == null) return false;
                info = info.WithSize(codec.Info.Width, codec.Info.Height);
                using (var bitmap = SKBitmap.Decode(codec, info))
                {
                    if (bitmap == null) return false;
                    byte[] bytes = Flip(bitmap.Bytes, info.Width, info.Height);
                    var pixels = new Color32[info.Width * info.Height];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
                    tex.width = info.Width;
                    tex.height = info.Height;
                    tex.SetPixels32(pixels);
                    return true;
                }
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex.GetRawTextureData(), tex.width, tex.height, SKEncodedImageFormat.Png, 100);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex.GetRawTextureData(), tex.width, tex.height, SKEncodedImageFormat.Jpeg, quality);

        /// <summary>
        /// The format and rowBytes arguments are ignored in this stub, and the array is always read
        /// as RGBA32 bytes with packed rows, unlike Unity, which reads the pixels by the given
        /// graphics format and row stride.
        /// </summary>
        public static byte[] EncodeArrayToJPG(System.Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
            => Encode((byte[])array, (int)width, (int)height, SKEncodedImageFormat.Jpeg, quality);

        static byte[] Encode(byte[] rgba, int width, int height, SKEncodedImageFormat format, int quality)
        {
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using (var image = SKImage.FromPixelCopy(info, Flip(rgba, width, height)))
            using (var data = image.Encode(format, quality))
                return data.ToArray();
        }

        // The rows in the other order, four bytes a pixel.
        static byte[] Flip(byte[] rgba, int width, int height)
        {
            var flipped = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                System.Array.Copy(rgba, y * width * 4, flipped, (height - 1 - y) * width * 4, width * 4);
            return flipped;
        }
    }
}
