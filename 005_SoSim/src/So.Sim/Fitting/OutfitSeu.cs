/*
 * Maps a module size to a fixed number that grows with size.
 */
using So.Sim.Crafting;

namespace So.Sim.Fitting;

public static class OutfitSeu
{
    /// <summary>
    /// Any size other than S, M, L or XL gets 36.0.
    /// </summary>
    public static double Of(ModuleSize size) => size switch
    {
        ModuleSize.S => 1.0, ModuleSize.M => 2.5, ModuleSize.L => 6.0,
        ModuleSize.XL => 15.0, _ => 36.0,
    };
}
