/*
 * Parses a coverage manifest from JSON and checks it two ways: against the value lists that
 * Derived builds from enums, catalogues and composed strings in code, and against per-group
 * counters observed in a world build. Evaluate first reports duplicate groups, then code groups or
 * values with no manifest entry, then judges each manifest entry. Pending entries become Fail
 * lines when generation is set and ReckonedGap lines otherwise. Required entries get a count band
 * scaled by the system count. Structural problems go to an error list and per-entry verdicts to
 * lines, and both return together in a CoverageReport.
 */
using System.Text.Json;

namespace So.Sim.World;

/// <summary>One line of the galaxy coverage report: a manifest entry, its observed count, its band, and the verdict.</summary>
public sealed record CoverageLine(
    string Group,
    string Id,
    CoverageStatus Status,
    CoverageResult Result,
    int Count,
    int Min,
    int? Max,
    string Text,
    string Slice);

/// <summary>Checks the galaxy coverage manifest against the vocabularies defined in code and against the counters of a
/// world build.</summary>
public static class GalaxyCoverage
{
    /// <summary>Repository-relative path of the coverage manifest.</summary>
    public const string ManifestPath = "docs/design/galaxy_coverage.json";

    /// <summary>
    /// Lenient reading: property names match regardless of case, and comments and trailing commas
    /// in the manifest are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// A JSON literal null deserializes to null, which becomes an empty manifest instead of a null
    /// result.
    /// </summary>
    public static CoverageManifest Parse(string json) =>
        JsonSerializer.Deserialize<CoverageManifest>(json, Json) ?? new CoverageManifest();

    /// <summary>The manifest's groups and the values that the code defines for each group.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Derived() => new Dictionary<string, IReadOnlyList<string>>
    {
        ["star_class"] = Names<StarClass>(),
        ["planet_class"] = Names<PlanetClass>(),
        ["archetype"] = Names<Archetype>(),
        ["phenomenon"] = [.. Phenomena.Catalogue.Select(p => p.Id)],
        ["field_kind"] = Names<FieldKind>(),
        ["hidden_kind"] = Names<So.Sim.Survey.HiddenKind>(),
        ["history_site"] = Names<So.Sim.History.SiteKind>(),
        ["elder_template"] = Names<So.Sim.History.ElderTemplate>(),
        ["elder_form"] = [.. Names<So.Sim.History.ElderForm>().Where(n => n != "None")],
        ["sky_object"] = Names<So.Sim.History.SkyKind>(),
        ["sky_event"] = [.. Enum.GetValues<So.Sim.History.EventKind>().Where(k => k >= So.Sim.History.EventKind.MoverLaunch).Select(k => k.ToString())],
        ["fauna_anchor"] = Names<So.Sim.Creatures.FaunaAnchor>(),
        ["fauna_species"] = [.. So.Sim.Creatures.FaunaCatalog.All.Select(s => s.Id)],
        ["story_site"] = [.. So.Sim.History.DeadBefore.All.Select(d => d.Id)],
        ["regional_event"] = [.. So.Sim.Encounters.RegionalEvents.All.Select(d => d.Id)],
        ["questline_site"] = [.. So.Sim.History.QuestSites.Lines.Select(l => l.Id)],
        ["customs_picket"] = [.. new[] { "sol", "ai", "organic" }.SelectMany(o => new[] { Social.PicketPlace.OuterCore, Social.PicketPlace.InnerCore, Social.PicketPlace.Capital }.Select(p => $"{o}.{p}"))],
        ["underworld"] = [.. new[] { "sol", "ai", "organic" }
            .SelectMany(o => new[] { $"fence.{o}", $"short_weight_offer.{o}" }), "fence_capital"],
        ["npc_fort"] = Names<So.Sim.Territory.NpcFortRule>(),
        ["driftmetal_slot"] = Names<So.Sim.Mining.DriftKind>(),
        ["people_ladder"] = So.Sim.Fitting.PeopleCoverage.LadderIds(),
        ["people_weapon_role"] = So.Sim.Fitting.PeopleCoverage.WeaponRoleIds(),
    };

    private static IReadOnlyList<string> Names<T>() where T : struct, Enum => [.. Enum.GetNames<T>()];

