using System.Collections.Generic;
using So.Sim.Mining;

namespace So.Sim.Economy;

public sealed record Commodity(
    string Id,
    string Name,
    CommodityKind Kind,
    GoodClass Class,
    double Price,
    int Ore,
    string Tier,
    string Source,
    IReadOnlyList<string> Made,
    IReadOnlyList<string> Bought)
{
    /// <summary>
    /// Every kind other than Good counts as a material.
    /// </summary>
    public bool IsMaterial => Kind != CommodityKind.Good;
    /// <summary>
    /// Ore is cast without a range check, so it must hold a number that OreType defines.
    /// </summary>
    public OreType OreType => (OreType)Ore;
    public bool Cold { get; init; }
    public bool Side { get; init; }
    public string Contraband { get; init; } = "";// "" | "B" | "C"
    /// <summary>
    /// Reads only Contraband, so entries in ContrabandBy never change this result, even one keyed
    /// "sol".
    /// </summary>
    public bool BannedInCore => Contraband is "B" or "C";
    public bool War { get; init; }
    public bool Ammo { get; init; }
    // Who actually runs the plant that makes this.
    public string People { get; init; } = "";
    // Legality follows the jurisdiction. ContrabandBy holds
    // per-jurisdiction classes; "sol" uses Contraband, and any other
    // jurisdiction without an entry counts as legal.
    public IReadOnlyDictionary<string, string> ContrabandBy { get; init; } =
       new Dictionary<string, string>();

    public string ClassIn(string jurisdiction) =>
        jurisdiction == "sol" ? Contraband
        : ContrabandBy.GetValueOrDefault(jurisdiction, "");

    /// <summary>
    /// Only classes B and C ban, so any other class string counts as legal here.
    /// </summary>
    public bool BannedIn(string jurisdiction) =>
        ClassIn(jurisdiction) is "B" or "C";
}

public sealed record MarketClassSpec(
    MarketClass Class, double Qh, double HalfLifeHours, int MinDemanded);

// One price band per scarcity class.
public sealed record PriceBand(double Below, double Producer, double Consumer);

// Tuning for a tiered material: demand size, price floor, the
// diminishing returns curve, and the player ceiling ladder and its cap.
public sealed record MaterialTierSpec(
    double Qh, double Floor, double Beta, double Slope, double Cap,
    bool NpcSells = true)
{
    public int SellWithin { get; init; }
}
