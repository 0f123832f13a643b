using So.Sim.Mining;
using System.Text.Json.Serialization;

namespace So.ClientCore.Tutorial;

/// <summary>Where and how the ship starts the tutorial.</summary>
public sealed record StartDef(
    double X,
    double Y,
    double Heading = 0.0,
    double Speed = 0.0,
    string? Docked = null);

/// <summary>Opening cargo.</summary>
public sealed record CargoDef(string Ore, double Tonnes)
{
    /// <summary>
    /// Derived from Ore through a throwaway RockDef, so cargo and rocks share one id-to-ore
    /// mapping. Any id other than "nickel_iron", "copper" or "water_ice" becomes Iron. It is kept
    /// out of JSON, so only the Ore string is written and read back.
    /// </summary>
    [JsonIgnore]
    public OreType OreType => new RockDef(0.0, 0.0, 0.0, Ore).OreType;
}

/// <summary>An ore mass drifting somewhere in the scan area.</summary>
public sealed record RockDef(double X, double Y, double Tonnes, string Ore = "iron")
{
    /// <summary>The ore a rock yields, by exact catalog id.</summary>
    [JsonIgnore]
    public OreType OreType => Ore switch
    {
        "nickel_iron" => OreType.NickelIron,
        "copper" => OreType.Copper,
        "water_ice" => OreType.WaterIce,
        _ => OreType.Iron,
    };
}

/// <summary>The tutorial's read on the current view.</summary>
public readonly record struct TutorialView(
    double ViewWidth,
    bool MapOpen,
    uint MapSelection,
    bool GalaxyOpen = false,
    uint? Plotted = null,
    bool TradeOpen = false,
    bool FitOpen = false,
    bool CraftOpen = false,
    bool FleetOpen = false,
    bool ColonyOpen = false,
    bool AssistantOpen = false);

/// <summary>One coach prompt.</summary>
public readonly record struct TutorialAsk(string Text, bool HelpOnly = false, bool Confirm = false);

/// <summary>The module accepted by a fitting socket.</summary>
public readonly record struct TutorialFit(string Socket, string Module);
