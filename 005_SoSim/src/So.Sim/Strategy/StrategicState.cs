using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.Sim.Strategy;

/// <summary>
/// Flows only add or subtract, so Expected can be checked at any time. Opened 1000, Minted 200,
/// Burned 50 and Escrowed 100 with no player flows gives 1050. Traded stays out because civ-to-civ
/// moves leave the total unchanged.
/// </summary>
public sealed class MoneyLedger
{
    public long Opened { get; set; }
    public long Minted { get; set; }
    public long Burned { get; set; }
    public long FromPlayers { get; set; }
    public long ToPlayers { get; set; }
    /// <summary>Credits that moved between two civ wallets.</summary>
    public long Traded { get; set; }
    /// <summary>Order-book escrow opened against the civilisations' treasuries.</summary>
    public long Escrowed { get; set; }
    public long Looted { get; set; }

    /// <summary>Where the ledger says the money should stand, recomputed from the flows
    /// rather than carried.</summary>
    public long Expected => Opened + Minted - Burned + FromPlayers - ToPlayers - Escrowed;
}

/// <summary>A raid's haul and its cost.</summary>
public sealed class RaidTally
{
    public long Won { get; set; }
    public long Lost { get; set; }
    public double ShipsLost { get; set; }
    /// <summary>Cargo tonnage stolen.</summary>
    public double Tonnes { get; set; }
    public int GangsBorn { get; set; }
    public int Promoted { get; set; }
}

/// <summary>A commissioned vanity liner and the route it sails.</summary>
public sealed class CelebrityShip
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public CelebrityKind Kind { get; set; }
    public int Civ { get; set; }                 // the world that owns and flies it
    public int[] Route { get; set; } = Array.Empty<int>();
    /// <summary>
    /// StopAt divides by this, so zero throws DivideByZeroException. With 36 and a three-stop
    /// Route, tick 100 gives 100/36 = 2, which is Route[2]. Tick 110 gives 3 % 3 = 0 and wraps to
    /// Route[0]. A negative tick yields a negative index and throws.
    /// </summary>
    public int StopTicks { get; set; } = 36;
    public int Escorts { get; set; }
    public string Owner { get; set; } = "";

    /// <summary>The system she is at during the stop containing <paramref name="tick"/>.</summary>
    public int StopAt(long tick) =>
        Route.Length == 0 ? -1 : Route[(int)((tick / StopTicks) % Route.Length)];
}

/// <summary>A colony ship on its way to settle a system.</summary>
public sealed class ColonyVoyage
{
    public int Civ { get; set; }
    public int From { get; set; }
    public int Target { get; set; }
    public long Launched { get; set; }
    public long Arrive { get; set; }
}

public sealed class StrategicState
{
    /// <summary>
    /// Version defaults to this, so a new state is stamped current. A JSON without a Version
    /// property also loads as current, because the serializer keeps the initialiser value for
    /// missing properties.
    /// </summary>
    public const int CurrentVersion = 10;
    public int Version { get; set; } = CurrentVersion;
    public ulong Seed { get; set; }
    public long Tick { get; set; }
    public long CarryMs { get; set; }     // a tick's leftover ms
    /// <summary>
    /// Ids start at 1, so 0 is never issued by this counter's start.
    /// </summary>
    public long NextNewsId { get; set; } = 1;
    public int NextRebellionId { get; set; } = 1;
    public int UntouchedSince { get; set; }
    public bool LocksScheduled { get; set; }
    public long QuotaMonth { get; set; }
    public int SpacefarersThisMonth { get; set; }
    public int PowersThisMonth { get; set; }
    public int AbandonedSystems { get; set; }
    public List<Civ> Civs { get; set; } = new();
    /// <summary>
    /// Starts empty rather than null, so a fresh state has no systems.
    /// </summary>
    public SystemCell[] Systems { get; set; } = Array.Empty<SystemCell>();
    public List<Relation> Relations { get; set; } = new();
    public List<War> Wars { get; set; } = new();
    public List<Rebellion> Rebellions { get; set; } = new();
    public List<NewsItem> News { get; set; } = new();
    public List<ArtRequest> ArtRequests { get; set; } = new();
    public List<CelebrityShip> Celebrities { get; set; } = new();
    public List<NativePeople> Peoples { get; set; } = new();
    public long LastAwakening { get; set; } = -1000000;
    public MoneyLedger Money { get; set; } = new();
    public List<Pact> Pacts { get; set; } = new();
    public List<Threat> Threats { get; set; } = new();
    public List<CivOrder> Orders { get; set; } = new();
    public List<PlayerPact> PlayerPacts { get; set; } = new();
    public List<PlayerWar> PlayerWars { get; set; } = new();
    public RaidTally Raids { get; set; } = new();
    public List<ColonyVoyage> Voyages { get; set; } = new();
    public List<So.Sim.Traffic.NpcPilotRecord> NpcPilots { get; set; } = new();
    public List<So.Sim.Traffic.NpcOfferRecord> NpcOffers { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Straight to UTF-8 bytes, skipping the intermediate string.</summary>
    public byte[] ToUtf8Json() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>
    /// Deserialize returns null for the literal "null", which is turned into InvalidDataException
    /// here. An empty or malformed string throws JsonException from the serializer instead.
    /// </summary>
    public static StrategicState FromJson(string json) =>
        JsonSerializer.Deserialize<StrategicState>(json, Json)
        ?? throw new InvalidDataException("Empty strategic state.");

    /// <summary>
    /// Built once and reused, so serializer metadata is not rebuilt on every call. Default options
    /// match names case-sensitively and write enums as numbers. Reordering CivKind, PactKind,
    /// NewsKind or CelebrityKind would therefore change what saved states mean.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = false };
}
