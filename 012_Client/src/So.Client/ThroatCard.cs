using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Territory;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// Names the mouth and the two-band timing window, and holds the countdown line that comes from
/// the laid plan rather than from physics: the draw itself lives in the client doc.
/// </summary>
internal static class ThroatCard
{
    /// <summary>
    /// One reading of a mouth, wherever the galaxy came from. The plan first (labelled throats,
    /// the holes) then the local table, so a plan galaxy still names an outlet this client
    /// observed. The local derivation is only a fallback: it exists for a solo run that has no
    /// plan at all (design.md ~604).
    /// </summary>
    public static Vec2? MouthIn(GameClient online, uint system) =>
        MouthIn(online.Galaxy, system, online.Tick, online.ThroatReadings);

    /// <summary>Where the mouth sits in this system, whichever side of it this client is on.</summary>
    public static Vec2? MouthIn(Galaxy galaxy, uint system, long tick, IReadOnlyList<ThroatReadingInfo> readings)
    {
        // When a plan exists, the local derivation is never consulted. If neither an anchor nor a
        // reading names this system, the result is null.
        if (galaxy.Plan is { } plan)
        {
            // An anchor in the plan wins over any reading for the same system.
            foreach (var a in ThroatBook.Anchors(plan))
                if (a.System == system) return ThroatBook.NearMouth(galaxy, a); // either end
            // Readings are matched by their exit system, and exit 0 is skipped because it stands
            // for an unknown far end, as in Leads.
            foreach (var r in readings)
                if (r.ExitSystem == system && r.ExitSystem != 0)
                    return new Vec2(r.ExitX, r.ExitY);
            return null;
        }
        // With no plan, the mouth comes from whatever throat is derived for this system at this
        // tick, and is null when there is none.
        var throat = Wormholes.In(galaxy, system, tick);
        return throat?.MouthIn(system);
    }

    /// <summary>The fresh reading this system's card shows, if there is one.</summary>
    public static ThroatReadingInfo? ReadingAt(GameClient online, uint system) =>
        online.ThroatReadings.LastOrDefault(r => r.MouthSystem == system);

    /// <summary>How long there is to move, in minutes - an exact window for a scan, a band for a
    /// local look, and none at all for a stable throat.</summary>
    public static string Range(ThroatReadingInfo r)
    {
        // Integer division truncates, so 119 s reads as 1 min and 59 s as 0 min.
        static long M(long seconds) => seconds / 60; // whole minutes read better than "7200"
        // Kind 1 is tested before the bounds, so a stable reading's Low and High are never shown.
        if (r.Kind == 1) return Loc.T("Stable: it does not move"); // a stable end has no window to speak of
        // Equal bounds give a single figure whether or not the reading came from a scan.
        if (r.Low == r.High) return Loc.F("{0} min left", M(r.Low));
        // A band that did not come from a scan shows only its low bound.
        if (!r.FromScan) return Loc.F("about {0} min left", M(r.Low));
        return Loc.F("{0}-{1} min left", M(r.Low), M(r.High));
    }

    /// <summary>The kind, and what a stable end costs to survive at.</summary>
    public static string KindLine(int kind, int danger) => kind switch
    {
        1 => danger > 0 ? Loc.F("Stable throat: the far end does not move. Danger there: T{0}.", danger) : Loc.T("Stable throat: the far end does not move."),
        2 => danger > 0 ? Loc.F("Outlet: the far end moves about every 2 hours. Danger there: T{0}. Never stable.", danger) : Loc.T("Outlet: the far end moves about every 2 hours. Never stable."),
        _ => danger > 0 ? Loc.F("Wandering throat: the far end moves about every 2 hours. Danger there: T{0}.", danger) : Loc.T("Wandering throat: the far end moves about every 2 hours.")
    };

    /// <summary>Where it leads, by name where the galaxy knows one, by mark where it does not.</summary>
    public static string Leads(Galaxy galaxy, ThroatReadingInfo r)
    {
        // Exit system 0 means the far end is not known. The area radius only chooses between the
        // two wordings, and the 2,000 t limit is the same in every variant.
        if (r.ExitSystem == 0)
            return r.AreaRadius > 0 ? Loc.F("Leads somewhere in the marked area; hulls over {0:0} t cannot pass", 2000.0) : Loc.F("Leads somewhere unknown; hulls over {0:0} t cannot pass", 2000.0);
        return Loc.F("Leads to {0}; hulls over {1:0} t cannot pass",
            galaxy.Locate(r.ExitSystem)?.Item1 ?? Loc.T("an unknown system"), 2000.0);
    }

