namespace So.Contracts;

/// <summary>
/// A profile frame: what is drawn around someone's portrait.
/// Colours are 0xRRGGBB.
/// </summary>
public sealed record FrameStyle(
    string Id,
    string Name,
    FrameShape Shape,
    uint Edge,
    uint Glow,
    float Width);

/// <summary>
/// The colour behind the portrait, as a gradient from top to bottom with a pattern over it.
/// </summary>
public sealed record BackgroundStyle(
    string Id,
    string Name,
    uint Top,
    uint Bottom,
    BackgroundPattern Pattern,
    uint Ink);

/// <summary>
/// A full-panel scene for the profile backdrop.
/// </summary>
public sealed record BackdropStyle(
    string Id,
    string Name,
    uint TintA,
    uint TintB,
    float Nebula,
    float Band,
    float Stars,
    uint Haze,
    float HazeStrength,
    float Seed);
