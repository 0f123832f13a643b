using So.Sim.Science;

namespace So.Sim.Encounters;

/// <summary>
/// The world an encounter runs against: what the director and the runner read about the
/// pilot and the place (skills, region, faction, hold, wallet, standing), and the hooks
/// an outcome's effects call to change them. The host fills it; every change answers what
/// it actually did, which is what the aftermath lines report.
/// </summary>
public interface IEncounterWorld
{
    /// <summary>The pilot's rank in a skill, 0 untrained.</summary>
    int SkillRank(string skill);

    /// <summary>Where the pilot is: the placement, and the band beneath it.</summary>
    EncounterRegion Region { get; }
    EncounterRegion Band { get; }

    /// <summary>The faction holding the system, "" for none.</summary>
    string SystemFaction { get; }
    EncounterStrategic Strategic { get; }
    bool AtBorder { get; }
    bool Docked { get; }
    /// <summary>Whether other ships are about, for scenes that need one.</summary>
    bool Ships { get; }
    bool Wanted { get; }
    bool Armed { get; }
    bool InConvoy { get; }
    /// <summary>Whether news of the pilot goes out under "a pilot".</summary>
    bool NewsAnonymous { get; }

    /// <summary>The local port's hourly pay, which credit effects are scaled by.</summary>
    double NphHour { get; }
    long Credits { get; }
    double FreeHold { get; }
    double HoldUsed { get; }
    double FuelJumps { get; }
    /// <summary>Whether the ship carries a medium sickbay, where the chief surgeon teaches.</summary>
    bool SickbayM { get; }
    /// <summary>Whether the pilot's own clone bank wakes the dead fast.</summary>
    bool OwnBankFast { get; }
    double CrewBonding { get; }
    /// <summary>The pilot's comprehension band of the local people's tongue.</summary>
    int Comprehension { get; }
    LocalPeople People { get; }

    bool At(string place);
    bool PeopleMet(string people);
    double Cargo(string good);
    double Standing(string faction);
    /// <summary>A local word's value here, null where the place cannot answer it.</summary>
    string Word(string key);
    string LargestGood();
    bool ObjectThere(EncounterRun run);
    bool FirstSolve(string mystery);

    long GiveCredits(long amount);
    long TakeCredits(long amount);
    double GiveCargo(string good, double tonnes);
    string GiveSample(string subject, SampleGrade grade);
    double TakeCargo(string good, double tonnes);
    double ChangeFuel(double jumps);
    double ChangeStanding(string faction, double points);
    double Damage(double share);
    bool MakeWanted(string faction, int minutes);
    IssuedJob IssueJob(JobHandOff job, EncounterRun run);
    IssuedJob IssueRider(RiderOrder rider, EncounterRun run);
    int Spawn(SpawnOrder order, EncounterRun run);
    bool GrantCosmetic(string item, bool first);
    bool GrantHull(string hull, EncounterRun run);
    void News(string line);
    string RevealSite(string kind, int rangeJumps);
    double LanguageContact(double points, EncounterRun run);
    long Record(string signal);
    bool OpenStory(string story, EncounterRun run);
    EncounterLine RivalAct(string rival, string act, EncounterRun run);
    bool StartHunt(string hunt, EncounterRun run);
    void HeistAct(string heist, string act, EncounterRun run);
}

/// <summary>The strategic picture of the pilot's system, read by a scenario's weights.</summary>
public readonly record struct EncounterStrategic(bool Front, bool Blockade, double Unrest, bool Breakaway, bool HostilePair);

/// <summary>The people living where the pilot is: who they are, the voice they speak in,
/// whether the pilot has heard them yet, and whether this is their home.</summary>
public sealed record LocalPeople(uint Id, string Name, string Voice, bool Heard, bool Home);
