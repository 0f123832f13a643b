using System.Numerics;
using System.Runtime.CompilerServices;
using So.Assets;
using So.Client.Gfx;
using So.Sim.Combat;

namespace So.Client;

/// <summary>A ship's meshes with their construction facts.</summary>
/// <remarks>
/// Besides the meshes, a shape carries where its nozzles, lights, sockets and named nodes
/// sit, and the aim parts its turrets turn. Shapes are cached weakly on their mesh lists.
/// </remarks>
internal sealed class ShipModel
{
    /// <summary>
    /// Keyed by the list instance, not its contents: an equal but separate list builds its own
    /// shape, and an entry lives only as long as its list is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<List<GpuMesh>, ShipModel> Cache = new();

    /// <summary>The meshes the ship draws.</summary>
    public required List<GpuMesh> Meshes { get; init; }

    /// <summary>
    /// Positions of the engine-glow meshes, or, for ships without them,
    /// one spot at the back of the hull.
    /// </summary>
    public required Vector3[] Nozzles { get; init; }

    /// <summary>Plume size.</summary>
    public required float NozzleRadius { get; init; }

    /// <summary>
    /// Build fills these with the centroids of the M_NavRed and M_NavGreen meshes; Register takes
    /// both arrays as passed.
    /// </summary>
    public required Vector3[] PortLights { get; init; }
    public required Vector3[] StarboardLights { get; init; }

    /// <summary>Engine colour, when one is given.</summary>
    public Vector3? EngineColour { get; init; }

    /// <summary>
    /// Moving lights by rest position, with the part that animates each.
    /// Null when a ship has none.
    /// </summary>
    public IReadOnlyDictionary<Vector3, PartAnim>? MovingLights { get; init; }

    /// <summary>Where a moving light sits now, for the ship at <paramref name="animTime"/>.</summary>
    public Vector3 LightAt(Vector3 p, double animTime) =>
        MovingLights is not null && MovingLights.TryGetValue(p, out PartAnim? part) ? Vector3.Transform(p, part.Evaluate(animTime))
        : p;
    /// <summary>
    /// Build floors both extents at 1, so a flat or empty mesh set still has a usable size.
    /// </summary>
    public required float Length { get; init; }
    public float Width { get; init; } = 1.0f;
    public Vector3[] StrobeLights { get; init; } = Array.Empty<Vector3>();
    public IReadOnlyList<ShipSocketDef> Sockets { get; init; } = Array.Empty<ShipSocketDef>();
    public IReadOnlyList<ShipLight> Lights { get; init; } = Array.Empty<ShipLight>();
    public IReadOnlyDictionary<string, string> ModuleTypes { get; init; } = new Dictionary<string, string>();

    /// <summary>Whether the ship carries module types.</summary>
    public bool Modular => ModuleTypes.Count > 0;

    /// <summary>
    /// Either empty or exactly as long as Nozzles, one socket name per nozzle; Register drops a
    /// list of any other length.
    /// </summary>
    public string[] NozzleSockets { get; init; } = Array.Empty<string>();

    /// <summary>Named nodes from the catalogue art, such as muzzles and emitters, by socket.</summary>
    public IReadOnlyList<ShipMarker> Markers { get; init; } = Array.Empty<ShipMarker>();

    /// <summary>
    /// Instanced billboards authored with a ship: the rings and rotating dashes, one instance per spot.
    /// </summary>
    public IReadOnlyList<ShipDecal> Decals { get; init; } = Array.Empty<ShipDecal>();

    /// <summary>
    /// The authored aim parts, outermost first, for locking a weapon's fire point onto its barrel.
    /// <see cref="AimPose"/> replays the chain.
    /// </summary>
    public PartAnim[] Aims { get; private init; } = Array.Empty<PartAnim>();

    /// <summary>Whether every mesh belongs to the ship, computed once.</summary>
    private bool? _fades;

    /// <summary>Where each socket's derived muzzle is, and the turret part that moves it.</summary>
    private Dictionary<string, (Vector3 Local, PartAnim? Part)?>? _derivedMuzzles;

    /// <summary>Emitter nodes on hidden sockets, cached.</summary>
    private Vector3[]? _emitterPorts;

    /// <summary>The aim parts among <paramref name="meshes"/>, outermost first.</summary>
    private static PartAnim[] FindAims(List<GpuMesh> meshes)
    {
        // Several meshes share one part, so each part is listed once.
        var found = new List<PartAnim>();
        foreach (GpuMesh m in meshes)
            if (m.Anim is { IsAim: true } a && !found.Contains(a)) found.Add(a);

        // Outermost first, so a parent's turn is built before any child that hangs off it.
        static int depth(PartAnim a) { int d = 0; for (PartAnim? p = a.Parent; p is not null; p = p.Parent) d++; return d; }
        // Ties keep mesh order, so the result is stable. Only the first 24 are kept; AimPose
        // treats a dropped part as having no turn of its own.
        return found.Select((a, i) => (a, i)).OrderBy(x => depth(x.a)).ThenBy(x => x.i).Select(x => x.a).Take(24).ToArray();
    }

