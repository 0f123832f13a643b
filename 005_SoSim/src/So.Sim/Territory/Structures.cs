using System;
using System.Linq;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>
/// The wall, and what is in it: the module bay of a fort, the rules for what may be fitted there, and
/// how fitted modules scale the fort's layers and guns.
/// </summary>
/// <remarks>
/// A fort module is either one of the fort's own bay pieces (an id of the form
/// <c>fort.&lt;size letter&gt;.mod_&lt;kind&gt;</c>, with <c>fort_p.</c> or <c>fort_g.</c> for the protocol and
/// grown looks), a sensor array, or a firewall node taken from the ordinary module catalogue.
/// </remarks>
public static class FortModules
{
    /// <summary>The id of fortress command.</summary>
    public const string CommandId = "leadership.fortress_command";

    /// <summary>The prefix every bay kind's key carries.</summary>
    public const string Prefix = "mod_";

    /// <summary>The hull bought per shield module, as a share added on. The shield is the tank; nothing else holds this up.</summary>
    public const double ShieldPerModule = 0.15;

    /// <summary>The hull bought per armour module, on the layer behind the shield. The second line of defence.</summary>
    public const double ArmourPerModule = 0.10;

    /// <summary>The guns' damage, as a share added on. Takes the share back off when one is taken off.</summary>
    public const double GunPerModule = 0.25;

    /// <summary>The chance, as a share, that one module slot survives an hour of battle.</summary>
    public const double SurviveShare = 0.25;

    /// <summary>The factor command adds to a shield's regeneration while it is not under fire.</summary>
    public const double CommandRegen = 1.1;

    /// <summary>The share of its base regeneration a commanded shield still mends while under fire.</summary>
    public const double SiegeRegenShare = 0.1;

    /// <summary>The share of a raid's loot a fort cuts away.</summary>
    public const double RaidCutShare = 0.5;

    /// <summary>
    /// Whether one module survives an hour of battle. Each slot separately, so a battered battery is
    /// thinner but still a battery.
    /// </summary>
    /// <remarks>
    /// Stateless: three integers in, one bool out. The fort's own handle goes in so two forts in one cell
    /// do not lose the same slots; the clock goes in so a fort under attack does not lose the same slot
    /// every hour. No random stream in the world is advanced.
    /// </remarks>
    /// <param name="fort">The fort's handle, so two forts in one cell do not lose the same slots.</param>
    /// <param name="slot">The slot being decided, which is what makes a battery's losses independent.</param>
    /// <param name="clock">The sector clock, so the same slot is not unlucky every hour.</param>
    public static bool Survives(uint fort, int slot, uint clock)
    {
        // Mixes the handle, slot and clock into one integer. The handle and slot are shifted up by
        // one so that a zero handle or slot 0 still changes the result.
        int x = ((int)fort + 1) * unchecked((int)0x9E3779B1) ^ (slot + 1) * 40503 ^ (int)clock;
        // Shifting through uint is a logical shift, so a negative x does not smear its sign bit
        // into the high bits before the second multiply.
        x = (x ^ (int)((uint)x >> 15)) * unchecked((int)0x85EBCA77);
        // SurviveShare * 100 is 25, so the slot survives for 25 of the 100 possible remainders.
        return (uint)(x ^ (int)((uint)x >> 13)) % 100u < SurviveShare * 100;
    }

    /// <summary>How many module slots a size carries: none, one, two, four, six.</summary>
    public static int Slots(FortSize size) => size switch
    {
        FortSize.Watchpost => 1,
        FortSize.Redoubt => 2,
        FortSize.Bastion => 4,
        FortSize.Citadel => 6,
        _ => 0,
    };

    /// <summary>
    /// The module points the bay can carry: four, seven, ten or fourteen by size, none for an unknown size.
    /// </summary>
    public static int PlatformCap(FortSize size) => size switch
    {
        FortSize.Watchpost => 4,
        FortSize.Redoubt => 7,
        FortSize.Bastion => 10,
        FortSize.Citadel => 14,
        _ => 0,
    };

    /// <summary>Whether a size carries a kind. Docks start at a Bastion; a field module fits a Bastion only, since a Citadel carries its field already.</summary>
    public static bool Allowed(FortSize size, FortModuleKind kind) => kind switch
    {
        FortModuleKind.Dock => size >= FortSize.Bastion,
        FortModuleKind.Field => size == FortSize.Bastion,
        FortModuleKind.None => false,
        _ => true,
    };

