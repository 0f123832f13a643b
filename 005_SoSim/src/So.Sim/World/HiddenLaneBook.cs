using So.Sim.Survey;
using So.Sim.Territory;

namespace So.Sim.World;

/// <summary>The hidden lanes laid over a plan. The dev salt is the one a development
/// build places them with (ASCII "devlanes").</summary>
public sealed class HiddenLaneBook
{
    public const ulong DevSalt = 0x6465766C616E6573;

    /// <summary>A lane shorter than this, in map jumps, is no shortcut worth hiding.</summary>
    private const int MinJumps = 15;

    /// <summary>Draws for a far end before a lane is given up.</summary>
    private const int Tries = 64;

    private const ulong LaneMark = 0x4849_4444_454E_4C4EUL;

    private HiddenLaneBook(IReadOnlyList<HiddenLane> lanes) => Lanes = lanes;

    public IReadOnlyList<HiddenLane> Lanes { get; }

    /// <summary>
    /// Lays up to <paramref name="count"/> lanes over the plan, each a pure function of the
    /// plan, the salt and its place in the book: two linked systems at least
    /// <see cref="MinJumps"/> map jumps apart, the first <paramref name="crossShare"/> of them
    /// (rounded) joining two webs and the rest staying inside one. A lane whose straight line
    /// runs over void is crossing. A lane whose far end cannot be drawn is left out.
    /// </summary>
    public static HiddenLaneBook Place(GalaxyPlan plan, ulong salt, int count, double crossShare)
    {
        var ends = Enumerable.Range(0, plan.Count).Where(i => plan.Degree(i) > 0).ToArray();
        var lanes = new List<HiddenLane>();
        if (ends.Length < 2) return new HiddenLaneBook(lanes);
        int crossing = (int)Math.Round(count * crossShare, MidpointRounding.AwayFromZero);
        for (int k = 0; k < count; k++)
        {
            var rng = new SplitMix(SplitMix.Mix(salt ^ LaneMark, (ulong)k, 0));
            int a = ends[(int)(rng.Next() % (ulong)ends.Length)];
            bool cross = k < crossing;
            for (int t = 0; t < Tries; t++)
            {
                int b = ends[(int)(rng.Next() % (ulong)ends.Length)];
                if ((plan.Web[a] != plan.Web[b]) != cross) continue;
                var leg = GateLeg.Measure(plan, a, b);
                if (leg.MapJumps < MinJumps) continue;
                lanes.Add(new HiddenLane(lanes.Count, (uint)a, (uint)b,
                    ThroatBook.ComponentOf(plan, (uint)a), ThroatBook.ComponentOf(plan, (uint)b),
                    plan.Web[a], plan.Web[b], leg.MapJumps, leg.VoidJumps > 0));
                break;
            }
        }
        return new HiddenLaneBook(lanes);
    }
}
