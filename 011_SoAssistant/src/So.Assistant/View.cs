using So.Catalog;
using So.Contracts;

namespace So.Assistant;

/// <summary>
/// Everything the assistant is allowed to know about the world: the system
/// around the player, its readable market, the player's own standing, and the
/// public chat log.
/// </summary>
public sealed record AssistantView
{
    /// <summary>
    /// Matched against KnownSystems ids only after conversion to text, as SystemNameOf does.
    /// </summary>
    public uint SystemId { get; init; }
    /// <summary>
    /// Names default to empty strings so a partly filled view can be shown without null checks.
    /// </summary>
    public string SystemName { get; init; } = "";

    /// <summary>Body the player is docked at.</summary>
    public uint DockedBodyId { get; init; }
    public string DockedName { get; init; } = "";

    public bool InTutorial { get; init; }

    /// <summary>
    /// Collections default to empty arrays rather than null, so the lookups below can run on a view
    /// that sets only some fields.
    /// </summary>
    public IReadOnlyList<ViewBody> Bodies { get; init; } = Array.Empty<ViewBody>();
    public IReadOnlyList<ViewNamed> KnownSystems { get; init; } = Array.Empty<ViewNamed>();
    /// <summary>System ids on the way to the given system, by hops. null if unknown.</summary>
    public Func<uint, IReadOnlyList<uint>?> RouteTo { get; init; } = _ => null;

    // Credits and hold.

    public long Credits { get; init; }
    public IReadOnlyList<CargoLine> Hold { get; init; } = Array.Empty<CargoLine>();
    public double HoldFree { get; init; }

    // Prices here, if any market is readable.

    public IReadOnlyList<MarketLine> Market { get; init; } = Array.Empty<MarketLine>();
    /// <summary>Sales fee of the local exchange; 0.1 if none is readable.</summary>
    public double SaleFee { get; init; } = 0.1;

    // What can be built, if a yard is here.

    public IReadOnlyList<ViewNamed> Items { get; init; } = Array.Empty<ViewNamed>();
    public IReadOnlyList<ViewNamed> Recipes { get; init; } = Array.Empty<ViewNamed>();
    public IReadOnlyList<ViewSocket> Sockets { get; init; } = Array.Empty<ViewSocket>();
    /// <summary>Player-made modules, for fitting and for reference.</summary>
    public IReadOnlyList<ViewModule> Modules { get; init; } = Array.Empty<ViewModule>();

    /// <summary>Hull layouts a player can commission here.</summary>
    public IReadOnlyList<ViewNamed> Layouts { get; init; } = Array.Empty<ViewNamed>();

    /// <summary>Everything the player keeps at the system's base.</summary>
    public IReadOnlyList<FleetShipInfo> Fleet { get; init; } = Array.Empty<FleetShipInfo>();

    /// <summary>Worlds the player owns here.</summary>
    public IReadOnlyList<ColonyInfo> Colonies { get; init; } = Array.Empty<ColonyInfo>();

    /// <summary>Fuel summary of the docked ship.</summary>
    public FuelStatus Fuel { get; init; }

    // Repairs.
    public long RepairCost { get; init; }
    public bool HasRepairYard { get; init; }

    // Names of other players anywhere in the view, for scanning replies for
    // leaked names.
    public IReadOnlyList<string> OtherPlayerNames { get; init; } = Array.Empty<string>();

    /// <summary>Recent public chat, newest last.</summary>
    public IReadOnlyList<string> RecentChat { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The player's active and claimable missions, in authored wording, so a
    /// written reply can repeat the aim instead of the player retelling it.
    /// Empty when there are none.
    /// </summary>
    public IReadOnlyList<string> MissionText { get; init; } = Array.Empty<string>();

    /// <summary>Languages known to the player.</summary>
    public IReadOnlyList<ViewLanguage> Languages { get; init; } = Array.Empty<ViewLanguage>();

    /// <summary>
    /// The transmissions the player has heard. Empty when nothing has been
    /// picked up.
    /// </summary>
    public IReadOnlyList<ViewTransmission> Transmissions { get; init; } = Array.Empty<ViewTransmission>();

    /// <summary>Stamp of the last change to the language state.</summary>
    public long LanguageVersion { get; init; }

    // Lookups over the snapshot, so tools don't rescan.

    public string ItemName(string id) =>
        Items.FirstOrDefault(i => i.Id == id)?.Name ?? id;

    /// <summary>
    /// KnownSystems keeps ids as strings, so the numeric id is matched in its decimal form. An
    /// unknown id still yields text: 42 gives "#42".
    /// </summary>
    public string SystemNameOf(uint id) =>
        KnownSystems.FirstOrDefault(s => s.Id == id.ToString())?.Name ?? $"#{id}";

    /// <summary>
    /// Adds up every hold line of that commodity, so split lines count together (2.5 t and 1 t give
    /// 3.5 t). A commodity that isn't carried gives 0.
    /// </summary>
    public double InHold(string id) => Hold.Where(h => h.Commodity == id).Sum(h => h.Tonnes);
}
