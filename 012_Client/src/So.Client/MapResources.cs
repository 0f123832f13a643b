using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// One drawable rock field on the chart: an outlined band with its rocks.
/// </summary>
public sealed record MapResourceField(string Name, Vec2 Centre, double InnerRadius,
    double OuterRadius, double StartAngle, double Sweep, IReadOnlyList<Vec2> Deposits)
{
    /// <summary>The rock fragments (centre, length metres) the band holds.</summary>
    public IReadOnlyList<(Vec2 At, double Length)> Rocks { get; init; }
}

/// <summary>
/// The sector map's content: a star with routes leading off the edges.
/// </summary>
public sealed class SectorMapContent : IResourceFieldSource
{
    /// <summary>
    /// The overview's width is the edge radius times this ratio, for both the default and the
    /// per-system charts.
    /// </summary>
    private const double OverviewPerEdge = 2.2388059701492535;

    /// <summary>A system's stars as chart discs.</summary>
    public static IReadOnlyList<(Vec2 C, double R)> StarsOf(StarSystem system)
        => StarBody.Of(system).Select(b => (b.Centre, b.Radius)).ToArray();

    // Sol's own radius, derived once from its record rather than spelled out a
    // second time. The other systems size from their bodies at the call site.
    private static readonly double SolEdge = EdgeFor(Galaxy.Launch.Find(0));

    /// <summary>The default system - Sol, with its belts - for the root gallery.</summary>
    public string StarName { get; init; } = "Sol";
    public Vec2 StarPosition { get; init; } = Vec2.Zero;
    public IReadOnlyList<(Vec2 C, double R)> Stars { get; init; } = StarsOf(Galaxy.Launch.Find(0));
    public double EdgeRadius { get; init; } = SolEdge;
    /// <summary>
    /// The zoomed-out chart's square edge, in the same metres as
    /// <see cref="EdgeRadius"/>.
    /// </summary>
    public double OverviewWidth { get; init; } = SolEdge * OverviewPerEdge;
    /// <summary>
    /// Jump routes off the map, in metres around the system's star.
    /// </summary>
    public IReadOnlyList<MapJumpRoute> Routes { get; init; } = System.Array.Empty<MapJumpRoute>();
    /// <summary>Asteroid belts in the same metres as <see cref="StarPosition"/>; <see cref="SectorBeltFields.Sol" /> unless a system's own belts are supplied.</summary>
    public IResourceFieldSource Fields { get; set; } = SectorBeltFields.Sol;
    /// <summary>
    /// A null source yields no fields rather than throwing.
    /// </summary>
    public IReadOnlyList<MapResourceField> ResourceFields => Fields?.ResourceFields ?? System.Array.Empty<MapResourceField>();
    public IReadOnlyList<MapMarker> Salvage { get; init; } = System.Array.Empty<MapMarker>();
    public IReadOnlyList<MapGroup> Groups { get; init; } = System.Array.Empty<MapGroup>();
    /// <summary>Contact dots to add to the player-band sample (fixture only).</summary>
    public IReadOnlyList<MapShip> ExtraShips { get; init; } = System.Array.Empty<MapShip>();

    /// <summary>
    /// One point in star-local coordinates: <paramref name="radius"/> metres out
    /// at <paramref name="degrees"/> (0 = right, 90 = up - y points up the
    /// screen, as everywhere in this project).
    /// </summary>
    private static Vec2 Polar(double radius, double degrees)
    {
        double r = degrees * System.Math.PI / 180.0;
        return new Vec2(radius * System.Math.Cos(r), radius * System.Math.Sin(r));
    }

    /// <summary>
    /// A system's chart: its star, belts and jump routes. A route to a
    /// <paramref name="known"/> system shows its name; any other reads
    /// "Unknown". Every route sits at the chart's edge, in the direction of its
    /// neighbour. <paramref name="names"/> resolves a system's name.
    /// </summary>
    public static SectorMapContent ForSystem(Galaxy galaxy, uint systemId,
        IReadOnlySet<uint> known, IResourceFieldSource fields, Func<uint, string?>? names = null)
    {
        // An unknown id falls back to the galaxy's first system rather than failing.
        StarSystem system = galaxy.Find(systemId) ?? galaxy.Systems[0];
        double edge = EdgeFor(system);

        MapJumpRoute[] routes = galaxy.JumpNeighbours(system.Id).Select(n =>
        {
            (string Name, Vec2 Position) = galaxy.Locate(n)!.Value;
            Vec2 toward = Position - system.MapPosition;
            double reach = toward.Length;
            // A neighbour at the same map position has no direction; it gets pointed right so the
            // route still lands on the edge.
            Vec2 dir = reach > 0 ? toward * (1 / reach) : new Vec2(1, 0);
            // The conditional binds looser than ??, so a known system whose name resolver returns
            // null falls back to the galaxy's own name.
            string shown = known.Contains(n) ? names?.Invoke(n) ?? Name : "Unknown";
            // The route sits at the chart's edge, whatever the real distance to the neighbour.
            return new MapJumpRoute(shown, dir * edge);
        }).ToArray();

        // Salvage, groups and extra ships keep their empty defaults on a system chart.
        return new SectorMapContent
        {
            StarName = names?.Invoke(system.Id) ?? system.Name,
            Stars = StarsOf(system),
            Fields = fields is SectorBeltFields belts ? belts.For(system) : fields,
            Routes = routes,
            EdgeRadius = edge,
            OverviewWidth = edge * OverviewPerEdge,
        };
    }

