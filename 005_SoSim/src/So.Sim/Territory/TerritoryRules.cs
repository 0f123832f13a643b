using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>
/// Body class determines claimability. Giants carry no solid base, so they
/// cannot be claimed and do not count toward a system's control
/// (see CountsForControl).
/// </summary>
public static class TerritoryRules
{
    public const string ClaimKit = "kit.claim";
    public const string CostItem = "mat.steel";
    public const double PlatformSteel = 20;
    public const double SiegeRange   = 6000;

    /// <summary>IAU class says this body cannot hold a base.</summary>
    public static bool IsGiant(PlanetClass c) => c is
        PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.MiniNeptune or
        PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant or
        PlanetClass.IceGiant;

    public static Richness RichnessOf(SystemBody b)
    {
        // Stations are moderate whatever their class.
        if (b.Kind == BodyKind.Station) return Richness.Moderate;
        return b.Class switch
        {
            PlanetClass.Ocean or PlanetClass.Eyeball or PlanetClass.Garden => Richness.Rich,
            PlanetClass.None or PlanetClass.Lava or PlanetClass.ToxicGreenhouse or PlanetClass.Shattered => Richness.Barren,
            // Leftover moons count as barren; other leftover bodies are moderate.
            _ when b.Kind == BodyKind.Moon => Richness.Barren,
            _ => Richness.Moderate,
        };
    }

    /// <summary>NPC space, anything that is not open space, is protected.</summary>
    public static bool IsProtected(Galaxy galaxy, uint system) =>
        !galaxy.IsOpenSpace(system);

    public static bool Claimable(SystemBody b) =>
        b.Kind == BodyKind.Station || !IsGiant(b.Class);

    /// <summary>
    /// Claimable, not a station, and not a procedural shelter body.
    /// Stations and shelters do not count toward system control even where
    /// a claim would be permitted.
    /// </summary>
    public static bool CountsForControl(SystemBody b) =>
        b.Kind != BodyKind.Station && Claimable(b) && !Survey.Shelters.IsShelterBody(b.Id);

    /// <summary>The NPC holder a system starts with, or nobody when unclaimed.</summary>
    public static Holder LaunchHolder(StarSystem s) => LaunchHolder(s.Faction);

    /// <summary>
    /// An empty faction and "Unclaimed" both mean no launch holder.
    /// </summary>
    public static Holder LaunchHolder(string faction) =>
        faction is "" or "Unclaimed" ? Holder.Nobody : Holder.Npc(faction);

    public static readonly DefenceUnit Heavy    = new(DefenceKind.Garrison, 4000, 4000, 12, 0);
    public static readonly DefenceUnit Picket   = new(DefenceKind.Garrison, 600, 600, 4, 0);
    public static readonly DefenceUnit Platform = new(DefenceKind.Platform, 3750, 3750, 10, 0);
    public static readonly DefenceUnit Patrol   = new(DefenceKind.Patrol, 1200, 1200, 6, 0);

    public static DefenceUnit[] Garrison(SystemBody b, Holder launchHolder)
    {
        // An NPC seat adds a picket to moderate and barren bodies; rich bodies are the same either
        // way.
        bool npcSeat = !launchHolder.IsNobody;
        return RichnessOf(b) switch
        {
            Richness.Rich     => [Heavy, Heavy, Heavy, Heavy, Picket, Picket, Picket, Picket],
            Richness.Moderate => npcSeat ? [Picket, Picket] : [Picket],
            _                 => npcSeat ? [Picket] : [],
        };
    }

    public static int LaunchPlatforms(StarSystem s, SystemBody b, Holder launchHolder, bool protectedSpace)
    {
        if (!protectedSpace || launchHolder.IsNobody || !Claimable(b)) return 0;
        int systemPlatforms = s.CoreDepth switch
        {
            <= 0 => 6,
            1 or 2 => 4,
            3 or 4 => 2,
            _ => 1,
        };
        // Moderate bodies take half the system platforms, rounded up. Barren bodies take a third,
        // rounded down, so at core depth 3 or deeper they get none, and at depth 0 or less they
        // get 2.
        return RichnessOf(b) switch
        {
            Richness.Rich => systemPlatforms,
            Richness.Moderate => (systemPlatforms + 1) / 2,
            _ => systemPlatforms / 3,
        };
    }

