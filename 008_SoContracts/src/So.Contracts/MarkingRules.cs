/*
 * Checks a marking style against rules for slot, shape, text contrast, marker colour and repeat,
 * and returns the first rule it breaks as a message, or null when it breaks none. The colour
 * checks turn packed 0xRRGGBB values into linear sRGB, then into relative luminance for text
 * contrast or CIELAB distance for closeness to a marker colour.
 */
namespace So.Contracts;

/// The marking rules, stated once.
public static class MarkingRules {
    /// <summary>
    /// Packed as 0xRRGGBB, NearMarker tests these in this order and reports the first one within
    /// MarkerDeltaE.
    /// </summary>
    public static readonly uint[] MarkerColours =
        [0x50C4FF, 0xF05046, 0xC8CED6, 0x56B4E9, 0xE66E14, 0xE1E1E1];

    public const double MarkerDeltaE = 25;
    public const double MinTextContrast = 3;
    public static bool RingLike(MarkShape s) => s
        is MarkShape.Ring or MarkShape.Chevron
        or MarkShape.PlayerRing or MarkShape.PlayerChevron;

    /// <summary>
    /// Rules run in a fixed order and the first one broken returns at once, while the contrast and
    /// marker-colour rules apply only in paint or glow mode.
    /// </summary>
    public static string Check(MarkingStyle s) {
        if (!StoreSlots.Of(SkinKindCode.Marking).Contains(s.Slot))
            return $"{s.Id}: slot {s.Slot} is not a marking slot";
        bool painted = s.Mode is MarkMode.Paint or MarkMode.Glow;
        if (s.IsText && painted) {
            if (s.Plate is not { } pl)
                return $"{s.Id}: text in paint or glow needs a plate for hulls that would leave it below 3:1";
            if (Contrast(s.Ink, pl) < MinTextContrast)
                return $"{s.Id}: text contrast {Contrast(s.Ink, pl):0.0}:1 against its plate is below 3:1";
        }
        if (!s.IsText && s.Shape == MarkShape.None) return $"{s.Id}: an emblem or kill mark needs a shape";
        if (painted) foreach (uint ink in Inks(s)) {
            if (RingLike(s.Slot == "killmarks" ? s.Shape
                : s.Shape) && NearMarker(ink) is { } m)
                return $"{s.Id}: a ring or chevron shape in a marker colour (#{ink:X6} is ΔE {DeltaE(ink, m):0} from #{m:X6})";
            if (s.Mode == MarkMode.Glow && NearMarker(ink) is { } g)
                return $"{s.Id}: a glow in a marker colour (#{ink:X6} near #{g:X6})";
        }
        // A PlayerInk of 0 falls back to the main Ink.
        if (painted && s.Slot == "killmarks" && RingLike(s.PlayerShape)
            && NearMarker(s.PlayerInk == 0 ? s.Ink : s.PlayerInk) is { } pm)
            return $"{s.Id}: a ring-like player mark in a marker colour (near #{pm:X6})";
        if (s.Repeat < 1 || s.Repeat > 6) return $"{s.Id}: repeat {s.Repeat} is outside 1-6";
        return null;
    }

    static IEnumerable<uint> Inks(MarkingStyle s) {
        // Yields each variant and then the base ink, or only the base ink when there are no
        // variants.
        if (s.Variants.Length == 0) { yield return s.Ink; yield break; }
        foreach (uint v in s.Variants) yield return v;
        yield return s.Ink;
    }

    public static uint? NearMarker(uint rgb) =>
        MarkerColours.Cast<uint?>().FirstOrDefault(m => DeltaE(rgb, m.Value) < MarkerDeltaE);

    public static double Contrast(uint a, uint b) {
        double x = Luminance(a), y = Luminance(b);
        // The ratio runs from 1 for equal luminance up to 21, as white against black gives 1.05 /
        // 0.05.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    public static double Luminance(uint rgb) =>
        0.2126 * Lin(rgb >> 16) + 0.7152 * Lin(rgb >> 8) + 0.0722 * Lin(rgb);

    static double Lin(uint c) {
        double v = (c & 0xFF) / 255.0;
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    public static double DeltaE(uint a, uint b) {
        var (l1, a1, b1) = Lab(a);
        var (l2, a2, b2) = Lab(b);
        return Math.Sqrt((l1 - l2) * (l1 - l2) + (a1 - a2) * (a1 - a2) + (b1 - b2) * (b1 - b2));
    }

    /// <summary>
    /// Converts linear sRGB to XYZ with the D65 white point, then to L*, a*, b*.
    /// </summary>
    static (double L, double A, double B) Lab(uint rgb) {
        double r = Lin(rgb >> 16), g = Lin(rgb >> 8), b = Lin(rgb);
        static double F(double t) => t > 0.008856 ? Math.Cbrt(t) : 7.787 * t + 16.0 / 116;
        double fx = F((0.4124 * r + 0.3576 * g + 0.1805 * b) / 0.95047);
        double fy = F((0.2126 * r + 0.7152 * g + 0.0722 * b) / 1.0);
        double fz = F((0.0193 * r + 0.1192 * g + 0.9505 * b) / 1.08883);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }
}
