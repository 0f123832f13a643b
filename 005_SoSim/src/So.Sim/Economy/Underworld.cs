using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using So.Sim.World;

namespace So.Sim.Economy;

/// <summary>Black spots: where underworld offers are made. Band = what the encounter filter calls bad
/// (hushed or crime regions in open space). Hushed markets come first, with low-class stations in
/// low-security systems as a fallback, plus pirate bases. Nothing scales from physical distance.</summary>
public static class Underworld
{
    public static bool OfferBand(World.Galaxy galaxy, uint system)
    {
        // Both conditions must hold: open space, and a hushed or crime region.
        return galaxy.IsOpenSpace(system) && Encounters.EncounterRegions.Band(galaxy, system) is Encounters.EncounterRegion.Hushed or Encounters.EncounterRegion.Crime;
    }

    /// <summary>
    /// Fallback stations are added only when a region has fewer hush points than this. When they
    /// are, every qualifying station is added, not just enough to reach the count.
    /// </summary>
    public const int MinHushPerRing = 6;

    public const double FallbackSecurity = 0.5;

    public static IReadOnlyList<OfferPoint> OfferPoints(World.Galaxy galaxy, EconomyCatalog catalog)
    {
        // Memoised per catalogue and galaxy, the same way as the markets it reads.
        return Built.GetValue(catalog, _ => new ConditionalWeakTable<World.Galaxy, IReadOnlyList<OfferPoint>>())
                    .GetValue(galaxy, g => Build(g, catalog));
    }

    public static bool IsOfferPoint(World.Galaxy galaxy, EconomyCatalog catalog, uint system, uint body)
    {
        return OfferPoints(galaxy, catalog).Any(o => o.System == system && o.Body == body);
    }

    /// <summary>Where a pirate base hangs in this system: first yielding body that isn't a station.</summary>
    public static SystemBody PirateBaseBody(StarSystem system)
    {
        // Picks the lowest-id non-station body with positive natural quality. Returns null when
        // there is none.
        return system.Bodies.Where(b => b.Kind != BodyKind.Station && Colonies.ColonyRules.NaturalQuality(b, Colonies.WorldFit.PeopleOfHolder(system.Faction)) > 0)
                     .OrderBy(b => b.Id).FirstOrDefault();
    }


    private static IReadOnlyList<OfferPoint> Build(World.Galaxy galaxy, EconomyCatalog catalog)
    {
        var cand = new List<OfferPoint>();

        // Each region's set is built off its own spec list: hush first, then low/fallback for short rings.
        foreach (var region in galaxy.Origins)
        {
            int web = galaxy.WebOf(region.CapitalId);
            // Region membership and the offer band filter the market list before the hush test.
            var local = MarketBuilder.Cached(galaxy, catalog)
                                     .Where(m => region.Contains(m.SystemId) && OfferBand(galaxy, m.SystemId))
                                     .ToList();
            var hush = local.Where(m =>
            {
                var sys = galaxy.Find(m.SystemId);
                if (sys == null) return false;
                var b = sys.Bodies.FirstOrDefault(x => x.Id == m.BodyId);
                // Tags are recomputed with the market's own class, so a hush spec here matches
                // what the market was built with.
                return b != null && MarketBuilder.Tags(sys, b, m.Class).Contains("hush");
            }).ToList();
            cand.AddRange(hush.Select(m => new OfferPoint(m.SystemId, m.BodyId, web, "hush")));
            // Fallback candidates are colony-class or lower stations with security below 0.5 that
            // are not already hush points.
            if (hush.Count < MinHushPerRing)
                foreach (var m in local.Where(m => m.Class <= MarketClass.Colony
                                && !hush.Contains(m)
                                && galaxy.Find(m.SystemId) is { } sys && sys.Security < FallbackSecurity
                                && sys.Bodies.FirstOrDefault(b => b.Id == m.BodyId) is { } body
                                && body.Kind == BodyKind.Station))
                    cand.Add(new OfferPoint(m.SystemId, m.BodyId, web, "fallback"));
        }
        // Frontier pirate holders: their base body in every frontier system inside the band.
        foreach (var n in galaxy.Frontier.Nodes)
            if (Social.Holders.IsPirate(n.Faction) && OfferBand(galaxy, n.Id)
                && galaxy.Find(n.Id) is { } sys && PirateBaseBody(sys) is { } pb)
                cand.Add(new OfferPoint(n.Id, pb.Id, 0, "pirate"));
        // Pirate holders inside an origin region offer too, with the region's web: same band filter,
        // unless that body is already an offer point.
        foreach (var region in galaxy.Origins)
        {
            // Frontier pirate points carry web 0. Region pirate points carry their region's web.
            int web = galaxy.WebOf(region.CapitalId);
            foreach (var sys in region.Systems)
                if (Social.Holders.IsPirate(sys.Faction) && galaxy.IsOpenSpace(sys.Id) && OfferBand(galaxy, sys.Id)
                    && PirateBaseBody(sys) is { } body
                    && !cand.Any(p => p.System == sys.Id && p.Body == body.Id))
                    cand.Add(new OfferPoint(sys.Id, body.Id, web, "pirate"));
        }
        // Sorted by system, then body, so callers see one fixed order whatever order the regions
        // were walked.
        return cand.OrderBy(p => p.System).ThenBy(p => p.Body).ToList();
    }

    private static readonly ConditionalWeakTable<EconomyCatalog, ConditionalWeakTable<World.Galaxy, IReadOnlyList<OfferPoint>>> Built = new();
}
