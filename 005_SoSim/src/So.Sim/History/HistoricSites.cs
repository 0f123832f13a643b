using So.Sim.World;

namespace So.Sim.History;

/// <summary>The still thing behind the rebuilt life: where every wreck, war fought and
/// colony is, decided once from the record so they survive however many times the
/// simulation turns over. Pure: no field state, nothing mutated.</summary>
public static class HistoricSites
{
    /// <summary>Ids this pass reserves at the top of the int range: OverlayBase plus the
    /// people id times 1024 plus the slot.</summary>
    public const int OverlayBase = 0x4000_0000;

    /// <summary>Offset of a people's station ids within its 1024-id block, and the most
    /// worlds per people this pass places.</summary>
    public const int StationSlot = 512;

    /// <summary>
    /// Record sites come first in id order, then each living people's capital, colonies and
    /// stations. The same system and record always give the same list.
    /// </summary>
    public static IReadOnlyList<PlacedSite> Place(StarSystem system, HistoryRecord record)
    {
        int systemId = (int)system.Id;
        var placed = new List<PlacedSite>();
        // Sorting by id keeps a hint modulo the count on the same body every time.
        var bodies = system.Bodies.Where(b => b.Kind is BodyKind.Planet or BodyKind.Moon).OrderBy(b => b.Id).ToList();
        var planets = bodies.Where(b => b.Kind == BodyKind.Planet).ToList();

        foreach (var site in record.SitesIn(systemId))
        {
            // BodyId and Position stay zero until Locate fills them.
            var shell = new PlacedSite(site.Id, systemId, site.Kind, site.Species, 0, Vec2.Zero, site.BuiltYearsAgo, site.FellYearsAgo, site.Event, site.Size);
            placed.Add(Locate(system, shell, site.BodyHint, bodies, planets));
        }

        // Living peoples place sites of their own under ids no record site reaches: the
        // capital and each colony, and for a spacefaring people a station beside each.
        // Coordinates come off the same seed as the record's sites, so reloads agree.
        var packed = new HashSet<uint>();
        foreach (var colony in record.Species)
        {
            if (!colony.Living) { continue; }
            var colonyWorlds = new List<int> { colony.Home };
            if (colony.Spacefaring) { colonyWorlds.AddRange(colony.Colonies); }
            // Index 0 is home. The cap keeps station ids (512 + w) inside the people's 1024-id
            // block.
            for (int w = 0; w < colonyWorlds.Count && w < StationSlot; w++)
            {
                if (colonyWorlds[w] != systemId) { continue; }
                var kind = w == 0 ? SiteKind.Homeworld : SiteKind.LivingColony;
                // For example, people 3 at index 2 gets 0x4000_0000 + 3074. colony.Id must stay
                // under 1,048,576 or the sum overflows int.
                var shell = new PlacedSite(OverlayBase + colony.Id * 1024 + w, systemId, kind, colony.Id, 0, Vec2.Zero, w == 0 ? colony.FoundedYearsAgo : 0, 0, -1, w == 0 ? 3 : 1);
                uint hint = (uint)(SplitMix.Mix(colony.CultureSeed, (ulong)systemId, 0xC01) & 0xFFFF);
                // With a single body there is nothing to choose between.
                if (w == 0 && bodies.Count > 1)
                {
                    // capitals take the first free body that fits the people's habitat,
                    // else the first free one
                    uint start = hint % (uint)bodies.Count;
                    uint pick = start;
                    bool seated = false;
                    // Pass 0 wants a body fit at 0.5 or better, pass 1 takes any free one. If
                    // every body is packed, pick stays at start.
                    for (int s = 0; s < 2 && !seated; s++)
                    {
                        for (int i = 0; i < bodies.Count && !seated; i++)
                        {
                            uint j = (uint)((start + i) % (uint)bodies.Count);
                            // packed holds body indices shared across peoples, so two capitals
                            // share a body only when none is free.
                            if (packed.Contains(j)) { continue; }
                            if (s == 0 && Colonies.WorldFit.ForHabitat(colony.Habitat, bodies[(int)j]) < 0.5) { continue; }
                            pick = j;
                            seated = true;
                        }
                    }
                    packed.Add(pick);
                    // Locate indexes surfaces by hint % count, so hint = pick seats the capital on
                    // bodies[pick]. When pick equals start, the raw hint stays, and with it the
                    // seeded heading.
                    if (pick != start) { hint = pick; }
                }
                var at = Locate(system, shell, hint, bodies, planets);
                placed.Add(at);
                if (colony.Spacefaring)
                {
                    // For example, people 3's home station is 0x4000_0000 + 3072 + 512.
                    int stationId = OverlayBase + colony.Id * 1024 + StationSlot + w;
                    placed.Add(StationBy(at, stationId, system));
                }
            }
        }
        return placed;
    }

