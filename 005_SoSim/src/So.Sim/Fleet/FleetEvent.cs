using System;
using System.Collections.Generic;

namespace So.Sim.Fleet;

/// <summary>One fleet event: when and where it happened, with optional details.</summary>
public sealed record FleetEvent(
    long Tick, FleetEventKind Kind, Guid Owner, uint FleetId, uint System, uint Body = 0)
{
    /// <summary>
    /// Item and Cause default to empty, not null, so events that carry no item or cause still read
    /// as strings.
    /// </summary>
    public string Item { get; init; } = "";
    public double Tonnes { get; init; }
    public WaitReason Reason { get; init; }
    public string Cause { get; init; } = "";

    /// The fleet state at this instant.
    public bool Live { get; init; }
    public int Pirates { get; init; }
    public int Patrols { get; init; }
    public int Traders { get; init; }
    public int Pilots { get; init; }
    public int Belts { get; init; }
    public int Stations { get; init; }

    /// The deposits a survey reported.
    public IReadOnlyList<double> DepositTonnes { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Both deposit lists start as an empty array when a survey sets none.
    /// </summary>
    public IReadOnlyList<byte> DepositGrades { get; init; } = Array.Empty<byte>();

    /// How many surveyed lodes remain and how many of them are deep sites; -1 when unknown.
    public int Pools { get; init; } = -1;
    public int DeepSites { get; init; } = -1;
}
