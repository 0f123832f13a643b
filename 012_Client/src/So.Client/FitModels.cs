using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using So.Assets;
using So.Client.Gfx;
using So.Sim.Fitting;
using Vortice.Direct3D11;

namespace So.Client;

/// <summary>
/// Builds the meshes a fitted ship is drawn with: hull art with its modules' art placed at the
/// sockets, cached per fit and layout.
/// </summary>
sealed class FitModels : IDisposable
{
    readonly Renderer _renderer;
    readonly string _dir, _extension;
    /// <summary>The starter as assembled at launch.</summary>
    readonly List<GpuMesh> _assembled;
    /// <summary>Module packs and files, keyed by name or path and loaded as needed.</summary>
    readonly Dictionary<string, List<GpuMesh>> _modules = new();
    /// <summary>Models assembled with their modules, keyed by layout.</summary>
    readonly Dictionary<string, List<GpuMesh>> _fits = new();
    // The hull loaded from its own pack, the first time a real build is asked for.
    (List<GpuMesh> Meshes, ModelPack Pack)? _hull;
    /// <summary>
    /// Every mesh uploaded from disk, disposed with this object.
    /// </summary>
    readonly List<GpuMesh> _owned = [];
    /// <summary>Set once a pack proves unreadable, so the game stops trying and uses what it has.</summary>
    bool _failed;

    /// <summary>How many merged LOD 2 builds are kept.</summary>
    public const int Lod2CacheSize = 64;
    /// <summary>Module groups smaller than this share of the hull's length are left out of a merged build.</summary>
    public const double CullPixels = 6d;

    /// <summary>What plugs into a module's class (<see cref="ModuleClass"/>): the kit picks
    /// and the original-art packs.</summary>
    public ModuleKits Kits { get; private set; }

    /// <summary>The kit art catalogue: null until one that is available is attached.</summary>
    public ShipCatalogue? KitArt { get; private set; }

    public FitModels(Renderer renderer, List<GpuMesh> assembledStarter, string starterPath,
        ModuleKits? kits = null, ShipCatalogue? kitArt = null)
    {
        _renderer = renderer;
        _assembled = assembledStarter;
        // Packs are looked for beside the starter file, with the same extension.
        _dir = Path.GetDirectoryName(starterPath)!;
        _extension = Path.GetExtension(starterPath);
        Kits = kits ?? ModuleKits.Empty;
        // An unavailable catalogue is treated as none at all.
        KitArt = kitArt is { Available: true } ? kitArt : null;
    }

    /// <summary>When set, <see cref="For"/> builds fits onto this hull.</summary>
    public ShipModel? StarterHull { get; set; }

    /// <summary>The model whose sockets carry the original module art (<see cref="LegacyPiece"/>).</summary>
    public ShipModel? ModuleArt { get; set; }

    /// <summary>The low-detail module art, used at LOD 2 and beyond.</summary>
    public ShipModel? ModuleArtLod2 { get; set; }

    /// <summary>The meshes for a fit: the assembled starter for the starter layout, otherwise
    /// the hull with its modules, cached per layout.</summary>
    public List<GpuMesh> For(Fit fit)
    {
        // A set StarterHull overrides the starter pack path entirely.
        if (StarterHull is { } hull) return OnHull(hull, fit).Meshes;
        if (_failed || fit == Fit.Starter) return _assembled;
        // A fit laid out like the starter gets the assembled starter, even when it is a different
        // Fit object.
        string key = string.Join(";", fit.Layout.Entries.Select(e => $"{e.Socket}={e.Module}"));
        if (key == string.Join(";", Fit.Starter.Layout.Entries.Select(e => $"{e.Socket}={e.Module}")))
            return _assembled;
        if (_fits.TryGetValue(key, out var cached)) return cached;
        try
        {
            // The hull pack is loaded once. If it fails, _failed makes every later call return the
            // assembled starter.
            _hull ??= Load("starter_hull");
            var meshes = new List<GpuMesh>(_hull.Value.Meshes);
            foreach (var mounted in fit.Modules)
                if (!mounted.Socket.IsOutfit && !mounted.Socket.IsLight
                    && _hull.Value.Pack.Sockets.FirstOrDefault(s => s.Name == mounted.Socket.Name)
                        is { } sockDef)
                {
                    var mc = ModuleVisuals.ClassOf(mounted.Module);
                    if (mc is not { } mod) continue;
                    if (!ModuleVisuals.Visible(mod)) continue;          // a class that isn't drawn gets no pack
                    // Two fallbacks: a class with no legacy kind counts as cargo, and a kind with
                    // no pack uses module_cargo_s.
                    string pack = Kits.LegacyPacks.GetValueOrDefault(Kits.Legacy.GetValueOrDefault(mod, "cargo"), "module_cargo_s");
                    // Each pack is loaded once and shared by every fit. The placed copies below
                    // share its buffers.
                    if (!_modules.TryGetValue(pack, out var art)) _modules[pack] = art = Load(pack).Item1;
                    foreach (var m in art) meshes.Add(Placed(m, sockDef.Transform));
                }
            _fits[key] = meshes;
            return meshes;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Fitted models unavailable ({e.Message}); drawing the assembled starter.");
            _failed = true;
            return _assembled;
        }
    }

    public ShipModel OnHull(ShipModel hull, Fit fit, string? skinDir = null, ModuleLooks? looks = null)
    {
        // A hull without sockets has nothing to mount. After a failure, non-modular hulls draw
        // bare, but modular hulls still use their own art.
        if (hull.Sockets.Count == 0 || (_failed && !hull.Modular)) return hull;
        // An empty looks object is treated as none, so it shares the ordinary caches.
        if (looks is { IsEmpty: true }) looks = null;
        // Past LOD 2, non-modular hulls draw bare; at LOD 2 they get the merged, cached build.
        if (!hull.Modular && hull.Lod >= 2)
        {
            if (hull.Lod != 2) return hull;
            return OnHullMerged(hull, fit, skinDir, looks);
        }
        var unknown = false;
        // Per-colour looks bypass the per-fit cache; the build keys them by their own look.
        if (looks is not null && !hull.Modular) return Build(hull, fit, skinDir, cache: true, ref unknown, looks);
        // Entries are keyed by the Fit object and go when it is collected. Inside, they are keyed
        // by the hull's mesh list.
        var cache = _onHullByFit.GetOrCreateValue(fit);
        if (cache.TryGetValue(hull.Meshes, out var hit)) return hit;
        var built = hull.Modular ? BuildModular(hull, fit) : Build(hull, fit, skinDir, true, ref unknown);
        // A provisional build, with kit art not yet resident, isn't cached, so the next call tries
        // again.
        if (!unknown) cache[hull.Meshes] = built;
        return built;
    }

