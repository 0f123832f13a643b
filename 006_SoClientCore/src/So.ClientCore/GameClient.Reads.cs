using So.Contracts;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Skills;
using So.Sim.Social;

namespace So.ClientCore;

/// <summary>Reads the other parts of the client call by name: docked, the hull as the flight
/// model flies it, a jump's charge, the skill set's piracy and technology standing, the
/// transmission log's open lines and a body's resource lines.</summary>
public sealed partial class GameClient
{
    /// <summary>The origin every site storm's field is made with (<see cref="So.Sim.Survey.AnywhereSites.Storm"/>).</summary>
    private const string OfSiteStorm = "ion_storm";

    public bool IsDocked => DockedBody.HasValue;

    /// <summary>The hull as the server flies it: under a tackle's dampening while one holds the ship.</summary>
    private HullStats Flown(HullStats stats) => Damped is { } d ? So.Sim.Combat.Dampening.Apply(stats, d) : stats;

    /// <summary>Ticks this ship's own drive charges for a jump, with the pilot's charge cuts. A leg
    /// that skips links charges like any other: a skip costs fuel (<see cref="LongJumps"/>), not time.</summary>
    public int JumpEstimateTicks(int skipped)
    {
        var hull = OwnFit.Hull;
        return JumpCharge.Ticks(hull, Math.Max(0, -HullClassSkills.From(Skills).ChargeCut(hull, false, false)));
    }

    /// <summary>A transmission still open: not yet studied, or waiting for a reply.</summary>
    private static bool OpenStudy(AlienTransmission t) => !t.Studied || t.CanReply && !t.Replied;

    /// <summary>Every faction book the server reported: (faction, level, member).</summary>
    private IEnumerable<(string, StandingLevel, bool)> Books() =>
        (Standing?.Factions ?? []).Select(f => (f.Faction, (StandingLevel)(byte)f.Level, f.Member));

    /// <summary>The pilot's access in the piracy line: the best pirate book's rank.</summary>
    private int PiracyAccess() => PiracySkills.Access(Books());

    /// <summary>The pilot's technology standing for the skill set's machine and living lines.</summary>
    private TechLines.Pilot TechPilot() => TechLines.From(Origin, ActiveTech, Books(), false);

    /// <summary>The resource lines of a body: hidden until it is scanned, then as far as the
    /// prospecting and deposit mapping skills read them.</summary>
    public IReadOnlyList<string> BodyResourceLines(uint system, uint body) =>
        KnowledgeText.DepositLines(Galaxy.Find(system)?.Bodies.FirstOrDefault(b => b.Id == body), system,
            ScanOf(ScanKindCode.Body, system, body) is not null,
            Skills.Rank(KnowledgeText.OrbitalProspectingId), Skills.Rank(KnowledgeText.DepositMappingId));
}
