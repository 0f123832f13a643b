using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Languages;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>Builds the book's threads from the history record on request.</summary>
public static class HistoryThreads
{
    public const string LinePrefix = "thread_";

    // Default reach in jumps for Of, and the jumps around a subject's home
    // the Usurper thread searches.
    public const int Reach = 12;
    /// <summary>
    /// The Usurper definition's text says "within 6 jumps", so change that text together with this
    /// value.
    /// </summary>
    public const int BaseJumps = 6;

    /// <summary>
    /// Defs must stay in template order with no gaps, and template values must start at 1. A value
    /// of 0 would index -1 and throw, and a template with no entry would return another template's
    /// definition.
    /// </summary>
    public static ThreadDef Def(ThreadTemplate t) => Defs[(byte)t - 1];

    /// <summary>
    /// Returns null for an unknown line id.
    /// </summary>
    public static ThreadDef ByLine(string lineId) =>
        Defs.FirstOrDefault(d => d.LineId == lineId);

    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    public static ThreadDef ByKey(string key) =>
        Defs.FirstOrDefault(d => d.Key == key);

    /// <summary>Every thread in the record, ordered by template, then by
    /// record.</summary>
    public static IReadOnlyList<HistoryThread> All(HistoryRecord h, Galaxy g)
    {
        var list = new List<HistoryThread>();

        // Overdue Ark: a living people's lone derelict, bound for one of
        // that people's colonies.
        var settles = h.Events
            .Where(e => e.Kind == EventKind.Settle && e.A >= 1)
            .GroupBy(e => e.A)
            .ToDictionary(x => x.Key, x => x.OrderBy(e => e.Id).ToList());
        foreach (var s in h.Sites.Where(s =>
            s.Kind == SiteKind.LoneDerelict && LiveSpecies(s.Species) && LiveSystem(s.System))
            .OrderBy(s => s.Id))
        {
            // A people with no Settle event gives no ark thread, even with a derelict.
            if (!settles.TryGetValue(s.Species, out var colonies)) continue;

            // The colony settled nearest in time to the wreck's building,
            // outside the wreck's own system.
            var colony = colonies
                .Where(e => e.System != s.System && LiveSystem(e.System))
                .OrderBy(e => Math.Abs(e.YearsAgo - s.BuiltYearsAgo))
                .ThenBy(e => e.Id)
                .FirstOrDefault();
            // Null when every colony lies in the wreck's own system or outside the galaxy. For
            // example, for a wreck built 300 years ago with colonies settled 250 and 420 years
            // ago, the gaps are 50 and 120, so the 250 colony is bound.
            if (colony is null) continue;

            Add(ThreadTemplate.OverdueArk, s.Species, 0, s.Id,
                new ThreadSpot("bound", (uint)colony.System),
                new ThreadSpot("wreck", (uint)s.System, s.Id),
                new ThreadSpot("home", (uint)Species(s.Species).Home));
        }

        // Old War: a War between two living peoples and a Battle between the
        // same two, no earlier than the war, that left a wreck site; the
        // heaviest such battle's wreck field is the page.
        var wrecksOf = h.Sites
            .Where(s => s.Kind == SiteKind.BattleWrecks && s.Event >= 1)
            .GroupBy(s => s.Event)
            .ToDictionary(x => x.Key, x => x.OrderBy(s => s.Id).First());
        // wrecksOf keeps one wreck per battle, the lowest site id. A battle with no wreck site can
        // never be the page.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.War && e.A >= 1 && e.B >= 1 && e.A != e.B
            && LiveSpecies(e.A) && LiveSpecies(e.B)))
        {
            // Ties on magnitude go to the smaller YearsAgo, the more recent battle, then to the
            // lower id. The YearsAgo test keeps only battles no earlier than the war.
            var fight = h.Events
                .Where(b => b.Kind == EventKind.Battle
                    && ((b.A == e.A && b.B == e.B) || (b.A == e.B && b.B == e.A))
                    && b.YearsAgo <= e.YearsAgo
                    && wrecksOf.ContainsKey(b.Id))
                .OrderByDescending(b => b.Magnitude)
                .ThenBy(b => b.YearsAgo)
                .ThenBy(b => b.Id)
                .FirstOrDefault();
            if (fight is null) continue;

            var wreck = wrecksOf[fight.Id];
            Add(ThreadTemplate.OldWar, e.A, e.B, e.Id,
                new ThreadSpot("field", (uint)wreck.System, wreck.Id),
                new ThreadSpot("side_a", (uint)Species(e.A).Home),
                new ThreadSpot("side_b", (uint)Species(e.B).Home));
        }

        // Fallen Capital: the buried city or dead homeworld the event left,
        // else its archive vault or debris ring.
        foreach (var e in h.Events.Where(e =>
            e.Kind is EventKind.Collapse or EventKind.Extinction && e.A >= 1))
        {
            // Only sites in the event's own system count, so a ruin the event left elsewhere is
            // not seen.
            var made = h.SitesIn(e.System)
                .Where(s => s.Event == e.Id && s.Species == e.A)
                .ToList();
            // A buried city or homeworld always wins over a vault or debris ring, whatever their
            // ids.
            var ruin = made
                    .Where(s => s.Kind is SiteKind.Origin or SiteKind.BuriedCity)
                    .OrderBy(s => s.Id)
                    .FirstOrDefault()
                ?? made
                    .Where(s => s.Kind is SiteKind.ArchiveVault or SiteKind.DebrisRing)
                    .OrderBy(s => s.Id)
                    .FirstOrDefault();
            // When the ruin is itself the archive vault, both spots name the same site.
            if (ruin is null) continue;

            // Without an archive vault the ruin stands in for it.
            var vault = made.FirstOrDefault(s => s.Kind == SiteKind.ArchiveVault)
                ?? ruin;
            Add(ThreadTemplate.FallenCapital, e.A, 0, e.Id,
                new ThreadSpot("ruin", (uint)ruin.System, ruin.Id),
                new ThreadSpot("vault", (uint)vault.System, vault.Id));
        }

        // Exiles: the parted pair still live and still apart.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Diaspora && e.A >= 1 && e.B >= 1
            && LiveSpecies(e.A) && LiveSpecies(e.B)))
        {
            // Peoples sharing a home have nowhere to travel between, so the event is dropped.
            if (Species(e.A).Home == Species(e.B).Home) continue;
            Add(ThreadTemplate.Exiles, e.A, e.B, e.Id,
                new ThreadSpot("exiles", (uint)Species(e.A).Home),
                new ThreadSpot("elders", (uint)Species(e.B).Home));
        }

        // First Flight: a living people's Probe event at its own probe pin.
        var probes = h.Sites
            .Where(s => s.Kind == SiteKind.Probe && s.Event >= 1)
            .GroupBy(s => s.Event)
            .ToDictionary(x => x.Key, x => x.OrderBy(s => s.Id).First());
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Probe && e.A >= 1 && LiveSpecies(e.A) && probes.ContainsKey(e.Id)))
        {
            // As with wrecks, a probe event with several probe sites uses the lowest site id.
            var probe = probes[e.Id];
            Add(ThreadTemplate.FirstFlight, e.A, 0, e.Id,
                new ThreadSpot("probe", (uint)probe.System, probe.Id),
                new ThreadSpot("museum", (uint)Species(e.A).Home));
        }

        // Broken Treaty: a peace between two living peoples.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Peace && e.A >= 1 && e.B >= 1 && e.A != e.B
            && LiveSpecies(e.A) && LiveSpecies(e.B)))
        {
            Add(ThreadTemplate.BrokenTreaty, e.A, e.B, e.Id,
                new ThreadSpot("signer", (uint)Species(e.A).Home),
                new ThreadSpot("party", (uint)Species(e.B).Home));
        }

        // Plague Years: a plague still on the record, at the people's home.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Collapse && e.Cause == CultureLibrary.CollapseCause.Plague
            && e.A >= 1 && LiveSpecies(e.A)))
        {
            // Only Collapse events with the Plague cause count; an Extinction with that cause is
            // not taken.
            Add(ThreadTemplate.PlagueYears, e.A, 0, e.Id,
                new ThreadSpot("home", (uint)Species(e.A).Home));
        }

        // Silent Neighbor: a living/extinct contact whose dead people still
        // have a homeworld pin on the map.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Contact && e.A >= 1 && e.B >= 1 && e.A != e.B))
        {
            int dead, living;
            // The order of A and B on the contact does not matter. Exactly one side must live and
            // the other be Extinct; any other status pair is skipped.
            if (LiveSpecies(e.A) && Species(e.B).Status == SpeciesStatus.Extinct)
            { living = e.A; dead = e.B; }
            else if (LiveSpecies(e.B) && Species(e.A).Status == SpeciesStatus.Extinct)
            { living = e.B; dead = e.A; }
            else continue;

            var ruins = h.SitesIn(Species(dead).Home)
                .Where(s => s.Kind == SiteKind.Origin && s.Species == dead)
                .OrderBy(s => s.Id)
                .FirstOrDefault();
            // An extinct people with no Origin pin at its home gives no thread.
            if (ruins is null) continue;

            Add(ThreadTemplate.SilentNeighbor, living, dead, e.Id,
                new ThreadSpot("ruins", (uint)ruins.System, ruins.Id),
                new ThreadSpot("kin", (uint)Species(living).Home));
        }

        // Pilgrim's Road: a live people's sacred site, named in that people's
        // phenomenon names, else a monument of its own.
        foreach (var p in h.Species.Where(p => p.Living).OrderBy(p => p.Id))
        {
            // The latest phenomenon name away from home is the shrine; only
            // without one does the people's own Monument away from home serve.
            var tale = h.PhenomenonNames(p.Id)
                .Where(n => n.System != p.Home && LiveSystem(n.System))
                .OrderBy(n => n.YearsAgo)
                .ThenBy(n => n.System)
                .FirstOrDefault();
            var place = h.Sites
                .Where(s => s.Kind == SiteKind.Monument && s.Species == p.Id
                    && s.System != p.Home && LiveSystem(s.System))
                .OrderBy(s => s.Id)
                .FirstOrDefault();
            // The record here is the people's id, not an event id, so one people yields at most
            // one pilgrim thread. A phenomenon-name shrine has no site, hence -1.
            if (tale is not null)
                Add(ThreadTemplate.PilgrimRoad, p.Id, 0, p.Id,
                    new ThreadSpot("gather", (uint)p.Home), new ThreadSpot("shrine", (uint)tale.System, -1));
            else if (place is not null)
                Add(ThreadTemplate.PilgrimRoad, p.Id, 0, p.Id,
                    new ThreadSpot("gather", (uint)p.Home), new ThreadSpot("shrine", (uint)place.System, place.Id));
        }

        // Usurper: a Rule event over a still-living people, with a pin of the
        // ruling people, not elder-made, in lawless space near the subject's home.
        foreach (var e in h.Events.Where(e =>
            e.Kind == EventKind.Rule && e.A >= 1 && e.B >= 1 && e.A != e.B && LiveSpecies(e.B)).OrderBy(e => e.Id))
        {
            // A subject whose home lies outside the galaxy gives no thread, and no search is made
            // from it.
            var subject = (uint)Species(e.B).Home;
            if (!g.Exists(subject)) continue;
            var near = Distances(g, subject, BaseJumps);
            // The area holds the subject's home at distance 0, so the home is excluded explicitly.
            // Candidates are ranked by jumps from the home, then by site id.
            var pin = h.Sites.Where(s => s.Species == e.A
                    && !s.ElderMade && near.ContainsKey((uint)s.System) && (uint)s.System != subject
                    && g.IsOpenSpace((uint)s.System) && g.Find((uint)s.System) is { } home && home.Security <= 0.850000001)
                .OrderBy(s => near[(uint)s.System]).ThenBy(s => s.Id)
                .FirstOrDefault();
            if (pin is not null)
            {
                Add(ThreadTemplate.Usurper, e.B, e.A, e.Id, new ThreadSpot("subject", subject),
                    new ThreadSpot("base", (uint)pin.System, pin.Id));
                // The nearest-lawless-system fallback runs only when no ruler's pin qualifies.
                continue;
            }

            // No such pin in the area: the nearest lawless system in it is
            // the base, else the thread is not one.
            if (near.Keys.Where(s => s != subject && g.IsOpenSpace(s)
                    && g.Find(s) is { } home && home.Security <= 0.850000001)
                .OrderBy(s => near[s]).ThenBy(s => s)
                .Cast<uint?>().FirstOrDefault() is not { } anchor) continue;
            // The anchor goes through Cast<uint?> so that no candidate gives null and skips the
            // rule, rather than 0, which could be a real system.
            Add(ThreadTemplate.Usurper, e.B, e.A, e.Id, new ThreadSpot("subject", subject),
                new ThreadSpot("base", anchor));
        }

        // Each section adds threads in its own order, some by event or site id and some unsorted.
        // This final sort by template, then record, is the only order callers can rely on.
        return list
            .OrderBy(t => t.Template)
            .ThenBy(t => t.Record)
            .ToList();

        bool LiveSpecies(int id)
        {
            var s = h.SpeciesOf(id);
            return s is not null && s.Living;
        }

        // A negative id is rejected before the cast, since the cast to uint would wrap it to a
        // large value.
        bool LiveSystem(int system) => system >= 0 && g.Exists((uint)system);

        // The ! only quiets the compiler's null warning and adds no check.
        HistorySpecies Species(int id) => h.SpeciesOf(id)!;

        // Spots are checked one by one. A single spot outside the galaxy drops the whole thread,
        // and the rest of the rule sees nothing of it.
        void Add(ThreadTemplate t, int people, int other, int record, params ThreadSpot[] spots)
        {
            // A spot outside the galaxy voids the whole thread.
            if (spots.All(s => g.Exists(s.System)))
                list.Add(new HistoryThread(t, people, other, record, spots));
        }
    }

    /// <summary>Threads whose first system lies within <paramref name="jumps"/>
    /// of <paramref name="from"/>, at most one per template (the nearest,
    /// then lowest first system, then lowest record), in template order.
    /// <paramref name="skip"/> drops threads already shown elsewhere.</summary>
    public static IReadOnlyList<HistoryThread> Of(IReadOnlyList<HistoryThread> all, Galaxy g,
        uint from, int jumps = Reach, Func<HistoryThread, bool>? skip = null)
    {
        // An origin outside the galaxy gives an empty list instead of a search from it.
        if (!g.Exists(from)) return Array.Empty<HistoryThread>();
        var near = Distances(g, from, jumps);

        // Skip runs before grouping. A skipped nearest thread therefore lets the next nearest of
        // that template through, rather than dropping the template.
        return all
            .Where(t => near.ContainsKey(t.First) && !(skip?.Invoke(t) ?? false))
            .GroupBy(t => t.Template)
            .Select(x => x.OrderBy(t => near[t.First])
                .ThenBy(t => t.First)
                .ThenBy(t => t.Record)
                .First())
            .OrderBy(t => t.Template)
            .ToList();
    }

    /// <summary>The thread of one template starting at the given system,
    /// lowest record first. <paramref name="skip"/> drops threads already
    /// shown elsewhere.</summary>
    public static HistoryThread? StartingAt(IReadOnlyList<HistoryThread> all, ThreadTemplate t, uint first,
        Func<HistoryThread, bool>? skip = null)
        => all
            .Where(x => x.Template == t && x.First == first && !(skip?.Invoke(x) ?? false))
            .OrderBy(x => x.Record)
            .FirstOrDefault();

    /// <summary>Breadth-first jump distance from a system to every system
    /// within <paramref name="jumps"/>, the origin included at 0.</summary>
    public static Dictionary<uint, int> Distances(Galaxy g, uint from, int jumps)
    {
        var near = new Dictionary<uint, int> { [from] = 0 };
        var frontier = new List<uint> { from };
        // The search stops at the jump limit or when a ring adds nothing new. With jumps 0 only
        // the origin is returned. Rings are expanded in order, so TryAdd keeps each system's
        // shortest distance. For example, a system reached at 2 and again at 3 stays at 2.
        for (int d = 1; d <= jumps && frontier.Count > 0; d++)
        {
            var next = new List<uint>();
            foreach (var s in frontier)
                foreach (var n in g.JumpNeighbours(s))
                    if (near.TryAdd(n, d)) next.Add(n);
            frontier = next;
        }
        return near;
    }

    /// <summary>Per-template counts for the explore console:
    /// (def, histories, distinct peoples named, distinct systems reached,
    /// distinct first systems).</summary>
    public static IReadOnlyList<(ThreadDef Def, int Count, int People, int Systems, int FirstSystems)>
        Census(IReadOnlyList<HistoryThread> all)
        => Defs.Select(d =>
        {
            // Templates with no threads still appear, with every count at zero.
            var ts = all.Where(t => t.Template == d.Template).ToList();
            return (d, ts.Count,
                ts.Select(t => t.People).Distinct().Count(),
                ts.SelectMany(t => t.Spots).Select(s => s.System).Distinct().Count(),
                ts.Select(t => t.First).Distinct().Count());
        }).ToList();

    /// <summary>The thread definitions, in template order.</summary>
    public static readonly IReadOnlyList<ThreadDef> Defs =
    [
        new ThreadDef(ThreadTemplate.OverdueArk, "overdue_ark", "The Overdue Ark", "A colony ship failed",
            "a lone derelict pin of a living people with a Settle event; that people's colony",
            LanguageBand.Working, null, "Share of its M5 cache; patron eligibility",
            "credits at each step; the makers remember you (an NPC stance). M5 cache share and patron eligibility wait for those systems"),
        new ThreadDef(ThreadTemplate.OldWar, "old_war", "The Old War", "A war with a neighbor",
            "a War event between two living peoples and a Battle between them with a BattleWrecks pin",
            LanguageBand.Conversant, null, "Standing swing; blueprints with the chosen side",
            "credits; the chosen side remembers you as a friend, the other as an enemy (NPC stances); the other ending closes. Blueprints wait for people standing"),
        new ThreadDef(ThreadTemplate.FallenCapital, "fallen_capital", "The Fallen Capital", "A collapse",
            "a Collapse or Extinction event with a buried city, dead homeworld, archive vault or debris ring pin it made at home",
            LanguageBand.Conversant, null, "M5 cache; a limited-use relic pattern",
            "credits; the vault's step needs Technical. M5 cache and relic pattern wait for those systems"),
        new ThreadDef(ThreadTemplate.Exiles, "exiles", "The Exiles", "A schism",
            "a Diaspora event whose daughter and parent peoples both live",
            LanguageBand.Conversant, null, "A new trade partner; colony runs",
            "credits; reunion or refusal (a choice); the exiles remember you. Trade partner and colony runs wait for those systems"),
        new ThreadDef(ThreadTemplate.FirstFlight, "first_flight", "First Flight", "Their first jump",
            "a Probe event of a living people with its Probe pin",
            LanguageBand.Conversant, null, "A \"new from this maker\" release",
            "credits; the makers remember you. The maker release waits for generated makers"),
        new ThreadDef(ThreadTemplate.BrokenTreaty, "broken_treaty", "The Broken Treaty", "A treaty with a neighbor species",
            "a Peace event between two living peoples",
            LanguageBand.Conversant, LanguageBand.Working, "Diplomacy access",
            "credits; both peoples remember you. Diplomacy access waits for that system"),
        new ThreadDef(ThreadTemplate.PlagueYears, "plague_years", "The Plague Years", "An epidemic",
            "a Collapse event caused by plague, of a people still living",
            LanguageBand.Working, null, "Large standing gain; patron slot",
            "credits; the people remember you warmly (an NPC stance at +3). Standing with a generated people and the patron slot wait for those systems; the quarantine blockade is a hold-fire rule"),
        new ThreadDef(ThreadTemplate.SilentNeighbor, "silent_neighbor", "The Silent Neighbor", "Contact with a now-extinct species",
            "a Contact event between a living people and an extinct one whose dead homeworld pin remains",
            LanguageBand.Conversant, null, "A language family link revealed",
            "credits; the living people remember you. The family link reveal waits for that system"),
        new ThreadDef(ThreadTemplate.PilgrimRoad, "pilgrim_road", "The Pilgrim Road", "A sacred site, often a phenomenon",
            "a living people's phenomenon name away from home, else a Monument pin of its own away from home",
            LanguageBand.Conversant, null, "Passenger pay; hazard data",
            "credits at each step; the pilgrims' people remember you. Hazard data waits for that item"),
        new ThreadDef(ThreadTemplate.Usurper, "usurper", "The Usurper", "A tyrant in their past",
            "a Rule event whose subject people still lives; a ruler's pin in lawless space within 6 jumps of the subject's home, else the nearest lawless system",
            LanguageBand.Conversant, null, "Combat; a liberation tie-in",
            "credits and the fight; the subject people remember you. The liberation tie-in waits for that system"),
    ];
}
