namespace So.Contracts;

/// <summary>Scan one object.</summary>
[Message(1300)]
public sealed record ScanObject
{
    [Field(1)] public Guid CommandId { get; set; }
    [Field(2)] public ScanKindCode Kind { get; set; }
    [Field(3)] public uint ObjectId { get; set; }
    [Field(4)] public bool Deep { get; set; }
}