    /// <summary>
    /// Everything about plan travel this system offers when it is one - the countdown and the
    /// survey road - and nothing at all when it is not, so the doc's ordinary throat
    /// card is untouched. The countdown sits here because it comes from the laid plan and never
    /// from physics (design.md ~639).
    /// </summary>
    public static IEnumerable<string> PlanLines(GameClient online, uint system) =>
        PlanLines(online.Galaxy, system, ReadingAt(online, system));

    public static IEnumerable<string> PlanLines(Galaxy galaxy, uint system, ThroatReadingInfo? r)
    {
        // Without a plan this yields nothing at all, so callers can append its lines
        // unconditionally.
        if (galaxy.Plan is not { } plan) yield break;

        // What is known about this mouth and either exit, from the plan at first; a scan reading
        // refines the range in place and appends a local band line when it is wider than the plan's.
        if (ThroatBook.Countdown(plan, ThroatBook.Key.At(system)) is { } c && c.Exits == 0 && r is not null)
        {
            // This line needs a plan countdown for this mouth with no exits, plus a reading. A
            // reading that did not come from a scan and has a positive low bound is marked as a
            // band.
            yield return r is { FromScan: false, Low: > 0 }
                ? Loc.F("About {0} min left, by the plan; closer to the end, a passing hull sharpens it", Range(r) + " " + Loc.T("(a band)"))
                : Loc.F("About {0} min left", Range(r!));
        }
        // A missing reading compares unequal to 1, so it takes the generic throat line rather than
        // the stable one.
        yield return r?.Kind == 1
            ? Loc.F("Stable end: the throat stands at this hole; it does not move."
                + " Danger there: {0}. Hulls up to {1:0} t may pass; {2} potential hull or more money cannot."
                + " What is not passed survives.", r.EndTier, Stability.PassLimit(r.EndTier), Loc.F("{0:N0} Cr", Stability.BlockCost))
            : Loc.F("Throat: a sideways edge, {0:0.#} u at most, not a hull's range. Doors that close end",
                Throat.MouthRadius);
        // Whenever a plan exists, the survey line always comes last.
        yield return Loc.T("Survey the mouth to learn where it leads and what it will move to; that scan is also the road it is built to");
    }

    /// <summary>Whether this system holds a throat anchor and this pilot has the skills to supply it.</summary>
    public static bool Stabilizable(GameClient online, uint system)
    {
        // With no plan there are no anchors, so nothing here can be stabilised.
        if (online.Galaxy.Plan is not { } plan) return false;
        // Only a wandering anchor in this system counts; other kinds never make it stabilisable.
        var anchor = ThroatBook.Anchors(plan).Any(a => a.System == system && a.Kind == ThroatKind.Wandering);
        // The three live skill ranks are passed in a fixed order, and the threshold is left to
        // ThroatAnchors.Skilled.
        return anchor && ThroatAnchors.Skilled(online.Skills.LiveRank("flight.wormhole"),
            online.Skills.LiveRank("manufacturing.gate_engineering"), online.Skills.LiveRank("survey.anomaly"));
    }

    /// <summary>The contract label a throat anchor takes: "Lay anchor" before one stands, "Anchor
    /// building" while it is built, then "Lock throat" for its owner and "Throat anchor" for anyone else.</summary>
    public static string AnchorLabel(GameClient online, uint system)
    {
        // -1 stands for either no plan or no anchor in this system.
        var line = online.Galaxy.Plan is { } plan
            ? ThroatBook.Anchors(plan).FirstOrDefault(a => a.System == system)?.Line ?? -1 : -1;
        // The gate view is used only when it describes this same system. Otherwise g stays null
        // and the label reads "Lay anchor".
        var g = line >= 0 && online.Gates is { } view && view.SystemId == system
            ? view.Gates.FirstOrDefault(g => g.GateId == ThroatAnchors.IdOf(line)) : null;
        // Stage 4 or later, or nothing left to supply, counts as built. Only then does ownership
        // choose between the last two labels.
        return g is not { } ? Loc.T("Lay anchor") : g.Stage >= 4 || g.Needs.Length == 0
            ? (g.YouOwn ? Loc.T("Lock throat") : Loc.T("Throat anchor"))
            : Loc.T("Anchor building");
    }

    /// <summary>The line the warning wash carries when the throat is about to move (design.md ~642).</summary>
    public static string ShiftText(ChartNotice n) =>
        Loc.F("The throat at {0} shifts in {1} min. Its far end will move.", n.Name, n.Count);
}
