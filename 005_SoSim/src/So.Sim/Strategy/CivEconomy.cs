using So.Sim.Economy;
using So.Sim.History;
using So.Sim.Mining;

namespace So.Sim.Strategy;

/// <summary>
/// Civilisation run as an economy: world's governments
/// buy what they need and pay with money.
/// </summary>
/// <remarks>
/// Five goods and no others. Ore, rare minerals, volatiles, manufactured goods, alloy, which is
/// what a fleet is made of. Food and fuel are not here.
/// </remarks>
public static class CivEconomy
{
    /// <summary>Kind of good. An index into every per-good array here.</summary>
    public const int Ore = 0, Rare = 1, Volatiles = 2, Goods = 3, Alloys = 4;

    /// <summary>How many kinds of good there are.</summary>
    public const int Groups = 5;

    /// <summary>Kind of ship a civ keeps. An index into every per-role array here.</summary>
    public const int Warships = 0, Haulers = 1, Miners = 2, Police = 3, Explorers = 4, ColonyShips = 5;

    /// <summary>How many kinds of ship there are.</summary>
    public const int Roles = 6;

    /// <summary>Display name of each good.</summary>
    public static readonly string[] GroupNames = ["ore", "rare", "volatiles", "goods", "alloys"];

    /// <summary>What a unit of each good is worth.</summary>
    public static readonly double[] UnitValue = [60, 1000, 40, 90, 150];

    /// <summary>Display name of each kind of ship.</summary>
    public static readonly string[] RoleNames = ["warships", "haulers", "miners", "police", "explorers", "colony ships"];

    /// <summary>Credits per unit of value: a good's reference price is its unit value times this.</summary>
    public const double MintPerValue = 12.25;

    /// <summary>Register minting per system and day.</summary>
    public const double RegisterMintPerSystemDay = 32066.666666666664;

    /// <summary>What a treasury's stock is chased against, as turnover per month.</summary>
    public const double RegisterPerMonth = 9.62e10;

    /// <summary>How far a governor's dial turns what a tier's minting prices.</summary>
    public const double MintDialMin = 0.5, MintDialMax = 2;

    /// <summary>Treasury cap, in days.</summary>
    public const double TreasuryCapDays = 30;

    /// <summary>What opens a season's registers, in days.</summary>
    public const double OpeningDays = 30;

    /// <summary>What a treasury keeps before the tax folds in, in days of its own wage bill.</summary>
    public const double FloorDays = 5;

    /// <summary>What a treasury keeps before building, in days of its own wage bill.</summary>
    public const double CapitalReserveDays = 2;

    /// <summary>Spending rate per treasury. Coarse by design.</summary>
    public const double SpendPerTick = 0.002;

    /// <summary>The share of a ship's worth that resale returns.</summary>
    public const double ResaleShare = 0.2;

    /// <summary>Highest works level.</summary>
    public const int MaxWorks = 4;

    /// <summary>
    /// `WagePerWorks` is 150 units of value at `MintPerValue` 12.25. The `ShipWage` entries are 7 ×
    /// rate in the same way: warships are 3675 = 300 × 12.25. `GoodsPerWorld` turns living room
    /// into goods in `ValueFor`: a living room of 1 adds 1 × 20 × 90 = 1800.
    /// </summary>
    public const double GoodsPerWorld = 20, AlloysPerWorksLevel = 20, OrePerAlloy = 2, WagePerWorks = 1837.5;

    /// <summary>Output per works level.</summary>
    public static readonly double[] WorksOutput = [0.2, 0.5, 1.0, 1.4, 1.8];

    /// <summary>Wage per ship, per role.</summary>
    public static readonly double[] ShipWage = [7 * 525,           // warships' crew, dearest
                                                7 * 87.5,          // haulers
                                                7 * 70,            // miners
                                                7 * 113.75,        // police
                                                7 * 113.75,        // explorers
                                                7 * 175];          // colony ships
    public const double DistanceRate = 0.15;

    /// <summary>How far a trade can reach, in jumps.</summary>
    public const int ExclaveJumps = 12;

    /// <summary>A protected world's slice of the civ's own upkeep, per jump to it.</summary>
    public const double ProtectedUpkeep = 0.2;

