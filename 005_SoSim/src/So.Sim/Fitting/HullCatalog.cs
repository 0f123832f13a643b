/*
 * Loads the hull catalogue from hulls.json once per catalogue set, turns each authored spec into a
 * flight-ready HullDef, and answers lookups by hull ID, model asset and class. Load runs through
 * Part, and every public member reads the result through D, so answers follow whichever set is
 * current. Factory and NPC fits are built from those hulls and cached per hull ID in the Fit part
 * of the current set. The scoring helpers rate a spec or class template against the tier reference
 * rows, weighting sockets by size and kind.
 */
using System.Text.Json;
using So.Catalog;
using So.Sim.Combat;
using So.Sim.Economy;
using So.Sim.Licences;

namespace So.Sim.Fitting;

/// <summary>The authored hulls, read from hulls.json.</summary>
public static class HullCatalog
{
    /// <summary>
    /// Multipliers that Build applies to the authored speed, thrust and turn figures when a spec
    /// becomes a HullDef.
    /// </summary>
    public const double SpeedFeel = 0.9;
    public const double ThrustFeel = 1.7441860465116277;
    public const double TurnFeel = 0.7;

    /// <summary>
    /// Build divides the authored hull price by this share to get the sale price, so a hull price
    /// of 650 gives 650 / 0.65 = 1000.
    /// </summary>
    public const double FittedShare = 0.65;

    /// <summary>
    /// Load splits specs whose kind equals this into EquippedSpecs and EquippedDefs and flags their
    /// HullDef as Equipped. All other specs form Specs and Defs.
    /// </summary>
    public const string EquippedKind = "equipped";
    public const double TemplateTolerance = 0.065;

    public static IReadOnlyDictionary<string, double> ClassK => D.ClassK;

    /// <summary>
    /// Resolves the snapshot from CatalogSet.Current on every access, so switching the current set
    /// changes every answer below with no reset here.
    /// </summary>
    private static Data D => CatalogSet.Current.Get(Part);

    /// <summary>
    /// Holds everything Load parses. Defs is built from Specs in the same order, one def per spec,
    /// and ForModel relies on that when it pairs them by index.
    /// </summary>
    private sealed record Data(
        IReadOnlyList<HullSpec> Specs,
        IReadOnlyList<HullDef> Defs,
        IReadOnlyDictionary<string, ClassTemplate> Classes,
        IReadOnlyList<TierReference> Tiers,
        double BerthReference,
        IReadOnlyDictionary<MarketClass, int> TierCaps,
        IReadOnlyDictionary<string, long> PapersFee,
        IReadOnlyDictionary<string, double> ClassK,
        IReadOnlyDictionary<string, string> NotHulls,
        IReadOnlyList<ModelSockets> Models,
        IReadOnlyList<HullSpec> EquippedSpecs,
        IReadOnlyList<HullDef> EquippedDefs,
        HullTraits Traits)
    {
        // Every player purchase route, duplicate hull instances collapsed by ID.
        public IReadOnlyList<HullDef> All { get; } = new Uniq<HullDef>([
            ..Hulls.Coded, ..Defs, ..Unique(Defs), ..EquippedDefs]);
        /// <summary>
        /// DistinctBy keeps the first hull for each ID. Coded hulls therefore win over authored
        /// defs, which win over derived unique hulls and then equipped ones. The ordinal comparer
        /// makes IDs case-sensitive.
        /// </summary>
        public Dictionary<string, HullDef> ById { get; } =
            Hulls.Coded.Concat(Defs).Concat(Unique(Defs)).Concat(EquippedDefs)
                .DistinctBy(h => h.Id, StringComparer.Ordinal)
                .ToDictionary(h => h.Id, StringComparer.Ordinal);

        static IEnumerable<HullDef> Unique(IReadOnlyList<HullDef> defs) =>
            UniqueHulls.Derive(defs);
    }

    /// <summary>
    /// Forces the hull part of the given set to load now rather than on its first lookup.
    /// </summary>
    internal static void Preload(CatalogSet set) => set.Get(Part);

