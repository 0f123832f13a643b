namespace So.Sim.History;

// Hops from a source, counted lazily, one ring at a time; Full runs the
// whole breadth-first search into caller-owned buffers.
public sealed class HopMap(int[][] nb, int from)
{
    /// <summary>
    /// Grows ring by ring until the system is reached, so an unreachable system runs the whole
    /// search before returning -1.
    /// </summary>
    public int Get(int system) { while (true) { if (_hops.TryGetValue(system, out var h)) return h; if (!Grow()) return -1; } }
    /// <summary>
    /// Stops growing once the rings reach the limit, so a far system costs at most that many rings;
    /// -1 when unreachable or past the limit.
    /// </summary>
    public int Within(int system, int limit) { while (_depth < limit && !_hops.ContainsKey(system) && Grow()) { } return _hops.TryGetValue(system, out var h) && h <= limit ? h : -1; }
    bool Grow()
    {
        if (_frontier.Count == 0) return false;
        var next = new List<int>();
        // TryAdd keeps the first, shortest distance, so each system joins a frontier once.
        foreach (var s in _frontier) foreach (var o in _nb[s]) if (_hops.TryAdd(o, _depth + 1)) next.Add(o);
        // The frontier always holds exactly the systems at _depth hops.
        _frontier = next; _depth++;
        return true;
    }

    readonly int[][] _nb = nb;
    List<int> _frontier = [from];
    int _depth = 0;
    readonly Dictionary<int, int> _hops = new() { [from] = 0 };

    /// <summary>
    /// hops and queue need one slot per system; a queue of that size is enough because each system
    /// is queued once. Unreachable systems stay -1, and the hops buffer itself is returned.
    /// </summary>
    public static int[] Full(int[][] nb, int from, int[] hops, int[] queue)
    {
        Array.Fill(hops, -1);
        hops[from] = 0;
        int h = 0, t = 0; queue[t++] = from;
        // h has already moved past the dequeued system, so queue[h - 1] is the one whose
        // neighbours are being read.
        while (h < t) foreach (var o in nb[queue[h++]]) if (hops[o] < 0) { hops[o] = hops[queue[h - 1]] + 1; queue[t++] = o; }
        return hops;
    }
}

// Draws a natural mechanism, a human mechanism and a quirk for each folk.
// No entry is worn more than 30 times, and the draw keeps an entry from
// repeating near a home that already wears it, relaxing those distance
// rules step by step when nothing fits.
internal sealed class LibraryDraw(World.Galaxy galaxy, int[][]? nb = null)
{
    public readonly record struct Result(string Natural, string Human, string Quirk);

    World.Galaxy _galaxy = galaxy;
    int[][]? _nb = nb;
    readonly Dictionary<string, List<int>> _natural = new(StringComparer.Ordinal), _human = new(StringComparer.Ordinal);
    readonly Dictionary<(string, string), List<int>> _pairs = [];
    readonly Dictionary<string, List<int>> _quirks = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _count = new(StringComparer.Ordinal);
    int[]? _scratch, _queue;

    /// <summary>
    /// No homes, or only unreachable ones (-1), count as out of range.
    /// </summary>
    static bool Within(int[] hops, List<int>? homes, int jumps)
    {
        if (homes == null) return false;
        foreach (var h in homes) if (hops[h] >= 0 && hops[h] <= jumps) return true;
        return false;
    }

