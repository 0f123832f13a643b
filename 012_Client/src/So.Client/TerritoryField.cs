using So.UI;

namespace So.Client;

/// <summary>
/// The colours the galaxy map's territory field is painted in, all as packed 0xRRGGBB:
/// a theme colour brought over, any colour conditioned so a field reads on the dark map
/// (hue kept, lightness and saturation held in a band), a variant of a hue for a holder
/// that must tell apart from its people, and a stable colour for a key with none of its own.
/// </summary>
internal static class TerritoryField
{
    /// <summary>A theme colour (ABGR, <see cref="Theme.Rgba"/>) as 0xRRGGBB.</summary>
    public static uint FromTheme(uint abgr) => (abgr & 0xFF) << 16 | (abgr >> 8 & 0xFF) << 8 | (abgr >> 16 & 0xFF);

    /// <summary>
    /// The colour held to what a field can show: saturation at least 0.45 and lightness
    /// within 0.35..0.65; <paramref name="strong"/> (a people's own space) keeps the upper
    /// half of that band, the rest the lower.
    /// </summary>
    public static uint Condition(uint rgb, bool strong = true)
    {
        var (h, s, l) = Hsl(rgb);
        s = MathF.Max(s, 0.45f);
        // The band splits at 0.5. A lightness of 0.2 becomes 0.5 when strong and 0.35 otherwise;
        // 0.8 becomes 0.65 or 0.5.
        l = strong ? Math.Clamp(l, 0.5f, 0.65f) : Math.Clamp(l, 0.35f, 0.5f);
        return FromHsl(h, s, l);
    }

    /// <summary>The hue turned by <paramref name="hueDegrees"/> and darkened by the fraction <paramref name="darken"/>.</summary>
    public static uint Variant(uint rgb, float hueDegrees, float darken)
    {
        var (h, s, l) = Hsl(rgb);
        // The hue is wrapped into 0..1: a hue of 0.9 turned 60 degrees gives about 0.067.
        return FromHsl((h + hueDegrees / 360f + 1f) % 1f, s, l * (1f - darken));
    }

    /// <summary>A stable colour for a key: its hash picks the hue.</summary>
    public static uint Hashed(string key) => FromHsl(GameArt.StableHash(key) % 360 / 360f, 0.55f, 0.45f);

    /// <summary>The colour-blind palette's colour for a key, by its hash.</summary>
    public static uint ColourBlindPick(string key)
        => GalaxyMap.ColourBlindFlags[(int)(GameArt.StableHash(key) % (uint)GalaxyMap.ColourBlindFlags.Length)];

    private static (float H, float S, float L) Hsl(uint rgb)
    {
        float r = (rgb >> 16 & 0xFF) / 255f, g = (rgb >> 8 & 0xFF) / 255f, b = (rgb & 0xFF) / 255f;
        float max = MathF.Max(r, MathF.Max(g, b)), min = MathF.Min(r, MathF.Min(g, b));
        float l = (max + min) / 2f, d = max - min;
        // A grey has no hue. It returns hue and saturation 0 and never divides by zero.
        if (d < 1e-6f) return (0f, 0f, l);
        float s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
        // The hue is in sixths of a turn. The red branch adds 6 when g < b, so the hue never goes
        // negative.
        float h = max == r ? (g - b) / d + (g < b ? 6f : 0f) : max == g ? (b - r) / d + 2f : (r - g) / d + 4f;
        return (h / 6f, s, l);
    }

    private static uint FromHsl(float h, float s, float l)
    {
        float q = l < 0.5f ? l * (1f + s) : l + s - l * s, p = 2f * l - q;
        float Channel(float t)
        {
            // Wraps negative inputs into 0..1, since % keeps the dividend's sign.
            t = (t % 1f + 1f) % 1f;
            return t < 1f / 6f ? p + (q - p) * 6f * t : t < 0.5f ? q : t < 2f / 3f ? p + (q - p) * (2f / 3f - t) * 6f : p;
        }
        uint C(float v) => (uint)Math.Clamp(MathF.Round(v * 255f), 0, 255);
        // Red is read a third of a turn ahead of the hue and blue a third behind.
        return C(Channel(h + 1f / 3f)) << 16 | C(Channel(h)) << 8 | C(Channel(h - 1f / 3f));
    }
}