    /// <summary>Whether a kind may name more than one piece. Shields, armour, guns and firewall nodes do; the rest do not.</summary>
    public static bool Stacks(FortModuleKind kind) => kind is FortModuleKind.Shield or FortModuleKind.Armour or
        FortModuleKind.Gun or FortModuleKind.Core;

    /// <summary>The id suffix of a bay kind, or the empty string for a kind with no bay piece.</summary>
    private static string Key(FortModuleKind kind) => kind switch
    {
        FortModuleKind.Gun => "mod_gun",
        FortModuleKind.Shield => "mod_shield",
        FortModuleKind.Armour => "mod_armour",
        FortModuleKind.Dock => "mod_dock",
        FortModuleKind.Field => "mod_field",
        FortModuleKind.Sensor => "mod_sensor",
        FortModuleKind.Depot => "mod_depot",
        _ => "",
    };

    /// <summary>The id the registry will hold the piece under. <paramref name="look"/> picks the prefix.</summary>
    /// <remarks>
    /// A grown piece is under the <c>fort_g.</c> prefix and a protocol piece under <c>fort_p.</c>;
    /// a standard piece keeps the bare <c>fort.</c>.
    /// </remarks>
    public static string Id(FortSize size, FortModuleKind kind, FortLook look = FortLook.Standard)
        => $"{look switch { FortLook.Protocol => "fort_p.", FortLook.Grown => "fort_g.", _ => "fort." }}{StarForts.Def(size).Letter}.{Key(kind)}";

    /// <summary>Whether an item id is one of the bay pieces of a fort, and if so its size, look and kind.</summary>
    public static bool TryModule(string item, out FortSize size, out FortLook look, out FortModuleKind kind)
    {
        // The outs are set first, so every false return leaves None, Standard and None.
        size = FortSize.None;
        look = FortLook.Standard;
        kind = FortModuleKind.None;
        if (!StarForts.IsPart(item))
            return false;
        // A bay piece has exactly three dot-separated parts, and the middle one must be a single
        // letter. For example, prefix, letter, mod_gun.
        string[] parts = item.Split('.');
        if (parts.Length != 3 || parts[1].Length != 1)
            return false;
        // An unknown size letter refuses the id rather than guessing a size.
        FortSizeDef? p = StarForts.Sizes.FirstOrDefault(s => s.Letter == parts[1][0]);
        if (p is null)
            return false;
        kind = parts[2] switch
        {
            "mod_gun" => FortModuleKind.Gun,
            "mod_shield" => FortModuleKind.Shield,
            "mod_armour" => FortModuleKind.Armour,
            "mod_dock" => FortModuleKind.Dock,
            "mod_field" => FortModuleKind.Field,
            "mod_sensor" => FortModuleKind.Sensor,
            "mod_depot" => FortModuleKind.Depot,
            _ => FortModuleKind.None,
        };
        // Other fort parts, such as function pieces, end up here as None and are refused.
        if (kind == FortModuleKind.None)
            return false;
        size = p.Size;
        // Any prefix other than fort_g or fort_p reads as Standard. IsPart has already accepted it
        // as a fort part.
        look = parts[0] switch { "fort_g" => FortLook.Grown, "fort_p" => FortLook.Protocol, _ => FortLook.Standard };
        return true;
    }

    /// <summary>Whether a module is one of the sensor-array pieces (XL or XXL).</summary>
    public static bool IsSensorArray(string item) => item is "core:module/sensor_array_xl" or "core:module/sensor_array_xxl";

    /// <summary>Whether a module is a catalogued firewall node, the Core bay kind.</summary>
    public static bool IsFirewallNode(string item)
        => item.StartsWith("core:module/", System.StringComparison.Ordinal)
        && Modules.Find(item) is { FirewallPoints: > 0 };

    /// <summary>
    /// The bay kind a module belongs to: a sensor array, a firewall node, or a fort bay piece, in that order.
    /// <see cref="FortModuleKind.None"/> for anything else.
    /// </summary>
    public static FortModuleKind KindOf(string item)
        => IsSensorArray(item)
            ? FortModuleKind.Sensor
            : IsFirewallNode(item)
                ? FortModuleKind.Core
                : TryModule(item, out _, out _, out FortModuleKind kind) ? kind : FortModuleKind.None;

