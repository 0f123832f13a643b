using System.Numerics;

namespace So.Client;

/// <summary>Dissolve, not alpha.</summary>
internal static class Dither
{
    /// <summary>Toggling a class makes it vanish or pop; a short dissolve makes it arrive.</summary>
    public const double FadeSeconds = 0.25;

    /// <summary>Bayer 4x4, so a half-faded ship is a stipple rather than a swimming blur.</summary>
    public static readonly int[] Bayer4 =
    {
        0,  8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    };

    /// <summary>Where in the 4x4 matrix a pixel sits, normalised.</summary>
    public static float Threshold(int x, int y)
    {
        // The index (y & 3) * 4 + (x & 3) repeats the matrix every 4 pixels. The +0.5 keeps
        // thresholds between 1/32 and 31/32, so progress 0 keeps none and 1 keeps all.
        return (Bayer4[((y & 3) * 4) + (x & 3)] + 0.5f) / 16f;
    }

    /// <summary>
    /// Whether a pixel survives at <paramref name="progress"/>. A positive
    /// <paramref name="direction"/> keeps the pixels below the progress, a negative one
    /// keeps those at or above it, and zero keeps every pixel.
    /// </summary>
    public static bool Keeps(int x, int y, float progress, float direction)
    {
        // At equal progress, the two directions keep complementary pixel sets.
        return direction == 0f || (direction > 0f ? Threshold(x, y) < progress : Threshold(x, y) >= progress);
    }
}
