namespace So.Contracts;

/// <summary>
/// One cargo row of a hack manifest: the ship, its hull, the good, its tonnage,
/// value and next system.
/// </summary>
[Message(1565)]
public sealed record HackManifestRow
{
    /// <summary>
    /// The ship's id.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public string Ship { get; init; } = "";

    /// <summary>
    /// The hull name.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string Hull { get; init; } = "";

    /// <summary>
    /// The good's type name.
    /// </summary>
    [Field(3, MaxLength = 64)]
    public string Good { get; init; } = "";

    /// <summary>
    /// Tonnes of the good.
    /// </summary>
    [Field(4)]
    public double Tonnes { get; init; }

    /// <summary>
    /// The cargo's value.
    /// </summary>
    [Field(5)]
    public long Value { get; init; }

    /// <summary>
    /// Destination system id.
    /// </summary>
    [Field(6)]
    public uint NextSystem { get; init; }
}

/// <summary>
/// The cargo manifest for one hack, with the system and body of its market.
/// </summary>
[Message(1564)]
public sealed record HackManifest
{
    /// <summary>
    /// The market's system.
    /// </summary>
    [Field(1)]
    public uint System { get; init; }

    /// <summary>
    /// And its body.
    /// </summary>
    [Field(2)]
    public uint Body { get; init; }

    /// <summary>
    /// The manifest rows.
    /// </summary>
    [Field(3, MaxLength = 32)]
    public HackManifestRow[] Rows { get; init; } = [];
}