    /// <summary>
    /// Per fit, keyed by the hull's mesh list reference; entries go with the fit.
    /// </summary>
    readonly ConditionalWeakTable<Fit, Dictionary<List<GpuMesh>, ShipModel>> _onHullByFit = new();

    /// <summary>The parts loaded off disk or taken from art, by key: module art, skins and kit
    /// levels, shared by every drawing. Cleared when the kits are refreshed.</summary>
    readonly Dictionary<string, Piece?> _pieces = new(StringComparer.Ordinal);

    /// <summary>
    /// Shared by Build, BuildModular and Armed. Keys pair the hull's mesh list with a layout
    /// string.
    /// </summary>
    readonly Dictionary<(List<GpuMesh> Starter, string Key), ShipModel> _onHull = new();

    readonly Dictionary<(List<GpuMesh>, string), Merged> _merged = new();
    readonly LinkedList<Merged> _lru = new();
    readonly ConditionalWeakTable<Fit, Dictionary<List<GpuMesh>, Merged>> _mergedByFit = new();
    /// <summary>Evicted merged meshes and the frame they were last drawn in.</summary>
    readonly List<(List<GpuMesh> Meshes, double At)> _dying = [];
    /// <summary>
    /// CPU copies per source mesh, read back from the GPU at most once while the mesh lives.
    /// </summary>
    readonly ConditionalWeakTable<GpuMesh, CpuMesh> _cpu = new();

    /// <summary>A fit's mounts as socket and module type code pairs.</summary>
    static IEnumerable<(string Socket, string Module)> Mounts(Fit fit)
        => fit.Modules.Select(m => (m.Socket.Name, m.Module.Type.Code));

    /// <summary>A modular hull: its own module art moved to the sockets the fit plans, cached per layout.</summary>
    ShipModel BuildModular(ShipModel hull, Fit fit)
    {
        // The key is the hull's mesh list and the socket=type pairs, so fits with the same mounts
        // share one build.
        var key = (hull.Meshes, string.Join(";", Mounts(fit).Select(m => $"{m.Item1}={m.Item2}")));
        if (_onHull.TryGetValue(key, out var hit)) return hit;
        // Mounts that match the hull's built-in modules draw the hull as it is.
        if (ShipModules.IsBuiltIn(hull.ModuleTypes, Mounts(fit))) return _onHull[key] = hull;
        var meshes = hull.Meshes.Where(m => m.Socket is null).ToList();
        var lights = hull.Lights.Where(l => l.Socket is null).ToList();
        var effects = new List<(Vector3, Vector3, float)>();
        foreach (var p in ShipModules.Plan(hull.ModuleTypes, hull.Sockets, Mounts(fit)))
        {
            // Reference-keyed so an animation shared by several meshes and lights maps to one
            // transformed copy, keeping their links.
            var anims = new Dictionary<PartAnim, PartAnim>(ReferenceEqualityComparer.Instance);
            foreach (var m in hull.Meshes)
                if (m.Socket == p.ArtSocket)
                    meshes.Add(p.InPlace ? m : Placed(m, p.Move, p.Socket, anims));
            var placed = new List<ShipLight>();
            foreach (var l in hull.Lights)
                if (l.Socket == p.ArtSocket) placed.Add(p.InPlace ? l : Moved(l, p.Move, p.Socket, anims));
            lights.AddRange(placed);
            // Engine-glow lights of one planned module make one effect. Its radius is half the
            // widest XY extent: glow 2 wide and 1.2 high gives 1.
            var glow = placed.Where(l => l.Material == "M_EngineGlow").ToList();
            if (glow.Count > 0)
                effects.Add((glow.Select(l => l.BoundsMin).Aggregate(Vector3.Min),
                             glow.Select(l => l.BoundsMax).Aggregate(Vector3.Max),
                             glow.Max(l => MathF.Max(l.BoundsMax.X - l.BoundsMin.X, l.BoundsMax.Y - l.BoundsMin.Y)) / 2));
        }
        // A nozzle sits at the XY centre of its effect's bounds, at the bounds' largest Z.
        var nozzles = effects.Select(e => new Vector3((e.Item1.X + e.Item2.X) / 2, (e.Item1.Y + e.Item2.Y) / 2, e.Item2.Z)).ToArray();
        Vector3[] Lights(string material) => lights.Where(l => l.Material == material).Select(l => l.Centre).ToArray();
        var model = ShipModel.Register(meshes, nozzles,
            effects.Count > 0 ? effects.Average(e => e.Item3) : hull.NozzleRadius,
            Lights("M_NavRed"), Lights("M_NavGreen"), Lights("M_Strobe"),
            hull.Sockets, hull.EngineColour, lights, hull.ModuleTypes,
            hull.Markers, null, hull.ArtName, hull.Lod, hull.MovingLights, hull.Decals);
        _onHull[key] = model;
        return model;
    }

    /// <summary>A light moved by a transform, with its bounds and animation carried along.</summary>
    static ShipLight Moved(ShipLight l, Matrix4x4 move, string? socket, Dictionary<PartAnim, PartAnim>? anims = null, PartAnim? ride = null)
    {
        // The bounds are rebuilt from the eight moved corners, so they stay axis-aligned.
        var (min, max) = Bounds(l.BoundsMin, l.BoundsMax, move);
        return new ShipLight(l.Material, Vector3.Transform(l.Centre, move), min, max,
            socket, l.Anim?.Transformed(move, anims) ?? ride);
    }


    static (Vector3, Vector3) Bounds(Vector3 min, Vector3 max, Matrix4x4 m)
    {
        // Each bit of c picks min or max on one axis (bit 0 X, bit 1 Y, bit 2 Z); c = 5 is (max.X,
        // min.Y, max.Z). The box around the eight moved corners holds the moved box.
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        for (var c = 0; c < 8; c++)
        {
            var p = Vector3.Transform(new Vector3((c & 1) == 0 ? min.X : max.X, (c & 2) == 0 ? min.Y : max.Y,
                (c & 4) == 0 ? min.Z : max.Z), m);
            lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
        }
        return (lo, hi);
    }

