using System.Globalization;
using System.Text.Json.Serialization;
using So.Sim.Logistics;

namespace So.Sim.Encounters;

/// <summary>A contact's rival record: tallies, lead, the open race and recent events.</summary>
public sealed class RivalRecord
{
    public int Races { get; set; }
    public int Won { get; set; }
    public int Lost { get; set; }
    public int Fled { get; set; }
    public int Stolen { get; set; }
    public int Insults { get; set; }
    /// <summary>Tiers the rival runs ahead of the pilot — raises its tier, race speed and steal chance.</summary>
    public int Lead { get; set; }
    public bool Retired { get; set; }
    public long RetiredAt { get; set; }
    /// <summary>The job of the pilot's open race with this rival, or the empty string.</summary>
    public string RaceJob { get; set; } = "";
    /// <summary>
    /// Cleared only by EndRace, which Lose and Win both call.
    /// </summary>
    [JsonIgnore] public bool Racing => RaceJob.Length > 0;
    /// <summary>Where the race started.</summary>
    public string RacePlace { get; set; } = "";
    public uint RaceSystem { get; set; }
    public uint RaceBody { get; set; }
    public long RaceStart { get; set; }
    /// <summary>When the rival finishes the race.</summary>
    public long RaceEnds { get; set; }
    /// <summary>When the rival last stole a job.</summary>
    public long LastSteal { get; set; }
    /// <summary>Recent events, newest first.</summary>
    public List<RivalEvent> Events { get; set; } = [];
}

public sealed class RivalEvent
{
    public string Kind { get; set; } = "";
    public string Place { get; set; } = "";
    public long At { get; set; }
    public double Minutes { get; set; }
    public bool Quoted { get; set; }
}

/// <summary>The recurring rival: stats scaling with the pilot's own tier, a head-to-head race, a job steal, a hail.
/// No random stream is consumed; the caller supplies every roll.</summary>
public static class Rivals
{
    public const string Kestrel = "kestrel_vane";
    public const string KestrelName = "Kestrel Vane";
    public static readonly string[] Known = [Kestrel];
    public static readonly string[] Variables = ["race_place", "race_time", "job_place", "ran_place", "wins"];
    public const int LeadTiersMax = 1;
    public const int WinsToRetire = 3;
    public const int MaxEvents = 12;
    public const string RaceLost = "race_lost";
    public const string RaceWon = "race_won";
    public const string Ran = "ran";
    public const string JobStolen = "stolen";
    public const string Insulted = "insult";
    public const string HailMeet = "rival.kestrel_meet";
    public const string HailPlain = "rival.kestrel_hail";
    public const string HailLost = "rival.kestrel_lost";
    public const string HailWon = "rival.kestrel_won";
    public const string HailRan = "rival.kestrel_ran";
    public const string HailStole = "rival.kestrel_stole";
    public const string HailStoleLost = "rival.kestrel_stole_lost";
    public const string HailYield = "rival.kestrel_yield";
    public const string HailWork = "rival.kestrel_work";
    /// <summary>The text ids of the rival's notes.</summary>
    public const string Notes = "rival.kestrel_notes";
    public const string NoteTook = "notes/took/o/0";
    public const string NoteWon = "notes/won/o/0";
    public const string NoteLost = "notes/lost/o/0";
    public const string NoteRetired = "notes/retired/o/0";
    public const int RaceMinJumps = 2, RaceMaxJumps = 3;
    public const long StealCooldownSeconds = 72_000; // 20h
    public const double HailWaitHours = 3;
    public const int HailAfterJumps = 1;
    public const double HailLapseDays = 30;
    public const double WorkWaitHours = 72;

    /// <summary>
    /// Lead counts as 0 to LeadTiersMax and the result is clamped to 0–6. E.g. pilot 6 with lead 1
    /// stays at 6.
    /// </summary>
    public static int Tier(int pilotTier, RivalRecord r) => Math.Clamp(pilotTier + Math.Clamp(r.Lead, 0, LeadTiersMax), 0, 6);
    /// <summary>
    /// E.g. 3 jumps: (4 + 9) × 0.8 = 10.4 minutes with a lead, or × 0.95 = 12.35 without one. Fewer
    /// than one jump counts as one.
    /// </summary>
    public static double RaceMinutes(int jumps, int lead) => (4.0 + 3 * Math.Max(1, jumps)) * (lead >= 1 ? 0.8 : 0.95);
    public static double StealChance(RivalRecord r) => r.Lead >= 1 ? 0.40 : 0.25;
    /// <summary>The job kinds a rival can steal.</summary>
    public static bool Stealable(JobKind kind) => kind == JobKind.Bounty || kind == JobKind.Hunt || kind == JobKind.Survey ||
                                                  kind == JobKind.Salvage || kind == JobKind.Rescue || kind == JobKind.FuelRelief ||
                                                  kind == JobKind.HazardData || kind == JobKind.Resurvey;

