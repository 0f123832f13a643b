using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// <see cref="IResourceFieldSource"/> over a system's field catalogue. Generated rocks are cached
/// per system, and the resulting field list is reused until the number of live rocks changes, so
/// a reference comparison later serves as the "has this ground changed" test.
/// </summary>
public sealed class SectorBeltFields : IResourceFieldSource
{
    // Cached per system rather than regenerated per call. Regenerating would hand the HUD fresh
    // instances every refresh, defeating its reference-equality staleness marker.
    static readonly Dictionary<uint, AsteroidView[]> GeneratedBySystem = [];

    /// <summary>
    /// The launch system's catalogued fields, generated from the same function the server uses
    /// (<see cref="AsteroidFieldSpec.SectorFields"/>).
    /// </summary>
    public static SectorBeltFields Sol { get; } = new();

    /// <summary>
    /// Supplier of live rocks. When null, the system's generated catalogue is used.
    /// </summary>
    readonly Func<IEnumerable<AsteroidView>>? rocks;
    readonly StarSystem? system;

    public SectorBeltFields(Func<IEnumerable<AsteroidView>>? rocks = null, StarSystem? system = null)
    {
        this.rocks = rocks;
        this.system = system;
    }

    /// <summary>The same source, over another system's ground.</summary>
    public SectorBeltFields For(StarSystem other) => new(rocks, other);

