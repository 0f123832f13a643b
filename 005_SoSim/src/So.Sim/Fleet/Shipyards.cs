namespace So.Sim.Fleet;

using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Social;

/// <summary>
/// Hull stock and module pricing for the yards. Every stock list sorts by tier, then price, then
/// ordinal id, so the same catalogue always yields the same order.
/// </summary>
public static class Shipyards {
    /// <summary>The named programme that may "sell" a hull for syndicate cover but never carries it — no design beats yours.</summary>
    public const string TastingHallSeller = "tasting_hall";

    /// <summary>Which yards carry the OPERATING ranges only — outfitting and tuning never hang there.</summary>
    public const MarketClass EquippedFrom = MarketClass.Hub;

    /// <summary>A hull-seller id that says WHOSE builder is behind it ('civ:igba') rather than naming a faction yard.</summary>
    public const string CivSellerPrefix = "civ:";

    /// <summary>From which class sets of a people's hulls go on sale — the frontier builds its own from the bar up.</summary>
    public const MarketClass CivYardFrom = MarketClass.Port;

    /// <summary>The Drive EQUIPMENT premium: a chain drive is the instrument needing its own builder's license, bid the way
    /// every other piece of kit is bid — the hull stays what the class caps, the drive costs more (the part's own ×1.4).
    /// No royal-barge exception: kings go their own path too.</summary>
    public const double ChainDriveF = 1.4;

    /// <summary>A hull that may be given rather than bought: not a craft, not NPC-only, of a tier above 0, and sold by no
    /// seller but the tasting hall.</summary>
    public static bool Giftable(So.Sim.Fitting.HullDef hull) =>
        !hull.IsCraft && !hull.NpcOnly && hull.Tier > 0 && hull.Sellers.All(s => s == TastingHallSeller);

    /// <summary>Hull-class cap per mercantile market class (GDD Market table) — how costly a yard may be is the yard's own.</summary>
    public static int TierCap(MarketClass cls) => HullCatalog.TierCaps.GetValueOrDefault(cls, 1);

    /// <summary>A yard's hulls (GDD Market table) — the community supplies its servicing class, usually one cap below, with
    /// the staple rated for it carried too (the hull's own list: servicing tenders / provision freighters / research craft
    /// simply place no order and are left to the open yards); every yard then carries EVERY common hull its people build at
    /// or below its class cap, the community's own fleet list — a willing faction yard never lacks the REAL warship hulls its
    /// people build just because its class sits a tier under (tier 4–6 = the navy sloop/cutter/destroyer, tier 8 = the heavy
    /// warship line, everywhere including past the Ancient Gate).
    /// `equipped` adds the OPERATING ranges, which only a Hub keeps — nowhere else can support an energy weapon.</summary>
    public static IReadOnlyList<HullDef> Stock(string faction, MarketClass cls, bool equipped = false) =>
        Hulls.All.Where(h => !RetiredRows.Current.Is(CatalogKind.Hull, h.Id) && !h.IsCraft && !h.NpcOnly && h.Price > 0 && h.Tier <= TierCap(cls)
            && h.Sellers.Contains(faction) && (!h.Equipped || (equipped && cls >= MarketClass.Hub)))
        .OrderBy(h => h.Tier).ThenBy(h => h.Price).ThenBy(h => h.Id, StringComparer.Ordinal).ToArray();

    /// <summary>The builders in the market, per people (ARCHITECTURE §4): a settlement sells its OWN people's hulls charted at
    /// or below its market's range, ranged by that people's MARKET TIER — apex worlds from Port, everyone else from Hub. The
    /// clade's union, so a second people's shared line never arrives twice; `cap` is the stage's reach (no Hegemony hulls at
    /// the frontier). Traders (tier 3·4) are faction hulls, sold at the faction yards alone.</summary>
    public static IReadOnlyList<HullDef> CivStock(IReadOnlyList<string> peoples, int stageCap, MarketClass cls)
    {
        // Yards below CivYardFrom sell no people's hulls. An empty people list gives an empty
        // result rather than an error.
        if (cls < CivYardFrom || peoples.Count == 0) return Array.Empty<HullDef>();
        // The tighter of the stage's reach and the class cap wins. A Hub whose class cap is above
        // stageCap still stops at stageCap.
        int cap = Math.Min(stageCap, TierCap(cls));
        // Ordinal ids dedupe across peoples, so the first listed people that builds a shared hull
        // claims its place.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<HullDef>();
        // The result runs people by people in input order, each block sorted by tier, price and
        // id. It is not re-sorted as a whole.
        foreach (var people in peoples)
            foreach (var h in Hulls.All
                     .Where(h => h.Species == people && !RetiredRows.Current.Is(CatalogKind.Hull, h.Id) && !h.IsCraft && !h.NpcOnly && !h.Equipped && h.Price > 0 && h.Tier <= cap
                         && !h.Id.EndsWith("_royal_barge", StringComparison.Ordinal)   // a line's barge is the patron's gift, never a maker's default
                         && h.Sellers.All(s => s != TastingHallSeller))   // the cover-runners' trade is the hut's alone, never a builder's run
                     .OrderBy(h => h.Tier).ThenBy(h => h.Price).ThenBy(h => h.Id, StringComparer.Ordinal))
                if (seen.Add(h.Id)) result.Add(h);   // the clade's union, priced where someone sells it
        return result;
    }

