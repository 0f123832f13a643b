using System.Linq;
using So.Sim.Economy;
using So.Sim.Science;
using So.Sim.Social;

namespace So.Sim.Strategy;

/// <summary>
/// The medium layer's rules, kept free of the world: what a civ can
/// order, for how much, and what a haul may cost and reach.
/// </summary>
public static class CivOrders
{
  public const int MaxOpen = 8;
  public const double EscrowShareMax = 0.3;
  public const double RisePerTick = 0.05;
  public const double CrisisPremium = 1.5;
  public const double ShortAt = 0.2;
  public const double TierGapWeight = 0.5;
  public const double OrderDays = 3;
  public const double MinQuantity = 5;
  public const double MaxQuantity = 500;
  public const double HaulShare = 1;
  public const int NpcDelayTicks = 36;
  public const int PostEveryTicks = 6;

  public const int ExoticGroup = -1;
  public const double UrgencyGain = 2;
  public const int LongHaulFrom = 4;
  public const double LongHaulRate = 0.05;
  public const double LongHaulCap = 2;
  public const int BoardReach = 2;
  public const int ChartSlack = 2;
  public const double TradePactFee = 0.1;
  public const double RivalShare = 0.25;
  public const int RivalJumps = 50;
  public const int AttackReach = 6;
  public const double AttackShare = 0.4;
  public const double PeaceAfterDays = 1;
  public const double PeaceWill = 0.4;
  public const double MaxWarDays = 14;

  private static readonly Dictionary<(EconomyCatalog, int), IReadOnlyList<Commodity>> Cache = new();

  /// <summary>Whether the boards sell an item: non-materials always, materials by their tier's NPC flag.</summary>
  public static bool OnBoards(EconomyCatalog catalog, string item) =>
    catalog.Find(item) is not { } c || !c.IsMaterial ||
    c.Tier is { } t && catalog.Materials.TryGetValue(t, out var m) && m.NpcSells;

  /// <summary>
  /// A saleable good's tier: M and R tiers by their first digit plus one,
  /// basic goods, core parts, ship parts and fuel 1, all else 2.
  /// </summary>
  public static int TierOf(Commodity c)
  {
    // Tier strings like M0 or R3 map to their first digit plus one, so M2 gives 3. A non-digit
    // second character falls through to the class rules.
    if (c.Tier.Length >= 2 && c.Tier[0] is 'M' or 'R' && char.IsDigit(c.Tier[1]))
      return c.Tier[1] - '0' + 1;
    if (c.Class == GoodClass.Basic ||
        c.Kind is CommodityKind.CorePart or CommodityKind.ShipPart or CommodityKind.Fuel)
      return 1;
    return 2;
  }

  /// <summary>A civ's own tier from its stage.</summary>
  public static int OwnTier(Civ c) => c.Stage is >= 10 ? 4 : c.Stage is >= 9 ? 3 : c.Stage is >= 8 ? 2 : 1;

  /// <summary>How short a stock is of its standing need, 0..1.</summary>
  public static double Shortness(double stock, double need) =>
    need <= 1e-9 || stock >= need ? 0 : (need - stock) / (need + stock);

  /// <summary>
  /// The featured order's payment premium from shortage and tier gap,
  /// capped.
  /// </summary>
  public static double Premium(double shortness, int tierGap, double cap) =>
    Math.Min(cap, cap * Math.Min(1, 2 * Math.Clamp(shortness, 0, 1)) * (1 + TierGapWeight * Math.Max(0, tierGap)));

  /// <summary>A price group's priced catalog goods, without scrap, data and the excluded classes.</summary>
  public static IReadOnlyList<Commodity> Candidates(EconomyCatalog catalog, int group)
  {
    // Lookup and insert share one lock, so concurrent callers see one list per catalog and group.
    // Entries are never removed.
    lock (Cache)
      if (Cache.TryGetValue((catalog, group), out var cached))
        return cached;
      else return Cache[(catalog, group)] = [.. catalog.Commodities.Where(c =>
        CivEconomy.GroupOf(c) == group && c.Price > 0 &&
        (c.Class is not (GoodClass.Normal or GoodClass.Premium)) &&
        c.Kind != CommodityKind.Scrap &&
        !ScienceCatalog.IsData(c.Id))];
  }

  /// <summary>
  /// One of the highest-tier candidates above the civ's own tier, or any
  /// candidate if none is above; ties broken by the decision draw.
  /// </summary>
  public static Commodity Pick(IReadOnlyList<Commodity> candidates, Civ c, ulong roll)
  {
    // No candidates yields null.
    if (candidates.Count == 0) return null;
    var own = OwnTier(c);
    var above = candidates.Where(x => TierOf(x) > own).ToArray();
    // Only the top tier among those above the civ's own counts. With own tier 2 and candidates at
    // tiers 1, 3, 4 and 4, the two tier-4 goods remain.
    var best = above.Length != 0 ? above.Where(x => TierOf(x) == above.Max(TierOf)).ToArray() : [.. candidates];
    // The roll picks by remainder, so the same roll and list order always give the same good.
    return best[(int)(roll % (ulong)best.Length)];
  }

  /// <summary>A hauler's long-haul charge factor, capped.</summary>
  public static double LongHaulFactor(int jumps) => Math.Min(2, 1 + LongHaulRate * Math.Max(0, jumps - LongHaulFrom));

  /// <summary>The total charge factor: long haul times the urgency premium.</summary>
  public static double FeeFactor(int jumps, double premium) => Math.Min(2, LongHaulFactor(jumps) * Math.Max(1, premium));

  /// <summary>
  /// Whether a hauler can take a route: each hop uses one jump of
  /// the tank, and a fuel stop refills it.
  /// </summary>
  public static bool CanReach(IReadOnlyList<uint> route, Func<uint, bool> fuelAt, double tankJumps)
  {
    // An empty or single-system route needs no jump.
    if (route.Count <= 1) return true;
    var tank = 0;
    for (var i = 1; i < route.Count; i++)
    {
      // The tank counts jumps since the last refuel and starts full at the origin. Fuel at the
      // arrival system only counts after the check.
      tank++;
      // With a two-jump tank and no fuel on the way, a four-system route fails on its third hop.
      // The epsilon tolerates a fractional tank.
      if (tank > tankJumps + 1e-9) return false;
      if (fuelAt(route[i])) tank = 0;
    }
    return true;
  }

  /// <summary>Whether a destination is charted: within its depth plus the slack.</summary>
  public static bool Charted(int deepestCharted, int destinationDepth) => destinationDepth <= Math.Max(0, deepestCharted) + ChartSlack;

  /// <summary>
  /// Defensive pacts earn Sworn standing; every other kind earns Trusted.
  /// </summary>
  public static StandingLevel PactStanding(PactKind k) => k == PactKind.Defensive ? StandingLevel.Sworn : StandingLevel.Trusted;
}
