using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Survey;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>One candidate site a drift slot can open at: its system, kind, pin, guard and anchor.</summary>
public sealed record DriftSite(uint System, DriftKind Kind, int Pin, string Guard, string Anchor);

/// <summary>One slot's reading: its kind, the array it draws from, its starting stock in tonnes, and where and when it is open.</summary>
public sealed class DriftSlot
{
    public int Id { get; init; }
    public DriftKind Kind { get; init; }
    /// <summary>
    /// This indexes into Elder or Hazard, whichever Kind selects.
    /// </summary>
    public int Web { get; init; }
    /// <summary>
    /// Every respawn refills Stock to this, so Budget stays the sum of sizes.
    /// </summary>
    public double Size { get; init; }
    /// <summary>The open field's index into the kind's array, by the system it is in.</summary>
    public int Site { get; set; }
    /// <summary>The system the open field is in.</summary>
    public uint System { get; set; }
    public double Stock { get; set; }
    /// <summary>The counter salting each respawn of the same slot, so a repeat draws a different pin and delay.</summary>
    public int Gen { get; set; }
    /// <summary>The unix second the closed slot respawns at; 0 while the field is open.</summary>
    public long DueUnix { get; set; }
    /// <summary>The unix second the field's current pin was chosen.</summary>
    public long OpenedUnix { get; set; }

    /// <summary>
    /// Zero is reserved for open, so Close always stores at least 1.
    /// </summary>
    public bool Open => DueUnix == 0;
}

/// <summary>
/// The slot table over the two derived arrays: a fixed set of money fields and hazard fields, each resolving to one named
/// system, closed on deplete and respawned a day-to-three-days later at the next unclaimed draw.
/// </summary>
public sealed class DriftTable
{
    /// <summary>Seed stream salt.</summary>
    private const ulong Salt = 4923077909080261972UL;
    /// <summary>Slot densities per hundred thousand, elder and hazard.</summary>
    public const int ElderPer100k = 200, HazardPer100k = 60;
    /// <summary>The megasite size, Unity's RESOURCE_RICH_FIELD_SIZE.</summary>
    public const double MegasiteSize = 400;
    /// <summary>Opening stock range for the elder web, Unity's CLASSIC_SITE_START_STOCKPILE.</summary>
    public const double ElderMin = 80, ElderMax = 150;
    /// <summary>Opening stock range for the hazard field, Unity's HAZARD_SITE_START_STOCKPILE.</summary>
    public const double HazardMin = 10, HazardMax = 30;
    /// <summary>The mined-out residual WorldEvents zeroes a site to; a deplete at this level or below closes the slot.</summary>
    public const double MinedOut = 5;
    /// <summary>How far a slot's next pin should be from its last system, in jumps.</summary>
    public const int MinJumps = 10;
    /// <summary>The respawn delay's range, in seconds (Unity's day .. three-day centre).</summary>
    public const long MinDelay = 24 * 60 * 60, MaxDelay = 3 * 24 * 60 * 60;
    /// <summary>How far out a retry pushes a slot that has no free candidate.</summary>
    public const long RetrySeconds = 60 * 60;

    public ulong Seed { get; }
    public IReadOnlyList<DriftSlot> Slots => _slots;
    public IReadOnlyList<DriftSite>[] Elder { get; }
    public IReadOnlyList<DriftSite>[] Hazard { get; }

    private readonly List<DriftSlot> _slots = [];
    /// <summary>
    /// This holds open slots only, at most one per system. A key is removed only by the slot it
    /// points to.
    /// </summary>
    private readonly Dictionary<uint, DriftSlot> _bySystem = [];
    private readonly int[] _cursor;

    internal DriftTable(ulong seed, IReadOnlyList<DriftSite>[] elder, IReadOnlyList<DriftSite>[] hazard)
    {
        Seed = seed;
        Elder = elder;
        Hazard = hazard;
        // There is one cursor per web per kind, at Web × 2 plus 1 for hazard, so the hazard array
        // must not have more webs than the elder array.
        _cursor = new int[elder.Length * 2];
    }

