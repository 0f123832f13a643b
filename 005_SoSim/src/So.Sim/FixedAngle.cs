namespace So.Sim;

/// <summary>
/// Angles the simulation may advance with: a 16-bit turn counter, where a full
/// turn is <c>65536</c> steps. Sines come from a table of 16384 entries, each
/// rounded to twelve decimal places, so the answers are reproducible.
/// </summary>
public static class FixedAngle
{
    /// <summary>One full turn: <c>65536</c> steps.</summary>
    public const int FullTurn = 65536;

    /// <summary><see cref="FullTurn"/> / 2: half a turn.</summary>
    public const int HalfTurn = 32768;

    /// <summary>Bits of a table index.</summary>
    private const int TableBits = 14;

    /// <summary>Entries in the table (<c>2^<see cref="TableBits"/></c>).</summary>
    private const int TableSize = 1 << TableBits;

    /// <summary>Builds the rounded sine table over one full turn.</summary>
    private static double[] BuildTable()
    {
        double[] table = new double[TableSize];
        for (int i = 0; i < TableSize; i++)
        {
            double s = Math.Sin(2 * Math.PI * i / TableSize);
            // Entry 2048 (an eighth of a turn) is sin(π/4) = 0.7071067811865476, stored as
            // 0.707106781187.
            table[i] = Math.Round(s * 1e12) / 1e12;
        }
        return table;
    }

    private static readonly double[] SinTable = BuildTable();

    /// <summary>
    /// Normalizes an angle into <c>[0, 65536)</c>, any range in.
    /// </summary>
    /// <param name="angle">The angle in steps of a turn.</param>
    /// <returns>The normalized angle in steps of a turn.</returns>
    public static int Normalize(int angle) => angle & (FullTurn - 1);

    /// <summary>Sine of an angle, from the fixed table (its period is one full turn).</summary>
    /// <param name="angle">The angle in steps of a turn.</param>
    /// <returns>The sine.</returns>
    public static double Sin(int angle) => SinTable[Normalize(angle) >> 2];

    /// <summary>Cosine of an angle, from the same table.</summary>
    /// <param name="angle">The angle in steps of a turn.</param>
    /// <returns>The cosine.</returns>
    public static double Cos(int angle) => SinTable[Normalize(angle + TableSize) >> 2];

    /// <summary>
    /// Sine of a 32-bit turn position (<c>2^32</c> to a full turn), interpolated
    /// linearly between adjacent table entries.
    /// </summary>
    /// <param name="turn">The 32-bit turn position.</param>
    /// <returns>The sine.</returns>
    public static double SinTurn(uint turn)
    {
        // The top 14 bits pick the entry (2^32 / 2^18 = 16384 entries), and the low 18 bits are
        // the fraction toward the next. For example, 0x40000000 gives index 4096, fraction 0 and
        // sine 1.
        int index = (int)(turn >> 18);
        double fraction = (turn & 0x3FFFF) / 262144.0;
        // + binds tighter than &, so the neighbour of the last entry 16383 wraps to entry 0.
        double a = SinTable[index], b = SinTable[index + 1 & (TableSize - 1)];
        return a + (b - a) * fraction;
    }

    /// <summary>Cosine of a 32-bit turn position (a quarter turn ahead of the sine).</summary>
    /// <param name="turn">The 32-bit turn position.</param>
    /// <returns>The cosine.</returns>
    public static double CosTurn(uint turn) => SinTurn(turn + 0x40000000);

    /// <summary>
    /// Converts degrees into steps, rounded to the nearest step.
    /// </summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The angle in steps of a turn.</returns>
    public static int FromDegrees(double degrees) => Normalize((int)Math.Round(degrees * FullTurn / 360.0));

    /// <summary>
    /// Converts steps into degrees in <c>[0, 360)</c>.
    /// </summary>
    /// <param name="angle">The angle in steps of a turn.</param>
    /// <returns>The angle in degrees.</returns>
    public static double ToDegrees(int angle) => Normalize(angle) * 360.0 / FullTurn;

    /// <summary>
    /// Signed shortest difference <c>to − from</c>, normalized into
    /// <c>[−HalfTurn, HalfTurn)</c>.
    /// </summary>
    /// <param name="from">The origin angle.</param>
    /// <param name="to">The destination angle.</param>
    /// <returns>The signed difference.</returns>
    public static int Delta(int from, int to)
    {
        // From 65000 to 100, Normalize(−64900) is 636, a short turn forward. Exactly half a turn
        // comes out as −32768.
        int diff = Normalize(to - from);
        return diff < HalfTurn ? diff : diff - FullTurn;
    }

