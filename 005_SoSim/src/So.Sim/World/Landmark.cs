using So.Sim.Social;

namespace So.Sim.World;

/// <summary>
/// One flagship structure wearing a name on the chart: made once, moved
/// never, the thing at that coordinate turning every trip that way into a
/// destination. Everything else here is a display-side mapping the DTO
/// carries too, so the renderers never spell a name twice.
/// </summary>
/// <remarks>
/// Offset is the structure's reference point measured from the body's
/// center, in the flat plane; for FacesBody rows it points the way the
/// model's face must turn, its negation being how it sits there now.
/// </remarks>
public sealed record Landmark(
    string Origin, string System, string Body, LandmarkKind Kind, string Model,
    double Length, string[] StandIns, Vec2 Offset, bool FacesBody = false,
    double TiltDegrees = 0, bool Capital = false);

public sealed record PlacedLandmark(
    Landmark Landmark, uint SystemId, uint BodyId, BodyKind? Kind,
    Vec2 BodyAt, Vec2? ParentAt)
{
    public bool OnStation => Landmark.Kind == LandmarkKind.Station
        && Kind == BodyKind.Station && !Landmark.Capital;

    /// <summary>World position and fixed world-space up (away from the parent,
    /// else the plane's own pole).</summary>
    public (Vec2 At, Vec2 Up) Pose(Vec2 bodyNow, Vec2? parentNow)
    {
        Vec2 off = Landmark.Offset;
        // This only rotates a body-anchored row when both the placement-time and current parent
        // positions are known; otherwise the offset stays as authored.
        if (BodyId != 0 && ParentAt is { } parentThen && parentNow is { } parent)
        {
            // This is the angle the body has swept around its parent since placement, so the
            // structure keeps the same side toward the parent.
            Vec2 u0 = BodyAt - parentThen, u1 = bodyNow - parent;
            (double sinTheta, double cosTheta) = double.SinCos(
                Math.Atan2(u1.Y, u1.X) - Math.Atan2(u0.Y, u0.X));
            // This is a standard 2D rotation by that angle. For example, a quarter turn takes (1,
            // 0) to (0, 1).
            off = new(off.X * cosTheta - off.Y * sinTheta,
                off.X * sinTheta + off.Y * cosTheta);
        }
        // System-level rows (BodyId 0) measure their offset from the system origin, not from any
        // body.
        Vec2 bodyFixed = BodyId == 0 ? Vec2.Zero : bodyNow;
        // A zero-length offset has no direction, so up falls back to +Y instead of dividing by
        // zero.
        Vec2 up = off.Length < 1e-6 ? new(0, 1) : off * (1 / off.Length);
        // FacesBody rows point their up back toward the body.
        return (bodyFixed + off, Landmark.FacesBody ? up * -1 : up);
    }
}

/// <summary>
/// The chart's landmark table, resolved against a galaxy: the fixed rows of
/// <see cref="All"/> and the origin capitals join the same record, so the
/// screen draws them once.
/// </summary>
/// <remarks>
/// The launch galaxy's resolution is cached: the station ledger runs every
/// tick and tests the registry once per dock.
/// </remarks>
public static class Landmarks
{
    /// <summary>
    /// The table of fixed landmarks by origin, system and body. Offsets are
    /// model-local.
    /// </summary>
    public static readonly IReadOnlyList<Landmark> All =
    [
        new("organic", "Tidepool", "Wetdock", LandmarkKind.Station,
            "station_organic_wetdock", 180,
            ["station_organic_hub", "station_organic"], new(0, 0)),
        new("organic", "Tidepool", "Amberlight", LandmarkKind.Landmark,
            "prop_organic_amber_camp", 50,
            ["ruin_mining_rig"], new(362, -171)),
        new("ai", "Coldstore", "Coldstore", LandmarkKind.Landmark,
            "prop_ai_coldstore_vault", 45,
            ["ruin_archive_vault"], new(850, -350)),
        new("ai", "Metronome", "", LandmarkKind.Landmark,
            "prop_ai_metronome_platform", 40,
            ["ruin_elder_beacon"], new(-2900, 2900), FacesBody: true),
        new("ai", "Zipper", "", LandmarkKind.Landmark,
            "station_ai_zipper_lab", 120,
            ["station_ai"], new(7000, -5200)),
        // Gate Nine sits on its station body, at the origin.
        new("sol", "Sol", "Gate Nine", LandmarkKind.Station,
            "station_sol_gate_nine", 160,
            ["sol_32_defence_platform", "station_sol_outpost"], new(0, 0)),
        new("sol", "Proxima Centauri", "Proxima Centauri II Station", LandmarkKind.Station,
            "station_sol_lamp_post", 90.3, [], new(0, 0)),
        new("sol", "Ross 128", "Ross 128 I Station", LandmarkKind.Station,
            "station_sol_port_adebayo", 130, [], new(0, 0)),
        // The puller's depot, placed in the system rather than on a body.
        new("sol", "Barnard's Star", "", LandmarkKind.Landmark,
            "prop_sol_gravel_run_yards", 120, [], new(8980, -20600)),
    ];

