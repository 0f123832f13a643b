
namespace So.Contracts;

// HyperDrive (Drive) (SPEC §11): start/cancel/confirm a jump, and the jump-status / known-systems
// reports. Dispatched once a node is seated (so.node-true-material #10); tick-timed, server-authoritative.

/// <summary>Start a jump to <see cref="DestinationSystemId" />, or <see cref="Cancel" />/<see cref="Confirm" /> a pending one (71.md §4:
/// only the acting seat's selection is final; the other is ignored).</summary>
[Message(50)]
public sealed record JumpRequest
{
    /// <summary>Destination system id (the acting seat's selection).</summary>
    [Field(1)]
    public uint DestinationSystemId { get; init; }

    /// <summary>True → cancel the pending jump before it departs (back to Idle).</summary>
    [Field(2)]
    public bool Cancel { get; init; }

    /// <summary>True → confirm (while Jumping) — expends the fuel and departs.</summary>
    [Field(3)]
    public bool Confirm { get; init; }

    /// <summary>Where in the destination seam bar-field the ship arrives (metres from the bar) — the player's
    /// pick on the seam jump point (53.md §8; a fleet moves as one), clamped server-side to within the source
    /// field's radius. 0 = dead-centre (55.md §6).</summary>
    [Field(4)]
    public int ArrivalOffset { get; init; }

    /// <summary>Which seam object outbound leaves via: its id — a planet in the source system, or a gate in a
    /// cylinder run (31.md §5.3, 55.md §6.3, 0 = dead-centre) — when the local node orbits a routable planet
    /// (64.md); ignored on a gated ring, which uses its single seam node.</summary>
    [Field(5)]
    public uint SeamPick { get; init; }
}

/// <summary>The node's jump status report, sent to the nav seats (71.md: the PDA's Navigation window reads these).</summary>
[Message(51)]
public sealed record JumpStatus
{
    /// <summary>Idle / Jumping.</summary>
    [Field(1)]
    public required JumpState State { get; init; }

    /// <summary>The pending/in-flight destination (0 when Idle).</summary>
    [Field(2)]
    public required uint DestinationSystemId { get; init; }

    /// <summary>Departure tick (Jumping; 0 when Idle).</summary>
    [Field(3)]
    public long DepartTick { get; init; }

    /// <summary>Start/confirm refusal reason for this report; <see cref="JumpRefusal.None" /> if not refused.</summary>
    [Field(4)]
    public JumpRefusal Refusal { get; init; }

    /// <summary>Ships the last grid-walk departure left behind — couldn't afford the hop (54.md §7.1); 0 normally.
    /// Nav-console only: the box PDA's Nav window doesn't need it.</summary>
    [Field(5)]
    public int Skipped { get; init; }

    /// <summary>The acting seat's cap-ship fuel (71.md "the acting seat's cap-ship fuel"; 0 if at the control desk
    /// with no jump selected yet). Nav-console only.</summary>
    [Field(6)]
    public double Fuel { get; init; }

    /// <summary>Who rides the jump: the node's occupant players, in Everyone order (54.md §7.1; empty when idle).</summary>
    [Field(7, MaxLength = 8)]
    public uint[] Riding { get; init; } = [];

    /// <summary>Who doesn't make it — couldn't afford the hop (54.md §7.1).</summary>
    [Field(8, MaxLength = 8)]
    public uint[] LeftBehind { get; init; } = [];
}

/// <summary>The systems this pilot's charts cover (71.md), sent once on HELLO ("only the systems the pilot's
/// Logbook records" — known.empty is the start-of-game grant, otherwise the persisted list). Cap-ship-authored
/// access structs have no entry here and travel server-side only (8.md §1.7). Not broadcast again: a pilot
/// who earns a new chart is given a new list then.
/// <para>The list is client-supplied/echoed, but unspoofable as an escalation: no in-game sender replaces it
/// (<see cref="Added" /> has none), this is the only entry point, and <see cref="SaveStore" /> loads only what it
/// wrote — tampering with one's own files is out of scope.</para></summary>
[Message(52)]
public sealed record KnownSystems
{
    /// <summary>Covered system ids (empty = cover every system, the empty-GRANTS test default).</summary>
    [Field(1, MaxLength = 131072)]
    public uint[] SystemIds { get; init; } = [];

    /// <summary>True → the client treats this as an increment to its existing list (appends, never
    /// replaces) — a ship sold between guardians added a system to the pilot's chart right on the
    /// client's visible level, and the tab list's forgotten-chart filter must see it in one frame (the
    /// CredentialIdUpdate/CredentialClaim two-frame pattern) to not prune it for a stale visible level of
    /// its own. False everywhere else: the context-sensitive map refresh's login reset, the start-of-game
    /// grant, VisibleTick's own frame.
    /// </summary>
    [Field(2)]
    public bool Added { get; init; }
}
