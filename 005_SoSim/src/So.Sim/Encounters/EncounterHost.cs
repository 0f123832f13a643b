using So.Sim.Science;

namespace So.Sim.Encounters;

/// <summary>
/// The host an encounter runs against when the world is one pilot's own state: their
/// skills, wallet, hold, fuel, hull, standings and marks, and what the place around them
/// says (region, holder, people, local words). Every change is applied here, within what
/// the pilot has, and answered with what was actually done; what an encounter hands off
/// (jobs, riders, spawns, stories, news) is kept for the game to take up.
/// </summary>
public sealed class EncounterHost : IEncounterWorld
{
    public Dictionary<string, int> Skills { get; } = new(StringComparer.Ordinal);
    public EncounterRegion Region { get; set; } = EncounterRegion.Near;
    public EncounterRegion Band { get; set; } = EncounterRegion.Near;
    public string SystemFaction { get; set; } = "";
    public EncounterStrategic Strategic { get; set; }
    public bool AtBorder { get; set; }
    public bool Docked { get; set; }
    public bool Ships { get; set; }
    public bool Armed { get; set; }
    public bool InConvoy { get; set; }
    public bool NewsAnonymous { get; set; }
    public bool SickbayM { get; set; }
    public bool OwnBankFast { get; set; }
    public double NphHour { get; set; }
    public long Credits { get; set; }
    public double HoldTonnes { get; set; }
    public Dictionary<string, double> Hold { get; } = new(StringComparer.Ordinal);
    public double FuelJumps { get; set; }
    public double FuelCapacity { get; set; }
    /// <summary>The share of the hull left, 1 whole.</summary>
    public double Hull { get; set; } = 1;
    public double CrewBonding { get; set; } = 1;
    public int Comprehension { get; set; }
    public double LanguagePoints { get; private set; }
    public LocalPeople People { get; set; }
    public HashSet<string> Places { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Met { get; } = new(StringComparer.Ordinal);
    public HashSet<uint> Objects { get; } = [];
    public Dictionary<string, double> Standings { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Words { get; } = new(StringComparer.Ordinal);
    /// <summary>Minutes of wanted status, by faction.</summary>
    public Dictionary<string, int> WantedBy { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> Records { get; } = new(StringComparer.Ordinal);
    /// <summary>Sites the pilot could be told of: kind, name and how many jumps away.</summary>
    public List<(string Kind, string Name, int Jumps)> Sites { get; } = [];
    public HashSet<string> Revealed { get; } = new(StringComparer.Ordinal);
    /// <summary>Mysteries solved by anyone; the first solve of each is the world's first.</summary>
    public HashSet<string> Solved { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Cosmetics { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Hulls { get; } = new(StringComparer.Ordinal);
    public List<string> NewsLines { get; } = [];
    public List<JobHandOff> Jobs { get; } = [];
    public List<RiderOrder> Riders { get; } = [];
    public List<SpawnOrder> Spawned { get; } = [];
    public List<string> Stories { get; } = [];
    public List<string> Hunts { get; } = [];
    public List<(string Rival, string Act)> RivalActs { get; } = [];
    public List<(string Heist, string Act)> HeistActs { get; } = [];
    private uint _nextShip = 1;

    public int SkillRank(string skill) => Skills.GetValueOrDefault(skill);
    public bool Wanted => WantedBy.Values.Any(m => m > 0);
    public double HoldUsed => Hold.Values.Sum();
    public double FreeHold => Math.Max(0, HoldTonnes - HoldUsed);
    public bool At(string place) => Places.Contains(place);
    public bool PeopleMet(string people) => Met.Contains(people);
    public double Cargo(string good) => Hold.GetValueOrDefault(good);
    public double Standing(string faction) => Standings.GetValueOrDefault(faction);
    public string Word(string key) => Words.GetValueOrDefault(key);
    public string LargestGood() => Hold.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
        .ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).FirstOrDefault();
    public bool ObjectThere(EncounterRun run) => run.ObjectId != 0 && Objects.Contains(run.ObjectId);
    public bool FirstSolve(string mystery) => Solved.Add(mystery);

    public long GiveCredits(long amount) { Credits += amount; return amount; }
    public long TakeCredits(long amount) { var took = Math.Min(amount, Math.Max(0, Credits)); Credits -= took; return took; }
    public double GiveCargo(string good, double tonnes)
    {
        var got = Math.Min(tonnes, FreeHold);
        if (got > 0) Hold[good] = Cargo(good) + got;
        return got;
    }
    public string GiveSample(string subject, SampleGrade grade)
    {
        var tonnes = ScienceCatalog.Default.Rules.SampleTonnes;
        if (FreeHold < tonnes) return null;
        var item = ScienceCatalog.SampleItem(subject, grade);
        Hold[item] = Cargo(item) + tonnes;
        return item;
    }
    public double TakeCargo(string good, double tonnes)
    {
        var took = Math.Min(tonnes, Cargo(good));
        if (took <= 0) return 0;
        if (Cargo(good) - took <= 1e-9) Hold.Remove(good); else Hold[good] -= took;
        return took;
    }
    public double ChangeFuel(double jumps)
    {
        var was = FuelJumps;
        FuelJumps = Math.Clamp(FuelJumps + jumps, 0, Math.Max(FuelCapacity, FuelJumps));
        return FuelJumps - was;
    }
    public double ChangeStanding(string faction, double points) { Standings[faction] = Standing(faction) + points; return points; }
    public double Damage(double share) { var took = Math.Min(Hull, Math.Max(0, share)); Hull -= took; return took; }
    public bool MakeWanted(string faction, int minutes)
    {
        if (minutes <= 0) return false;
        WantedBy[faction] = Math.Max(WantedBy.GetValueOrDefault(faction), minutes);
        return true;
    }
    /// <summary>A job is issued at its kind's pay: its quantity at the local hourly rate times its K.</summary>
    public IssuedJob IssueJob(JobHandOff job, EncounterRun run)
    {
        Jobs.Add(job);
        return new(true, (long)Math.Round(job.Qty * job.K * NphHour));
    }
    public IssuedJob IssueRider(RiderOrder rider, EncounterRun run)
    {
        if (FreeHold < rider.Qty) return new(false, 0);
        Riders.Add(rider);
        return new(true, rider.Pay == "none" ? 0 : (long)Math.Round(rider.Qty * rider.K * NphHour));
    }
    public int Spawn(SpawnOrder order, EncounterRun run)
    {
        Spawned.Add(order);
        for (var i = 0; i < order.Count; i++)
        {
            var id = _nextShip++;
            run.Ships.Add(id);
            if (order.Role == "object") { run.ObjectId = id; Objects.Add(id); }
        }
        return order.Count;
    }
    public bool GrantCosmetic(string item, bool first) => Cosmetics.Add(item);
    public bool GrantHull(string hull, EncounterRun run) => Hulls.Add(hull);
    public void News(string line) => NewsLines.Add(line);
    public string RevealSite(string kind, int rangeJumps)
    {
        foreach (var s in Sites)
            if ((kind == "any" || s.Kind == kind) && s.Jumps <= rangeJumps && Revealed.Add(s.Name)) return s.Name;
        return null;
    }
    public double LanguageContact(double points, EncounterRun run) { LanguagePoints += points; return points; }
    public long Record(string signal) => Records.GetValueOrDefault(signal);
    public bool OpenStory(string story, EncounterRun run) { Stories.Add(story); return true; }
    public EncounterLine RivalAct(string rival, string act, EncounterRun run) { RivalActs.Add((rival, act)); return null; }
    public bool StartHunt(string hunt, EncounterRun run) { Hunts.Add(hunt); return true; }
    public void HeistAct(string heist, string act, EncounterRun run) => HeistActs.Add((heist, act));
}
