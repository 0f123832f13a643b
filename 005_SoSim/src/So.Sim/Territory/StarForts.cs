using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.Survey;

namespace So.Sim.Territory;

/// <summary>
/// Star forts (brief, section 14): articled infrastructure sized W/R/B/C, variants per part.
/// A fort IS a base whose DefenceUnits are the part stack.  Pure; no IO.
/// </summary>
public static class StarForts
{
    public const string FacilityId = "manufacturing.facility";
    public const string CapitalModulesId = "manufacturing.capital_modules";
    public const string GunneryId = "weapons.fort_gunnery";
    public const string Rack = "kit.construction_drones";
    public const string TenderClass = "tender";

    /// <summary>The technology adapter module; without one a fort assembles base parts only.</summary>
    public const string Adapter = "core:module/technology_adapter_l";

    /// <summary>
    /// TryPart splits on '.' and compares parts[0] against "fort_g" and "fort_p" literally. Each
    /// prefix must therefore be one dot-free word plus a dot, and renaming one means changing
    /// TryPart too.
    /// </summary>
    public const string StandardPrefix = "fort.", PrintedPrefix = "fort_p.", GrownPrefix = "fort_g.";
    /// <summary>
    /// This role order is the order in which Assemble consumes parts.
    /// </summary>
    private static readonly string[] Five = ["frame", "reactor", "shield", "guns", "function"];

    // --- Sizes ----------------------------------------------------------------

    public const double ShieldRegenPerMinute = 0.01;   // 1 % of shield per minute (brief §14.3)
    public const double ShieldQuietSeconds = 300;      // five minutes out of combat
    public const double CrewRepairPerMinute = 0.001;   // 0.1 % of each outer layer
    public const double GrownRegrowPerMinute = 0.001;  // a Grown fort's own reserve closes
    public const double RepairShare = 0.5;
    public const double OwnerRestoreShare = 0.3;
    public const double ConquerorRestoreShare = 0.4;
    public const double WreckSalvageShare = 0.35;
    public const double SiteSalvageShare = 0.6;
    public const double SalvagePieceTonnes = 1500;

    /// <summary>Default dark threshold (brief §12.2 gate): 30 days without a visit.</summary>
    public const double DarkAfterSeconds = 2592000;

    /// <summary>What each builder beyond the first adds to the assembly speed.</summary>
    public const double CrewStep = 0.6;

    /// <summary>The number of holdfast bands a fort cap distinguishes.</summary>
    public const int HoldfastBands = 2;

    /// <summary>
    /// Def reads this array at (int)size − 1, so entries must stay in enum order from Watchpost to
    /// Citadel.
    /// </summary>
    public static readonly FortSizeDef[] Sizes =
    [
        new(FortSize.Watchpost, "Watchpost", 'w', 2, 2e6, 15e3, 4_500_000, 60e3, 12 * 3600, 3 * 3600, Five,
            [(ModuleSize.S, 2), (ModuleSize.S, 2)], 1, "", 0, true),
        new(FortSize.Redoubt, "Redoubt", 'r', 3, 6e6, 25e3, 28_000_000, 375e3, 4 * 86_400, 16 * 3600,
            [.. Five, "armour", "spine"],
            [(ModuleSize.M, 2), (ModuleSize.S, 2), (ModuleSize.S, 4)], 1, "", 0, true),
        new(FortSize.Bastion, "Bastion", 'b', 3, 30e6, 60e3, 140_000_000, 1.9e6, 12 * 86_400, 60 * 3600,
            [.. Five, "armour", "spine", "dock", "mast"],
            [(ModuleSize.M, 4), (ModuleSize.S, 6), (ModuleSize.S, 6)], 1, FacilityId, 5, true),
        new(FortSize.Citadel, "Citadel", 'c', 3, 120e6, 120e3, 560_000_000, 7.5e6, DarkAfterSeconds, 6 * 86_400,
            [.. Five, "armour", "spine", "dock", "mast", "battery", "bulwark", "stopper"],
            [(ModuleSize.L, 4), (ModuleSize.M, 8), (ModuleSize.S, 10), (ModuleSize.S, 8)], 3,
            CapitalModulesId, 1, false),
    ];

    // --- Bills ------------------------------------------------------------

