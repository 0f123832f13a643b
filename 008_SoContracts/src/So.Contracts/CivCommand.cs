using System;

namespace So.Contracts;

[Message(2201)]
public sealed record CivCommand
{
    /// <summary>Idempotency key; outcomes correlate by it (invariant 15).</summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Code decides which of the later fields are read. The summaries name the code that uses each
    /// one.
    /// </summary>
    [Field(2)] public CivCommandCode Code { get; init; }
    /// <summary>SpaceSystem id of the station's system (Commission).</summary>
    [Field(3)] public uint SiteId { get; init; }
    /// <summary>Stockpile item key (Buy/Sell/SetPrice).</summary>
    [Field(4, MaxLength = 48)]
    public string Item { get; init; } = "";
    /// <summary>Unit count (Buy/Sell) or the new unit price (SetPrice).</summary>
    [Field(5)] public double Quantity { get; init; }
    /// <summary>Commission: did the R083 prompt get an explicit yes.</summary>
    [Field(6)] public bool Confirm { get; init; }

    /// <summary>
    /// The explicit parameterless constructor leaves every field at its default until initializers
    /// set it.
    /// </summary>
    public CivCommand() { }
}
