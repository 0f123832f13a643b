
namespace So.Contracts;

/// <summary>
/// The whole bar: everything one kind shows you on arrival, and the answer to every act you
/// take there. Pushed to the docked player on dock, on arrival, and straight back after each
/// act — an act's reply is that bar's fresh view, so "Pool" with a typed figure is one
/// message where it was two round trips.
/// </summary>
/// <remarks>
/// Not every field is meaningful for every kind. A field a kind has no use for keeps its zero
/// value and the region does not draw it — the stream is the union, so a field staying zero is
/// silence, not an error.
/// </remarks>
[Message(1553)]
public sealed record BarView
{
    /// <summary>The system the bar is in, so a stale view is ignorable.</summary>
    [Field(1)] public uint SystemId { get; init; }

    /// <summary>The body the bar is in, so a view carried past a launch is ignorable.</summary>
    [Field(2)] public uint BodyId { get; init; }

    /// <summary>
    /// Kind selects which field groups below apply, and a group the kind does not use stays at
    /// zero.
    /// </summary>
    [Field(3)] public BarKindCode Kind { get; init; }

    /// <summary>Whether the asker is the player — a stranger sees the door and nothing else.</summary>
    [Field(4)] public bool Player { get; init; }

    // -- Pool ------------------------------------------------------------------------------

    /// <summary>The current round number — progress proof and a refresh trigger.</summary>
    [Field(5)] public long Round { get; init; }

    /// <summary>The unix second the round resolves; 0 between rounds.</summary>
    [Field(6)] public long RoundEndsUnixSeconds { get; init; }

    /// <summary>The four horses this round — clan indices 0..3.</summary>
    [Field(7, MaxLength = 4)] public int[] Entrants { get; init; } = [];

    /// <summary>Decimal-odds ×1000 per entrant, overround in — the same price a ticket buys at.</summary>
    [Field(8, MaxLength = 4)] public long[] OddsMilli { get; init; } = [];

    /// <summary>What the asker has staked today, and the day's cap — so the form can default.</summary>
    [Field(9)] public long StakedToday { get; init; }
    /// <summary>
    /// Today's headroom is StakeCap − StakedToday, so a cap of 5000 with 3200 staked leaves 1800.
    /// </summary>
    [Field(10)] public long StakeCap { get; init; }
    /// <summary>
    /// When that headroom is below MinStake, no stake can meet both the minimum and the cap.
    /// </summary>
    [Field(11)] public long MinStake { get; init; }

    /// <summary>The last resolved round the asker staked in — 0 for a first night.</summary>
    [Field(12)] public long LastRound { get; init; }

    /// <summary>Your pick, the winner, and your stake, for that round.</summary>
    [Field(13)] public int LastPick { get; init; }
    /// <summary>
    /// Read this with LastPick, since both refer to the round in LastRound.
    /// </summary>
    [Field(14)] public int LastWinner { get; init; }
    /// <summary>
    /// At an OddsMilli of 2500, decimal odds of 2.5, a stake of 200 prices to 200 × 2500 / 1000 =
    /// 500, stake included.
    /// </summary>
    [Field(15)] public long LastStake { get; init; }

    /// <summary>What the asker was paid for that round.</summary>
    [Field(16)] public long LastPaid { get; init; }

    // -- Notice board ----------------------------------------------------------------------

    [Field(17)] public bool Gantry { get; init; }

    /// <summary>The three Talk prices the asker would pay right now.</summary>
    [Field(18, MaxLength = 3)] public long[] RumourPrices { get; init; } = [];

    /// <summary>The price of a Soft Lead at this bar.</summary>
    [Field(19)] public long StoryPrice { get; init; }

    /// <summary>The rumours for this system.</summary>
    [Field(20, MaxLength = 12)] public string[] Rumours { get; init; } = [];

    // -- Mission Board ---------------------------------------------------------------------

    /// <summary>The posted contracts — the board's whole body listing.</summary>
    [Field(21, MaxLength = 4)] public BarJobInfo[] Jobs { get; init; } = [];

    // -- Hiring Hall -----------------------------------------------------------------------

    /// <summary>The hands on the call right now.</summary>
    [Field(22, MaxLength = 4)] public CrewCandidateInfo[] Hands { get; init; } = [];

    [Field(23, MaxLength = 48)] public string RememberedPilot { get; init; } = "";

    [Field(24, MaxLength = 64)] public string RememberedPlace { get; init; } = "";

    // -- Dock Yard -------------------------------------------------------------------------

    [Field(25)] public bool CanBuild { get; init; }

    /// <summary>
    /// The ready time below counts against NowUnixSeconds, the view's clock, so ready at 1000 with
    /// now at 940 leaves 60 seconds.
    /// </summary>
    [Field(26)] public long BuildCredits { get; init; }

    /// <summary>The unix second the build is ready.</summary>
    [Field(27)] public long BuildReadyUnixSeconds { get; init; }

    // -- now -------------------------------------------------------------------------------

    /// <summary>Unix seconds now — the view's clock.</summary>
    [Field(28)] public long NowUnixSeconds { get; init; }
}
