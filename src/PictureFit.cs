using System;
using System.Globalization;
using UnityEngine;

namespace CustomPaintings
{
    // How a picture lies on a painting's canvas
    internal enum FitMode
    {
        // Covers the canvas; what sticks out is cropped
        Fill,
        // Lies inside the canvas, with the background colour around it
        Fit,
        // Covers the canvas, squeezed to its shape
        Stretch
    }

    internal static class PictureFit
    {
        // "#RRGGBB" as 0..1 channels; false, and black, for anything else
        public static bool ParseColor(string value, out float red, out float green, out float blue)
        {
            red = green = blue = 0f;
            int rgb;
            if (value == null || value.Length != 7 || value[0] != '#' ||
                !int.TryParse(value.Substring(1), NumberStyles.AllowHexSpecifier,
                              CultureInfo.InvariantCulture, out rgb))
            {
                return false;
            }
            red = ((rgb >> 16) & 0xFF) / 255f;
            green = ((rgb >> 8) & 0xFF) / 255f;
            blue = (rgb & 0xFF) / 255f;
            return true;
        }

        // The long side at most maxSide with the aspect kept; never enlarged, never below 1
        public static void TargetSize(int width, int height, int maxSide, out int targetWidth,
                                      out int targetHeight)
        {
            double scale = Math.Min(1.0, (double)Math.Max(1, maxSide) / Math.Max(width, height));
            targetWidth = Math.Max(1, (int)Math.Round(width * scale));
            targetHeight = Math.Max(1, (int)Math.Round(height * scale));
        }

        // Where a picture lies on a canvas: size is the picture's part of the canvas, uv the
        // part of the picture that shows. Both aspects are width / height
        public static void Layout(FitMode mode, float aspect, float canvasAspect, out Vector2 size,
                                  out Rect uv)
        {
            float ratio = aspect / canvasAspect;
            size = Vector2.one;
            uv = new Rect(0f, 0f, 1f, 1f);
            if (mode == FitMode.Fill)
            {
                uv = ratio > 1f
                    ? new Rect((1f - 1f / ratio) / 2f, 0f, 1f / ratio, 1f)
                    : new Rect(0f, (1f - ratio) / 2f, 1f, ratio);
            }
            else if (mode == FitMode.Fit)
            {
                size = ratio > 1f ? new Vector2(1f, 1f / ratio) : new Vector2(ratio, 1f);
            }
        }
    }
}