    /// <summary>
    /// Fixed-point facing of a vector: the step whose unit direction
    /// <c>(−Sin(h), Cos(h))</c> has the largest dot with
    /// <c>(<paramref name="x"/>, <paramref name="y"/>)</c>, +Y being 0. The
    /// nearest of the 128 coarse faces to <c>atan2</c> is tried with its two
    /// neighbours and then refined step by step. Vectors whose largest component
    /// is not within <c>(1e-150, 1e150)</c> use <see cref="HeadingOfWalk"/>.
    /// </summary>
    /// <param name="x">The X component of the vector.</param>
    /// <param name="y">The Y component of the vector.</param>
    /// <returns>The heading in steps of a turn (0 for a zero vector).</returns>
    public static int HeadingOf(double x, double y)
    {
        double magnitude = Math.Max(Math.Abs(x), Math.Abs(y));
        // The range test is negated so that NaN, which fails every comparison, also goes to the
        // walk. Zero and NaN vectors then come out as 0.
        if (!(magnitude > 1e-150 && magnitude < 1e150))
        {
            return HeadingOfWalk(x, y);
        }
        // The coarse faces are 512 steps apart; the three candidates are tried
        // in ascending order.
        int start = (int)Math.Round(Math.Atan2(-x, y) * (64 / Math.PI));
        // & 127 wraps the faces, so start −64 and start 64 name the same face 32768.
        int b = (start - 1 & 127) << 9, c = (start & 127) << 9, d = (start + 1 & 127) << 9;
        // The three swaps sort the candidates ascending, so with the strict > in Try a tie goes to
        // the lowest step, as in HeadingOfWalk. For example, start 0 gives 65024, 0 and 512, which
        // are tried as 0, 512, 65024.
        if (c < b)
        {
            (b, c) = (c, b);
        }
        if (d < c)
        {
            (c, d) = (d, c);
        }
        if (c < b)
        {
            (b, c) = (c, b);
        }
        int best = 0;
        double bestDot = double.NegativeInfinity;
        Try(b, x, y, ref best, ref bestDot);
        Try(c, x, y, ref best, ref bestDot);
        Try(d, x, y, ref best, ref bestDot);
        return Fine(x, y, best, bestDot);
    }

    /// <summary>
    /// The 512-step scan over all coarse faces, then refined: the fallback for
    /// <see cref="HeadingOf"/>. Ties to the lowest step.
    /// </summary>
    /// <param name="x">The X component of the vector.</param>
    /// <param name="y">The Y component of the vector.</param>
    /// <returns>The heading in steps of a turn.</returns>
    public static int HeadingOfWalk(double x, double y)
    {
        int best = 0;
        double bestDot = double.NegativeInfinity;
        // 128 coarse faces, each 512 steps apart, scanned in ascending order.
        for (int h = 0; h < FullTurn; h += 512)
        {
            Try(h, x, y, ref best, ref bestDot);
        }
        return Fine(x, y, best, bestDot);
    }

    /// <summary>
    /// Scores one face; the strict <c>></c> keeps the earliest face on a tie.
    /// </summary>
    /// <param name="h">The candidate face in steps of a turn.</param>
    /// <param name="x">The X component of the vector.</param>
    /// <param name="y">The Y component of the vector.</param>
    /// <param name="best">The best face so far.</param>
    /// <param name="bestDot">The dot product at the best face.</param>
    private static void Try(int h, double x, double y, ref int best, ref double bestDot)
    {
        double dotp = -x * Sin(h) + y * Cos(h);
        if (dotp > bestDot)
        {
            bestDot = dotp;
            best = h;
        }
    }

    /// <summary>
    /// Refines a face by trying the faces 256, 128, ... 1 steps either side of
    /// the best so far, lower side first.
    /// </summary>
    private static int Fine(double x, double y, int best, double bestDot)
    {
        // The nine halvings from 256 down to 1 can move the result at most 511 steps from the
        // coarse face.
        for (int step = 256; step >= 1; step >>= 1)
        {
            // Normalize keeps the candidates in range when best is near 0 or 65535.
            int down = Normalize(best - step), up = Normalize(best + step);
            // Down goes first, so with the strict > a tie between the two sides keeps the down
            // side.
            Try(down, x, y, ref best, ref bestDot);
            Try(up, x, y, ref best, ref bestDot);
        }
        return best;
    }
}
