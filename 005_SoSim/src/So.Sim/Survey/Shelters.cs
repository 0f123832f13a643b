using So.Sim.Secrets;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>The shelter-site half of exploration ladder C (SPEC §14.15): what a found shelter reads
/// like, how a body's hazard reaches its pad, and what is inside. Everything here is pure, so
/// the client's own panel reads the exact truth the server enforces.</summary>
public static class Shelters
{
    /// <summary>The pad ring's radius, in metres.</summary>
    public const double PadRadius = 160.0;
    /// <summary>Half the corridor's width at the pad, in metres.</summary>
    public const double CorridorHalfWidth = 150.0;
    /// <summary>The corridor's outward widening, in metres of half-width per metre ahead of
    /// the pad.</summary>
    public const double CorridorWiden = 0.05;
    /// <summary>The corridor's length ahead of the pad, in metres.</summary>
    public const double CorridorLength = 2500.0;
    /// <summary>How far up from a body's surface any of its hazard reaches, in metres.</summary>
    public const double HazardLayer = 1200.0;
    /// <summary>The damage each hazard does per second, unshielded.</summary>
    public const double HeatDps = 12.0;
    public const double CorrosionDps = 10.0;
    public const double ColdDps = 8.0;
    public const double StormDps = 10.0;
    /// <summary>What a pilot keeps of the hazard inside the corridor: partial, not
    /// erased.</summary>
    public const double InsideShare = 0.2;
    /// <summary>The share of the hazard each rank of Hazard Navigation takes off.</summary>
    public const double HazardNavigationCut = .12;
    public const string HazardNavigationId = "flight.hazard_navigation";
    public const double HoldfastStashFactor = 4.0;
    /// <summary>How long a stash keeps a visit, in days: a neglected one lapses.</summary>
    public const int StashKeepDays = 60;
    /// <summary>Field repair: at a site on ice, Fuel Refining ranks add to the per-minute
    /// refuel.</summary>
    public const double FieldRepairShare = .01;
    public const double FieldRepairSeconds = 60.0;
    public const double FieldRepairScrap = .25;
    public const string FuelRefiningId = "mining.fuel_refining";
    public const double OutpostPopCapShare = .3;

    // The pad ids (SPEC §14.15): sites sit at 2³¹ and up, so the pad bodies a shelter
    // carries start at 2³⁰ and stay out of the way of the site ids by construction.
    public const uint BodyBase = 1u << 30;

    /// <summary>A shelter site's hazard per second on its own body at this offset: the
    /// body's dominant climate, reaching <see cref="HazardLayer"/> metres up from the
    /// surface. Inside the corridor it is <see cref="InsideShare"/> of that, outside it the
    /// full unit, and <see cref="HazardNavigationCut"/> comes off for every rank of Hazard
    /// Navigation, up to five. A body past the layer, or a class with no hazard, is no
    /// hazard at all.</summary>
    public static double HazardDps(PlanetClass cls, Vec2 bodyCentre, double bodyRadius, Vec2 offset, Vec2 ship, int hazardNavigationRank)
    {
        // The world's one dominant band sets the unit rate; a class with no band returns before
        // any distance or corridor work.
        var band = Colonies.PlanetaryMining.WorldHazard(cls, false);
        if (band == Colonies.DepositHazard.None) return 0;
        // Any band other than heat, corrosion or cold takes the storm rate.
        double full = band switch
        {
            Colonies.DepositHazard.Heat => HeatDps,
            Colonies.DepositHazard.Corrosion => CorrosionDps,
            Colonies.DepositHazard.Cold => ColdDps,
            _ => StormDps,
        };
        // Height above the surface, so a point inside the body reads negative and still counts.
        // Example: radius 6000, ship 6800 from the centre gives 800, within the 1200 layer.
        double layerAt = (ship - bodyCentre).Length - bodyRadius;
        if (layerAt > HazardLayer) return 0;
        bool inside = InCorridor(bodyCentre, offset, ship);
        // The rank is clamped to 0–5, so the skill factor stays between 0.4 and 1. Example: heat
        // inside the corridor at rank 3 gives 12 × 0.2 × (1 − 0.36) = 1.536 per second.
        return full * (inside ? InsideShare : 1) * (1 - HazardNavigationCut * Math.Clamp(hazardNavigationRank, 0, 5));
    }

