using So.Catalog;
using So.Sim.Fitting;

namespace So.Sim.Fleet;

/// <summary>A carrier's bays, derived from its fit (<see cref="BayStats"/> per module). Per-craft state lives
/// on the carrier; what's flying on <see cref="FlyingCraft"/>.</summary>
public sealed class CarrierBays
{
    /// <summary>
    /// The bays are built from the fit's modules in fit order; Add fills them front to back and
    /// Remove empties them back to front.
    /// </summary>
    public CarrierBays(Guid owner, Fit fit)
    {
        Owner = owner;
        foreach (Mounted m in fit.Modules)
            if (m.Module.Bay is { } b) Bays.Add(new Bay(m.Socket.Name, m.Module.Id, b.CraftPoints));
    }

    public Guid Owner { get; }
    public List<Bay> Bays { get; } = [];
    public uint Ship { get; set; }
    public WingOrder Order { get; set; }
    public byte SalvageFilter { get; set; }
    public WingTactic Tactic { get; set; }

    public bool Wrecked { get; set; }

    /// <summary>Bumps on every stock move (add, remove, restore, refit, loss), so a change can be detected
    /// by comparing revisions rather than counts.</summary>
    public int Revision { get; set; }

    /// <summary>Total bay points.</summary>
    public int Points => Bays.Sum(b => b.Points);

    /// <summary>Stored stock, and optionally the craft that are flying, summed per (socket, craft id).</summary>
    public SortedDictionary<(string, string), int> Saved(bool withFlying)
    {
        SortedDictionary<(string, string), int> r = [];
        foreach (Bay bay in Bays)
        {
            // The key pairs socket and craft id, so the same craft in two bays stays as two
            // entries. SortedDictionary keeps the order stable between calls.
            foreach (var (id, n) in bay.Stored) r[(bay.Socket, id)] = r.GetValueOrDefault((bay.Socket, id)) + n;
            if (withFlying) foreach (var (id, n) in bay.Out) r[(bay.Socket, id)] = r.GetValueOrDefault((bay.Socket, id)) + n;
        }
        return r;
    }

    /// <summary>Stores craft in the bays in order, in each bay that has room and whose size allows the craft.
    /// Returns how many fit: a full bay just doesn't let more in.</summary>
    public int Add(CraftDef craft, int count)
    {
        int took = 0;
        foreach (Bay bay in Bays)
        {
            // Each craft is checked against the room left and the bay's size. Example: 10 points
            // free and a 3-point craft stores 3 craft and leaves 1 point free.
            while (took < count && bay.Free >= craft.Points && bay.Points >= craft.MinBayPoints) { Bay.Add(bay.Stored, craft.Id, 1); took++; }
            if (took == count) break;
        }
        if (took > 0) Revision++;
        return took;
    }

    /// <summary>Puts back a craft that was launched from <paramref name="socket"/>, into THAT bay if it
    /// still has room and exists, otherwise any bay that fits (a refit may have changed the bay size).</summary>
    public int Restore(string socket, CraftDef craft, int count)
    {
        Bay? home = Bays.FirstOrDefault(b => b.Socket == socket);
        int took = 0;
        // The home bay is filled first and the remainder goes to Add. Add with 0 returns 0 and
        // leaves Revision alone.
        if (home != null) while (took < count && home.Free >= craft.Points && home.Points >= craft.MinBayPoints) { Bay.Add(home.Stored, craft.Id, 1); took++; }
        if (took > 0) Revision++;
        return took + Add(craft, count - took);
    }

    /// <summary>Pulls craft out of stock, starting with the last bay. Returns how many were removed.</summary>
    public int Remove(CraftDef craft, int count)
    {
        int left = count;
        // The loop walks from the last bay back, so the bays Add fills last are emptied first.
        for (int i = Bays.Count - 1; i >= 0 && left > 0; i--)
        {
            int took = Math.Min(Bays[i].Stored.GetValueOrDefault(craft.Id), left);
            Bay.Add(Bays[i].Stored, craft.Id, -took);
            left -= took;
        }
        int n = count - left;
        if (n > 0) Revision++;
        return n;
    }

    /// <summary>Refit: new bays with what fits; stock that doesn't fit is lost. Returns the lost «id × count».</summary>
    public List<(CraftDef Def, int Count)> Refit(Fit fit)
    {
        // Old bays are copied before clearing because Restore and Add work on Bays.
        List<Bay> old = Bays.ToList();
        Bays.Clear();
        foreach (Mounted m in fit.Modules)
            if (m.Module.Bay is { } b) Bays.Add(new Bay(m.Socket.Name, m.Module.Id, b.CraftPoints));
        // Each stored craft goes back to ITS bay if that's still fitted and has room, otherwise the first
        // bay that fits it. Stock that doesn't fit anywhere is lost.
        List<(CraftDef, int)> lost = [];
        foreach (Bay bay in old)
            foreach (var (craftId, n) in bay.Stored)
            {
                CraftDef? craft = CraftCatalog.Find(craftId);
                // An id the catalog no longer knows is dropped from stock and does not appear in
                // the returned loss list.
                if (craft != null)
                {
                    int was = Restore(bay.Socket, craft, n);
                    if (was < n) lost.Add((craft, n - was));
                }
            }
        // Flying craft are not stock: they move to the bay on the same socket, or else the first bay.
        foreach (Bay bay in old)
            foreach (var (craftId, n) in bay.Out)
            {
                // Flying craft skip the room check, so a bay's Out can exceed its points. With no
                // bays fitted at all, they are not kept anywhere.
                Bay? home = Bays.FirstOrDefault(b => b.Socket == bay.Socket) ?? Bays.FirstOrDefault();
                if (home != null) Bay.Add(home.Out, craftId, n);
            }
        // Bumps even when nothing moved, because a refit always replaces the bay list.
        Revision++;
        return lost;
    }

    /// <summary>The carrier's hold is gone: what sat in the bays has nowhere to live.</summary>
    public void LoseStored()
    {
        foreach (Bay b in Bays) { b.Stored.Clear(); b.Out.Clear(); }
        Revision++;
    }

    public int Free => Bays.Sum(b => b.Free);
    public int StoredCount => Bays.Sum(b => b.StoredCount);
    public int OutCount => Bays.Sum(b => b.Out.Values.Sum());
}
