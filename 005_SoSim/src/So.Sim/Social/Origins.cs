using System.Linq;

namespace So.Sim.Social;

/// <summary>Someone a character can stand with.</summary>
public sealed record OriginDef(
    string Id,
    string People,   // who the origin calls its own.
    string Holder,   // the faction that holds this start.
    string Capital,  // its faction hub.
    string StartPort,
    string EvacuationSystem,
    string EvacuationBody,
    string EvacuationName,
    string StarterHull,
    string Police,
    string Language)
{
    /// <summary>What this origin's people call themselves, short of the state's own title.</summary>
    public string ShortPeople { get; init; } = "";
}

/// <summary>The three origins a character can start as, looked up by id.</summary>
public static class Origins
{
    /// <summary>
    /// Of falls back to this origin for any unknown id. HoldingOf never returns it, so a Sol-held
    /// system yields null there.
    /// </summary>
    public const string Sol = "sol";
    /// <summary>
    /// Ids differ from faction names. Of and IsKnown match these strings, while HoldingOf matches
    /// "Calcine" and "Ossari".
    /// </summary>
    public const string Calcine = "ai";
    public const string Ossari = "organic";

    /// <summary>The origin with this id, else Sol.</summary>
    public static OriginDef Of(string id) => All.FirstOrDefault(o => o.Id == id) ?? SolOrigin;

    /// <summary>What this origin's people call themselves. Null for an unknown id.</summary>
    public static string? PeopleName(string id) => All.FirstOrDefault(o => o.Id == id)?.ShortPeople;

    /// <summary>Whether this id is one of the three origins the character can start as.</summary>
    public static bool IsKnown(string id) => All.Any(o => o.Id == id);

    /// <summary>The origin holding <paramref name="s"/>'s system, or null when none of the
    /// non-Sol origins holds it.</summary>
    public static OriginDef? Holding(World.StarSystem? s) => HoldingOf(s?.Faction);

    /// <summary>The origin of a holder by its faction name; null for any other holder.</summary>
    public static OriginDef? HoldingOf(string? holder) => holder switch
    {
        "Calcine" => CalcineOrigin,
        "Ossari" => OssariOrigin,
        _ => null,
    };

    /// <summary>The Sol Compact's origin.</summary>
    public static readonly OriginDef SolOrigin = new(Sol, "Sol Compact", "Sol", "Sol",
        "Earth", "Sol", "Earth", "the Earth custody yard", "core:hull/starter", "Sol patrols",
        "")
    { ShortPeople = "Sol" };

    /// <summary>The Calcine origin.</summary>
    public static readonly OriginDef CalcineOrigin = new(Calcine, "the Calcine", "Calcine", "Clockface",
        "Clockface 1", "Coldstore", "Coldstore Vaults", "the Coldstore vaults",
        "core:hull/ai_qy_primer", "Strikework patrols", "Even Protocol")
    { ShortPeople = "Calcine" };

    /// <summary>The Ossari origin.</summary>
    public static readonly OriginDef OssariOrigin = new(Ossari, "the Ossari", "Ossari", "Tidepool",
        "Wetdock", "Tidepool", "Tidepool", "the Brood Cellars of Tidepool",
        "core:hull/org_wd_sprout", "Nettlebed patrols", "Brine")
    { ShortPeople = "Ossari" };

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below the three origins or
    /// it would hold nulls. Of, PeopleName and IsKnown all search it, and on a repeated id the
    /// earliest entry wins.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<OriginDef> All =
    [
        SolOrigin, CalcineOrigin, OssariOrigin,
    ];
}
