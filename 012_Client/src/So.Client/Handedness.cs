namespace So.Client;

/// <summary>
/// Handedness harness assertions (Round 128). The view hand is a mirrored
/// projection, so the tests inspect pixel positions rather than trust one
/// frame: the port-red light left of screen centre, the starboard-green light
/// right of it.
/// </summary>
internal static class Handedness
{
    public static int Check(byte[] rgba, int width, int height)
    {
        var (redX, _, redCount) = Centroid(rgba, width, height,
            (r, g, b) => r > 200 && g < 50 && b < 50);
        var (greenX, _, greenCount) = Centroid(rgba, width, height,
            (r, g, b) => g > 200 && r < 80 && b < 120);
        var (noseWidth, tailWidth) = NoseAndTailWidths(rgba, width, height);

        var centre = width / 2f;
        var ok = redCount > 0 && greenCount > 0 && redX < centre
            && greenX > centre && noseWidth < tailWidth;
        Console.WriteLine(
            $"Handedness {(ok ? "PASS" : "FAIL")}: red light x={redX:0} ({redCount} px), " +
            $"green light x={greenX:0} ({greenCount} px), screen centre x={centre:0}; " +
            $"hull width nose {noseWidth:0} px vs tail {tailWidth:0} px.");
        // 0 means pass and 1 means fail.
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Tactical-camera warship view (Round 128): the red running light must sit
    /// left of screen centre and the green one right of it.
    /// </summary>
    public static int CheckLights(byte[] rgba, int width, int height)
    {
        var (redX, _, redCount) = Centroid(rgba, width, height,
            (r, g, b) => r > 170 && r > 2.5 * g && r > 1.8 * b);
        var (greenX, _, greenCount) = Centroid(rgba, width, height,
            (r, g, b) => g > 170 && g > 2.0 * r && g > 1.4 * b);
        var centre = width / 2f;
        var ok = redCount > 0 && greenCount > 0 && redX < centre && greenX > centre;
        Console.WriteLine(
            $"Handedness (tactical camera) {(ok ? "PASS" : "FAIL")}: red light x={redX:0} " +
            $"({redCount} px), green light x={greenX:0} ({greenCount} px), " +
            $"screen centre x={centre:0}.");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The hull silhouette's mean lit-pixel row width over the first and last
    /// quarter of its rows — bow is narrower than stern.
    /// </summary>
    private static (double Nose, double Tail) NoseAndTailWidths(
        byte[] rgba, int width, int height)
    {
        var rows = new List<int>();
        var centreX = width / 2;
        var shipHalf = height / 2;
        const int from = 270;   // r+g+b
        // The scan window is a height-wide square centred horizontally; at 1280x720 it spans x 280
        // to 1000.
        var left = Math.Max(0, centreX - shipHalf);
        var right = Math.Min(width, centreX + shipHalf);
        for (var y = 0; y < height; y++)
        {
            var count = 0;
            for (var x = left; x < right; x++)
            {
                var i = ((y * width) + x) * 4;
                // The bytes add as int, so the sum (at most 765) cannot overflow.
                if (rgba[i] + rgba[i + 1] + rgba[i + 2] > from) count++;
            }
            // Rows with 12 or fewer lit pixels are ignored.
            if (count > 12) rows.Add(count);
        }
        // Fewer than 8 qualifying rows gives NaN widths, and any comparison with NaN is false, so
        // Check then fails. At 8 rows each quarter holds 2.
        if (rows.Count < 8) return (double.NaN, double.NaN);
        var quarter = rows.Count / 4;
        // Rows run top to bottom, so the nose is taken to be the upper quarter of the silhouette.
        return (rows.Take(quarter).Average(), rows.Skip(rows.Count - quarter).Average());
    }

    private static (float X, float Y, int Count) Centroid(
        byte[] rgba, int width, int height, Func<byte, byte, byte, bool> match)
    {
        double sx = 0, sy = 0;
        var count = 0;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // Pixels are 4 bytes and alpha is never read, so rgba must hold width*height*4 bytes.
            var i = ((y * width) + x) * 4;
            if (!match(rgba[i], rgba[i + 1], rgba[i + 2])) continue;
            sx += x; sy += y; count++;
        }
        return count == 0 ? (float.NaN, float.NaN, 0) : ((float)(sx / count), (float)(sy / count), count);
    }
}
