using System.Globalization;
using So.Sim.Economy;
using So.Sim.World;

namespace So.Sim.Logistics;

/// <summary>
/// The job boards: what a market's board offers in a posting window, drawn from the seed,
/// the board and the window alone, so every reader of the same board sees the same offer.
/// A board posts freight, data and passenger work to its neighbours' markets, and the
/// missions of the catalog whose desk fits it. Pay is the board's tier rate for the
/// planner minutes the job takes.
/// </summary>
public sealed class JobBoards
{
    /// <summary>A board's offers turn over each hour.</summary>
    public const long WindowSeconds = 3600;
    public const string JobPrefix = "job.";
    public const string MissionPrefix = "mjob.";
    public const string CivOrderPrefix = "civ.";
    public const string SciencePrefix = "sci.";
    public const string MedicalPrefix = "med.";
    public const string LegsPrefix = "legs:";
    /// <summary>The share of a board's windows that post a mission when one fits.</summary>
    public const double MissionShare = 0.35;
    /// <summary>Gates of a circuit course stand on a ring this far out, in metres.</summary>
    public const double GateRingMin = 15_000, GateRingMax = 40_000;
    public const int GatesPerRing = 8;

    /// <summary>The credits a planner minute pays at each tier: the tier's hourly rate.</summary>
    public static readonly double[] PaidRate = Social.Rates.Nph.Select(r => r / 60).ToArray();

    /// <summary>The deadline as a multiple of the planner minutes, by urgency: relaxed, standard, rush.</summary>
    public static readonly double[] UrgencyS = [3.0, 2.0, 1.5];

    /// <summary>The tonnes a freight offer carries at each tier, least and most: the band doubles a tier.</summary>
    public static readonly (double Min, double Max)[] CargoBand =
        Enumerable.Range(0, 7).Select(t => (10.0 * (1 << t), 40.0 * (1 << t))).ToArray();

    private static readonly JobKind[] Posted = [JobKind.Delivery, JobKind.Supply, JobKind.DataCourier, JobKind.Passenger];

    private readonly Galaxy _galaxy;
    private readonly EconomyCatalog _economy;
    private readonly Dictionary<uint, MarketSpec[]> _bySystem;
    private readonly ulong _seed;

    public JobBoards(Galaxy galaxy, EconomyCatalog economy, IEnumerable<MarketSpec> specs, ulong seed)
    {
        _galaxy = galaxy;
        _economy = economy;
        _bySystem = specs.GroupBy(s => s.SystemId).ToDictionary(g => g.Key, g => g.OrderBy(s => s.BodyId).ToArray());
        _seed = seed;
    }

    /// <summary>The posting window a moment falls in.</summary>
    public static long WindowAt(long unix) => unix / WindowSeconds;

    /// <summary>The region whose desks serve a system: its origin, or the frontier.</summary>
    public string RegionKey(uint system) => _galaxy.HomeOriginOf(system) ?? "frontier";

    /// <summary>Whether a mission's desk stands at this market: class, holder, region and security in its bounds.</summary>
    public bool MissionFits(MarketSpec s, MissionTemplate t)
    {
        var p = t.Place;
        if (!Enum.TryParse<MarketClass>(p.ClassMin, out var min)) min = MarketClass.Outpost;
        if (!Enum.TryParse<MarketClass>(p.ClassMax, out var max)) max = MarketClass.Capital;
        if (s.Class < min || s.Class > max) return false;
        if (p.Region != "any" && p.Region != RegionKey(s.SystemId)) return false;
        var system = _galaxy.Find(s.SystemId);
        var security = system?.Security ?? 0;
        if (security < p.SecurityMin || security > p.SecurityMax) return false;
        return p.Holder switch
        {
            "any" => true,
            "empire" => system is { Faction.Length: > 0 },
            var holder => system?.Faction == holder,
        };
    }

    /// <summary>Whether a live mission has a place to send the work: another market within a jump.</summary>
    public bool MissionTargetsExist(MarketSpec s, MissionTemplate t) =>
        !t.Live || Targets(s).Any();

