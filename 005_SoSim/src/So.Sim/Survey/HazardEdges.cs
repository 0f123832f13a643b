namespace So.Sim.Survey;

/// <summary>
/// Hazard-edge charting's pure mechanics (§18.4.3): the edge rule, the bit masks, and the outline.
/// </summary>
public static class HazardEdges
{
    /// <summary>The hazard-edge charting skill (§18.4.3.1) — Deep Space Exploration sibling of the anomaly charts.</summary>
    public const string HazardChartingId = "survey.hazard_charting";

    /// <summary>The hazard-edge charting skill's rank for the exclusion line (§18.4.3.1).</summary>
    public const int EdgeRank = 1;

    /// <summary>The hazard-edge charting skill's rank for the range/speed lines (§18.4.3.1).</summary>
    public const int ChartRank = 2;

    /// <summary>The hazard-edge charting skill's rank for the timing line (§18.4.3.1).</summary>
    public const int TimingRank = 3;

    /// <summary>
    /// Does the system hold a field of this phenomenon, and so an edge to chart (§18.4.3.2)?
    /// </summary>
    public static bool HasEdge(World.StarSystem system, string phenomenon)
    {
        foreach (var f in system.Fields)
        {
            // This is an ordinal, case-sensitive comparison of phenomenon names.
            if (phenomenon == f.Phenomenon)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One endpoint's bit (§16.5 I5), shared by every S3 mask: 64 indices wide, out-of-range indices give none.</summary>
    public static ulong Bit(int index) => index is < 0 or >= 64 ? 0UL : 1UL << index;

    /// <summary>A mask's set indices for the walk-and-death loop (§16.5 I5) — lowest bit first, so ordering is stable.</summary>
    public static System.Collections.Generic.IEnumerable<int> Indices(ulong mask)
    {
        // Every one of the 64 bits is tested, lowest first, and a zero mask yields nothing. Being
        // an iterator, the work happens only as the caller enumerates.
        for (var i = 0; i < 64; i++)
        {
            if ((mask & (1UL << i)) != 0)
            {
                yield return i;
            }
        }
    }

    /// <summary>
    /// The system's outline for one phenomenon: the union of every field's outline with that
    /// phenomenon, in field order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Vec2> Outline(World.StarSystem system, string phenomenon, int points = 48)
    {
        // Field rings are appended one after another, not merged, so the result is a concatenation
        // of separate rings.
        var outline = new System.Collections.Generic.List<Vec2>();
        foreach (var f in system.Fields)
        {
            if (phenomenon == f.Phenomenon)
            {
                outline.AddRange(Outline(f, points));
            }
        }

        return outline;
    }

    /// <summary>
    /// One field's edge ring, starting from +x: circles trace at their radius; nebulae step inward
    /// from just past the shape's bound to the first inside point, then bisect the edge. A direction
    /// that never meets the shape adds no point.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Vec2> Outline(World.SpaceField f, int points = 48)
    {
        var outline = new System.Collections.Generic.List<Vec2>();
        for (var i = 0; i < points; i++)
        {
            // Angles are evenly spaced counterclockwise from +x. A points value of zero or less
            // gives an empty ring.
            var a = i * 2.0 * System.Math.PI / points;
            var dir = new Vec2(System.Math.Cos(a), System.Math.Sin(a));
            // A field without a variant is a plain circle at its radius.
            if (f.Variant is not { } v)
            {
                outline.Add(f.Centre + dir * f.Radius);
                continue;
            }

            // The march starts 5% beyond the bound so the first sample lies outside, and steps
            // 1/64 of that distance. A feature thinner than one step can be passed over.
            var limit = v.Shape.Bound * 1.05;
            const double Step = 64.0;
            var step = limit / Step;
            var inside = limit;
            while (inside > 0 && v.Shape.Depth(dir * inside) <= 0)
            {
                inside -= step;
            }

            // A direction that never finds positive depth adds no point, so the ring can hold
            // fewer than the requested points.
            if (inside <= 0)
            {
                continue;
            }

            // Here `outside` holds the end with positive depth and `into` the end without.
            // Twenty-four halvings shrink the bracket to step / 2^24.
            var outside = inside;
            var into = inside + step;
            for (var k = 0; k < 24; k++)
            {
                var m = (outside + into) / 2.0;
                if (v.Shape.Depth(dir * m) > 0)
                {
                    outside = m;
                }
                else
                {
                    into = m;
                }
            }

            // The point added always has positive depth, so it lies on or just inside the edge.
            outline.Add(f.Centre + dir * outside);
        }

        return outline;
    }
}