    private static readonly Dictionary<string, IReadOnlyList<(string, double)>> PartBills = new(StringComparer.Ordinal);
    /// <summary>
    /// The bill caches are filled lazily under locks. MaterialBill takes SizeBills, then PartBills,
    /// always in that order.
    /// </summary>
    private static readonly Dictionary<FortSize, IReadOnlyList<(string, double)>> SizeBills = [];
    private static readonly HashSet<string> TierOneMaterials = new(StringComparer.Ordinal)
        { "mat.titanium_bar", "mat.tungsten_rod", "mat.magnet_alloy", "mat.battery_lithium" };

    /// <summary>
    /// Sizes below the first entry map to the Watchpost and sizes above the last to the Citadel, so
    /// Def never throws on range.
    /// </summary>
    public static FortSizeDef Def(FortSize size) => Sizes[Math.Clamp((int)size, 1, Sizes.Length) - 1];
    public static bool Known(FortSize size) => size is >= FortSize.Watchpost and <= FortSize.Citadel;

    // --- Layers and the crew ------------------------------------------------

    /// <summary>A base's fort layers, outermost first (empty for a base with none).</summary>
    public static DefenceUnit[] Layers(IEnumerable<DefenceUnit> units) =>
        units.Where(u => u.Kind == DefenceKind.Fort).ToArray();

    /// <summary>Whether any fort layer still stands.</summary>
    public static bool Stands(IEnumerable<DefenceUnit> units) => units.Any(u => u.Kind == DefenceKind.Fort && u.Alive);

    /// <summary>A layer's name: the outermost is the shield, the innermost the hull.</summary>
    public static string LayerName(int index, int layers) =>
        index == 0 ? "shield" : index == layers - 1 ? "hull" : "armour";

    /// <summary>Guns' sustained damage per second, raised by the crew's gunnery rank.</summary>
    public static double GunDps(FortSize size, int gunnery = 0)
    {
        // A slot with no weapon available adds 0 dps.
        var sum = Def(size).Guns.Sum(s =>
        {
            var gun = PlatformRules.BestWeapon(s.Size);
            return (gun is null ? 0.0 : PlatformRules.ModuleDps(gun)) * s.Count;
        });
        // Gunnery is clamped to 0–3, so three ranks give ×1.15 at most.
        return sum * (1 + GunneryPerRank * Math.Clamp(gunnery, 0, 3));
    }

    /// <summary>What each gunnery rank adds to the guns (brief §14.7): +5 % per rank, up to three ranks.</summary>
    public const double GunneryPerRank = 0.05;

    /// <summary>The layer stack a part stack amounts to; fortification v2 toughens every layer.</summary>
    public static DefenceUnit[] Make(FortSize size, int fortification, int gunnery = 0)
    {
        var def = Def(size);
        // Fortification 2 or more raises every layer's hp by 20 %.
        var hp = def.LayerHp * (fortification >= 2 ? 1.2 : 1);
        var layers = new DefenceUnit[def.Layers];
        // Only the innermost layer carries the guns; Upkeep, GoDark and Wake all read dps from
        // there. Tier stores the size.
        for (var i = 0; i < layers.Length; i++)
            layers[i] = new DefenceUnit(DefenceKind.Fort, hp, hp, i == layers.Length - 1 ? GunDps(size, gunnery) : 0, (byte)size);
        return layers;
    }

    /// <summary>The part of <paramref name="damage"/> a layer soaks: no more than its hp, nor than its
    /// size's damage cap per second over <paramref name="seconds"/>.</summary>
    public static double Take(DefenceUnit layer, double damage, double seconds = 1)
    {
        // Negative seconds cap the soak at 0.
        return Math.Min(layer.Hp, Math.Min(damage, Def((FortSize)layer.Tier).DamageCap * Math.Max(0, seconds)));
    }

    /// <summary>The crew's wage per week; zero when the hull is gone or its guns are silent.</summary>
    public static double Upkeep(IEnumerable<DefenceUnit> units)
    {
        var hull = Layers(units);
        // No wage is paid with no layers, a dead hull, or silent guns (as after GoDark).
        return hull.Length == 0 || !hull[^1].Alive || hull[^1].Dps <= 0 ? 0 : Def((FortSize)hull[^1].Tier).UpkeepPerWeek;
    }