    public IReadOnlyList<MapResourceField> ResourceFields
    {
        get
        {
            // With no system given, the launch galaxy's system 0 stands in.
            var sys = system ?? Galaxy.Launch.Find(0);
            // Depleted rocks drop out here, so every rock later placed in a field has positive
            // tonnage.
            var live = (rocks?.Invoke() ?? Generated(sys)).Where(r => r.Tonnes > 0).ToList();
            // The cached list is keyed on the live count alone. A change that keeps the count
            // returns the same list, and that reference is what the HUD compares.
            if (fields is not null && live.Count == count) return fields;
            // Recorded before the build, so an empty catalogue is cached too.
            count = live.Count;

            var specs = AsteroidFieldSpec.SectorFields(sys);
            // A system without catalogued fields yields a cached empty list, not null.
            if (specs.Count == 0) return fields = [];
            var byField = specs.Select(_ => new List<AsteroidView>()).ToArray();
            // FieldOf always returns an index, so every live rock lands in exactly one field.
            foreach (var rock in live) byField[FieldOf(specs, rock.Position)].Add(rock);
            var result = new List<MapResourceField>();
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                var @field = byField[i];
                // A field with fewer than three rocks cannot form a three-rock cell, so it is not
                // searched.
                var deposits = @field.Count >= 3 ? Deposits(@field) : new List<Vec2>();
                // Arc angles use 32768 units per half turn: a span of 16384 becomes π/2 radians.
                // Ellipse fields are shown as a full disc of their larger radius.
                var view = spec.Arc is { } arc
                    ? new MapResourceField("Belt", arc.Centre, arc.Radius - arc.HalfWidth,
                        arc.Radius + arc.HalfWidth, arc.From * Math.PI / 32768.0, arc.Span * Math.PI / 32768.0, deposits)
                    : new MapResourceField("Asteroid field", spec.Centre, 0.0,
                        Math.Max(spec.RadiusAlong, spec.RadiusAcross),
                        0.0, Math.Tau, deposits);
                result.Add(view with { Rocks = @field.Select(r => (r.Position, r.Radius)).ToArray() });
            }
            return fields = result;
        }
    }

    // Indexed like the spec list it was built from; rebuilt only when the live rock count changes.
    IReadOnlyList<MapResourceField>? fields;
    /// <summary>
    /// -1 can never equal a live count, so the first read always builds.
    /// </summary>
    int count = -1;

    /// <summary>The index of the field the point sits in or lies nearest to; a point within the
    /// margin of an ellipse field is assigned to it at once.</summary>
    internal static int FieldOf(IReadOnlyList<AsteroidFieldSpec> specs, Vec2 p)
    {
        // With no field in range, the nearest one wins. Index 0 is returned only when nothing
        // scores better.
        var best = 0;
        var bestGap = double.MaxValue;
        for (var i = 0; i < specs.Count; i++)
        {
            double gap;
            if (specs[i].Arc is { } arc)
            {
                // Radial distance from the band's edge: negative inside the band, positive outside
                // it.
                gap = Math.Abs((p - arc.Centre).Length - arc.Radius) - arc.HalfWidth;
            }
            else
            {
                var s = specs[i];
                var a = s.AngleDegrees * Math.PI / 180.0;
                var d = p - s.Centre;
                // The point is rotated into the ellipse's own axes and each axis is divided by its
                // radius, so the rim lies at u² + v² = 1.
                var u = (d.X * Math.Cos(a) + d.Y * Math.Sin(a)) / s.RadiusAlong;
                var v = (-d.X * Math.Sin(a) + d.Y * Math.Cos(a)) / s.RadiusAcross;
                // Scaled by the smaller radius to read in metres. With radii 2000 and 1000 and a
                // normalised distance of 1.5, the gap is 500.
                gap = (Math.Sqrt(u * u + v * v) - 1) * Math.Min(s.RadiusAlong, s.RadiusAcross);
                // Within 60 m of an ellipse, or inside it, the first such field is taken at once,
                // before later fields are weighed. Arcs never short-cut this way.
                if (gap <= 60) return i;
            }
            if (gap < bestGap) { bestGap = gap; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Up to three points on the field's richest ground, each a tonnage-weighted mean over a 320 m
    /// cell holding at least three rocks, kept apart from one another by two cells.
    /// </summary>
    static List<Vec2> Deposits(IReadOnlyList<AsteroidView> rocks)
    {
        var points = new List<Vec2>();
        // Floor keeps cells aligned across zero, so a rock at X = -10 falls in cell -1, not 0.
        foreach (var cell in rocks
            .GroupBy(r => ((int)Math.Floor(r.Position.X / ClusterCell), (int)Math.Floor(r.Position.Y / ClusterCell)))
            .Where(g => g.Count() >= 3)
            .OrderByDescending(g => g.Sum(r => r.Tonnes)))
        {
            // Positive, because every rock passed here has tonnage above zero.
            var mass = cell.Sum(r => r.Tonnes);
            // The tonnage-weighted centre of the cell. Rocks of 30 t at X = 0 and 10 t at X = 400
            // give X = 100.
            var point = new Vec2(cell.Sum(r => r.Position.X * r.Tonnes) / mass,
                                 cell.Sum(r => r.Position.Y * r.Tonnes) / mass);
            // A richer point already kept within 640 m, two cells, suppresses this one. Order by
            // tonnage decides which one survives.
            if (points.Any(d => (d - point).Length < ClusterCell * 2)) continue;
            points.Add(point);
            if (points.Count == 3) break;
        }
        return points;
    }

    /// <summary>
    /// Every catalogued field's rocks in the system, generated once per system and cached - the
    /// same geometry the server's field is made from.
    /// </summary>
    public static AsteroidView[] Generated(StarSystem sys)
    {
        // The shared cache is guarded, since the static map can be reached from more than one
        // caller.
        lock (GeneratedBySystem)
        {
            if (GeneratedBySystem.TryGetValue(sys.Id, out var cached)) return cached;
            // Every generated rock starts with its ore and size known.
            AsteroidView[] made = [.. AsteroidField.GenerateAll(AsteroidFieldSpec.SectorFields(sys), 16777216u).Select(a =>
                new AsteroidView(a.Id, a.Position, a.Radius, a.Ore, a.Tonnes, a.StartTonnes, true, true, -1, -1, 0))];
            // When more than 16 systems are held, the whole cache is emptied before the new entry
            // is added, not trimmed.
            if (GeneratedBySystem.Count > 16) GeneratedBySystem.Clear();
            return GeneratedBySystem[sys.Id] = made;
        }
    }

    const double ClusterCell = 320;
}
