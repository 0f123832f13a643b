using So.Sim.Encounters;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>
/// Lodes the survey finds rather than ones it is told about. They are sited per web in the
/// near and middle bands. Their IDs sit above the hidden lode range, in a block of 8 per
/// system, at the slot given by <see cref="Slot"/>.
/// </summary>
public static partial class LatentLodes
{
    /// <summary>How many latent tonnes a web may hold, as a multiple of the start tonnes of
    /// its known lodes.</summary>
    public const double PoolShare = 1.5;

    /// <summary>The floor of visible tonnes, as a share of launch tonnes. Below it, latent
    /// lodes are revealed.</summary>
    public const double FloorShare = 0.35;

    /// <summary>
    /// The reveal rate per quarter, as a share of launch tonnes.
    /// </summary>
    public const double QuarterShare = 0.1;

    /// <summary>
    /// Quarter() divides by this: day 89 is quarter 0, day 90 is quarter 1.
    /// </summary>
    public const int QuarterDays = 90;
    public const int Slot = 6; // the latent lode's slot in its system's block of IDs
    public const int Concealment = 2;
    public const int MinRocks = 8;
    public const int MaxRocks = 40;

    /// <summary>
    /// How many candidates in a row may be too heavy for the pool before siting stops.
    /// </summary>
    public const int MaxMisses = 8;

    private const ulong Salt = 83843470413396UL;

    private static readonly Dictionary<uint, (StarSystem System, (Asteroid Rock, int Field)[] Rocks)> RocksCache = new();
    /// <summary>
    /// Also keyed by centre, so one system with two centres keeps two separate entries.
    /// </summary>
    private static readonly Dictionary<(uint Id, Vec2 Centre), (StarSystem System, LodeSite Site)> SiteCache = new();

    /// <summary>The gate a latent lode sits behind until the survey reveals it.</summary>
    public static readonly HiddenGate Gate = new("survey.analysis", 4, null, 0, "survey.lode_grading");

    /// <summary>
    /// System 5 gives 0x8000_0000 + 40 + 6 = 0x8000_002E. IsLatentId accepts only ids below
    /// 0xC000_0000, so only systems below 0x0800_0000 give ids it recognises.
    /// </summary>
    public static uint IdOf(uint system) => 0x8000_0000u + system * 8 + Slot;
    public static bool IsLatentId(uint id) => HiddenSites.IsHiddenId(id) && id < 0xC000_0000u && (id - 0x8000_0000u) % 8 == Slot;
    /// <summary>
    /// Near only. InMiddle takes Middle, so no system passes both.
    /// </summary>
    public static bool InBand(Galaxy galaxy, uint system) => galaxy.IsOpenSpace(system) && EncounterRegions.Placement(galaxy, system) == EncounterRegion.Near;
    public static bool InMiddle(Galaxy galaxy, uint system) => galaxy.IsOpenSpace(system) && EncounterRegions.Placement(galaxy, system) == EncounterRegion.Middle;

    /// <summary>Whole quarters since the epoch (day 0).</summary>
    public static int Quarter(long day) => day < 0 ? 0 : (int)(day / QuarterDays);
}
