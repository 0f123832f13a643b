using So.Audio;
using So.Contracts;
using So.Sim.Music;

namespace So.Client;

// The catalogue the picking room reads songs from. Each song is annotated from its id and file, so the
// same title picked two ways lands on one id — and the radio must key off that id, not the file.
internal sealed class SongShelf
{
    public SongShelf(IEnumerable<SongEntry> entries)
    {
        Entries = entries.ToList();
        Background = Entries.Where(e => e.Kind == SongKind.Background).ToList();
        foreach (var e in Entries)
        {
            // TryAdd keeps the first entry for a repeated id or title; later ones stay in Entries
            // but are never returned by Find or Canon.
            _byId.TryAdd(e.Id, e);
            _idOfTitle.TryAdd(e.Title, e.Id);
        }
    }

    public IReadOnlyList<SongEntry> Entries { get; }          // declaration order — what the picking queue cycles through
    public IReadOnlyList<SongEntry> Background { get; }       // what the open world plays on its own
    public SongEntry Find(string id) => _byId.GetValueOrDefault(id);

    // Accepts an id (new client) or a title (an older one still on the wire).
    public string Canon(string name) => _byId.TryGetValue(name, out var e) ? e.Id : _idOfTitle.GetValueOrDefault(name, name);

    // No server catalogue — the songs by name alone. Covers a replay, which has nothing but ids.
    public static SongShelf Loose(IEnumerable<string> names) => new(names.Select(n => new SongEntry(n, n, "", SongKind.Background, "", n, null)));

    // The client is the only place that knows where the song sits on disk, and what glued part it
    // came from — so it adds that beside the catalogue instead of the catalogue leaking paths.
    public static SongShelf Build(SongCatalog catalog, IReadOnlyList<string> ambientDirs, IReadOnlyList<string> songDirs, IEnumerable<AmbientTrack> extra = null)
    {
        var entries = new List<SongEntry>();
        // Files compare case-insensitively, and when several catalogue songs share one file the
        // first listed supplies the id and title.
        var filed = catalog.Songs.Where(s => s.Kind == SongKind.Background).GroupBy(s => s.File, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var claimed = catalog.Songs.Where(s => s.Kind != SongKind.Background).Select(s => s.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var tr in AmbientTracks.Find(ambientDirs).Concat(extra ?? []))
        {   // a file's identity is where it sits on disk (`song/night/x.ogg`), not whichever folder the player happens to keep it in
            var file = AmbientTracks.RelativeFile(tr, ambientDirs);
            if (claimed.Contains(file)) continue;   // a song — local or host — already holds this file; two entries on one file would stop it twice over
            // A file the catalogue knows takes its id; otherwise the track name serves as both id
            // and title, so renaming the file changes the id.
            entries.Add(filed.TryGetValue(file, out var d) ? new SongEntry(d.Id, d.Title, d.Album, SongKind.Background, d.Source, file, tr.Path) { Group = d.Group, Pool = d.Pool, Fight = d.Fight, Homed = d.Homes.Count > 0, HoldsInFight = d.Homes.Any(h => h.Event?.StartsWith("creature:", StringComparison.Ordinal) == true) } : new SongEntry(tr.Name, tr.Name, tr.Album, SongKind.Background, "", file, tr.Path));
        }
        // Non-background songs always go in, after every ambient track, which fixes the order the
        // picking queue cycles through.
        foreach (var s in catalog.Songs.Where(s => s.Kind != SongKind.Background))
            entries.Add(new SongEntry(s.Id, s.Title, s.Album, s.Kind, s.Source, s.File, SongFiles.Resolve(songDirs, s.File, s.AwaitingPick)) { Group = s.Group, Pool = s.Pool, Fight = s.Fight, Homed = s.Homes.Count > 0, HoldsInFight = s.Homes.Any(h => h.Event?.StartsWith("creature:", StringComparison.Ordinal) == true) });
        return new SongShelf(entries);
    }

    public static SongShelf Empty { get; } = new(Array.Empty<SongEntry>());

    private readonly Dictionary<string, SongEntry> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _idOfTitle = new(StringComparer.OrdinalIgnoreCase);
}

// The line of songs a player might have that just found them, under the title bar.
// One at a time, thirty seconds each, never stacking — the rest wait in line behind it.
// Holds off while the caller says so, so the offer does not appear over a view's own chrome.
internal sealed class SongOfferLine
{
    public const double ShowSeconds = 30.0;
    private readonly Queue<(string Id, string Title)> _waiting = new();
    private double _left;

    /// <summary>What is up now, if anything.</summary>
    public (string Id, string Title)? Shown { get; private set; }

    public void Add(string id, string title)
    {
        // A dismissed or expired id is neither shown nor waiting, so it can be offered again.
        if (Shown?.Id == id || _waiting.Any(w => w.Id == id)) return;   // already up, or already queued
        _waiting.Enqueue((id, title));
    }

    public void Tick(double dt, bool hold)
    {
        if (Shown is not null)
        {
            // A negative dt is clamped so the countdown never runs back up.
            _left -= Math.Max(0, dt);
            if (_left <= 0) Shown = null;
        }

        // Hold only delays the next offer; one already up keeps counting down. On the tick one
        // expires, the next takes its place with no empty frame.
        if (Shown is null && !hold && _waiting.TryDequeue(out var next))
        {
            Shown = next;
            _left = ShowSeconds;
        }
    }

    public void Dismiss() => Shown = null;
}
