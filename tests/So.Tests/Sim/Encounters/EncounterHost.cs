using So.Sim.Encounters;
using So.Sim.Science;

namespace So.Tests.Sim.Encounters;

/// <summary>
/// The world the encounter runner's tests play against: one pilot's skills, wallet, hold, fuel,
/// hull, standings and wanted marks, each change applied within what the pilot has and answered
/// with what was actually done. What the tests never reach throws.
/// </summary>
public sealed class EncounterHost : IEncounterWorld
{
    /// <summary>
    /// Keys compare ordinally, so names differing only in case are different entries.
    /// </summary>
    public Dictionary<string, int> Skills { get; } = new(StringComparer.Ordinal);
    public EncounterRegion Region { get; set; } = EncounterRegion.Near;
    public string SystemFaction { get; set; } = "";
    public double NphHour { get; set; }
    public long Credits { get; set; }
    public double HoldTonnes { get; set; }
    public Dictionary<string, double> Hold { get; } = new(StringComparer.Ordinal);
    public double FuelJumps { get; set; }
    public double FuelCapacity { get; set; }
    /// <summary>The share of the hull left, 1 whole.</summary>
    public double Hull { get; set; } = 1;
    public Dictionary<string, double> Standings { get; } = new(StringComparer.Ordinal);
    /// <summary>Minutes of wanted status, by faction.</summary>
    public Dictionary<string, int> WantedBy { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A skill never set reads as rank 0.
    /// </summary>
    public int SkillRank(string skill) => Skills.GetValueOrDefault(skill);
    /// <summary>
    /// Only positive minutes count, so an entry left at 0 does not make the pilot wanted.
    /// </summary>
    public bool Wanted => WantedBy.Values.Any(m => m > 0);
    public double HoldUsed => Hold.Values.Sum();
    /// <summary>
    /// Never negative, even when the hold carries more than HoldTonnes.
    /// </summary>
    public double FreeHold => Math.Max(0, HoldTonnes - HoldUsed);
    public double Cargo(string good) => Hold.GetValueOrDefault(good);
    public double Standing(string faction) => Standings.GetValueOrDefault(faction);

    /// <summary>
    /// Takes at most what is held and nothing from a balance at or below zero: with 200 credits,
    /// asking 300 takes 200.
    /// </summary>
    public long TakeCredits(long amount) { var took = Math.Min(amount, Math.Max(0, Credits)); Credits -= took; return took; }
    public double GiveCargo(string good, double tonnes)
    {
        var got = Math.Min(tonnes, FreeHold);
        // Only a positive amount is written, so a full hold adds no empty entry.
        if (got > 0) Hold[good] = Cargo(good) + got;
        return got;
    }
    public double TakeCargo(string good, double tonnes)
    {
        var took = Math.Min(tonnes, Cargo(good));
        // Nothing held means nothing taken and the hold left untouched.
        if (took <= 0) return 0;
        // A leftover within 1e-9 drops the entry, so rounding never leaves a trace of cargo
        // behind.
        if (Cargo(good) - took <= 1e-9) Hold.Remove(good); else Hold[good] -= took;
        return took;
    }
    public double ChangeFuel(double jumps)
    {
        var was = FuelJumps;
        // The ceiling is the larger of capacity and current fuel, so a tank already over capacity
        // is not cut by the change. With 4 of 6, adding 5 gives 6 and returns 2.
        FuelJumps = Math.Clamp(FuelJumps + jumps, 0, Math.Max(FuelCapacity, FuelJumps));
        return FuelJumps - was;
    }
    /// <summary>
    /// Standings have no bounds, so the asked points are always the points applied.
    /// </summary>
    public double ChangeStanding(string faction, double points) { Standings[faction] = Standing(faction) + points; return points; }
    /// <summary>
    /// A negative share does nothing, and no more hull is taken than is left: at 0.1 hull, 0.2
    /// damage takes 0.1.
    /// </summary>
    public double Damage(double share) { var took = Math.Min(Hull, Math.Max(0, share)); Hull -= took; return took; }
    public bool MakeWanted(string faction, int minutes)
    {
        if (minutes <= 0) return false;
        // Keeps the longer of the old and new marks, so a shorter one never cuts an existing mark.
        WantedBy[faction] = Math.Max(WantedBy.GetValueOrDefault(faction), minutes);
        return true;
    }

    /// <summary>
    /// Members the runner's tests do not reach throw, so any unexpected use fails the test loudly.
    /// </summary>
    public EncounterRegion Band => throw new NotSupportedException();
    public EncounterStrategic Strategic => throw new NotSupportedException();
    public bool AtBorder => throw new NotSupportedException();
    public bool Docked => throw new NotSupportedException();
    public bool Ships => throw new NotSupportedException();
    public bool Armed => throw new NotSupportedException();
    public bool InConvoy => throw new NotSupportedException();
    public bool NewsAnonymous => throw new NotSupportedException();
    public bool SickbayM => throw new NotSupportedException();
    public bool OwnBankFast => throw new NotSupportedException();
    public double CrewBonding => throw new NotSupportedException();
    public int Comprehension => throw new NotSupportedException();
    public LocalPeople People => throw new NotSupportedException();
    public bool At(string place) => throw new NotSupportedException();
    public bool PeopleMet(string people) => throw new NotSupportedException();
    public string Word(string key) => throw new NotSupportedException();
    public string LargestGood() => throw new NotSupportedException();
    public bool ObjectThere(EncounterRun run) => throw new NotSupportedException();
    public bool FirstSolve(string mystery) => throw new NotSupportedException();
    public long GiveCredits(long amount) => throw new NotSupportedException();
    public string GiveSample(string subject, SampleGrade grade) => throw new NotSupportedException();
    public IssuedJob IssueJob(JobHandOff job, EncounterRun run) => throw new NotSupportedException();
    public IssuedJob IssueRider(RiderOrder rider, EncounterRun run) => throw new NotSupportedException();
    public int Spawn(SpawnOrder order, EncounterRun run) => throw new NotSupportedException();
    public bool GrantCosmetic(string item, bool first) => throw new NotSupportedException();
    public bool GrantHull(string hull, EncounterRun run) => throw new NotSupportedException();
    public void News(string line) => throw new NotSupportedException();
    public string RevealSite(string kind, int rangeJumps) => throw new NotSupportedException();
    public double LanguageContact(double points, EncounterRun run) => throw new NotSupportedException();
    public long Record(string signal) => throw new NotSupportedException();
    public bool OpenStory(string story, EncounterRun run) => throw new NotSupportedException();
    public EncounterLine RivalAct(string rival, string act, EncounterRun run) => throw new NotSupportedException();
    public bool StartHunt(string hunt, EncounterRun run) => throw new NotSupportedException();
    public void HeistAct(string heist, string act, EncounterRun run) => throw new NotSupportedException();
}
