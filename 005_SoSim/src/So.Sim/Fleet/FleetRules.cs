using So.Sim.Survey;
using So.Sim.World;

namespace So.Sim.Fleet;

/// <summary>
/// Fixed tuning values the fleet behaviours read.
/// </summary>
public static class FleetRules
{
    public const int MaxScoutSystems = 8;
    public const long DefaultBudget = 5000;
    public const int SurveyTicks = 5 * 360; // 30 seconds in the field
    /// <summary>
    /// 25 * 360 = 9000 ticks, the same as GroupWaitTicks.
    /// </summary>
    public const int IdleRecheckTicks = 25 * 360; // 2.5 minutes, the mine host's own
    public const int WindowRecheckTicks = 5 * 360;
    public const double SafeSecurity = 0.9;
    public const double CargoFloatShare = 0.3;

    /// <summary>The carrier flies this far behind the squad's centroid.</summary>
    public const double FormationBack = 30;
    public const double FormationSide = 30;

    /// <summary>How far from a carrier an escort may be when that carrier is hit.</summary>
    public const double EscortLeash = 4e3;

    /// <summary>Below this hull an escort goes to ground instead of fighting on.</summary>
    public const double EscortRetreatHull = 0.25;

    /// <summary>How far out a screen flies, probing for what a fleet cannot rise for.</summary>
    public const double ScreenDistance = 300.0;

    /// <summary>Cleared for this long once the probe has looked clean.</summary>
    public const int CoverTicks = 5 * 60;

    /// <summary>
    /// How long an escort is allowed to reach its carrier's system.
    /// </summary>
    public const int EscortLaunchTicks = 30;

    /// <summary>How long a threat carries once it is seen and not killed.</summary>
    public const int ThreatTicks = 10 * 60;

    /// <summary>How many jumps an escort holds off before giving escort under fire.</summary>
    public const int EscortRetreatJumps = 6;

    /// <summary>
    /// How long a squad waits at an approach before it forms up on its first
    /// carrier.
    /// </summary>
    public const int GroupWaitTicks = 9000;

    /// <summary>Debris scored for each ship a fleet kills.</summary>
    public const double DebrisPerKill = 6.0;

    /// <summary>
    /// How long a report about conditions out at a system survives. A month on the
    /// running game's seconds-as-ticks clock.
    /// </summary>
    public static readonly long ReportLifeTicks = 2592000L;

    /// <summary>A fresh workboat for when a host's one laser is gone.</summary>
    public static readonly long WorkboatPrice = (long)Math.Round(9230.76923076923, MidpointRounding.AwayFromZero);

    /// <summary>How long a wreck the workers left alone lasts before it comes apart.</summary>
    public static readonly long DebrisLifeTicks = 216000L;

    /// <summary>
    /// Past a month past its last call the fleet does not expect the commander
    /// back, and clears the stale debt so it can work again without them.
    /// </summary>
    public static readonly TimeSpan LongAbsence = TimeSpan.FromDays(30);
}

/// <summary>
/// The slice of a player's standing a fleet checks. A flight fleet and a mining
/// host read the same numbers.
/// </summary>
public sealed class RiskView
{
    public SortedSet<uint> Known { get; } = new();
    public SortedSet<uint> Allied { get; } = new();
    public SortedSet<uint> Crossed { get; } = new();

    /// <summary>
    /// When each system was last reported hostile, so a report goes stale on its own.
    /// </summary>
    public SortedDictionary<uint, long> Hostile { get; } = new();

    /// <summary>
    /// How long after a hostile report a system counts as clear again.
    /// </summary>
    public static readonly long ClearTicks = 18000L;

    /// <summary>
    /// How far ahead of an ion storm's start a crossing already counts as in it.
    /// </summary>
    public static readonly long StormLeadTicks = 18000L;

    /// <summary>
    /// The phenomena a survey entry reported at this system, by their catalog
    /// names. Deliberately not the system's own phenomena generated at seed: those
    /// no player has read.
    /// Sorted, so a pickled view is reproducible.
    /// </summary>
    public SortedDictionary<uint, SortedSet<string>> Phenomena { get; } = new();

    public void ReportHostile(uint system, long tick)
    {
        // An earlier report does not overwrite a later one.
        if (!Hostile.TryGetValue(system, out var seen) || tick > seen)
        {
            Hostile[system] = tick;
        }
    }