    internal static KitPick? StandIn(ModuleKits kits, KitPick wanted, ModuleClass c, ModuleSize size)
    {
        // Already the original art: nothing to stand in for it.
        if (wanted.Source == KitSource.Legacy) return wanted;
        // A human set's pick falls back to the class's original art at the size's ladder scale.
        if (wanted.Set is { } s && kits.Human.Contains(s) && kits.Legacy.TryGetValue(c, out var pack))
            return new KitPick(pack, ModuleVisuals.Ladder(size), KitSource.Legacy, null, c, "s", null);
        return null;
    }

    /// <summary>The name plate's line for a module: the drawn family, the scale, the paint,
    /// and how the kit pick was found.</summary>
    internal static string LabelOf(string drawnLabel, KitPick? pick)
    {
        if (pick is null) return drawnLabel;
        // Scales print with up to two decimals. A fallback pick of module_cargo_s at 0.5 in red
        // from set X reads "cargo_s x0.5 red via X".
        var paint = pick.Paint is { } p ? $" {p}" : "";
        if (pick.Source == KitSource.Legacy)
            return $"{drawnLabel} x{pick.Scale:0.##}{paint}";
        var family = drawnLabel.StartsWith("module_", StringComparison.Ordinal)
            ? drawnLabel["module_".Length..] : drawnLabel;
        var via = pick.Source == KitSource.FallbackSet ? $" via {pick.Set}"
            : pick.Source == KitSource.Neighbour ? " near"
            : pick.Source == KitSource.OtherBand ? " band" : "";
        return $"{family} x{pick.Scale:0.##}{paint}{via}";
    }

    /// <summary>One module placed at a socket: its meshes, lights and markers, and the kit pick
    /// drawn; null when nothing can be drawn.</summary>
    Placement? Place(string family, ModuleClass c, ModuleDef module, ShipSocketDef socket,
        string? skinDir, int lod, ref bool pending, string? people = null, bool now = false,
        ModuleLooks? looks = null)
    {
        var size = module.Type.Size;
        var word = ModuleVisuals.FamilyWord(module.Id);
        var wanted = Kits.Resolve(family, c, size, KitAvailable, people, word);
        Piece? hull = null;
        // Without a pick, the size's ladder scale is used.
        var scale = wanted?.Scale ?? ModuleVisuals.Ladder(size);
        // Per-colour looks: the set's own skin folder, and a recorded alternate file for the model.
        if (looks is not null && wanted is { Source: not KitSource.Legacy })
        {
            // A set with its own skin folder in the looks uses that folder instead of the one
            // passed in.
            skinDir = wanted.Set is { } sheet && looks.Sets.TryGetValue(sheet, out var own) ? own : skinDir;
            // An alternate is used only while its file exists. It is cached by path, so the file
            // is read once.
            if (looks.Alternates.TryGetValue(wanted.Model, out var picked) && File.Exists(picked))
                hull = PieceOf("alt:" + picked, () => FromMeshes("alternate " + Path.GetFileNameWithoutExtension(picked), LoadOwned(picked)));
        }
        // A skin folder's own copy: the kit's wanted file, then the resolved pick's, then the class's pack.
        if (skinDir is not null && hull is null)
        {
            var drawn = Kits.LegacyPacks.GetValueOrDefault(Kits.Legacy.GetValueOrDefault(c, "cargo"), "module_cargo_s");
            var carried = Kits.WantedPick(family, c, size, word);
            (string? Name, float At)[] priority =
                [(carried?.Item1, carried?.Item2 ?? 1f), (wanted is { Source: not KitSource.Legacy } ? wanted.Model : null, scale), (drawn, ModuleVisuals.Ladder(size))];
            foreach (var (name, at) in priority)
            {
                if (name is null) continue;
                var file = Path.Combine(skinDir, "modules", name + ".glb");
                if (!File.Exists(file)) continue;
                hull = PieceOf("skin:" + file, () => FromMeshes("skin " + name, LoadOwned(file)));
                scale = at;
                break;
            }
        }
        // Art from a skin folder or an alternate is reported with no kit pick drawn.
        var kept = hull is not null;
        if (hull is null && wanted is null) return null;
        if (hull is null && wanted!.Source != KitSource.Legacy)
        {
            // Null here means the kit level isn't loaded yet, unless now forces the load.
            hull = KitPiece(wanted.Model, wanted.Paint, skinDir, lod, now);
            if (hull is null)
            {
                // Not resident yet: the build is provisional and the class's original art stands in.
                pending = true;
                // With no original art for the class, nothing is drawn and the build stays
                // provisional.
                if (StandIn(Kits, wanted, c, size) is { } stand) { wanted = stand; scale = stand.Scale; }
                else return null;
            }
        }
        hull ??= LegacyPiece(wanted!.Model, lod);
        if (hull is null) return null;
        // Row-vector order: into module space, then scaled, then out to the socket.
        var to = hull.ToModule
            * (scale == 1f ? Matrix4x4.Identity : Matrix4x4.CreateScale(scale))
            * socket.Transform;
        // Shared by meshes, lights and markers of the piece, so one animation shared among them is
        // transformed once.
        var anims = new Dictionary<PartAnim, PartAnim>(ReferenceEqualityComparer.Instance);
        var meshes = new List<GpuMesh>(hull.Meshes.Count);
        var lights = new List<ShipLight>();
        var markers = new List<ShipMarker>();
        var anim = lod <= 1 ? socket.Anim : null;   // the socket's animation only at full detail
        foreach (var m in hull.Meshes)
            meshes.Add(Placed(m, to, socket.Name, anims, anim));
        // A module's engine-glow lights are dropped.
        foreach (var l in hull.Lights)
            if (l.Material != "M_EngineGlow")
                lights.Add(Moved(l, to, socket.Name, anims, anim));
        foreach (var e in hull.Markers)
            markers.Add(new ShipMarker(e.Name, e.Transform * to, socket.Name, e.Anim?.Transformed(to, anims) ?? anim, e.Radius * scale));
        // Parts without a parent ride the socket's animation.
        if (anim is not null)
            foreach (var node in anims.Values)
                node.Parent ??= anim;
        return new Placement(hull.Label, meshes, lights, markers, kept ? null : wanted);
    }

