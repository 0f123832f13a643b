using System.Collections.Concurrent;
using So.Catalog;
using So.Sim.World;

namespace So.Sim.Encounters;

/// <summary>One galaxy-scoped schedule. Resolved quarter by quarter and cached, never upgraded — older chapters keep
/// their events forever; every session of a galaxy resolves the same record at the same instant.</summary>
public sealed class RegionalSchedule
{
    private readonly Galaxy _galaxy;
    private readonly IReadOnlyList<RegionalEventDef> _defs;
    private readonly Dictionary<string, uint[]> _centres = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _skipped = new(StringComparer.Ordinal);
    private readonly List<RegionalEvent> _events = [];
    /// <summary>
    /// Counts major events per origin and quarter; Place refuses a third major event for the same
    /// pair.
    /// </summary>
    private readonly Dictionary<(string Origin, int Quarter), int> _major = [];
    /// <summary>
    /// Highest quarter resolved so far. Quarters resolve once, in ascending order, because placing
    /// an event reads the events, major counts and skips left by earlier quarters.
    /// </summary>
    private int _through;
    private readonly System.Threading.Lock _gate = new();
    private const ulong Salt = 5999718590924016709UL;

    internal RegionalSchedule(Galaxy galaxy, IReadOnlyList<RegionalEventDef> defs)
    {
        _galaxy = galaxy;
        _defs = defs;
    }

    public IReadOnlyList<RegionalEvent> Between(long from, long to)
    {
        // With no definitions, or a range ending at or before the epoch, nothing can overlap, so
        // this returns without locking or resolving.
        if (_defs.Count == 0 || to <= Chapters.EpochUnix) return [];
        lock (_gate)
        {
            Resolve(RegionalEvents.QuarterOf(to) + 1);
            var result = new List<RegionalEvent>();
            // Half-open overlap: an event that ends exactly at `from` or starts exactly at `to` is
            // left out.
            foreach (var e in _events) if (e.Start < to && e.End > from) result.Add(e);
            return result;
        }
    }

    public IReadOnlyList<RegionalEvent> InQuarter(int quarter)
    {
        lock (_gate) { Resolve(quarter); return [.. _events.Where(e => e.Quarter == quarter)]; }
    }

    private void Resolve(int quarter)
    {
        for (var q = _through + 1; q <= quarter; q++)
        {
            var (q0, q1) = Chapters.Span(q);
            // Occurrence numbers carry across quarter seams arithmetically: occurrence N of a period
            // begins at `first + N*P' where first is the definition's offset from the epoch. Starting one
            // occurrence early catches every one whose jittered start falls inside this chapter.
            var provisional = new List<(RegionalEventDef Def, long N, long Start, double Window, ulong Seed)>();
            foreach (var def in _defs)
            {
                // Triggered definitions are never placed on this periodic schedule.
                if (def.Trigger.Length > 0) continue;
                // Period in seconds is the mean of the day range; e.g. [20, 40] days gives 30 ×
                // 86,400 = 2,592,000 s.
                var period = (def.PeriodDays[0] + def.PeriodDays[1]) / 2.0 * 86_400;
                var first = Chapters.EpochUnix + (long)(def.FirstDay * 86_400);
                var esc = def.Escalation?.Event;
                // Longest possible run in hours, counting window phases at their maximum, for the
                // definition or its escalation, whichever is longer.
                var worst = Math.Max(def.Phases.Sum(p => p.Window ? def.WindowHours[1] : p.Hours),
                    esc?.Phases.Sum(p => p.Window ? esc.WindowHours[1] : p.Hours) ?? 0);
                // Start jitter is capped at the period less that run. E.g. 2,592,000 − 48 h × 3600
                // = 2,419,200 s. At or below zero, the modulus of 1 adds no jitter.
                var anchor = (long)(period - worst * 3600);
                for (var n = Math.Max(0L, (long)Math.Floor((q0 - first) / period) - 1); first + n * period < q1; n++)
                {
                    if (def.Once && n > 0) break; // Once yields a single occurrence — the first slot, whatever its hash says
                    // The seed depends only on galaxy, definition and occurrence number, so an
                    // occurrence rolls the same whichever quarter computes it.
                    var seed = SplitMix.Mix(_galaxy.Seed ^ Salt, RegionalEvents.Seed(def.Id), (ulong)n);
                    var start = first + (long)(n * period) + (long)(SplitMix.Mix(seed, 1, 0) % (ulong)Math.Max(1, anchor));
                    if (start < q0 || start >= q1) continue; // another chapter owns it
                    var d = esc != null && def.Escalation!.Escalates(n) ? esc : def;
                    var width = d.WindowHours[1] - d.WindowHours[0];
                    // Uniform whole hours from WindowHours[0] to [1] inclusive, using the top 53
                    // bits as a fraction in [0, 1). E.g. [6, 12] gives floor(u × 7) + 6, from 6 to
                    // 12.
                    var window = d.WindowHours[0] + (width <= 0 ? 0 : Math.Floor((SplitMix.Mix(seed, 2, 0) >> 11) * (1.0 / (1UL << 53)) * (width + 1)));
                    provisional.Add((d, n, start, Math.Min(window, d.WindowHours[1]), seed));
                }
            }
            // Order by start date, then id, so caps and separation never depend on when the code was run.
            foreach (var p in provisional.OrderBy(c => c.Start).ThenBy(c => c.Def.Id, StringComparer.Ordinal))
            {
                var e = Place(p.Def, p.N, p.Start, p.Window, p.Seed, q);
                if (e == null) continue;
                _events.Add(e);
                if (e.Major) _major[(e.Origin, q)] = _major.GetValueOrDefault((e.Origin, q)) + 1;
            }
            // Advanced only after the whole quarter is placed.
            _through = q;
        }
    }