    /// <summary>
    /// The Core Points the firewall nodes among <paramref name="modules"/> add up to.
    /// </summary>
    public static double CorePoints(System.Collections.Generic.IEnumerable<string> modules)
    {
        var points = new System.Collections.Generic.List<double>();
        foreach (string m in modules)
        {
            // IsFirewallNode has already found the definition, so the Find below is not null.
            if (IsFirewallNode(m))
                points.Add(Modules.Find(m)!.FirewallPoints);
        }

        // Summing is left to Hacking.CorePoints. An empty list is passed on as it is.
        return Survey.Hacking.CorePoints(points);
    }

    /// <summary>
    /// Whether the fitted modules hold at least one of a kind, as <see cref="KindOf"/> names it.
    /// </summary>
    public static bool Has(System.Collections.Generic.IEnumerable<string> modules, FortModuleKind kind)
        => modules.Any(m => KindOf(m) == kind);

    /// <summary>
    /// How many of a kind are fitted.
    /// </summary>
    private static int Count(System.Collections.Generic.IEnumerable<string> modules, FortModuleKind kind)
        => modules.Count(m => KindOf(m) == kind);

    /// <summary>
    /// Why a part cannot be fitted to a fort, or <see cref="FortPartRefusal.None"/> when it can. <paramref name="adapter"/>
    /// is whether an adapter is at hand for the combinations that need one; without it such a combination
    /// is refused.
    /// </summary>
    /// <remarks>
    /// A sensor array fits any fort that is not grown. A firewall node on a grown fort must be organic, and an
    /// organic node on any other fort needs an adapter. A bay piece must match the fort's size and be allowed
    /// there; a grown fort takes grown pieces only, and a grown piece on any other fort needs an adapter.
    /// </remarks>
    public static FortPartRefusal Check(FortSize size, FortLook look, string item, bool adapter, out bool adapted)
    {
        adapted = false;
        // Sensor arrays are tested before firewall nodes, the same order KindOf uses, so an id
        // that is both is judged as a sensor array.
        if (IsSensorArray(item))
            return look != FortLook.Grown ? FortPartRefusal.None : FortPartRefusal.WrongPeople;
        if (IsFirewallNode(item))
        {
            bool organic = Modules.Find(item)!.Standard == SocketStandard.Organic;
            if (look == FortLook.Grown && !organic)
                return FortPartRefusal.WrongPeople;
            // Only an organic node on a fort that is not grown counts as adapted. The flag stays
            // true even when the answer is NeedsAdapter.
            adapted = look != FortLook.Grown && organic;
            return !adapted || adapter ? FortPartRefusal.None : FortPartRefusal.NeedsAdapter;
        }

        if (!TryModule(item, out var pieceSize, out var pieceLook, out _))
            return FortPartRefusal.NotAPart;
        // The sensor and node cases have already returned, so KindOf here names the bay kind. A
        // size mismatch and a kind not allowed at that size are both reported as WrongSize.
        if (pieceSize != size || !Allowed(size, KindOf(item)))
            return FortPartRefusal.WrongSize;
        if (look == FortLook.Grown && pieceLook != FortLook.Grown)
            return FortPartRefusal.WrongPeople;
        adapted = look != FortLook.Grown && pieceLook == FortLook.Grown;
        return !adapted || adapter ? FortPartRefusal.None : FortPartRefusal.NeedsAdapter;
    }

    /// <summary>
    /// The share a layer's hull is scaled by: the shield layer by its shields, the layer behind it
    /// (or the only one) by its armour, any other layer not at all.
    /// </summary>
    private static double HpFactor(int layer, int layers, System.Collections.Generic.IReadOnlyCollection<string> modules)
    {
        // Only a fort with two or more layers has a shield layer, and it is layer 0. Three shields
        // give 1 + 0.15 * 3 = 1.45.
        if (layer == 0 && layers > 1)
            return 1 + ShieldPerModule * Count(modules, FortModuleKind.Shield);
        // With one layer, Math.Min(1, 0) is 0, so the only layer is the armour layer. With three
        // or more layers, layer 2 and beyond stay at 1.
        if (layer != Math.Min(1, layers - 1))
            return 1;
        return 1 + ArmourPerModule * Count(modules, FortModuleKind.Armour);
    }

