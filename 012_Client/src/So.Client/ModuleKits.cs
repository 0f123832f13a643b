using System.Text.Json;

namespace So.Client;

/// <summary>Pick models by what visibly matches, not what the number says (spec 71, 72).</summary>
internal sealed class ModuleKits
{
    public const string Organic = "organic";

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Sets { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Paints { get; }
    public IReadOnlyDictionary<string, Family> Families { get; }
    public IReadOnlySet<string> Human { get; }
    public string AlienFallback { get; }
    public IReadOnlyDictionary<ModuleClass, string> Legacy { get; }
    public IReadOnlyDictionary<string, string> LegacyPacks { get; }

    private ModuleKits(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> sets,
        IReadOnlyDictionary<string, IReadOnlyList<string>> paints,
        IReadOnlyDictionary<string, Family> families,
        IReadOnlySet<string> human,
        string alienFallback,
        IReadOnlyDictionary<ModuleClass, string> legacy,
        IReadOnlyDictionary<string, string> legacyPacks)
    {
        Sets = sets;
        Paints = paints;
        Families = families;
        Human = human;
        AlienFallback = alienFallback;
        Legacy = legacy;
        LegacyPacks = legacyPacks;
        AllModels = sets.Values.SelectMany(s => s.Values).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    }

    public IReadOnlySet<string> AllModels { get; }

    /// <summary>Same defaults, so folders built without an assets tree draw today's parts (spec 72).</summary>
    private static Dictionary<ModuleClass, string> DefaultLegacy() => Enum.GetValues<ModuleClass>().Where(ModuleVisuals.Visible).ToDictionary(
        c => c,
        c => c switch
        {
            ModuleClass.Kinetic or ModuleClass.Energy or ModuleClass.Missile or ModuleClass.Beam => "weapon",
            ModuleClass.Mining or ModuleClass.Collector or ModuleClass.Scoop or ModuleClass.Tractor => "mining",
            ModuleClass.Engine => "engine",
            ModuleClass.Cargo or ModuleClass.Bay => "cargo",
            _ => "utility",
        });

    private static Dictionary<string, string> DefaultPacks() => new()
    {
        ["weapon"] = "module_laser_s",
        ["mining"] = "module_mining_laser_s",
        ["engine"] = "module_engine_s",
        ["utility"] = "module_scanner_s",
        ["cargo"] = "module_cargo_s",
    };

    public static ModuleKits Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>A loader, never an outage (spec 71): a missing, unreadable or malformed file means the
    /// parts keep today's picking; the client writes the one line to the console log.</summary>
    public static ModuleKits LoadOrEmpty(string assetRoot)
    {
        var path = Path.Combine(assetRoot, "assets", "modules", "kits.json");
        // An absent file returns Empty silently. Only the listed exception types are turned into
        // Empty; any other exception propagates.
        try { return File.Exists(path) ? Load(path) : Empty; }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            Console.Error.WriteLine($"Module kits unreadable ({ex.Message}); drawing today's parts.");
            return Empty;
        }
    }

