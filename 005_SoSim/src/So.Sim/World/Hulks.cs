/*
 * Records describe a hull delivered to a body, and a wreck's ores, systems and optional hulk.
 */
namespace So.Sim.World;

public readonly record struct HulkDelivery(uint Ship, uint Body, string HullId, double Tonnes, uint FromShip = 0)
{
    /// <summary>
    /// A hull id that Find does not resolve is valued at zero.
    /// </summary>
    public long Value => Fitting.Hulls.Find(HullId)?.Price ?? 0;
}

public sealed record WreckContents(uint FromShip, string Hull, int Tier, double[] Ores, IReadOnlyList<string> Systems, Hulk? Hulk)
{
    public double Tonnes => Ores.Sum();
}
