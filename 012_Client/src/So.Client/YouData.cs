/*
 * An immutable snapshot of the player's own state for the side panel, with init-only properties
 * and non-null defaults for most strings and lists, so a partly filled instance still renders.
 * TranslatorSales searches the module stock of known ports around the current system, keeps
 * translator-capable modules and returns at most three.
 */
using So.Contracts;
using So.ClientCore;
using So.ClientCore.Tutorial;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Client;

/// <summary>What the side panel shows of your own ship, ledger, homes and records.</summary>
sealed record YouData
{
    public string Name { get; init; } = "";
    public string Hull { get; init; } = "";
    public string Tier { get; init; } = "";
    /// <summary>
    /// The cast fixes which SkillSet constructor overload the null argument binds to.
    /// </summary>
    public SkillSet Skills { get; init; } = new((SkillCatalog?)null);
    public IReadOnlyDictionary<string, string> Selected { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Nullable, so an unknown balance stays distinct from zero credits.
    /// </summary>
    public long? Credits { get; init; }
    public LedgerSummary? Ledger { get; init; }
    public CommandReceipt? Receipt { get; init; }
    public IReadOnlyList<YouShip> Ships { get; init; } = [];
    public IReadOnlyList<YouHolding> Holdings { get; init; } = [];
    public IReadOnlyList<ColonyInfo> Colonies { get; init; } = [];
    public IReadOnlyList<string> Reports { get; init; } = [];
    public IReadOnlyList<LanguageInfo> Languages { get; init; } = [];
    public int LanguageSheets { get; init; }
    public FamilyGraphView? Graph { get; init; }
    public IReadOnlyList<TextItemInfo> OwnedTexts { get; init; } = [];
    // who sells a translator module in the known galaxy
    public Func<IReadOnlyList<(string Port, int Jumps, long Price, string Module)>>? FindTranslators { get; init; }
    /// <summary>
    /// Each instance that does not set Now captures the UTC time at its own construction.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;
    public HullTraining? Training { get; init; }
    public AugmentView? Augments { get; init; }
    public IReadOnlyList<YouHolding> Encounters { get; init; } = [];
    public string? Face { get; init; }
    public ProfileLook Look { get; init; }
    public bool Looks { get; init; }
    public StandingView? Standing { get; init; }
    public RecordsView? Records { get; init; }
    public CodexView? Codex { get; init; }
    public IReadOnlyList<YouCodexCard> CodexCards { get; init; } = [];
    public YouBoard? Board { get; init; }
    public YouCharts? Charts { get; init; }
    public IReadOnlyList<(string Mark, bool Yours)> Marks { get; init; } = [];
    public ReturnHomeManifest? ReturnHome { get; init; }
    public int ReturnHomeUpdates { get; init; }
    public bool Flying { get; init; }
    public CompetitionsView? Competitions { get; init; }
    public IReadOnlyList<uint> Route { get; init; } = [];
    public bool Docked { get; init; }
    public Func<uint, string>? SystemName { get; init; }
    public EscapeRecord? Escape { get; init; }

    // the first three translator modules for sale in known systems, with port, jumps, price and name
    internal static IReadOnlyList<(string Port, int Jumps, long Price, string Name)> TranslatorSales(GameClient online)
    {
        // When not docked, 0 is passed as the body id.
        var stocked = KnownElsewhere.Modules(
            online.Galaxy, MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default),
            online.Known, online.SystemId, online.DockedBody?.Id ?? 0);
        // The property pattern rejects a null Find result as well as a zero cap, so the second
        // Find only sees known modules. Take comes after the filter, so five translator listings
        // yield the first three in the order KnownElsewhere returns them, and ToList runs the
        // query once.
        return stocked.Where(m => Modules.Find(m.Module) is { TranslatorCap: > 0 })
            .Select(m => (m.Port, m.Jumps, m.Price, Name: Modules.Find(m.Module).Name))
            .Take(3).ToList();
    }
}
