using System.IO;

namespace So.Assets;

/// <summary>
/// A model whose bake folder supplies a part mask, per-part bone bases and a looks
/// document, from which tinted renders are derived.
/// </summary>
public sealed record PartialLookSource(string Model, string Out, string Bake, string Label)
{
    /// <summary>The part-mask PNG.</summary>
    public string Zones => Path.Combine(Bake, "zones.png");

    /// <summary>The per-part bone bases.</summary>
    public string Bones => Path.Combine(Bake, "bones.png");

    /// <summary>The looks document.</summary>
    public string LooksJson => Path.Combine(Bake, "looks.json");
}
