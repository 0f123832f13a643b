using System;

namespace So.Contracts;

/// <summary>
/// A pilot's bug report: a description, optionally with a screenshot and an attachment,
/// and optionally what their client was doing a few seconds before.
/// </summary>
[Message(20)]
public sealed record BugReport
{
    [Field(1, MaxLength = 4000)] public string Description { get; init; } = "";
    /// <summary>
    /// 4194304 bytes is 4 MiB (4 × 1024 × 1024), twice the 2097152-byte (2 MiB) cap on Attachment.
    /// </summary>
    [Field(2, MaxLength = 4194304)] public byte[] Screenshot { get; init; } = Array.Empty<byte>();
    [Field(3, MaxLength = 64)] public string ClientBuild { get; init; } = "";

    /// <summary>Where the pilot was when the report was made: server tick, sector and position.</summary>
    [Field(4)] public GameContext Context { get; init; }

    /// <summary>What kind of problem this is: a bug, a graphics problem, music, and so on.</summary>
    [Field(5, MaxLength = 16)] public string Category { get; init; } = "";

    /// <summary>A file or a log the pilot chose to send with the report.</summary>
    [Field(6, MaxLength = 2097152)] public byte[] Attachment { get; init; } = Array.Empty<byte>();

    /// <summary>The tail of this client's log.</summary>
    [Field(7, MaxLength = 16000)] public string LogTail { get; init; } = "";

    /// <summary>What the machine is: cpu, gpu, memory, renderer, sound.</summary>
    [Field(8, MaxLength = 1000)] public string Hardware { get; init; } = "";

    /// <summary>The client's flight recorder: what it was doing the moment before.</summary>
    [Field(9, MaxLength = 32768)] public byte[] Replay { get; init; } = Array.Empty<byte>();
}

/// <summary>What a report is about: a closed set of categories.</summary>
public static class BugCategories
{
    /// <summary>The closed set a pilot may pick.</summary>
    public static readonly string[] Picker =
    {
        "bug", "graphics", "gameplay", "performance", "chat", "other",
    };

    /// <summary>
    /// Clean accepts Music and "crash" even though neither is in Picker, so they pass through
    /// without being offered to a pilot. Matching is exact and case-sensitive, so "Bug" and null
    /// both clean to empty.
    /// </summary>
    public const string Music = "music";

    /// <summary>The category if it is one of ours, empty if it is anything else.</summary>
    public static string Clean(string? category)
        => category switch
        {
            "crash" => "crash",
            Music => Music,
            _ when Picker.Contains(category) => category!,
            _ => "",
        };
}

/// <summary>Where in the world the client was.</summary>
[Message(21)]
public sealed record GameContext
{
    [Field(1)] public long ServerTick { get; init; }
    [Field(2, MaxLength = 64)] public string SectorId { get; init; } = "";
    [Field(3)] public double PositionX { get; init; }
    [Field(4)] public double PositionY { get; init; }
}
