/*
 * Turns a row-major RGB buffer, three bytes per pixel, into a stylised picture. Apply clamps
 * strength to an amount of 0..1 and dispatches: Oil rewrites the buffer in place from summed-area
 * tables and then grades it, while Pixelate averages into a new, smaller array. Callers must take
 * both the returned array and the out sizes, since only Pixelate changes them.
 */
using System;

namespace CustomPaintings {

// Photo-style treatments on a raw RGB buffer. Oil repaints the buffer in place;
// Pixel averages it down into blocks and returns the smaller image.
internal static class PictureFilters {
    public const int MaxSide = 1024;

    /// <summary>
    /// Strength outside 0..100 is clamped, so 150 acts as 100; None and unlisted values return the
    /// input unchanged.
    /// </summary>
    public static byte[] Apply(PictureFilter filter, int strength, byte[] rgb, int width, int height, out int outWidth, out int outHeight) {
        outWidth = width; outHeight = height;
        float amount = Math.Max(0, Math.Min(100, strength)) / 100f;
        switch (filter) {
            case PictureFilter.Oil: Oil(rgb, width, height, amount); return rgb;
            case PictureFilter.Pixel: return Pixelate(rgb, width, height, amount, out outWidth, out outHeight);
            default: return rgb;
        }
    }

    // Long axis 256 blocks at no strength, down to 32 at full strength.
    public static int PixelBlocks(float amount) {
        // The curve is geometric: amount 0.5 gives 256 × 0.125^0.5 ≈ 90.5, rounded to 91.
        return (int)Math.Round(256 * Math.Pow(0.125, amount));
    }

    /// <summary>
    /// The long side gets the block count and the short side keeps the aspect ratio: 1000×500 at
    /// full strength becomes 32×16. A picture whose long side is already no larger than the block
    /// count is returned as is.
    /// </summary>
    private static byte[] Pixelate(byte[] rgb, int width, int height, float amount, out int outWidth, out int outHeight) {
        int blocks = PixelBlocks(amount);
        int longAxis = Math.Max(width, height);
        if (blocks >= longAxis) {
            outWidth = width; outHeight = height;
            return rgb;
        }
        outWidth = Math.Max(1, (int)Math.Round((double)width * blocks / longAxis));
        outHeight = Math.Max(1, (int)Math.Round((double)height * blocks / longAxis));
        byte[] result = new byte[outWidth * outHeight * 3];
        for (int ty = 0; ty < outHeight; ty++) {
            // Integer division gives consecutive spans with no gaps: 500 rows into 16 puts rows
            // 0..30 in block 0 and rows 31..61 in block 1. Math.Max keeps each span non-empty, so
            // count is never zero.
            int y0 = ty * height / outHeight, y1 = Math.Max(y0 + 1, (ty + 1) * height / outHeight);
            for (int tx = 0; tx < outWidth; tx++) {
                int x0 = tx * width / outWidth, x1 = Math.Max(x0 + 1, (tx + 1) * width / outWidth);
                long r = 0, g = 0, b = 0;
                // Block-major so a source row is walked as one run rather than hopped along each column.
                for (int sy = y0; sy < y1; sy++) {
                    int i = (sy * width + x0) * 3;
                    for (int sx = x0; sx < x1; sx++, i += 3) {
                        r += rgb[i]; g += rgb[i + 1]; b += rgb[i + 2];
                    }
                }
                long count = (long)(y1 - y0) * (x1 - x0);
                int o = (ty * outWidth + tx) * 3;
                result[o + 0] = (byte)(r / count);
                result[o + 1] = (byte)(g / count);
                result[o + 2] = (byte)(b / count);
            }
        }
        return result;
    }