    /// <summary>The launch galaxy's resolved landmark rows.</summary>
    public static IReadOnlyList<Landmark> Placed => LaunchRows.Value;

    /// <summary>Every landmark the galaxy holds: the table's rows that
    /// resolve, then the origin capitals.</summary>
    public static IEnumerable<PlacedLandmark> Resolve(Galaxy galaxy)
        => Rows(galaxy).Concat(CapitalLandmarks.Of(galaxy));

    private static IEnumerable<PlacedLandmark> Rows(Galaxy galaxy)
    {
        foreach (Landmark l in All)
        {
            // Sol rows are found galaxy-wide by name, with Sol itself as system 0. Other origins
            // look only inside their own region.
            StarSystem? system = l.Origin == "sol"
                ? (l.System == "Sol" ? galaxy.Find(0) : galaxy.FindByName(l.System))
                : galaxy.RegionOf(l.Origin)?.Named(l.System);
            // Rows whose system or body does not resolve are skipped, so a galaxy lacking them
            // just holds fewer landmarks.
            if (system is null) { continue; }
            // An empty Body places the row in the system itself, with no kind and zero positions.
            if (l.Body.Length == 0) { yield return new(l, system.Id, 0, null, Vec2.Zero, null); continue; }
            SystemBody? body = system.Bodies.FirstOrDefault(b => b.Name == l.Body);
            if (body is null) { continue; }
            // Parent 0 means no parent. ParentAt then stays null and Pose never rotates the
            // offset.
            SystemBody? parent = body.Parent == 0 ? null : system.Bodies.FirstOrDefault(b => b.Id == body.Parent);
            yield return new(l, system.Id, body.Id, body.Kind, body.Position, parent?.Position);
        }
    }

    /// <summary>The rows for one system on the launch chart: empty outside
    /// the systems the table and the capitals name.</summary>
    public static IReadOnlyList<PlacedLandmark> In(uint systemId, string systemName)
        => Systems.Contains(systemName) && Launch.Value.TryGetValue(systemId, out PlacedLandmark[]? rows)
            ? rows : Array.Empty<PlacedLandmark>();

    /// <summary>The placed platform a station body carries, if it is one: the
    /// borth and drop reads ask it by body, the identity form on the data.</summary>
    public static PlacedLandmark? StationOf(uint systemId, string systemName, uint bodyId)
        => In(systemId, systemName).FirstOrDefault(p => p.BodyId == bodyId && p.Landmark.Kind == LandmarkKind.Station);

    /// <summary>The system names the table places a landmark in, plus the
    /// origin capitals.</summary>
    /// <remarks>
    /// Ordinal, matching every system lookup here.
    /// </remarks>
    private static readonly HashSet<string> Systems = new(
        All.Select(l => l.System).Concat(Origins.All.Select(o => o.Capital)), StringComparer.Ordinal);

    /// <summary>
    /// This is grouped by system id and resolved from the launch galaxy on first read only. In
    /// tests the name set first, so systems the table never names skip this lookup.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, PlacedLandmark[]>> Launch
        = new(() => Resolve(Galaxy.Launch).GroupBy(p => p.SystemId)
            .ToDictionary(g => g.Key, g => g.ToArray()));

    /// <summary>The launch galaxy's resolved rows, once: <see cref="Placed"/>
    /// reads this instead of re-resolving.</summary>
    private static readonly Lazy<Landmark[]> LaunchRows = new(()
        => Resolve(Galaxy.Launch).Select(p => p.Landmark).ToArray());
}
