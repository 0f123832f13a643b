namespace So.Contracts;

/// <summary>Out, full rummage state: label, cache, remaining, every found row.</summary>
[Message(2206u)]
public sealed record RuinResult
{
    [Field(1)]
    public Guid CommandId { get; set; }

    [Field(2)]
    public uint SiteId { get; set; }

    [Field(3, MaxLength = 64)]
    public string Label { get; set; } = "";

    [Field(4, MaxLength = 8)]
    public CargoLine[] Found { get; set; } = [];

    [Field(5)]
    public bool Cache { get; set; }

    [Field(6)]
    public double Left { get; set; }

    [Field(7, MaxLength = 4)]
    public string[] Lines { get; set; } = [];
}
