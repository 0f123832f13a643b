using System.Numerics;

namespace So.Client.Gfx;

/// <summary>
/// The dust layer's repeat origin: the focus wrapped into the tile per axis, and a
/// point's offset folded to its nearest repeat about that origin.
/// </summary>
public static class DustWrap
{
    /// <summary>The focus wrapped into [0, tile) on both axes.</summary>
    public static Vector4 Origin(double focusX, double focusZ, double tile) =>
        new((float)Wrap(focusX, tile), (float)Wrap(focusZ, tile), 0.0f, 0.0f);

    private static double Wrap(double v, double tile)
    {
        // C# % keeps the dividend's sign: -3 % 10 is -3, lifted to 7.
        var m = v % tile;
        return m < 0.0 ? m + tile : m;
    }

    /// <summary>A point's offset nearest the origin in its wrap class, bounded by
    /// `tile / 2`.</summary>
    public static Vector2 Offset(Vector2 point, Vector4 origin, float tile)
    {
        // Example, tile 10, offset 7: raw 1.2, floor 1, folded -0.3, result -3.
        var raw = (point - new Vector2(origin.X, origin.Y)) / tile + new Vector2(0.5f);
        var folded = raw - new Vector2(MathF.Floor(raw.X), MathF.Floor(raw.Y)) - new Vector2(0.5f);
        return folded * tile;
    }
}