    internal static IReadOnlyList<HullDef> AllHulls => D.All;

    /// <summary>
    /// Reads from the set passed in rather than CatalogSet.Current, so a caller can inspect a set
    /// before it becomes current.
    /// </summary>
    internal static (IReadOnlyList<HullDef> Defs, IReadOnlyDictionary<string, double> ClassK) DefsOf(CatalogSet set)
    {
        var d = set.Get(Part);
        return (d.Defs, d.ClassK);
    }

    /// <summary>
    /// An exact ID match is tried first. Otherwise WornHulls.Resolve receives a lookup into the
    /// same ID table to map the ID onto a catalogue hull.
    /// </summary>
    internal static HullDef? FindHull(string id)
    {
        var hull = D.ById.GetValueOrDefault(id);
        return hull is not null ? hull : WornHulls.Resolve(id, x => D.ById.GetValueOrDefault(x));
    }

    public static IReadOnlyList<HullSpec> Specs => D.Specs;
    public static IReadOnlyList<HullSpec> EquippedSpecs => D.EquippedSpecs;
    public static IReadOnlyList<HullDef> EquippedDefs => D.EquippedDefs;
    /// <summary>
    /// Builds the ID of the standard hull that an equipped spec varies. Load uses it to copy that
    /// hull's Special onto the equipped def.
    /// </summary>
    public static string StandardId(HullSpec equipped) => "core:hull/" + equipped.VariantOf;
    public static IReadOnlyList<HullDef> Defs => D.Defs;
    public static IReadOnlyDictionary<string, ClassTemplate> Classes => D.Classes;
    public static IReadOnlyList<TierReference> Tiers => D.Tiers;
    public static double BerthReference => D.BerthReference;
    public static IReadOnlyDictionary<MarketClass, int> TierCaps => D.TierCaps;

    public static HullTraits Traits => D.Traits;

    public static IReadOnlyDictionary<string, string> NotHulls => D.NotHulls;
    public static IReadOnlyList<ModelSockets> Models => D.Models;

    /// <summary>
    /// The ID is reduced by WornHulls.RootId before matching. Plain specs are searched before
    /// equipped ones, so the first match in file order wins.
    /// </summary>
    public static HullSpec? Spec(string hullId)
    {
        hullId = WornHulls.RootId(hullId);
        foreach (var s in D.Specs) if (s.Id == hullId) return s;
        foreach (var s in D.EquippedSpecs) if (s.Id == hullId) return s;
        return null;
    }

    /// <summary>The hull a model asset carries, or null (no match).</summary>
    public static HullSpec? SpecForModel(string model)
    {
        // An empty model name returns null at once, so it never matches a spec whose model field
        // was missing and read as "". Equipped specs are not searched.
        if (model.Length == 0) return null;
        foreach (var s in D.Specs) if (s.Model == model) return s;
        return null;
    }

    /// <summary>A spec's sockets paired with its socket class string: the class
    /// string ORDERS kinds and sizes, the socket table NAMES each socket, walked
    /// in sequence.</summary>
    public static IReadOnlyList<(string Name, string Kind, Mount Mount)> BibleSockets(HullSpec spec)
    {
        // Each token is a kind letter, a count and a size. For "W2M" the digit scan stops at index
        // 2, n is 2, and two "weapon_M" entries are added. Kinds keep token order, so socket i
        // pairs with the i-th expanded kind.
        var kinds = new List<string>();
        foreach (var tok in spec.SocketsClass.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var k = tok[0];
            var kind = k switch
            {
                'E' => "engine", 'W' => "weapon", 'H' => "hardpoint", 'U' => "utility",
                'C' => "cargo", 'B' => "bay", 'O' => "outfit",
                _ => throw new InvalidOperationException($"hulls.json: {spec.Id} socket token {tok}"),
            };
            // A token with no digits after its letter leaves tok[1..1] empty, and int.Parse throws
            // on it. An unknown letter already threw in the switch above.
            int i = 1;
            while (i < tok.Length && char.IsAsciiDigit(tok[i])) i++;
            var n = int.Parse(tok[1..i], System.Globalization.CultureInfo.InvariantCulture);
            for (int j = 0; j < n; j++) kinds.Add(kind + "_" + tok[i..]);
        }
        // The expanded count must equal the socket table's length, or the index pairing below
        // would misalign, so a mismatch throws naming the spec.
        if (kinds.Count != spec.Sockets.Count)
            throw new InvalidOperationException(
                $"hulls.json: {spec.Id} has {spec.Sockets.Count} sockets for {kinds.Count} in \"{spec.SocketsClass}\"");
        var socketCount = spec.Sockets.Count;
        var paired = new (string Name, string Kind, Mount Mount)[socketCount];
        for (int i = 0; i < socketCount; i++)
            paired[i] = (spec.Sockets[i].Name, kinds[i], spec.Sockets[i].Mount);
        return paired;
    }