    private static double GunFactor(System.Collections.Generic.IReadOnlyCollection<string> modules)
        => 1 + GunPerModule * Count(modules, FortModuleKind.Gun);

    /// <summary>
    /// The layers as they read once fitting is counted: each hull scaled by its shields and armour,
    /// the last layer's damage by the guns. A dead layer stays dead, with no hull to speak of.
    /// </summary>
    public static DefenceUnit[] Refit(DefenceUnit[] layers, System.Collections.Generic.IReadOnlyCollection<string> before,
        System.Collections.Generic.IReadOnlyCollection<string> after)
    {
        // Works on a copy, so the caller's array is never changed.
        var units = layers.ToArray();
        for (int i = 0; i < units.Length; i++)
        {
            DefenceUnit unit = units[i];
            // Dividing by the old factor strips the old fitting before the new one is applied. For
            // example, 1150 with one shield fitted, going to two shields: 1150 * 1.30 / 1.15 =
            // 1300.
            double max = unit.MaxHp * HpFactor(i, units.Length, after) / HpFactor(i, units.Length, before);
            // A living layer gains only as much hull as its maximum grew, and is clamped when the
            // maximum shrank. For example, 500 of 1000 with the maximum rising to 1300 keeps 800.
            // 950 of 1000 with the maximum falling to 870 keeps 870.
            double kept = !unit.Alive ? 0 : Math.Min(max, unit.Hp + Math.Max(0, max - unit.MaxHp));
            // Only the last layer carries the guns, so only its damage is rescaled. The other
            // layers keep their Dps as it was.
            units[i] = unit with { MaxHp = max, Hp = kept,
                Dps = i == units.Length - 1 ? unit.Dps * GunFactor(after) / GunFactor(before) : unit.Dps };
        }

        return units;
    }

    /// <summary>
    /// The function a fort part adds, read from the item id alone. <see cref="FortFunction.None"/> on
    /// ordinary hull, or on an id that is not a fort part at all.
    /// </summary>
    public static FortFunction FunctionOf(string item) => StarForts.IsPart(item)
        ? item.EndsWith(".function_refinery", System.StringComparison.Ordinal) ? FortFunction.Refinery
            : item.EndsWith(".function_depot", System.StringComparison.Ordinal) ? FortFunction.Depot
            : item.EndsWith(".function_rail", System.StringComparison.Ordinal) ? FortFunction.Rail
            : FortFunction.None
        : FortFunction.None;

    /// <summary>The grade a fort's refinery runs at: one below a Bastion, two from a Bastion up. Derived from the size, never stored.</summary>
    public static int RefineryGrade(FortSize size) => size < FortSize.Bastion ? 1 : 2;

    /// <summary>
    /// Whether a fort has a depot, either as its function or as a fitted depot module.
    /// </summary>
    public static bool HasDepot(StarFort f)
        => FunctionOf(f.Function) == FortFunction.Depot || Has(f.Modules, FortModuleKind.Depot);

    /// <summary>The field a wall carries, or none. A Citadel carries one always; another size only with a field module fitted.</summary>
    /// <remarks>
    /// The field matches the fort's look, and falls back to the standard interdiction field when the
    /// look's own is not in the catalogue.
    /// </remarks>
    public static ModuleDef? Field(StarFort f)
    {
        // A Citadel carries a field whatever is fitted. A field module is the only other way to
        // get one.
        if (f.Size != FortSize.Citadel && !Has(f.Modules, FortModuleKind.Field))
            return null;

        string id = f.Look switch
        {
            FortLook.Protocol => "core:module/protocol_interdiction_field_l",
            FortLook.Grown => "core:module/snare_bloom_l",
            _ => "core:module/interdiction_field_l",
        };

        // Can still return null if the standard field is missing from the catalogue as well.
        return Modules.Find(id) ?? Modules.Find("core:module/interdiction_field_l");
    }

