using System.Buffers.Binary;
using SDL;
using So.Assets;
using So.Catalog;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>Goods to players, and missions to crews: delivery, supply, hunter and bounty jobs that players post.</summary>
internal sealed partial class LogisticsPanel : IFullPanel
{
    /// <summary>
    /// Any kind other than Supply, Hunter or Bounty reads as Delivery, so a new kind takes that
    /// name until it gets its own branch.
    /// </summary>
    internal static string PostKindName(PlayerContractKindCode k)
        => k == PlayerContractKindCode.Supply ? Loc.T("Supply") : k == PlayerContractKindCode.Hunter ? Loc.T("Hunter") : k == PlayerContractKindCode.Bounty ? Loc.T("Bounty") : Loc.T("Delivery");

    /// <summary>
    /// Hunter and Bounty share the crime colour. Every other kind, Delivery included, takes the
    /// supply colour.
    /// </summary>
    internal static uint PostKindColour(PlayerContractKindCode k)
        => MissionMarks.Colour(k == PlayerContractKindCode.Hunter || k == PlayerContractKindCode.Bounty ? MissionCategory.Crime : MissionCategory.Supply);

    /// <summary>Opens the form: asks for the contracts (and the services when docked) and lists the known markets, the current one first, then by distance.</summary>
    private void OpenPost(GameClient online)
    {
        online.QueryContracts();
        if (online.DockedBody != null) online.QueryServices(); // so the Give Items form can offer what the ship carries
        var galaxy = online.Galaxy;
        var here = (System: online.SystemId, Body: online.DockedBody?.Id ?? 0);
        // If the current system is unknown the hop table stays empty, so every market gets hop -1
        // below.
        var hops = galaxy.Exists(here.System) ? HopsFrom(galaxy, here.System) : [];
        // The current market sorts first at -1 and reachable markets follow nearest first.
        // Unreachable ones (hop -1) go last at int.MaxValue. Ties use an ordinal name compare, so
        // the order does not change with the user's culture.
        _postAll = MarketBuilder.Cached(galaxy, EconomyCatalog.Default)
            .Where(m => online.Known.Contains(m.SystemId))
            .Select(m => (m.SystemId, m.BodyId, m.Name, m.SystemId < hops.Length ? hops[m.SystemId] : -1))
            .OrderBy(m => (m.Item1, m.Item2) == here ? -1 : m.Item4 < 0 ? int.MaxValue : m.Item4)
            .ThenBy(m => m.Name, StringComparer.Ordinal)
            .ToArray();
        // With no match this is the default tuple, with Body 0. PostTargets reads Body 0 as having
        // no market here.
        _postHere = _postAll.FirstOrDefault(m => (m.System, m.Body) == here);
    }

    /// <summary>Opens the Missions form preloaded for a would-be patron, so the player never has to retype an item or a quantity.</summary>
    public void SchedulePost(GameClient online, uint system, uint body, string item,
        double quantity)
    {
        ShowView(online, JobsView.Post, JobsScope.Port);
        _postKind = PlayerContractKindCode.Delivery;
        _postFrom = (system, body);
        _postItem = item;
        // Invariant "0.##" always writes a dot and at most two decimals: 12.345 becomes "12.35"
        // and 10 becomes "10".
        _postQty = quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // 0 clears a destination left over from an earlier form.
        _postDest = 0;
        _picker.Close();
    }

    /// <summary>On-hand goods, stored and carried, one row per good, sorted by name.</summary>
    private static (string Item, double Quantity)[] PostGoods(GameClient online)
    {
        var sv = online.Services;
        if (sv == null) return [];
        // The 1e-9 floor drops rounding leftovers, and "lexicon:" items are left out. Stored and
        // carried rows of one item are summed: 3 stored plus 2.5 carried gives one row of 5.5.
        return sv.Storage.Concat(sv.Hold).Where(s => s.Quantity > 1e-9 && !s.Item.StartsWith("lexicon:", StringComparison.Ordinal))
            .GroupBy(s => s.Item).Select(g => (g.Key, Qty: g.Sum(s => s.Quantity)))
            .OrderBy(g => GameClient.ItemName(g.Item1), StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>Carried goods (grouped by item) and stored goods per storage site, in one list, for Contracts ▸ Deliveries. The site's own shelf appears once. Zero quantities are dropped.</summary>
    internal static (string Item, double Quantity, uint System, uint Body, string Site)[] DeliveryGoods(GameClient online)
    {
        var list = new List<(string Item, double Quantity, uint System, uint Body, string Site)>();
        var here = (System: online.SystemId, Body: online.DockedBody?.Id ?? 0);
        // On-hand goods count only when docked, and all are labelled as here.
        if (here.Body != 0) list.AddRange(PostGoods(online).Select(g => (g.Item, g.Quantity, here.System, here.Body, Loc.T("here"))));
        foreach (var site in online.MyContracts?.Storage ?? [])
        {
            if (here.Body != 0 && (site.SystemId, site.BodyId) == here) continue; // already covered by the holds above
            list.AddRange(site.Items.Where(i => i.Quantity > 1e-9).Select(i => (i.Item, i.Quantity, site.SystemId, site.BodyId, ClientText.Name(site.Name))));
        }
        return [.. list];
    }

    /// <summary>Every commodity at zero quantity, sorted by name.</summary>
    private static (string Item, double Quantity)[] SupplyGoods()
        => EconomyCatalog.Default.Commodities.Select(c => (c.Id, 0.0))
            .OrderBy(g => GameClient.ItemName(g.Item1), StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>The places a job can end, in the order of the known markets. A hunter task offers one place per system, a bounty none.</summary>
    private (uint System, uint Body, string Name, int Hop)[] PostTargets((uint, uint) pickup) => _postKind switch
    {
        PlayerContractKindCode.Supply => _postHere.Body != 0 ? _postAll : [],
        PlayerContractKindCode.Hunter => _postAll.GroupBy(d => d.System).Select(g => g.First()).ToArray(),
        PlayerContractKindCode.Bounty => [],
        _ => _postAll.Where(m => (m.System, m.Body) != pickup).ToArray(),
    };
}