    // --- Layers repair: the shield regens out of combat; the hull holds (brief §14.3) ---

    /// <summary>The regenerative shield recovers <paramref name="share"/> of its max, up to full.</summary>
    public static DefenceUnit[] RegenShield(DefenceUnit[] layers, double share)
    {
        // When nothing changes, the same array instance is returned, not a copy.
        if (layers.Length == 0 || share <= 0 || layers[0].Hp >= layers[0].MaxHp) return layers;
        var next = layers.ToArray();
        next[0] = next[0] with { Hp = Math.Min(next[0].MaxHp, next[0].Hp + next[0].MaxHp * share) };
        return next;
    }

    /// <summary>The crew's trickle: armour and hull close (brief §14.3).</summary>
    public static DefenceUnit[] Repair(DefenceUnit[] layers, double share)
    {
        if (layers.Length == 0 || share <= 0) return layers;
        var next = layers.ToArray();
        // Starts at 1: the shield is left to RegenShield.
        for (var i = 1; i < next.Length; i++) next[i] = next[i] with { Hp = Math.Min(next[i].MaxHp, next[i].Hp + next[i].MaxHp * share) };
        return next;
    }

    /// <summary>The field team closes <paramref name="share"/> of what each layer behind the shield is missing.</summary>
    public static DefenceUnit[] FieldRepair(DefenceUnit[] layers, double share)
    {
        var next = layers.ToArray();
        for (var i = 1; i < next.Length; i++)
            next[i] = next[i] with { Hp = next[i].Hp + (next[i].MaxHp - next[i].Hp) * Math.Clamp(share, 0, 1) };
        return next;
    }

    /// <summary>The missing fraction of the layers behind the shield.</summary>
    public static double Missing(IReadOnlyList<DefenceUnit> layers)
    {
        var max = layers.Skip(1).Sum(u => u.MaxHp);
        // The shield is excluded. For armour at 50/100 and hull at 100/100, 1 − 150/200 = 0.25.
        // With nothing behind the shield, the result is 0.
        return max <= 0 ? 0 : Math.Clamp(1 - layers.Skip(1).Sum(u => u.Hp) / max, 0, 1);
    }

    /// <summary>A partial restoration: every layer regains <paramref name="share"/> of its max, up to full.</summary>
    public static DefenceUnit[] Restore(DefenceUnit[] layers, double share)
    {
        if (layers.Length == 0 || share <= 0) return layers;
        var next = layers.ToArray();
        // Unlike Repair, this includes the shield at index 0.
        for (var i = 0; i < next.Length; i++) next[i] = next[i] with { Hp = Math.Min(next[i].MaxHp, next[i].Hp + next[i].MaxHp * share) };
        return next;
    }

    /// <summary>The gun dps the guns card bills for; zero when the layer is gone or dark.</summary>
    public static double Guns(IEnumerable<DefenceUnit> units) => units.Where(u => u.Kind == DefenceKind.Fort && u.Alive).Sum(u => u.Dps);

    // --- Dark and woken (brief §14.4) --------------------------------------

    /// <summary>A dark fort (brief §14.4): every layer but the hull drops to nothing and the guns fall
    /// silent; also returns the hp the armour layers lost.</summary>
    public static (DefenceUnit[] Layers, double Bled) GoDark(DefenceUnit[] layers)
    {
        var next = layers.ToArray();
        double bled = 0;
        // The hull is skipped, so a single-layer stack only loses its guns.
        for (var i = 0; i < next.Length - 1; i++)
        {
            // For example, shield 40, armour 30 and hull 100 give a bled of 30.
            if (i > 0) bled += next[i].Hp; // armour layers count as bled, the shield does not
            next[i] = next[i] with { Hp = 0 };
        }
        next[^1] = next[^1] with { Dps = 0 }; // the guns no longer answer (brief §14.4)
        return (next, bled);
    }

    /// <summary>Waking rebuilds the first armour layer and restores the guns (brief §14.4, §14.6).</summary>
    public static DefenceUnit[] Wake(DefenceUnit[] layers, double armour, double gunDps)
    {
        var next = layers.ToArray();
        // With only two layers, index 1 is the hull, which is left as it is. The armour is capped
        // at the layer's max.
        if (next.Length > 2) next[1] = next[1] with { Hp = Math.Min(next[1].MaxHp, armour) };
        next[^1] = next[^1] with { Dps = gunDps };
        return next;
    }

