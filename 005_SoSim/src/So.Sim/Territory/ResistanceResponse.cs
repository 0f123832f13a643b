namespace So.Sim.Territory;

/// <summary>A position in the same grid as <see cref="Production.WorldPos"/> and invasions. Public
/// content holds strategic features; private player records hold the planet or station addresses.</summary>
public readonly record struct HoldingRef(uint System, uint Body) : IComparable<HoldingRef>
{
    /// <summary>
    /// Orders by system first, then body, so 1/9 sorts before 2/0.
    /// </summary>
    public int CompareTo(HoldingRef o) => System != o.System ? System.CompareTo(o.System) : Body.CompareTo(o.Body);
    public override string ToString() => $"{System}/{Body}";
}

/// <summary>Planetary forces an owner can commit. Player detail stays abstract: orbital and surface
/// defences become strength, not a named stock that combat can claim to observe precisely.</summary>
public sealed record DefenseGroup(uint Id, Guid Owner, HoldingRef Home, double Strength, bool MayHelp = true)
{
    /// <summary>Territorial innovation default: defences respond below roughly half a lightyear.</summary>
    public double Boundary { get; init; } = 6000.0;
}

/// <summary>An owned occupied body currently bringing strength to bear against a defence. This does
/// not change ownership; it only bounds how ready that holding is to help elsewhere.</summary>
public readonly record struct DefenseAttack(HoldingRef Holding, double Threat);

/// <summary>A committed defender that could still be recalled before its deciding arrival takes
/// effect. After that point the result belongs to combat resolution.</summary>
public readonly record struct DefenseCommitment(uint Group, HoldingRef Target, double ThreatAtCommit, double Since);

public sealed record ResponseSkills(
    int Reach,
    Func<HoldingRef, double?>? ManualReserve = null,
    bool HoldIfOutmatched = false,
    bool Reassess = false)
{
    /// <summary>Ranks 3..5 can hold away from local supply; regional command raises the ceiling.
    /// Marshal adds the momentum betting rule rather than a separate geographical distance table.</summary>
    public static int ReachFor(int defenseCoordination, int regionalCommand, int marshal = 0)
    {
        // Coordination 1 to 2 gives 1, 3 to 4 gives 2, and 5 or more gives 3.
        var baseRank = defenseCoordination >= 5 ? 3
            : defenseCoordination >= 3 ? 2
            : defenseCoordination >= 1 ? 1 : 0;
        // Regional command 1 gives 2, and 2 or more gives 3.
        var regional = regionalCommand >= 2 ? 3 : regionalCommand >= 1 ? 2 : 0;
        // With no coordination the reach stays 0, whatever regional command or marshal add.
        // Otherwise it is the higher of the two ranks plus marshal, with negative marshal ignored.
        // For example, coordination 1, regional 2 and marshal 1 give max(1, 3) + 1 = 4.
        return baseRank == 0 ? 0 : Math.Max(baseRank, regional) + Math.Max(0, marshal);
    }

    public static ResponseSkills None { get; } = new(0);
}
