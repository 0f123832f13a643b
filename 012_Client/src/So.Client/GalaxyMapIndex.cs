using System.Globalization;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// The systems of one origin region that the player knows, and the jump lanes between them.
/// Co-ordinates are snapshotted so the map never reads world state, and bucketed into a uniform grid,
/// lanes too -- draw, hit-test, search and thumbnail are all queries over buckets. The snapshot is
/// rebuilt when the known set changes.
internal sealed class GalaxyMapIndex
{
    private readonly Dictionary<uint, int> _indexOf;
    private readonly double _cell;
    private readonly int _cols, _rows;
    private readonly int[] _sysStart, _sysItems;
    private readonly int[] _laneStart, _laneItems;
    /// <summary>
    /// Matches compares this count as well as references, so systems added in place to the same set
    /// object are noticed.
    /// </summary>
    private readonly int _knownCount;

    public int Count { get; }
    public uint[] Ids { get; }
    public float[] X { get; }
    public float[] Y { get; }
    public StarClass[] Star { get; }
    public int[] LaneA { get; }
    public int[] LaneB { get; }
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public Galaxy Galaxy { get; }
    public OriginRegion Web { get; }
    public IReadOnlySet<uint> Known { get; }

    /// True when the snapshot still describes the same web and the same discoveries.
    public bool Matches(Galaxy galaxy, OriginRegion web, IReadOnlySet<uint> known)
        => ReferenceEquals(galaxy, Galaxy) && ReferenceEquals(web, Web)
           && ReferenceEquals(known, Known) && known.Count == _knownCount;

    /// <summary>
    /// Positions in the sorted Ids, or -1 for a system outside the snapshot.
    /// </summary>
    public int IndexOf(uint id) => _indexOf.TryGetValue(id, out var i) ? i : -1;

    public GalaxyMapIndex(Galaxy galaxy, OriginRegion web, IReadOnlySet<uint> known, uint extra)
    {
        Galaxy = galaxy; Web = web; Known = known;
        _knownCount = known.Count;
        var ids = new List<uint>(known.Count + 1);
        foreach (var id in known)
            if (galaxy.Exists(id) && ReferenceEquals(galaxy.RegionOf(id), web)) ids.Add(id);
        // extra is included even when unknown, provided it exists and lies in this web.
        if (!known.Contains(extra) && galaxy.Exists(extra) && ReferenceEquals(galaxy.RegionOf(extra), web))
            ids.Add(extra);
        ids.Sort(); // the snapshot never depends on hash iteration order
        Count = ids.Count;
        Ids = [.. ids];
        X = new float[Count]; Y = new float[Count];
        Star = new StarClass[Count];
        _indexOf = new Dictionary<uint, int>(Count);
        double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
        for (int i = 0; i < Count; i++)
        {
            var l = galaxy.Locate(Ids[i])!.Value.MapPosition;
            X[i] = (float)l.X; Y[i] = (float)l.Y; Star[i] = galaxy.StarOf(Ids[i]);
            _indexOf[Ids[i]] = i;
            mnx = Math.Min(mnx, l.X); mxx = Math.Max(mxx, l.X);
            mny = Math.Min(mny, l.Y); mxy = Math.Max(mxy, l.Y);
        }
        // An empty snapshot gets zero bounds instead of the MaxValue and MinValue seeds.
        if (Count == 0) { mnx = mny = mxx = mxy = 0; }
        (MinX, MinY, MaxX, MaxY) = (mnx, mny, mxx, mxy);
        var la = new List<int>(Count * 2);
        var lb = new List<int>(Count * 2);
        double span = 0;
        // Each lane counts once, from its lower id, and only when both ends are in the snapshot.
        for (int i = 0; i < Count; i++)
            foreach (uint b in galaxy.JumpNeighbours(Ids[i]))
                if (b > Ids[i] && _indexOf.TryGetValue(b, out var j))
                {
                    la.Add(i); lb.Add(j);
                    // The longest lane length is kept because the cell size must not fall below
                    // it.
                    span = Math.Max(span, Math.Sqrt(Sq(X[i] - X[j]) + Sq(Y[i] - Y[j])));
                }
        LaneA = la.ToArray(); LaneB = lb.ToArray();
        double area = Math.Max(1, (mxx - mnx) * (mxy - mny));
        // The cell size aims at about 12 systems per cell, is at least the longest lane, and is at
        // least 0.5. Example: 1000 systems over 100x100 ly gives sqrt(120), about 10.95 ly, and a
        // 10x10 grid.
        _cell = Math.Max(Math.Max(Math.Sqrt(area * 12.0 / Math.Max(1, Count)), span), 0.5);
        // The +1 keeps the maximum coordinate inside the last column.
        _cols = (int)((mxx - mnx) / _cell) + 1;
        _rows = (int)((mxy - mny) / _cell) + 1;
        (_sysStart, _sysItems) = Bucket(Count, i => CellOf(X[i], Y[i]));
        (_laneStart, _laneItems) = Bucket(LaneA.Length, k => CellOf(X[LaneA[k]], Y[LaneA[k]]));
    }