    /// <summary>One point against the corridor's box rule (SPEC §8): ahead of the pad in
    /// [-<see cref="PadRadius"/>, <see cref="CorridorLength"/>], and across the pad's radial
    /// line at most <see cref="CorridorHalfWidth"/>, widened by <see cref="CorridorWiden"/>
    /// per metre ahead. A point on the box's own boundary counts in.</summary>
    public static bool InCorridor(Vec2 bodyCentre, Vec2 offset, Vec2 point)
    {
        double radius = offset.Length;
        // A zero offset has no direction to build the corridor along, so it counts as outside
        // rather than dividing by zero.
        if (radius < 1e-6) return false;
        double ux = offset.X / radius, uy = offset.Y / radius;
        // The point relative to the pad itself (body centre plus offset), not to the body centre.
        double dx = point.X - (bodyCentre.X + offset.X), dy = point.Y - (bodyCentre.Y + offset.Y);
        // Distance along the outward radial. A negative value lies behind the pad towards the
        // body, allowed down to the pad ring's radius.
        double ahead = dx * ux + dy * uy;
        if (ahead < -PadRadius || ahead > CorridorLength) return false;
        // Distance off the radial line, using the unit vector turned a quarter turn; the absolute
        // value covers both sides.
        double across = Math.Abs(dx * -uy + dy * ux);
        // Widening applies only ahead of the pad, so behind it the half-width stays 150. Example:
        // 2000 m ahead allows 150 + 0.05 × 2000 = 250.
        return across <= CorridorHalfWidth + CorridorWiden * Math.Max(0, ahead);
    }

    /// <summary>
    /// The same salt and site id always give the same size: 50% small, 35% medium, 15% large.
    /// </summary>
    public static ShelterSize SizeOf(ulong salt, uint siteId)
    {
        // The mix tag differs from the one in RollOccupant, so size and occupant come from
        // separate draws of the same salt and id.
        double roll = SecretSeeds.Unit(SplitMix.Mix(salt, siteId, 0xD3512Eu));
        return roll < .5 ? ShelterSize.Small : roll < .85 ? ShelterSize.Medium : ShelterSize.Large;
    }

    /// <summary>How much a stash keeps, in units (SPEC §14.15); a Holdfast multiplies it four
    /// times.</summary>
    public static double StashCapacity(ShelterSize size) => size switch
    {
        ShelterSize.Small => 20,
        ShelterSize.Medium => StashKeepDays,
        _ => 150,
    };

    /// <summary>
    /// Example: a large stash keeps 150 units, or 600 at a Holdfast.
    /// </summary>
    public static double StashCapacity(ShelterSize size, bool holdfast) => StashCapacity(size) * (holdfast ? HoldfastStashFactor : 1);

    /// <summary>Whether a stash lapses at this visit: one last visited more than
    /// <see cref="StashKeepDays"/> days ago.</summary>
    public static bool StashLapsed(long lastVisitUnix, long nowUnix) => lastVisitUnix > 0 && nowUnix - lastVisitUnix > StashKeepDays * 86400L;

    /// <summary>Field refuelling (SPEC §14.15): on a site on ice at Fuel Refining rank 1+,
    /// a ship is topped up without visiting a planet — the slow alternative to a
    /// station's tank.</summary>
    public static bool CanRefuel(PlanetClass cls, int fuelRefiningRank) => cls == PlanetClass.Ice && fuelRefiningRank >= 1;

    /// <summary>
    /// At most five ranks count, each adding 0.01, and rank 0 gives 0. The site's class is not
    /// checked here; CanRefuel covers that.
    /// </summary>
    public static double RefuelPerMinute(int fuelRefiningRank) => FieldRepairShare * Math.Clamp(fuelRefiningRank, 0, 5);

    /// <summary>What a site holds, rolled from its salt and id against the band table
    /// (<see cref="HiddenPeopleTable"/> under hidden people, else
    /// <see cref="OccupantTable"/>).</summary>
    public static ShelterOccupant RollOccupant(ulong salt, uint siteId, bool underHiddenPeople = false)
    {
        // The unit draw scaled by 100 and truncated gives a whole-percent roll, compared against
        // the running band totals below.
        int roll = (int)(SecretSeeds.Unit(SplitMix.Mix(salt, siteId, 0xD30CCu)) * 100);
        var table = underHiddenPeople ? HiddenPeopleTable : OccupantTable;
        int at = 0;
        // The first band whose running total passes the roll wins. Example: roll 62 in
        // OccupantTable passes 50, then reaches 65, so it is a nest.
        foreach (var (flag, band) in table)
        {
            at += band;
            if (roll < at) return flag;
        }
        // Reached only if the roll is not below the table's total.
        return ShelterOccupant.Empty;
    }

    /// <summary>A roll's band table: 50% nothing / 15% nest / 10% squatters / 10% old guard /
    /// 5% hunger / 5% survivors / 5% predator. Sums to 100 by construction.</summary>
    public static readonly (ShelterOccupant, int)[] OccupantTable =
    {
        (ShelterOccupant.Empty, 50),
        (ShelterOccupant.Nest, 15),
        (ShelterOccupant.Squatters, 10),
        (ShelterOccupant.OldGuard, 10),
        (ShelterOccupant.Hunger, 5),
        (ShelterOccupant.Survivors, 5),
        (ShelterOccupant.Predator, 5),
    };

