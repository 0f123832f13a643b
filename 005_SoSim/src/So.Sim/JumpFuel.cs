using So.Sim.World;

namespace So.Sim;

/// <summary>
/// Drive fuel and the public fuel economy.
///
/// The public price starts at <see cref="BasePrice"/> per unit and rises
/// <see cref="RefinerySlope"/> per refinery jump, capped at
/// ×<see cref="PriceCap"/>. Callers pass what they hold; this file is pure
/// arithmetic.
/// </summary>
public static class JumpFuel
{
    public const double BasePrice = 40.0;
    /// <summary>
    /// Price is 40 × min(2, 1 + 0.03 × jumps). Ten jumps give 40 × 1.3 = 52, and from 34 jumps the
    /// cap holds it at 80.
    /// </summary>
    public const double RefinerySlope = 0.03;
    public const double PriceCap = 2.0;

    /// <summary>Standing rescue contract: seconds before a denied charge
    /// turns into a rescue run, and the rescue price markup.</summary>
    public const int RescueSeconds = 180;
    public const double RescueMarkup = 2.0;

    /// <summary>Burn multiplier for the drive tier: 1, 2.2, 4.84, 10.65, 23.43.</summary>
    public static double BurnPerJump(int tier)
    {
        double burn = 1.0;
        // Repeated multiplication rather than Math.Pow, in line with DetMath's rule. A tier of 0
        // or below returns 1.
        for (int r = 0; r < tier; r++) burn *= 2.2;
        return burn;
    }

    /// <summary>Public price per unit at the current refinery-jump count,
    /// before per-rank discounts (which apply once, to the paid units).</summary>
    public static long PricePerUnit(int refineryJumps)
        => (long)Math.Round(BasePrice
            * Math.Min(PriceCap, 1.0 + RefinerySlope * Math.Max(0, refineryJumps)),
            MidpointRounding.AwayFromZero);

    /// <summary>Whole credits for the billed units at the call's per-unit
    /// price (public × markup, already discounted): ceil so a sale never
    /// rounds below wholesale; zero units is free; a paid sale is never
    /// free.</summary>
    public static long Cost(double units, long pricePerUnit)
    {
        // Negative and near-zero units cost nothing.
        if (units <= 1e-9) return 0;
        // The 1e-6 stops float noise from adding a credit. 0.30000000000000004 units at 40 is
        // 12.000000000000002, which bills 12, not 13. The floor of 1 makes 0.01 units at 40 cost
        // 1, not 0.
        return Math.Max(1L, (long)Math.Ceiling(units * pricePerUnit - 1e-6));
    }

    //  Galaxy-side economy

    /// <summary>The band shop/refinery prices read: frontier band, or the
    /// open-galaxy ring.</summary>
    public static int Band(Galaxy galaxy, uint system)
    {
        // The band is fed to PricePerUnit as the refinery-jump count. A system with no frontier
        // node is band 0 and pays the base 40.
        if (galaxy.Plan != null) return galaxy.OpenBand(system);
        return galaxy.Frontier.Node(system)?.Band ?? 0;
    }

    /// <summary>List price per unit for a system: price for the band, then
    /// the optional people modifier, then the optional war modifier. Bare
    /// callers get the pure price.</summary>
    public static long UnitPrice(Galaxy galaxy, uint system,
        Func<uint, long, long>? people = null, Func<uint, long, long>? war = null)
    {
        long p = PricePerUnit(Band(galaxy, system));
        // Order matters: people sees the band price, and war sees the people-adjusted price, so
        // the modifiers compound in that order.
        if (people != null) p = people(system, p);
        return war != null ? war(system, p) : p;
    }

    /// <summary>Whether a body sells fuel: markets and fort depots do, and
    /// so does the body itself when it is a dockable station.</summary>
    public static bool SellsFuel(StarSystem system, uint body, bool market,
        bool fortDepot = false)
        => market || fortDepot || system.Bodies.Any(b => b.Id == body &&
            b.Kind == BodyKind.Station && b.Dockable);

    /// <summary>Whether any body in the system sells fuel.
    /// `market`/`fortDepot` per body id.</summary>
    public static bool SellsFuelIn(StarSystem system, Func<uint, bool> market,
        Func<uint, bool>? fortDepot = null)
    {
        // Stops at the first body that sells. A null fortDepot counts as false for every body.
        foreach (var b in system.Bodies)
            if (SellsFuel(system, b.Id, market(b.Id),
                    fortDepot != null && fortDepot(b.Id))) return true;
        return false;
    }

    /// <summary>Whether the system has any dockable station.</summary>
    public static bool AnyStation(StarSystem system)
        => system.Bodies.Any(b => b.Kind == BodyKind.Station && b.Dockable);

    /// <summary>Protected core systems are public depots.</summary>
    public static bool IsPublicDepot(Galaxy galaxy, StarSystem system)
        => galaxy.IsProtectedCore(system.Id);

    /// <summary>Whole jumps the fuel buys at a fixed per-transit cost
    /// (floor, tolerant of float error at exact multiples).</summary>
    public static int Jumps(double fuel, double perJump)
        => perJump <= 0 ? 0 : (int)Math.Floor(fuel / perJump + 1e-9);
}
