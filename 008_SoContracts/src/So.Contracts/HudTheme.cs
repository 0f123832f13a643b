namespace So.Contracts;

// One full colour set for the HUD. A theme changes colour and nothing else.
//
// Uints below are RGBA with RGB in the top 24 bits and alpha in the low byte.
public sealed record HudTheme(
    string Id,
    string Name,

    uint Panel,         // the slab the eye reads against, near-opaque
    uint PanelEdge,     // the rule that separates a slab from what is behind it

    uint Accent,        // headings and key numbers
    uint Button,
    uint ButtonHover,
    uint ButtonDown,
    uint ButtonEdge,
    uint ButtonDisabled,
    uint ButtonEdgeDisabled,
    uint TextDim,
    uint TextDisabled
)
{
    // Every colour in the set, named, for consumers to walk without restating any of its
    // eleven members; this is the one place the field-to-colour mapping lives.
    public System.Collections.Generic.IEnumerable<(string Name, uint Rgba)> Colours() =>
    [
        (nameof(Panel), Panel), (nameof(PanelEdge), PanelEdge), (nameof(Accent), Accent),
        (nameof(Button), Button), (nameof(ButtonHover), ButtonHover), (nameof(ButtonDown), ButtonDown),
        (nameof(ButtonEdge), ButtonEdge), (nameof(ButtonDisabled), ButtonDisabled),
        (nameof(ButtonEdgeDisabled), ButtonEdgeDisabled), (nameof(TextDim), TextDim),
        (nameof(TextDisabled), TextDisabled)
    ];
}

// Named sets a player picks from in settings. Display only.
public static class HudThemes
{
    /// <summary>
    /// Default's Id is this constant, so Find(DefaultId) always returns Default.
    /// </summary>
    public const string DefaultId = "default";

    // Standard: a neutral slate that reads as the game's own UI.
    public static readonly HudTheme Default = new(DefaultId, "Standard",
        Panel: 0x09_0E_18_CD, PanelEdge: 0x40_64_8C_96,
        Accent: 0x60_C0_FF_FF,
        Button: 0x14_20_32_EB, ButtonHover: 0x1E_32_4E_F5, ButtonDown: 0x10_56_88_FA,
        ButtonEdge: 0x3A_58_78_D2,
        ButtonDisabled: 0x0E_14_1E_C8, ButtonEdgeDisabled: 0x28_34_44_B4,
        TextDim: 0x8A_9A_B0_FF, TextDisabled: 0x5A_64_74_FF);

