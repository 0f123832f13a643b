using System.Linq;
using So.Sim.Mining;
using So.Sim.World;
namespace So.Sim.Strategy;
public readonly record struct SystemYield(
    double Ore, double Rare, double Volatiles,
    double Temperate, double Cold, double Rocky, double Giants, double Ice)
{
    // ---- formula constants (named, self-documenting) ----
    public const double OrePerBelt = 12;     // ore per full belt, unupgraded
    public const double M1Worth = 3.6666666666666665;      // M1 output relative to M0
    public const double OrePerRockyWorld = 2;   // smaller today's ore worlds
    public const double RarePerLodeBelt = 6;    // lode output relative to M0
    public const double RarePerStrayShare = 40; // tailings share of metal belts → Rare
    public const double VolatilesPerGiant = 6; // gas giant upkeep fuel
    public const double VolatilesPerIce = 3; // icy-world/CometField upkeep
    /// <summary>
    /// A Value at or above this gives richness 1. The clamp in RichnessOf keeps every system at .05
    /// or more, so a Value of 300 or less reads .05, and 3000 reads .5.
    /// </summary>
    public const double RichValue = 6000;      // what 100% richness buys

    /// <summary>
    /// All zeros. Of leaves an id at this when no system or region can be found for it.
    /// </summary>
    public static readonly SystemYield None = default;

    /// <summary>
    /// Giants and Ice add to Value only through Volatiles. Temperate worlds count fully, Cold and
    /// Rocky at .3 each, and the sum is scaled by 20. Example: one world of each gives (1 + .6) ×
    /// 20 = 32 units at UnitValue[3].
    /// </summary>
    public double Value => Ore * CivEconomy.UnitValue[0] + Rare * CivEconomy.UnitValue[1]
        + Volatiles * CivEconomy.UnitValue[2] + (Temperate + .3 * (Cold + Rocky)) * 20 * CivEconomy.UnitValue[3];

    /// <summary>
    /// Scales the world counts as well as the resources.
    /// </summary>
    public SystemYield Scaled(double k) => new(Ore * k, Rare * k, Volatiles * k, Temperate * k, Cold * k, Rocky * k, Giants * k, Ice * k);

    /// Built space: every figure read from the built system's belts and bodies.
    public static SystemYield OfBuilt(StarSystem s, BeltOres.OreRow row)
    {
        // A lode belt counts as one, whatever its size. Only non-lode belts are sized.
        double belts = 0, lode = 0, icy = 0;
        foreach (var a in s.Belts)
            if (a.Lode) lode++;
            else
            {
                // 150 rocks make one full belt. Example: 75 rocks give .5. Fewer than 45 rocks
                // still count .3, and from 375 rocks up the size stays at 2.5.
                var size = Math.Clamp(a.Count / 150.0, .3, 2.5);
                belts += size * (a.Tailings ? .6 : 1);   // low-metal tailings belts: half and a bit
                // The icy share uses the full size even on a tailings belt. The length check
                // guards mixes with fewer than four entries.
                if (a.Mix.Length > 3 && a.Mix[3] > 0) icy += size;
            }
        double t = 0, c = 0, r = 0, gi = 0, ic = 0;
        foreach (var b in s.Bodies)
        {
            if (b.Kind == BodyKind.Station) continue;
            // A moon counts as half a world. Stations were skipped above.
            var w = b.Kind == BodyKind.Moon ? .5 : 1;
            switch (b.Class)
            {
                case PlanetClass.Ocean or PlanetClass.Eyeball or PlanetClass.Garden: t += w; break;
                case PlanetClass.Ice or PlanetClass.Shattered:
                    // An ice or shattered world counts as one ice world and also as half a cold
                    // world.
                    ic += w; c += .5 * w; break;
                case PlanetClass.Rock or PlanetClass.Iron or PlanetClass.ToxicGreenhouse
                    or PlanetClass.Carbon or PlanetClass.Desert:
                    var th = Colonies.WorldFit.ThermalOf(b);
                    // Only the two cold thermal classes count as cold. Every other class of these
                    // rocky types counts as rocky.
                    if (th is ThermalClass.Psychro or ThermalClass.HypoPsychro) c += w; else r += w;
                    break;
                // This range depends on the enum order: every class declared between HotGiant and
                // IceGiant counts as a giant. A class no case matches adds nothing.
                case >= PlanetClass.HotGiant and <= PlanetClass.IceGiant: gi += w; break;
            }
        }
        // Example: one size-1 belt with M1 0 gives 12 ore, and with M1 1 it gives 12 × M1Worth ≈
        // 44. Each rocky world adds 2 more.
        return Make(belts, lode, icy, row, t, c, r, gi, ic);
    }

    private static (double belts, double temperate, double cold, double rocky, double giants, double ice) Expect(StarClass star) => star switch
    {              //            ore  temp  cold  rock  giant ice
        StarClass.O => (.8, 0, .2, .4, .4, .2),
        StarClass.B => (.9, .05, .3, .6, .6, .3),
        StarClass.A => (1.0, .15, .5, 1.0, .9, .5),
        StarClass.F => (1.1, .3, .6, 1.4, 1.2, .6),
        StarClass.G => (1.1, .45, .6, 1.5, 1.2, .6),
        StarClass.K => (1.0, .4, .6, 1.3, 1.0, .6),
        StarClass.M => (.7, .25, .7, .9, .5, .5),
        StarClass.BrownDwarf => (.4, 0, .6, .3, .3, .6),
        StarClass.WhiteDwarf => (.9, 0, .4, .4, .2, .3),
        StarClass.NeutronStar => (.7, 0, .3, .3, .2, .2),
        StarClass.Giant => (.9, .05, .4, .8, .8, .5),
        StarClass.BlackHole => (.6, 0, .2, .3, .3, .2),
        _ => (.1, 0, .3, .1, .1, .3),
    };

    /// <summary>
    /// Lode belts are derived as belts × LodeChance × 2.5, and icy belts as 30% of belts. Example:
    /// a G star with no tags and an unlisted theme keeps belts at 1.1, so a LodeChance of .2 gives
    /// .55 lode belts and .33 icy belts.
    /// </summary>
    public static SystemYield Estimate(StarClass star, IReadOnlyList<string> tags, BeltOres.OreRow row, string? theme = null)
    {
        // A star class the table does not list gets the near-empty default row.
        var (belts, temperate, cold, rocky, giants, ice) = Expect(star);
        // Tags stack. A binary flare star gets both adjustments before the theme applies.
        if (tags.Contains("binary")) { belts *= 1.2; rocky *= 1.1; }   // more room between two suns
        if (tags.Contains("flare")) temperate *= .5;                    // but a flare star roasts the temperate worlds
        (belts, temperate, cold, rocky, giants, ice) = theme switch
        {
            "tidewater" => (belts, temperate * 1.5, cold, rocky, giants, ice * 1.2),
            "orchard" => (belts, temperate * 1.6, cold, rocky, giants, ice),
            "furnace" or "cinderfield" => (belts * 1.2, temperate * .5, cold, rocky * 1.4, giants, ice),
            "saltflats" or "dusty" => (belts * 1.1, temperate, cold, rocky * 1.3, giants, ice),
            "ringlands" => (belts * 1.5, temperate, cold, rocky, giants * 1.3, ice),
            "lattice" or "quiet" => (belts, temperate * .7, cold * 1.3, rocky, giants, ice * 1.3),
            "strongbox" => (belts * 1.3, temperate, cold, rocky, giants, ice),
            "graveyard" => (belts * .8, temperate * .6, cold, rocky, giants, ice),
            _ => (belts, temperate, cold, rocky, giants, ice),   // every other theme moves nothing
        };
        // A generation, not an answer: what a freshly founded build finds, unupgraded.
        return Make(belts, belts * row.LodeChance * 2.5, belts * .3, row, temperate, cold, rocky, giants, ice);
    }

    /// The one conversion from belts and worlds to yield.
    private static SystemYield Make(double belts, double lodeBelts, double icyBelts, BeltOres.OreRow row,
        double t, double c, double r, double g, double i)
        => new(belts * OrePerBelt * (1 + row.M1 * (M1Worth - 1)) + r * OrePerRockyWorld,
               lodeBelts * RarePerLodeBelt + belts * row.StrayM2 * RarePerStrayShare,
               g * VolatilesPerGiant + (i + icyBelts) * VolatilesPerIce, t, c, r, g, i);

    /// The row for id, else the founding ring's row.
    public static BeltOres.OreRow RowOf(uint id, int band)
        => BeltOres.RowOf(id) ?? BeltOres.Rows[BeltOres.RowOf(band, 0, 1000)];

    /// Every star in the galaxy, capital-truth for built space (so the civ-truth is identical no
    /// matter which account holds it), an estimate for the unclaimed squares.
    public static SystemYield[] Of(Galaxy galaxy)
    {
        // The frontier check runs first, so a frontier id below Systems.Count is still estimated.
        // Core and listed systems use Rows[0]. Other region systems use the row for their id.
        int n = galaxy.AllCount;
        var all = new SystemYield[n];
        for (uint id = 0; id < n; id++)
            if (galaxy.IsFrontier(id))
            {
                var f = galaxy.Frontier.Node(id);
                all[id] = Estimate(f.Star, f.Tags, RowOf(id, f.Band), RegionTag.ThemeOf(id));
            }
            else if (id < galaxy.Systems.Count) all[id] = OfBuilt(galaxy.Systems[(int)id], BeltOres.Rows[0]);
            else
            {
                var reg = galaxy.RegionOf(id);
                if (reg != null && reg.Find(id) is { } s) all[id] = OfBuilt(s, reg.IsCore(id) ? BeltOres.Rows[0] : RowOf(id, reg.BandOf(id)));
            }
        return all;
    }

    /// The ONE share: a system's value against RichValue, clamped to [.05, 1].
    public static double RichnessOf(SystemYield y) => Math.Clamp(y.Value / RichValue, .05, 1);
}
