using System.Runtime.CompilerServices;

namespace So.UI;

/// <summary>One character's quad: offsets from the pen position, size in pixels, atlas coordinates and advance.</summary>
public readonly record struct Glyph(
    float OffsetX, float OffsetY,
    float Width, float Height,
    float U0, float V0, float U1, float V1,
    float Advance);