    /// <summary>
    /// Static fields initialise in textual order, so Default is assigned before this list reads it,
    /// and Ids after the list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<HudTheme> All =
    [
        Default,
        new("gunmetal", "Gunmetal",
            Panel: 0x0C_0E_11_D2, PanelEdge: 0x5A_62_6C_9C,
            Accent: 0x7A_8C_9C_FF,
            Button: 0x1A_1E_24_EB, ButtonHover: 0x26_2C_34_F5, ButtonDown: 0x3A_44_50_FA,
            ButtonEdge: 0x4A_52_5C_D2,
            ButtonDisabled: 0x10_13_18_C8, ButtonEdgeDisabled: 0x2C_32_38_B4,
            TextDim: 0x90_98_A2_FF, TextDisabled: 0x5C_62_68_FF),
        new("ember", "Ash and Ember",
            Panel: 0x11_0A_08_D2, PanelEdge: 0x6E_3C_28_96,
            Accent: 0xD0_78_48_FF,
            Button: 0x24_14_0E_EB, ButtonHover: 0x38_1E_14_F5, ButtonDown: 0x6A_30_18_FA,
            ButtonEdge: 0x5A_34_24_D2,
            ButtonDisabled: 0x16_0E_0A_C8, ButtonEdgeDisabled: 0x3A_2A_22_B4,
            TextDim: 0xB0_9A_8E_FF, TextDisabled: 0x6E_62_5A_FF),
        new("violet", "Cold Violet",
            Panel: 0x0A_08_14_D2, PanelEdge: 0x50_40_82_96,
            Accent: 0xA0_84_FF_FF,
            Button: 0x18_12_2C_EB, ButtonHover: 0x24_1C_42_F5, ButtonDown: 0x40_30_8A_FA,
            ButtonEdge: 0x46_3A_6E_D2,
            ButtonDisabled: 0x10_0C_1C_C8, ButtonEdgeDisabled: 0x2E_28_44_B4,
            TextDim: 0x9C_94_B8_FF, TextDisabled: 0x62_5C_76_FF),
        new("bloodline", "Bloodline",
            Panel: 0x12_06_08_D2, PanelEdge: 0x6E_1E_28_96,
            Accent: 0xFF_6E_96_FF,
            Button: 0x26_0A_10_EB, ButtonHover: 0x3A_10_18_F5, ButtonDown: 0x6E_14_28_FA,
            ButtonEdge: 0x5C_24_30_D2,
            ButtonDisabled: 0x18_0A_0C_C8, ButtonEdgeDisabled: 0x3C_22_28_B4,
            TextDim: 0xB4_94_9A_FF, TextDisabled: 0x70_5C_60_FF),
        new("abyss", "Abyss",
            Panel: 0x0C_06_10_D2, PanelEdge: 0x5A_28_5A_96,
            Accent: 0xE6_5A_C8_FF,
            Button: 0x1E_0C_22_EB, ButtonHover: 0x2E_12_36_F5, ButtonDown: 0x5A_1A_66_FA,
            ButtonEdge: 0x4C_24_50_D2,
            ButtonDisabled: 0x12_0A_14_C8, ButtonEdgeDisabled: 0x34_24_38_B4,
            TextDim: 0xA8_94_AE_FF, TextDisabled: 0x6A_5C_6E_FF),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate Id, which would fail the whole HudThemes type
    /// initialiser. Because Ordinal is case-sensitive, "Default" does not match "default".
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, HudTheme> Ids =
        All.ToDictionary(t => t.Id, System.StringComparer.Ordinal);

    // Null for anything not in the set, so callers validate with no catch.
    public static HudTheme? Find(string? id) =>
        id is not null && Ids.TryGetValue(id, out var theme) ? theme : null;
}

// Palette quality rules for whole palettes: Check is the one implementation every member of
// HudThemes.All is held to.
//
// Why these numbers:
//  * Text is the colour text is drawn in, (222,230,240); the contrast floors are computed
//    against it and the actual panel, composited over both black and white.
//  * 4.5:1 is the WCAG AA floor for normal-size text; 3:1 is the floor for non-text graphics
//    (the WCAG 2.1 rule for UI components), which is what a chosen accent colour is.
//  * A panel's alpha must lie between MinPanelAlpha and MaxPanelAlpha.
//  * An accent colour must read as its own colour, AccentDeltaE = 20, and chrome must not read
//    as one of the meaning colours, ChromeDeltaE = 10.
public static class HudThemeRules
{
    /// <summary>
    /// Unlike the theme fields, this is RGB with no alpha byte.
    /// </summary>
    public const uint Text = 0xDE_E6_F0;
    public const double MinText = 4.5;
    public const double MinTextDim = 3.0;
    public const double AccentDeltaE = 20.0;
    public const double ChromeDeltaE = 10.0;
    /// <summary>
    /// 180 / 255 is about 71% cover and 235 / 255 about 92%.
    /// </summary>
    public const byte MinPanelAlpha = 180;
    public const byte MaxPanelAlpha = 235;
    // Every meaning colour across the HUD, as RGB. A theme may never be within ChromeDeltaE of
    // any one of them, so a palette can never imitate another reading of the HUD.
    public static readonly uint[] MeaningColours =
    [
        0x46_C8_F5, 0xB0_D2_EC, 0x78_D6_AA, 0xEC_C4_64, 0x50_C4_FF, 0xF0_50_46,
        0xC8_CE_D6, 0x6E_DC_82, 0xF0_AA_3C, 0x56_B4_E9, 0x00_AA_7D,
        0xF0_E4_42, 0xE6_6E_14, 0xE1_E1_E1
    ];