    /// <summary>
    /// `FuelPerShip` is also the cold and rocky share of `Habitat.HighGravity` in `HabitatFit`, so
    /// changing it moves that fit too.
    /// </summary>
    public const double GoodsPerPop = 3, AlloysPerWorks = 0.6, AlloysPerShip = 0.05, FuelPerShip = 0.3;

    //                  credits   alloys
    public const double BuildCredits = 159250,
                        BuildAlloys = 40;
    /// <summary>
    /// Every credit cost here is a whole number of units of value at 12.25. A build is 13000 ×
    /// 12.25 = 159250, a colony ship 20000 units, a warship 6500 and support 2000.
    /// </summary>
    public const double ColonyCredits = 245000,
                        ColonyAlloys = 60;

    //                  credits   alloys  rare
    public const double WarshipCredits = 79625,
                        WarshipAlloys = 12,
                        WarshipRare = 0.5;

    public const double SupportCredits = 24500, SupportAlloys = 6;

    /// <summary>Ticks a colony with a shortage goes before abandoning.</summary>
    public const int AbandonAfterTicks = 288;

    /// <summary>And how often after the first time.</summary>
    public const int AbandonAgainTicks = 72;

    /// <summary>
    /// The good a commodity counts as, or -1 for contraband. Ice is volatiles; ore and scrap of the
    /// bulk tiers are ore and the rest rare; other sidegrades are volatiles, refined goods alloys,
    /// and everything else goods.
    /// </summary>
    public static int GroupOf(Commodity c)
    {
        // -1 is no index, so callers must test for it before reading any per-good array.
        if (c.Class == GoodClass.Contraband) return -1; // not this pass's goods
        // Arm order matters. Ore or scrap marked `Side` still goes by tier, and an empty tier
        // counts as bulk. Only after those does `Side` make volatiles. `Tier` must not be null for
        // the last arm.
        return c.Kind switch
        {
            CommodityKind.Ice => Volatiles,
            CommodityKind.Ore or CommodityKind.Scrap => c.Tier is "M0" or "M1" or "" ? Ore : Rare,
            _ when c.Side => Volatiles,
            _ => c.Tier.StartsWith('R') ? Alloys : Goods,
        };
    }

    /// <summary>The living-space standard of ordinary humans: temperate worlds only.</summary>
    public static readonly Fit Human = new(1, 0, 0, 0, 0);

    /// <summary>The shares of each kind of world a people lives on.</summary>
    public readonly record struct Fit(double Temperate, double Cold, double Rocky, double Giants, double Ice)
    {
        /// <summary>Each share times the system's yield of that kind, summed.</summary>
        public double Of(in SystemYield y) =>
            Temperate * y.Temperate + Cold * y.Cold + Rocky * y.Rocky + Giants * y.Giants + Ice * y.Ice;
    }

    /// <summary>
    /// The fit a civ lives by: its species' own, else its home habitat's, else the human one.
    /// </summary>
    public static Fit FitOf(Civ c)
    {
        // Species come before habitat, so an ai or organic civ never reads its `Habitat`.
        if (c.Species == "ai") return new Fit(0, 0.85, 0.5, 0, 0.9); // cold worlds, rock and ice
        if (c.Species == "organic") return new Fit(0.75, 0, 0.15, 0, 0); // temperate, some rock

        // A negative habitat takes the human fit.
        if (c.Habitat < 0) return Human;

        // Any other value is cast unchecked; one outside `Habitat` lands on `HabitatFit`'s
        // default, the human fit.
        return HabitatFit((Habitat)c.Habitat);
    }

    /// <summary>
    /// Shares are not parts of a whole: tundra reaches 1.6 in total and volcanic 0.25, so habitats
    /// differ in overall reach as well as in kind.
    /// </summary>
    public static Fit HabitatFit(Habitat h) => h switch
    {
        Habitat.Ocean => new Fit(0.45, 0, 0, 0, 0),
        Habitat.UnderIce => new Fit(0, 0.2, 0, 0, 0.85),
        Habitat.Desert => new Fit(0.1, 0, 0.45, 0, 0),
        Habitat.Garden => new Fit(0.5, 0, 0, 0, 0),
        Habitat.Tundra => new Fit(0, 0.8, 0, 0, 0.8),
        Habitat.GasGiant => new Fit(0, 0, 0, 0.8, 0),
        Habitat.Twilight => new Fit(0.35, 0, 0, 0, 0),
        Habitat.HighGravity => new Fit(0, FuelPerShip, FuelPerShip, 0, 0),
        Habitat.Caverns => new Fit(0, 0.6, 0.6, 0, 0),
        Habitat.Volcanic => new Fit(0, 0, 0.25, 0, 0),
        _ => Human,
    };

