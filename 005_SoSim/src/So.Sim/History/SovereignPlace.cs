using So.Catalog;

namespace So.Sim.History;

/// <summary>
/// The legible <b>address</b> of a placed sovereign: <b>where the place is</b>
/// (<see cref="System"/> and its <see cref="Station"/>) and <b>what it is for</b>
/// (<see cref="ElderSite"/> and the <see cref="Vault"/>).
/// </summary>
/// <param name="System">The sovereign's own system — where it was <i>seeded</i>, not where it was met.</param>
/// <param name="Lane">The named lane taken from its public contact to its seed.</param>
/// <param name="ElderSite">The committed Elder artefact that names what the place is <i>for</i>.</param>
/// <param name="Arrival">Where a traveller <i>lands</i>.</param>
/// <param name="Station">The interior anchor of the place.</param>
/// <param name="StationRadius">The radius around <see cref="Station"/>.</param>
/// <param name="Vault">The stellar vault the sovereign is sited at.</param>
/// <param name="Scar">Whether the sovereign arrives to an unhealed grievance.</param>
/// <param name="Drones">The sites of the agents it seats.</param>
/// <param name="RefugeJumps">Jumps from the seed to <see cref="Arrival"/> — the refuge leg.</param>
/// <param name="CoreJumps">Jumps from <see cref="Arrival"/> to <see cref="Station"/> — the station leg.</param>
/// <param name="DeadEnd">Whether the journey ends in a dead end.</param>
public sealed record SovereignPlace(
    uint System,
    uint Lane,
    int ElderSite,
    Vec2 Arrival,
    Vec2 Station,
    double StationRadius,
    Vec2 Vault,
    bool Scar,
    IReadOnlyList<DroneSite> Drones,
    int RefugeJumps,
    int CoreJumps,
    bool DeadEnd);
