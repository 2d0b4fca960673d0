/*
 * Recolors icon and model textures in place, each canvas a flat float array of four channels per
 * pixel, with row index 0 treated as the bottom row (Glow flips rows to measure its bounds from
 * the top). The named recipes chain shared passes in a fixed order, and each pass reads what the
 * one before it left. Shift moves chosen hues in HSV space, TintNeutrals pulls low-saturation
 * pixels towards a colour, and Colorize and Gem tint by luminance or chroma. Glow blurs an
 * elliptical alpha mask into a halo behind the drawing, and FineWood repaints pixels from a
 * per-pixel weight supplied by its two entry points. RgbToHsv, HsvToRgb and the small wrap and
 * clamp helpers back all of them.
 */
using System.Collections.Generic;

namespace QUAVETO;

// Pixel recipes that recolor icon canvases. A canvas holds four floats per pixel (r, g, b, a)
// and is worked on in place.
internal static class IconRecolor
{
    /// <summary>
    /// Serves as the centre hue of the Shift passes in Necromancy and Dvergr. On the 0..1 hue
    /// circle it sits 0.02 below the wrap, so a window of width 0.12 reaches across 0 up to 0.10.
    /// </summary>
    private const float FracturingRed = 0.98f;

    /// <summary>
    /// Shift only acts on pixels with saturation 0.25 or more, and TintNeutrals only on pixels
    /// below 0.25, so the two mostly touch separate pixels. Glow comes last, so the earlier passes
    /// never recolour the halo it adds.
    /// </summary>
    internal static void Necromancy(float[] px, int width, int height)
    {
        Shift(px, FracturingRed, 0.12f, 0.30f, 0.95f, 1.15f, 0.25f);
        TintNeutrals(px, 0.42f, 0.46f, 0.40f, 0.5f, 0.25f);
        Glow(px, width, height, 0.43137255f, 0.78431374f, 0.35294120f, 4f, 1.25f, 16, 6, 48, 40);
    }

    /// <summary>
    /// Uses the same three-pass layout as Necromancy with other targets. Here Glow has sigma 5, so
    /// Blur uses radius 15 and a 31-tap kernel.
    /// </summary>
    internal static void Dvergr(float[] px, int width, int height)
    {
        Shift(px, FracturingRed, 0.12f, 0.54f, 0.9f, 1.25f, 0.25f);
        TintNeutrals(px, 0.78f, 0.46f, 0.24f, 0.75f, 0.25f);
        Glow(px, width, height, 0.31372550f, 0.74509805f, 1.0f, 5f, 1.6f, 14, 4, 50, 44);
    }

    internal static void Archers(float[] px, int width, int height)
    {
        // The three Shift calls run in sequence, each seeing the colours the previous one
        // produced. The third passes FineTarget (0.6) as its minimum saturation, so only pixels
        // with saturation 0.6 or more near hue 0.15 move to 0.33.
        Shift(px, 0.86f, 0.16f, 0.09f, 1.05f, 1.0f, 0.08f);
        Shift(px, 0.99f, 0.05f, 0.12f, 0.8f, 1.1f, 0.25f);
        Shift(px, 0.15f, 0.04f, 0.33f, 1.0f, 1.0f, FineTarget);
    }

    internal static void Healing(float[] px, int width, int height)
    {
        // A minimum saturation of 0.45 keeps weakly coloured pixels out of the shift.
        Shift(px, 0.02f, 0.10f, 0.36f, 1.0f, 1.0f, 0.45f);
    }

    internal static void Laser(float[] px, int width, int height)
    {
        // The Staff of Frost's blues (hues within 0.15 of 0.55) turn red.
        Shift(px, 0.55f, 0.15f, 0f, 1.1f, 1.0f, 0.15f);
    }