    static double Sq(double v) => v * v;

    int CellOf(double x, double y)
        => Math.Clamp((int)((y - MinY) / _cell), 0, _rows - 1) * _cols
           + Math.Clamp((int)((x - MinX) / _cell), 0, _cols - 1);

    (int[] start, int[] items) Bucket(int n, Func<int, int> cellOf)
    {
        // Counting sort into compressed rows: start has one extra slot, so after the prefix sum
        // cell c's items lie from start[c] to start[c+1]. Within a cell, items stay in ascending
        // index order.
        var start = new int[_cols * _rows + 1];
        var cell = new int[n];
        for (int i = 0; i < n; i++) { cell[i] = cellOf(i); start[cell[i] + 1]++; }
        for (int c = 0; c < _cols * _rows; c++) start[c + 1] += start[c];
        var items = new int[n]; var fill = new int[_cols * _rows];
        for (int i = 0; i < n; i++) items[start[cell[i]] + fill[cell[i]]++] = i;
        return (start, items);
    }

    (int x0, int y0, int x1, int y1) CellsOf(double x0, double y0, double x1, double y1, int widen)
    {
        // Floor rather than a cast, so points left of or below the bounds land in negative cells
        // before clamping. If the rectangle misses the grid entirely, the ranges come out empty.
        int cx0 = (int)Math.Floor((x0 - MinX) / _cell) - widen, cx1 = (int)Math.Floor((x1 - MinX) / _cell) + widen;
        int cy0 = (int)Math.Floor((y0 - MinY) / _cell) - widen, cy1 = (int)Math.Floor((y1 - MinY) / _cell) + widen;
        return (Math.Max(cx0, 0), Math.Max(cy0, 0), Math.Min(cx1, _cols - 1), Math.Min(cy1, _rows - 1));
    }

