using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>What the ships around you and your own ship wear: module kits and lights resolved from
/// skin folders once and cached, with a sweep every 300 ticks as the safety net.</summary>
internal sealed class WornLooks(Func<string, string?> skinFolder)
{
    private readonly Dictionary<string, ModuleLooks> _modules = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string?, string?, int, string?, string?, string?), ShipLights> _lights = new();
    private int _frame;
    /// <summary>
    /// -1 makes the first call rebuild, unless the counter is itself -1.
    /// </summary>
    private int _ownSeen = -1;
    private ShipLook[] _own = [];

    /// <summary>Drops every cached look, so the next ask reads the folders again.</summary>
    public void Refresh() { _modules.Clear(); _lights.Clear(); }

    /// <summary>
    /// Every 300th tick drops both caches, so skin folders changed on disk are picked up
    /// eventually.
    /// </summary>
    public void Tick()
    { if (++_frame % 300 == 0) Refresh(); }

    /// <summary>The worn kit modules and hull files that come from folders; null when none do.</summary>
    public ModuleLooks? Modules(IReadOnlyList<ShipLook> looks)
    {
        // The key follows list order, so the same looks in another order only cost a second cache
        // entry.
        string? key = null;
        foreach (var l in looks)
            if (l.AssetRef.Length > 0 && StoreSlots.KitSet(l.Target) is not null && l.Slot is "modules" or "model")
                key = (key == null ? "" : key + ";") + l.Target + "/" + l.Slot + "=" + l.AssetRef;
        // This null result is not cached; there is nothing to read.
        if (key == null) return null;

        if (_modules.TryGetValue(key, out var cached)) return cached;
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        var hulls = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in looks)
        {
            if (l.AssetRef.Length == 0 || StoreSlots.KitSet(l.Target) is not { } set) continue;
            if (skinFolder(l.AssetRef) is not { } dir) continue;
            // A later look for the same kit set overwrites an earlier one.
            if (l.Slot == "modules") parts[set] = dir;
            else if (l.Slot == "model" && SkinTool.HullOf(dir) is { } hull)
            {
                // A whole-ship rebind is this class's new hull file; without it the class keeps its
                // built-in look.
                var glb = Path.Combine(dir, l.AssetRef + ".glb");
                if (File.Exists(glb)) hulls[hull] = glb;
            }
        }
        // An empty result is cached as null too, so those folders are not read again until
        // Refresh.
        return _modules[key] = parts.Count == 0 && hulls.Count == 0 ? null : new(key, parts, hulls);
    }

    public ShipLights Lights(string? glow, string? lamp, string? jumpFlash, int seed,
        string? beam = null, string? trail = null, string? overlay = null)
    {
        // Nothing is asked for, so the default comes back uncached.
        if (glow == null && lamp == null && jumpFlash == null && beam == null && trail == null && overlay == null)
            return default;
        var key = (glow, lamp, jumpFlash, seed, beam, trail, overlay);
        if (_lights.TryGetValue(key, out var cached)) return cached;
        var g = Colour(glow, seed);
        var l = Colour(lamp, seed);
        var j = Colour(jumpFlash, seed);
        var b = Colour(beam, seed);
        var t = Colour(trail, seed);
        var overlayLook = OverlayLooks.Find(overlay, skinFolder);
        var s = new ShipLights(
            g?.Colour, l?.Colour, j?.Colour, j?.TrailSeconds ?? 0f, b?.Colour, t?.Colour, overlayLook);
        // Caches only when every asset asked for resolved. A look whose folder is not there yet is
        // tried again on the next call, not only after the sweep.
        if (glow == null || g != null) if (lamp == null || l != null) if (jumpFlash == null || j != null) if (beam == null || b != null) if (trail == null || t != null) if (overlay == null || overlayLook != null) _lights[key] = s;
        return s;
    }

    /// <summary>A worn ship gets the built-in weathered overlay; an overlay the pilot gave always wins.</summary>
    public ShipLights WornCondition(ShipLights lights)
    {
        // The with-expression copies the lights; an overlay already set is kept.
        if (lights.Overlay is null) lights = lights with { Overlay = OverlayLooks.Find("enc.overlay.weathered", skinFolder) };
        return lights;
    }

    public ShipLights Lights(ShipSkin skin) => Lights(
        skin.In("glow"), skin.In("lamp"), skin.In("jumpflash"),
        skin.Seed, skin.In("beam"), skin.In("trail"), skin.In("overlay"));

    /// <summary>Your own ship's worn looks. Rebuilt only when <see cref="GameClient.SkinUpdates"/>
    /// moved, so screens can ask every frame.</summary>
    public IReadOnlyList<ShipLook> Own(GameClient online)
    {
        // The list is rebuilt only when the counter moved, so the same array comes back between
        // updates.
        if (online.SkinUpdates != _ownSeen)
        {
            _ownSeen = online.SkinUpdates;
            // Choices without an item id or asset are dropped. With no skins the list is empty.
            _own = online.Skins is {} s
                ? [.. s.Choices.Where(c => c.ItemId.Length > 0 && c.AssetRef.Length > 0)
                    .Select(c => new ShipLook
                    {
                        Slot = StoreSlots.Normal(c.Slot),
                        AssetRef = c.AssetRef,
                        // "any" fits every hull, so it carries no target.
                        Target = c.HullType == "any" ? "" : c.HullType,
                    })]
                : [];
        }
        return _own;
    }

    /// <summary>Your own ship's folder-kit meshes.</summary>
    public ModuleLooks? OwnModules(GameClient online) => Modules(Own(online));

    /// <summary>Your own ship's lights, from the assets it wears on any hull.</summary>
    public ShipLights OwnLights(GameClient online)
    {
        // When the flown marks name a void run, the void gear lights the ship.
        if (online.FlownMarks is { Void: { Length: > 0 } })
            return Lights("enc.glow.void", online.WornAsset("any", "lamp"),
                online.WornAsset("any", "jumpflash"), online.OwnSeed, "enc.beam.void",
                "enc.trail.void", "enc.overlay.void");
        return Lights(
            online.WornAsset("any", "glow"),
            online.WornAsset("any", "lamp"),
            online.WornAsset("any", "jumpflash"),
            online.OwnSeed,
            online.WornAsset("any", "beam"),
            online.WornAsset("any", "trail"),
            online.WornAsset("any", "overlay"));
    }

    /// <summary>A craft's worn paint and model: a ship's delivered skin, or your own ship's worn
    /// assets, or neither.</summary>
    public static (string? Paint, string? Model) Craft(ShipSkin? carrier, GameClient? own, string craftArt) =>
        carrier is not null
            ? (carrier.On(craftArt, "paint"), carrier.On(craftArt, "model"))
            : (own?.WornAsset(craftArt, "paint"), own?.WornAsset(craftArt, "model"));

    /// <summary>
    /// Built-in ids are checked first, so a skin folder can never restyle one; the seed only
    /// affects built-in seeded colours.
    /// </summary>
    private (System.Numerics.Vector3 Colour, float TrailSeconds)? Colour(string? asset, int seed) =>
        asset is null ? null :
        LightLooks.Earned(asset, seed) is { } earned ? earned :
        skinFolder(asset) is { } dir ? LightLooks.FromFolder(dir) : null;
}
