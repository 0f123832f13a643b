/*
 * Three records, numbered 4002 to 4004, each carrying a serial and a hash as fields 1 and 2; the
 * notice adds a release tick and the reply adds a success flag.
 */
namespace So.Contracts;

[Message(4002)]
public sealed record CatalogNotice
{
    [Field(1)]
    public long Serial { get; init; }

    [Field(2, MaxLength = 32)]
    public string Hash { get; init; } = "";

    [Field(3)]
    public long ReleaseAtTick { get; init; }
}

[Message(4003)]
public sealed record CatalogSwitch
{
    [Field(1)]
    public long Serial { get; init; }

    [Field(2, MaxLength = 32)]
    public string Hash { get; init; } = "";
}

[Message(4004)]
public sealed record CatalogSwitched
{
    [Field(1)]
    public long Serial { get; init; }

    [Field(2, MaxLength = 32)]
    public string Hash { get; init; } = "";

    [Field(3)]
    public bool Ok { get; init; }
}
