/*
 * Turns the JSON text of songs.json into a SongCatalog. The text is deserialized into private DTO
 * classes, and Parse converts each row into a SongDef while gathering conversion problems.
 * Validate then checks the whole list for per-field and cross-row rules. Parse and Validate append
 * to the same error list, so a bad kind and a duplicate id in one file are both reported in the
 * single FormatException that Load throws. Validate is public and takes built SongDefs, so it can
 * also check a catalog that was not read from JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using So.Catalog;
using So.Sim.History;

namespace So.Sim.Music;

public sealed partial class SongCatalog
{
    /// <summary>
    /// Shape of the whole file: a missing guardMinutes keeps 45 minutes, and a missing songs array
    /// leaves an empty one.
    /// </summary>
    private sealed class FileDto
    {
        public double GuardMinutes { get; set; } = 45;
        public RowDto[] Songs { get; set; } = [];
    }

    /// <summary>
    /// One song row as written in JSON. Strings default to empty text, so Parse and Validate read
    /// them without null checks; Pool and Waits are nullable, and Parse replaces null with an empty
    /// value.
    /// </summary>
    private sealed class RowDto
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public bool AwaitingPick { get; set; }
        public string Album { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Source { get; set; } = "";
        public string Group { get; set; } = "";
        public string File { get; set; } = "";
        public HomeDto[] Homes { get; set; } = [];
        public string[]? Pool { get; set; }
        public string? Waits { get; set; }
        public bool Fight { get; set; }
    }

    /// <summary>
    /// One home. Validate requires exactly one of Place, System, SiteKinds, DeadSite, Moment, Event
    /// and Arrive to be set; the other fields are not counted in that rule.
    /// </summary>
    private sealed class HomeDto
    {
        public string? Place { get; set; }
        public string? System { get; set; }
        public string[]? SiteKinds { get; set; }
        public string? DeadSite { get; set; }
        public string? Moment { get; set; }
        public bool Guarded { get; set; }
        public int Census { get; set; }
        public bool StandIn { get; set; }
        public string? Label { get; set; }
        public string? Event { get; set; }
        public string? Arrive { get; set; }
    }

    /// <summary>Read the catalog from songs.json. Rows are built first and
    /// validated together, and the first twenty problems found are reported
    /// in one exception.</summary>
    public static SongCatalog Load(string json)
    {
        // A JSON literal null deserializes to null, which becomes an empty file and so an empty
        // catalog with the default guard.
        var dto = JsonSerializer.Deserialize<FileDto>(json, Json) ?? new FileDto();
        var errors = new List<string>();
        var songs = new List<SongDef>();
        // Every row is parsed even after an error, so one pass reports problems from all rows.
        foreach (var r in dto.Songs) songs.Add(Parse(r, errors));
        if (dto.GuardMinutes <= 0) errors.Add("guardMinutes must be above zero");
        // Validate runs even when Parse already failed, so a row with an unknown kind still gets
        // its id, title and file checked.
        errors.AddRange(Validate(songs));
        if (errors.Count > 0)
            throw new System.FormatException("songs.json: " + string.Join("; ", errors.Take(20)));
        return new SongCatalog(songs, dto.GuardMinutes);
    }

    private static SongDef Parse(RowDto r, List<string> errors)
    {
        // Messages name a row by its id, or by its title when the id is empty.
        var where = r.Id.Length > 0 ? r.Id : r.Title;
        // When the kind does not parse, kind holds the enum's default value; the recorded error
        // makes Load throw, so that SongDef is never returned.
        if (!System.Enum.TryParse<SongKind>(r.Kind, ignoreCase: true, out var kind))
            errors.Add($"{where}: unknown kind '{r.Kind}'");
        var homes = new List<SongHome>();
        foreach (var h in r.Homes)
        {
            var kinds = new List<SiteKind>();
            foreach (var name in h.SiteKinds ?? [])
            {
                // Site kind names match case-sensitively, and IsDefined rejects numeric text such
                // as "7", which TryParse accepts without it naming a member.
                if (System.Enum.TryParse<SiteKind>(name, false, out var k)
                    && System.Enum.IsDefined(k)) kinds.Add(k);
                else errors.Add($"{where}: unknown site kind '{name}'");
            }
            // A null SiteKinds stays null, meaning the home is not type-based. A given but empty
            // list, or one whose every name failed, becomes an empty list that Validate reports.
            homes.Add(new SongHome(h.Place, h.System,
                h.SiteKinds is null ? null : kinds, h.DeadSite,
                h.Moment, h.Guarded, h.Census, h.StandIn, h.Label ?? "",
                h.Event, h.Arrive));
        }
        // Missing Pool and Waits become empty, which Validate reads as no fight pool and no reason
        // to wait.
        return new SongDef(r.Id, r.Title, r.Album, kind, r.Source, r.Group, r.File, r.AwaitingPick, homes)
        {
            Pool = r.Pool ?? [],
            Waits = r.Waits ?? "",
            Fight = r.Fight,
        };
    }

    /// <summary>Every rule a catalog must keep: ids, titles, albums, sources,
    /// groups, files, fight pools, reasons to wait and each home's form. Returns
    /// one message per problem.</summary>
    public static List<string> Validate(IReadOnlyList<SongDef> songs)
    {
        var errors = new List<string>();
        // Ids compare ordinally, while titles and files ignore case, so "Dawn" and "dawn" count as
        // the same title.
        var ids = new HashSet<string>(System.StringComparer.Ordinal);
        var titles = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var s in songs)
        {
            var where = s.Id.Length > 0 ? s.Id : s.Title;
            // The pattern has no length bound, so length is checked separately; an empty id fails
            // the pattern.
            if (!IdPattern().IsMatch(s.Id) || s.Id.Length > MaxId)
                errors.Add($"{where}: an id is lower-case letters, digits and underscores, at most {MaxId}");
            if (!ids.Add(s.Id)) errors.Add($"{where}: the id appears twice");
            if (s.Title.Trim().Length == 0 || s.Title.Length > MaxTitle)
                errors.Add($"{where}: a title is 1 to {MaxTitle} characters");
            if (!titles.Add(s.Title)) errors.Add($"{where}: the title '{s.Title}' appears twice");
            if (s.Album.Trim().Length == 0) errors.Add($"{where}: no album");
            if (!Sources.Contains(s.Source))
                errors.Add($"{where}: source '{s.Source}' is not one of {string.Join(", ", Sources)}");
            if (!Groups.Contains(s.Group))
                errors.Add($"{where}: group '{s.Group}' is not one of {string.Join(", ", Groups)}");
            // Group and kind are tied both ways: a non-background song must not be in install, and
            // a background song, checked below, must be.
            if (s.Kind != SongKind.Background && s.Group == "install")
                errors.Add($"{where}: an unlockable song is an on-demand download (group music), not part of the install");
            // The pattern alone accepts a segment of "..", so that is refused separately. The
            // extension is lower-cased first, so "Theme.OGG" passes.
            if (!FilePattern().IsMatch(s.File) || s.File.Contains("..", System.StringComparison.Ordinal)
                || !Extensions.Contains(System.IO.Path.GetExtension(s.File).ToLowerInvariant()))
                errors.Add($"{where}: bad file '{s.File}' (relative, / separated, mp3 or ogg)");
            if (!files.Add(s.File)) errors.Add($"{where}: the file '{s.File}' is used twice");
            if (s.Kind == SongKind.Background)
            {
                if (s.Group != "install") errors.Add($"{where}: a background song ships in the install");
            }
            else if (s.Homes.Count == 0 && s.Pool.Count == 0 && s.Waits.Length == 0)
                errors.Add($"{where}: no home, no fight pool and no reason to wait, so it could never unlock");
            if (s.Pool.Any(t => !MusicCues.IsCalm(t)) && s.Kind == SongKind.Arrival)
                errors.Add($"{where}: only an Encounter or a Background song is in the fight pool");
            if (s.Pool.Any(t => !PoolTag().IsMatch(t)))
                errors.Add($"{where}: a pool tag is lower-case letters, digits and underscores");
            // Waits excludes homes and pools: a song either waits or has a way to unlock now.
            if (s.Waits.Length > 0 && (s.Homes.Count > 0 || s.Pool.Count > 0))
                errors.Add($"{where}: a song with a home or a pool has nothing to wait for");
            foreach (var h in s.Homes)
            {
                // Each non-null selector adds one. A home with both Place and Moment sums to 2 and
                // fails, as does a home with none; Guarded, Census, StandIn and Label are not
                // counted.
                if ((h.Place is null ? 0 : 1) + (h.System is null ? 0 : 1)
                    + (h.SiteKinds is null ? 0 : 1) + (h.DeadSite is null ? 0 : 1)
                    + (h.Moment is null ? 0 : 1) + (h.Event is null ? 0 : 1)
                    + (h.Arrive is null ? 0 : 1) != 1)
                    errors.Add($"{where}: a home is exactly one of place, system, siteKinds, deadSite, moment, event, arrive");
                if (h.Event is not null && !SongEvents.IsEvent(h.Event))
                    errors.Add($"{where}: unknown event '{h.Event}'");
                if (h.Arrive is not null && !SongEvents.IsArrival(h.Arrive))
                    errors.Add($"{where}: unknown arrival rule '{h.Arrive}'");
                // A null Count means SiteKinds is absent and skips this check; only a present,
                // empty list is an error.
                if (h.SiteKinds?.Count == 0)
                    errors.Add($"{where}: siteKinds is empty");
                if (h.Moment is not null && !Moments.Contains(h.Moment))
                    errors.Add($"{where}: unknown moment '{h.Moment}'");
                // Guarded is allowed with SiteKinds, or with an Arrive rule starting "theme:"; any
                // other home with Guarded set is reported.
                if (h.Guarded && h.SiteKinds is null)
                {
                    if (!(h.Arrive?.StartsWith("theme:", System.StringComparison.Ordinal) ?? false))
                        errors.Add($"{where}: only a type-based home is guarded; a named place doesn't come round again");
                }
                if (h.Label.Length > MaxWhere)
                    errors.Add($"{where}: the label is over {MaxWhere} characters");
            }
        }
        return errors;
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9_]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdPattern();

    /// <summary>
    /// Pool tags are 1 to 24 of the same characters an id allows.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9_]{1,24}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PoolTag();

    /// <summary>A relative path of / separated segments, none holding a
    /// backslash, colon or wildcard.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([^/\\:*?""<>|]+/)*[^/\\:*?""<>|]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex FilePattern();
}
