namespace So.Client;

/// <summary>
/// Which screen regions a name label has taken, so a new label can refuse to stand where one
/// already stands instead of lying on top of it. The galaxy map is the first user, naming a
/// few hundred systems at once: it used to floor its name size at every zoom, so at a glance
/// the names were bigger than the systems they name and only a sliver of each was the system.
/// A bigger display changes none of that, because the map gets more room in which to crowd.
/// </summary>
/// <remarks>
/// Only labels compare against labels. A label that finds every reading of itself taken goes
/// unwritten for the frame rather than drawn through a neighbour.
/// </remarks>
internal sealed class LabelClaims
{
    private readonly HashSet<long> _cells = new();
    private float _cellW = 1f, _cellH = 1f;

    public void Begin(float cellW, float cellH)
    {
        // Claims last one frame, so Begin must run before each frame's labels.
        _cells.Clear();
        // The floor of one keeps the divisions below finite.
        _cellW = MathF.Max(1f, cellW);
        _cellH = MathF.Max(1f, cellH);
    }

    /// <summary>
    /// Claim a label box from its left edge, its vertical middle and its width, the way the
    /// map measures a name. <paramref name="height"/> is what a caller whose text hangs off
    /// that middle passes; left zero where the middle is the box.
    /// </summary>
    public bool Claim(float x, float y, float width, float height = 0)
    {
        var x0 = Cell(x, _cellW);
        // Ceiling minus one keeps a box that ends exactly on a boundary out of the next cell. With
        // cellW 10, x 5 and width 15, the box takes cells 0 and 1. Max covers zero width.
        var x1 = Math.Max(x0, CellEnd(x + width, _cellW));
        var y0 = Cell(y, _cellH);
        var y1 = height > 0 ? Math.Max(y0, CellEnd(y + height, _cellH)) : y0;
        // Every cell is tested before any is added, so a refused label claims nothing.
        for (var cy = y0; cy <= y1; cy++)
        {
            for (var cx = x0; cx <= x1; cx++)
            {
                if (_cells.Contains(Key(cx, cy))) return false;
            }
        }
        for (var cy = y0; cy <= y1; cy++)
        {
            for (var cx = x0; cx <= x1; cx++)
            {
                _cells.Add(Key(cx, cy));
            }
        }
        return true;
    }

    /// <summary>
    /// Floor, not a cast, so -0.5 falls in cell -1 rather than cell 0.
    /// </summary>
    private static long Cell(float v, float size) => (long)Math.Floor(v / size);

    private static long CellEnd(float v, float size) => (long)Math.Ceiling(v / size) - 1;

    private static long Key(long cx, long cy) => cx * 100003L + cy;
}