    /// <summary>
    /// Where the fire point rides, as a mount offset.
    /// </summary>
    public Mount? MuzzleAt(string socket, int index, ReadOnlySpan<float> aim)
    {
        // Reorders the axes: the art's -Z becomes the first value and X the second, so a point at
        // (2, 0, -5) gives Mount(5, 2).
        if (MuzzlePoint(socket, index, aim) is not { } p) return null;
        return new Mount(-p.Z, p.X);
    }

    /// <summary>
    /// Where the fire point is, in the art's own frame.
    /// </summary>
    /// <remarks>
    /// The mount's socket decides which muzzle node a shot starts from: the weapon's
    /// index picks among the socket's <c>muzzle_</c> nodes in turn. Without muzzles the
    /// socket's emitter is used, and without either the point is derived from the meshes.
    /// </remarks>
    public Vector3? MuzzlePoint(string socket, int index, ReadOnlySpan<float> aim)
    {
        ShipMarker? muzzle = null;
        ShipMarker? emitter = null;
        // Counts the socket's muzzle nodes; if a socket has several emitter nodes, the last one
        // wins.
        int count = 0;
        foreach (ShipMarker m in Markers)
        {
            if (m.Socket != socket) continue;
            if (m.Name.StartsWith("muzzle_", StringComparison.Ordinal))
            {
                count++;
                continue;
            }
            if (m.Name == "emitter") emitter = m;
        }
        if (count > 0)
        {
            // Weapons cycle through the muzzles: with 3 muzzles, index 5 wants muzzle_2 + 1 =
            // "muzzle_3".
            string want = "muzzle_" + (index % count + 1);
            foreach (ShipMarker m in Markers)
                if (m.Socket == socket && m.Name == want) { muzzle = m; break; }
            // When no node has the wanted number, from gaps in the numbering or a negative index,
            // the first muzzle node on the socket is used.
            muzzle ??= Markers.First(m => m.Socket == socket && m.Name.StartsWith("muzzle_", StringComparison.Ordinal));
        }

        // With no node at all, the point is derived from the socket's meshes.
        ShipMarker? anchor = muzzle ?? emitter;
        // Markers ride their own animated part, so the current aim is applied to the rest
        // position.
        if (anchor is not null) return Vector3.Transform(anchor.Position, AimPose(anchor.Anim, aim));

        // Results are cached per socket, null included, so a socket with no meshes is scanned only
        // once.
        if (_derivedMuzzles is null)
            _derivedMuzzles = new Dictionary<string, (Vector3, PartAnim?)?>(StringComparer.Ordinal);
        if (!_derivedMuzzles.TryGetValue(socket, out (Vector3 Local, PartAnim? Part)? derived)) _derivedMuzzles[socket] = derived = DeriveMuzzle(socket);
        return derived is { } d ? Vector3.Transform(d.Local, AimPose(d.Part, aim)) : null;
    }

