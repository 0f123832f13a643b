using System.Collections.Generic;

namespace So.Sim.Fitting;

/// <summary>Hull (ship-class) record (hulls.md §1.2).</summary>
public sealed record HullSpec(
    string Id, string Name, string Model, string ClassName,
    int Tier, Licences.HullFamily Family, string Faction, string Maker,
    string Species, string Origin, double MakerM, double Premium,
    string Kind, string VariantOf,
    double Mass, double Accel, double Turn, double VMax,
    double Shield, double Armour, double Hull, double Regen, double HitRadius,
    double Grid, double Hold, double RefHold, double HoldOwn, double Detection,
    int Jumps, int Berths, string SocketsClass, long HullPrice, string Phase,
    IReadOnlyList<string> Sellers, string MinStanding, bool NpcOnly,
    /// <summary>Socket slots (hulls.md §3).</summary>
    IReadOnlyList<SocketDef> Sockets,
    /// <summary>Faction raw layout (hulls.md §6.2).</summary>
    IReadOnlyList<LayoutEntry> Factory,
    /// <summary>Model-owned socket layout comment (hulls.md §6.1).</summary>
    IReadOnlyList<string> ModelSockets,
    string Standard = "sol")
{
    /// <summary>Factory DEFAULT model — model-bound livery (hulls.md §1.4 /
    /// paint-decals.md).</summary>
    public string Paint { get; init; } = "";
}