    /// <summary>A copy of a mesh with its emissive retinted: the buffers are shared, the colour isn't.</summary>
    static GpuMesh Tinted(GpuMesh m, Vector3 tint, float gain)
        => new()
        {
            Vertices = m.Vertices, Indices = m.Indices, IndexCount = m.IndexCount,
            Local = m.Local, BaseColor = m.BaseColor,
            Emissive = m.Emissive * tint, EmissiveGain = m.EmissiveGain * gain, Albedo = m.Albedo,
            Ship = m.Ship, Metallic = m.Metallic, Roughness = m.Roughness, Strobe = m.Strobe,
            DoubleSided = m.DoubleSided, Specular = m.Specular, Gloss = m.Gloss, MaterialName = m.MaterialName,
            Field = m.Field, FieldOpacity = m.FieldOpacity,
            Socket = m.Socket, Stage = m.Stage, Anim = m.Anim,
            Centroid = m.Centroid, BoundsMin = m.BoundsMin, BoundsMax = m.BoundsMax,
        };

    /// <summary>Whether the kit art has this model and it hasn't failed -- the lookup <see cref="ModuleKits.Resolve"/> reads.</summary>
    bool KitAvailable(string model)
    {
        // A model the catalogue has marked as failed counts as missing.
        var ship = KitArt?.Named(model);
        return ship is not null && !KitArt!.Failed(ship);
    }

    /// <summary>One kit model as a mounted piece: the catalogue ship, skinned and painted, at the
    /// nearest level it has; null until that level is resident, unless <paramref name="now"/>.</summary>
    Piece? KitPiece(string model, string? paint, string? skinDir, int lod, bool now = false)
    {
        var ship = KitArt?.Named(model);
        if (ship is null) return null;
        if (skinDir is not null && KitArt!.SkinnedAt(ship, Path.Combine(skinDir, "modules")) is { } skinned)
            ship = skinned;
        ship = KitArt!.Painted(ship, paint);
        // The level is capped at 2 and at the last one the ship has: LOD 3 with two levels gives
        // rung 1.
        var rung = Math.Min(Math.Min(lod, 2), ship.LodPaths.Length - 1);
        var level = now ? KitArt.Level(_renderer, ship, rung) : KitArt.LevelIfReady(_renderer, ship, rung);
        // Paint, skin folder and level are all in the key, so each combination is a separate
        // piece.
        return level is null ? null : PieceOf($"kit:{model}|{paint}|{ship.SkinDir}|{level.Lod}",
            () => new Piece(model, level.Meshes, level.Lights, level.Markers, Matrix4x4.Identity));
    }

    /// <summary>The class's original module art: from the sockets of <see cref="ModuleArt"/>
    /// (or <see cref="ModuleArtLod2"/> at LOD 2 and beyond) when it carries the kind, else from
    /// the kind's pack.</summary>
    Piece? LegacyPiece(string kind, int lod)
    {
        // At LOD 2 and beyond, with no low-detail art, the full art is used.
        ShipModel? art = lod >= 2 ? (ModuleArtLod2 ?? ModuleArt) : ModuleArt;
        if (art is not null && ShipModules.ArtFor(art.ModuleTypes, art.Sockets, "", kind + "_s") is { } from)
            return PieceOf($"art:{kind}|{RuntimeHelpers.GetHashCode(art)}", () =>
            {   // back from its mount's transform to the module's own space
                var toMount = art.Sockets.First(s => s.Name == from).Transform;
                // A socket transform that can't be inverted leaves the art where it is.
                var toArt = Matrix4x4.Invert(toMount, out var inverted) ? inverted : Matrix4x4.Identity;
                return new Piece("BI-18 " + kind, [.. art.Meshes.Where(m => m.Socket == from)],
                    [.. art.Lights.Where(l => l.Socket == from)],
                    [.. art.Markers.Where(k => k.Socket == from)], toArt);
            });
        var pack = Kits.LegacyPacks.GetValueOrDefault(kind, "module_cargo_s");
        return PieceOf("pack:" + pack, () =>
            new Piece(pack, Load(pack).Item1, [], [], Matrix4x4.Identity));
    }

    static Piece FromMeshes(string label, List<GpuMesh> meshes) => new(label, meshes, [], [], Matrix4x4.Identity);