    /// <summary>Whether a spec is not the catalogue's first spec for its model.</summary>
    public static bool IsRecut(HullSpec spec)
    {
        // Compares by reference. A spec that is not in Specs, such as an equipped one, or whose
        // model is empty always gives true, because SpecForModel cannot return it.
        return !ReferenceEquals(SpecForModel(spec.Model), spec);
    }

    /// <summary>A model's full socket union: the model's sockets in table order,
    /// one per name. Outfit-row sockets are excluded.</summary>
    public static IReadOnlyList<(string Name, string Kind, Mount Mount)> ModelBibleSockets(string model)
    {
        var result = new List<(string, string, Mount)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Walks every spec sharing the model in catalogue order, so a socket name keeps the kind
        // and mount of the first spec that lists it. BibleSockets can throw for any of these
        // specs.
        foreach (var s in D.Specs)
        {
            if (s.Model != model) continue;
            foreach (var socket in BibleSockets(s))
                if (!socket.Kind.StartsWith("outfit_", StringComparison.Ordinal)
                    && seen.Add(socket.Name)) result.Add(socket);
        }
        return result;
    }

    /// <summary>The catalogue hull a model asset belongs to, or null (no match).
    /// A model listed in notHulls resolves to its claimant hull.</summary>
    public static HullDef? ForModel(string model)
    {
        // A notHulls entry overrides the spec table, and its claimant is resolved through
        // Hulls.Find rather than from Defs.
        if (model.Length == 0) return null;
        if (D.NotHulls.TryGetValue(model, out var claimant)) return Hulls.Find(claimant);
        // Specs[i] and Defs[i] describe the same hull because Load builds Defs by mapping Specs in
        // order.
        for (var i = 0; i < D.Specs.Count; i++)
            if (D.Specs[i].Model == model) return D.Defs[i];
        return null;
    }

    /// <summary>The hull as it comes off the dock, cached per hull.</summary>
    public static Fit FactoryFit(HullDef hull) =>
        hull == HullDef.Starter ? Fit.Starter
        : CatalogSet.Current.Get(Fit.Part).Factory.GetOrAdd(hull.Id, static (_, h) => Fit.Create(h, h.Factory), hull);

    /// <summary>The hull an NPC flies — its role layout, or the factory fit
    /// as the fallback.</summary>
    public static Fit NpcFit(string model)
    {
        var hull = ForModel(model);
        return hull is null || hull.IsCraft ? Fit.Starter : NpcFit(hull);
    }

    /// <summary>
    /// The starter and craft skip role fitting and take their factory fit. Any other hull gets a
    /// role fit built once per hull ID and cached in the current set's Fit part. The hull is passed
    /// as state to a static lambda, so no closure is captured.
    /// </summary>
    public static Fit NpcFit(HullDef hull) =>
        hull == HullDef.Starter || hull.IsCraft ? FactoryFit(hull)
        : CatalogSet.Current.Get(Fit.Part).Npc.GetOrAdd(hull.Id, static (_, h) => BuildNpcFit(h, FactoryFit), hull);

