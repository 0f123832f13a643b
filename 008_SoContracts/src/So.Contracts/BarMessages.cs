
namespace So.Contracts;

// A typed view a bar carries. Not on any stream — it nests inside BarView.

/// <summary>One posted contract on a board-kind bar (job, contract, building).</summary>
[Message(1554)]
public sealed record BarJobInfo
{
    /// <summary>The job id, for the ack and the refusal toast.</summary>
    [Field(1, MaxLength = 48)] public string Id { get; init; } = "";

    [Field(2)] public JobKindCode Kind { get; init; }

    /// <summary>Who posted it: 0 intel, 1 a pilot, 2 a settlement.</summary>
    [Field(3)] public int Giver { get; init; }

    /// <summary>
    /// A system id, the same type as BarView.SystemId and BoardsView.SystemId.
    /// </summary>
    [Field(4)] public uint TargetSystem { get; init; }

    [Field(5, MaxLength = 64)] public string TargetName { get; init; } = "";

    /// <summary>
    /// Reward and Deposit are longs, the same width as the money figures in BarView.
    /// </summary>
    [Field(6)] public long Reward { get; init; }
    [Field(7)] public long Deposit { get; init; }

    /// <summary>Danger tier, 1..5 — the lane colour.</summary>
    [Field(8)] public int Tier { get; init; }

    [Field(9)] public bool Taken { get; init; }
}
