using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using So.Sim;

namespace So.Client;

/// <summary>
/// One mask set's detail: its directory, the model it belongs to, its looks, the channel
/// each name maps to, and the default recipes.
/// </summary>
internal sealed record PaintMaskSet(string Dir, string Model, bool Organic, string Base, bool Accent,
    int DetailSize, IReadOnlyDictionary<string, PaintLook> Looks,
    IReadOnlyDictionary<string, int> Channels, string[] Defaults, bool MapsPresent,
    bool Partial = false)
{
    /// <summary>
    /// The textures folder inside the set's directory.
    /// </summary>
    public string Textures => Path.Combine(Dir, "textures");
}

/// <summary>
/// One look recipe, resolved: its zone colors, metal, wear, grime, bare and glow settings,
/// an optional light override, the secondary-accent switch, the chroma value and the
/// per-channel materials, plus an optional title for the menu.
/// </summary>
internal sealed record PaintLook(bool Organic, Vector4[] Zones, Vector4 Metal, float Wear,
    float OrmMix, Vector3 Grime, Vector3 Bare, Vector3 Glow, float GlowRatio,
    Vector3? LightOverride, bool SecondaryAccentOnly, float Chroma,
    IReadOnlyDictionary<string, Vector3> Materials) { public string? Title { get; init; } }

/// <summary>
/// A mask set and one of its looks -- the unit of paint request. Key joins the set's
/// directory and the look name; Look throws when the set has no such look.
/// </summary>
internal sealed record PaintMaskLook(PaintMaskSet Set, string LookName)
{
    /// <summary>
    /// Resolved through PaintMasks.LookOf on every read, so nothing is cached here. An unknown look
    /// name throws KeyNotFoundException carrying the name, never returns null.
    /// </summary>
    public PaintLook Look => PaintMasks.LookOf(Set, LookName)
        ?? throw new KeyNotFoundException(LookName);
    /// <summary>
    /// The set's directory and the look name joined by '#': directory "a/b" and look "rust" give
    /// "a/b#rust", so one look name under two sets yields two keys.
    /// </summary>
    public string Key => Set.Dir + "#" + LookName;
}
