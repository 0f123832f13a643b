/*
 * Declares the charted-gate list and the single gate entry it holds, each a numbered message with
 * numbered, init-only fields.
 */
namespace So.Contracts;

/// <summary>Charted gates, the route-out gates and the hidden lanes.</summary>
[Message(1547)] public sealed record KnownGates
{
    /// <summary>
    /// Each array defaults to empty rather than null, so a reader can loop over it without a null
    /// check.
    /// </summary>
    [Field(1, MaxLength = 4096)] public KnownGateInfo[] Gates { get; init; } = [];
    [Field(2, MaxLength = 64)] public uint[] RouteOuts { get; init; } = [];
    [Field(3, MaxLength = 1024)] public uint[] HiddenLanes { get; init; } = [];
}

/// <summary>One charted gate.</summary>
[Message(1548)] public sealed record KnownGateInfo
{
    [Field(1)] public uint GateId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public double X { get; init; }
    [Field(4)] public double Y { get; init; }
    /// <summary>
    /// The link gate and system ids sit beside this gate's own GateId and SystemId.
    /// </summary>
    [Field(5)] public uint LinkGateId { get; init; }
    [Field(6)] public uint LinkSystemId { get; init; }
    [Field(7)] public long Toll { get; init; }
    [Field(8, MaxLength = 24)] public string Npc { get; init; } = "";
    [Field(9)] public int LegJumps { get; init; }
    [Field(10)] public int VoidJumps { get; init; }
}
