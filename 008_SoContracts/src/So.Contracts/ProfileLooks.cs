/*
 * Holds fixed tables of frame, background and backdrop looks and resolves look ids against them.
 * Each table of picked looks is indexed into an ordinal dictionary when the class is first used,
 * and the lookup methods and both IsBuiltIn overloads read only those dictionaries. Earned frames
 * sit in a separate list that only EarnedFrame searches, so Frame and IsBuiltIn do not recognise
 * their ids.
 */
namespace So.Contracts;

/// <summary>
/// The catalogue of built-in profile looks, keyed by id.
/// </summary>
public static class ProfileLooks
{
    /// <summary>
    /// These are frames that can be picked. Each id must be unique, because building the index from
    /// this list throws on a duplicate key when the class is first used.
    /// </summary>
    public static readonly IReadOnlyList<FrameStyle> Frames = new[]
    {
        new FrameStyle("frame.gunmetal",      "Gunmetal Line",  FrameShape.Line,      0x6E7884, 0x00000000, 2.0f),
        new FrameStyle("frame.navy_brackets", "Navy Brackets",  FrameShape.Brackets,   0x8FA6BF, 0x00000000, 2.5f),
        new FrameStyle("frame.salvage_notch", "Salvage Notch",  FrameShape.Notched,    0x9A6A44, 0x00000000, 2.5f),
        new FrameStyle("frame.bone_teeth",    "Bone Teeth",     FrameShape.Teeth,   0xCFC3A8, 0x00000000, 2.0f),
        new FrameStyle("frame.etched_lattice","Etched Lattice", FrameShape.Etched,   0x5C4E86, 0x9C7CFF, 1.5f),
        new FrameStyle("frame.gilt_double",   "Gilt Double",    FrameShape.Double,     0xC8A050, 0x00000000, 1.5f),
        new FrameStyle("frame.blood_studs",   "Blood Studs",   FrameShape.Studded,    0x7A1E26, 0x00000000, 2.5f),
    };

    /// <summary>
    /// Frames that are earned rather than picked.
    /// </summary>
    public static readonly IReadOnlyList<FrameStyle> EarnedFrames = new[]
    {
        new FrameStyle("enc.frame.tasted", "Tasted", FrameShape.Gawk, 0x6A6078, 0x5E7C52, 2.0f),
    };

    /// <summary>
    /// Scans the earned list in order using ordinal string equality, and returns null when nothing
    /// matches, including for a null id.
    /// </summary>
    public static FrameStyle? EarnedFrame(string id) =>
        EarnedFrames.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// These backgrounds serve the portrait_bg slot, and their ids must be unique for the same
    /// reason as the frames.
    /// </summary>
    public static readonly IReadOnlyList<BackgroundStyle> Backgrounds = new[]
    {
        new BackgroundStyle("bg.deep_navy",    "Deep Navy",     0x14223A, 0x05080F, BackgroundPattern.Scanlines, 0x000000),
        new BackgroundStyle("bg.ember_haze",   "Ember Haze",    0x3A160C, 0x0A0504, BackgroundPattern.Motes,     0x5A2A18),
        new BackgroundStyle("bg.reef_dark",    "Reef Dark",     0x0C2620, 0x030806, BackgroundPattern.Scanlines, 0x000000),
        new BackgroundStyle("bg.violet_static","Violet Static", 0x1E1436, 0x07050E, BackgroundPattern.Static,    0x3A2C66),
        new BackgroundStyle("bg.starfield",    "Cold Starfield",0x0A0E18, 0x020306, BackgroundPattern.Stars,     0xB8C4D8),
        new BackgroundStyle("bg.blood_scan",   "Blood Scan",    0x2C060A, 0x080102, BackgroundPattern.Motes,     0x4A0C12),
    };

    /// <summary>
    /// These backdrops serve the backdrop slot, and their ids must stay unique within this list.
    /// </summary>
    public static readonly IReadOnlyList<BackdropStyle> Backdrops = new[]
    {
        new BackdropStyle("backdrop.cold_dock",  "Cold Dock",   0x3A5C8C, 0x2A3444, 0.10f, 0.35f, 0.60f, 0x2A3A50, 0.10f, 11),
        new BackdropStyle("backdrop.ember_yard", "Ember Yard",  0x8C3A1A, 0x3A1A10, 0.22f, 0.25f, 0.50f, 0x5A2010, 0.14f, 23),
        new BackdropStyle("backdrop.old_reef",   "Old Reef",    0x1A6A50, 0x10302A, 0.20f, 0.20f, 0.40f, 0x0C3A2A, 0.12f, 37),
        new BackdropStyle("backdrop.lattice",    "Cold Lattice",0x5A3C9C, 0x241A44, 0.20f, 0.45f, 0.80f, 0x2A1A50, 0.08f, 41),
        new BackdropStyle("backdrop.black_void", "Black Void",  0x101418, 0x080A0C, 0.02f, 0.05f, 0.15f, 0x000000, 0.00f, 53),
        new BackdropStyle("backdrop.red_nebula", "Red Nebula",  0x9C1A24, 0x401018, 0.30f, 0.30f, 0.70f, 0x400810, 0.10f, 67),
        new BackdropStyle("backdrop.lodger_berth","The Next Room",0x8C6B3F,0x2A2014,0.04f, 0.10f, 0.05f, 0x3A2A14, 0.20f, 79),
    };

    /// <summary>
    /// Static fields initialise in textual order, so this index must stay below Frames; above it,
    /// the list would still be null when the dictionary is built.
    /// </summary>
    private static readonly Dictionary<string, FrameStyle> FrameIds =
        Frames.ToDictionary(f => f.Id, StringComparer.Ordinal);

    private static readonly Dictionary<string, BackgroundStyle> BackgroundIds =
        Backgrounds.ToDictionary(f => f.Id, StringComparer.Ordinal);

    private static readonly Dictionary<string, BackdropStyle> BackdropIds =
        Backdrops.ToDictionary(f => f.Id, StringComparer.Ordinal);

    /// <summary>
    /// Matching is exact and case-sensitive, so "frame.gunmetal" finds Gunmetal Line while
    /// "Frame.Gunmetal" gives null. A null id returns null instead of reaching TryGetValue, which
    /// would throw.
    /// </summary>
    public static FrameStyle? Frame(string? id) =>
        id is not null && FrameIds.TryGetValue(id, out var style) ? style : null;

    public static BackgroundStyle? Background(string? id) =>
        id is not null && BackgroundIds.TryGetValue(id, out var style) ? style : null;

    public static BackdropStyle? Backdrop(string? id) =>
        id is not null && BackdropIds.TryGetValue(id, out var style) ? style : null;

    /// <summary>
    /// Whether an asset id names a built-in look for the given slot.
    /// </summary>
    public static bool IsBuiltIn(string slot, string asset) => slot switch
    {
        "frame" => Frame(asset) is not null,
        "portrait_bg" => Background(asset) is not null,
        "backdrop" => Backdrop(asset) is not null,
        _ => false,
    };

    /// <summary>
    /// Checks the id against all three tables without a slot, so "bg.reef_dark" passes here
    /// although the slot overload returns false for it under "frame".
    /// </summary>
    public static bool IsBuiltIn(string asset) =>
        Frame(asset) is not null || Background(asset) is not null || Backdrop(asset) is not null;

    /// <summary>The file name a slot's picture sits under.</summary>
    public static string PictureFile(string slot) => slot switch
    {
        "frame" => "frame.png",
        "portrait_bg" => "background.png",
        _ => "backdrop.png",
    };
}
