/*
 * Keeps the last 64 ticks of quantized snapshots for lookup by tick and id. A writer takes a
 * reused record from Slot, calls Begin, adds ships and shots, then calls End to sort them and
 * stamp the tick. Readers use Find, which returns only a record stamped with exactly that tick,
 * then TryShip or TryShot.
 */
using System.Linq;

namespace So.Sim.Net;

// One retained quantized snapshot; ships and shots are sorted by id when it ends.
public sealed class SnapshotRecord
{
    public long Tick { get; private set; } = -1;
    private uint[] _shipIds = new uint[32];
    private RemoteFields[] _ships = new RemoteFields[32];
    private uint[] _shotIds = new uint[32];
    private ShotFields[] _shots = new ShotFields[32];

    public bool HasOwn;
    public OwnFields Own;
    public int ShipCount { get; private set; }
    public int ShotCount { get; private set; }

    internal void Begin()
    {
        // Tick returns to -1 so Find cannot match a record while it is refilled; the arrays are
        // kept and only the counts reset.
        Tick = -1;
        HasOwn = false;
        ShipCount = 0;
        ShotCount = 0;
    }
    internal void AddShip(uint id, in RemoteFields q)
    {
        // Full arrays double in size, keeping ids and fields parallel.
        if (ShipCount == _shipIds.Length)
        {
            System.Array.Resize(ref _shipIds, ShipCount * 2);
            System.Array.Resize(ref _ships, ShipCount * 2);
        }
        _shipIds[ShipCount] = id;
        _ships[ShipCount++] = q;
    }
    internal void AddShot(uint id, in ShotFields q)
    {
        if (ShotCount == _shotIds.Length)
        {
            System.Array.Resize(ref _shotIds, ShotCount * 2);
            System.Array.Resize(ref _shots, ShotCount * 2);
        }
        _shotIds[ShotCount] = id;
        _shots[ShotCount++] = q;
    }
    internal void End(long tick)
    {
        // Each record is sorted by id before it is used, so lookups can binary-search it.
        System.Array.Sort(_shipIds, _ships, 0, ShipCount);
        System.Array.Sort(_shotIds, _shots, 0, ShotCount);
        Tick = tick;
    }

    public bool TryShip(uint id, out RemoteFields q)
    {
        // The search covers only the first ShipCount entries and relies on End having sorted them;
        // a missing id returns false with default fields.
        int i = System.Array.BinarySearch(_shipIds, 0, ShipCount, id);
        q = i >= 0 ? _ships[i] : default;
        return i >= 0;
    }
    public bool TryShot(uint id, out ShotFields q)
    {
        int i = System.Array.BinarySearch(_shotIds, 0, ShotCount, id);
        q = i >= 0 ? _shots[i] : default;
        return i >= 0;
    }
}

// A ring of retained snapshots, one record per tick slot.
public sealed class SnapshotHistory
{
    public const int Size = 64;
    private readonly SnapshotRecord[] _ring = [.. Enumerable.Range(0, Size).Select(_ => new SnapshotRecord())];

    /// <summary>
    /// Tick 70 maps to slot 6; if that slot still holds tick 6 or a record being written, Find
    /// returns null.
    /// </summary>
    public SnapshotRecord Find(long tick) => tick < 0 || _ring[tick % Size].Tick != tick ? null : _ring[tick % Size];
    public SnapshotRecord Slot(long tick) => _ring[tick % Size];
}
