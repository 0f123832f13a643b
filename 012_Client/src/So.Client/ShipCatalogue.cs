using So.Assets;
using So.Client.Gfx;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// The hand-built art of one kind ("ships", "stations", "modules"): every folder under the
/// shipped <c>assets/&lt;kind&gt;</c> and the local <c>assets_local/&lt;kind&gt;</c> (plus roots a
/// content fetch adds) that holds a model named for it, <c>name.glb</c> with reduced levels
/// <c>name_lod1.glb</c>... beside it. A folder's name reads people_number_role. Skins live in
/// skin roots (<c>assets_local/skins</c>), one folder per asset with a skin.json naming its hull
/// and slot; "paint" skins bring textures, "model" skins an alternate model. Models load on
/// first use: at once when <see cref="Synchronous"/>, else one per <see cref="Pump"/>.
/// </summary>
internal sealed class ShipCatalogue : IDisposable
{
    /// <summary>Hull ids whose art carries another name: each craft hull and its art.</summary>
    public static IReadOnlyDictionary<string, string> HullArt =>
        _hullArt ??= CraftNames.Types.Where(t => t.Legacy is not null).ToDictionary(t => t.Hull, t => t.Legacy, StringComparer.Ordinal);
    /// <summary>
    /// Built once on first use. Hulls with no Legacy name are left out.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? _hullArt;

    private readonly List<CatalogueShip> _all = [];
    /// <summary>
    /// The first folder with a given name wins. Later roots with the same folder name are skipped.
    /// </summary>
    private readonly Dictionary<string, CatalogueShip> _byName = new(StringComparer.Ordinal);
    private readonly List<string> _skinRoots = [];
    /// <summary>
    /// Keyed by model path and skin folder, so one model under two skins is loaded twice. A null
    /// value records a failed load so it is not retried.
    /// </summary>
    private readonly Dictionary<(string Path, string? Skin), ShipModel?> _models = [];
    private readonly Dictionary<string, ImpostorCell> _impostors = new(StringComparer.Ordinal);
    private readonly Queue<(CatalogueShip Ship, int Level)> _queue = new();

    public ShipCatalogue(string baseDir, string repoRoot, string kind)
    {
        // Shipped art is added before local art, so a shipped folder wins any name clash.
        AddRoot(Path.Combine(baseDir, "assets", kind));
        AddRoot(Path.Combine(repoRoot, "assets_local", kind));
        AddSkinRoot(Path.Combine(repoRoot, "assets_local", "skins"));
    }

    public IReadOnlyList<CatalogueShip> All => _all;

    public bool Available => _all.Count > 0;

    /// <summary>The starter hull's art.</summary>
    public CatalogueShip? Starter => ByName("starter_00_bi18");

    public bool Synchronous { get; set; }

    /// <summary>Largest texture side uploaded; 0 keeps the authored size.</summary>
    public int MaxTextureSize { get; set; }

    public int Pending => _queue.Count;

    /// <summary>
    /// Counts every loaded (path, skin) entry, so each level and each skin of a hull counts
    /// separately.
    /// </summary>
    public int HullsReady => _models.Count(kv => kv.Value != null);

    public long TextureBytes { get; private set; }

    public long MeshBytes { get; private set; }

