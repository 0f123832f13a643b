using System.Buffers;

namespace So.Contracts;

/// <summary>One standing racial-history note at a system.</summary>
[Message(1151)]
public sealed record HistorySiteInfo
{
    /// <summary>Monument id.</summary>
    [Field(1)] public uint SiteId { get; init; }
    /// <summary>Hosting global system.</summary>
    [Field(2)] public uint SystemId { get; init; }
    /// <summary>Kind code.</summary>
    [Field(3)] public HistorySiteKindCode Kind { get; init; }
    /// <summary>Local X.</summary>
    [Field(4)] public double X { get; init; }
    /// <summary>Local Y.</summary>
    [Field(5)] public double Y { get; init; }
    /// <summary>Singleton body id, or zero.</summary>
    [Field(6)] public uint BodyId { get; init; }
    /// <summary>Primary display label (native or roman per settings).</summary>
    [Field(7, MaxLength = 64)] public string Label { get; init; } = "";
    /// <summary>Harvested snippet.</summary>
    [Field(8, MaxLength = 240)] public string Snippet { get; init; } = "";
    /// <summary>Native/romanized presentation.</summary>
    [Field(9)] public AlienText Native { get; init; }
    /// <summary>Years since noted.</summary>
    [Field(10)] public int YearsAgo { get; init; }
    /// <summary>True for a first finding.</summary>
    [Field(11)] public bool FirstFinder { get; init; }
    /// <summary>Stone or plaque monument model.</summary>
    [Field(12, MaxLength = 48)] public string Model { get; init; } = "";
    /// <summary>True when the snippet is rendered by the model.</summary>
    [Field(13)] public bool Inscribed { get; init; }
}

/// <summary>Response to <see cref="HistoryScan"/>.</summary>
[Message(1152)]
public sealed record HistoryNotes
{
    /// <summary>Up to 1024 standing notes.</summary>
    [Field(1, MaxLength = 1024)] public HistorySiteInfo[] Sites { get; init; } = [];
    /// <summary>Whether the system was visited.</summary>
    [Field(2)] public bool Scanned { get; init; }
    /// <summary>Scanned system id.</summary>
    [Field(3)] public uint SystemId { get; init; }
    /// <summary>Total found count.</summary>
    [Field(4)] public int Found { get; init; }
}
