using System;

namespace So.Contracts;

/// <summary>
/// The crew page (idea 116): just this ship's crew — the hull fills before the customs slots, and a
/// dockside berth adds on top without ever spilling loose ("Hull 4/6 | Berths 2/2 | Cabins"). Beds are
/// this system's vacancies (2. idea 134). Rows carry plain numbers; the morale bar, star ratings and
/// salary text are the client's.
/// </summary>
[Message(6501u)]
public sealed record CrewView
{
    /// <summary>
    /// The seat, berth and reserve counts travel as bare ints. Labels such as "Hull 4/6 | Berths
    /// 2/2" are composed by the client from them.
    /// </summary>
    [Field(1)] public int Seats { get; init; }
    [Field(2)] public int HullSeats { get; init; }
    [Field(3)] public int Berths { get; init; }
    [Field(4)] public bool CabinsForCrew { get; init; }
    [Field(5)] public int Reserve { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a view built without crew reads as zero rows rather than
    /// null. Board and Offers follow the same rule.
    /// </summary>
    [Field(6, MaxLength = 48)] public CrewMemberInfo[] Members { get; init; } = Array.Empty<CrewMemberInfo>();
    [Field(7, MaxLength = 8)] public CrewCandidateInfo[] Board { get; init; } = Array.Empty<CrewCandidateInfo>();
    [Field(8, MaxLength = 8)] public CrewCandidateInfo[] Offers { get; init; } = Array.Empty<CrewCandidateInfo>();
    [Field(9)] public bool Docked { get; init; }
    [Field(10)] public int Medical { get; init; }
    // The lab's fees, so the crew panel's service rows say what each costs (idea 116 batch 2).
    [Field(11)] public long CloneFeePerLevel { get; init; }
    [Field(12)] public long HealFee { get; init; }
    /// <summary>
    /// Per-level fees are long because a fee times a level can pass int's range. For example,
    /// 3,000,000 per level over 1,000 levels is 3,000,000,000, above int's 2,147,483,647.
    /// </summary>
    [Field(13)] public long TrainFeePerLevel { get; init; }
    [Field(14)] public long RansomFeePerLevel { get; init; }
    // The clock (idea 140): crew pay churns and roll calls fall due on In Space time — the client
    // renders a minute-granular countdown to `NextClearDueUnixSeconds`, never live (the leak rule).
    [Field(15)] public long NowUnixSeconds { get; init; }
    // Beds: this system's free crew berths (idea 134); multi-station mates sleep dockside.
    [Field(16)] public int Beds { get; init; }
    // Where this crewman could be brought back from a death: true when no station is in this
    // system but this very ship's network covers the crewman's system too — remote cloning, one
    // station-hop away (2. idea 137) — revival only: pod and mind survived.
    [Field(17)] public bool RemoteClone { get; init; }
    // Plain cloning only ([PodGenes]): this crewman's system's station cloning is the hub's free
    // service (2. idea 162) — the row says free, not the [fee clones / levels-kept deposit] device.
    [Field(18)] public bool CloneFreeHere { get; init; }
}

// The expedition panel's read views (2. idea 148): the hidden sites this system's unhardened
// scanner resolves inside its range, and the campaign camps (SPEC-129 §5 — capped at 5 per
// crewman) for the remote ops (redirect / recall; the "you hold" chip from the camp states).
[Message(6630u)]
public sealed record HiddenSiteInfo
{
    [Field(1)] public uint SiteId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4)] public HiddenKindCode Kind { get; init; }
    [Field(5)] public double X { get; init; }
    [Field(6)] public double Y { get; init; }
    [Field(7)] public int Concealment { get; init; }
    [Field(8)] public uint HistorySiteId { get; init; }
    [Field(9)] public bool Remote { get; init; }
    [Field(10)] public ShelterSizeCode Size { get; init; }
    [Field(11)] public bool YouHold { get; init; }
    // First boundary only (idea 149.4): whether this scanner REVEALED the anomaly or only senses it
    // exists (low-level finding) — radial depth on reveal findings lands later, so D finds just sense.
    [Field(12)] public SiteLearnedCode Learned { get; init; }
    // idea 152: this site's camp lifecycle, unlocking the per-site depository panel.
    [Field(13)] public CampStateCode Camp { get; init; }
    // Bare facts over the wire (idea 149.6): unopened remote sites carry their radial name
    // ("Remote Anomaly") so the scanner list stays a pure view of the readings.
    [Field(14, MaxLength = 32)] public string Name { get; init; } = "";
    /// <summary>
    /// Name starts as "" so an unset name is never null. Opened tells an opened site apart from an
    /// unopened remote one that still carries only its radial name.
    /// </summary>
    [Field(15)] public bool Opened { get; init; }
}

[Message(6664u)]
public sealed record CampNotice
{
    [Field(1)] public CampNoticeCode Code { get; init; }
    [Field(2)] public uint SiteId { get; init; }
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public long Credits { get; init; }
    /// <summary>
    /// Tonnes is a double, so fractional amounts pass as they are. Credits stays a whole long.
    /// </summary>
    [Field(5)] public double Tonnes { get; init; }
}