    // The hop distances from home come from the galaxy's jump map, or from
    // a full breadth-first search over the given neighbour lists.
    public Result Draw(int species, int home, Habitat hab, Biology bio, string sense, Stage peak, bool living, ref SplitMix rng)
    {
        // The scratch buffers are reused, so the next Draw overwrites these hops.
        var hops = _nb == null ? _galaxy.JumpHops((uint)home) : HopMap.Full(_nb, home, _scratch ??= new int[_nb.Length], _queue ??= new int[_nb.Length]);
        var fit = new CultureLibrary.Fit(hab, bio, sense, peak);
        // All three values are taken on every call, whichever fallback runs, so each folk advances
        // the stream by exactly three.
        var a = rng.Next(); var b = rng.Next(); var c = rng.Next();
        // Level 0 also keeps 60 jumps from other wearers; level 1 keeps only the cap.
        var nat  = Pick(CultureLibrary.NaturalMechanisms, fit, a, level => e => _count.GetValueOrDefault(e.Id) < 30
                                                                               && (level >= 1 || !Within(hops, _natural.GetValueOrDefault(e.Id), 60)));
        // For living folk the same natural and human pair stays 200 jumps apart until level 2.
        var hum  = Pick(CultureLibrary.HumanMechanisms,   fit, b, level => e => _count.GetValueOrDefault(e.Id) < 30
                                                                               && (level >= 1 || !Within(hops, _human.GetValueOrDefault(e.Id), 60))
                                                                               && (level >= 2 || !living || !Within(hops, _pairs.GetValueOrDefault((nat.Id, e.Id)), 200)));
        var qrk  = CultureLibrary.Draw(CultureLibrary.Quirks, fit, c, e => _count.GetValueOrDefault(e.Id) < 30 && (!living || !Within(hops, _quirks.GetValueOrDefault(e.Id), 200)))
                   ?? (living && _galaxy.Plan != null ? Farthest(CultureLibrary.Quirks, hops, _quirks) : null)
                   ?? Pick(CultureLibrary.Quirks,   fit, c, level => e => _count.GetValueOrDefault(e.Id) < 30);

        Add(_natural, nat.Id, home); Add(_human, hum.Id, home);
        // Only living folk are recorded for pairs and quirks, so the 200-jump rules see only
        // living homes.
        if (living) { if (!_pairs.TryGetValue((nat.Id, hum.Id), out var ps)) _pairs[(nat.Id, hum.Id)] = ps = []; ps.Add(home); Add(_quirks, qrk.Id, home); }
        // Wear counts grow for every folk, living or not.
        foreach (var id in new[] { nat.Id, hum.Id, qrk.Id }) _count[id] = _count.GetValueOrDefault(id) + 1;
        return new(nat.Id, hum.Id, qrk.Id);
    }

    // The entry under the cap whose nearest wearer is farthest from this
    // home (never worn counts as farthest), ties to the lower id by
    // Ordinal; null when every entry is at the cap.
    LibraryEntry? Farthest(IReadOnlyList<LibraryEntry> pool, int[] hops, Dictionary<string, List<int>> worn)
    {
        LibraryEntry? b = null;
        int far = -1;
        foreach (var e in pool)
            if (_count.GetValueOrDefault(e.Id) < 30)
            {
                int d = int.MaxValue;
                // With no reachable wearer d stays int.MaxValue, which beats any real distance.
                if (worn.GetValueOrDefault(e.Id) is { } homes) foreach (var h in homes) if (hops[h] >= 0 && hops[h] < d) d = hops[h];
                if (d > far || (d == far && b != null && string.CompareOrdinal(e.Id, b.Id) < 0)) { b = e; far = d; }
            }
        return b;
    }

    static void Add(Dictionary<string, List<int>> map, string id, int home)
    {
        if (!map.TryGetValue(id, out var homes)) map[id] = homes = [];
        homes.Add(home);
    }

    LibraryEntry Pick(IReadOnlyList<LibraryEntry> pool, CultureLibrary.Fit fit, ulong start, Func<int, Func<LibraryEntry, bool>> rules)
    {
        for (int level = 0; level <= 2; level++)
            if (CultureLibrary.Draw(pool, fit, start, rules(level)) is { } e) return e;
        // When no level fits, the least-worn entry wins, ties to the lower id; this throws on an
        // empty pool.
        return pool.OrderBy(e => _count.GetValueOrDefault(e.Id)).ThenBy(e => e.Id, StringComparer.Ordinal).First();
    }
}
