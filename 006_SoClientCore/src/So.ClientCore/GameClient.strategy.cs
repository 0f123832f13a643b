using System.Linq;
using So.Contracts;
using So.Sim;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The Galaxy Operator's news ticker and the strategic map from the client's
/// side: every charted star with the civilisation its planets carry.</summary>
public sealed partial class GameClient
{
    /// <summary>The Galaxy Operator's news ticker this session, oldest first.</summary>
    public IReadOnlyList<GalaxyHeadline> News => _news;

    /// <summary>How many fresh headlines arrived this session.</summary>
    public int FreshNewsCount { get; private set; }

    /// <summary>The strategic map as merged from every delivery so far.</summary>
    public StrategicMapView? StrategicMap { get; private set; }

    /// <summary>The galaxy's civilisations by id, merged across StrategicMap deliveries.</summary>
    public IReadOnlyDictionary<int, StrategicCivInfo> Civs => _civs;

    /// <summary>One star's strategic reading, or null when the map is not at hand.</summary>
    public StrategicSystemInfo? StrategicSystem(uint system) => _strategicSystems.GetValueOrDefault(system);

    /// <summary>The civilisation of a charted star — null when the star is unknown or rolled barren.</summary>
    public StrategicCivInfo? CivOf(uint system)
        => _strategicSystems.TryGetValue(system, out var sys) && sys.CivId >= 0 ? _civs.GetValueOrDefault(sys.CivId) : null;

    /// <summary>Ask the Galaxy Operator for the strategic map (server: StrategicMapQuery).
    /// Call again to refresh.</summary>
    public void QueryStrategicMap()
    {
        // The ask time is stamped even when Welcome is null and nothing is sent.
        // RefreshStrategicMap then waits a minute before trying again.
        if (Welcome is not null) Send(new StrategicMapQuery());
        _mapAsked = DateTime.UtcNow;
    }

    /// <summary>Re-ask for the map when a minute or more has passed since the last ask.</summary>
    public void RefreshStrategicMap()
    {
        // The wait must exceed one minute strictly.
        if (DateTime.UtcNow - _mapAsked > TimeSpan.FromMinutes(1)) QueryStrategicMap();
    }

    /// <summary>Beats that become station notices here — the player-facing subset.</summary>
    public static bool NoticeKind(NewsKindCode kind) => kind
        is NewsKindCode.Discovery or NewsKindCode.Claimed or NewsKindCode.Named or NewsKindCode.Colony
        or NewsKindCode.FirstHostile or NewsKindCode.FirstTimer or NewsKindCode.Record or NewsKindCode.PortOpened;

    /// <summary>The system notices among <paramref name="news"/> that touch one system
    /// and its lane reach — newest first, capped at <paramref name="max"/>.</summary>
    public static IReadOnlyList<GalaxyHeadline> NoticesFor(IReadOnlyList<GalaxyHeadline> news, uint system, IReadOnlyCollection<uint> neighbours, int max)
    {
        var found = new List<GalaxyHeadline>();
        // The walk runs newest to oldest and stops at max, so max 0 returns an empty list.
        for (var i = news.Count - 1; i >= 0 && found.Count < max; i--)
        {
            var h = news[i];
            // Headlines without a system are skipped whatever their SystemId holds.
            if (h.HasSystem && NoticeKind(h.Kind) && (h.SystemId == system || neighbours.Contains(h.SystemId)))
                found.Add(h);
        }
        return found;
    }

    /// <summary>The current system's own strategic reading beside that lane-reach cut.</summary>
    public (StrategicSystemInfo? Home, IReadOnlyList<GalaxyHeadline> Notices) StationNotices(int max = 3)
        => (StrategicSystem(SystemId), NoticesFor(_news, SystemId, Galaxy.Neighbours(SystemId).ToHashSet(), max));

    bool HandleStrategy(object message)
    {
        switch (message)
        {
            case GalaxyNews feed:
                // At most one copy of a row already held — a re-query delivers the whole ticker again.
                foreach (var h in feed.Items)
                {
                    // Ids are taken as rising. A row whose id is not above the last one held is
                    // dropped, which stops a re-queried ticker from adding duplicates.
                    if (_news.Count > 0 && h.Id <= _news[^1].Id) continue;   // whole ticker, kept oldest-first
                    _news.Add(h);
                    if (feed.Fresh) FreshNewsCount++;
                }
                // Only the newest 100 headlines are kept.
                if (_news.Count > 100) _news.RemoveRange(0, _news.Count - 100);   // MaxHeadlines
                return true;
            case StrategicMapView map:
                // A delta ships only the systems whose reading moved: merge them over the
                // maps already held. A full map, or the first one, rebuilds wholesale.
                if (!map.Delta || StrategicMap is null)
                {
                    _strategicSystems = map.Systems.ToDictionary(s => s.SystemId);
                    _civs = map.Civs.ToDictionary(c => c.CivId);
                }
                else
                {
                    // Removals run before updates, so a system listed in both Gone and Systems
                    // ends up present.
                    foreach (var gone in map.Gone) _strategicSystems.Remove(gone);
                    foreach (var info in map.Systems) _strategicSystems[info.SystemId] = info;
                    foreach (var gone in map.CivsGone) _civs.Remove(gone);
                    foreach (var civ in map.Civs) _civs[civ.CivId] = civ;
                }
                // The stored map is the merged whole with Delta cleared, so readers see a full map
                // whichever kind arrived.
                StrategicMap = map with { Delta = false, Gone = [], CivsGone = [],
                    Systems = [.. _strategicSystems.Values], Civs = [.. _civs.Values] };
                return true;
        }
        return false;
    }
}