    // Painterly kuwahara: each pixel takes the mean of whichever of four overlapping squares has
    // the least luminance variance, so brush strokes follow edges instead of cutting across
    // them. Sums come from integral images. A warm grade and a faint canvas weave follow.
    private static void Oil(byte[] rgb, int width, int height, float amount) {
        if (amount <= 0) return;
        // Window is each quadrant's reach, scaled by the long side: 512 pixels at full strength
        // gives 14 × 512 / 1024 = 7, so an interior quadrant is 8×8.
        int window = Math.Max(1, (int)Math.Round((2f + 12f * amount) * Math.Max(width, height) / MaxSide));
        // An extra zero row and column mean any rectangle x0..x1, y0..y1 sums as T[y1+1][x1+1] −
        // T[y0][x1+1] − T[y1+1][x0] + T[y0][x0], with no edge checks.
        int stride = width + 1;
        int[] integralLum = new int[stride * (height + 1)];
        int[] integralR = new int[integralLum.Length], integralG = new int[integralLum.Length], integralB = new int[integralLum.Length];
        // Squared luminance needs long: one pixel adds up to 65025, and a 1024×1024 total would
        // pass the int range.
        long[] integralV = new long[integralLum.Length];
        for (int y = 0; y < height; y++) {
            int rowR = 0, rowG = 0, rowB = 0, rowLum = 0;
            long rowV = 0;
            int i = y * width * 3;
            int prev = y * stride, next = (y + 1) * stride;
            for (int x = 0; x < width; x++) {
                int r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
                // The weights sum to 256, so the shift keeps luminance in 0..255.
                int lum = (r * 77 + g * 150 + b * 29) >> 8;
                rowR += r; rowG += g; rowB += b; rowLum += lum; rowV += (long)lum * lum;
                integralLum[next + x + 1] = integralLum[prev + x + 1] + rowLum;
                integralR[next + x + 1] = integralR[prev + x + 1] + rowR;
                integralG[next + x + 1] = integralG[prev + x + 1] + rowG;
                integralB[next + x + 1] = integralB[prev + x + 1] + rowB;
                integralV[next + x + 1] = integralV[prev + x + 1] + rowV;
                i += 3;
            }
        }
        // Every sum comes from the untouched input, so writing pixels back in this pass cannot
        // affect neighbours still to be computed.
        for (int y = 0; y < height; y++) {
            int top = Math.Max(0, y - window), bottom = Math.Min(height - 1, y + window);
            for (int x = 0; x < width; x++) {
                int left = Math.Max(0, x - window), right = Math.Min(width - 1, x + window);
                double best = double.MaxValue; int bx0 = 0, by0 = 0, bx1 = 0, by1 = 0;
                // Variance is E[lum^2] - E[lum]^2; ties keep the first quadrant.
                for (int q = 0; q < 4; q++) {
                    // Bit 0 of q picks left or right and bit 1 picks upper or lower; all four
                    // quadrants share the pixel's own row and column.
                    int qx0 = (q & 1) == 0 ? left : x, qx1 = (q & 1) == 0 ? x : right;
                    int qy0 = (q & 2) == 0 ? top : y, qy1 = (q & 2) == 0 ? y : bottom;
                    int a = qy0 * stride + qx0, b = qy0 * stride + qx1 + 1, c = (qy1 + 1) * stride + qx0, d = (qy1 + 1) * stride + qx1 + 1;
                    double area = (double)(qx1 - qx0 + 1) * (qy1 - qy0 + 1);
                    double mean = (integralLum[d] - integralLum[b] - integralLum[c] + integralLum[a]) / area;
                    double variance = (integralV[d] - integralV[b] - integralV[c] + integralV[a]) / area - mean * mean;
                    if (variance < best) { best = variance; bx0 = qx0; by0 = qy0; bx1 = qx1; by1 = qy1; }
                }
                int topLeft = by0 * stride + bx0, topRight = by0 * stride + bx1 + 1, bottomLeft = (by1 + 1) * stride + bx0, bottomRight = (by1 + 1) * stride + bx1 + 1;
                int count = (bx1 - bx0 + 1) * (by1 - by0 + 1);
                int o = (y * width + x) * 3;
                rgb[o + 0] = (byte)((integralR[bottomRight] - integralR[topRight] - integralR[bottomLeft] + integralR[topLeft]) / count);
                rgb[o + 1] = (byte)((integralG[bottomRight] - integralG[topRight] - integralG[bottomLeft] + integralG[topLeft]) / count);
                rgb[o + 2] = (byte)((integralB[bottomRight] - integralB[topRight] - integralB[bottomLeft] + integralB[topLeft]) / count);
            }
        }
        // Grade and weave after the smoothing.
        Grade(rgb, width, height, 0.35f * amount, 0.15f * amount, 0.05f * amount);
    }

    // Warmth pulls toward straw, fade pulls toward gray and lifts the blacks toward linen,
    // weave is the canvas tooth: a sine pattern plus a per-pixel hash.
    private static void Grade(byte[] rgb, int width, int height, float warmth, float fade, float weave) {
        // One sine cycle per long-side/300 pixels, never under 2 pixels; a 1024-pixel side gives
        // about 3.4.
        float period = (float)(2 * Math.PI / Math.Max(2f, Math.Max(width, height) / 300f));
        for (int y = 0; y < height; y++) {
            float vertical = (float)Math.Sin(y * period);
            int i = y * width * 3;
            for (int x = 0; x < width; x++) {
                float r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
                float luminance = r * 0.299f + g * 0.587f + b * 0.114f;
                float tr = Math.Min(255f, luminance * 1.12f), tg = luminance * 0.98f, tb = luminance * 0.78f;
                float mix = 0.45f * warmth;
                r += (tr - r) * mix; g += (tg - g) * mix; b += (tb - b) * mix;
                // Fade pulls each channel toward its luminance, then dims and lifts the darks toward a linen tone.
                float toned = 0.25f * fade;
                r += (luminance - r) * toned; g += (luminance - g) * toned; b += (luminance - b) * toned;
                // At full strength this scales each channel by 0.973 and adds 5.1, 3.9 and 2.1 to
                // red, green and blue.
                r = r * (1f - 0.18f * fade) + 34f * fade; g = g * (1f - 0.18f * fade) + 26f * fade; b = b * (1f - 0.18f * fade) + 14f * fade;
                float factor = 1f;
                if (weave > 0f) {
                    float horizontal = (float)Math.Sin(x * period);
                    int hash = x * 73856093 ^ y * 19349663;
                    // The hash depends only on the coordinates, so the grain is the same on every
                    // run; its low byte maps to −1..1.
                    float grain = ((hash ^ (hash >> 13)) * 0x5BD1E995 & 0xFF) / 127.5f - 1f;
                    // Both terms together stay within ±1, so full-strength weave changes
                    // brightness by at most ±5%.
                    factor *= 1f + weave * (0.6f * horizontal * vertical + 0.4f * grain);
                }
                rgb[i + 0] = Byte(r * factor);
                rgb[i + 1] = Byte(g * factor);
                rgb[i + 2] = Byte(b * factor);
                i += 3;
            }
        }
    }

    /// <summary>
    /// Clamps to 0..255 and rounds to nearest, unlike the truncating integer averages.
    /// </summary>
    private static byte Byte(float value) { return value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5f); }
}
}
