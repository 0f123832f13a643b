
namespace So.Contracts;

[Message(2300)]
public sealed record AlertQuery
{
    [Field(1)] public bool Fresh { get; init; }
}

[Message(2301)]
public sealed record AlertSettings
{
    [Field(1, MaxLength = 128)] public string PageUrl { get; init; } = "";
    /// <summary>Whether this platform can attach an OS push device at all.</summary>
    [Field(2)] public bool PushAvailable { get; init; }
    /// <summary>Devices reported by the platform.</summary>
    [Field(3)] public int PushDevices { get; init; }
    /// <summary>Whether a deliverable email endpoint is connected.</summary>
    [Field(4)] public bool EmailAvailable { get; init; }
    /// <summary>Current recipient state.</summary>
    [Field(5)] public bool EmailEnabled { get; init; }
    [Field(6)] public long EmailRevision { get; init; }
    /// <summary>
    /// Note is capped at 160 characters. QrModules below holds at most 1024 characters, so at one
    /// character per module it fits a QrSize of at most 32, since 32 × 32 = 1024.
    /// </summary>
    [Field(7, MaxLength = 160)] public string Note { get; init; } = "";
    /// <summary>QR module count; the client draws it locally, no image is carried.</summary>
    [Field(8)] public int QrSize { get; init; }
    /// <summary>Row-major QR modules.</summary>
    [Field(9, MaxLength = 1_024)] public string QrModules { get; init; } = "";
    /// <summary>Current daily email allowance.</summary>
    [Field(10)] public int EmailPerDay { get; init; }
}

[Message(2302)]
public sealed record AlertCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public AlertCommandCode Code { get; init; }
    [Field(3)] public long Revision { get; init; }
}
