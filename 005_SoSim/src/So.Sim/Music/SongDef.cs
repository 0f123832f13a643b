using System;
using System.Collections.Generic;

namespace So.Sim.Music;

// The nature of a song cue.
public enum SongKind
{
    Unknown = 0,
    Wander,
    Landmark,
    War,
    Story,
    Chase,
    Background,
    Arrival,
    Encounter,
}

// One song: its identity, its album (if any), its kind and source, its home(s), and optional pool.
public sealed record SongDef(string Id, string Title, string Album, SongKind Kind, string Source, string Group,
    string File, bool AwaitingPick, IReadOnlyList<SongHome> Homes)
{
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Pool { get; init; } = Array.Empty<string>();

    public bool Fight { get; init; }
    /// <summary>
    /// Defaults to an empty string.
    /// </summary>
    public string Waits { get; init; } = "";
}
