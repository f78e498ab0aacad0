/*
 * Resizes a texture by bilinear sampling: output coordinates map linearly onto the source so the
 * first and last rows and columns fall on the source's edges, and each colour blends the four
 * nearest source pixels.
 */
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Core
{
    public static class TextureScaler
    {
        /// <summary>A new texture of the given size, sampled bilinearly from the source.</summary>
        public static Texture2D Scale(Texture2D source, int width, int height)
        {
            var src = source.GetPixels();
            var dest = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                // With height 7 and a 4-row source, sy = y·3/6, so y = 1 gives 0.5, which mixes
                // rows 0 and 1 half and half. A height of 1 samples row 0.
                float sy = height > 1 ? (float)y * (source.height - 1) / (height - 1) : 0;
                // y1 is clamped because the last output row maps exactly onto source.height − 1,
                // where fy is 0.
                int y0 = (int)sy, y1 = System.Math.Min(y0 + 1, source.height - 1);
                float fy = sy - y0;
                for (int x = 0; x < width; x++)
                {
                    float sx = width > 1 ? (float)x * (source.width - 1) / (width - 1) : 0;
                    int x0 = (int)sx, x1 = System.Math.Min(x0 + 1, source.width - 1);
                    float fx = sx - x0;
                    Color top = Lerp(src[y0 * source.width + x0], src[y0 * source.width + x1], fx);
                    Color bottom = Lerp(src[y1 * source.width + x0], src[y1 * source.width + x1], fx);
                    dest[y * width + x] = Lerp(top, bottom, fy);
                }
            }
            var result = new Texture2D(width, height);
            result.SetPixels(dest);
            result.Apply();
            return result;
        }

        private static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