    /// <summary>A hull that IS its builder's doctrine (GDD §14.5 point 3): any class its people build at list price. The royal
    /// barge is the officer's gift, the tasting hut's names are syndicate window-dressing, and what is charted but built by
    /// no one (the Hegemony line below legitimacy 70) has no crafter at all — Ssol could not pour it.</summary>
    public static bool Buyable(HullDef hull) => !hull.IsCraft && !hull.NpcOnly && hull.Price > 0 && hull.Sellers.Count > 0;

    /// <summary>The highest standing to BUY at (GDD §14.2): a hull of tier T costs by tier alone at market legitimacy ≥ 70·T
    /// (banded), below which the sale is Hegemony contracting — enforced by Ssol's pours and the Iluci's berth-note shelf.</summary>
    public static StandingLevel BuyFloor(int tier) => So.Sim.Licences.Licensing.BuyLevel(tier);

    /// <summary>A module's acquisition value in crowns. TWC modules "have a static value regardless of quality" (SC.md from Fitting and Modules.tsv): class·sub-type rate × fill price — rates EVERY class in the hold keeps by being freighted at a trade (PRICES.md "section 3.2": multiply section 3.1 by the module size factor) — so nothing the hold boards is free any more, and a captured player-built XL piece is dear exactly as built.</summary>
    public static long ModuleValue(So.Sim.Fitting.ModuleDef m)
    {
        // Named modules are priced by UniqueRules, which is handed this method as its pricer.
        if (m.Unique is not null) return So.Sim.Fitting.UniqueRules.Value(m, ModuleValue);   // the name is the crown's decree, not the chart's reckoning
        So.Sim.Fitting.ModuleSize s = m.Type.Size;
        double rate = m.ValueF > 0 ? m.ValueF   // a DB TargetSubTypeValueRatio — the sheet names every procurement, quota bounties included
            : m.Type.Kind switch
            {
                So.Sim.Fitting.ModuleKind.Weapon or So.Sim.Fitting.ModuleKind.Mining => 1.2,      // foundry weapons / mining lasers
                So.Sim.Fitting.ModuleKind.Engine => m.ChainJumps > 0 ? ChainDriveF : 1.0,         // chain drives carry their own maker's premium
                So.Sim.Fitting.ModuleKind.Cargo => m.AmmoOnly || m.RegrowOrgan ? .55 : .6,        // magazines and organ units / mass cargo holds ×0.6
                So.Sim.Fitting.ModuleKind.Bay => .9,                                              // shipping containers ×0.9
                _ => m.DetectionKm > 0 || m.TranslatorCap > 0 ? 1.3 : .9,                          // probes and navigation instruments ×1.3 / all other equipment ×0.9
            };
        // Each size step multiplies by 1.28: M = 1.28², L = 1.28³, XL = 1.28⁴, and any other size
        // falls to 1.28⁵.
        double size = s switch { ModuleSize.S => 1, ModuleSize.M => 1.6384, ModuleSize.L => 2.097152, ModuleSize.XL => 2.68435456, _ => 3.4359738368 };
        // For example, a size-M weapon with no ValueF costs 570 × 1.2 × Seu(M) × 1.6384. A half
        // crown rounds away from zero.
        return (long)Math.Round(570 * rate * So.Sim.Fitting.HullCatalog.Seu(s) * size, MidpointRounding.AwayFromZero);
    }

    /// <summary>Write-off insurance's appraisal of a fit (GDD §13.4): the hull's hold value at cost plus every fitted module's
    /// <see cref="ModuleValue"/>, each listed module valued once — a listed fit carries its factory complement at no charge
    /// (the chassis is the same loss), so extras and replacement build are what an owner pays to insure. Rig work is left
    /// out of the insured value.</summary>
    public static long InsuredAppraisal(So.Sim.Fitting.Fit fit) =>
        Appraisal(fit) - fit.Layout.Entries.Where(e => So.Sim.Crafting.RigsDef.IsRigWork(e.Module))
            .Sum(e => { var d = So.Sim.Fitting.Modules.Find(e.Module); return d is null ? 0L : ModuleValue(d); });

    /// <summary>
    /// Hull list price plus the value of every fitted module beyond the hull's factory complement.
    /// </summary>
    public static long Appraisal(So.Sim.Fitting.Fit fit)
    {
        HullDef h = fit.Hull;
        long total = h.Price;
        // Counts how many of each module id the factory complement still covers.
        var toRemove = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in h.Factory)
            toRemove[e.Module] = toRemove.GetValueOrDefault(e.Module) + 1;
        foreach (LayoutEntry e in fit.Layout.Entries)
        {
            // If the factory has two of a module and the fit carries three, the first two are free
            // and the third is priced. Order does not matter, since equal ids share a price.
            if (toRemove.TryGetValue(e.Module, out int n) && n > 0) { toRemove[e.Module] = n - 1; continue; }
            var m = Modules.Find(e.Module);
            // A module id missing from the catalogue adds nothing rather than failing.
            if (m is not null) total += ModuleValue(m);
        }
        return total;
    }
}
