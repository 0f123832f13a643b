/*
 * Holds the immutable, init-only settings of one marking style, placed in a Slot, with defaults
 * for ink, player shape, number format, repeat and gain.
 */
namespace So.Contracts;

public sealed record MarkingStyle
{
    public required string Id { get; init; }
    public required string Slot { get; init; }
    public required string People { get; init; }
    public required string Name { get; init; }
    public MarkMode Mode { get; init; }
    public MarkShape Shape { get; init; }
    public MarkShape PlayerShape { get; init; } = MarkShape.Pip;
    public uint Ink { get; init; } = 0xE8E6DCu;
    public uint PlayerInk { get; init; }
    public uint? Plate { get; init; }
    public bool AlwaysPlate { get; init; }
    /// <summary>
    /// Composite format with one argument; the default pads to three digits, so 7 becomes 007.
    /// </summary>
    public string NumberFormat { get; init; } = "{0:000}";
    public int Repeat { get; init; } = 1;
    public float Slant { get; init; }
    public MarkShape Lead { get; init; }
    public uint[] Variants { get; init; } = [];
    public uint[] VariantPlates { get; init; } = [];
    public int[] VariantRepeats { get; init; } = [];
    public bool Pattern { get; init; }
    public bool Earned { get; init; }
    public bool Team { get; init; }
    public float Gain { get; init; } = 2.2f;
    public float FadePixels { get; init; }
    /// <summary>
    /// Only the exact, case-sensitive slots nameplate and number count as text.
    /// </summary>
    public bool IsText { get => Slot is "nameplate" or "number"; }
}