    internal static void VenomCrossbow(float[] px, int width, int height)
    {
        Shift(px, 0.33f, 0.16f, 0.20f, 1.15f, 1.1f, 0.10f);
        TintNeutrals(px, 0.26f, 0.50f, 0.20f, 0.9f, 0.45f);
    }

    internal static void VenomMace(float[] px, int width, int height)
    {
        Shift(px, 0.58f, 0.14f, 0.30f, 1.1f, 0.95f, 0.10f);
        TintNeutrals(px, 0.36f, 0.62f, 0.26f, 0.55f, 0.3f);
    }

    internal static void VenomCape(float[] px, int width, int height)
    {
        TintNeutrals(px, 0.40f, 0.66f, 0.28f, 0.85f, 0.55f);
    }

    internal static void ThornGrey(float[] px, int width, int height)
    {
        Colorize(px, 0.48f, 0.49f, 0.52f, 0.72f);
    }

    // Tints the visible pixels with a vertical gradient from top to bottom (or with top alone);
    // saturated pixels are tinted most, neutral ones keep most of their colour.
    internal static System.Action<float[], int, int> Gem(float[] top, float[] bottom) => (px, width, height) =>
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            if (px[i + 3] <= 0.01f) continue;
            // The row is i / 4 / width by integer division, and t runs from 1 on row 0 to 0 on the
            // last row. With height 64, row 0 takes the bottom colour, row 63 the top colour, and
            // row 21 a blend at t = 2/3. Without a bottom array, or with a single row, t is 0 and
            // top alone is used.
            var t = bottom == null || height <= 1 ? 0f : 1f - (i / 4 / width) / (float)(height - 1);
            var cr = top[0] + ((bottom ?? top)[0] - top[0]) * t;
            var cg = top[1] + ((bottom ?? top)[1] - top[1]) * t;
            var cb = top[2] + ((bottom ?? top)[2] - top[2]) * t;
            var value = System.Math.Max(px[i], System.Math.Max(px[i + 1], px[i + 2]));
            // This holds the channel minimum, so value - minChannel is the chroma that decides how
            // much tint is applied.
            var minChannel = System.Math.Min(px[i], System.Math.Min(px[i + 1], px[i + 2]));
            // Chroma times 2.5 saturates at a chroma of 0.4. So (0.8, 0.4, 0.2), with chroma 0.6,
            // gets the full weight 0.95, while a grey pixel gets 0 and stays as it was.
            var weight = Clamp01((value - minChannel) * 2.5f) * 0.95f;
            // The target keeps the pixel's brightness: value 0.8 with tint (1, 0.5, 0.25) gives
            // (0.8, 0.4, 0.2).
            var tr = Clamp01(value * cr);
            var tg = Clamp01(value * cg);
            var tb = Clamp01(value * cb);
            px[i] += (tr - px[i]) * weight;
            px[i + 1] += (tg - px[i + 1]) * weight;
            px[i + 2] += (tb - px[i + 2]) * weight;
        }
    };

    /// <summary>
    /// Blends every pixel, transparent ones included, by amount towards its luminance times the
    /// tint times 2, so a tint channel of 0.5 reproduces the luminance. ThornGrey, with amount 0.72
    /// and luminance 0.5, moves red 72 percent of the way to 0.48.
    /// </summary>
    internal static void Colorize(float[] px, float tr, float tg, float tb, float amount)
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            var lum = 0.3f * px[i] + 0.59f * px[i + 1] + 0.11f * px[i + 2];
            px[i] += (Clamp01(lum * tr * 2f) - px[i]) * amount;
            px[i + 1] += (Clamp01(lum * tg * 2f) - px[i + 1]) * amount;
            px[i + 2] += (Clamp01(lum * tb * 2f) - px[i + 2]) * amount;
        }
    }

    // Fine wood on a model: a mask decides per pixel which part is metal; without one the
    // saturation of the pixels decides.
    internal static void FineWoodModel(float[] px, int width, int height, float[] mask, int maskWidth, int maskHeight)
    {
        var cells = width * height;
        var metal = new float[cells];
        for (var p = 0; p < cells; p++)
        {
            var i = p * 4;
            // The mask is sampled nearest-neighbour on its first channel and scaled to the canvas,
            // so a 256-wide mask on a 64-wide canvas reads every fourth column. Mask values of
            // 0.25 or less give weight 0, and 0.6 or more give 1.
            if (mask != null && maskWidth > 0 && maskHeight > 0)
            {
                var mx = (p % width) * maskWidth / width;
                var my = (p / width) * maskHeight / height;
                metal[p] = Clamp01((mask[(my * maskWidth + mx) * 4] - 0.25f) / 0.35f);
                continue;
            }
            // Without a mask, saturation 0.10 or less gives weight 1, and 0.25 or more gives 0.
            RgbToHsv(px[i], px[i + 1], px[i + 2], out _, out var s, out var v);
            metal[p] = Clamp01((0.25f - s) / 0.15f); // achromatic pixels are metal, chromatic wood
        }

        // The weight array holds one entry per pixel, which FineWood indexes in step with px.
        FineWood(px, metal);
    }

    internal static void FineWoodIcon(float[] px, int width, int height)
    {
        var metal = new float[px.Length / 4];
        for (var p = 0; p < metal.Length; p++)
        {
            var i = p * 4;
            RgbToHsv(px[i], px[i + 1], px[i + 2], out var h, out var s, out _);
            // bandMetal rises across hue 0.10..0.14, falls across 0.58..0.62, and needs saturation
            // to climb from 0.10 to 0.22. It is therefore 1 inside that hue band for saturated
            // pixels, and taking the max with neutralMetal also gives achromatic pixels full
            // weight.
            var bandMetal = Clamp01((h - 0.10f) / 0.04f) * Clamp01((0.62f - h) / 0.04f) * Clamp01((s - 0.10f) / 0.12f);
            var neutralMetal = Clamp01((0.25f - s) / 0.15f);
            metal[p] = System.Math.Max(bandMetal, neutralMetal);
        }

        FineWood(px, metal);
    }

    private static readonly float[] OakDark = new float[] { 0.10f, 0.06f, 0.03f };
    private static readonly float[] OakLight = new float[] { 0.46f, 0.29f, 0.15f };

    private static readonly float[] FineTint = new float[] { 1.22f, 0.95f, 0.655f };

    /// <summary>
    /// Works in two passes. First it collects the luminance of pixels with alpha above 0.1, split
    /// into those with weight above 0.5 and the rest (near-black ones at 0.04 or below are
    /// ignored). Then it rewrites the colour of every pixel and leaves alpha alone: weighted pixels
    /// follow the oak ramp by stretched luminance, and the remainder becomes luminance times gain
    /// times FineTint.
    /// </summary>
    private static void FineWood(float[] px, float[] metal)
    {
        const float lightness = 0.6f;
        var metalLuma = new List<float>(metal.Length);
        var woodLuma = new List<float>(metal.Length);
        for (var i = 0; i < metal.Length; i++)
        {
            if (px[i * 4 + 3] <= 0.1f) continue;
            var lum = Lum(px, i * 4);
            if (metal[i] > 0.5f) metalLuma.Add(lum);
            else if (lum > 0.04f) woodLuma.Add(lum);
        }

        // With no weighted visible pixel there is no range for the ramp, so the canvas is returned
        // unchanged.
        if (metalLuma.Count == 0) return;
        metalLuma.Sort();
        // The 3rd and 97th percentiles bound the ramp, so stray highlights and shadows don't widen
        // it. With 100 samples, low is entry 3 and high is entry 97. With one sample both are that
        // sample, and span falls back to 0.001.
        var low = metalLuma[(int)(metalLuma.Count * 0.03f)];
        var high = metalLuma[System.Math.Min(metalLuma.Count - 1, (int)(metalLuma.Count * 0.97f))];
        var span = System.Math.Max(0.001f, high - low);
        var gain = 2.5f;
        if (woodLuma.Count > 0)
        {
            woodLuma.Sort();
            // Scales the median wood luminance towards 0.6, clamped to 0.8..3.5. A median of 0.2
            // gives gain 3.0, and 0.1 would give 6, which is capped to 3.5. With no wood samples,
            // gain stays 2.5.
            gain = System.Math.Max(0.8f, System.Math.Min(3.5f, lightness / System.Math.Max(0.001f, woodLuma[woodLuma.Count / 2])));
        }

        for (var i = 0; i < metal.Length; i++)
        {
            var j = i * 4;
            var lum = Lum(px, j);
            var t = Clamp01((lum - low) / span);
            var m = metal[i];
            for (var c = 0; c < 3; c++)
            {
                var wood = OakDark[c] + (OakLight[c] - OakDark[c]) * t;
                // m blends the two looks per channel, so a weight of 0.3 gives 30 percent oak and
                // 70 percent tinted luminance. Luminance at or below low maps to OakDark, and at
                // or above high to OakLight.
                px[j + c] = wood * m + Clamp01(lum * gain * FineTint[c]) * (1f - m);
            }
        }
    }

    private static float Lum(float[] px, int i) => 0.3f * px[i] + 0.59f * px[i + 1] + 0.11f * px[i + 2];

    // Colours a horizontal bolt icon by position: fletching, shaft and head, keeping the shading.
    internal static void Bolt(float[] px, int width, int height, float[] fletch, float[] shaft, float[] head)
    {
        // The first pass finds the leftmost and rightmost columns with alpha above 0.1. A canvas
        // with no such pixel keeps right at -1 and is left unchanged.
        var left = width;
        var right = -1;
        for (var p = 0; p < width * height; p++)
        {
            if (px[p * 4 + 3] <= 0.1f) continue;
            var column = p % width;
            if (column < left) left = column;
            if (column > right) right = column;
        }

        if (right < 0) return;

        float span = System.Math.Max(1, right - left);
        for (var p = 0; p < width * height; p++)
        {
            var i = p * 4;
            if (px[i + 3] <= 0.01f) continue;
            var u = ((p % width) - left) / span; // 0 fletching .. 1 head
            const float fletchEnd = 0.36f;
            const float headStart = 0.80f;
            const float ramp = 0.04f;
            // Fletching weight is 1 up to u 0.28 and fades out by 0.36. The head fades in from
            // 0.76 and is full at 0.84, and the shaft takes what remains, so at u 0.32 fletching
            // and shaft are half each. Pixels outside the measured columns clamp to pure fletching
            // or pure head.
            var wf = Clamp01((fletchEnd - u) / (ramp * 2f));
            var wh = Clamp01((u - (headStart - ramp)) / (ramp * 2f));
            var ws = System.Math.Max(0f, 1f - wf - wh);
            var lum = 0.3f * px[i] + 0.59f * px[i + 1] + 0.11f * px[i + 2];
            // Gain carries the shading: luminance 0.5 gives 0.95, and anything above about 0.71 is
            // capped at 1.35. The result keeps 10 percent of the old channel.
            var gain = System.Math.Min(1.35f, lum * 1.9f);
            for (var c = 0; c < 3; c++)
            {
                var target = fletch[c] * wf + shaft[c] * ws + head[c] * wh;
                px[i + c] = Clamp01(px[i + c] * 0.1f + target * gain * 0.9f);
            }
        }
    }

    private const float FineTarget = 0.6f;

    internal static void TintNeutrals(float[] px, float tr, float tg, float tb, float amount, float maxSat)
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            RgbToHsv(px[i], px[i + 1], px[i + 2], out var h, out var s, out var v);
            // The weight falls linearly from amount at saturation 0 to nothing at maxSat. With
            // maxSat 0.25 and amount 0.5, saturation 0.1 gives 0.3, and pixels at or above maxSat
            // are skipped. Alpha is not checked.
            var weight = Clamp01((maxSat - s) / maxSat) * amount;
            if (weight <= 0) continue;
            var lum = 0.3f * px[i] + 0.59f * px[i + 1] + 0.11f * px[i + 2];
            px[i] += (Clamp01(lum * tr * 2f) - px[i]) * weight;
            px[i + 1] += (Clamp01(lum * tg * 2f) - px[i + 1]) * weight;
            px[i + 2] += (Clamp01(lum * tb * 2f) - px[i + 2]) * weight;
        }
    }

    // A blurred glow of colour behind the drawing inside an ellipse, given as pixel bounds
    // counted from the top row.
    internal static void Glow(float[] px, int width, int height, float gr, float gg, float gb, float sigma, float strength, int x0, int y0, int x1, int y1)
    {
        var mask = new float[width * height];
        // The bounds give the ellipse centre and half-axes: Necromancy's 16, 6, 48, 40 give centre
        // (32, 23) and half-axes 16 and 17. The 0.5 floor keeps a zero-size box from dividing by
        // zero.
        var cx = (x0 + x1) * 0.5f;
        var cy = (y0 + y1) * 0.5f;
        var rx = System.Math.Max(0.5f, (x1 - x0) * 0.5f);
        var ry = System.Math.Max(0.5f, (y1 - y0) * 0.5f);
        for (var y = 0; y < height; y++)
        {
            // by flips the row so the bounds count from the top, and the +0.5 terms test pixel
            // centres.
            var by = height - 1 - y + 0.5f;
            for (var x = 0; x < width; x++)
            {
                var dx = (x + 0.5f - cx) / rx;
                var dy = (by - cy) / ry;
                if (dx * dx + dy * dy > 1f) continue;
                // Only alpha inside the ellipse feeds the blur, so the halo spreads from the shape
                // there and fades past the ellipse edge.
                mask[y * width + x] = px[(y * width + x) * 4 + 3];
            }
        }

        var blurred = Blur(mask, width, height, sigma);
        for (var p = 0; p < blurred.Length; p++)
        {
            var i = p * 4;
            var glow = Clamp01(blurred[p] * strength);
            var destination = px[i + 3];
            // The glow goes under the existing pixel. An opaque pixel (destination 1) keeps its
            // colour and alpha, and a transparent one takes the glow colour with alpha equal to
            // glow. Pixels where both are near zero are skipped, so the division never meets zero.
            var alpha = destination + glow * (1f - destination);
            if (alpha <= 1e-5f) continue;
            var lit = glow * (1f - destination);
            px[i] = (px[i] * destination + gr * lit) / alpha;
            px[i + 1] = (px[i + 1] * destination + gg * lit) / alpha;
            px[i + 2] = (px[i + 2] * destination + gb * lit) / alpha;
            px[i + 3] = alpha;
        }
    }

    // Separable Gaussian blur; samples outside the canvas count as zero.
    private static float[] Blur(float[] src, int width, int height, float sigma)
    {
        // The kernel spans three sigmas on each side, with at least one tap: sigma 4 gives radius
        // 12 and 25 taps.
        var radius = System.Math.Max(1, (int)System.Math.Ceiling(sigma * 3f));
        var kernel = new float[radius * 2 + 1];
        float total = 0;
        for (var i = -radius; i <= radius; i++)
        {
            var v = (float)System.Math.Exp(-(i * i) / (2f * sigma * sigma));
            kernel[i + radius] = v;
            total += v;
        }

        // Normalising to a total of 1 keeps a uniform area at its value away from the edges. Near
        // the border the missing taps make the result fall off.
        for (var i = 0; i < kernel.Length; i++) kernel[i] /= total;

        // The horizontal pass writes mid and the vertical pass reads it, so both passes need
        // buffers separate from src.
        var mid = new float[src.Length];
        var dst = new float[src.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                float sum = 0;
                for (var i = -radius; i <= radius; i++)
                {
                    var xx = x + i;
                    if (xx >= 0 && xx < width) sum += src[y * width + xx] * kernel[i + radius];
                }

                mid[y * width + x] = sum;
            }
        }

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                float sum = 0;
                for (var i = -radius; i <= radius; i++)
                {
                    var yy = y + i;
                    if (yy >= 0 && yy < height) sum += mid[yy * width + x] * kernel[i + radius];
                }

                dst[y * width + x] = sum;
            }
        }

        return dst;
    }

    // Moves pixels whose hue lies within width of center towards newHue (0..1), weighted by
    // that distance, and scales their saturation and value; pixels below minSat are left alone.
    internal static void Shift(float[] px, float center, float width, float newHue, float satMul, float valMul, float minSat)
    {
        for (var i = 0; i < px.Length; i += 4)
        {
            RgbToHsv(px[i], px[i + 1], px[i + 2], out var h, out var s, out var v);
            if (s < minSat) continue;
            // Repeat(h - center + 0.5) - 0.5 is the signed hue distance on the circle. With center
            // 0.98 and h 0.02, -0.46 wraps to 0.54 and gives 0.04, so with width 0.12 the weight
            // is 1 - 0.04/0.12, about 0.67.
            var diff = System.Math.Abs(Repeat(h - center + 0.5f) - 0.5f);
            var weight = Clamp01(1f - diff / width);
            if (weight <= 0) continue;
            // The target is built in HSV and then blended in RGB by weight, so a partly weighted
            // pixel lands on a straight RGB mix of its old colour and the target.
            HsvToRgb(newHue, Clamp01(s * satMul), Clamp01(v * valMul), out var r, out var g, out var b);
            px[i] += (r - px[i]) * weight;
            px[i + 1] += (g - px[i + 1]) * weight;
            px[i + 2] += (b - px[i + 2]) * weight;
        }
    }

    /// <summary>
    /// Returns h, s and v in 0..1 for channels in 0..1. Grey and black pixels get hue 0 and
    /// saturation 0.
    /// </summary>
    internal static void RgbToHsv(float r, float g, float b, out float h, out float s, out float v)
    {
        var max = System.Math.Max(r, System.Math.Max(g, b));
        var min = System.Math.Min(r, System.Math.Min(g, b));
        var delta = max - min;
        v = max;
        s = max > 1e-6f ? delta / max : 0f;
        if (delta <= 1e-6f) { h = 0; return; }
        // In the red sector, (g - b)/delta runs from -1 to 1, and Repeat6 folds negatives into
        // 5..6. For example, (1, 0, 0.5) gives -0.5, then 5.5, and h 0.917 after the division by
        // 6.
        if (max == r) h = Repeat6((g - b) / delta);
        else if (max == g) h = (b - r) / delta + 2f;
        else h = (r - g) / delta + 4f;
        h /= 6f;
    }

    internal static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
    {
        // Repeat wraps any hue into [0,1) before scaling to six sectors. The % 6 sends a value
        // that rounds to exactly 6 back to sector 0.
        h = Repeat(h) * 6f;
        var sector = (int)System.Math.Floor(h) % 6;
        var f = h - (float)System.Math.Floor(h);
        var p = v * (1f - s);
        var q = v * (1f - f * s);
        var t = v * (1f - (1f - f) * s);
        switch (sector)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }
    }

    /// <summary>
    /// Repeat keeps the fractional part even for negatives: -0.25 becomes 0.75.
    /// </summary>
    private static float Repeat(float value) => value - (float)System.Math.Floor(value);
    private static float Repeat6(float value) => value - 6f * (float)System.Math.Floor(value / 6f);
    private static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
}
