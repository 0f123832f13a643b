using So.Catalog;

namespace So.Sim.Competitions;

/// <summary>One course in the catalog.</summary>
public sealed record Course(
    string Id, CompetitionKind Kind, string Name,
    uint StartSystem, uint StartBody,
    IReadOnlyList<Checkpoint> Points,
    int Window = 0, int Limit = 10_800, bool Loaner = false,
    bool NoRepairs = false, bool Weeknight = false, bool Spectables = false)
{
    /// <summary>A stop-count course ranks by score.</summary>
    public bool Counts => Kind == CompetitionKind.StopCount;
}

/// <summary>The player's best lap on a course: the score it came at, and when.</summary>
public sealed class BestLap { public long Score { get; set; } public long At { get; set; } }

/// <summary>One run: the course, its points and its mark.</summary>
public sealed class RaceRun
{
    /// <summary>
    /// Held by id here, while Best in RacingRecord is keyed by the course's name with an ordinal,
    /// case-sensitive match.
    /// </summary>
    public string Course { get; set; } = "";
    public string Name { get; set; } = "";
    public CompetitionKind Kind { get; set; }
    public int Point { get; set; }
    /// <summary>
    /// An int here, while BestLap and BoardEntry hold long scores, so widening into them never
    /// loses range.
    /// </summary>
    public int Score { get; set; }
    public long StartMs { get; set; }
    public double Held { get; set; }
    public List<Checkpoint> Points { get; set; } = new();
    /// <summary>The run's mark; -1 until it is set.</summary>
    public double Mark { get; set; } = -1;
    public int Window { get; set; }
    /// <summary>
    /// RaceBoard.Better reads true as "higher score wins" and false as "lower wins", the same sense
    /// as Course.Counts.
    /// </summary>
    public bool Counts { get; set; }
    public bool NoRepairs { get; set; }
    public int BanWeek { get; set; }
    public string Job { get; set; } = "";
}

/// <summary>
/// A leased hull out on a race: which hull, its layout, how full its cells were,
/// and the address it is to go back to.
/// </summary>
public sealed class LoanerStash
{
    public string Hull { get; set; } = "";
    public string Layout { get; set; } = "";
    public double Fuel { get; set; }
    public uint System { get; set; }
    public uint Body { get; set; }
}

/// <summary>A bet on a heat: the team backed, the stake, and the odds it was laid at.</summary>
public sealed class Bet
{
    /// <summary>
    /// A long like Rig.Heat, so a bet and a rig on the same heat compare directly.
    /// </summary>
    public long Heat { get; set; }
    public int Team { get; set; }
    /// <summary>
    /// Together with OddsMilli, 2_500 reads as odds of 2.5 on this stake.
    /// </summary>
    public long Stake { get; set; }
    /// <summary>The odds per thousand, as laid.</summary>
    public long OddsMilli { get; set; }
    public bool Settled { get; set; }
    public long Paid { get; set; }
    public bool Void { get; set; }
}

/// <summary>A job flown on a heat.</summary>
public sealed class Rig
{
    public string Job { get; set; } = "";
    public long Heat { get; set; }
    public int Team { get; set; }
    public bool Done { get; set; }
    public bool Caught { get; set; }
}

/// <summary>A ban on a week's ladder: the week, the team, and the roster it holds.</summary>
public sealed class BanEntry
{
    public int Week { get; set; }
    /// <summary>
    /// The team and its members are Guids, the same type as BoardEntry.Account.
    /// </summary>
    public Guid Team { get; set; }
    public int Ban { get; set; }
    public List<Guid> Members { get; set; } = new();
}

/// <summary>A marshalled course: where it starts, the systems it names, and when the closure lapses.</summary>
public sealed class MarshalledCourse
{
    public string Id { get; set; } = "";
    public uint StartSystem { get; set; }
    public uint StartBody { get; set; }
    public List<uint> Systems { get; set; } = new();
    /// <summary>
    /// A time in the same long form as BestLap.At and RaceRun.StartMs.
    /// </summary>
    public long Until { get; set; }
}

/// <summary>Everything racing records about a pilot.</summary>
public sealed class RacingRecord
{
    /// <summary>The pilot's best lap on every course they've finished, by the course's own name.</summary>
    public Dictionary<string, BestLap> Best { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The race just finished, or none.</summary>
    public RaceRun? Run { get; set; }

    /// <summary>The loan a race is out on, or none.</summary>
    public LoanerStash? Loaner { get; set; }

    public int GauntletChapter { get; set; }

    /// <summary>The standing ban, or none.</summary>
    public BanEntry? Ban { get; set; }

    /// <summary>The last marshalled course, or none.</summary>
    public MarshalledCourse? Marshal { get; set; }

    public int MarshalSerial { get; set; }

    /// <summary>How many courses the player has finished, over all time.</summary>
    public int Finishes { get; set; }

    public int BarSerial { get; set; }

    /// <summary>
    /// Starts empty rather than null, so a record with no bets can be enumerated without a null
    /// guard.
    /// </summary>
    public List<Bet> Bets { get; set; } = new();

    public List<Rig> Rigs { get; set; } = new();

    /// <summary>Stakes as pairs of time and amount.</summary>
    public List<long[]> Stakes { get; set; } = new();

    public List<string> Wrecked { get; set; } = new();

    /// <summary>
    /// Starts as an empty array rather than null, so a length check needs no null guard first.
    /// </summary>
    public long[] BarLast { get; set; } = Array.Empty<long>();

    /// <summary>The sum staked after the given time.</summary>
    public long StakedSince(long since) =>
        Stakes.Where(s => s.Length == 2 && s[0] > since).Sum(s => s[1]);
}