    /// <summary>
    /// How much of a system a fit can live on: each share times the system's yield of that kind, summed.
    /// </summary>
    public static double LivingRoom(in Fit fit, in SystemYield y) => fit.Of(y);

    /// <summary>
    /// What a system is worth under a fit: its ore, rare and volatiles at their unit values, plus
    /// the goods its living room makes.
    /// </summary>
    public static double ValueFor(in Fit fit, in SystemYield y) =>
        y.Ore * UnitValue[Ore] + y.Rare * UnitValue[Rare] + y.Volatiles * UnitValue[Volatiles]
      + fit.Of(y) * GoodsPerWorld * UnitValue[Goods];

    /// <summary>How far above its reference a short good's price may rise.</summary>
    public const double PremiumMax = 0.6;

    /// <summary>The lowest share of its reference a glutted good's price falls to.</summary>
    public const double Floor = 0.4;     // a glutted good still pays something

    /// <summary>
    /// Days of need a civ prices against, the most a price moves in one step, and days of need
    /// held as store.
    /// </summary>
    public const double NeedDays = 3, PriceStepMax = 0.1, StoreNeeds = 2;

    /// <summary>One plan may commit to this much purchasing in a good.</summary>
    public const double PlanAlloys = 140;

    /// <summary>The margin of a haul's cost over the good's reference price, before jumps.</summary>
    public const double HaulMargin = 0.1;

    /// <summary>The added margin per jump.</summary>
    public const double HaulPerJump = 0.02;

    /// <summary>The margin where the two ends trade with each other.</summary>
    public const double HaulPactMargin = 0.05;

    /// <summary>
    /// The military target: rising with the systems held and the fight record, and half again at war.
    /// </summary>
    public static double MilitaryTarget(double weightedSystems, double fight, bool atWar)
        => (1 + weightedSystems) * (0.75 + 0.25 * fight) * (atWar ? 1.5 : 1.0);

    /// <summary>
    /// The price of a good at a stock against a need: its reference moved by the margin
    /// <c>(need−stock)/(need+stock)</c> times `PremiumMax`, kept between `Floor` and <c>1 + PremiumMax</c>
    /// of the reference.
    /// </summary>
    public static double Price(int group, double stock, double need)
    {
        // With need and stock both zero the margin is 0 and the price is the reference, instead of
        // a division by zero. For non-negative inputs the margin lies in [-1, 1]; need 3 and stock
        // 1 give 0.5.
        var margin = need + stock <= 1e-9 ? 0 : (need - stock) / (need + stock);
        // Ore's reference is 60 × 12.25 = 735. At margin 0.5 it prices 1.3 × 735 = 955.5, with an
        // empty store 1.6 × 735 = 1176, and in full glut 0.4 × 735 = 294. The clamp binds only
        // when an input is negative.
        return UnitValue[group] * MintPerValue * Math.Clamp(1 + PremiumMax * margin, Floor, 1 + PremiumMax);
    }

    /// <summary>A good's reference price.</summary>
    public static double Reference(int group) => UnitValue[group] * MintPerValue;

    /// <summary>Moves a price toward `Price` by at most `PriceStepMax` of itself.</summary>
    public static double PriceStep(double price, int group, double stock, double need)
        => Math.Clamp(Price(group, stock, need), price * 0.9, price * 1.1);

    /// <summary>What hauling a unit of a good over `jumps` costs, as a share of its reference price.</summary>
    public static double HaulCost(int group, int jumps, bool tradePact)
        => Reference(group) * ((tradePact ? HaulPactMargin : HaulMargin) + HaulPerJump * Math.Max(1, jumps));
}