    /// <summary>The order a structure's guns take its attackers.</summary>
    /// <remarks>
    /// <paramref name="ships"/> come back as they are for fewer than two ships or for the first-come order.
    /// Otherwise they are sorted by size class, or by what is left of their shield, armour and hull, with
    /// the ship id breaking ties.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<ShipId> Ordered(SectorWorld world,
        System.Collections.Generic.IReadOnlyList<ShipId> ships, FortTarget target)
        => ships.Count < 2 || target == FortTarget.First ? ships
            : target switch
            {
                FortTarget.Largest => ships.OrderByDescending(s => Survey.Cloaking.SizeClass(world.GetFit(s).Hull))
                    .ThenBy(s => s.Value).ToArray(),
                FortTarget.Smallest => ships.OrderBy(s => Survey.Cloaking.SizeClass(world.GetFit(s).Hull))
                    .ThenBy(s => s.Value).ToArray(),
                // Weakest, and any other order: the weakest ship first.
                _ => ships.OrderBy(id =>
                {
                    // Ranks by everything a ship has left. Ties fall to the ship id, so the order
                    // is the same on every call.
                    Combat.Defenses d = world.GetDefenses(id);
                    return d.Shield + d.Armour + d.Hull;
                }).ThenBy(s => s.Value).ToArray(),
            };

    /// <summary>
    /// What the shield gains back over <paramref name="seconds"/>: its base rate, raised by command when it
    /// is not under fire. Under fire it mends only with command and a living shield, at a tenth of the base
    /// rate; otherwise not at all.
    /// </summary>
    public static double ShieldRegen(double seconds, int commandRank, bool underFire, bool shieldAlive)
    {
        // The base rate is 0.01 per minute. For example, 60 seconds gives 0.01, or 0.011 with
        // command rank 2 or higher.
        double calm = 0.01 * seconds / 60 * (commandRank >= 2 ? CommandRegen : 1);
        // Under fire, command and a living shield give a tenth of the base rate, 0.001 per minute.
        // Without both, the shield gains nothing.
        return !underFire ? calm : commandRank >= 2 && shieldAlive ? 0.01 * seconds / 60 * SiegeRegenShare : 0;
    }
}

/// <summary>A stargate leg as the network sees it: its map jumps and the void cells it crosses.</summary>
public readonly record struct GateLeg(int MapJumps, int VoidJumps)
{
    /// <summary>The surcharge added per void jump, as a share.</summary>
    public const double SurchargePerVoid = 0.02;

    /// <summary>The days added per void jump.</summary>
    public const double DaysPerVoid = 0.5;

    /// <summary>The fee multiplier of the leg: one, plus the surcharge for each void jump.</summary>
    public double Surcharge => 1 + SurchargePerVoid * VoidJumps;

    /// <summary>The surcharge, read on a whole number: percent.</summary>
    public int SurchargePercent => (int)Math.Round(2.0 * VoidJumps);

    /// <summary>The extra seconds the void jumps of the leg cost.</summary>
    public double ExtraSeconds => DaysPerVoid * VoidJumps * 86400;

    /// <summary>
    /// The leg between two cells, or none when the galaxy has no plan or either cell is not in it.
    /// </summary>
    public static GateLeg? Of(Galaxy g, uint a, uint b)
    {
        GalaxyPlan? plan = g.Plan;
        // Both cells are checked against the plan while they are still unsigned, before the cast
        // to int.
        return plan is null || a >= plan.Count || b >= plan.Count ? null : Measure(plan, (int)a, (int)b);
    }

    /// <summary>The leg between two cells of a plan.</summary>
    public static GateLeg Measure(GalaxyPlan plan, int a, int b)
    {
        // Both coordinates are converted to double before subtracting, so the difference is taken
        // in double.
        double dx = (double)plan.X[a] - plan.X[b], dy = (double)plan.Y[a] - plan.Y[b];
        // The distance is counted in jump lengths. A jump length below 1 is raised to 1, which
        // also guards against dividing by zero. For example, dx 30 and dy 40 give 50. With a jump
        // length of 20 that is 2.5, which Math.Round takes to the even 2.
        return new((int)Math.Round(Math.Sqrt(dx * dx + dy * dy) / Math.Max(1, plan.JumpLength)),
            plan.VoidCells(a, b));
    }
}

/// <summary>Work still asked for at an assembly: X of Y of an item. Quantity is what is still owed.</summary>
public sealed record GateLine(string Item, int Tier, double Quantity)
{
    /// <summary>The line's name: the item, or its tier's name when it has a tier.</summary>
    public string Name => Tier <= 0 ? Item : TierLines.Name(Tier);
}

/// <summary>
/// Who has handed what to a wall that is a stargate.
/// </summary>
public sealed record GateContribution(Guid Who, string Item, double Quantity);
