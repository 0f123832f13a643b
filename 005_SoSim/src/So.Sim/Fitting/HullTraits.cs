using System.Collections.Concurrent;

namespace So.Sim.Fitting;

/// <summary>
/// A hull class's engine character, and what else it may be asked to carry, as data.
///
/// It is the class's tags, and for the one trait the sim reads that has to be a number
/// rather than a set of names - the fit's mass cap - it is the class's own mass: a number
/// may not be listed twice, so Masses.A2 derives the cap from mass and the trait keeps
/// only what no number can say, that a class may hold life support.
///
/// There is no other way to describe a hull. Every hull's engines are saved in the world
/// file and the same hull may be configured as an escort, a transport or a Deriction boat,
/// so a test may not rule a trait out because no spec uses it - and no counting invariant
/// can be written either, because an exact count checks the table against itself and a
/// lower bound cannot fail for a missing hull. Invariant I2 holds it at what is listed,
/// pinned record by record in HullTraitsTests.
/// </summary>
public sealed class HullTraits
{
    /// <summary>
    /// These values are matched ordinally, case included, against the tags in the class rows.
    /// Renaming one means no class carrying the old string is found by it, and HullRoles then drops
    /// such a class to Workboat.
    /// </summary>
    public const string FlightFast = "flight_fast";
    public const string FlightFighter = "flight_fighter";
    public const string FlightLightUtility = "flight_light_utility";
    public const string FlightEscort = "flight_escort";
    public const string FlightLightFreight = "flight_light_freight";
    public const string FlightLine = "flight_line";
    public const string FlightMediumFreight = "flight_medium_freight";
    public const string FlightHeavyWork = "flight_heavy_work";
    public const string FlightCapital = "flight_capital";
    public const string FlightBulkCapital = "flight_bulk_capital";
    /// <summary>The fast hull's mass-mode fit: a red dwarf, a pulsar, a jumphole.</summary>
    public const string FastJumper = "fast_jumper";
    public const string SlowJumper = "slow_jumper";
    public const string Fighter = "fighter";
    /// <summary>A hull that takes turrets.</summary>
    public const string Warship = "warship";

    /// <summary>Outfits a capital or carrier as an effective escort of measure IV, per
    /// Escorts.A4.1: a 450 m/s hull holding pace with the 600 m/s present, beside the screen's
    /// largest shield and hull. Capital and carrier carry the trait too, so a hull built on
    /// either answers to measure IV.</summary>
    public const string Capital = "capital";
    public const string Carrier = "carrier";
    public const string Line = "line";
    public const string Trade = "trade";
    public const string Freight = "freight";
    /// <summary>A hull with Class 3 life support (Roles.A3 table 3): the long-haul hulls.</summary>
    public const string LongRange = "long_range";
    public const string Mining = "mining";
    /// <summary>The mining-boat frame set (Roles.A3 table 2): a hull with access shafts and
    /// belt fittings, the mining boat et al.</summary>
    public const string LightIndustrial = "light_industrial";
    public const string HeavyIndustrial = "heavy_industrial";
    /// <summary>The scrapper frame set (Roles.A3 table 5).</summary>
    public const string Salvage = "salvage";
    public const string Colony = "colony";
    /// <summary>A hull with pilot's couch and pilot's station (table 3): the patrol, the
    /// deep-space hulls.</summary>
    public const string Explorer = "explorer";
    /// <summary>A hull with personnel bay, couches, pilot's station, pilot's couch and life support (Fitting/Roles.A3 table 6).</summary>
    public const string Expedition = "expedition";
    /// <summary>A hull with a personnel bay and couches (Fitting/Roles.A3 table 8):
    /// the mothership's own shift, the stand it tends.</summary>
    public const string MiningSupport = "mining_support";

    private readonly Dictionary<string, IReadOnlySet<string>> _byClass;
    /// <summary>
    /// Cached by name alone. The first rule given for a name fixes the result, and a later call
    /// with that name and a different rule gets the first list back.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _where = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared empty set serves every unknown class, handed out only through the read-only
    /// interface.
    /// </summary>
    private static readonly IReadOnlySet<string> None = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The class ids in the order they were declared.</summary>
    public IReadOnlyList<string> Classes { get; }

    public static HullTraits Current => HullCatalog.Traits;

    /// <summary>
    /// Rows are read once here, and after construction only the Where cache changes.
    /// </summary>
    internal HullTraits(IEnumerable<(string Id, string[] Traits)> rows)
    {
        _byClass = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        var classes = new List<string>();
        foreach (var (id, traits) in rows)
        {
            // Traits are copied into a new ordinal set, so a tag repeated in a row counts once.
            _byClass[id] = new HashSet<string>(traits, StringComparer.Ordinal);
            classes.Add(id);
        }
        // Classes keeps row order, which Where relies on for catalog order.
        Classes = classes;
    }

    /// <summary>The traits of a class as named in flight.json - the chassis it would get and
    /// the role it keeps. A class name that is not a hull has none, and every test against it
    /// is No.</summary>
    public IReadOnlySet<string> Of(string className) =>
        _byClass.GetValueOrDefault(className) ?? None;

    /// <summary>Whether a class carries a trait.</summary>
    public static bool Has(string className, string trait) => Current.Of(className).Contains(trait);

    /// <summary>The classes that pass a rule, in catalog order, computed once per name.</summary>
    public IReadOnlyList<string> Where(string name, Func<IReadOnlySet<string>, bool> rule) =>
        _where.GetOrAdd(name, _ => Classes.Where(c => rule(_byClass[c])).ToArray());
}
