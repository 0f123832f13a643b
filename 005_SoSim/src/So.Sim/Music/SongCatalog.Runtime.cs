using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Creatures;
using So.Sim.Encounters;
using So.Sim.History;
using So.Sim.Logistics;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Music;

public sealed record SongCoverageReport(IReadOnlyList<string> Problems, IReadOnlyList<string> Waiting);

/// <summary>Checks every song's homes against a generated galaxy and the
/// content catalogs: places, systems, story sites, events and arrival rules
/// must name something that can occur. Songs that wait, or whose band lies
/// beyond this galaxy's frontier, are listed as waiting.</summary>
public static class SongCoverage
{
    public static SongCoverageReport Check(SongCatalog songs, Galaxy galaxy)
    {
        var problems = new List<string>();
        var waiting = new List<string>();
        var encounters = EncounterCatalog.Default;
        var species = CatalogSet.Current.Get(FaunaCatalog.Part).Select(s => s.Id)
            .ToHashSet(StringComparer.Ordinal);
        var storySites = DeadBefore.All.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        // With no open space the deepest band is 0, so every band rule above 0 is listed as
        // waiting.
        var maxBand = galaxy.OpenSpace.Count == 0 ? 0 : galaxy.OpenSpace.Max(galaxy.OpenBand);
        foreach (SongDef song in songs.Songs)
        {
            if (song.Waits.Length > 0) waiting.Add($"{song.Id}: {song.Waits}");
            foreach (SongHome h in song.Homes)
            {
                // Only the first target that is set gets checked. Moment and site-kind homes are
                // not checked against the galaxy.
                if (h.Place is { } p)
                {
                    var np = NamedPlaces.Find(p);
                    if (np is null || NamedPlaces.Resolve(galaxy, np) is null) problems.Add($"{song.Id}: no place {p}");
                }
                else if (h.System is { } sys)
                {
                    if (SongCatalog.SystemNamed(galaxy, sys) is null) problems.Add($"{song.Id}: no system {sys}");
                }
                else if (h.DeadSite is { } ds)
                {
                    if (!storySites.Contains(ds)) problems.Add($"{song.Id}: no story site {ds}");
                }
                else if (h.Event is { } ev)
                {
                    CheckEvent(song, ev, encounters, species, problems);
                }
                else if (h.Arrive is { } rule)
                {
                    var band = SongEvents.BandOf(rule);
                    // A band rule beyond the frontier counts as waiting, not as a problem. A rule
                    // with no band is treated as a theme rule, and only an unknown theme is
                    // reported.
                    if (band >= 0) { if (band > maxBand) waiting.Add($"{song.Id}: band {band} is beyond this galaxy's frontier (deepest band {maxBand}); it switches on with the 100k galaxy"); }
                    else if (SongEvents.ThemeOf(rule) is { } theme
                        && !SongThemes.Known.Contains(theme)) problems.Add($"{song.Id}: no region theme {theme}");
                }
            }
        }
        return new(problems, waiting);
    }

    private static void CheckEvent(SongDef song, string key, EncounterCatalog encounters,
        HashSet<string> species, List<string> problems)
    {
        // Keys are colon separated, for example "story:<line>:3:<x>". A fourth part requires step
        // 3 to have at least two endings, and "done" in place of a step skips the step checks.
        var parts = key.Split(':');
        switch (parts[0])
        {
            case "encounter":
                if (encounters.Find(parts[1]) is null) problems.Add($"{song.Id}: no encounter scenario {parts[1]}");
                break;
            case "creature":
                if (!species.Contains(parts[1])) problems.Add($"{song.Id}: no creature {parts[1]}");
                break;
            case "story":
            {
                var line = StoryLines.Find(parts[1]);
                if (line is null) { problems.Add($"{song.Id}: no story line {parts[1]}"); break; }
                if (parts[2] == "done") break;
                var number = int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                var step = line.Steps.FirstOrDefault(s => s.Number == number);
                if (step is null) { problems.Add($"{song.Id}: {line.Id} has no step {number}"); break; }
                if (parts.Length > 3 && step.Endings < 2)
                    problems.Add($"{song.Id}: {line.Id} step {number} has no second ending");
                break;
            }
            case "flag":
            {
                // The flag is everything after the prefix, so a flag name may itself contain
                // colons.
                var flag = key["flag:".Length..];
                if (!encounters.Scenarios.Any(s => EncounterValidator.AllEffects(s)
                        .Any(e => e.Kind == "flag" && e.Flag == flag)))
                    problems.Add($"{song.Id}: no encounter outcome sets the flag {flag}");
                break;
            }
            // Standing needs a known faction and a whole tier from 1 to 9. Other prefixes add no
            // problem here.
            case "standing" when Factions.Find(parts[1]) is null || !int.TryParse(parts[2], out var tier)
                || tier < 1 || tier > 9:
                problems.Add($"{song.Id}: bad standing {key}");
                break;
        }
    }
}