    static void Add(RivalRecord r, string kind, string place, long now, double minutes = 0)
    {
        // Newest first; past MaxEvents the oldest entries are dropped.
        r.Events.Insert(0, new RivalEvent { Kind = kind, Place = place, At = now, Minutes = Math.Round(minutes, 1) });
        if (r.Events.Count > MaxEvents) r.Events.RemoveRange(MaxEvents, r.Events.Count - MaxEvents);
    }

    public static void Lose(RivalRecord r, string place, double minutes, long now)
    {
        // A loss raises the lead, capped at LeadTiersMax. Nothing shown here lowers it.
        r.Races++; r.Lost++; r.Lead = Math.Min(LeadTiersMax, r.Lead + 1);
        Add(r, RaceLost, place, now, minutes);
        EndRace(r);
    }

    /// <returns>true when this win is the one that retires the rival.</returns>
    public static bool Win(RivalRecord r, string place, double minutes, long now)
    {
        r.Races++; r.Won++;
        Add(r, RaceWon, place, now, minutes);
        EndRace(r);
        // True only on the win that first reaches WinsToRetire. Later wins still count but return
        // false.
        if (r.Won < WinsToRetire || r.Retired) return false;
        r.Retired = true; r.RetiredAt = now;
        return true;
    }

    public static void Steal(RivalRecord r, string place, long now) { r.Stolen++; r.LastSteal = now; Add(r, JobStolen, place, now); }
    public static void RanFrom(RivalRecord r, string place, long now) { r.Fled++; Add(r, Ran, place, now); }
    public static void Insult(RivalRecord r, string place, long now) { r.Insults++; Add(r, Insulted, place, now); }

    public static void StartRace(RivalRecord r, string job, uint system, uint body, string place, long now, double minutes)
    {
        r.RaceJob = job; r.RaceSystem = system; r.RaceBody = body; r.RacePlace = place; r.RaceStart = now;
        // Rounded to whole seconds, e.g. 10.4 minutes gives 624 s.
        r.RaceEnds = now + (long)Math.Round(minutes * 60);
    }

    static void EndRace(RivalRecord r) { r.RaceJob = ""; r.RaceSystem = 0; r.RaceBody = 0; r.RacePlace = ""; r.RaceStart = 0; r.RaceEnds = 0; }

    /// <summary>Whether a steal fires on this roll: the rival is neither retired nor racing, the cooldown has
    /// passed and the roll is under the chance.</summary>
    public static bool StealDue(RivalRecord r, long now, double roll, double? chance = null) =>
        !r.Retired && !r.Racing && now - r.LastSteal >= StealCooldownSeconds && roll < (chance ?? StealChance(r));

    /// <summary>The next hail: the newest event not yet quoted picks the line and fills its tokens; a retired
    /// rival only offers work.</summary>
    public static (string Headline, Dictionary<string, string> Tokens) NextHail(RivalRecord r)
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var inv = CultureInfo.InvariantCulture;
        // The newest lost race fills the race tokens even when the chosen line is about another
        // event.
        var lost = r.Events.FirstOrDefault(e => e.Kind == RaceLost);
        if (lost != null) { tokens["race_place"] = lost.Place; tokens["race_time"] = lost.Minutes.ToString("0.#", inv); }
        tokens["wins"] = r.Won.ToString(inv);
        // Returns before anything is marked quoted, so a retired rival's events stay unquoted.
        if (r.Retired) return (HailWork, tokens);
        var step = r.Events.FirstOrDefault(e => !e.Quoted);
        string line;
        switch (step?.Kind)
        {
            case JobStolen:
                tokens["job_place"] = step!.Place;
                line = lost == null ? HailStole : HailStoleLost;
                // A steal line that mentions the loss uses it up, so it is not quoted again.
                if (lost != null) lost.Quoted = true;
                break;
            case RaceLost:
                line = HailLost;
                break;
            case RaceWon:
                // A win overwrites the race tokens taken from any earlier loss.
                tokens["race_place"] = step!.Place; tokens["race_time"] = step.Minutes.ToString("0.#", inv);
                line = HailWon;
                break;
            case Ran:
                tokens["ran_place"] = step!.Place;
                line = HailRan;
                break;
            default:
                line = HailPlain;
                break;
        }
        // Only the chosen event is marked; the next hail picks the newest event still unquoted.
        if (step != null) step.Quoted = true;
        return (line, tokens);
    }

    /// <summary>The one rival record for a key — created on demand, attached to the contact with that key
    /// (remembered as a rival when the game has met no-one with that key).</summary>
    public static RivalRecord Of(EncounterAccount doc, string key, string name, long now)
    {
        var npc = doc.Npc(key) ?? doc.Remember(key, name, 0, "rival", now);
        // Reuses the record the contact already holds, so repeated calls share one tally.
        return npc.Rival ??= new RivalRecord();
    }
}
