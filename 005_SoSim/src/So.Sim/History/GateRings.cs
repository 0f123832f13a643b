using So.Sim.Languages;
using So.Sim.Territory;

namespace So.Sim.History;

/// <summary>The Grant Rings and their bill: ancient gates raised as history sites. A ring's gate id is its
/// site id plus a fixed base (`1610612736 = 3 << 29`), so finding a ring from a gate id is a lookup.</summary>
public static class GateRings
{
    /// <summary>The base a ring's gate id is its site id plus: 3 << 29.</summary>
    public const uint GateIdBase = 3u << 29;

    /// <summary>The research a Grant Ring needs.</summary>
    public const string ResearchId = "res.old_rings";

    /// <summary>The name of the grant a ring's raise is keyed on.</summary>
    public const string Grant = "gate.old_rings";

    /// <summary>The language band a ring waits on.</summary>
    public const LanguageBand NeededBand = LanguageBand.Technical;

    /// <summary>The gate id of a ring: its site id plus `(3 << 29) = 1610612736`.</summary>
    public static uint GateIdOf(HistorySite ring) =>
        (uint)(GateIdBase + ring.Id);

    /// <summary>True for a Grant Ring id — the block from `GateIdBase` up to, but not including,
    /// `GateIdBase + (1 << 28)`.</summary>
    public static bool IsRingId(uint gateId) =>
        gateId >= GateIdBase && gateId < GateIdBase + (1u << 28);

    /// <summary>The rings raised in a system.</summary>
    public static IReadOnlyList<HistorySite> In(HistoryRecord history, uint system)
    {
        return history.SitesIn((int)system).Where(s => s.Kind == SiteKind.GateRing).ToList();
    }

    /// <summary>The Grant Ring behind `gateId`, or null when the id is not a ring id or the site it names is
    /// missing or not a ring.</summary>
    public static HistorySite Find(HistoryRecord history, uint gateId)
    {
        if (IsRingId(gateId))
        {
            // A non-ring id returns null before Sites is read. ElementAtOrDefault gives null for
            // an index past the end, and the kind test then rejects it.
            var ring = history.Sites.ElementAtOrDefault((int)(gateId - GateIdBase - 1));
            if (ring is { Kind: SiteKind.GateRing })
                return ring;
        }
        return null;
    }

    /// <summary>Every Grant Ring in the history, in the order of its sites.</summary>
    public static IReadOnlyList<HistorySite> All(HistoryRecord history) =>
        history.Sites.Where(s => s.Kind == SiteKind.GateRing).ToList();

    /// <summary>True when no Grant Ring stands in the system, so an NPC gate may be built there.</summary>
    public static bool NpcGateAllowed(HistoryRecord history, uint system)
    {
        // Any ring in the system blocks an NPC gate, whether it is paired or not.
        return In(history, system).Count == 0;
    }

    /// <summary>The ring paired with `ring`. The rings of the same web (`webOf` of their systems) are taken in
    /// id order and paired greedily, each with the first untaken ring of that web in another system. Null for
    /// a ring left unpaired.</summary>
    public static HistorySite PartnerOf(HistoryRecord history, Func<uint, int> webOf, HistorySite ring)
    {
        var web = webOf((uint)ring.System);
        // Only rings of the same web compete. Ordering by Id makes the pairing the same on every
        // call.
        var rings = All(history).Where(r => webOf((uint)r.System) == web).OrderBy(r => r.Id).ToList();
        var taken = new HashSet<int>();
        // The whole web is paired afresh on each call. Example: rings 1 and 2 in system A and ring
        // 3 in B. Ring 1 takes 3, and ring 2 finds no untaken ring elsewhere, so it stays
        // unpaired.
        foreach (var r in rings)
        {
            if (taken.Contains(r.Id)) continue;
            // Two rings in the same system never pair.
            var p = rings.FirstOrDefault(o => o.Id != r.Id && !taken.Contains(o.Id) && o.System != r.System);
            if (p != null)
            {
                taken.Add(r.Id); taken.Add(p.Id);
                // Returns as soon as the pair holding ring is formed, since later pairings cannot
                // change it.
                if (r.Id == ring.Id) return p;
                if (p.Id == ring.Id) return r;
            }
        }
        return null;
    }

    /// <summary>The gate lines the rings owe: one in band 5 at 20, one in band 4 at 150.</summary>
    public static readonly GateLine[] Bill =
        new[] { new GateLine("", 5, 20), new GateLine("", 4, 150) };
}