    // --- Sizes and fortification (brief §14.1, §14.7) ---------------------

    /// <summary>A <paramref name="skills"/> row still short of this size's prerequisite, or null.</summary>
    public static (string, int)? Missing(FortSize size, SkillSet? skills)
    {
        var def = Def(size);
        // A null skill set reads as rank 0 everywhere.
        if ((skills?.LiveRank("manufacturing.fortification") ?? 0) < def.Fortification)
            return ("manufacturing.fortification", def.Fortification);
        // An empty OtherSkill means the size has no second prerequisite.
        if (def.OtherSkill.Length > 0 && (skills?.LiveRank(def.OtherSkill) ?? 0) < def.OtherRank)
            return (def.OtherSkill, def.OtherRank);
        return null;
    }

    /// <summary>The most fort a holdfast carries (brief §14.1): a minor one a Watchpost, any larger
    /// a Redoubt; a Bastion or Citadel needs a holding.</summary>
    public static FortSize HoldfastCap(ShelterSize site) =>
        site == ShelterSize.Small ? FortSize.Watchpost : FortSize.Redoubt;

    /// <summary>Whether a fort of this size may stand where the site records hold (brief §14.3).</summary>
    public static bool FitsHoldfast(FortSize size, ShelterSize site) => Known(size) && size <= HoldfastCap(site);

    /// <summary>The brief §14.7 material factor: fortification v3 costs 10 % less.</summary>
    public static double MaterialFactor(int fortification) => fortification >= 3 ? 0.9 : 1;

    // --- Looks and ids ------------------------------------------------------

    /// <summary>A part's look: organic origins grow, AI origins print, the rest are standard.</summary>
    public static FortLook LookOf(string origin) => origin switch
    {
        "organic" => FortLook.Grown,
        "ai" => FortLook.Protocol,
        _ => FortLook.Standard,
    };

    /// <summary>A fort's model id, by look and size (brief §14.8).</summary>
    public static string ModelOf(FortSize size, FortLook look) =>
        $"fort_{look.ToString().ToLowerInvariant()}_{Def(size).Name.ToLowerInvariant()}";

    /// <summary>The model for the power that holds it: the Tithers' standard Redoubts and Bastions use
    /// their own station models (brief §14.8), the filed models elsewhere.</summary>
    public static string ModelOf(FortSize size, FortLook look, string power) =>
        power == "the Tithers" && look == FortLook.Standard && size is >= FortSize.Redoubt and <= FortSize.Bastion
            ? $"station_tithers_fort_{Def(size).Name.ToLowerInvariant()}" : ModelOf(size, look);

    private static string Prefix(FortLook look) => look switch
    {
        FortLook.Protocol => PrintedPrefix,
        FortLook.Grown => GrownPrefix,
        _ => StandardPrefix,
    };

    /// <summary>Whether an item is a fort part, base or variant.</summary>
    public static bool IsPart(string item) =>
        item.StartsWith(StandardPrefix, StringComparison.Ordinal) || item.StartsWith(PrintedPrefix, StringComparison.Ordinal)
        || item.StartsWith(GrownPrefix, StringComparison.Ordinal);

    /// <summary>Parse <c>fort.&lt;size&gt;.&lt;role&gt;</c> or a variant prefix.</summary>
    public static bool TryPart(string item, out FortSize size, out FortLook look, out string role)
    {
        size = FortSize.None;
        look = FortLook.Standard;
        role = "";
        if (!IsPart(item)) return false;
        // A part needs exactly three dotted pieces and a one-letter size. For example,
        // "fort.b.function_refinery" reads as a Standard Bastion "function" part.
        var parts = item.Split('.');
        if (parts.Length != 3 || parts[1].Length != 1) return false;
        var def = Sizes.FirstOrDefault(s => s.Letter == parts[1][0]);
        if (def is null) return false;
        // Any "function_" suffix folds to the single "function" role, while PartId always writes
        // "function_refinery".
        role = parts[2].StartsWith("function_", StringComparison.Ordinal) ? "function" : parts[2];
        if (!def.Roles.Contains(role)) return false;
        size = def.Size;
        look = parts[0] == "fort_g" ? FortLook.Grown : parts[0] == "fort_p" ? FortLook.Protocol : FortLook.Standard;
        return true;
    }