    /// <summary>
    /// Takes the factory builder as a parameter. Catalogue hulls then reuse the cached FactoryFit,
    /// while overlays build an uncached factory fit, which keeps an overlay sharing a catalogue ID
    /// from picking up that hull's cached fit.
    /// </summary>
    private static Fit BuildNpcFit(HullDef h, Func<HullDef, Fit> factory)
    {
        var layout = NpcRoleFill.Layout(h);
        // The factory fit is returned instead when the role layout is the factory layout object
        // itself, or when it fails to make a valid fit.
        if (!ReferenceEquals(layout, h.Factory)
            && Fit.TryCreate(h, layout, out var role, out _) == FitError.None
            && role is not null) return role;
        return factory(h);
    }

    /// <summary>The NPC fit of a yard overlay, built from the overlay's own
    /// layout and not cached.</summary>
    public static Fit NpcFitOverlay(HullSpec overlay) =>
        BuildNpcFit(Build(overlay, Traits), h => Fit.Create(h, h.Factory));

    /// <summary>The yard's machine for a model: the factory fit of the hull
    /// the model belongs to.</summary>
    public static Fit YardFit(string model)
    {
        // Unknown models and craft give the starter fit rather than null, matching NpcFit(string).
        var hull = ForModel(model);
        return hull is null || hull.IsCraft ? Fit.Starter : FactoryFit(hull);
    }

    /// <summary>The yard's machine for a hull ID: the hull's own factory fit.</summary>
    public static Fit YardFitOf(string hullId)
    {
        // Looks the hull up by ID through Hulls.Find instead of by model. Unknown IDs and craft
        // give the starter fit.
        var hull = Hulls.Find(hullId);
        return hull is null || hull.IsCraft ? Fit.Starter : FactoryFit(hull);
    }

    /// <summary>The stand-in a model draws as, or null.</summary>
    public static string StandIn(string model)
    {
        // The first listed entry for the model wins. An unlisted model returns null despite the
        // non-nullable return type.
        foreach (var m in D.Models) if (m.Model == model) return m.StandIn;
        return null!;
    }

    /// <summary>The drawn scale factor of a model (1 when the model is unlisted).</summary>
    public static double ModelScale(string model)
    {
        foreach (var m in D.Models) if (m.Model == model) return m.Scale;
        return 1.0;
    }

    /// <summary>A model's named socket emitters; empty when it has none.</summary>
    private static readonly IReadOnlyDictionary<string, string> NoEmitters =
        new Dictionary<string, string>();

    public static IReadOnlyDictionary<string, string> ModelEmitters(string model)
    {
        // The shared empty dictionary is returned both for unlisted models and for a null
        // Emitters, so callers never receive null.
        foreach (var m in D.Models) if (m.Model == model) return m.Emitters ?? NoEmitters;
        return NoEmitters;
    }

    /// <summary>The model a hull ID belongs to, or null.</summary>
    public static string? ModelOf(string hullId)
    {
        // A model claimed through notHulls is found first. Otherwise the first plain spec, then
        // the first equipped spec, with that exact ID gives the model. Unlike Spec, the ID is not
        // passed through WornHulls.RootId.
        foreach (var (model, canonical) in D.NotHulls) if (canonical == hullId) return model;
        foreach (var s in D.Specs) if (s.Id == hullId) return s.Model;
        foreach (var s in D.EquippedSpecs) if (s.Id == hullId) return s.Model;
        return null;
    }

