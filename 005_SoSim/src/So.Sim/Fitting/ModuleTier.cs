namespace So.Sim.Fitting;

/// <summary>
/// The module tier ladder. A module's tier is its size rung. Tier 0 is the free baseline for
/// S modules. Each rung above feeds the gates in ModuleGates.
/// </summary>
public static class ModuleTier {
    /// <summary>The rung ceiling every module sits within: S0 - M2 - L3 - XL4 - XXL5.</summary>
    public const int Max = 5;

    /// <summary>The size rung's op requirement: S0 - M2 - L3 - XL4 - XXL5.</summary>
    public static int Of(ModuleSize size) => size switch {
        ModuleSize.S => 0,
        ModuleSize.M => Max - 3,
        ModuleSize.L => Max - 2,
        ModuleSize.XL => Max - 1,
        _ => Max
    };

    /// <summary>The tier of this module: the rung of its size.</summary>
    public static int Of(ModuleDef module) => Of(module.Type.Size);
}