    /// <summary>The band table under hidden people (SPEC §14.15). Sums to 100 by
    /// construction.</summary>
    public static readonly (ShelterOccupant, int)[] HiddenPeopleTable =
    {
        (ShelterOccupant.Empty, 25),
        (ShelterOccupant.Nest, 20),
        (ShelterOccupant.OldGuard, 5),
        (ShelterOccupant.Hunger, 10),
        (ShelterOccupant.Survivors, 5),
        (ShelterOccupant.Predator, 35),
    };

    /// <summary>
    /// Captives has a scenario here, though neither roll table produces it; Empty gives null.
    /// </summary>
    public static string? ScenarioOf(ShelterOccupant occupant) => occupant switch
    {
        ShelterOccupant.Nest => "shelter.nest",
        ShelterOccupant.Squatters => "shelter.squatters",
        ShelterOccupant.OldGuard => "shelter.old_guard",
        ShelterOccupant.Hunger => "shelter.hunger",
        ShelterOccupant.Survivors => "shelter.survivors",
        ShelterOccupant.Predator => "shelter.predator",
        ShelterOccupant.Captives => "shelter.captives",
        _ => null,
    };

    /// <summary>The occupant's encounter-flag key: <c>enc.shelter.</c> plus its scenario's
    /// own name, or <c>empty</c> (SPEC §14.15).</summary>
    public static string FlagOf(ShelterOccupant occupant) =>
        "enc.shelter." + (ScenarioOf(occupant) is { } id ? id["shelter.".Length..] : "empty");

    /// <summary>What a site's own lock takes (SPEC §14.15): 10/20/40 by size.</summary>
    public static double ClaimSteel(ShelterSize size) => size switch
    {
        ShelterSize.Small => 10,
        ShelterSize.Medium => 20,
        _ => 40,
    };

    /// <summary>A site's effective conceal band (SPEC §14.15): the origin band less the
    /// open bays and the platforms on its pocket, one less for a settlement over it and
    /// two less for a fort, floored at 1.</summary>
    public static int EffectiveConcealment(int baseBand, int bays, int platforms, bool settlement, bool fort = false)
        => Math.Max(1, baseBand - Math.Max(0, bays) - Math.Max(0, platforms) - (settlement ? 1 : 0) - (fort ? 2 : 0));

    /// <summary>
    /// Expects a site id at 2³¹ or above. The offset above 2³¹ carries over unchanged, so site
    /// 2³¹+7 becomes body 2³⁰+7, and SiteIdOf reverses it.
    /// </summary>
    public static uint BodyIdOf(uint siteId) => BodyBase + (siteId - (1u << 31));
    public static uint SiteIdOf(uint bodyId) => (1u << 31) + (bodyId - BodyBase);
    /// <summary>
    /// Shelter bodies occupy [2³⁰, 2³¹), just below the site ids.
    /// </summary>
    public static bool IsShelterBody(uint bodyId) => bodyId >= BodyBase && bodyId < (1u << 31);

    /// <summary>The pad's own body: a landable station body on the world's surface at the
    /// site's bearing.</summary>
    public static Body Pad(SystemBody world, HiddenSite site, string name)
        => new Body(BodyIdOf(site.Id), name,
            world.Position + PadOffset(world, site), PadRadius,
            BodyKind.Station, 0, false, LandingClass.Port);

    public static Vec2 PadOffset(SystemBody world, HiddenSite site) => PadOffset(world, site.Position);

    /// <summary>A site's offset relative to its body's centre, on the body's surface. Sites
    /// carry absolute positions, and the whole path — pad, hazard, corridor — works relative
    /// to the body, so the subtraction happens once, here. A site on the centre point
    /// reads as the +x axis.</summary>
    public static Vec2 PadOffset(SystemBody world, Vec2 sitePosition)
    {
        var offset = sitePosition - world.Position;
        double length = offset.Length;
        // Projects the site onto the surface. Example: radius 5000 with the site 100 m off the
        // centre along +y gives (0, 5000). The centre point itself falls back to +x instead of
        // dividing by zero.
        return length < 1e-6 ? new Vec2(world.Radius, 0) : offset * (world.Radius / length);
    }

    /// <summary>The pad and fort body names: "Shelter on &lt;body&gt;" / "Holdfast on
    /// &lt;body&gt;".</summary>
    public static string NameOf(SystemBody world, bool holdfast) => (holdfast ? "Holdfast on " : "Shelter on ") + world.Name;

    /// <summary>A big pocket's Holdfast (SPEC §14.15): just another landable body, of the same
    /// kind and class as its world, at the pad's spot on its surface
    /// (<see cref="PadOffset(SystemBody, HiddenSite)"/>).</summary>
    public static SystemBody HoldfastBody(SystemBody world, HiddenSite site)
        => new(BodyIdOf(site.Id), NameOf(world, holdfast: true), world.Kind, world.Class,
            world.Position + PadOffset(world, site), PadRadius, false, world.Id, false, false);
}