    /// <summary>A hull's papers fee: none at tier 1 and below or for craft, the
    /// dreadnought's own figure, otherwise the tier's fee scaled by its class K.</summary>
    public static long PapersFee(HullDef hull)
    {
        // Dreadnoughts take the "dreadnought" fee unscaled when one is present. Otherwise they
        // fall through to the tier fee like any other class.
        if (hull.Tier <= 1 || hull.IsCraft) return 0;
        if (hull.ClassName == "dreadnought" && D.PapersFee.TryGetValue("dreadnought", out var lifted))
            return lifted;
        // A class missing from classK scales by 1. For example, a tier-3 hull with a "3" fee of
        // 1000 and class K 1.2 pays Math.Round(1200) = 1200, and a tier with no fee entry pays 0.
        var k = D.ClassK.GetValueOrDefault(hull.ClassName, 1.0);
        return D.PapersFee.TryGetValue(hull.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture), out var fee)
            ? (long)Math.Round(fee * k)
            : 0;
    }

    /// <summary>A hull's score against its class's tier reference.</summary>
    public static double Score(HullSpec s) => Score(
        s.ClassName,
        s.Shield + s.Armour + s.Hull,
        s.Accel, s.Turn, s.VMax, s.HoldOwn, s.SocketsClass, s.Grid,
        s.Detection / D.Tiers[s.Tier].Detection, s.Berths);

    /// <summary>The same score for a class template alone.</summary>
    public static double Score(ClassTemplate t) => Score(
        t.ClassName,
        t.Shield + t.Armour + t.Hull,
        t.Accel, t.Turn, t.VMax, t.Hold, t.TemplateSockets, t.Grid,
        t.DetectionFactor, t.Berths);

    /// <summary>
    /// The class's own tier picks the reference row, although Score(HullSpec) divides detection by
    /// the spec's tier row. The weights sum to 1.15, so a hull matching the reference everywhere,
    /// with detFactor 1 and berths equal to BerthReference, scores 1.15 plus the class Special.
    /// </summary>
    private static double Score(
        string cls, double durability, double accel, double turn, double vmax,
        double hold, string sockets, double grid, double detFactor, int berths)
    {
        // An unknown class name throws KeyNotFoundException from the indexer.
        var klass = D.Classes[cls];
        var tr = D.Tiers[klass.Tier];
        double seu = 0;
        foreach (var (kind, size) in ParseSockets(sockets))
            seu += Seu(size) * SeuWeight(kind);
        // The cube root of the product is a geometric mean, so halving accel alone multiplies caps
        // by cbrt(0.5), about 0.79.
        var caps = Math.Cbrt(accel * turn * vmax) / Math.Cbrt(tr.Accel * tr.Turn * tr.VMax);
        return 0.3 * durability / tr.Durability + 0.2 * caps + 0.15 * hold / tr.Hold
            + 0.25 * seu / tr.Seu + 0.05 * grid / tr.Grid
            + 0.05 * detFactor + 0.15 * berths / D.BerthReference
            + klass.Special;
    }

    /// <summary>
    /// Uses the same token form as BibleSockets but yields the kind letter unchecked. Sizes parse
    /// into ModuleSize ignoring case, so "B1L" yields ('B', L) once, and an unknown size throws
    /// from Enum.Parse.
    /// </summary>
    public static IEnumerable<(char Kind, ModuleSize Size)> ParseSockets(string sockets)
    {
        foreach (var tok in sockets.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = 1; while (i < tok.Length && char.IsAsciiDigit(tok[i])) i++;
            var n = int.Parse(tok[1..i], System.Globalization.CultureInfo.InvariantCulture);
            var size = Enum.Parse<ModuleSize>(tok[i..], ignoreCase: true);
            for (int k = 0; k < n; k++) yield return (tok[0], size);
        }
    }

    /// <summary>The budget of one class's template: its authored score plus its
    /// outfit socket term, over its class K.</summary>
    public static double TemplateBudget(string cls)
    {
        // Reads the class-level Sockets string, not TemplateSockets, and only 'O' tokens
        // contribute. For example, "O2S" with a tier Seu of 10 adds 0.25 * (2 * 1 * 0.5) / 10 =
        // 0.025 to the authored score before the division by class K, which defaults to 1.
        var t = D.Classes[cls];
        double seu = 0;
        foreach (var (kind, size) in ParseSockets(t.Sockets))
            if (kind == 'O') seu += Seu(size) * SeuWeight('O');
        return (t.AuthoredScore + 0.25 * seu / D.Tiers[t.Tier].Seu)
            / D.ClassK.GetValueOrDefault(cls, 1.0);
    }

    /// <summary>Bays weigh double, outfits half, every other socket once.</summary>
    public static double SeuWeight(char kind) => kind switch { 'B' => 2.0, 'O' => 0.5, _ => 1.0 };

    /// <summary>
    /// Any size beyond XL counts 36. With SeuWeight, a "B1L" socket contributes 6 * 2.0 = 12.
    /// </summary>
    public static double Seu(ModuleSize size) => size switch
    {
        ModuleSize.S => 1,
        ModuleSize.M => 2.5,
        ModuleSize.L => 6,
        ModuleSize.XL => 15,
        _ => 36,
    };

    /// <summary>
    /// Turn combines the authored figure, the role band and a tier factor. Speed is clamped to the
    /// band range scaled by 270, and thrust is multiplied by speed / rawSpeed, so a clamped hull
    /// loses acceleration in the same proportion.
    /// </summary>
    private static HullDef Build(HullSpec s, HullTraits traits)
    {
        var classTraits = traits.Of(s.ClassName);
        // The tier indexes TurnRamp clamped to its seven entries, so tiers above 6 reuse the last
        // one. Classes with the fighter trait get 0.6 of the ramp, which raises TurnTorque = mass
        // * turn / ramp.
        var ramp = TurnRamp[Math.Clamp(s.Tier, 0, TurnRamp.Length - 1)] * (classTraits.Contains("fighter") ? 0.6 : 1.0);
        var role = HullRoles.Of(classTraits);
        var band = HullRoles.For(role);
        var turn = s.Turn * TurnFeel * band.Turn * HullRoles.T6Turn(s.Tier, role);
        var burn = JumpFuel.BurnPerJump(s.Tier);
        var rawSpeed = s.VMax * SpeedFeel * HullRoles.SpeedFactor(s.ClassName, role);
        // For example, a band with MinSpeed 0.5 and MaxSpeed 1 clamps speed to 135..270. A raw 300
        // then becomes 270, and thrust is scaled by 0.9.
        var speed = Math.Clamp(rawSpeed, band.MinSpeed * 270.0, band.MaxSpeed * 270.0);
        // Tier-0 hulls cost nothing, fuel capacity is jumps times the tier's burn per jump,
        // organic hulls regrow, and any standard other than organic or ai maps to Sol.
        return new HullDef(s.Id, s.Name, s.Sockets)
        {
            Factory = s.Factory,
            FittedMass = s.Mass,
            FittedThrust = s.Mass * s.Accel * ThrustFeel * HullRoles.ThrustFactor(s.ClassName, role)
                * (speed / rawSpeed) * HullRoles.T6Thrust(s.Tier, role),
            TurnTorque = s.Mass * turn / ramp,
            MaxTurnDegrees = turn,
            BrakeThrust = s.Tier <= 1 ? 0.37 : 0.4,
            MaxSpeed = speed,
            HoldTonnes = s.Hold,
            GridPu = s.Grid,
            DetectionKm = s.Detection,
            FuelCapacity = s.Jumps * burn,
            FuelPerJump = burn,
            Defenses = new DefenseStats(s.Shield, s.Shield * s.Regen, s.Armour, s.Hull, s.HitRadius)
            {
                RegrowthPerSecond = s.Standard == "organic" ? 0.005 : 0.0,
            },
            Tier = s.Tier,
            Family = s.Family,
            ClassName = s.ClassName,
            Faction = s.Faction,
            Price = s.Tier == 0 ? 0L : (long)Math.Round(s.HullPrice / FittedShare, MidpointRounding.AwayFromZero),
            Model = s.Model,
            Sellers = s.Sellers,
            MinStanding = s.MinStanding,
            NpcOnly = s.NpcOnly,
            Maker = s.Maker,
            Species = s.Species,
            VariantOf = s.VariantOf,
            Equipped = s.Kind == EquippedKind,
            Special = FrameSpecials.Of(s.Id, s.VariantOf),
            Standard = s.Standard switch
            {
                "organic" => SocketStandard.Organic,
                "ai" => SocketStandard.Ai,
                _ => SocketStandard.Sol,
            },
        };
    }

    /// <summary>
    /// Parses the whole file in one pass. Missing strings and numbers read as "" and 0 through Str
    /// and Num, while a missing required property such as "hulls" or "sockets" throws from
    /// GetProperty.
    /// </summary>
    private static Data Load(CatalogFiles files)
    {
        using var stream = files.Open("hulls.json");
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        // Rows keep array order, and Score indexes them by tier, so row i must describe tier i.
        var tiers = root.GetProperty("tierReference").EnumerateArray()
            .Select(t => new TierReference(Num(t, "seu"), Num(t, "dur"), Num(t, "hold"), Num(t, "grid"), Num(t, "det"),
                (int)Num(t, "jumps"), Num(t, "regen"), Num(t, "accel"), Num(t, "turn"), Num(t, "vmax")))
            .ToArray();

        var classes = new Dictionary<string, ClassTemplate>(StringComparer.Ordinal);
        foreach (var c in root.GetProperty("classes").EnumerateObject())
        {
            var t = c.Value.GetProperty("template");
            classes[c.Name] = new ClassTemplate(c.Name, (int)Num(c.Value, "tier"), Str(c.Value, "sockets"),
                Num(c.Value, "detection"), Num(c.Value, "special"),
                Str(t, "id"), Num(t, "mass"), Num(t, "accel"), Num(t, "turn"), Num(t, "vmax"),
                Num(t, "shield"), Num(t, "armour"), Num(t, "hull"), Num(t, "grid"), Num(t, "hold"),
                (int)Num(t, "berths"), (long)Num(t, "hullPrice"), Num(t, "makerM"), Str(t, "sockets"))
            {
                AuthoredScore = Num(c.Value, "templateScore"),
            };
        }

        // Keys must name MarketClass members with exact casing, since this Enum.Parse is
        // case-sensitive and throws otherwise.
        var tierCaps = root.GetProperty("tierCaps").EnumerateObject()
            .ToDictionary(p => Enum.Parse<MarketClass>(p.Name), p => p.Value.GetInt32());
        var papersFee = root.GetProperty("papersFee").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetInt64(), StringComparer.Ordinal);
        var classK = root.GetProperty("classK").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetDouble(), StringComparer.Ordinal);
        var traits = new HullTraits(root.GetProperty("classTraits").EnumerateObject()
            .Select(p => (p.Name, p.Value.EnumerateArray().Select(t => t.GetString()!).ToArray())));
        var notHulls = root.GetProperty("notHulls").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);

        // Each model's emitter map comes from the same socket list, keeping only sockets with a
        // non-empty emitter, and two such sockets with one name make ToDictionary throw. A missing
        // scale defaults to 1.
        var models = root.GetProperty("models").EnumerateArray().Select(m => new ModelSockets(
                Str(m, "model"), Num(m, "length"), Num(m, "width"),
                m.GetProperty("sockets").EnumerateArray()
                    .Select(s => (Str(s, "name"), Str(s, "type"), Num(s, "ahead"), Num(s, "starboard")))
                    .ToArray(),
                m.TryGetProperty("standIn", out var standIn) ? standIn.GetString() : null,
                m.TryGetProperty("scale", out var scale) ? scale.GetDouble() : 1.0,
                m.GetProperty("sockets").EnumerateArray()
                    .Where(s => Str(s, "emitter").Length > 0)
                    .ToDictionary(s => Str(s, "name"), s => Str(s, "emitter"), StringComparer.Ordinal)))
            .ToArray();

        var all = new List<HullSpec>();
        foreach (var h in root.GetProperty("hulls").EnumerateArray())
        {
            // Every accepted module type must parse, or loading fails with a message naming the
            // hull and socket.
            var sockets = h.GetProperty("sockets").EnumerateArray().Select(s => new SocketDef(
                    Str(s, "name"),
                    new Mount(Num(s, "ahead"), Num(s, "starboard")),
                    s.GetProperty("accepts").EnumerateArray().Select(a =>
                            ModuleType.TryParse(a.GetString(), out var type)
                                ? type
                                : throw new InvalidOperationException(
                                    $"hulls.json: {Str(h, "id")} socket {Str(s, "name")} accepts unknown {a.GetString()}"))
                        .ToArray()))
                .ToArray();
            var factory = h.GetProperty("factory").EnumerateArray()
                .Select(e => new LayoutEntry(Str(e, "socket"), Str(e, "module")))
                .ToArray();
            var family = Str(h, "family") switch
            {
                "warship" => HullFamily.Warship,
                "industrial" => HullFamily.Industrial,
                "freight" => HullFamily.Freight,
                "explorer" => HullFamily.Explorer,
                _ => HullFamily.None,
            };
            // A missing or null standard reads as "sol".
            var standard = h.TryGetProperty("standard", out var std) ? std.GetString() ?? "sol" : "sol";
            all.Add(new HullSpec(
                Str(h, "id"), Str(h, "name"), Str(h, "model"), Str(h, "cls"), (int)Num(h, "tier"), family,
                Str(h, "faction"), Str(h, "maker"), Str(h, "species"), Str(h, "origin"),
                Num(h, "makerM"), Num(h, "premium"), Str(h, "kind"), Str(h, "variantOf"),
                Num(h, "mass"), Num(h, "accel"), Num(h, "turn"), Num(h, "vmax"),
                Num(h, "shield"), Num(h, "armour"), Num(h, "hull"), Num(h, "regen"), Num(h, "hitRadius"),
                Num(h, "grid"), Num(h, "hold"), Num(h, "refHold"), Num(h, "holdOwn"), Num(h, "detection"),
                (int)Num(h, "jumps"), (int)Num(h, "berths"), Str(h, "socketsClass"), (long)Num(h, "hullPrice"),
                Str(h, "phase"),
                h.GetProperty("sellers").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                Str(h, "standing"),
                h.TryGetProperty("npcOnly", out var npcOnly) && npcOnly.GetBoolean(),
                sockets, factory,
                h.GetProperty("modelSockets").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                standard)
            {
                Paint = h.TryGetProperty("paint", out var paint) ? paint.GetString() ?? "" : "",
            });
        }

        // Both filters keep file order within their group, which keeps Specs and Defs aligned
        // index by index.
        var specs = all.Where(s => s.Kind != EquippedKind).ToArray();
        var equippedSpecs = all.Where(s => s.Kind == EquippedKind).ToArray();
        var defs = specs.Select(x => Build(x, traits)).ToArray();
        var byId = defs.ToDictionary(d => d.Id, StringComparer.Ordinal);
        // byId holds only plain defs, and ToDictionary throws if two plain specs share an ID. An
        // equipped def takes its standard hull's Special when "core:hull/" + VariantOf names one,
        // and otherwise keeps the Special that Build gave it.
        var equippedDefs = equippedSpecs.Select(s =>
        {
            var def = Build(s, traits);
            return byId.TryGetValue(StandardId(s), out var standardHull)
                ? def with { Special = standardHull.Special }
                : def;
        }).ToArray();

        return new Data(specs, defs, classes, tiers, Num(root, "berthReference"), tierCaps, papersFee,
            classK, notHulls, models, equippedSpecs, equippedDefs, traits);
    }

    /// <summary>
    /// Build indexes this table by tier, clamped to its bounds.
    /// </summary>
    private static readonly double[] TurnRamp = { 0.35, 0.3, 0.45, 0.7, 1.2, 2.0, 2.5 };

    /// <summary>
    /// Registers the "hulls" part with its loader. D, Preload and DefsOf all fetch the loaded
    /// result through it.
    /// </summary>
    private static readonly CatalogPart<Data> Part = new("hulls", s => Load(s.Files));

    /// <summary>
    /// Returns "" when the property is absent or not a JSON string, so callers never see null.
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    /// <summary>
    /// Returns 0 when the property is absent or not a JSON number, so a number written in quotes
    /// also reads as 0.
    /// </summary>
    internal static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : 0.0;
}
