using So.Sim.Music;

namespace So.Client;

/// <summary>One track in the catalog, with what the picker and the cue looker need:
/// how to show it, where its file is, what it may stand in for on a cue that has no
/// part of its own, and whether it can play over a fight at all.</summary>
internal sealed record SongEntry(string Id, string Title, string Album, SongKind Kind,
    string Source, string RelativeFile, string Path)
{
    /// <summary>The per-machine ban group this track belongs to, so a banned song
    /// stops being picked together with the tracks grouped with it. "install" unless
    /// set.</summary>
    public string Group { get; init; } = "install";

    /// <summary>The cue names this track may be looked up under when its own file has
    /// no cue of that name. Empty: the track speaks for itself only.</summary>
    public IReadOnlyList<string> Pool { get; init; } = Array.Empty<string>();

    /// <summary>Its cues were made for this track, so it is the song a cue picks
    /// first.</summary>
    public bool Homed { get; init; }

    /// <summary>It reads over a fight as well as anything.</summary>
    public bool HoldsInFight { get; init; }

    /// <summary>It is fight music: a battle track, marked as fight music, or able to
    /// stand in for a cue that is not calm.</summary>
    public bool IsFightSong => Kind == SongKind.War || Fight || Pool.Any(t => !MusicCues.IsCalm(t));

    /// <summary>Marks the track as fight music outright.</summary>
    public bool Fight { get; init; }
}