/// <summary>The owner's thumbs-down ledger, one song per line: an id, then
/// its title. Reading it and applying it to a songs.json are plain text work.</summary>
public static class SongDrop
{
    public const string FileName = "owner_thumbs_down.txt";

    /// <summary>The ids a ledger names, first mention first, deduplicated
    /// ordinally. A '#' starts a comment, and everything after an id on its
    /// line is the title.</summary>
    public static IReadOnlyList<string> ReadIds(string text)
    {
        var ids = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            // A '#' anywhere cuts the rest of the line, including inside a title.
            var hash = raw.IndexOf('#');
            // A null separator splits on whitespace. With a count of 2, the first token is the id
            // and the title stays in the remainder.
            var id = (hash >= 0 ? raw[..hash] : raw).Trim().Split((char[]?)null, 2,
                 StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (id is { Length: > 0 } && !ids.Contains(id, StringComparer.Ordinal)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Drop the named songs' rows from a songs.json and return the new
    /// text with the songs removed. Rows are matched one song per line, a
    /// trailing comma left before the closing bracket is removed, and the result
    /// is reloaded to check the drop.</summary>
    public static (string Json, IReadOnlyList<SongDef> Removed) Apply(string songsJson, IEnumerable<string> ids)
    {
        // An invalid songs.json throws here, before any text is touched.
        var catalog = SongCatalog.Load(songsJson);
        // Ids the catalog doesn't know are skipped, and an id named twice is removed once.
        var removed = ids.Select(catalog.Find).OfType<SongDef>().DistinctBy(s => s.Id).ToList();
        if (removed.Count == 0) return (songsJson, removed);

        // A row matches only if its line begins exactly with {"id":"<id>", with no spaces. Rows
        // laid out any other way stay in place, and the reload check below throws.
        var gone = removed.Select(s => "{\"id\":\"" + s.Id + "\"").ToList();
        var lines = songsJson.Split('\n').ToList();
        lines.RemoveAll(l => gone.Any(g => l.TrimStart().StartsWith(g, StringComparison.Ordinal)));
        // This takes the first line that is just "]". If the removed row was last, the row before
        // it still ends in "}," and that comma must go for the JSON to parse.
        var close = lines.FindIndex(l => l.Trim() == "]");
        if (close > 0)
        {
            var last = lines[close - 1];
            // Trailing whitespace is dropped with the comma, but a '\r' is put back so CRLF files
            // keep their line endings.
            if (last.TrimEnd('\r').TrimEnd().EndsWith("},", StringComparison.Ordinal))
                lines[close - 1] = last.TrimEnd('\r').TrimEnd()[..^1]
                    + (last.EndsWith('\r') ? "\r" : "");
        }
        var json = string.Join('\n', lines);
        var after = SongCatalog.Load(json);
        if (after.Songs.Count != catalog.Songs.Count - removed.Count
            || removed.Any(d => after.Find(d.Id) is not null))
            // A drop that does not match the file's single-line rows should
            // not silently keep a song the ledger disliked.
            throw new System.FormatException(
                "songs.json: the drop list's rows are not one song per line; drop them by hand");
        return (json, removed);
    }
}