    /// <summary>
    /// How far out the chart's edge must sit for a system: its farthest feature
    /// - a planet, a belt, a phenomenon (plus a kilometre) - or the star's
    /// keep-out plus a kilometre, whichever reaches further, then 1500 m of
    /// space beyond it, then rounded up to a whole 100 m.
    /// </summary>
    public static double EdgeFor(StarSystem system)
    {
        // The keep-out term is always appended, so Max has at least one value even for a system
        // with no bodies, belts or sites.
        double outer = system.Bodies.Select(b => b.Position.Length + b.Radius)
            .Concat(system.Belts.Select(f => f.Centre.Length
                + System.Math.Max(f.RadiusAlong, f.RadiusAcross)))
            .Concat(system.Sites.Select(s => s.Position.Length + 1000.0))
            .Append(system.StarKeepOut + 1000)
            .Max();
        // Adds 1500 m of space, then rounds up to a whole 100 m: an outer reach of 12,345 m gives
        // 13,845 m, which becomes 13,900 m.
        return System.Math.Ceiling((outer + 1500) / 100) * 100;
    }

    /// <summary>Sector chart with routes leading off the map - the gallery fixture.</summary>
    public static SectorMapContent ForSector(string sectorName) => new()
    {
        StarName = sectorName,
        Routes = new[]
        {
            new MapJumpRoute("Route A", Polar(SolEdge, 152)),
            new MapJumpRoute("Route B", Polar(SolEdge, 206)),
            new MapJumpRoute("Route C", Polar(SolEdge, -8)),
        },
    };

    /// <summary>System chart with a sprinkle of ships, a salvage marker and group arrows.</summary>
    public static SectorMapContent Preview()
    {
        // Only the name and the routes are reused, and those routes sit at Sol's edge.
        SectorMapContent baseContent = ForSector("Sol");
        var ships = new List<MapShip>();
        // A fixed seed makes the preview place the same ships on every run.
        var rng = new System.Random(7);
        void Scatter(Vec2 centre, double radius, int count, MapStance stance, double headingDeg)
        {
            for (int i = 0; i < count; i++)
            {
                double a = rng.NextDouble() * 2 * System.Math.PI;
                // Taking the square root of the draw spreads ships evenly over the disc's area
                // instead of bunching them at its centre.
                double d = radius * System.Math.Sqrt(rng.NextDouble());
                // Each heading is jittered within 25 degrees either side of the band's course.
                double th = (headingDeg + rng.NextDouble() * 50 - 25) * System.Math.PI / 180;
                var pos = centre + new Vec2(d * System.Math.Cos(a), d * System.Math.Sin(a));
                ships.Add(new MapShip(pos, new Vec2(System.Math.Cos(th), System.Math.Sin(th)), stance));
            }
        }
        Scatter(new Vec2(-2_300, 5_900), 380, 4, MapStance.Friendly, -40); // the player's own band
        Scatter(new Vec2(900, 7_300), 1_300, 9, MapStance.Neutral, 200);
        Scatter(new Vec2(3_500, -5_900), 1_600, 6, MapStance.Neutral, 20);
        Scatter(new Vec2(4_900, 1_700), 520, 6, MapStance.Hostile, 160);
        return new SectorMapContent
        {
            StarName = baseContent.StarName,
            Routes = baseContent.Routes,
            ExtraShips = ships,
            Salvage = new[] { new MapMarker("Salvage", new Vec2(400, -4_600)) },
            Groups = new[]
            {
                new MapGroup("Mining group", new Vec2(-2_300, 5_900), 600, MapStance.Friendly,
                    Sim.Mining.AsteroidFieldSpec.EarthEdge.Centre),
                new MapGroup("Hostile contacts", new Vec2(4_900, 1_700), 800, MapStance.Hostile),
            },
        };
    }
}
