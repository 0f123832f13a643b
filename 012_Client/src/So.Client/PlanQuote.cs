using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// A ship's fitting plan, priced against the local stock.
/// </summary>
/// <param name="NotSold">planned modules the desk does not stock</param>
/// <param name="Gated">modules you cannot fit yet (skill), with the gap</param>
/// <param name="OutOfStock">how short each item is</param>
/// <param name="AtHand">modules already aboard, spare or fitted</param>
internal sealed record PlanQuote(
    IReadOnlyList<(ModuleDef Def, int Count, long Price)> Buy,
    long Total,
    IReadOnlyList<ModuleDef> NotSold,
    IReadOnlyList<(ModuleDef Def, string Gap)> Gated,
    IReadOnlyList<(ModuleDef Def, int Short)> OutOfStock,
    int AtHand)
{
    /// <summary>
    /// True when nothing is skill-gated or short of stock and the credits
    /// cover the total.
    /// </summary>
    public bool CanBuy(long? credits) =>
        Gated.Count == 0 && OutOfStock.Count == 0 && credits is { } c && c >= Total;

    /// <summary>
    /// Prices <c>plan</c> against the fit the player actually owns
    /// (<paramref name="live"/>) and the local stock. Keeps are left
    /// alone: a socket the plan fills with a module you already hold is
    /// not a purchase.
    /// </summary>
    public static PlanQuote Of(Fit live, IReadOnlyList<LayoutEntry> plan,
        IReadOnlyDictionary<string, int> available, IReadOnlyList<MakerLine> makers,
        SkillSet? skills)
    {
        // The target as the pilot asked for it.
        var target = plan.ToList();
        var notSold = new List<ModuleDef>();
        // Dropping an unsold module can put back a keep whose module then runs short in turn, so
        // this repeats; four passes bound the loop even if it never settles.
        for (var pass = 0; pass < 4; pass++)
        {
            var swapped = false;
            foreach (var item in target.Select(e => e.Module).Distinct().ToArray())
            {
                var short_ = Short(item);
                if (short_ <= 0 || SellableModule(item) != null) continue;
                if (Modules.Find(item) is { } m && !notSold.Contains(m)) notSold.Add(m);
                // Only the last `short_` entries for the module are dropped, so earlier sockets
                // keep the planned module that spares or fitted copies still cover.
                foreach (var e in target.Where(e => e.Module == item).Reverse().Take(short_).ToArray())
                {
                    target.Remove(e);
                    // The dropped socket falls back to what the live fit holds there, unless that
                    // socket is empty or the target already fills it.
                    var keep = live.Layout.Entries.FirstOrDefault(x => x.Socket == e.Socket);
                    if (keep.Module is { } km && km.Length > 0 && target.All(t => t.Socket != keep.Socket))
                        target.Add(keep);
                }
                swapped = true;
            }
            // A pass that dropped nothing means every remaining shortfall can be bought, so
            // further passes would change nothing.
            if (!swapped) break;
        }
        var buy = new List<(ModuleDef Def, int Count, long Price)>();
        var outOfStock = new List<(ModuleDef, int)>();
        var uncounted = 0;
        foreach (var item in target.Select(e => e.Module).Distinct())
        {
            if (Modules.Find(item) is not { } def) continue;
            // Copies already fitted count against the plan, so a module the ship already carries
            // enough of is never priced.
            var wanted = target.Count(e => e.Module == item) - live.Layout.Entries.Count(e => e.Module == item);
            if (wanted <= 0) continue;
            var short_ = Short(item);
            // This adds the copies covered by `available`; with 3 planned, 1 fitted and 1 spare,
            // wanted is 2, short is 1 and one is counted.
            uncounted += wanted - short_;
            if (short_ <= 0) continue;
            var line = SellableModule(item);
            // A module can still lack a sellable line once the passes stop; it is left unpriced.
            if (line == null) continue;
            buy.Add((def, short_, line.Price));
            // The full shortfall is still priced when stock is low, and only the gap is reported
            // here.
            if (line.Stock < short_) outOfStock.Add((def, short_ - line.Stock));
        }
        // Only modules the plan adds beyond the live fit are checked; with no skills given,
        // nothing is gated.
        var gated = new List<(ModuleDef, string)>();
        if (skills != null)
            foreach (var item in target.Select(e => e.Module).Distinct())
                if (Modules.Find(item) is { } def
                    && target.Count(e => e.Module == item) > live.Layout.Entries.Count(e => e.Module == item)
                    && ModuleGates.Unmet(def, skills) is var (skill, level))
                {
                    gated.Add((def, Loc.F("needs {0} {1}",
                        Loc.Name(SkillCatalog.Default.Find(skill)?.Name ?? skill), level)));
                }
        return new(buy, buy.Sum(b => b.Count * b.Price), notSold, gated, outOfStock, uncounted);

        // The desk's line for a module, if it carries one with stock and no lock.
        MakerLine? SellableModule(string item) => makers.FirstOrDefault(l =>
            l.Module == item && l.Stock >= 0 && l.Locked.Length == 0);
        // Example: 4 planned, 1 fitted and 2 spare gives 1; it never goes below 0.
        int Short(string item) => Math.Max(0, target.Count(e => e.Module == item)
            - live.Layout.Entries.Count(e => e.Module == item) - available.GetValueOrDefault(item));
    }

    /// <summary>The planner's reply line.</summary>
    public static string Summary(PlanQuote q)
    {
        var parts = new List<string> { q.Buy.Count == 0 ? Loc.T("Plan: nothing to buy here beyond the factory fit")
            : Loc.F("Plan: {0} modules to buy here, {1:N0} Cr", q.Buy.Sum(b => b.Count), q.Total) };
        if (q.NotSold.Count > 0) parts.Add(Loc.F("(x) {0} not sold here", q.NotSold.Count));
        if (q.Gated.Count > 0) parts.Add(Loc.F("(!) {0} you cannot fit yet", q.Gated.Count));
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The desk's whole answer for a ship: what is at hand, what to buy,
    /// what is not sold, what you cannot fit, what stock is short, and
    /// whether the credits cover it.
    /// </summary>
    public static IReadOnlyList<(string Text, uint Color)> Lines(PlanQuote q, string name,
        long? credits)
    {
        var lines = new List<(string, uint)>
        {
            (q.Buy.Count == 0
                ? Loc.F("Load {0}: everything it needs is at hand ({1} modules).", name, q.AtHand)
                : Loc.F("Load {0}: {1} at hand, buy {2} here for {3:N0} Cr (you have {4:N0} Cr).",
                    name, q.AtHand, q.Buy.Sum(b => b.Count), q.Total, credits ?? 0),
                Theme.Text),
        };
        if (q.Buy.Count > 0)
            lines.Add((Loc.F("Buying: {0}", string.Join(", ", q.Buy.Select(b =>
                Loc.F("{0} x{1} ({2:N0} Cr)", Loc.Name(b.Def.Name), b.Count, b.Price)))), Theme.TextDim));
        if (q.NotSold.Count > 0)
            lines.Add((Loc.F("(x) Not sold here, sockets keep what they hold: {0}",
                string.Join(", ", q.NotSold.Select(m => Loc.Name(m.Name)))), Theme.Warning));
        foreach (var (m, gap) in q.Gated)
            lines.Add((Loc.F("(!) {0}: you {1} to fit it (Skills).", Loc.Name(m.Name), gap), Theme.Hostile));
        foreach (var (m, short_) in q.OutOfStock)
            lines.Add((Loc.F("(!) {0}: {1} short of stock here.", Loc.Name(m.Name), short_), Theme.Hostile));
        // Unknown credits give no shortfall line, though the first line shows them as 0.
        if (credits is { } cr && cr < q.Total)
            lines.Add((Loc.F("(!) Not enough credits: {0:N0} Cr short.", q.Total - cr), Theme.Hostile));

        return lines;
    }
}
