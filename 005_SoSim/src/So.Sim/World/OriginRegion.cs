using So.Catalog;

namespace So.Sim.World;

/// <summary>
/// One surveyed region: systems numbered from FirstId as one
/// indivisible block, the capital keeping the block's base. The
/// adjacency is read from the lanes at construction, so every
/// consumer reads one graph.
/// </summary>
public sealed class OriginRegion
{
    // Each system's lanes to its neighbours, sorted.
    private readonly List<uint>[] _adjacency;

    // Each system's country band. Zero when unbanded.
    private readonly int[] _bands;

    /// <summary>The claim this frame was surveyed under.</summary>
    public string Origin { get; }

    /// <summary>The claim's holder.</summary>
    public string Holder { get; }

    /// <summary>The first id of the contiguous block; the capital is
    /// this id.</summary>
    public uint FirstId { get; }

    /// <summary>Every system of the region, in id order; [0] is the
    /// capital.</summary>
    public IReadOnlyList<StarSystem> Systems { get; }

    /// <summary>Every lane, undirected — both endpoints in the
    /// region.</summary>
    public IReadOnlyList<JumpLane> Lanes { get; }

    /// <summary>How many systems are in the core; the rest is edge.</summary>
    public int CoreCount { get; }

    /// <summary>Whether id names a system of this region.</summary>
    public bool Contains(uint id)
    {
        // The lower-bound test comes first, so the unsigned subtraction cannot wrap.
        return id >= FirstId && id - FirstId < Systems.Count;
    }

    /// <summary>Whether id names a core system.</summary>
    public bool IsCore(uint id)
    {
        return Contains(id) && id - FirstId < CoreCount;
    }

    /// <summary>The capital's id.</summary>
    public uint CapitalId => FirstId;

    /// <summary>
    /// Takes the adjacency as given. Each list must be indexed by id - FirstId and already sorted.
    /// </summary>
    internal OriginRegion(string origin, string holder, uint firstId,
        IReadOnlyList<StarSystem> systems, IReadOnlyList<JumpLane> lanes,
        int coreCount, int[] bands, List<uint>[] adjacency)
    {
        _bands = bands;
        Origin = origin;
        Holder = holder;
        FirstId = firstId;
        Systems = systems;
        Lanes = lanes;
        CoreCount = coreCount;
        _adjacency = adjacency;
    }

    /// <summary>Without a record, every system is band zero.</summary>
    internal OriginRegion(string origin, string holder, uint firstId,
        IReadOnlyList<StarSystem> systems, IReadOnlyList<JumpLane> lanes,
        int coreCount, int[]? bands = null)
    {
        // Without a record, every system is band zero.
        _bands = bands ?? new int[systems.Count];
        Origin = origin;
        Holder = holder;
        FirstId = firstId;
        Systems = systems;
        Lanes = lanes;
        CoreCount = coreCount;

        // Each lane endpoint must lie in this region. An outside id indexes past the array and
        // throws.
        _adjacency = systems.Select(_ => new List<uint>()).ToArray();
        foreach (var l in lanes)
        {
            _adjacency[l.A - firstId].Add(l.B);
            _adjacency[l.B - firstId].Add(l.A);
        }
        // Sorting makes neighbour order independent of the order the lanes were listed in.
        foreach (var a in _adjacency) a.Sort();
    }

    /// <summary>The system with this id, or null.</summary>
    public StarSystem? Find(uint id)
    {
        return Contains(id) ? Systems[(int)(id - FirstId)] : null;
    }

    /// <summary>The ids one lane from this one, sorted.</summary>
    public IReadOnlyList<uint> Neighbours(uint id)
    {
        // An id inside the region gets its stored list itself. An id outside gets a new empty
        // list.
        return Contains(id)
            ? _adjacency[id - FirstId]
            : new List<uint>();
    }

    /// <summary>The country band this system lies in: zero outside
    /// the region or when unbanded.</summary>
    public int BandOf(uint id)
    {
        return Contains(id) ? _bands[id - FirstId] : 0;
    }

    /// <summary>The system called this name, or null.</summary>
    public StarSystem? Named(string name)
    {
        return Systems.FirstOrDefault(s => s.Name == name);
    }

    /// <summary>
    /// One number for the whole frame: every system and lane,
    /// in order.
    /// </summary>
    public ulong Hash()
    {
        // Holder and bands are not mixed in. Mixing order is part of the value, so reordering
        // these steps changes every hash.
        var h = new Fnv();
        h.S(Origin);
        h.Mix(FirstId);
        h.Mix((ulong)CoreCount);
        foreach (var s in Systems) h.Walk(s);
        foreach (var l in Lanes)
        {
            h.Mix(l.A);
            h.Mix(l.B);
        }
        return h.Value;
    }
}
