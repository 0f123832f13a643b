
/*
 * Message records for loading a quantity of a named item from storage and storing one into it;
 * Item defaults to an empty string.
 */
namespace So.Contracts;

[Message(548)]
public sealed record LoadFromStorage
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(3)] public double Quantity { get; init; }
}

[Message(6608)]
public sealed record StoreInStorage
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(3)] public double Quantity { get; init; }
    [Field(4)] public bool All { get; init; }
}
