using System.Text.Json;
using System.Text.Json.Serialization;
namespace So.Sim.Social;
/// <summary>A player empire's shape, numbers and words. Empire law is data, not code, and one file can
/// hold any number of forms. Built-in defaults are the fallback for any number the file leaves out.</summary>
public sealed record EmpireRules
{
    /// <summary>
    /// Null until Default is first read, then holds those rules for the life of the process.
    /// </summary>
    static EmpireRules? _default;
    /// <summary>The rules every empire is judged by, read from empires.json on first use and kept.</summary>
    public static EmpireRules Default => _default ??= Load(ReadResource());
    static string ReadResource()
    {
        // The name must match the embedded resource's logical name exactly. Renaming the namespace
        // or the file breaks the lookup and throws here.
        using var stream = typeof(EmpireRules).Assembly.GetManifestResourceStream("So.Sim.Social.empires.json")
            ?? throw new InvalidOperationException("So.Sim.Social.empires.json is not embedded.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Every rejection is a FormatException, so a caller only needs one catch to reject a whole
    /// file.
    /// </summary>
    public static EmpireRules Load(string json)
    {
        // Key names are matched case-insensitively, and comments in the file are skipped. Any key
        // the file omits keeps its initializer below. A bare JSON null deserializes to null and is
        // turned into FormatException.
        var rules = JsonSerializer.Deserialize<EmpireRules>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
            ?? throw new FormatException("empires.json is empty.");
        // Say what is wrong with the file at load, never DivideByZero halfway into the epoch.
        if (rules.Systems < 1 || rules.MainBodyShare is <= 0 or > 1 || rules.HeldDays < 0 || rules.PauseBelow is <= 0 or > 1
            || rules.PauseDays < 0 || rules.SuspendBelow is <= 0 or > 1 || rules.SuspendBelow > rules.PauseBelow
            || rules.GraceDays < 0 || rules.MinActiveMembers < 0)
            throw new FormatException("empires.json: bad threshold, share or clock.");
        if (rules.LevyCap is < 0 or > 1 || rules.HolderShare < 0 || rules.TributeCap is < 0 or > 1)
            throw new FormatException("empires.json: bad levy, holder share or tribute ceiling.");
        // LevyDefault is compared against LevyCap only after the line above has checked the cap,
        // so a bad cap is reported as a cap fault. Exactly nine level words and five rank titles
        // are required, and an explicit null in the file fails here too.
        if (rules.LevyDefault < 0 || rules.LevyDefault > rules.LevyCap
            || rules.ActivityFee is < 0 or > 1 || rules.CitizenToll is < 0 or > 200 || rules.PatrolsPerHolding is < 0 or > 6
            || rules.PatrolCost < 0 || rules.PatrolBuildHours < 0 || rules.ReturnDays < 0 || rules.PactOfferDays <= 0
            || rules.LevelWords is not { Length: 9 } || rules.RankTitles is not { Length: 5 })
            throw new FormatException("empires.json: bad Crown, patrol, trip or pact number, or the wrong count of words.");
        return rules;
    }
    /// <summary>
    /// Each number from here on is the built-in default, used whenever the file leaves it out.
    /// </summary>
    public int Systems { get; init; } = 300;
    public double MainBodyShare { get; init; } = 0.7;
    public double HeldDays { get; init; } = 60;
    public double PauseBelow { get; init; } = 0.9;
    public double PauseDays { get; init; } = 7;
    public double SuspendBelow { get; init; } = 0.7;
    public double GraceDays { get; init; } = 14;
    public int MinActiveMembers { get; init; } = 50;
    public double HolderShare { get; init; } = 0.5;
    public double LevyCap { get; init; } = 0.5;
    public double TributeCap { get; init; } = 0.15;
    public bool CitadelOnly { get; init; } = true;
    public bool AnyPortHolderShare { get; init; } = true;
    public bool ClaimPrivate { get; init; } = true;
    /// <summary>The share of the colony tariff skimmed between polls: the Crown's Levy, to one side.</summary>
    public double LevyDefault { get; init; } = 0.25;
    /// <summary>The share of each captain's coin kept on voyages made for the empire's own: a call that
    /// is work, not the mining tariff running again.</summary>
    public double ActivityFee { get; init; } = 0.10;
    /// <summary>What each citizen pays on every jump through another empire's share of the polity.</summary>
    public int CitizenToll { get; init; } = 70;
    /// <summary>How many patrols each system in the Crown's hand is owed.</summary>
    public int PatrolsPerHolding { get; init; } = 2;
    /// <summary>What one patrol's cutter costs the Levy, in credits.</summary>
    public long PatrolCost { get; init; } = 250_000;
    /// <summary>How long a cutter takes to leave the yard of the polity that built it.</summary>
    public double PatrolBuildHours { get; init; } = 1.0;
    /// <summary>How long a pledge still means something after its empire falls: a realm that died a year
    /// ago does not go on holding the claims it made in its first month.</summary>
    public double ReturnDays { get; init; } = 30;
    /// <summary>The floor below which no empire's standing trips the test, whatever its share.</summary>
    public double PactStandingFloor { get; init; } = 300;
    /// <summary>How long an empire's offer of a pact stays open when the sponsor does not answer, in
    /// game-days; then the offering is over.</summary>
    public double PactOfferDays { get; init; } = 3;
    /// <summary>
    /// There is one word for each of the nine levels, and Load rejects any other count. An array
    /// given in the file replaces this one whole rather than merging with it.
    /// </summary>
    public string[] LevelWords { get; init; } = ["Traitor", "Outlawed", "Suspect", "Registered", "Subject", "Citizen", "Liege", "Peer", "Crown-sworn"];
    /// <summary>
    /// There is one title for each of the five ranks, and Load rejects any other count.
    /// </summary>
    public string[] RankTitles { get; init; } = ["Subject", "Citizen", "Liegeman", "Peer", "Crown Peer"];
    /// <summary>Whole systems, never rounded down: 0.7 of 300 is 210 and not one short of it.</summary>
    [JsonIgnore]
    public int MainBodyNeeded => (int)Math.Ceiling(Systems * MainBodyShare - 1e-9);
    /// <summary>
    /// With the defaults this is 300 - 210 = 90. Because the share is at most 1, MainBodyNeeded
    /// never exceeds Systems, so this is never negative.
    /// </summary>
    [JsonIgnore]
    public int OutpostsCounted => Systems - MainBodyNeeded;
}
/// <summary>
/// CapitalProblem is read for its Length, so it must be empty rather than null when the capital is
/// held.
/// </summary>
public readonly record struct EmpireTally(int Controlled, int MainBody, int Outposts, int Counted, int ActiveMembers, string CapitalProblem)
{
    /// <summary>True when the capital is held; false with the words the sheet will say otherwise.</summary>
    public bool CapitalHeld => CapitalProblem.Length == 0;
}
/// <summary>A player empire as it sits in the world, outside the save's four volumes: its place in the
/// polity's hand, and what the tests last found. Nothing here is sectioned; <c>say_build</c> upgrades
/// other files, never this one, and the composite revision still sees every byte.</summary>
public sealed class EmpireState
{
    public EmpireStatus Status { get; set; }
    public DateTimeOffset? ClaimSince { get; set; }
    public DateTimeOffset? PausedSince { get; set; }
    public DateTimeOffset? SuspendedSince { get; set; }
    /// <summary>When the ledger first entered the volumes.</summary>
    public DateTimeOffset? PromotedAt { get; set; }
    /// <summary>When the polity fell. A pledge still returns for ReturnDays after this, and none after:
    /// returning is a promise the empire made while it was alive.</summary>
    public DateTimeOffset? FellAt { get; set; }
    /// <summary>
    /// This is derived from CapitalHolder and left out of the JSON, so it can never disagree with
    /// the stored deed holder.
    /// </summary>
    [JsonIgnore]
    public bool HasCapital => CapitalHolder != System.Guid.Empty;
    /// <summary>Why it left Crownsworn: Secession, Lapsed, Elected, or a Crown word.</summary>
    public string Reason { get; set; } = "";
    public uint CapitalSystem { get; set; }
    public uint CapitalBody { get; set; }
    /// <summary>The holder of the deed the charter names, held to the same standards every year: the
    /// colony charters' rule, unchanged. Empty when the region has no deed (a Deepspace Region).</summary>
    public Guid CapitalHolder { get; set; }
    /// <summary>
    /// Not nullable, so before the first tally this reads as default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset LastTally { get; set; }
    public int Controlled { get; set; }
    public int MainBody { get; set; }
    public int Counted { get; set; }
    /// <summary>The share of each captain's coin earned on territory each of the Crown's colonies holds: the Crown's
    /// Levy, set at Crownsworn and moved on a month's notice. Null before promotion.</summary>
    public double? Levy { get; set; }
    /// <summary>First measured by being at the auction, not by a week of measurements: an empire too small to hold its
    /// main body still goes to one.</summary>
    public bool StartClosed { get; set; }
    /// <summary>People grow, and move, more slowly than a captain's coin: a capital held in patinum for a month can saturate to well
    /// below its home, with nothing built or sheltered. The empire's rate does not undergo that: it is measured against the
    /// capital's natural people - what it grows with nothing built, before its first sinking, and their eight would-be holders - so an
    /// unbuilt, unimmigrated capital pays at its own strength, and a capital that slips under shelter pays the slip.</summary>
    public int Citizens { get; set; }
    /// <summary>Whom the Crown answers to, held outside the volumes like the rest of the ledger: a phrase is ninety-six
    /// bytes, and growing the save's most-written dictionary by fifty bytes on fifteen thousand colonies would be too
    /// dear for what it holds.</summary>
    public EmpireIdentity Identity { get; set; }
    /// <summary>The pitch of each alignment, held here rather than in the two hundred and fifty seventh section: what
    /// empire a holder is loyal to belongs to the empire chapter, and the save keeps three volumes in a hundred.</summary>
    public List<CrownPledge> Crown { get; set; } = new();
    /// <summary>
    /// Only these two statuses count as standing. A suspended empire still stands, and every other
    /// status does not.
    /// </summary>
    [JsonIgnore]
    public bool Standing => Status is EmpireStatus.Empire or EmpireStatus.Suspended;
}