    /// <summary>The part item a size and role take, in a look's colours.</summary>
    public static string PartId(FortSize size, string role, FortLook look = FortLook.Standard) =>
        $"{Prefix(look)}{Def(size).Letter}.{(role == "function" ? "function_refinery" : role)}";

    /// <summary>How many parts of a role the build has been delivered.</summary>
    private static int RoleCount(GateBuild b, string role)
    {
        // Counts delivered parts of this role across every size and look, with fractional
        // deliveries rounded.
        var delivered = b.Delivered.Where(kv => TryPart(kv.Key, out _, out _, out var r) && r == role).Sum(kv => kv.Value);
        return (int)Math.Round(delivered);
    }

    /// <summary>The roles a partial stack still leaves open (brief §14.1).</summary>
    public static IEnumerable<string> OpenRoles(GateBuild b, FortSize size) =>
        Def(size).Roles.Where(r => RoleCount(b, r) == 0);

    /// <summary>Register one part towards a fort. Refuses a second part of the same role; reports whether
    /// an adapter took the part in (brief §14.7, §14.10).</summary>
    public static (GateBuild Build, FortPartRefusal Refusal, bool Adapted) Deposit(GateBuild b, FortSize size,
        FortLook look, string item, Guid who, bool adapter)
    {
        // Refusals are checked in this order: not a part, wrong size, wrong look, needs adapter,
        // role taken. Only a Grown part needs an adapter; a printed part enters a Standard stack
        // freely.
        if (!TryPart(item, out var got, out var gotLook, out var role)) return (b, FortPartRefusal.NotAPart, false);
        if (got != size) return (b, FortPartRefusal.WrongSize, false);
        // A grown stack takes grown parts only; any other stack takes a grown part only through an adapter.
        if (look == FortLook.Grown && gotLook != FortLook.Grown) return (b, FortPartRefusal.WrongLook, false);
        var adapted = look != FortLook.Grown && gotLook == FortLook.Grown;
        if (adapted && !adapter) return (b, FortPartRefusal.NeedsAdapter, false);
        if (RoleCount(b, role) > 0) return (b, FortPartRefusal.NoRoom, false);
        return (GateWorks.Record(b, item, 1, who), FortPartRefusal.None, adapted);
    }

    /// <summary>Seconds to assemble: each builder beyond the first adds <see cref="CrewStep"/>, never below the floor.</summary>
    public static double AssemblyTime(double alone, double floor, int builders) =>
        builders >= 1 ? Math.Max(floor, alone / (1 + CrewStep * (builders - 1))) : double.PositiveInfinity;

    /// <summary>Seconds to assemble the whole stack.</summary>
    public static double AssemblyTime(FortSize size, int builders)
    {
        var def = Def(size);
        // No builders gives infinite time. With three builders the divisor is 1 + 0.6 × 2 = 2.2,
        // never going below the floor.
        return AssemblyTime(def.AssemblySeconds, def.AssemblyFloorSeconds, builders);
    }

    /// <summary>Assembling time for any restore work share; a restore of less work finishes sooner.</summary>
    public static double RestoreTime(FortSize size, double share, int builders)
    {
        var def = Def(size);
        // Both the full time and the floor scale by the share, so a 0.3 restore takes 30 % of
        // each.
        return AssemblyTime(def.AssemblySeconds * share, def.AssemblyFloorSeconds * share, builders);
    }