    /// <summary>A piece made once and shared by key. Failed makes cache as nothing.</summary>
    Piece? PieceOf(string key, Func<Piece> make)
    {
        // A failed make is cached as null too, so it isn't retried until the kits are refreshed.
        if (_pieces.TryGetValue(key, out var hit)) return hit;
        try { return _pieces[key] = make(); }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Module art {key} unavailable ({e.Message}).");
            return _pieces[key] = null;
        }
    }

    /// <summary>A file's meshes, loaded once and cached by path.</summary>
    List<GpuMesh> LoadOwned(string file)
    {
        if (!_modules.TryGetValue(file, out var meshes)) _modules[file] = meshes = LoadFile(file).Item1;
        return meshes;
    }

    /// <summary>Whether a module is drawn at a socket: a visible class, at a socket that shows
    /// modules (<see cref="ShowsModules"/>) or a flush one that shows it (<see cref="ShowsAtFlush"/>).</summary>
    internal static bool Draws(ModuleDef module, ShipSocketDef socket)
        => ModuleVisuals.ClassOf(module) is { } mounted && ModuleVisuals.Visible(mounted)
           && (ShowsModules(socket) || ShowsAtFlush(mounted, socket));

    /// <summary>Whether a module of this class shows at a hidden, non-built-in socket with an emitter.</summary>
    internal static bool ShowsAtFlush(ModuleClass c, ShipSocketDef? socket)
        => socket is { Hidden: true, Builtin: false, Emitter: not null } && !IsFlushClass(c);

    /// <summary>
    /// Classes that don't show at a flush socket.
    /// </summary>
    internal static bool IsFlushClass(ModuleClass c)
        => c is ModuleClass.Weapon or ModuleClass.Engine or ModuleClass.Battery or ModuleClass.ShieldBooster;

    /// <summary>Sockets that draw modules: neither built-in nor hidden, and not a bay or drone socket.</summary>
    internal static bool ShowsModules(ShipSocketDef socket) =>
        !socket.Builtin && !socket.Hidden
        && !socket.Type.StartsWith("bay", StringComparison.Ordinal)
        && !socket.Type.StartsWith("drone", StringComparison.Ordinal);

    ShipModel Build(ShipModel hull, Fit fit, string? skinDir, bool cache, ref bool provisional,
                    ModuleLooks? moduleLooks = null)
    {
        // The cache key carries the hull's family and the looks' key with the layout.
        string family = ModuleKits.FamilyOf(hull.ArtName);
        // The layout alone isn't enough: the same hull meshes drawn for another family or look
        // give different art.
        var key = (hull.Meshes, family + "|" + moduleLooks?.Key + "|" + string.Join(";", fit.Layout.Entries.Select(e => $"{e.Socket}={e.Module}")));
        if (_onHull.TryGetValue(key, out var hit)) return hit;
        try
        {
            var meshes = new List<GpuMesh>(hull.Meshes);
            var lights = new List<ShipLight>(hull.Lights);
            var markers = new List<ShipMarker>(hull.Markers);
            var engines = new Dictionary<string, EngineLook>(StringComparer.Ordinal);
            var unknown = false;
            var std = fit.Hull.Standard;
            foreach (var mounted in fit.Modules)
            {
                // A fitted engine changes the look of its port's nozzle instead of drawing a module.
                if (EngineLooks.For(mounted.Module) is { } bundle)
                    engines[mounted.Socket.Name] = bundle;
                else if (!mounted.Socket.IsOutfit && !mounted.Socket.IsLight
                    && hull.Sockets.FirstOrDefault(s => s.Name == mounted.Socket.Name) is { } sockDef
                    && Draws(mounted.Module, sockDef))
                {
                    var c = ModuleVisuals.ClassOf(mounted.Module)!.Value;
                    // A module adapted from, or made to, another standard draws that people's art.
                    var people = mounted.Module.AdaptedFrom is { } adapted ? ModuleKits.PeopleOf(adapted)
                        : mounted.Module.Standard == std ? null : ModuleKits.PeopleOf(mounted.Module.Standard);
                    Placement? p = Place(family, c, mounted.Module, sockDef, skinDir, hull.Lod, ref unknown, people, looks: moduleLooks);
                    if (p is not null)
                    {
                        // A hidden socket's module replaces the hull's emitter marker there.
                        if (sockDef.Hidden) markers.RemoveAll(m => m.Socket == sockDef.Name && m.Name == "emitter");
                        meshes.AddRange(p.Meshes); lights.AddRange(p.Lights); markers.AddRange(p.Markers);
                    }
                }
            }
            // Only ever sets the caller's flag, never clears it.
            provisional |= unknown;
            var flare = EngineLooks.Flares(hull.Nozzles, hull.NozzleSockets, hull.NozzleRadius, hull.EngineColour, engines);
            var line = EngineLooks.Lines(fit.Modules.Select(m => m.Module).ToList());
            ShipModel built;
            // Nothing added and no engine looks gives the hull itself, which Merge's callers
            // detect by reference.
            if (meshes.Count == hull.Meshes.Count && flare is null && line is null)
                built = hull;
            else
            {
                var avg = flare is { } fl ? fl.Item1 : hull.Nozzles;
                var tints = flare is { } fn ? fn.Item2 : hull.NozzleSockets;
                var radius = flare is { } fr ? fr.Item3 : hull.NozzleRadius;
                var colour = flare is { } fc ? fc.Item4 : hull.EngineColour;
                // An engine look that leaves the glow colour and gain unchanged retints nothing.
                if (flare is { } f && (f.Item5 != Vector3.One || f.Item6 != 1f))
                {
                    // The engine look retints the hull's own glow meshes.
                    for (var i = 0; i < hull.Meshes.Count; i++)
                        if (meshes[i].MaterialName == "M_EngineGlow")
                            meshes[i] = Tinted(meshes[i], f.Item5, f.Item6);
                }
                if (line is not null)
                    for (var i = 0; i < hull.Meshes.Count; i++)
                        if (EngineLooks.IsLightLine(meshes[i].MaterialName, meshes[i].Emissive))
                            meshes[i] = Tinted(meshes[i], line.Value.Item1, line.Value.Item2);
                built = ShipModel.Register(meshes, avg, radius, hull.PortLights, hull.StarboardLights, hull.StrobeLights,
                    hull.Sockets, colour, lights, null, markers, tints,
                    hull.ArtName, hull.Lod, hull.MovingLights, hull.Decals);
            }
            // The merged path passes cache false and keeps the result in its own cache.
            if (cache && !unknown) _onHull[key] = built;
            return built;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Module models unavailable ({e.Message}); drawing bare hulls.");
            // After this, non-modular hulls draw bare in OnHull, and Armed returns hulls as they
            // are.
            _failed = true;
            return hull;
        }
    }

    /// <summary>Merged builds made so far.</summary>
    public int MergedBuilt { get; private set; }

    /// <summary>Merged builds evicted from the cache so far.</summary>
    public int MergedEvicted { get; private set; }

    /// <summary>Merged builds held now.</summary>
    public int MergedCached => _merged.Count;

    /// <summary>A fit at LOD 2: the modules' meshes merged by look into few draws, kept in a
    /// least-recently-used cache of <see cref="Lod2CacheSize"/> builds.</summary>
    ShipModel OnHullMerged(ShipModel hull, Fit fit, string? skinDir, ModuleLooks? looks = null)
    {
        if (_dying.Count > 0) FreeDying();
        // With looks, the same fit can need different builds, so the per-fit table is skipped and
        // only the full key in _merged is used.
        var byFit = looks is null ? _mergedByFit.GetOrCreateValue(fit) : null;
        Merged? entry = null;
        // The per-fit table can still hold an entry that has since been evicted; that one is
        // rebuilt, not reused.
        if (byFit is not null && byFit.TryGetValue(hull.Meshes, out entry) && !entry.Evicted)
        {
            Touch(entry);
            return entry.Model;
        }
        if (_merged.Count >= Lod2CacheSize)
        {
            // The oldest build was drawn this frame: a new one would evict a build in use,
            // so this fit draws unmerged.
            var last = _lru.Last;
            // Building a new entry here would evict the oldest, which was drawn this frame, so
            // this fit draws unmerged instead. A key that is already merged skips this and is
            // found below.
            if (last is not null && last.Value.Used == _renderer.Time && !_merged.ContainsKey(MergedKey(hull, fit, skinDir, looks)))
            {
                var provisional = false;
                var unmerged = Build(hull, fit, skinDir, true, ref provisional, looks);
                if (!provisional && byFit is not null)
                    byFit[hull.Meshes] = new Merged { Model = unmerged, Owned = [], Key = default };
                return unmerged;
            }
        }
        var key = MergedKey(hull, fit, skinDir, looks);
        if (!_merged.TryGetValue(key, out entry))
        {
            var pending = false;
            var built = Build(hull, fit, skinDir, false, ref pending, looks);
            // A provisional build is handed back uncached and unmerged, so a later frame rebuilds
            // it once the kit art is resident.
            if (pending) return built;
            var owned = new List<GpuMesh>();
            // A build that came back as the hull itself added nothing, so there is nothing to
            // merge and it owns no meshes.
            entry = new Merged { Model = ReferenceEquals(built, hull) ? hull : Merge(hull, built, out owned), Owned = owned, Key = key };
            MergedBuilt++;
            _merged[key] = entry;
            entry.Node = _lru.AddFirst(entry);
            while (_merged.Count > Lod2CacheSize && _lru.Last is { } oldest)
            {
                var gone = oldest.Value;
                _lru.RemoveLast();
                _merged.Remove(gone.Key);
                gone.Evicted = true;
                gone.Node = null;
                // Eviction doesn't dispose the meshes: the evicted model may already be queued for
                // this frame. They go to _dying with the time and are freed by FreeDying on a
                // later frame.
                _dying.Add((gone.Owned, _renderer.Time));
                MergedEvicted++;
            }
        }
        if (byFit is not null) byFit[hull.Meshes] = entry;
        Touch(entry);
        return entry.Model;
    }

    static (List<GpuMesh>, string) MergedKey(ShipModel hull, Fit fit, string? skinDir, ModuleLooks? looks = null)
        => (hull.Meshes, ModuleKits.FamilyOf(hull.ArtName) + "|" + skinDir + "|" + looks?.Key + "|"
            + string.Join(";", fit.Layout.Entries.Select(x => $"{x.Socket}={x.Module}")));

    /// <summary>Marks a merged build as drawn this frame and moves it to the front of the cache.</summary>
    void Touch(Merged e)
    {
        e.Used = _renderer.Time;
        // Unmerged entries have no node; only their time is updated.
        if (e.Node is null || _lru.First == e.Node) return;
        _lru.Remove(e.Node);
        _lru.AddFirst(e.Node);
    }

    /// <summary>Frees evicted meshes once the frame that retired them is over.</summary>
    void FreeDying()
    {
        var now = _renderer.Time;
        // Walks backwards so RemoveAt doesn't skip entries.
        for (var i = _dying.Count - 1; i >= 0; i--)
        {
            // A mesh retired at the current time may still be in this frame's draw list, so it
            // waits until the renderer's time has moved on.
            if (_dying[i].At == now) continue;
            foreach (var m in _dying[i].Meshes) m.Dispose();
            _dying.RemoveAt(i);
        }
    }

    /// <summary>A build's module meshes merged by look into one buffer each, in the model's space.
    /// Module groups too small against the hull's length (<see cref="CullPixels"/>) are left out;
    /// the new meshes are handed back in <paramref name="owned"/>.</summary>
    ShipModel Merge(ShipModel hull, ShipModel placed, out List<GpuMesh> owned)
    {
        owned = [];
        // Build starts its list with the hull's meshes, in order, and only retints them in place.
        // So everything past the hull's count is module art.
        var added = placed.Meshes.Skip(hull.Meshes.Count).ToList();
        var kept = new HashSet<GpuMesh>(ReferenceEqualityComparer.Instance);
        foreach (var socket in added.GroupBy(m => m.Socket ?? ""))
        {
            var min = socket.Select(m => m.BoundsMin).Aggregate(Vector3.Min);
            var max = socket.Select(m => m.BoundsMax).Aggregate(Vector3.Max);
            // A socket's group is kept when its largest extent is at least CullPixels per cent of
            // the hull's length. A hull 40 long keeps a group 2.4 across (6) but drops one 2
            // across (5). A length under 1 counts as 1.
            if (MathF.Max(max.X - min.X, MathF.Max(max.Y - min.Y, max.Z - min.Z)) / MathF.Max(1f, hull.Length) * 100d >= CullPixels)
                foreach (var m in socket) kept.Add(m);
        }
        var meshes = new List<GpuMesh>(placed.Meshes.Take(hull.Meshes.Count));
        // Meshes with ship maps are grouped by the look of the mesh they share buffers with.
        // Meshes without ship maps are passed through unmerged below.
        foreach (var group in added.Where(kept.Contains).GroupBy(m => m.Ship is not null ? (object)LookOf(m.Shares ?? m) : m))
        {
            var parts = group.ToList();
            if (parts[0].Ship is null)
            {
                meshes.AddRange(parts);
                continue;
            }
            var look = parts[0].Shares ?? parts[0];
            var vertices = new List<ShipVertex>();
            var indices = new List<uint>();
            var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
            foreach (var part in parts)
            {
                // Vertices are read from the shared source mesh, once per source; this part's own
                // placement comes from its Local.
                var cpu = CpuOf(part.Shares ?? part);
                var local = part.Local;
                // Offset of this part's first vertex, added to each of its indices.
                var first = (uint)vertices.Count;
                foreach (var v in cpu.Vertices)
                {
                    var p = Vector3.Transform(v.Position, local);
                    var n = Vector3.TransformNormal(v.Normal, local);
                    var t = Vector3.TransformNormal(new Vector3(v.Tangent.X, v.Tangent.Y, v.Tangent.Z), local);
                    // A zero-length normal or tangent is kept as zero rather than normalized,
                    // which would give NaN.
                    vertices.Add(new ShipVertex(p, n.LengthSquared() > 0f ? Vector3.Normalize(n) : n, v.Uv,
                        new Vector4(t.LengthSquared() > 0f ? Vector3.Normalize(t) : t, v.Tangent.W)));
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
                // A mirroring transform flips the winding, so the triangles are turned back.
                var flip = local.GetDeterminant() < 0f;
                // Trailing indices that don't make a whole triangle are skipped.
                for (var i = 0; i + 2 < cpu.Indices.Length; i += 3)
                {
                    indices.Add(first + cpu.Indices[i]);
                    indices.Add(first + cpu.Indices[flip ? i + 2 : i + 1]);
                    indices.Add(first + cpu.Indices[flip ? i + 1 : i + 2]);
                }
            }
            // Groups with no triangles get no GPU buffers.
            if (indices.Count == 0) continue;
            // The vertices are already in model space, so the merged mesh needs the identity
            // transform.
            var merged = new GpuMesh
            {
                Vertices = _renderer.Device.CreateBuffer(vertices.ToArray(), BindFlags.VertexBuffer),
                Indices = _renderer.Device.CreateBuffer(indices.ToArray(), BindFlags.IndexBuffer),
                IndexCount = (uint)indices.Count,
                Local = Matrix4x4.Identity,
                BaseColor = look.BaseColor, Emissive = look.Emissive, EmissiveGain = look.EmissiveGain,
                Ship = look.Ship, Metallic = look.Metallic, Roughness = look.Roughness, Strobe = look.Strobe,
                DoubleSided = look.DoubleSided, Specular = look.Specular, Gloss = look.Gloss, MaterialName = look.MaterialName,
                Socket = "merged",
                Centroid = (lo + hi) * 0.5f, BoundsMin = lo, BoundsMax = hi,
            };
            // Merged meshes belong to the cache entry, not to _owned, and are disposed only when
            // the entry is evicted or on Dispose.
            owned.Add(merged);
            meshes.Add(merged);
        }
        return ShipModel.Register(meshes, placed.Nozzles, placed.NozzleRadius, placed.PortLights, placed.StarboardLights, placed.StrobeLights,
            placed.Sockets, placed.EngineColour, placed.Lights, null, placed.Markers, placed.NozzleSockets,
            placed.ArtName, placed.Lod, placed.MovingLights, placed.Decals);
    }

    /// <summary>The material values meshes must share to be merged into one draw.</summary>
    static (ShipMaps, Vector3, Vector3, float, float, float, bool, bool, string) LookOf(GpuMesh m)
        => (m.Ship, m.BaseColor, m.Emissive, m.EmissiveGain, m.Metallic, m.Roughness, m.Strobe, m.DoubleSided, m.MaterialName);

    /// <summary>A mesh's vertices and indices read back from the GPU, once per mesh.</summary>
    CpuMesh CpuOf(GpuMesh mesh)
    {
        if (_cpu.TryGetValue(mesh, out var hit)) return hit;
        // The bytes are reinterpreted as vertices or indices; leftover bytes that don't make a
        // whole element are dropped.
        var vertices = MemoryMarshal.Cast<byte, ShipVertex>(ReadBuffer(mesh.Vertices).AsSpan()).ToArray();
        var indices = MemoryMarshal.Cast<byte, uint>(ReadBuffer(mesh.Indices).AsSpan()).ToArray();
        // The buffer can hold more indices than the mesh draws; only the drawn ones are kept.
        if (indices.Length > mesh.IndexCount) indices = indices[..(int)mesh.IndexCount];
        var cpu = new CpuMesh(vertices, indices);
        _cpu.AddOrUpdate(mesh, cpu);
        return cpu;
    }

    /// <summary>A GPU buffer's bytes, copied back through a staging buffer.</summary>
    byte[] ReadBuffer(ID3D11Buffer buffer)
    {
        var size = buffer.Description.ByteWidth;
        var description = new BufferDescription(size, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
        // A default buffer can't be read by the CPU, so it is copied to a staging buffer first.
        using var staging = _renderer.Device.CreateBuffer(description);
        _renderer.Context.CopyResource(staging, buffer);
        var mapped = _renderer.Context.Map(staging, 0, MapMode.Read);
        try
        {
            var bytes = new byte[(int)size];
            Marshal.Copy(mapped.DataPointer, bytes, 0, (int)size);
            return bytes;
        }
        finally
        {
            // Unmapped even if the copy throws, so the staging buffer can be released.
            _renderer.Context.Unmap(staging, 0);
        }
    }

    /// <summary>One module placed at an imaginary socket, for tests and the Lab: the model, its
    /// label, and the picks wanted and drawn. Null when nothing draws.</summary>
    public (ShipModel Model, string Label, KitPick? Wanted, KitPick? Drawn)? Preview(
        string family, ModuleClass c, ModuleSize size, int lod = 0, string? moduleFamily = null)
    {
        // The id only carries the family when one is given.
        var module = new ModuleDef(moduleFamily is null ? "preview" : "core:module/" + moduleFamily + "_s", "preview",
            new ModuleType(c == ModuleClass.Engine ? ModuleKind.Engine : ModuleKind.Utility, size), 0, 0);
        var socket = new ShipSocketDef("socket_preview", Matrix4x4.Identity, "preview", "", false);
        var unknown = false;
        var wanted = Kits.Resolve(family, c, size, KitAvailable, null, moduleFamily);
        // now forces the kit level to load, so a preview isn't left waiting.
        var placed = Place(family, c, module, socket, null, lod, ref unknown, now: true);
        if (placed is null || placed.Meshes.Count == 0) return null;
        var model = ShipModel.Register(placed.Meshes, [], 0.3f, [], [], [], [socket],
            null, placed.Lights, null, placed.Markers, null, null, lod);
        return (model, LabelOf(placed.Label, placed.Drawn), wanted, placed.Drawn);
    }

    /// <summary>A hull with modules of the named classes and sizes plugged into its sockets,
    /// cached per mounting. No mounts, or a hull past LOD 2, is the hull itself.</summary>
    /// <param name="family">The family the modules are picked for.</param>
    public ShipModel Armed(ShipModel hull, string family,
        IReadOnlyList<(string Socket, ModuleClass Class, ModuleSize Size)> mounts)
    {
        // Nothing to mount, a hull past LOD 2, or an earlier failure gives the bare hull.
        if (mounts.Count == 0 || hull.Lod > 2 || _failed) return hull;
        // The armed prefix keeps these keys apart from Build's in the shared _onHull table.
        var key = (hull.Meshes, "armed|" + family + "|" + string.Join(";", mounts.Select(m => $"{m.Socket}={m.Class}{m.Size}")));
        if (_onHull.TryGetValue(key, out var hit)) return hit;
        try
        {
            var meshes = new List<GpuMesh>(hull.Meshes);
            var lights = new List<ShipLight>(hull.Lights);
            var markers = new List<ShipMarker>(hull.Markers);
            var unknown = false;
            foreach (var (name, c, size) in mounts)
            {
                var socket = hull.Sockets.FirstOrDefault(s => s.Name == name);
                if (socket is null) continue;
                var module = new ModuleDef("platform", "platform", new ModuleType(ModuleKind.Utility, size), 0, 0);
                if (Place(family, c, module, socket, null, hull.Lod, ref unknown) is not { } p) continue;
                meshes.AddRange(p.Meshes); lights.AddRange(p.Lights); markers.AddRange(p.Markers);
            }
            // Nothing plugged: the hull itself, not an empty copy.
            ShipModel built = meshes.Count == hull.Meshes.Count ? hull
                : ShipModel.Register(meshes, hull.Nozzles, hull.NozzleRadius, hull.PortLights, hull.StarboardLights, hull.StrobeLights,
                    hull.Sockets, hull.EngineColour, lights, null, markers, hull.NozzleSockets, hull.ArtName, hull.Lod, hull.MovingLights, hull.Decals);
            // Provisional builds aren't cached, so the next call retries.
            if (!unknown) _onHull[key] = built;
            return built;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Platform weapons unavailable ({e.Message}); drawing bare platforms.");
            return hull;
        }
    }

    /// <summary>A pack beside the starter, by name.</summary>
    (List<GpuMesh>, ModelPack) Load(string name) => LoadFile(Path.Combine(_dir, name + _extension));

    /// <summary>Reads a model file, a pack or glTF, uploads its meshes and owns them.</summary>
    (List<GpuMesh>, ModelPack) LoadFile(string path)
    {
        // The extension is checked case-insensitively; anything else is read as glTF.
        var pack = path.EndsWith(".evpack", StringComparison.OrdinalIgnoreCase)
            ? So.Assets.PackFormat.Read(path) : GltfImporter.Import(path);
        var meshes = ModelLoader.Upload(_renderer, pack, Path.GetFullPath(path));
        // Every uploaded mesh is recorded here and disposed in Dispose.
        _owned.AddRange(meshes);
        return (meshes, pack);
    }

    /// <summary>A mesh moved by a socket transform: the buffers are shared; the transform,
    /// bounds and animation are its own.</summary>
    internal static GpuMesh Placed(GpuMesh m, Matrix4x4 socket, string? socketName = null,
        Dictionary<PartAnim, PartAnim>? anims = null, PartAnim? ride = null)
    {
        var (min, max) = Bounds(m.BoundsMin, m.BoundsMax, socket);
        return new GpuMesh
        {
            Vertices = m.Vertices, Indices = m.Indices, IndexCount = m.IndexCount,
            Local = m.Local * socket,
            BaseColor = m.BaseColor, Emissive = m.Emissive, EmissiveGain = m.EmissiveGain, Albedo = m.Albedo,
            Ship = m.Ship, Metallic = m.Metallic, Roughness = m.Roughness, Strobe = m.Strobe,
            DoubleSided = m.DoubleSided, Specular = m.Specular, Gloss = m.Gloss, MaterialName = m.MaterialName,
            Field = m.Field, FieldOpacity = m.FieldOpacity,
            // Shares points at the mesh whose buffers this one reuses.
            // ride: a part without its own animation rides the socket's.
            Shares = m.Ship is not null ? m.Shares ?? m : null, Socket = socketName ?? m.Socket,
            Anim = m.Anim?.Transformed(socket, anims) ?? ride,
            Centroid = Vector3.Transform(m.Centroid, socket),
            BoundsMin = min, BoundsMax = max,
        };
    }

    /// <summary>Takes new kits and kit art: drops the cached pieces and builds, and retires the
    /// merged builds once no frame draws them.</summary>
    public void RefreshKits(ModuleKits kits, ShipCatalogue? kitArt)
    {
        if (kits is not null) Kits = kits;
        // Kit art is taken only when none is attached yet.
        if (KitArt is null && kitArt is { Available: true }) KitArt = kitArt;
        // Dropped, so the next build reads through the new kits.
        _pieces.Clear();
        // _fits and _modules are kept, since they hold pack art that doesn't depend on the kits.
        _onHull.Clear(); _onHullByFit.Clear();
        // Merged meshes may be in this frame's draws, so they are retired to _dying rather than
        // disposed.
        foreach (var m in _merged.Values)
        {
            m.Evicted = true;
            m.Node = null;
            _dying.Add((m.Owned, _renderer.Time));
        }
        _merged.Clear(); _lru.Clear(); _mergedByFit.Clear();
    }

    public void Dispose()
    {
        // Placed and tinted copies share these buffers and own none of their own, so only owned,
        // merged and dying meshes are disposed.
        foreach (var m in _owned) m.Dispose();
        foreach (var merged in _merged.Values)
            foreach (var m in merged.Owned) m.Dispose();
        foreach (var dying in _dying)
            foreach (var m in dying.Meshes) m.Dispose();
        _owned.Clear(); _merged.Clear(); _lru.Clear(); _dying.Clear(); _mergedByFit.Clear(); _cpu.Clear();
        _fits.Clear(); _onHull.Clear(); _onHullByFit.Clear(); _modules.Clear(); _pieces.Clear(); _hull = null;
    }

    /// <summary>Module art ready to mount: its meshes, lights and markers, and the transform into module space.</summary>
    sealed record Piece(string Label, List<GpuMesh> Meshes, IReadOnlyList<ShipLight> Lights,
        IReadOnlyList<ShipMarker> Markers, Matrix4x4 ToModule);

    /// <summary>A module placed at a socket, and the kit pick it was drawn from (null for a skin's or alternate's copy).</summary>
    sealed record Placement(string Label, List<GpuMesh> Meshes, List<ShipLight> Lights,
        List<ShipMarker> Markers, KitPick? Drawn);

    /// <summary>A merged LOD 2 build in the cache, with the meshes it owns.</summary>
    sealed class Merged
    {
        public required ShipModel Model;
        public required List<GpuMesh> Owned;
        /// <summary>
        /// The key to remove from _merged on eviction; default for unmerged entries, which are
        /// never in _merged.
        /// </summary>
        public required (List<GpuMesh>, string) Key;
        public LinkedListNode<Merged>? Node;
        public bool Evicted;
        /// <summary>
        /// Renderer time of the last draw, compared against the current time to protect builds
        /// drawn this frame.
        /// </summary>
        public double Used;
    }

    /// <summary>A mesh's vertices and indices on the CPU.</summary>
    sealed record CpuMesh(ShipVertex[] Vertices, uint[] Indices);
}
