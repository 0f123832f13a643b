namespace So.Sim.Fleet;

/// <summary>Where the escorted leader is and what it is doing: its system, ship,
/// the body it is docked at, its target, the system it is charging a jump to,
/// when it departed, whether the hop is part of a chain, and whether it was destroyed</summary>
public readonly record struct EscortLeader
{
    public uint System { get; init; }
    public uint Ship { get; init; }
    public uint DockedBody { get; init; }
    public uint Target { get; init; }
    public uint? ChargingTo { get; init; }
    public long DepartTick { get; init; }
    public bool ChainHop { get; init; }
    public bool Destroyed { get; init; }
}

/// <summary>
/// Offline situations carry zero for System and Docked, so check Online before reading them.
/// Equality compares all seven fields, so a change to the worker's hold or attack alone makes two
/// situations differ.
/// </summary>
public readonly record struct EscortSituation(bool Online, uint System, uint Docked,
    uint? Charging, bool Destroyed, bool Hold, uint Attack)
{
    /// <summary>The leader as the worker sees it, or an offline situation when there is
    /// no leader; hold and attack always come from the worker</summary>
    public static EscortSituation Of(EscortLeader? l, Worker w) => l is { } v
        ? new(true, v.System, v.DockedBody, v.ChargingTo, v.Destroyed, w.EscortHold, w.EscortAttack)
        : new(false, 0, 0, null, false, w.EscortHold, w.EscortAttack);
}
