using System;
using System.Collections.Generic;
using System.Linq;

namespace So.ClientCore;

/// <summary>
/// The occasions that can turn a coach mark on. The first visit of each occasion shows its tip for twelve
/// seconds, later visits skip it silently, and a blocker comes back once more on its fourth visit before it
/// goes quiet for good. Everything a tip names ({key:Mine}) is resolved at draw time against the bindings.
/// The counts are handed to the shell to keep, so a tip read once is not met again.
/// </summary>
public sealed class TipBook
{
    /// <summary>
    /// Expire uses a strict greater-than, so a tip is still on screen at exactly twelve seconds and
    /// clears on the first check after that.
    /// </summary>
    public const double ShowSeconds = 12;

    /// <summary>The occasion that shows a blocker once more after twice going unshown, so a player who never clicked the right thing learns it after all.</summary>
    public const int BlockerRepeat = 4;

    public static readonly IReadOnlyList<TipDef> All =
    [
        new TipDef("rock", "Hold {key:Mine} to cut the selected rock with your mining laser. The ore goes into your hold.", false),
        new TipDef("dock_range", "You are in docking range: press {key:Interact} to dock.", false),
        new TipDef("docked", "Docked. The docking prompt repairs and refuels, Trade buys and sells, Services stores and ships goods, Jobs opens the Journal on this port's board. {key:Interact} launches again.", false),
        new TipDef("ship_target", "A ship's card shows what it is and its state. {key:NextTarget} picks the next target. Firing on a neutral asks twice.", false),
        new TipDef("xp", "You earned XP by doing: it goes into the skill in training in that tree, and nothing is spent. {key:Skills} shows each tree and what it trains next.", false),
        new TipDef("notice", "Notices gather under the radar: ! is urgent, ? is worth a look. Click one to open what it is about.", false),
        new TipDef("hold_full", "Your hold is full. Dock at a station and sell in Trade, or store the cargo under Services.", true),
        new TipDef("outfit_bays", "Your ship has internal outfit bays. In the Fit screen, the Internal rows take fuel tanks, reactors, pods, cabins, hoppers and berths beside your sockets; hold types work at 75% there.", false),
        new TipDef("orbit", "Hold {key:OrbitCamera} and drag to look around your ship. {key:OrbitReset} brings the view back.", false),
        new TipDef("fuel_low", "Less than one jump of fuel left. Any station sells fuel, and in the protected core docking tops you up to one jump.", true),
    ];

    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);
    /// <summary>
    /// This starts at negative infinity, so Age reports positive infinity before any tip has shown.
    /// </summary>
    private double _shownAt = double.NegativeInfinity;

    /// <summary>The tip on screen, or null.</summary>
    public TipDef? Current { get; private set; }

    /// <summary>True when the counts changed since the last save, so the shell gets to write them out.</summary>
    public bool Dirty { get; set; }

    /// <summary>How often each tip has come up, read out so the shell can store it. Read only, so a stray write
    /// cannot skip the <see cref="Dirty"/> flag the save has to be able to trust.</summary>
    public IReadOnlyDictionary<string, int> Counts
    {
        get { return _counts; }
    }

    /// <summary>Takes back what the settings file remembers, so a player who has read a tip does not meet it again.</summary>
    public void Load(IReadOnlyDictionary<string, int> counts)
    {
        _counts.Clear();
        foreach (var (id, times) in counts)
        {
            // A zero or negative count is dropped, so that tip behaves as never met. Load leaves
            // Dirty alone because these counts came from the file.
            if (times > 0) _counts[id] = times;
        }
    }

    /// <summary>The occasion came up. Only the first visit, and for a blocker one more time at the fourth, puts
    /// its tip on screen; a tip that will never show again is no longer counted. Returns whether it showed.</summary>
    public bool Occasion(string id, double now)
    {
        Expire(now);
        // An occasion that arrives while another tip is up is not counted, so its first showing is
        // kept for a later visit.
        if (Current is not null) return false;
        var tip = All.FirstOrDefault(t => t.Id == id)
            ?? throw new ArgumentException($"Unknown tip {id}.", nameof(id));

        // Stored counts stop at 1 for an ordinary tip and at BlockerRepeat for a blocker. A
        // blocker counts 1 (shown), 2 and 3 (silent), then 4 (shown). From the fifth visit on it
        // returns early and leaves both the count and Dirty unchanged.
        var times = _counts.GetValueOrDefault(id) + 1;
        if (!tip.Blocker && times > 1) return false;
        if (tip.Blocker && times > BlockerRepeat) return false;

        _counts[id] = times;
        Dirty = true;
        switch (times)
        {
            // An ordinary tip only gets here with times equal to 1.
            case 1 or BlockerRepeat:
                Current = tip;
                _shownAt = now;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The tip that is on screen now, or null once its twelve seconds are up.</summary>
    public TipDef? Showing(double now)
    {
        Expire(now);
        return Current;
    }

    /// <summary>How long the tip on screen has been up.</summary>
    public double Age(double now)
    {
        // Expire and Dismiss do not reset _shownAt, so after a tip leaves, this keeps growing from
        // the moment it appeared.
        return now - _shownAt;
    }

    public void Dismiss()
    {
        // Counts and Dirty are untouched; this ends only the current display.
        Current = null;
    }

    /// <summary>Marks a tip as read so it no longer shows. A blocker is refused, and a tip that has already come
    /// up keeps its count.</summary>
    public void Skip(string id)
    {
        var tip = All.FirstOrDefault(t => t.Id == id);
        // Unlike Occasion, an unknown id is ignored here rather than thrown on.
        if (tip is null || tip.Blocker || _counts.GetValueOrDefault(id) > 0) return;

        // One is an ordinary tip's cap, so the next Occasion computes 2 and returns false.
        _counts[id] = 1;
        Dirty = true;
    }

    private void Expire(double now)
    {
        if (Current is not null && now - _shownAt > ShowSeconds)
        {
            Current = null;
        }
    }
}