    /// <summary>Total opening stock over every slot: the conservation anchor the respawns sum back to.</summary>
    public double Budget => _slots.Sum(s => s.Size);

    /// <summary>The open field a system has, or null.</summary>
    public DriftSlot At(uint system) => _bySystem.TryGetValue(system, out DriftSlot s) && s.Open ? s : null;

    public IReadOnlyList<DriftSite> CandidatesOf(DriftSlot slot) => slot.Kind == DriftKind.Hazard ? Hazard[slot.Web] : Elder[slot.Web];
    public DriftSite SiteOf(DriftSlot slot) => CandidatesOf(slot)[slot.Site];

    internal void Add(DriftSlot slot)
    {
        _slots.Add(slot);
        // A slot added closed stays out of the system map until Respawn opens it.
        if (slot.Open && slot.DueUnix == 0) _bySystem[slot.System] = slot;
    }

    /// <summary>Closes an open slot for a day to three days: the swarm scatters, then one of the fields respawns.</summary>
    public void Close(DriftSlot slot, long nowUnix)
    {
        if (!slot.Open) return;
        // Max keeps DueUnix off zero, which would read as open.
        slot.DueUnix = Math.Max(1, nowUnix + Delay(slot));
        // After a restore another slot may hold this system's key, so the key is removed only when
        // it points to this slot.
        if (_bySystem.TryGetValue(slot.System, out DriftSlot open) && ReferenceEquals(open, slot))
            _bySystem.Remove(slot.System);
    }

    /// <summary>The slot's delay draw: uniform between the centres, salted by the slot and its generation.</summary>
    public long Delay(DriftSlot slot) =>
        MinDelay + (long)(SplitMix.Mix(Seed, (ulong)slot.Id, 0x44454C00UL + (ulong)slot.Gen) % (ulong)(MaxDelay - MinDelay + 1));

    /// <summary>Which closed slots respawn now, at which system: the walk resumes at the kind's cursor, skipped ahead by a
    /// draw of up to six, and takes the first unclaimed candidate at least ten jumps from the slot's last system; failing
    /// that, any unclaimed candidate other than the last system; failing that, the slot retries an hour later. Opens the
    /// slot. Running this twice at the same instant changes nothing the second time.</summary>
    public IReadOnlyList<(DriftSlot Slot, uint Was)> Respawn(Galaxy galaxy, long nowUnix)
    {
        List<(DriftSlot, uint)> opened = null;
        foreach (DriftSlot slot in _slots)
        {
            // Slots opened earlier in this pass are Open, and retried slots are due an hour later.
            // A second call at the same instant therefore skips both.
            if (slot.Open || nowUnix < slot.DueUnix) continue;
            uint was = slot.System;
            IReadOnlyList<DriftSite> candidates = CandidatesOf(slot);
            int pick;
            // With no candidate the slot stays closed, retries an hour on, and keeps its
            // generation, so the retry draws the same skip.
            if (Next(galaxy, slot) is { } index) pick = index;
            else { slot.DueUnix = nowUnix + RetrySeconds; continue; }
            DriftSite site = candidates[pick];
            slot.Site = pick;
            slot.System = site.System;
            // The stock is refilled to its full size, not to what it closed with.
            slot.Stock = slot.Size;
            // The generation is bumped after the pick, so the next delay and skip draws differ
            // from this one.
            slot.Gen++;
            slot.DueUnix = 0;
            slot.OpenedUnix = nowUnix;
            // The system is claimed at once, so later slots in the same pass skip it.
            _bySystem[site.System] = slot;
            (opened ??= []).Add((slot, was));
        }
        return opened ?? (IReadOnlyList<(DriftSlot, uint)>)Array.Empty<(DriftSlot, uint)>();
    }