    /// <summary>The verdict. Every group that the code defines must be in the manifest, and so must each of its values. Every
    /// entry's count must lie within its band. <paramref name="systems"/> scales the per-100k densities. Observed counters
    /// that no manifest group names are not checked.</summary>
    public static CoverageReport Evaluate(
        CoverageManifest manifest,
        IReadOnlyDictionary<string, IReadOnlyList<string>> derived,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> observed,
        int systems,
        bool generation)
    {
        var lines = new List<CoverageLine>();
        var errors = new List<string>();
        var groups = manifest.Groups ?? [];

        // Duplicate group ids are only reported; the lookup below still uses the first group with
        // a matching id.
        foreach (var dup in groups.GroupBy(g => g.Id).Where(x => x.Count() > 1))
            errors.Add($"group '{dup.Key}' is listed {dup.Count()} times");

        // Only groups that the code defines are checked for presence here, so manifest groups or
        // entries unknown to the code raise no error in this loop.
        foreach (var (name, values) in derived)
        {
            var group = groups.FirstOrDefault(g => g.Id == name);
            if (group is null)
            {
                errors.Add($"group '{name}' ({values.Count} values in code) has no manifest group");
                continue;
            }

            // A group whose Entries is null counts as empty, so every code value in it is reported
            // as missing.
            foreach (var value in values.Where(v => !(group.Entries ?? []).Any(e => e.Id == v)))
                errors.Add($"{name}/{value}: in the code but not in the manifest (give it an entry: required, or pending with its slice)");
        }

        foreach (var group in groups)
        {
            var entries = group.Entries ?? [];
            foreach (var dup in entries.GroupBy(e => e.Id).Where(x => x.Count() > 1))
                errors.Add($"{group.Id}/{dup.Key}: listed {dup.Count()} times");

            // When the build has no counter for this group, counts stays null: every entry then
            // reads a count of 0, and each required entry fails with its own message.
            observed.TryGetValue(group.Id, out var counts);
            foreach (var e in entries)
            {
                var count = counts is not null && counts.TryGetValue(e.Id, out var c) ? c : 0;
                // Status strings must match exactly and in lower case; any other value, including
                // null, gives an error and no line for that entry.
                var status = CoverageStatusOf(e.Status);
                if (status is null)
                {
                    errors.Add($"{group.Id}/{e.Id}: status '{e.Status}' is neither required nor pending");
                    continue;
                }

                if (status == CoverageStatus.Pending)
                {
                    // A pending entry without a slice or reason still gets its line; the omission
                    // is only added to the errors.
                    if (string.IsNullOrWhiteSpace(e.Slice) || string.IsNullOrWhiteSpace(e.Reason))
                        errors.Add($"{group.Id}/{e.Id}: a pending entry needs its slice and a reason");
                    // Pending lines carry a band of 0 with no upper bound, since their counts are
                    // not judged.
                    lines.Add(new CoverageLine(
                        group.Id,
                        e.Id,
                        CoverageStatus.Pending,
                        generation ? CoverageResult.Fail : CoverageResult.ReckonedGap,
                        count,
                        0,
                        null,
                        generation ? "pending (" + e.Slice + ") at generation: " + e.Reason : e.Reason ?? "",
                        e.Slice ?? ""));
                    continue;
                }

                // required: the reckoned band, with a floor of one so that even a one-system test world must contain the value.
                var min = Math.Max(Math.Max(1, e.Min ?? 1), (int)Math.Ceiling((e.Per100k ?? 0) * systems / 100_000d));
                // Worked band: with Per100k 5, Max100k 10 and 30,000 systems, min is ceil(1.5) = 2
                // and max is floor(3.0) = 3. With Max100k 2 the floor is 0, so max is raised to
                // min, 2, and the band becomes exactly 2.
                var max = e.Max100k is { } hi ? Math.Max(min, (int)Math.Floor(hi * systems / 100_000d)) : (int?)null;

                CoverageResult result;
                string text;
                // The missing counter is checked first, so its message takes priority over the
                // below-band text even though count is 0.
                if (counts is null)
                {
                    result = CoverageResult.Fail;
                    text = "no counter for group '" + group.Id + "' in the world build";
                }
                else if (count < min)
                {
                    result = CoverageResult.Fail;
                    // A zero count gets its own message, apart from a count that is merely under
                    // the floor.
                    text = count == 0 ? "never appears in this build" : $"{count} in this build, below the band's {min}";
                }
                else if (max is { } m && count > m)
                {
                    result = CoverageResult.Fail;
                    text = $"{count} in this build, above the band's {m}";
                }
                else
                {
                    result = CoverageResult.Ok;
                    // The text shows the full band when an upper limit exists, and only the floor
                    // otherwise.
                    text = max is { } mx ? $"{count} (band {min}-{mx})" : $"{count} (at least {min})";
                }

                // Required lines always carry an empty slice; the computed min and max are kept so
                // the report can show the band.
                lines.Add(new CoverageLine(group.Id, e.Id, CoverageStatus.Required, result, count, min, max, text, ""));
            }
        }

        // The generation flag is passed on so the report knows which mode the pending verdicts
        // were judged in.
        return new CoverageReport(lines, errors, generation);
    }

    private static CoverageStatus? CoverageStatusOf(string? s) => s switch
    {
        "required" => CoverageStatus.Required,
        "pending" => CoverageStatus.Pending,
        _ => null,
    };
}