    /// <summary>
    /// A node the catalogue art left out, derived from the socket's meshes:
    /// for a turret, the furthest reach of its part along its forward axis from the pivot;
    /// otherwise the centre of the socket's bounds at their near end.
    /// </summary>
    private (Vector3 Local, PartAnim? Part)? DeriveMuzzle(string socket)
    {
        PartAnim? turret = null;
        float extent = 0f;
        foreach (GpuMesh m in Meshes)
        {
            if (m.Socket != socket) continue;
            PartAnim? anim = m.Anim;
            // Only the first AimYaw part met on the socket counts; meshes of other parts on it are
            // ignored.
            if (anim is null || anim.Kind != PartAnimKind.AimYaw) continue;
            turret ??= anim;
            if (anim != turret) continue;

            // The reach comes from the unrotated bounds; the aim is applied afterwards.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? m.BoundsMin.X : m.BoundsMax.X,
                    (i & 2) == 0 ? m.BoundsMin.Y : m.BoundsMax.Y,
                    (i & 4) == 0 ? m.BoundsMin.Z : m.BoundsMax.Z);
                // Extent starts at zero, so a part lying wholly behind its pivot puts the muzzle
                // at the pivot.
                extent = MathF.Max(extent, Vector3.Dot(corner - anim.Pivot, anim.Forward));
            }
        }
        if (turret is not null) return (turret.Pivot + turret.Forward * extent, turret);

        // Without a turret, sway-chain meshes are left out of the bounds.
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        bool any = false;
        foreach (GpuMesh m in Meshes)
        {
            if (m.Socket != socket) continue;
            PartAnim? anim = m.Anim;
            if (anim is not null && anim.Kind == PartAnimKind.SwayChain) continue;
            lo = Vector3.Min(lo, m.BoundsMin);
            hi = Vector3.Max(hi, m.BoundsMax);
            any = true;
        }
        // lo.Z is the forward end, since the art's ahead is -Z. With no mesh on the socket there
        // is no point.
        return any ? (new Vector3((lo.X + hi.X) / 2f, (lo.Y + hi.Y) / 2f, lo.Z), null) : null;
    }

    /// <summary>
    /// The aim-applied pose of <paramref name="part"/>, replaying its turn and whatever it hangs from.
    /// The barrels rest off their cradle's origin, so the chain multiplies outward.
    /// </summary>
    public Matrix4x4 AimPose(PartAnim? part, ReadOnlySpan<float> aim)
    {
        if (part is null) return Matrix4x4.Identity;
        // A part's index in Aims is the index of its angle in aim.
        int slot = Array.IndexOf(Aims, part);
        // Dropped past the limit: skip this turn but keep walking to the parent.
        if (slot < 0) return part.Parent is { } parent ? AimPose(parent, aim) : Matrix4x4.Identity;
        // An aim span shorter than Aims leaves the later parts unturned.
        Matrix4x4 turn = slot < aim.Length ? part.Turn(aim[slot]) : Matrix4x4.Identity;
        // Row-vector matrices: the child's turn is applied first and then its parents'. The walk
        // stops at the first parent that is not an aim part.
        return part.Parent is { IsAim: true } p ? turn * AimPose(p, aim) : turn;
    }

    /// <summary>
    /// The weapon's mount point, taken from the socket's position in the catalogue art.
    /// </summary>
    public Mount? MountAt(string socket)
    {
        // The first socket with the name wins.
        ShipSocketDef? s = Sockets.FirstOrDefault(s => s.Name == socket);
        return s is null ? null : new Mount(-s.Position.Z, s.Position.X);
    }

    /// <summary>The catalogue asset name this shape was built from, for resolving patched face materials by base name.</summary>
    public string? ArtName { get; init; }

    /// <summary>Which source LOD this shape carries.</summary>
    public int Lod { get; init; }

    /// <summary>Coarseness class.</summary>
    public ShipTier Tier { get; init; }

    /// <summary>Atlas cell for this ship's impostor, at the far tiers.</summary>
    public Gfx.ImpostorCell? Impostor { get; init; }

    /// <summary>
    /// Far tiers always fade. A mesh tier fades only when every mesh has a Ship, which an empty
    /// mesh list also passes. Meshes is init-only, so the result is cached.
    /// </summary>
    public bool Fades => Tier != ShipTier.Mesh ||
        (_fades ??= Meshes.TrueForAll(m => m.Ship is not null));

    /// <summary>
    /// A far-tier shape of <paramref name="source"/>: no meshes, only its impostor cell and the
    /// facts that plumes and lights need.
    /// </summary>
    public static ShipModel FarTier(ShipModel source, Gfx.ImpostorCell cell, ShipTier tier)
    {
        // Markers, aims, lights, decals, moving lights and module types keep their empty defaults.
        // MuzzlePoint on this shape therefore finds no node and no mesh and returns null.
        return new ShipModel
        {
            // Drawn from the impostor, so no meshes.
            Meshes = new List<GpuMesh>(),
            Tier = tier,
            Impostor = cell,
            Nozzles = source.Nozzles,
            NozzleRadius = source.NozzleRadius,
            NozzleSockets = source.NozzleSockets,
            PortLights = source.PortLights,
            StarboardLights = source.StarboardLights,
            StrobeLights = source.StrobeLights,
            Sockets = source.Sockets,
            Length = source.Length,
            Width = source.Width,
            EngineColour = source.EngineColour,
            ArtName = source.ArtName,
            Lod = tier == ShipTier.Icon ? 5 : 4,
        };
    }

    /// <summary>Emitter nodes on hidden sockets.</summary>
    public IReadOnlyList<Vector3> EmitterPorts => _emitterPorts ??= Markers
        .Where(m => m.Name == "emitter" && m.Socket is { } s && Sockets.Any(k => k.Name == s && k.Hidden))
        .Select(m => m.Position).ToArray();

    /// <summary>The shape for <paramref name="meshes"/>, built once and cached weakly on the list.</summary>
    public static ShipModel For(List<GpuMesh> meshes) => Cache.GetValue(meshes, Build);

    /// <summary>
    /// A shape for meshes the caller built, with everything the catalogue supplies passed in.
    /// It is cached on its mesh list the way <see cref="For"/> caches a build, so later lookups
    /// find it without holding a second reference to the meshes.
    /// </summary>
    public static ShipModel Register(List<GpuMesh> meshes, Vector3[] nozzles, float nozzleRadius,
        Vector3[] port, Vector3[] starboard, Vector3[] strobes,
        IReadOnlyList<ShipSocketDef> sockets, Vector3? engineColour,
        IReadOnlyList<ShipLight>? lights = null,
        IReadOnlyDictionary<string, string>? moduleTypes = null,
        IReadOnlyList<ShipMarker>? markers = null,
        string[]? nozzleSockets = null,
        string? artName = null,
        int lod = 0,
        IReadOnlyDictionary<Vector3, PartAnim>? movingLights = null,
        IReadOnlyList<ShipDecal>? decals = null)
    {
        // Used only for the aims, size and fallback nozzles. This build is never cached itself.
        ShipModel built = Build(meshes);
        var model = new ShipModel
        {
            Decals = decals ?? System.Array.Empty<ShipDecal>(),
            MovingLights = movingLights is { Count: > 0 } && lod <= 1 ? movingLights : null,
            Markers = markers ?? System.Array.Empty<ShipMarker>(),
            NozzleSockets = nozzles.Length != 0 && nozzleSockets is { } ns && ns.Length == nozzles.Length ? ns : System.Array.Empty<string>(),
            ArtName = artName,
            Lod = lod,
            Lights = lights ?? System.Array.Empty<ShipLight>(),
            ModuleTypes = moduleTypes ?? new Dictionary<string, string>(),
            // The aims come from the built meshes.
            Aims = built.Aims,
            Meshes = meshes,
            Nozzles = nozzles.Length != 0 ? nozzles : built.Nozzles,
            NozzleRadius = nozzles.Length != 0 ? MathF.Max(0.25f, nozzleRadius) : built.NozzleRadius,
            PortLights = port,
            StarboardLights = starboard,
            StrobeLights = strobes,
            Sockets = sockets,
            Length = built.Length,
            Width = built.Width,
            EngineColour = engineColour,
        };

        // Replaces any shape For already built for this list, so later For calls return this one.
        Cache.AddOrUpdate(meshes, model);
        return model;
    }

    private static ShipModel Build(List<GpuMesh> meshes)
    {
        Vector3 lo = new(float.MaxValue);
        Vector3 hi = new(float.MinValue);
        foreach (GpuMesh m in meshes)
        {
            lo = Vector3.Min(lo, m.BoundsMin);
            hi = Vector3.Max(hi, m.BoundsMax);
        }

        // With no meshes, lo and hi would still be at ±MaxValue; zeroing them gives Length and
        // Width of 1 and a nozzle at the origin.
        if (meshes.Count == 0) lo = hi = Vector3.Zero;

        var nozzles = meshes.Where(m => m.MaterialName == "M_EngineGlow").ToList();
        Vector3[] n;
        float radius;

        if (nozzles.Count > 0)
        {
            n = nozzles.Select(m =>
            {
                Vector3 c = m.Centroid;
                // The glow's aft face: +Z is aft in the art.
                c.Z = m.BoundsMax.Z;
                return c;
            }).ToArray();
            // Half the larger cross-section side, averaged over the glows: a 2 × 1.2 glow gives
            // 1.0.
            radius = nozzles.Average(m => MathF.Max(m.BoundsMax.X - m.BoundsMin.X, m.BoundsMax.Y - m.BoundsMin.Y)) * 0.5f;
        }
        else
        {
            Vector3 ext = hi - lo;
            // Fallback: one nozzle at the centre of the hull's aft face. Its radius is 12% of the
            // smaller cross-section side, at least 0.4: a 10 × 6 hull gives 0.72.
            n = [new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, hi.Z)];
            radius = MathF.Max(0.4f, MathF.Min(ext.X, ext.Y) * 0.12f);
        }

        return new ShipModel
        {
            Meshes = meshes,
            Nozzles = n,
            NozzleRadius = MathF.Max(0.25f, radius),

            PortLights = meshes.Where(m => m.MaterialName == "M_NavRed").Select(m => m.Centroid).ToArray(),
            StarboardLights = meshes.Where(m => m.MaterialName == "M_NavGreen").Select(m => m.Centroid).ToArray(),
            Length = MathF.Max(1.0f, hi.Z - lo.Z),
            Width = MathF.Max(1.0f, hi.X - lo.X),
            Aims = FindAims(meshes),
        };
    }
}
