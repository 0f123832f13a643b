/*
 * Declares the colony messages: a query naming a body by id, a view holding at most 64 colony
 * entries plus an All flag, and one flat command record that carries every command field side by
 * side.
 */
using System;

namespace So.Contracts;

[Message(861)]
public sealed record ColonyQuery
{
    [Field(1)]
    public uint BodyId { get; init; }
}

[Message(862)]
public sealed record ColonyView
{
    /// <summary>
    /// Defaults to an empty array, not null, so a view built without colonies still has zero
    /// entries.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public ColonyInfo[] Colonies { get; init; } = Array.Empty<ColonyInfo>();

    [Field(2)]
    public bool All { get; init; }
}

[Message(863)]
public sealed record ColonyCommand
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public ColonyCommandCode Kind { get; init; }

    [Field(3)]
    public uint BodyId { get; init; }

    [Field(4, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(5)]
    public double Quantity { get; init; }

    [Field(6)]
    public bool TradeOn { get; init; }

    [Field(7)]
    public long AllowancePerWeek { get; init; }

    [Field(8)]
    public double ReserveDays { get; init; }

    [Field(9)]
    public int Index { get; init; }

    [Field(10)]
    public int Target { get; init; }
}