    // Null when the theme passes, otherwise the one rule it breaks.
    public static string? Check(HudTheme t)
    {
        // Default's Panel alpha of 0xCD = 205 lies inside 180-235.
        var alpha = (byte)(t.Panel & 0xFF);
        if (alpha is < MinPanelAlpha or > MaxPanelAlpha)
            return $"{t.Id}: panel alpha {alpha} is outside {MinPanelAlpha}-{MaxPanelAlpha}";

        // Check stops at the first failure, so this order decides which message a theme that
        // breaks several rules reports.
        foreach (var (name, rgba) in new[]
                 { ("Panel", t.Panel), ("Button", t.Button), ("ButtonHover", t.ButtonHover), ("ButtonDown", t.ButtonDown) })
        {
            // Text is already RGB, so it is not shifted, but the button or panel colour keeps its
            // alpha for compositing.
            var worst = WorstContrast(Text, rgba);
            if (worst < MinText) return $"{t.Id}: Text on {name} is {worst:0.0}:1, below {MinText}:1";
        }

        // Shifting by 8 drops TextDim's alpha byte, so it is measured as an opaque colour.
        var dim = WorstContrast(t.TextDim >> 8, t.Panel);
        if (dim < MinTextDim) return $"{t.Id}: TextDim on Panel is {dim:0.0}:1, below {MinTextDim}:1";

        var accentContrast = WorstContrast(t.Accent >> 8, t.Panel);
        if (accentContrast < MinTextDim) return $"{t.Id}: Accent on Panel is {accentContrast:0.0}:1, below {MinTextDim}:1 (headings are drawn in it)";

        // The accent must clear the stricter AccentDeltaE here, so the chrome pass below never
        // fails on Accent.
        var (nearest, de) = Nearest(t.Accent >> 8);
        if (de < AccentDeltaE)
            return $"{t.Id}: Accent #{t.Accent >> 8:X6} is ΔE {de:0.0} from the meaning colour #{nearest:X6} (at least {AccentDeltaE})";

        // Every colour of the set must stay ChromeDeltaE clear of every meaning colour.
        foreach (var (name, rgba) in t.Colours())
        {
            // Only RGB is compared, so two colours that differ only in alpha measure the same.
            var (family, dist) = Nearest(rgba >> 8);
            if (dist < ChromeDeltaE)
                return $"{t.Id}: {name} #{rgba >> 8:X6} is ΔE {dist:0.0} from the meaning colour #{family:X6} (at least {ChromeDeltaE})";
        }

        // Null means the theme broke none of the rules above.
        return null;
    }

    // The meaning colour (as RGB) in MeaningColours nearest `rgb` by MarkingRules.DeltaE, the
    // metric every threshold above is measured in.
    public static (uint Rgb, double DeltaE) Nearest(uint rgb) => MeaningColours
        .Select(m => (Rgb: m, DeltaE: MarkingRules.DeltaE(rgb, m)))
        .MinBy(x => x.DeltaE);

    // Worst contrast of a fully-opaque foreground over a (possibly translucent) background,
    // composited over black and over white.
    public static double WorstContrast(uint fgRgb, uint backRgba) => Math.Min(
        MarkingRules.Contrast(fgRgb, Over(backRgba, 0x00_00_00)),
        MarkingRules.Contrast(fgRgb, Over(backRgba, 0xFF_FF_FF)));

    // Source-over of an RGBA colour onto an opaque RGB one, RGB out.
    public static uint Over(uint rgba, uint under)
    {
        // The low byte is alpha, so 0xCD gives 205 / 255 ≈ 0.804.
        var a = (rgba & 0xFF) / 255.0;
        uint Mix(int shift)
        {
            // Shift plus 8 because the RGBA input keeps red at bits 24-31, while the opaque RGB
            // under it keeps red at bits 16-23.
            var s = (rgba >> (shift + 8)) & 0xFF;
            var u = (under >> shift) & 0xFF;
            // Over white with Default's Panel, red gives 9 × 0.804 + 255 × 0.196 ≈ 57.2, which
            // rounds to 57.
            return (uint)Math.Round(s * a + u * (1 - a));
        }
        // The output is packed back as 24-bit RGB with no alpha byte, ready to pass to
        // MarkingRules.
        return (Mix(16) << 16) | (Mix(8) << 8) | Mix(0);
    }
}