    /// <summary>One assembly step: the stage's seconds accrue from the whole team's work.</summary>
    public static GateBuild Assemble(GateBuild b, FortSize size, int builders, double seconds, double now)
    {
        var def = Def(size);
        // Hits less than 60 s after LastHit do nothing, as does a stack whose stages are all done.
        if (builders < 1 || seconds <= 0 || !double.IsFinite(seconds) || now - b.LastHit < 60 || b.Stage >= def.Roles.Length) return b;
        // Each role is one stage of equal length.
        var stageLength = def.AssemblySeconds / def.Roles.Length;
        // The work scales with the team's speed-up; each finished stage uses up one stocked part,
        // taken in role order (brief §14.1).
        var work = seconds * def.AssemblySeconds / AssemblyTime(size, builders);
        (int Stage, double Seconds) = (b.Stage, b.StageSeconds);
        var stock = b.Stock;
        while (work > 0 && Stage < def.Roles.Length)
        {
            var pick = stock.Where(kv => kv.Value > 0.5).OrderBy(kv => Array.IndexOf(def.Roles, TryPart(kv.Key, out _, out _, out var r) ? r : ""))
                .Select(kv => kv.Key).FirstOrDefault();
            // With nothing stocked, work stops and the leftover seconds are dropped, not banked.
            if (pick is null) break;
            var take = Math.Min(work, stageLength - Seconds);
            Seconds += take;
            work -= take;
            // A partly done stage keeps its seconds; 1e-6 absorbs rounding.
            if (Seconds < stageLength - 1e-6) break;
            stock = new Dictionary<string, double>(stock);
            // Quantities are doubles, so anything at or below 1.5 counts as the last unit.
            if (stock[pick] <= 1.5) stock.Remove(pick);
            else stock[pick] -= 1;
            Stage++;
            Seconds = 0;
        }
        // The same instance is returned when no progress was made.
        return Stage == b.Stage && Seconds == b.StageSeconds ? b : b with { Stage = Stage, StageSeconds = Seconds, Stock = stock };
    }

    /// <summary>Whether the stack's assembly is complete.</summary>
    public static bool Finished(GateBuild b, FortSize size) => b.Stage >= Def(size).Roles.Length;

    /// <summary>Stage progress, fractional within the stage; a restore counts its own share of the work.</summary>
    public static double Done(GateBuild b, FortSize size, double restoreShare,
        IReadOnlyList<GateLine>? restoreLines = null)
    {
        var def = Def(size);
        // For a build with 9 roles at stage 3 and halfway through its stage, (3 + 0.5) / 9 ≈ 0.39.
        // A restore measures StageSeconds against its share of the assembly time instead.
        return restoreShare <= 0
            ? Math.Clamp((b.Stage + b.StageSeconds / (def.AssemblySeconds / def.Roles.Length)) / def.Roles.Length, 0, 1)
            : Math.Clamp(b.StageSeconds / (def.AssemblySeconds * restoreShare), 0, 1);
    }

    /// <summary>The layer hp a site holds with its restoration part way through (brief §14.9): a fifth
    /// of a layer at the start, growing with the work done.</summary>
    public static double SiteMaxHp(FortSize size, double done) =>
        Def(size).LayerHp * (0.2 + ConquerorRestoreShare * Math.Clamp(done, 0, 1));

    // --- Restoration lines --------------------------------------------------

    /// <summary>One share of a size's materials, as lines the colony can host.</summary>
    public static IReadOnlyList<GateLine> RestoreLines(FortSize size, double share, double materialFactor = 1) =>
        [.. MaterialBill(size).Select(l => new GateLine(l.Item, 0, Math.Round(l.Quantity * share * materialFactor, 3))).Where(l => l.Quantity > 0)];

    /// <summary>The credits one share of a size costs.</summary>
    public static long RestoreCredits(FortSize size, double share) => (long)Math.Round(Def(size).Credits * share);

    /// <summary>The share of a restoration a colony has stocked, averaged over its lines.</summary>
    public static double RestoreDelivered(GateBuild b, IReadOnlyList<GateLine> lines) =>
        lines.Count == 0 ? 1 : lines.Average(l => Math.Clamp(b.Delivered.GetValueOrDefault(l.Item) / l.Quantity, 0, 1));

    /// <summary>One assembly step of a restoration: the work done is capped by the materials the
    /// colony has stocked (brief §14.9).</summary>
    public static GateBuild AssembleRestore(GateBuild b, FortSize size, double share, IReadOnlyList<GateLine> lines,
        int builders, double seconds, double now)
    {
        var def = Def(size);
        if (builders < 1 || seconds <= 0 || !double.IsFinite(seconds) || now - b.LastHit < 60) return b;
        var full = def.AssemblySeconds * share;
        // Work never outruns the materials. With half the lines stocked, progress stops at half
        // the share.
        var done = Math.Min(full * RestoreDelivered(b, lines), b.StageSeconds + seconds * full / RestoreTime(size, share, builders));
        // Progress never moves backwards.
        return done > b.StageSeconds ? b with { StageSeconds = done } : b;
    }

