using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>
/// Constructed stations (/optimisation/design-amendments.md): NPC factions take their
/// seats, sovereigns and player organisations found their own. A constructed station is
/// a body of kind Station with a modest fixed name, no inherited facility record, and
/// the same holding machine as any other body - built later in barred or contested
/// sectors, and as capturable as Resolution is.
///
/// The sim founds no stations from under a player: proposals are the owners'.
/// </summary>
public static class StationFounding
{
    /// <summary>First dynastic body id - above the generator's range, never persisted by it.</summary>
    public const uint FirstId = 1000;

    /// <summary>Steel a founding puts down: a week of service deeds would swamp a first station.</summary>
    public const double Steel = 60;

    /// <summary>Keep-away around the founding body - smaller than a dock's, it is no floating dock.</summary>
    public const double Radius = 300;

    /// <summary>
    /// Whether a system's sites admit another constructed station. Refusals are kept
    /// non-oracular: what a player cannot see is not reported.
    /// </summary>
    public static string? Refusal(StarSystem s, IEnumerable<(SystemBody Body, Holder Owner)> holdings,
        Func<SystemBody, bool> fullService, bool isProtected)
    {
        // Checks run in a fixed order and only the first match is reported, so a protected system
        // answers "protected" even when it also holds a station.
        if (isProtected)
        {
            return "protected";
        }
        // One station per system: any body of kind Station in the system's list bars another
        // founding.
        if (s.Bodies.Any(b => b.Kind == BodyKind.Station))
        {
            return "station";
        }
        if (s.Bodies.Any(fullService))
        {
            return "services";
        }
        // Player-held stations do not bar a founding; a player-held planet, moon or other
        // non-station body does.
        if (holdings.Any(h => h.Body.Kind != BodyKind.Station && h.Owner.IsPlayer))
        {
            return "owned";
        }
        return null;
    }

    /// <summary>
    /// The founding body a system would carry - the next dynastic id, its modest name
    /// deterministic from (system, founded count) so a co-op sim and the record agree,
    /// and the customary 300 m clearance held around it.
    /// </summary>
    public static SystemBody Body(StarSystem s, int founded, Vec2 at)
        => new((uint)(FirstId + founded), Name(s, founded), BodyKind.Station,
            PlanetClass.Barren, at, Radius, false, 0, false, false);

    /// <summary>An open, non-reserved point with the customary 2 km clearance around it.</summary>
    public static bool SiteClear(StarSystem s, Vec2 p, double clearance = 2000)
    {
        // The point must clear the star keep-out by the full clearance and still lie inside the
        // sector radius.
        if (p.Length < s.StarKeepOut + clearance || p.Length > s.SectorRadius)
        {
            return false;
        }
        // The extra star test applies only to systems with more than one star.
        if (s.Stars.Count > 1 && !s.StarsClear(p, clearance))
        {
            return false;
        }
        foreach (var b in s.Bodies)
        {
            // For a top-level body (Parent 0), the point is also kept off the body's whole orbit
            // circle, radius plus clearance either side, at any angle. A moon gets only the
            // distance check below.
            var orbit = b.Parent == 0 ? b.Position.Length : 0;
            if (b.Parent == 0 && Math.Abs(p.Length - orbit) < b.Radius + clearance)
            {
                return false;
            }
            if ((p - b.Position).Length < b.Radius + clearance)
            {
                return false;
            }
        }
        foreach (var site in s.Sites)
        {
            // Sites need twice the clearance, 4 km at the default.
            if ((p - site.Position).Length < clearance * 2)
            {
                return false;
            }
        }
        foreach (var f in s.Fields)
        {
            // Seam, pulsar and beam features keep clear of stations: their sites hold docks,
            // and a station is not a floating dock.
            var keepout = f.Phenomenon.Contains("seam", StringComparison.Ordinal)
                || f.Phenomenon.Contains("pulsar")
                || f.Kind == FieldKind.Beam;
            // Only seam, pulsar and beam fields are avoided here. Other fields are tested only by
            // the magnetar rule below.
            if (keepout && (p - f.Centre).Length < f.Radius + clearance)
            {
                return false;
            }
            // A magnetar's burn band is lethal too, and its radial extent is otherwise
            // unclaimed galaxy geometry - keep foundings off the field entirely.
            if (f.Kind == FieldKind.Magnetar && (p - f.Centre).Length < f.Radius + f.Edge + clearance)
            {
                // A magnetar adds its Edge band to the radius, so its keep-out is wider than the
                // other fields'.
                return false;
            }
        }
        return true;
    }

    private static readonly string[] Heads =
        ["Port", "Haven", "Anchor", "Relay", "Lantern", "Harbour", "Watch", "Landing"];
    private static readonly string[] Tails =
        ["Vesper", "Ardent", "Cinder", "Halcyon", "Meridian", "Corvid", "Sable", "Tamsin",
            "Orrin", "Kestrel", "Marrow", "Quill"];

    /// <summary>
    /// The founding's modest name - two fragments choosing from modest lists. Claims
    /// want names, and /analysis/19's companion programme names nothing for a flag.
    /// </summary>
    public static string Name(StarSystem s, int founded)
    {
        // Same system and founded count always give the same seed. A co-op sim and the record
        // therefore derive the same name without storing it.
        var seed = SplitMix.Mix(s.Id, (ulong)founded, 0x5717UL);
        // The head comes from the low bits and the tail from bits 16 upward, so the two picks draw
        // on different parts of the seed. With 8 × 12 = 96 combinations, names can repeat.
        return $"{Heads[(int)(seed % (ulong)Heads.Length)]} {Tails[(int)((seed >> 16) % (ulong)Tails.Length)]}";
    }
}

/// <summary>
/// Siege command (/optimisation/design-amendments.md): certified companions lengthen
/// the onset reach and quicken the occupation hold. Occupation only - never the
/// earlier hostile-scan bands.
/// </summary>
public static class SiegeSkills
{
    /// <summary>Rank two and up reach 8 km; below that 6 km.</summary>
    public static double Reach(int siegeCommand)
        => siegeCommand >= 2 ? 8000 : 6000;

    /// <summary>The hold a siege commander bears - 25 minutes where the house is 30.</summary>
    public static double Occupy(int siegeCommand, ConquestRules rules)
        => rules.OccupySeconds * (siegeCommand >= 3 ? 0.8333333333333334 : 1);
}
