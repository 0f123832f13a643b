using System.Collections.Generic;

namespace So.Sim.Fitting;

/// <summary>
/// A class archetype: the built hull. It carries the module slots the template
/// mounts and the intrinsic stats the hull contributes.
/// </summary>
/// <param name="ClassName">The class name.</param>
/// <param name="Tier">Numeric tier.</param>
/// <param name="Sockets">The module slots (S/M/L) the class template mounts.</param>
/// <param name="DetectionFactor">Shared detection multiplier.</param>
/// <param name="Special">The class-unique special.</param>
/// <param name="TemplateId">The template id.</param>
/// <param name="Mass">Ship mass.</param>
/// <param name="Accel">Drive acceleration.</param>
/// <param name="Turn">Turn rate.</param>
/// <param name="VMax">Top speed.</param>
/// <param name="Shield">Intrinsic shield value.</param>
/// <param name="Armour">Intrinsic armour value.</param>
/// <param name="Hull">Intrinsic structural.</param>
/// <param name="Grid">Grid value.</param>
/// <param name="Hold">Intrinsic cargo capability.</param>
/// <param name="Berths">The crew berths.</param>
/// <param name="HullPrice">Buy-a-hull cost in credits.</param>
/// <param name="MakerM">The maker output multiplier read off the template.</param>
/// <param name="TemplateSockets">The hull's fixed mounts, separate from the <paramref name="Sockets"/> slots.</param>
public sealed record ClassTemplate(string ClassName, int Tier, string Sockets,
    double DetectionFactor, double Special, string TemplateId, double Mass,
    double Accel, double Turn, double VMax, double Shield, double Armour,
    double Hull, double Grid, double Hold, int Berths, long HullPrice,
    double MakerM, string TemplateSockets)
{
    /// <summary>The score authored for this class.</summary>
    public double AuthoredScore { get; init; }
}

/// <summary>
/// One authored hull's model and socket layout, keyed by the model path it serves.
/// </summary>
/// <param name="Emitters">
/// The per-template emitter node names of the hull's model, or null when none are known.
/// </param>
public sealed record ModelSockets(string Model, double Length, double Width,
    IReadOnlyList<(string Name, string Type, double Dx, double Dy)> Sockets,
    string? StandIn = null, double Scale = 1.0,
    IReadOnlyDictionary<string, string>? Emitters = null);

/// <summary>
/// A tier notch's absolute increment for the physical fields.
/// </summary>
public sealed record TierReference(double Seu, double Durability, double Hold, double Grid,
    double Detection, int Jumps, double Regen, double Accel, double Turn, double VMax);