    private int? Next(Galaxy galaxy, DriftSlot slot)
    {
        IReadOnlyList<DriftSite> candidates = CandidatesOf(slot);
        if (candidates.Count == 0) return null;
        // Nine jumps are excluded, so a first-pass pick lies at least ten away. The set also
        // contains the last system itself.
        HashSet<uint> near = Near(galaxy, slot.System, MinJumps - 1);
        int key = slot.Web * 2 + (slot.Kind == DriftKind.Hazard ? 1 : 0);
        // The skip is 0..6, so the first step moves the cursor 1 to 7 places.
        int start = (int)(SplitMix.Mix(Seed, (ulong)slot.Id, 0x534B4950UL + (ulong)slot.Gen) % 7);
        int mark = _cursor[key];
        for (int t = 0; t < candidates.Count; t++)
        {
            // One skipped step followed by single steps visits n consecutive positions, so every
            // candidate is tried exactly once.
            _cursor[key] = (_cursor[key] + 1 + (t == 0 ? start : 0)) % candidates.Count;
            DriftSite c = candidates[_cursor[key]];
            if (c.System != slot.System && !near.Contains(c.System) && !_bySystem.ContainsKey(c.System)) return _cursor[key];
        }
        // The fallback starts from the saved cursor. A full loop of single steps returns it to
        // mark, so a slot that finds nothing leaves the cursor where it was.
        _cursor[key] = mark;
        for (int t = 0; t < candidates.Count; t++)
        {
            _cursor[key] = (_cursor[key] + 1) % candidates.Count;
            DriftSite c = candidates[_cursor[key]];
            // The fallback drops only the spacing test. The last system and any system holding an
            // open field stay excluded.
            if (c.System != slot.System && !_bySystem.ContainsKey(c.System)) return _cursor[key];
        }
        return null;
    }

    /// <summary>The systems within the given jumps, the roots included: the spacing set one respawn is checked against.</summary>
    public static HashSet<uint> Near(Galaxy galaxy, uint from, int jumps)
    {
        HashSet<uint> near = [from];
        foreach (uint system in RogueCamps.Within(galaxy, from, jumps).Select(x => x.System)) near.Add(system);
        return near;
    }

    public void Restore(IEnumerable<SavedDriftSlot> rows)
    {
        HashSet<DriftSlot> restored = [];
        foreach (SavedDriftSlot row in rows)
        {
            // Row.Slot is read as a position in the slot list, while Rows writes Id there. A save
            // round-trips only while each Id equals its index.
            if (row.Slot < 0 || row.Slot >= _slots.Count) continue;
            DriftSlot slot = _slots[row.Slot];
            IReadOnlyList<DriftSite> candidates = CandidatesOf(slot);
            // A row is dropped unless its site index is in range, that site's system matches the
            // row's, and its kind matches.
            if (row.Site < 0 || row.Site >= candidates.Count || candidates[row.Site].System != row.System || (byte)slot.Kind != row.Kind) continue;
            // The slot's pre-restore system is unhooked before the slot moves.
            if (_bySystem.TryGetValue(slot.System, out DriftSlot old) && ReferenceEquals(old, slot)) _bySystem.Remove(slot.System);
            restored.Add(slot);
            slot.Site = row.Site;
            slot.System = row.System;
            // The stock is held to 0..Size.
            slot.Stock = Math.Clamp(row.Stock, 0, slot.Size);
            slot.Gen = row.Gen;
            slot.DueUnix = row.DueUnix;
            slot.OpenedUnix = row.OpenedUnix;
            if (slot.Open)
            {
                if (_bySystem.TryGetValue(slot.System, out DriftSlot taken) && !ReferenceEquals(taken, slot) && restored.Contains(taken))
                    slot.DueUnix = 1; // two open fields restored to one system (an edit to the save): the later one waits
                else
                {
                    // A slot that held this system before the restore is closed with DueUnix 1,
                    // which is due at once. It respawns away from this system on the next Respawn,
                    // and the saved field keeps the system.
                    if (taken != null && !ReferenceEquals(taken, slot)) taken.DueUnix = 1;
                    _bySystem[slot.System] = slot;
                }
            }
        }
    }

    public IEnumerable<SavedDriftSlot> Rows() => _slots.Select(s => new SavedDriftSlot(s.Id, (byte)s.Kind, s.Site, s.System, s.Stock, s.Gen, s.DueUnix, s.OpenedUnix));
}
