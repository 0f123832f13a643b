/*
 * Holds an immutable pair of Up and Down values and names six preset pairs, each with Down below
 * Up.
 */
namespace So.Sim.Fitting;

public readonly record struct EngineSpool(double Up, double Down)
{
    public static readonly EngineSpool Ion = new(0.8, 0.4);
    public static readonly EngineSpool HeavyIon = new(1.2, 0.6);
    public static readonly EngineSpool Plasma = new(0.5, 0.3);
    public static readonly EngineSpool Military = new(0.4, 0.25);
    public static readonly EngineSpool Racing = new(0.25, 0.15);
    public static readonly EngineSpool Capital = new(2.0, 1.0);
}