    public static DefenceUnit[] LaunchDefences(
        StarSystem s, SystemBody b, Holder launchHolder, bool protectedSpace)
    {
        // In open space, the richness roster is returned without the holder or claimability checks
        // below, so an unclaimed moderate body still gets one picket.
        if (!protectedSpace) return Garrison(b, launchHolder);
        if (launchHolder.IsNobody || !Claimable(b)) return [];
        var caps    = NpcDefence.Caps(s, b, launchHolder, true);
        // Keeps half the garrison caps, rounded up, and the same for patrols: 8 caps give 4
        // pickets, 1 gives 1, 0 gives none.
        var pickets = caps.Garrison.Take((caps.Garrison.Length + 1) / 2);
        var patrols = Enumerable.Repeat(Patrol, (caps.Patrols + 1) / 2);
        var posts   = Enumerable.Repeat(
            Platform,
            LaunchPlatforms(s, b, launchHolder, true));
        return pickets.Concat(patrols).Concat(posts).ToArray();
    }

    /// <summary>
    /// Steel to claim: radius sets the shell, richness sets the rate.
    /// One algebra for AI and player claims alike.
    /// </summary>
    public static double ClaimCost(SystemBody b)
    {
        // A radius of 350 or less gives shell 0.5, and 2100 or more gives 3. A rich body of radius
        // 1400 costs 10 * 2 * 3 = 60 steel.
        double shell = Math.Clamp(b.Radius / 700.0, 0.5, 3);
        double rate = RichnessOf(b) switch
        {
            Richness.Rich     => 3,
            Richness.Moderate => 2,
            _                 => 1,
        };
        return Math.Round(10 * shell * rate);
    }


    /// <summary>
    /// Aggregate damage rate for a fitted ship, in units per battle-second.
    /// Lasers accrue their continuous DPS; drivers deal their damage once per
    /// cooldown, at 30 ticks per second.
    /// </summary>
    public static double Dps(Fit fit) =>
        fit.Lasers.Sum(m => m.Module.Beam?.Dps ?? 0)
      + fit.Drivers.Sum(m => m.Module.Driver is { } d
            ? d.Damage * SimConstants.SimulationTickHz / Math.Max(1, d.CooldownTicks) : 0);

    /// <summary>
    /// Apply one time-advance of damage to a defence roster: the first live fort
    /// takes all of it; without a fort, damage spills through live units in order.
    /// Returns survivors plus a kill count so a raid can book its losses.
    /// </summary>
    public static (DefenceUnit[] Left, int Killed) Siege(
        IReadOnlyList<DefenceUnit> units, double damage, double seconds = 1)
    {
        var left = units.ToArray();
        int killed = 0;

        int fort = Array.FindIndex(left, u => u.Kind == DefenceKind.Fort && u.Alive);
        if (fort >= 0)
        {
            double after = left[fort].Hp - StarForts.Take(left[fort], damage, seconds);
            // Values within 1e-9 of zero count as a kill, so float residue never leaves a live
            // unit. Only the fort is hit, so at most one kill is booked, and damage beyond its Hp
            // is dropped.
            if (after <= 1e-9) { after = 0; killed = 1; }
            left[fort] = left[fort] with { Hp = after };
            return (left, killed);
        }

        // Damage spills in roster order and skips dead units. Damage left after the last unit is
        // discarded.
        for (int i = 0; i < left.Length && damage > 0; i++)
        {
            if (!left[i].Alive) continue;
            double hit = Math.Min(left[i].Hp, damage);
            damage -= hit;
            double hp = left[i].Hp - hit;
            if (hp <= 1e-9) { hp = 0; killed++; }
            left[i] = left[i] with { Hp = hp };
        }
        return (left, killed);
    }

    /// <summary>
    /// Index of the unit that takes fire first: the first live fort, else the
    /// first live unit; -1 when a place is undefended.
    /// </summary>
    public static int Front(IReadOnlyList<DefenceUnit> units)
    {
        // This holds the first live unit of any kind. A live fort later in the list still takes
        // priority.
        int patrol = -1;
        for (int i = 0; i < units.Count; i++)
        {
            if (!units[i].Alive) continue;
            if (units[i].Kind == DefenceKind.Fort) return i;
            if (patrol < 0) patrol = i;
        }
        return patrol;
    }

    /// <returns>
    ///   The holder of the given <c>holdings</c> when exactly one player holds
    ///   every body that counts for control; otherwise <see cref="Holder.Nobody"/>.
    /// </returns>
    public static Holder Controller(IEnumerable<(SystemBody Body, Holder Holder)> holdings)
    {
        Holder? sole = null;
        foreach (var (body, holder) in holdings)
        {
            if (!CountsForControl(body)) continue;         // giants & shelters don't decide control
            if (!holder.IsPlayer) return Holder.Nobody;    // anyone else's hold = contested
            if (sole is { } s && s != holder) return Holder.Nobody;  // two players = contested
            sole = holder;
        }
        // With no bodies that count for control, nobody controls the system.
        return sole ?? Holder.Nobody;
    }
}
