namespace So.Sim.Licences;

/// <summary>
/// When a pilot joined an alliance, and how many of its members were active.
/// </summary>
public readonly record struct AllianceTie(
    DateTimeOffset Joined,
    int ActiveMembers);