    public void KnowPhenomenon(uint system, string phenomenon)
    {
        if (!Phenomena.TryGetValue(system, out var at))
        {
            // The ordinal comparer keeps the order independent of culture, so a pickled view comes
            // out the same everywhere.
            Phenomena[system] = at = new SortedSet<string>(StringComparer.Ordinal);
        }
        // Adding a name that is already present changes nothing.
        at.Add(phenomenon);
    }

    /// <summary>
    /// Whether a read about that system is something a fleet can be sent on.
    /// </summary>
    public bool IsHostile(uint system, long tick)
    {
        // Hostile only while fewer than ClearTicks have passed: a report at tick 1000 stops
        // counting at tick 19000. A tick before the report gives a negative gap, so it still
        // counts as hostile.
        return Hostile.TryGetValue(system, out var seen) && tick - seen < ClearTicks;
    }

    public long ClearAt(uint system)
    {
        // A system never reported hostile gives 0, which any tick is already past.
        return Hostile.TryGetValue(system, out var seen) ? seen + ClearTicks : 0;
    }

    public bool KnownHazard(uint system)
    {
        // A phenomenon name that Find does not resolve never counts as a hazard.
        return Phenomena.TryGetValue(system, out var at)
            && at.Any(p => PhenomenonKnowledge.Find(p) is { } facts
                && facts.Effects.Any(e => e is "DOT" or "DIS" or "JMP"));
    }

    /// <summary>
    /// Whether a system with a reported ion storm has one running or due within
    /// the lead time at the given tick.
    /// </summary>
    public bool StormForecast(Galaxy galaxy, uint system, long tick)
    {
        // Both checks must hold: a survey must have reported an ion storm here, and the star must
        // still carry an IonStorm field. A survey report alone does not count.
        if (!Phenomena.TryGetValue(system, out var at) || !at.Contains("ion_storm")
            || galaxy.Find(system) is not { } star)
        {
            return false;
        }
        foreach (var field in star.Fields)
        {
            if (field.Kind != FieldKind.IonStorm)
            {
                continue;
            }
            var (start, to, _) = field.Forecast(tick);
            // A storm already running has a negative start gap and passes while tick is before its
            // end. One starting exactly 18000 ticks ahead counts, and one starting 18001 ticks
            // ahead does not.
            if (tick < to && start - tick <= StormLeadTicks)
            {
                return true;
            }
        }
        return false;
    }

    public bool Permits(Galaxy galaxy, uint system, AllowedRisk risk, long tick)
    {
        // An unknown or unresolvable system is never permitted, even if it is allied.
        if (!Known.Contains(system) || galaxy.Find(system) is not { } star)
        {
            return false;
        }
        if (risk == AllowedRisk.HostilePermitted)
        {
            // Under HostilePermitted only a forecast storm can refuse, and only at HazardRouting
            // 2.
            return HazardRouting < 2 || !StormForecast(galaxy, system, tick);
        }
        if (StormForecast(galaxy, system, tick))
        {
            return false;
        }
        // From HazardRouting 1 on, a known hazard stops blocking once the system is in Crossed.
        var hazard = KnownHazard(system) && (HazardRouting < 1 || !Crossed.Contains(system));
        // The small tolerance lets a security stored a hair under 0.9 pass. From risk level 1, an
        // allied system passes despite low security, a hostile report or a hazard, but not despite
        // a storm.
        return (star.Security >= FleetRules.SafeSecurity - 1e-9 && !IsHostile(system, tick) && !hazard)
            || ((byte)risk >= 1 && Allied.Contains(system));
    }

    // Levels 0 to 2. The controller's levels, so a fleet and a mining host agree
    // on what a setting means.
    public int HazardRouting { get; set; }
    public int Prospector { get; set; }
    public int DeepSurvey { get; set; }
    public int ScoutWatch { get; set; }
    public int PhenomenonWatch { get; set; }
    public int ShipScanning { get; set; }
    public int ThreatResponse { get; set; }
    public int EfficientRouting { get; set; }
    public int HomeHangars { get; set; }
    public int ArmedWorkers { get; set; }

    // The host's own knobs. The UI sets them; the workers read them.
    public int IceWorkers { get; set; }
    public int LodeWorkers { get; set; }
    public double WorkerFuel { get; set; }
}