    /// <summary>Off to the side of a living colony: the docking point a traveller
    /// actually steers for.</summary>
    private static PlacedSite StationBy(PlacedSite living, int id, StarSystem system)
    {
        var body = system.Bodies.FirstOrDefault(b => b.Id == living.BodyId);
        Vec2 at;
        // With no body found, the station sits 600 units along +X from the site.
        if (body == null) { at = living.Position + new Vec2(600, 0); }
        else
        {
            // This is the unit vector outward from the origin. A body within 1 unit of it uses +Y
            // instead of dividing by a near-zero length.
            var away = body.Position.Length < 1 ? new Vec2(0, 1) : body.Position * (1 / body.Position.Length);
            at = body.Position + away * (body.Radius + 1100);
        }
        // Coordinates are rounded to whole units. Only a homeworld's station gets size 3.
        return living with { Id = id, Kind = SiteKind.PeopleStation, Position = new Vec2(Math.Round(at.X), Math.Round(at.Y)), Size = living.Kind == SiteKind.Homeworld ? 3 : 1 };
    }

    /// <summary>The contained family of a people's architectural style; empty for the
    /// styles without one.</summary>
    public static string StationFamily(string style) => style switch
    {
        "glint" => "glints",
        "abyss" => "abyssal",
        "hush" => "hush",
        "raptor" => "raptor",
        "organic" => "organic",
        "tither" => "tithers",
        _ => ""
    };

    /// <summary>The contained model for a people's station at a stage and scale: empty
    /// when the style has no contained model; the bare family model for a home station
    /// that is neither Orbital nor Deep.</summary>
    public static string StationModel(string style, Stage stage, bool home)
    {
        var family = StationFamily(style);
        if (family.Length == 0) { return ""; }
        // For example, "glint" at Orbital for a home gives "station_glints_colony", and any
        // non-home station gives "station_glints_outpost".
        var scale = !home ? "_outpost" : stage == Stage.Orbital ? "_colony" : stage >= Stage.MinorPower ? "_hub" : "";
        return "station_" + family + scale;
    }

    /// <summary>The family's station name, empty for a style with no family.</summary>
    public static string StationFamilyPort(string style)
    {
        var family = StationFamily(style);
        return family == null || family.Length <= 0 ? "" : "station_" + family;
    }

    private static PlacedSite Locate(StarSystem system, PlacedSite site, uint hint, List<SystemBody> surfaces, List<SystemBody> planets)
    {
        // Seeded from hint, site id and system id, so the same inputs always give the same
        // heading.
        var rng = new SplitMix(SplitMix.Mix(hint, (ulong)site.Id, system.Id));
        int angle = rng.NextAngle();
        var dir = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        // Free-floating kinds never anchor. Debris rings anchor only on planets. With no candidate
        // body, the site falls to an open point.
        var anchor = site.Kind switch
        {
            SiteKind.BattleWrecks or SiteKind.LoneDerelict or SiteKind.Probe or SiteKind.ElderBeacon or SiteKind.GateRing => null,
            SiteKind.DebrisRing => planets.Count > 0 ? planets[(int)(hint % (uint)planets.Count)] : null,
            _ => surfaces.Count > 0 ? surfaces[(int)(hint % (uint)surfaces.Count)] : null,
        };
        if (anchor != null)
        {
            // Sites other than rings float 400 + 200 × Size above the surface, so size 1 gives 600
            // and size 3 gives 1000.
            double above = site.Kind == SiteKind.DebrisRing ? anchor.Radius * 0.8 + 300 : 400 + 200 * site.Size;
            return site with { BodyId = anchor.Id, Position = anchor.Position + dir * (anchor.Radius + above) };
        }
        // rng goes by ref, so the distance draw continues the same stream after the angle.
        return site with { Position = OpenPointOf(system, dir, ref rng) };
    }

    /// <summary>A deterministic place for a site out in the open beyond the bodies on
    /// its own seeded heading, kept clear of the star. Pure, so it can be called without
    /// any simulation state.</summary>
    public static Vec2 OpenPoint(StarSystem system, uint hint, int siteId)
    {
        // Uses the same seeding and draw order as Locate, so it gives the point Locate gives an
        // unanchored site with this hint and id.
        var rng = new SplitMix(SplitMix.Mix(hint, (ulong)siteId, system.Id));
        int angle = rng.NextAngle();
        return OpenPointOf(system, new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)), ref rng);
    }

    private static Vec2 OpenPointOf(StarSystem system, Vec2 dir, ref SplitMix rng)
    {
        // Bodies inside a far site's reach do not count towards the outer edge.
        var far = StrangeStars.FarOf(system);
        // If the far site holds every body, DefaultIfEmpty yields null and outer is 0. A system
        // with no bodies uses half the sector radius.
        double outer = system.Bodies.Count > 0 ? system.Bodies.Where(b => far == null || !far.Holds(b.Position)).DefaultIfEmpty().Max(b => b?.Position.Length ?? 0) : system.SectorRadius * 0.5;
        double lo = system.StarKeepOut + 2000;
        // The span is at least 1000 even when outer lies inside lo. With keep-out 3000 and outer
        // 20000, at falls in [5000, 20000).
        double at = lo + rng.NextDouble() * Math.Max(1000, outer - lo);
        var point = dir * at;
        // With a far site present, side-step about an eighth turn at a time until the
        // stars are clear, eight tries at most.
        for (int tries = 0; far != null && tries < 8 && !system.StarsClear(point, 1000); tries++)
        {
            const double cos = 0.6967067093471654, sin = 0.7173560908995228;
            // A pure rotation, so the distance stays at. After eight misses the last point is
            // returned even if it is not clear.
            dir = new Vec2(dir.X * cos - dir.Y * sin, dir.X * sin + dir.Y * cos);
            point = dir * at;
        }
        return point;
    }
}