    /// <summary>Built here, never by other code to patch in (spec 71). A bad model key or a set
    /// entry without a model is InvalidDataException.</summary>
    public static ModuleKits Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var sets = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var paints = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var set in root.GetProperty("sets").EnumerateObject())
        {
            var models = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in set.Value.GetProperty("models").EnumerateObject())
            {
                var i = e.Name.LastIndexOf('_');
                // The split is at the last underscore, so the word before the band may itself
                // contain underscores. i <= 0 rejects keys with no underscore or with a leading
                // one. For example, "x_y_m" checks "x_y" as a class word or family and "m" as the
                // band.
                if (i <= 0 || ModuleVisuals.FromWord(e.Name[..i]) is null && !ModuleVisuals.IsFamily(e.Name[..i]) || !ModuleVisuals.IsBand(e.Name[(i + 1)..]))
                    throw new InvalidDataException($"kits.json: set {set.Name} has a bad key {e.Name} (want <class or family>_<s|m|l|xl>)");
                // A JSON null here is InvalidDataException. A non-string value throws from
                // GetString instead, and LoadOrEmpty also catches that.
                models[e.Name] = e.Value.GetString() ?? throw new InvalidDataException($"kits.json: {set.Name}/{e.Name} has no model");
            }
            sets[set.Name] = models;
            if (set.Value.TryGetProperty("paints", out var p))
                paints[set.Name] = p.EnumerateArray().Select(x => x.GetString()!).ToArray();
        }
        var families = new Dictionary<string, Family>(StringComparer.Ordinal);
        foreach (var f in root.GetProperty("families").EnumerateObject())
        {
            var set = f.Value.GetProperty("set").GetString()!;
            var paint = f.Value.TryGetProperty("paint", out var q) ? q.GetString() : null;
            // A family paint equal to its set's first paint is stored as null, so the first paint
            // acts as the set's default. With paints ["a","b"], paint "a" becomes null and paint
            // "b" is kept.
            if (paint is not null && paints.TryGetValue(set, out var ps) && ps.Count > 0 && ps[0] == paint) paint = null;
            families[f.Name] = new Family(set, paint);
        }
        var human = root.GetProperty("human").EnumerateArray().Select(x => x.GetString()!).ToHashSet(StringComparer.Ordinal);
        // A missing or null alienFallback means "alien".
        var alien = root.TryGetProperty("alienFallback", out var af) ? af.GetString() ?? "alien" : "alien";
        var legacy = DefaultLegacy();
        if (root.TryGetProperty("legacy", out var le))
            foreach (var e in le.EnumerateObject())
                if (ModuleVisuals.FromWord(e.Name) is { } c)
                    legacy[c] = e.Value.GetString()!;
        var packs = DefaultPacks();
        if (root.TryGetProperty("legacyPacks", out var lp))
            foreach (var e in lp.EnumerateObject())
                packs[e.Name] = e.Value.GetString()!;
        return new ModuleKits(sets, paints, families, human, alien, legacy, packs);
    }

    /// <summary>The family a ship's art name says it belongs to (spec 71, airframe names); a name the
    /// importer cannot read has none. A "<c>_rebel</c>" or "rebel" suffix pins the ship to its
    /// folder's rebel family.</summary>
    public static string? FamilyOf(string artName)
    {
        // This art name is pinned to "sol" before the importer's name parse runs.
        if (artName == "model_wreck_returned_hauler") return "sol";
        if (artName is null || So.Assets.ShipImporter.ParseName(artName) is not (var folder, _, var suffix)) return null;
        // A suffix of "rebel", or one ending in "_rebel", moves the ship into its folder's rebel
        // family.
        return suffix.EndsWith("_rebel", StringComparison.Ordinal) || suffix == "rebel" ? $"{folder}_rebel" : folder;
    }

    public Family SetFor(string? family) =>
        family is not null && Families.TryGetValue(family, out var f) ? f : new Family(AlienFallback, null);

    /// <summary>The model this class and band mean in the family's set (the locker's Wanted column,
    /// spec 72): no availability check and no fallback.</summary>
    public string? Wanted(string? family, ModuleClass c, So.Sim.Fitting.ModuleSize size, string? moduleFamily = null)
    {
        var p = WantedPick(family, c, size, moduleFamily);
        return p?.Model;
    }

    /// <summary>Wanted, and the scale from the model's band to the module's size.</summary>
    public (string Model, float Deflection)? WantedPick(string? family, ModuleClass c, So.Sim.Fitting.ModuleSize size, string? moduleFamily = null)
    {
        if (!Sets.TryGetValue(SetFor(family).Set, out var set)) return null;
        // Unlike Resolve, this tries only the class's own bands. It checks no availability and
        // tries no neighbours or other band.
        string[] bands = ModuleVisuals.UsesCapital(size) ? ["xl", ModuleVisuals.BandOf(size)] : [ModuleVisuals.BandOf(size)];
        if (moduleFamily is not null)
            foreach (var band in FamilyBands(size))
                if (set.TryGetValue(moduleFamily + "_" + band, out var m))
                    return (m, ModuleVisuals.Ladder(size) / ModuleVisuals.Ladder(ModuleVisuals.BandSize(band)));
        foreach (var band in bands)
            if (set.TryGetValue(ModuleVisuals.Word(c) + "_" + band, out var m))
                return (m, ModuleVisuals.Ladder(size) / ModuleVisuals.Ladder(ModuleVisuals.BandSize(band)));
        return null;
    }

    private static string[] FamilyBands(So.Sim.Fitting.ModuleSize size)
    {
        var b = ModuleVisuals.BandOf(size);
        // The other band is "l" for "s" and "s" for anything else. An "m" module tries m then s,
        // and an "s" module tries s then l.
        var other = b == "s" ? "l" : "s";
        return ModuleVisuals.UsesCapital(size) ? ["xl", b, other] : [b, other];
    }

    /// <summary>The model to draw, in the resolution order (spec 71): the family piece, the set, the
    /// alien fall-back set, then the legacy part. A given people stands in for the family (spec 94).</summary>
    public KitPick? Resolve(string? family, ModuleClass c, So.Sim.Fitting.ModuleSize size,
        Func<string, bool> available, string? people = null, string? moduleFamily = null)
    {
        if (!ModuleVisuals.Visible(c)) return null;
        // A given people replaces the family entirely, including its paint.
        if (people is not null) family = people;
        var (set, paint) = SetFor(family);
        if (moduleFamily is not null && FamilyPiece(set, moduleFamily, c, size, available) is { } mf)
            return mf with { Paint = paint };
        if (InSet(set, c, size, available, true) is { } it) return it with { Paint = paint };
        var human = Human.Contains(set);
        // The organic set only ever draws from itself. A miss there draws nothing: no alien
        // fall-back and no legacy part.
        if (set == Organic) return null;
        // Human sets skip the alien fall-back and go straight to the legacy part.
        if (!human && set != AlienFallback)
            if (InSet(AlienFallback, c, size, available, false) is { } alien) return alien;
        // A non-human ship falls to a legacy part only when the alien set has no available model
        // at all. If that set exists but lacks this class, nothing is drawn.
        if (!human && AlienSetExists(available)) return null;
        return LegacyPick(c, size);
    }

    /// <summary>One authored family piece, the module's own band first.</summary>
    private KitPick? FamilyPiece(string set, string moduleFamily, ModuleClass c, So.Sim.Fitting.ModuleSize size, Func<string, bool> available)
    {
        if (!Sets.TryGetValue(set, out var models)) return null;
        foreach (var band in FamilyBands(size))
            if (models.TryGetValue(moduleFamily + "_" + band, out var model) && available(model))
                return new KitPick(model, ModuleVisuals.Ladder(size) / ModuleVisuals.Ladder(ModuleVisuals.BandSize(band)),
                    KitSource.Set, set, c, band, null);
        return null;
    }

    /// <summary>The legacy part for the class, else nothing to draw (spec 71; spec 72).</summary>
    private KitPick? LegacyPick(ModuleClass c, So.Sim.Fitting.ModuleSize size) =>
        Legacy.TryGetValue(c, out var name) ? new KitPick(name, ModuleVisuals.Ladder(size), KitSource.Legacy, null, c, "s", null) : null;

    /// <summary>The people a module's socket standard reads as (spec 73); an adapted module speaks for
    /// the standard it was made for, not the one it fits.</summary>
    public static string IconPeople(So.Sim.Fitting.ModuleDef m) =>
        PeopleOf(m.AdaptedFrom ?? m.Standard);

    /// <summary>
    /// Every standard other than Ai and Organic reads as "sol".
    /// </summary>
    public static string PeopleOf(So.Sim.Fitting.SocketStandard standard) =>
        standard switch { So.Sim.Fitting.SocketStandard.Ai => "ai", So.Sim.Fitting.SocketStandard.Organic => Organic, _ => "sol" };

    /// <summary>Whether the alien fall-back set exists as a set at all (spec 71, round 3).</summary>
    public bool AlienSetExists(Func<string, bool> available) => SetExists(AlienFallback, available);

    private bool SetExists(string set, Func<string, bool> available) =>
        Sets.TryGetValue(set, out var models) && models.Values.Any(available);

    private KitPick? InSet(string set, ModuleClass c, So.Sim.Fitting.ModuleSize size, Func<string, bool> available, bool first)
    {
        if (!Sets.TryGetValue(set, out var models)) return null;
        var band = ModuleVisuals.BandOf(size);
        var other = band == "s" ? "l" : "s";
        // a bay's bands are different ships, not sizes (spec 49): the mid-band model first, then its own band, then the other band.
        // A capital class's xl model (spec 70, Modules 4) is in from the top, ahead of its own band's model.
        foreach (var b in c == ModuleClass.Bay ? new[] { "m", band, other }
            : ModuleVisuals.UsesCapital(size) ? new[] { "xl", band }
            : (string[])[band])
            if (Pick(c, b, KitSource.Set) is { } p) return p;
        // Neighbours are tried only in the module's own band. A neighbouring bay is tried only at
        // "m".
        foreach (var k in ModuleVisuals.Neighbours(c))
            foreach (var b in k == ModuleClass.Bay ? new[] { "m" } : (string[])[band])
                if (Pick(k, b, KitSource.Neighbour) is { } p) return p;
        // The other band comes after every neighbour in the own band. A bay never takes the other
        // band, and neither does a bay neighbour.
        if (c != ModuleClass.Bay && Pick(c, other, KitSource.OtherBand) is { } q) return q;
        foreach (var k in ModuleVisuals.Neighbours(c))
            if (k != ModuleClass.Bay && Pick(k, other, KitSource.OtherBand) is { } n) return n;
        return null;

        KitPick? Pick(ModuleClass k, string b, KitSource src) =>
            models.TryGetValue($"{ModuleVisuals.Word(k)}_{b}", out var m) && available(m)
                ? new KitPick(m, ModuleVisuals.Ladder(size) / ModuleVisuals.Ladder(ModuleVisuals.BandSize(b)), first ? src : KitSource.FallbackSet, set, k, b, null)
                : null;
    }

    /// <summary>
    /// With no sets, Resolve reaches the legacy part for every visible class, since the alien set
    /// cannot exist.
    /// </summary>
    public static ModuleKits Empty { get; } = new(
        new Dictionary<string, IReadOnlyDictionary<string, string>>(),
        new Dictionary<string, IReadOnlyList<string>>(),
        new Dictionary<string, Family>(),
        new HashSet<string>(), "alien", DefaultLegacy(), DefaultPacks());

    public sealed record Family(string Set, string? Paint);
}