    /// <summary>The offer a board posts in a window, or null when it posts nothing.</summary>
    public JobOffer? Offer(MarketSpec board, long window)
    {
        var rng = new SplitMix(SplitMix.Mix(_seed, SplitMix.Mix(board.SystemId, board.BodyId), (ulong)window));
        var system = _galaxy.Find(board.SystemId);
        var security = system?.Security ?? 0;
        int tier = Math.Clamp((int)Math.Floor((1 - security) * 7), 0, 6);
        string faction = system is { Faction.Length: > 0 } ? system.Faction : "sol";
        int urgency = (int)(rng.Next() % (ulong)UrgencyS.Length);
        var targets = Targets(board).ToArray();

        var missions = MissionCatalog.Default.Templates
            .Where(t => t.Lesson is null && tier >= t.TierMin && tier <= t.TierMax && MissionFits(board, t) && MissionTargetsExist(board, t))
            .ToArray();
        if (missions.Length > 0 && rng.NextDouble() < MissionShare)
        {
            var t = missions[(int)(rng.Next() % (ulong)missions.Length)];
            var pick = t.Pool.Length == 0 ? "" : t.Pool[(int)(rng.Next() % (ulong)t.Pool.Length)];
            int qty = t.Qty[0] + (int)(rng.Next() % (ulong)Math.Max(1, t.Qty[^1] - t.Qty[0] + 1));
            var to = t.Live && targets.Length > 0 ? targets[(int)(rng.Next() % (ulong)targets.Length)] : board;
            double minutes = PlannerMinutes(board, to, qty);
            return new JobOffer(string.Create(CultureInfo.InvariantCulture, $"{MissionPrefix}{t.Id}.{board.SystemId}.{board.BodyId}.{window}"),
                JobKind.Mission, board.SystemId, board.BodyId, to.SystemId, to.BodyId, MissionCatalog.ItemOf(t.Id, pick), qty,
                Pay(minutes, tier, JobRules.KType(JobKind.Mission, 0)), 0, minutes, urgency, tier, 1 - security, window, faction,
                PartySize: t.PartySize);
        }

        if (targets.Length == 0) return null;
        var target = targets[(int)(rng.Next() % (ulong)targets.Length)];
        var kind = Posted[(int)(rng.Next() % (ulong)Posted.Length)];
        var goods = board.Lines.Where(l => _economy.Find(l.Commodity.Id) is not null).ToArray();
        if (kind is JobKind.Delivery or JobKind.Supply && goods.Length == 0) kind = JobKind.DataCourier;
        var (lo, hi) = CargoBand[tier];
        double quantity = kind switch
        {
            JobKind.Delivery or JobKind.Supply => Math.Round(lo + rng.NextDouble() * (hi - lo)),
            JobKind.Passenger => JobRules.Cabins[tier],
            _ => 1 + (int)(rng.Next() % 3),
        };
        string item = kind is JobKind.Delivery or JobKind.Supply
            ? goods[(int)(rng.Next() % (ulong)goods.Length)].Commodity.Id
            : JobRules.LoadedItem(kind);
        double planner = PlannerMinutes(board, target, quantity);
        long reward = Pay(planner, tier, JobRules.KType(kind, 0));
        long deposit = JobRules.IsCarry(kind) ? reward / 10 : 0;
        return new JobOffer(string.Create(CultureInfo.InvariantCulture, $"{JobPrefix}{board.SystemId}.{board.BodyId}.{window}"),
            kind, board.SystemId, board.BodyId, target.SystemId, target.BodyId, item, quantity, reward, deposit,
            planner, urgency, tier, 1 - security, window, faction);
    }

    /// <summary>The markets a board sends work to: those of the systems a jump away, then its own system's others.</summary>
    private IEnumerable<MarketSpec> Targets(MarketSpec board) =>
        _galaxy.Neighbours(board.SystemId).OrderBy(n => n)
            .SelectMany(n => _bySystem.GetValueOrDefault(n) ?? [])
            .Concat((_bySystem.GetValueOrDefault(board.SystemId) ?? []).Where(s => s.BodyId != board.BodyId));

    /// <summary>The planner's minutes for a job: ten to undock and dock, twenty a jump, and a minute a ten tonnes of load.</summary>
    private double PlannerMinutes(MarketSpec from, MarketSpec to, double quantity) =>
        10 + (from.SystemId == to.SystemId ? 0 : 20) + Math.Max(0, quantity) / 10;

    private static long Pay(double minutes, int tier, double k) =>
        (long)Math.Round(minutes * PaidRate[Math.Clamp(tier, 0, PaidRate.Length - 1)] * k);

    /// <summary>Where a circuit course's gate stands in a system: on a ring about the star,
    /// its radius and turn fixed by the system and the course.</summary>
    public static (double X, double Y) ChallengeGate(StarSystem system, string course, int gate)
    {
        ulong key = SplitMix.Mix(system.Id, StoryVerbs.Seed(course));
        double radius = GateRingMin + (GateRingMax - GateRingMin) * new SplitMix(key).NextDouble();
        double angle = 2 * Math.PI * ((gate % GatesPerRing) + new SplitMix(SplitMix.Mix(key, 0x6a7e)).NextDouble()) / GatesPerRing;
        return (Math.Round(radius * Math.Cos(angle)), Math.Round(radius * Math.Sin(angle)));
    }

    /// <summary>The systems an expedition's item names, in the order the legs fly; empty for any other item.</summary>
    public static uint[] ExpeditionLegs(string item) =>
        item.StartsWith(LegsPrefix, StringComparison.Ordinal)
            ? item[LegsPrefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0u)
                .Where(id => id != 0).ToArray()
            : [];

    public static bool IsCivOrderJob(string id) => id.StartsWith(CivOrderPrefix, StringComparison.Ordinal);
    public static bool IsScienceJob(string id) => id.StartsWith(SciencePrefix, StringComparison.Ordinal);
    public static bool IsMedicalJob(string id) => id.StartsWith(MedicalPrefix, StringComparison.Ordinal);

    /// <summary>The mission desk a mission job was posted from; null for any other job.</summary>
    public static PlaceJob? PlaceOf(string jobId)
    {
        if (!jobId.StartsWith(MissionPrefix, StringComparison.Ordinal)) return null;
        var rest = jobId[MissionPrefix.Length..].Split('.');
        if (rest.Length < 4) return null;
        var id = string.Join('.', rest[..^3]);
        var catalog = MissionCatalog.Default;
        return catalog.Template(id) is { } t ? new PlaceJob(catalog.IndexOf(id), t.Id, t.Desk, JobKind.Mission, t.Line) : null;
    }
}
