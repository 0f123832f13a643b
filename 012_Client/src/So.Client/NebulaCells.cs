using System.Runtime.CompilerServices;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// A nebula's own coverage, measured rather than assumed: the depth field
/// sampled over a grid, its edge the covered cells that border an uncovered
/// one, and a coverage value per cell that says how much gas the cell really
/// holds. Drawing every covered cell at its own coverage lets the sector view
/// tell the truth about the shape without storing every blob.
/// </summary>
internal sealed class NebulaCells
{
    public required Vec2[] Edge { get; init; }

    // Centre and coverage per covered cell.
    public required (Vec2 At, float Cov)[] Gas { get; init; }

    public required double Cell { get; init; }

    private static readonly ConditionalWeakTable<SpaceField, NebulaCells> Cache = new();

    /// <summary>
    /// Built once per field instance and dropped with it.
    /// </summary>
    public static NebulaCells Of(SpaceField f) => Cache.GetValue(f, Build);

    private const int Grid = 30;

    private static NebulaCells Build(SpaceField f)
    {
        var v = f.Variant;
        // Sampling 5% past the shape's bound keeps the outer ring of samples clear of gas. With
        // Bound 1000, span is 1050 and cell is 70 over 31×31 samples.
        double span = v.Shape.Bound * 1.05, cell = 2 * span / Grid;
        var depth = new double[Grid + 1, Grid + 1];
        for (int j = 0; j <= Grid; j++)
            for (int i = 0; i <= Grid; i++)
                depth[i, j] = v.Shape.Depth(new Vec2(-span + i * cell, -span + j * cell));
        var edge = new List<Vec2>();
        var gas = new List<(Vec2, float)>();
        for (int j = 0; j <= Grid; j++)
            for (int i = 0; i <= Grid; i++)
            {
                if (depth[i, j] <= 0) continue;
                var at = f.Centre + new Vec2(-span + i * cell, -span + j * cell);
                // A cell counts as full once its depth reaches the thinnest
                // lobe's shell, capped at a fixed depth.
                double threshold = Math.Min(
                    1800.0,
                    v.Shape.Lobes.Min(l => l.Minor) * 0.35 + 1);
                // Lobes must be non-empty or Min throws. A lobe Minor of 2000 gives threshold 701,
                // so depth 350 gives coverage 0.5.
                gas.Add((at, (float)Math.Clamp(depth[i, j] / threshold, 0.0, 1.0)));
                if (Out(i - 1, j) || Out(i + 1, j) || Out(i, j - 1) || Out(i, j + 1))
                    edge.Add(at);
            }
        return new NebulaCells { Edge = edge.ToArray(), Gas = gas.ToArray(), Cell = cell };
        // Samples past the grid count as uncovered, so covered samples on the border join the
        // edge.
        bool Out(int x, int y) => x < 0 || y < 0 || x > Grid || y > Grid || depth[x, y] <= 0;
    }
}