    /// <summary>Whether a restoration's work share is done.</summary>
    public static bool RestoreFinished(GateBuild b, FortSize size, double share) =>
        b.StageSeconds >= Def(size).AssemblySeconds * share - 1e-6;

    /// <summary>A part's raw bill: its recipe expanded through any sub-parts down to plain items (brief §14.7).</summary>
    public static IReadOnlyList<(string Item, double Quantity)> PartBill(string item)
    {
        lock (PartBills)
        {
            if (PartBills.TryGetValue(item, out var cached)) return cached;
            var sum = new SortedDictionary<string, double>(StringComparer.Ordinal);
            void Add(string id, double times)
            {
                // A part expands through the first non-recycle recipe with it as the single
                // output. Parts without such a recipe, and plain items, count as leaves.
                if (IsPart(id))
                {
                    var recipe = CraftingCatalog.Default.Recipes.FirstOrDefault(r => !r.Recycle && r.Outputs.Count == 1 && r.Outputs[0].Item == id);
                    if (recipe is not null)
                    {
                        foreach (var (input, amount) in recipe.Inputs) Add(input, times * amount);
                        return;
                    }
                }
                sum[id] = sum.GetValueOrDefault(id) + times;
            }
            Add(item, 1);
            // The cached bill is sorted ordinally, so callers see a stable line order.
            PartBills[item] = sum.Select(kv => (kv.Key, kv.Value)).ToArray();
            return PartBills[item];
        }
    }

    /// <summary>A size's standard materials, every part once.</summary>
    public static IReadOnlyList<(string Item, double Quantity)> MaterialBill(FortSize size)
    {
        lock (SizeBills)
        {
            if (SizeBills.TryGetValue(size, out var cached)) return cached;
            var sum = new SortedDictionary<string, double>(StringComparer.Ordinal);
            foreach (var role in Def(size).Roles)
                foreach (var (item, amount) in PartBill(PartId(size, role, FortLook.Standard)))
                    sum[item] = sum.GetValueOrDefault(item) + amount;
            // Each part's bill is counted once per role, in Standard colours only.
            return SizeBills[size] = sum.Select(kv => (kv.Key, kv.Value)).ToArray();
        }
    }

    /// <summary>A share of a missing stack's materials, raw and tier-one materials only.</summary>
    public static IReadOnlyList<(string Item, double Quantity)> RepairBill(FortSize size, double missing, int fortification) =>
        [.. MaterialBill(size)
            .Where(l => OriginRecipes.R0.Contains(l.Item) || TierOneMaterials.Contains(l.Item))
            .Select(l => (l.Item, Math.Ceiling(l.Quantity * RepairShare * Math.Clamp(missing, 0, 1) * MaterialFactor(fortification) * 10 - 1e-9) / 10))
            .Where(l => l.Item2 > 0)];

    /// <summary>A dead fort's field: the stack's materials, a share recoverable per piece.</summary>
    public static IReadOnlyList<(string Item, double Tonnes, double Value)> WreckField(FortSize size) =>
        GateWorks.SalvageChunks(MaterialBill(size), WreckSalvageShare, SalvagePieceTonnes);

    /// <summary>A site's standing materials: its delivered parts broken down into their raw bills, other
    /// items carried whole; a share recoverable per piece (brief §14.9).</summary>
    public static IReadOnlyList<(string Item, double Tonnes, double Value)> SiteField(GateBuild b)
    {
        var sum = new SortedDictionary<string, double>(StringComparer.Ordinal);
        foreach (var (item, count) in b.Delivered)
        {
            // Items that are not parts count whole, one per delivered unit.
            var bill = IsPart(item) ? PartBill(item) : [(item, 1)];
            foreach (var (component, amount) in bill)
                sum[component] = sum.GetValueOrDefault(component) + amount * count;
        }
        return GateWorks.SalvageChunks(sum.Select(kv => (kv.Key, kv.Value)), SiteSalvageShare, SalvagePieceTonnes);
    }
}
