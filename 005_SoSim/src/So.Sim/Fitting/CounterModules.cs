using So.Catalog;
using So.Sim.World;

namespace So.Sim.Fitting;

/// <summary>Counter modules are the equipment answer to a site. They live in catalog.json
/// (counter_module section); each multiplies hazard rows toward 1.0, floored, stacking
/// multiplicatively with each other and with the skills.</summary>
public static class CounterModules
{
    /// <summary>Floor on every hazard dimension: equipment cannot buy absolute immunity.</summary>
    public const double Floor = 0.40;

    private static (string Name, string Item) Label(CounterKind k) => k switch
    {
        CounterKind.RadiationShielding => ("Radiation Shielding", "radiation_shielding"),
        CounterKind.FieldHardening => ("Field Hardening", "field_hardening"),
        CounterKind.InertialCompensator => ("Inertial Compensator", "inertial_compensator"),
        CounterKind.SensorFilter => ("Sensor Filter", "sensor_filter"),
        CounterKind.StormBaffle => ("Storm Baffle", "storm_baffle"),
        CounterKind.HeatSink => ("Heat Sink", "heat_sink"),
        CounterKind.ArmourCoating => ("Armour Coating", "armour_coating"),
        _ => ("Jump Stabilizer", "jump_stabilizer"),
    };

    public static IReadOnlyList<ModuleDef> All => Modules.Current.Counters;

    /// <summary>The counter a root module fits: its id starts with "core:module/" + item + "_",
    /// so the kind reads off the id directly (sizes and tiers share a kind); null for everything else.</summary>
    public static CounterKind? KindOf(ModuleDef m)
    {
        // A module without a counter multiplier gets no kind, whatever its id says.
        if (m.Counter is null) return null;
        foreach (var k in System.Enum.GetValues<CounterKind>())
            if (m.RootId.StartsWith("core:module/" + Label(k).Item + "_", System.StringComparison.Ordinal)) return k;
        return null;
    }

    /// <summary>The skills with every fitted counter's multiplier folded in, floored per row.</summary>
    public static HazardResist Combined(HazardResist skills, IEnumerable<ModuleDef> modules)
    {
        static double F(double x) => System.Math.Max(Floor, x);
        var r = skills;
        var any = false;
        foreach (var m in modules)
            if (m.Counter is { } cr) { r = r.Times(cr); any = true; }
        // With no counter fitted the skills come back unfloored, so a skill value below 0.40 stays
        // as it is; the floor applies only once a module contributes.
        if (!any) return r;
        // The floor applies to the full product, not per module: two 0.6 multipliers give 0.36,
        // which is raised to 0.40.
        return r with { Radiation = F(r.Radiation), Push = F(r.Push), Drain = F(r.Drain),
            Shield = F(r.Shield), Dust = F(r.Dust), Heat = F(r.Heat), Tidal = F(r.Tidal), Drag = F(r.Drag),
            Clutter = F(r.Clutter), Misjump = F(r.Misjump), Gravity = F(r.Gravity), BeamEdge = F(r.BeamEdge),
            DiskHeat = F(r.DiskHeat), Corrosion = F(r.Corrosion) };
    }
}
