using System;
using System.Collections.Generic;
using System.Text.Json;
using So.Catalog;

namespace So.Sim.Encounters;

public sealed record Happening(string Id, string Effect, double Seconds, string? Clue,
    string? Text);

public readonly record struct HappeningAt(Happening What, long Start, ulong Seed);

/// <summary>
/// The happening: one scripted in-space incident, drawn per system and per hour.
/// Distant regions only; other regions never get one.
/// Reads happenings.json from the catalog set; the vocabulary (Effect, Clue, Text)
/// lives there, the draw lives here.
/// </summary>
public static class Happenings
{
    public static readonly CatalogPart<IReadOnlyList<Happening>> Part =
        new("happenings", Load);

    private static IReadOnlyList<Happening> Load(CatalogSet set)
    {
        using var stream = set.Files.Open("happenings.json");
        return JsonSerializer.Deserialize<File>(stream, EncounterCatalog.Json)?.Happenings
               ?? Array.Empty<Happening>();
    }

    public static IReadOnlyList<Happening> All => CatalogSet.Current.Get(Part);

    public const long GapSeconds = 3_600;
    public const double HourShare = 0.5;

    /// <summary>
    /// Depends on enum order: Deep and every value after it qualify.
    /// </summary>
    public static bool Region(EncounterRegion r) => r >= EncounterRegion.Deep;

    public static HappeningAt? At(uint system, EncounterRegion region, long unix)
    {
        if (!Region(region) || All.Count == 0 || unix < 0) return null;
        long index = unix / GapSeconds;
        // The seed mixes only the system and the hour index, so the draw for a given system and
        // hour is the same in every galaxy.
        ulong seed = SplitMix.Mix(SplitMix.Mix(0x5A114A990E21, system, 0), (ulong)index, 0);
        var rng = new SplitMix(seed);
        // Roughly half of all hours get a happening.
        if (rng.NextDouble() >= HourShare) return null;
        // Start falls within the first 3,540 seconds of the hour.
        long start = index * GapSeconds + (long)(SplitMix.Mix(seed, 0x317, 0) % (ulong)(GapSeconds - 60));
        var what = All[(int)(SplitMix.Mix(seed, 29, 0) % (ulong)All.Count)];
        // Length is rounded up and at least one second, so 2.3 seconds covers start to start + 3.
        if (unix < start || unix >= start + Math.Max(1, (long)Math.Ceiling(what.Seconds)))
            return null;
        return new HappeningAt(what, start, seed);
    }

    private sealed class File
    {
        public Happening[] Happenings { get; set; } = Array.Empty<Happening>();
    }
}
