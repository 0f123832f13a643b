using System.Linq;
using So.Sim.World;
namespace So.Sim.Strategy;
/// War economy v1 (13). The line increments, never roles.
public static class WarEconomy
{
    public const int Reach = 2;
    private static readonly double[] ByHops = [1.5, 1.3, 1.15];
    /// <summary>
    /// ByHops needs Reach + 1 entries. Hops below 0 or beyond Reach add no demand.
    /// </summary>
    public static double Demand(int hops) => hops is >= 0 and <= Reach ? ByHops[hops] : 1;

    /// Every system within Reach hops of a front, in ONE BFS.
    public static int[] FrontHops(StrategicMap map, StrategicState state)
        => map.HopsFrom(Enumerable.Range(0, Math.Min(map.Count, state.Systems.Length)).Where(s => state.Systems[s].Front), Reach);

    /// Demand's price step. Ceiling, not round: a tagged price may never under-report.
    public static long Raise(long price, double demand) => demand <= 1 ? price : (long)Math.Ceiling(price * demand - 1e-9);

    /// The front's presence, THIN. A count, not a power figure.
    public static T[] Thin<T>(T[] garrison, double supply)
        => garrison.Length == 0 || supply >= 1 ? garrison
            : garrison[..Math.Clamp((int)Math.Ceiling(garrison.Length * Math.Max(0, supply) - 1e-9), 1, garrison.Length)];
}