    private RegionalEvent? Place(RegionalEventDef def, long number, long start, double window, ulong seed, int quarter)
    {
        if (!_centres.TryGetValue(def.Id, out var centres)) _centres[def.Id] = centres = RegionalEvents.Centres(_galaxy, def);
        if (centres.Length == 0) return null;
        var phases = new RegionalPhase[def.Phases.Length];
        var at = start;
        for (var i = 0; i < phases.Length; i++)
        {
            var h = (long)Math.Round((def.Phases[i].Window ? window : def.Phases[i].Hours) * 3600);
            phases[i] = new RegionalPhase(def.Phases[i], at, at + h);
            at += h;
        }
        var end = at;
        // Includes events from every resolved quarter whose span overlaps this one.
        var taken = _events.Where(e => e.Start < end && e.End > start).ToArray();
        var skip = _skipped.GetValueOrDefault(def.Id);
        for (var tried = 0; tried < (def.Anchored ? 1 : centres.Length); tried++)
        {
            // Centres rotate with the occurrence number, shifted by the skips stored so far.
            // Anchored definitions only try centre 0.
            var i = def.Anchored ? 0 : (int)((number + skip + tried) % centres.Length);
            var center = centres[i];
            var origin = RegionalEvents.OriginOf(_galaxy, center);
            // At most two major events per origin and quarter: a further candidate reroutes.
            if (def.Major && _major.GetValueOrDefault((origin, quarter)) >= 2) continue;
            var route = def.Route <= 0 ? [] :
                def.Kind == "migration" ? RegionalEvents.MigrationRoute(_galaxy, def, center, def.Route, seed) :
                RegionalEvents.RouteFrom(_galaxy, def, center, def.Route, seed);
            // The region must be sorted, because the binary search below depends on it.
            var region = route.Length > 0 ? route.Order().ToArray() : RegionalEvents.Region(_galaxy, center, def.RadiusJumps, def);
            // Rejected if any time-overlapping event already covers one of its systems.
            if (taken.Any(e => region.Any(e.Covers))) continue;
            // The detail system is a jump neighbour of the centre inside the region, or the centre itself.
            var near = _galaxy.JumpNeighbours(center).Where(n => Array.BinarySearch(region, n) >= 0).ToArray();
            var detail = near.Length == 0 ? center : near[(int)(SplitMix.Mix(seed, 3) % (ulong)near.Length)];
            // Stored skips make later occurrences carry on from the centre that was rerouted to.
            if (tried > 0 && !def.Anchored) _skipped[def.Id] = skip + tried;
            return new RegionalEvent(def, number, center, region, detail, origin, phases, seed, quarter) { Route = route };
        }
        // Every centre was refused, so this occurrence is dropped for good.
        return null;
    }

    /// <summary>The ledger of an event: other regional events starting inside its span, padded with false
    /// entries up to the declared count.</summary>
    public IReadOnlyList<LedgerEntry> Ledger(RegionalEvent e)
    {
        var def = e.Def.Ledger;
        if (def == null) return [];
        // Events overlapping the span; those without a ledger of their own that start inside it are the true entries.
        var from = e.Window.Start; var to = e.End;
        // Using to + 1 lets an event starting exactly at the end count as occurring, which keeps
        // its systems out of the false entries.
        var occurring = Between(from, to + 1);
        var projected = occurring
            .Where(o => o.Def.Ledger == null && o.Key != e.Key && o.Window.Start >= from && o.Window.Start < to)
            .OrderBy(o => o.Window.Start).ThenBy(o => o.Def.Id, StringComparer.Ordinal)
            .Take(def.Entries - def.False)
            .Select(o => new LedgerEntry(o.Centre, o.Window.Start, o.Window.End, o.Def.Id)).ToList();
        // False entries are generated, not stored: open-space systems that no overlapping event touches.
        var recent = new List<LedgerEntry>();
        // Capped at 64 draws, so collisions can leave the ledger short of its declared count.
        for (var t = 0; recent.Count < def.Entries - projected.Count && t < 64; t++)
        {
            var open = _galaxy.OpenSpace;
            var id = open.Count == 0 ? 0u : open[(int)(SplitMix.Mix(e.Seed, 1_024_350, (ulong)t) % (ulong)open.Count)];
            if (!RegionalEvents.Eligible(_galaxy, id) || occurring.Any(o => o.Covers(id)) ||
                projected.Any(l => l.System == id) || recent.Any(l => l.System == id)) continue;
            // Spread over the span less one day, so a one-day entry fits inside it. For a span of
            // a day or less, the modulus is 1 and the entry starts at `from`.
            var at = from + (long)(SplitMix.Mix(e.Seed, 28_981, (ulong)t) % (ulong)Math.Max(1, to - from - 86_400));
            recent.Add(new LedgerEntry(id, at, at + 86_400, ""));
        }
        return [.. projected.Concat(recent).OrderBy(x => x.Start).ThenBy(x => x.System)];
    }
}