    /// Roughly how many systems the rectangle holds, counted by whole cells.
    public int CountIn(double x0, double y0, double x1, double y1)
    {
        // Whole cells are counted, so systems near the edges can be included while lying outside
        // the rectangle.
        var (cx0, cy0, cx1, cy1) = CellsOf(x0, y0, x1, y1, 0);
        int n = 0;
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cy * _cols + cx;
                n += _sysStart[c + 1] - _sysStart[c];
            }
        return n;
    }

    /// Systems inside the rectangle, filtered exactly.
    public void SystemsIn(double x0, double y0, double x1, double y1, List<int> into)
    {
        into.Clear();
        var (cx0, cy0, cx1, cy1) = CellsOf(x0, y0, x1, y1, 0);
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cy * _cols + cx;
                for (int k = _sysStart[c]; k < _sysStart[c + 1]; k++)
                {
                    int i = _sysItems[k];
                    if (X[i] >= x0 && X[i] <= x1 && Y[i] >= y0 && Y[i] <= y1) into.Add(i);
                }
            }
    }

    /// Lanes worth drawing inside the rectangle. Candidates only; the caller clips.
    public void LanesNear(double x0, double y0, double x1, double y1, List<int> into)
    {
        into.Clear();
        // Lanes are bucketed by their A end only. Because a cell is at least as long as any lane,
        // a lane touching the rectangle has its A end at most one cell outside, hence the widening
        // by 1.
        var (cx0, cy0, cx1, cy1) = CellsOf(x0, y0, x1, y1, 1);
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cy * _cols + cx;
                for (int k = _laneStart[c]; k < _laneStart[c + 1]; k++) into.Add(_laneItems[k]);
            }
    }

    /// The nearest system within `radius` of the given point, or -1.
    public int Nearest(double x, double y, double radius)
    {
        // The cells cover the square around the point; the distance test narrows it to a circle,
        // and only points strictly inside the radius count.
        var (cx0, cy0, cx1, cy1) = CellsOf(x - radius, y - radius, x + radius, y + radius, 0);
        int best = -1; double bestD = radius * radius;
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                int c = cy * _cols + cx;
                for (int k = _sysStart[c]; k < _sysStart[c + 1]; k++)
                {
                    int i = _sysItems[k];
                    double d = Sq(X[i] - x) + Sq(Y[i] - y);
                    if (d < bestD) { bestD = d; best = i; }
                }
            }
        return best;
    }

    /// A bare number is looked up as a system id first; otherwise names match by prefix, ignoring case.
    public List<int> Search(string text, int max, Func<uint, string?> nameOf)
        => Search(text, max, id => nameOf(id) is { } n ? new[] { n } : Array.Empty<string>(), 0);

    (string, int)[]? _names;
    ulong _namesVersion;

    /// Matches every name a system is known by, not only the first one. The sorted name list is cached
    /// and rebuilt when the caller passes a different version.
    public List<int> Search(string text, int max, Func<uint, IEnumerable<string>> namesOf, ulong version)
    {
        // A different version drops the cached names, and they are rebuilt below.
        if (_names is not null && version != _namesVersion) _names = null;
        _namesVersion = version;
        var result = new List<int>();
        text = text.Trim();
        if (text.Length == 0 || max <= 0) return result;
        // NumberStyles.None accepts bare digits only, with no sign or spaces. A matching id is
        // listed before any name match.
        if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint asId))
        {
            int i = IndexOf(asId);
            if (i >= 0) result.Add(i);
        }
        // Names are uppercased with the invariant culture and sorted ordinally, with ties by
        // index. Each system's duplicate names count once.
        _names ??= [.. Enumerable.Range(0, Count)
            .SelectMany(i => namesOf(Ids[i]).Distinct().Select(n => (n.ToUpperInvariant(), i)))
            .OrderBy(x => x.Item1, StringComparer.Ordinal).ThenBy(x => x.i)];
        var needle = text.ToUpperInvariant();
        int lo = 0, hi = _names.Length;
        // Lower bound: the first entry not below the needle. In ordinal order every name with the
        // needle as a prefix follows from there contiguously.
        while (lo < hi) { int m = (lo + hi) / 2; if (string.CompareOrdinal(_names[m].Item1, needle) < 0) lo = m + 1; else hi = m; }
        // A system matched by id or by an earlier name is not added twice.
        for (int k = lo; k < _names.Length && result.Count < max && _names[k].Item1.StartsWith(needle, StringComparison.Ordinal); k++)
            if (!result.Contains(_names[k].Item2)) result.Add(_names[k].Item2);
        return result;
    }

    ushort[]? _thumb;
    (int x, int y) _thumbSize;

    /// Occupancy of a coarse grid across the known systems.
    public ushort[] Thumb(int cols, int rows)
    {
        // Positions never change after construction, so the grid size alone keys the cache.
        if (_thumb is not null && _thumbSize == (cols, rows)) return _thumb;
        var a = new ushort[cols * rows];
        // The 1e-6 floor avoids dividing by zero when all systems share a coordinate.
        double spanX = Math.Max(MaxX - MinX, 1e-6), spanY = Math.Max(MaxY - MinY, 1e-6);
        for (int i = 0; i < Count; i++)
        {
            int cx = Math.Clamp((int)((X[i] - MinX) / spanX * cols), 0, cols - 1);
            // Rows run from MaxY downward, so row 0 holds the largest Y.
            int cy = Math.Clamp((int)((MaxY - Y[i]) / spanY * rows), 0, rows - 1);
            // Counts stop at ushort.MaxValue and never wrap.
            if (a[cy * cols + cx] < ushort.MaxValue) a[cy * cols + cx]++;
        }
        _thumbSize = (cols, rows);
        return _thumb = a;
    }

    /// The distance out to which the nearest `n` systems from a point lie, at least 3.
    public double RadiusFor(double x, double y, int n)
    {
        // With no more than n systems, the answer is half the larger span, at least 3.
        if (Count <= n) return Math.Max(Math.Max(MaxX - MinX, MaxY - MinY) / 2, 3);
        var d = new float[Count];
        for (int i = 0; i < Count; i++) d[i] = (float)Math.Sqrt(Sq(X[i] - x) + Sq(Y[i] - y));
        Array.Sort(d);
        // d[n - 1] is the nth nearest distance, e.g. n = 10 reads d[9].
        return Math.Max(d[n - 1], 3);
    }
}
