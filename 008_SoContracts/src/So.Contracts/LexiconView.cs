using System;

namespace So.Contracts;

// Codec surface for the Arcanum's Lexicon application.

/// <summary>A lexicon overview entry's display data.</summary>
[Message(2102)]
public sealed record TextItemInfo
{
    /// <summary>The item's id (a unique lore text, or an acquired lexicon).</summary>
    [Field(1)]
    public Guid ItemId { get; init; }

    /// <summary>The player-given label.</summary>
    [Field(2, MaxLength = 64)]
    public string Label { get; init; } = "";

    /// <summary>The lore text's alien language code.</summary>
    [Field(3)]
    public uint Language { get; init; }

    /// <summary>Whether the text is readable in the puzzle.</summary>
    [Field(4)]
    public bool Readable { get; init; }

    /// <summary>Whether the text has been studied into its lexicons.</summary>
    [Field(5)]
    public bool Studied { get; init; }

    /// <summary>The alien text's send-ready form.</summary>
    [Field(6)]
    public AlienText Text { get; init; }
}

/// <summary>A lexicographical archive entry's display data.</summary>
[Message(2103)]
public sealed record ArchiveEntryInfo
{
    /// <summary>The entry's index within its language record image.</summary>
    [Field(1)]
    public uint Index { get; init; }

    /// <summary>The description's alien text.</summary>
    [Field(2)]
    public AlienText Text { get; init; }

    /// <summary>The entry's price in credits.</summary>
    [Field(3)]
    public long Price { get; init; }

    /// <summary>Whether the entry has already been bought.</summary>
    [Field(4)]
    public bool Owned { get; init; }
}

/// <summary>A laboratory study's display data.</summary>
[Message(2104)]
public sealed record LabStudyInfo
{
    /// <summary>The language the study is for.</summary>
    [Field(1)]
    public uint Language { get; init; }

    /// <summary>The player-given study label.</summary>
    [Field(2, MaxLength = 64)]
    public string Label { get; init; } = "";

    /// <summary>The study's completion tick, in milliseconds since game epoch.</summary>
    [Field(3)]
    public long DoneMs { get; init; }
}

/// <summary>A translator device's display data.</summary>
[Message(2105)]
public sealed record TranslatorDeviceInfo
{
    /// <summary>The device's display name (e.g. "CHPU").</summary>
    [Field(1, MaxLength = 64)]
    public string Name { get; init; } = "";

    /// <summary>Whether the device covers the character repertoire.</summary>
    [Field(2)]
    public bool Character { get; init; }

    /// <summary>The concurrent-language cap.</summary>
    [Field(3)]
    public double Cap { get; init; }

    /// <summary>Whether the device was sold outside an Office.</summary>
    [Field(4)]
    public bool Unqualified { get; init; }
}

/// <summary>The Lexicon's whole display picture: recording mode, held lexicons,
/// the lore-text overview, lexicographical archive, laboratory studies, and
/// translator devices — what the app's panes render.</summary>
[Message(2106)]
public sealed record LexiconView
{
    /// <summary>Whether a lore text's ConMan recording is attached.</summary>
    [Field(1)]
    public bool Recording { get; init; }

    /// <summary>The lexicons the ConMan holds.</summary>
    [Field(2, MaxLength = 64)]
    public LexiconInfo[] Lexicons { get; init; } = [];

    /// <summary>The lexicon inventory's overview of lore texts.</summary>
    [Field(3, MaxLength = 64)]
    public TextItemInfo[] Texts { get; init; } = [];

    /// <summary>The lexicographical archive's entries.</summary>
    [Field(4, MaxLength = 16)]
    public ArchiveEntryInfo[] Archive { get; init; } = [];

    /// <summary>The laboratory's studies.</summary>
    [Field(5, MaxLength = 16)]
    public LabStudyInfo[] Studies { get; init; } = [];

    /// <summary>The equipped translator devices.</summary>
    [Field(6, MaxLength = 8)]
    public TranslatorDeviceInfo[] Devices { get; init; } = [];

    /// <summary>Whether the buyer talisman is in the Office.</summary>
    [Field(7)]
    public bool OfficeHere { get; init; }

    /// <summary>The stored backup count.</summary>
    [Field(8)]
    public int Backups { get; init; }

    /// <summary>The backups that could be restored on a pack high-water rise.</summary>
    [Field(9)]
    public int RestorableLosses { get; init; }

    /// <summary>The stored care-kit cartridge count.</summary>
    [Field(10)]
    public int Cartridges { get; init; }
}

/// <summary>A request for the Lexicon's display picture.</summary>
[Message(2107)]
public sealed record LexiconQuery;

/// <summary>A lexicon command's outcome: a compact code plus its figures.</summary>
[Message(2108)]
public sealed record LexiconResult
{
    /// <summary>The command's id.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>The compact outcome code.</summary>
    [Field(2)]
    public LexiconCommandCode Code { get; init; }

    /// <summary>The backup entry count for a live RESTORE.</summary>
    [Field(3)]
    public int Entries { get; init; }

    /// <summary>The saturated device charge for a live RECHARGE.</summary>
    [Field(4)]
    public long Credits { get; init; }

    /// <summary>The charge balance after a Capex charge.</summary>
    [Field(5)]
    public long Balance { get; init; }
}