    /// <summary>Adds every hull folder under <paramref name="root"/> not already known; the number added.</summary>
    public int AddRoot(string root)
    {
        if (!Directory.Exists(root)) return 0;
        int added = 0;
        // Ordinal order keeps All the same on every machine.
        foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(dir);
            // A folder without its name.glb yields nothing and is skipped.
            if (_byName.ContainsKey(name) || Read(dir, name) is not { } ship) continue;
            _all.Add(ship);
            _byName[name] = ship;
            added++;
        }
        return added;
    }

    public void AddSkinRoot(string root)
    {
        // New roots go first, so SkinFolder finds the most recently added root's copy of an asset.
        if (!_skinRoots.Contains(root)) _skinRoots.Insert(0, root);
    }

    public CatalogueShip? ByName(string name) => _byName.GetValueOrDefault(name);

    /// <summary>By art name, or by the hull id whose art it is: a craft hull's art, else the
    /// model the hull catalog names for it.</summary>
    public CatalogueShip? Named(string name)
        => ByName(name) ?? (HullArt.TryGetValue(name, out var art) ? ByName(art)
            : HullCatalog.Spec(name) is { Model.Length: > 0 } spec ? ByName(spec.Model) : null);

    /// <summary>The folder of a skin asset, newest root first; null when none has it.</summary>
    public string? SkinFolder(string asset)
        => _skinRoots.Select(r => Path.Combine(r, asset)).FirstOrDefault(Directory.Exists);

    public CatalogueShip SkinnedIn(CatalogueShip ship, string dir) => ship with { SkinDir = dir };

    /// <summary>The hull repainted by a paint skin or a mask look; null when the skin is not here.</summary>
    public CatalogueShip? Skinned(CatalogueShip ship, string asset)
    {
        // A mask look needs both the set's mask file and that look inside it. Otherwise null.
        if (PaintMasks.Split(asset) is var (set, look))
            return SkinFolder(set) is { } maskDir && PaintMasks.Read(maskDir) is { } masks && masks.Looks.ContainsKey(look)
                ? ship with { Paint = asset, Mask = new PaintMaskLook(masks, look) } : null;
        return SkinFolder(asset) is { } dir ? SkinnedIn(ship, dir) with { Paint = asset } : null;
    }

    /// <summary>The hull as a skin folder has it: its own model there, else its paint there; null when the folder has neither.</summary>
    public CatalogueShip? SkinnedAt(CatalogueShip ship, string dir)
    {
        string model = Path.Combine(dir, ship.Name + ".glb");
        // A model in the skin folder replaces every level of detail with that single model.
        if (File.Exists(model)) return ship with { LodPaths = [model], SkinDir = dir };
        return SkinAlbedo(dir, ship.Name) != null ? SkinnedIn(ship, dir) : null;
    }

    /// <summary>The hull in this paint when the paint is here, else as it is.</summary>
    public CatalogueShip Painted(CatalogueShip ship, string? paint)
        => paint is null ? ship : Skinned(ship, paint) ?? ship;

    /// <summary>The hull's alternate model from a model skin; null when the skin brings none.</summary>
    public CatalogueShip? Alternate(CatalogueShip ship, string asset)
    {
        if (SkinFolder(asset) is not { } dir) return null;
        var lods = Lods(dir, asset);
        if (lods.Length == 0)
            lods = Directory.GetFiles(dir, "*.glb").Where(f => !IsLod(f)).OrderBy(f => f, StringComparer.Ordinal).Take(1).ToArray();
        return lods.Length == 0 ? null : ship with { LodPaths = lods, SkinDir = dir };
    }

    /// <summary>A paint from <paramref name="skins"/>' roots; null when it has no such skin.</summary>
    public CatalogueShip? PaintFrom(ShipCatalogue skins, CatalogueShip ship, string paint) => skins.Skinned(ship, paint);

    /// <summary>The hull as a skin wears it: the alternate model first, then the paint over it.</summary>
    public CatalogueShip WearingFrom(ShipCatalogue skins, CatalogueShip ship, string? paint, string? model)
    {
        // The alternate model comes first so the paint is then looked up against the alternate's
        // skin folder.
        var worn = model is null ? ship : skins.Alternate(ship, model) ?? ship;
        return paint is null ? worn : skins.Skinned(worn, paint) ?? worn;
    }

    public CatalogueShip Wearing(CatalogueShip ship, string? paint, string? model) => WearingFrom(this, ship, paint, model);

    /// <summary>Whether the hull's full model was tried and did not load.</summary>
    public bool Failed(CatalogueShip ship) => _models.TryGetValue((ship.LodPaths[0], ship.SkinDir), out var m) && m is null;

    /// <summary>The full model, loaded now.</summary>
    public ShipModel? ModelNow(Renderer renderer, CatalogueShip ship) => Level(renderer, ship, 0);

    /// <summary>The full model when loaded; otherwise its load is queued and null comes back.</summary>
    public ShipModel? ModelReady(Renderer renderer, CatalogueShip ship) => LevelIfReady(renderer, ship, 0);

    /// <summary>One level of detail, loaded now.</summary>
    public ShipModel? Level(Renderer renderer, CatalogueShip ship, int level)
    {
        // A level past the coarsest one falls back to the coarsest.
        level = Math.Clamp(level, 0, ship.LodPaths.Length - 1);
        var key = (ship.LodPaths[level], ship.SkinDir);
        if (!_models.TryGetValue(key, out var model))
        {
            model = Load(renderer, ship, level);
            // Failures are cached as null too.
            _models[key] = model;
        }
        return model;
    }

    public ShipModel? LevelIfReady(Renderer renderer, CatalogueShip ship, int level)
    {
        if (Synchronous) return Level(renderer, ship, level);
        level = Math.Clamp(level, 0, ship.LodPaths.Length - 1);
        if (_models.TryGetValue((ship.LodPaths[level], ship.SkinDir), out var model)) return model;
        // Skips duplicates, since callers ask for the same level every frame.
        if (!_queue.Contains((ship, level))) _queue.Enqueue((ship, level));
        return null;
    }

    /// <summary>
    /// The model for drawing at this scale: the level the hull's on-screen length asks for
    /// (full above 400 px, then one level coarser at each of 150 and 50 px), the nearest
    /// loaded level while that one loads.
    /// </summary>
    public ShipModel? Model(Renderer renderer, CatalogueShip ship, double pixelsPerMetre, uint id = 0)
    {
        // Nothing draws until the full level has loaded, because its length picks the level.
        if (LevelIfReady(renderer, ship, 0) is not { } full) return null;
        double px = full.Length * pixelsPerMetre;
        // For example, a 30 m hull at 8 px/m is 240 px long, which asks for level 1. The result is
        // capped at the coarsest level that exists.
        int want = Math.Min(px > 400 ? 0 : px > 150 ? 1 : px > 50 ? 2 : 3, ship.LodPaths.Length - 1);
        // Walks from the wanted level toward finer ones, queuing each missing one. It falls back
        // to the full model.
        for (int level = want; level > 0; level--)
            if (LevelIfReady(renderer, ship, level) is { } m) return m;
        return full;
    }

    /// <summary>The impostor baked from the hull's coarsest level once that has loaded.</summary>
    public ImpostorCell? ImpostorOf(CatalogueShip ship) => _impostors.GetValueOrDefault(ship.Name);

    /// <summary>Loads one queued model.</summary>
    public void Pump(Renderer renderer)
    {
        // One load per call spreads the upload cost across frames.
        if (_queue.TryDequeue(out var next)) Level(renderer, next.Ship, next.Level);
    }

    /// <summary>Drops every loaded model and its GPU meshes.</summary>
    public void Clear()
    {
        foreach (var m in _models.Values)
            if (m != null)
                foreach (var mesh in m.Meshes) mesh.Dispose();
        _models.Clear();
        _impostors.Clear();
        _queue.Clear();
        // Byte counts only grow in Load, so clearing restarts them from zero.
        TextureBytes = MeshBytes = 0;
    }

    public void Dispose() => Clear();

    private ShipModel? Load(Renderer renderer, CatalogueShip ship, int level)
    {
        string path = ship.LodPaths[level];
        try
        {
            var asset = ShipImporter.Import(path);
            // One skin image replaces the albedo of every textured material.
            if (ship.SkinDir is { } skin && SkinAlbedo(skin, ship.Name) is { } albedo)
            {
                var encoded = File.ReadAllBytes(albedo);
                foreach (var m in asset.Materials.Where(m => m.AlbedoImage >= 0))
                    asset.Images[m.AlbedoImage] = asset.Images[m.AlbedoImage] with { Encoded = encoded };
            }
            // The upload key includes the skin folder, so two skins of one model keep separate
            // textures.
            var (meshes, texBytes, meshBytes) = ModelLoader.UploadShip(renderer, asset, path + "|" + ship.SkinDir, MaxTextureSize);
            TextureBytes += texBytes;
            MeshBytes += meshBytes;
            var model = ShipModel.Register(meshes, [], 0f, [], [], [], asset.Sockets, null, asset.Lights,
                asset.ModuleTypes, asset.Markers, artName: ship.Name, lod: level);
            // The impostor is baked only from the coarsest level, once per hull name. A later skin
            // does not rebake it.
            if (level == ship.LodPaths.Length - 1 && !_impostors.ContainsKey(ship.Name)
                && renderer.RequestImpostor(meshes) is { } cell)
                _impostors[ship.Name] = cell;
            return model;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or FormatException)
        {
            Console.Error.WriteLine($"Ship art {ship.Name}: {Path.GetFileName(path)} did not load ({e.Message}).");
            return null;
        }
    }

    /// <summary>
    /// A .png beats a .jpg of the same name.
    /// </summary>
    private static string? SkinAlbedo(string skinDir, string hull)
        => new[] { ".png", ".jpg" }.Select(e => Path.Combine(skinDir, "textures", hull + "_albedo" + e)).FirstOrDefault(File.Exists);

    private static CatalogueShip? Read(string dir, string name)
    {
        var lods = Lods(dir, name);
        if (lods.Length == 0) return null;
        string[] words = name.Split('_');
        // For example, "starter_00_bi18" gives people "starter", number 0 and role "bi18". "a_b_c"
        // has no number and gives role "b_c". Two-word names never carry a number.
        bool numbered = words.Length > 2 && int.TryParse(words[1], out _);
        return new CatalogueShip(name, words[0], numbered ? int.Parse(words[1]) : 0,
            string.Join('_', words.Skip(numbered ? 2 : 1)), lods, Path.Combine(dir, "textures"));
    }

    /// <summary><c>name.glb</c> then <c>name_lod1.glb</c>, <c>name_lod2.glb</c>... while they last.</summary>
    private static string[] Lods(string dir, string name)
    {
        var lods = new List<string>();
        string full = Path.Combine(dir, name + ".glb");
        if (!File.Exists(full)) return [];
        lods.Add(full);
        // Stops at the first gap, so with lod1 and lod3 but no lod2 only lod1 is used.
        for (int i = 1; File.Exists(Path.Combine(dir, $"{name}_lod{i}.glb")); i++)
            lods.Add(Path.Combine(dir, $"{name}_lod{i}.glb"));
        return [.. lods];
    }

    private static bool IsLod(string path)
        => Path.GetFileNameWithoutExtension(path) is var n && n.LastIndexOf("_lod", StringComparison.Ordinal) is int at && at > 0
           && int.TryParse(n[(at + 4)..], out _);
}
