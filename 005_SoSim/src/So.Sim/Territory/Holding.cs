using System;
using System.Linq;
using So.Sim.Crafting;
using So.Sim.Science;

namespace So.Sim.Territory;

/// <summary>
/// A holding — one helm the living galaxy currently has in hand. The same little sum
/// (owner, phase, defences, occupier, occupied seconds, windows, conqueror, plus the
/// functor's claim-side state: ban-set, claimable, allies, dock rule, policy) against
/// every chain it names; here, a star system's main menu of where and how, not which
/// pilot acts (327C4, "holding" in the four-chains parlance).
/// </summary>
public sealed record Holding
{
    /// <summary>The star system whose first station this holding is.</summary>
    public required uint System { get; init; }

    /// <summary>The body the station was raised around — so a built station is the same
    /// Places.* place a system file names, and the server can match it to its native
    /// faction's relation and to its market.</summary>
    public required uint Body { get; init; }

    /// <summary>A contested system is never claimable — both sides are at work there.</summary>
    public bool Protected { get; init; }

    /// <summary>Nobody holds it and no work is afoot: anyone may raise the first station.</summary>
    public bool Claimable { get; init; } = true;

    /// <summary>Holder.None for an unclaimed, unworked system.</summary>
    public Holder Owner { get; init; }

    /// <summary>
    /// Key writes Phase as its integer value. Renumbering HoldingPhase members therefore changes
    /// every Key, and keys made before and after no longer match.
    /// </summary>
    public HoldingPhase Phase { get; init; }

    /// <summary>The station's own guns, one unit per burn family. A fresh station puts back
    /// the size's allowance of each; damage from those units thins it, a lapse takes it.</summary>
    public DefenceUnit[] Defences { get; init; } = [];

    /// <summary>The side itself leaning on the station's guns — or work it won't stop actively going.
    /// Holder.None when nothing is pressed (and stays None for an unmanned work: an unmanned war is a conquest, not a contest).</summary>
    public Holder Occupier { get; init; }

    /// <summary>Server seconds of the live contest so far. Lets partial pressure count.</summary>
    public double Occupied { get; init; }

    /// <summary>Consecutive battle-windows a conquest has held. Can only grow toward needing
    /// the contest's full length — a lapse never takes the station's defence.</summary>
    public int Windows { get; init; }

    /// <summary>Set once a side has carried the station end-to-end, while its control is still partial.</summary>
    public Holder Conqueror { get; init; }

    /// <summary>Server seconds of Threshold' battle (327C6's 20m) the defence has absorbed
    /// this pass — 0 with no station or none in the field.</summary>
    public double Battle { get; init; }

    /// <summary>Server seconds the defence has spent actually fighting within Conquest' threshold
    /// (327C4's 45m) — resets the instant the work it shields is gone.</summary>
    public double Real { get; init; }

    /// <summary>The work's own ban list. Sorted — keep it sorted, Array.BinarySearch reads it.</summary>
    public Guid[] Bans { get; init; } = [];

    /// <summary>Standing arrangements that hold even against a live contest. Sorted, same rule.</summary>
    public Guid[] Allies { get; init; } = [];

    /// <summary>
    /// Key also writes Dock as its integer value, so the same renumbering rule applies. OnOwnerSide
    /// does not consult Dock.
    /// </summary>
    public DockRule Dock { get; init; }

    /// <summary>Never defences-down — the authored position, immune to the lapse Defences drives (327C4, "idempotent").</summary>
    public DefensePolicy Policy { get; init; }

    /// <summary>Credits that have been put into the station so far — its purchase then its
    /// ongoing patronage — gating Defences and Dock like any other line the bill asks.</summary>
    public double Built { get; init; }

    /// <summary>Server seconds since the last patronage tick counted toward Built.</summary>
    public double BuiltAt { get; init; }

    /// <summary>What happened to this system — discovery + claim + holding; null for
    /// unclaimed space. The client renders it as the offworld overlay only.</summary>
    public BlightState? Blight { get; init; }

    /// <summary>True when the station is unmanned or every defence is spent — a traveller then
    /// docks freely and is not harassed (327C4's defences-down case).</summary>
    public bool DefencesDown => Defences.All(d => !d.Alive);

    /// <summary>The station's remaining HP summed across its units — how thin its defence is.</summary>
    public double DefenceHp => Defences.Sum(d => d.Hp);

    /// <summary>The station's combined current fire, off the units still up.</summary>
    public double DefenceDps => Defences.Where(d => d.Alive).Sum(d => d.Dps);

    /// <summary>Raised Platform units still up — consumers raise the per-platform burn from this.</summary>
    public int Platforms => Defences.Count(d => d.Kind == DefenceKind.Platform && d.Alive);

    /// <summary>
    /// Identity over the holding's contested state, joined with '|': Owner + Phase +
    /// every unit's (Kind, Hp) in unit order + Occupier + round-trip Occupied, Windows,
    /// Conqueror, round-trip Battle and Real, short hex ban-set, Protected, Claimable,
    /// short hex allies, Dock, Policy.
    /// </summary>
    public string Key() => string.Join('|',
        Owner,
        (int)Phase,
        string.Join(',', Defences.Select(d => $"{(int)d.Kind}:{d.Hp:R}")),
        Occupier,
        Occupied.ToString("R"),
        Windows,
        Conqueror,
        Battle.ToString("R"),
        Real.ToString("R"),
        string.Join(',', Bans.Select(b => b.ToString("N")[..8])),
        Protected,
        Claimable,
        string.Join(',', Allies.Select(b => b.ToString("N")[..8])),
        (int)Dock,
        (int)Policy);

    /// <summary>The building side's own narrowing of 00A4's standing arrangements (327C4):
    /// the holder always counts; a player builder counts any other player the holder has an
    /// actual relation with — never faction allegiance, never merely two players' independent
    /// ties to the same third party.</summary>
    public bool OnOwnerSide(Holder side) => side == Owner || (Owner.IsPlayer && side.IsPlayer && Array.BinarySearch(Allies, side.Account) >= 0);
}

/// <summary>Base of the events a holding's territory replay is driven by.</summary>
public abstract record TerritoryEvent;

/// <summary>One helm's presence in its star system for an elapsed stretch (327C4's
/// present/absent/contested transition classes; replay-derived, never network-carried).</summary>
public sealed record Presence(Holder Side, bool Contested, double Seconds, double Occupy = 0.0) : TerritoryEvent;

/// <summary>A defence unit fired for an elapsed window — complements the state diff with the
/// genuinely additive event ban-contraband's per-second damage sum cannot reconstruct from
/// state alone (327C4: an effect is never state restatement).</summary>
public sealed record DefenceFire(double Damage) : TerritoryEvent;
