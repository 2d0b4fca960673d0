/*
 * Makes recoloured copies of item icons and model textures. It either draws or blits the source
 * into a temporary render target or reads the pixels back into a flat float RGBA array. A
 * caller-supplied callback then edits that array in place, given its width and height, and a new
 * sprite or texture is built from the result. Sprites go through ReadSprite and MakeSprite, which
 * Apply and Recolor use; renderer textures go through ReadTexture and MakeTexture, which
 * RecolorModel and RecolorTexture use. SpritePng reuses the sprite read to produce PNG bytes.
 * Failures log a warning and yield null, so callers keep the original asset.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUAVETO
{
    // Recoloured copies of the staff icons and of model textures.
    internal static class StaffIcons
    {
        /// <summary>
        /// Swaps an item's icon for a recoloured copy, touching the item only when the copy was
        /// built.
        /// </summary>
        internal static void Apply(ItemDrop drop, System.Action<float[], int, int> recolor, string label)
        {
            // Only the first icon is used, and a missing item, icon array, first icon or callback
            // ends the call quietly.
            if (drop?.m_itemData?.m_shared?.m_icons is not { Length: > 0 } icons
                || icons[0] == null || recolor == null)
            {
                return;
            }
            // A Null device means there is no GPU to render the sprite into, so nothing can be
            // read back.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }
            Sprite sprite = Recolor(icons[0], recolor, label);
            if (sprite != null)
            {
                // The whole array is replaced by a one-element array, so any icons after the first
                // are dropped.
                drop.m_itemData.m_shared.m_icons = new[] { sprite };
            }
        }

        /// <summary>
        /// Returns null on any failure, including an exception thrown by the callback, so the
        /// caller keeps the vanilla sprite.
        /// </summary>
        internal static Sprite Recolor(Sprite source, System.Action<float[], int, int> recolor, string label)
        {
            try
            {
                // Sizes come from the sprite's rect, not its texture, so a sprite packed in an
                // atlas yields only its own region.
                int width = Mathf.RoundToInt(source.rect.width);
                int height = Mathf.RoundToInt(source.rect.height);
                float[] pixels = ReadSprite(source, width, height);
                if (pixels == null)
                {
                    return null;
                }
                recolor(pixels, width, height);
                return MakeSprite(pixels, width, height, source.pixelsPerUnit, "quaveto_icon_" + label);
            }
            catch (System.Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: kept the vanilla sprite for {label}: {ex.Message}");
                return null;
            }
        }

        // A recoloured copy of a texture, for a model's main texture.
        internal static Texture2D RecolorTexture(Texture source, System.Action<float[], int, int> recolor, string label)
        {
            // ReadTexture catches and logs its own failures, so the try below covers only the
            // callback and MakeTexture.
            float[] pixels = ReadTexture(source, label);
            if (pixels == null)
            {
                return null;
            }
            try
            {
                // The array holds width * height * 4 floats, interleaved RGBA, pixel p starting at
                // index 4p.
                recolor(pixels, source.width, source.height);
                return MakeTexture(pixels, source, label);
            }
            catch (System.Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: kept the vanilla texture for {label}: {ex.Message}");
                return null;
            }
        }

        // Reads a whole texture back, all the way through from the GPU.
        internal static float[] ReadTexture(Texture source, string label)
        {
            if (source == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }
            int width = source.width;
            int height = source.height;
            // Blit goes through the GPU, so this works even when the source texture is not
            // CPU-readable.
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // The active render target is saved so the finally block can restore it; otherwise
            // later rendering would land in the released temporary.
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                // ReadPixels copies from whatever render target is active, which is why target is
                // made active first.
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                copy.Apply(false);

                Color32[] pixels = copy.GetPixels32();
                // Unlike ReadSprite, no alpha is divided out here; a pixel (255, 128, 0, 255)
                // becomes 1, about 0.502, 0, 1.
                float[] data = new float[pixels.Length * 4];
                for (int p = 0; p < pixels.Length; p++)
                {
                    data[p * 4] = pixels[p].r / 255f;
                    data[p * 4 + 1] = pixels[p].g / 255f;
                    data[p * 4 + 2] = pixels[p].b / 255f;
                    data[p * 4 + 3] = pixels[p].a / 255f;
                }
                return data;
            }
            catch (System.Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: could not read the texture for {label}: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs on success and on failure, so the temporary target is released and the
                // scratch texture destroyed either way.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                Object.Destroy(copy);
            }
        }

        // A sprite's own pixels as PNG, for the pin list.
        internal static byte[] SpritePng(Sprite sprite)
        {
            if (sprite == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }
            Texture2D output = null;
            try
            {
                // Reuses the sprite read path, so an unreadable or atlas-packed icon still works,
                // and an empty read returns null.
                int width = Mathf.RoundToInt(sprite.rect.width);
                int height = Mathf.RoundToInt(sprite.rect.height);
                float[] pixels = ReadSprite(sprite, width, height);
                if (pixels == null)
                {
                    return null;
                }
                Color32[] outPixels = new Color32[width * height];
                // Each channel is clamped to 0..1 and rounded to a byte, for example 0.25 * 255 =
                // 63.75 becomes 64.
                for (int p = 0; p < outPixels.Length; p++)
                {
                    outPixels[p] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4]) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 1]) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 2]) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 3]) * 255f));
                }
                output = new Texture2D(width, height, TextureFormat.RGBA32, false);
                output.SetPixels32(outPixels);
                output.Apply(false);
                // The PNG bytes do not depend on the texture, so destroying output in finally is
                // fine.
                return output.EncodeToPNG();
            }
            catch (System.Exception ex)
            {
                Shared.Log.LogWarning($"QUAVETO: could not save a pin icon: {ex.Message}");
                return null;
            }
            finally
            {
                if (output != null)
                {
                    Object.Destroy(output);
                }
            }
        }

        /// <summary>
        /// Expects pixels to hold at least like.width * like.height * 4 floats, laid out as
        /// ReadTexture produces them.
        /// </summary>
        internal static Texture2D MakeTexture(float[] pixels, Texture like, string label)
        {
            // With mipmaps, so the model shrinks the way it was drawn.
            Color32[] outPixels = new Color32[like.width * like.height];
            for (int p = 0; p < outPixels.Length; p++)
            {
                outPixels[p] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 1]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 2]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 3]) * 255f));
            }
            // The fourth argument requests a mip chain, which Apply(true, ...) below fills in.
            Texture2D texture = new Texture2D(like.width, like.height, TextureFormat.RGBA32, true)
            {
                name = "quaveto_tex_" + label
            };
            // Sampling settings are copied from the source so the copy filters and tiles like the
            // original.
            texture.filterMode = like.filterMode;
            texture.wrapMode = like.wrapMode;
            texture.anisoLevel = like.anisoLevel;
            texture.SetPixels32(outPixels);
            // Regenerates the mipmaps and drops the CPU copy, so the result cannot be read with
            // GetPixels afterwards; ReadTexture can still blit it.
            texture.Apply(true, true);
            return texture;
        }

        // Recolours every renderer in a model, one copy per texture shared across
        // materials.
        internal static void RecolorModel(GameObject prefab, System.Action<float[], int, int> recolor, string label)
        {
            if (prefab == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }
            // Keyed by source texture, so a texture shared by several materials is recoloured
            // once; a failed copy is stored as null and not retried.
            var copies = new System.Collections.Generic.Dictionary<Texture, Texture2D>();
            // The true argument includes inactive children, so hidden parts of the model are
            // recoloured too.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // A particle emitter's texture is the puff or spark the shader draws
                // with: recolouring it colours the puffs themselves.
                if (renderer.GetType().Name == "ParticleSystemRenderer")
                {
                    continue;
                }
                Material[] mats = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material source = mats[i];
                    // Materials without a _MainTex property, or with no texture in it, are left as
                    // they are.
                    Texture main = source != null && source.HasProperty("_MainTex") ? source.mainTexture : null;
                    if (main == null)
                    {
                        continue;
                    }
                    if (!copies.TryGetValue(main, out Texture2D copy))
                    {
                        copy = RecolorTexture(main, recolor, label);
                        copies[main] = copy;
                    }
                    // A failed recolour leaves that material slot unchanged.
                    if (copy == null)
                    {
                        continue;
                    }
                    // A new material copies the source's shader and settings, so the original
                    // shared material, which other objects may use, is not altered.
                    Material fresh = new Material(source)
                    {
                        name = source.name + "_" + label,
                        mainTexture = copy
                    };
                    mats[i] = fresh;
                    changed = true;
                }
                if (changed)
                {
                    // The array is a copy, hand it back whole so the model keeps it.
                    renderer.sharedMaterials = mats;
                }
            }
        }

        // The sprite's own pixels with the premultiplied alpha divided back out,
        // straight RGBA, one float per channel.
        private static float[] ReadSprite(Sprite sprite, int width, int height)
        {
            // Reading the pixels directly needs a readable texture, and the vanilla icons usually
            // are not. So straighten the sprite back out, draw that, read it off
            // the screen, and throw the working pixels away.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // Sprites/Default is preferred, with UI/Default as a fallback; with neither, or no
            // texture, the icon stays vanilla.
            if (shader == null || sprite.texture == null)
            {
                Shared.Log.LogWarning("QUAVETO: no sprite shader, staff icons stay vanilla.");
                return null;
            }

            Material material = new Material(shader) { mainTexture = sprite.texture };
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = target;
                // Clearing to transparent leaves every pixel the sprite mesh does not cover at
                // alpha 0.
                GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                // Maps GL coordinates one-to-one onto the target's pixels, origin bottom-left.
                GL.LoadPixelMatrix(0, width, 0, height);
                material.SetPass(0);
                Vector2[] vertices = sprite.vertices;
                Vector2[] uvs = sprite.uv;
                ushort[] triangles = sprite.triangles;
                float ppu = sprite.pixelsPerUnit;
                Vector2 pivot = sprite.pivot;
                GL.Begin(GL.TRIANGLES);
                GL.Color(Color.white);
                foreach (ushort t in triangles)
                {
                    GL.TexCoord2(uvs[t].x, uvs[t].y);
                    // Sprite vertices are in units relative to the pivot, so multiplying by ppu
                    // and adding the pivot gives pixels within the rect; with ppu 100 and pivot
                    // (32, 32), vertex (-0.32, -0.32) lands at (0, 0).
                    GL.Vertex3(vertices[t].x * ppu + pivot.x, vertices[t].y * ppu + pivot.y, 0f);
                }
                GL.End();
                GL.PopMatrix();
                // Reads while the target is still active, before the finally block switches back.
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                copy.Apply(false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                Object.Destroy(material);
            }

            Color32[] pixels = copy.GetPixels32();
            Object.Destroy(copy);

            float[] data = new float[pixels.Length * 4];
            bool anything = false;
            for (int p = 0; p < pixels.Length; p++)
            {
                float alpha = pixels[p].a / 255f;
                // Alphas at or below 0.0001 get a factor of 0, so fully transparent pixels end up
                // black instead of dividing by almost nothing.
                float unpremult = alpha > 0.0001f ? 1f / alpha : 0f;
                // For example, a pixel (64, 0, 0, 128) has alpha about 0.502 and red about 0.251,
                // giving straight red of about 0.5.
                data[p * 4] = Mathf.Clamp01((pixels[p].r / 255f) * unpremult);
                data[p * 4 + 1] = Mathf.Clamp01((pixels[p].g / 255f) * unpremult);
                data[p * 4 + 2] = Mathf.Clamp01((pixels[p].b / 255f) * unpremult);
                data[p * 4 + 3] = alpha;
                // Any pixel with nonzero alpha counts as content.
                if (alpha > 0f)
                {
                    anything = true;
                }
            }
            if (!anything)
            {
                // A read back of nothing helps nobody, keep the vanilla icon.
                Shared.Log.LogWarning("QUAVETO: staff icon read back empty, keeping the vanilla icon.");
                return null;
            }
            return data;
        }

        // A fresh sprite with its own texture, outside every atlas, with the same
        // pixels-per-unit as the original so it fits the inventory cell.
        private static Sprite MakeSprite(float[] pixels, int width, int height, float pixelsPerUnit, string name)
        {
            // Converts with the same clamp-and-round rule as MakeTexture, one byte per channel.
            Color32[] outPixels = new Color32[width * height];
            for (int p = 0; p < outPixels.Length; p++)
            {
                outPixels[p] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 1]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 2]) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(pixels[p * 4 + 3]) * 255f));
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(outPixels);
            // No mipmaps for an icon, and the CPU copy is dropped once uploaded.
            texture.Apply(false, true);
            // The pivot is the centre of the new texture, not the source sprite's pivot.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            sprite.name = name;
            return sprite;
        }
    }
}
