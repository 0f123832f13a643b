/*
 * Derives at most one flare per six-hour window from the galaxy seed and the window number: a
 * system, a live scenario that fits that system's region, a start time and a seed. Windows group
 * into epochs of 28. In one window per epoch the flare may go to the yacht's system. Otherwise the
 * systems are ordered by a per-epoch hash, and each window takes the entry at its position within
 * the epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Encounters;

public sealed record Flare(long Window, uint System, string Scenario, long Start,
    long End, ulong Seed);

public static class Flares
{
    public const long WindowSeconds = 21_600;
    public const long DurationSeconds = 2_700;
    public const int EpochWindows = 28;

    public static Flare? Of(EncounterCatalog cat, ulong galaxySeed, long unix,
        IReadOnlyList<uint> systems, Func<uint, EncounterRegion> region,
        Func<long, uint?>? yacht = null)
    {
        var (window, _) = long.DivRem(unix, WindowSeconds);
        return ForWindow(cat, galaxySeed, window, systems, region, yacht);
    }

    public static Flare? ForWindow(EncounterCatalog cat, ulong galaxySeed, long window,
        IReadOnlyList<uint> systems, Func<uint, EncounterRegion> region,
        Func<long, uint?>? yacht = null)
    {
        if (cat.LiveFlares.Count == 0 || window < 0) return null;
        long epoch = window / EpochWindows;
        int g = (int)(window % EpochWindows);
        ulong wseed = SplitMix.Mix(SplitMix.Mix(galaxySeed, 0xF1A5E, (ulong)window), 92, 0);
        // An offset below 18,900 plus the 2,700-second duration ends the flare no later than the
        // 21,600-second window's end.
        long start = window * WindowSeconds + (long)(SplitMix.Mix(wseed, 1, 0) % 18_900);

        // The Salvage Yacht: one window per epoch, at the system the yacht occupies,
        // drawn only from yacht scenarios that fit that system's region.
        var yachts = cat.LiveFlares.Where(IsYacht).ToArray();
        // The yacht's window is a hash of the seed and epoch taken modulo 28 and matched against
        // g; if no yacht scenario fits the region, the normal draw runs instead.
        if (yachts.Length > 0 && yacht is not null
            && (int)(SplitMix.Mix(SplitMix.Mix(galaxySeed, 0x7AC47, 0), (ulong)epoch, 0) % (ulong)EpochWindows) == g
            && yacht(window) is uint yw)
        {
            var here = EncounterVocabulary.Name(region(yw));
            var fit = yachts.Where(s => s.Regions.Contains(here)).ToArray();
            if (fit.Length > 0)
                return new Flare(window, yw, fit[wseed % (ulong)fit.Length].Id, start,
                    start + DurationSeconds, wseed);
        }

        if (systems.Count == 0) return null;
        // Alternating epochs use the even- or odd-indexed half of the systems; a half shorter than
        // 28 is replaced by the full list.
        var system = systems.Where((_, i) => i % 2 == epoch % 2).ToArray();
        var candidates = (system.Length >= EpochWindows ? system : systems.ToArray())
            .Select(id => (id, h: SplitMix.Mix(SplitMix.Mix(galaxySeed, 0xF1A5E, (ulong)epoch), id, 0)))
            .OrderBy(x => x.h).ThenBy(x => x.id).Select(x => x.id).ToArray();
        // With at least 28 candidates, no system repeats within an epoch.
        uint chosen = candidates[g % candidates.Length];
        var place = EncounterVocabulary.Name(region(chosen));
        var fitting = cat.LiveFlares.Where(s => !IsYacht(s) && s.Regions.Contains(place)).ToArray();
        if (fitting.Length == 0) return null;
        var scenario = fitting[wseed % (ulong)fitting.Length];
        return new Flare(window, chosen, scenario.Id, start, start + DurationSeconds, wseed);
    }

    public static bool IsYacht(Scenario s) => s.Object is { Kind: "yacht" };

    public static Flare? Running(EncounterCatalog cat, ulong galaxySeed, long unix,
        IReadOnlyList<uint> systems, Func<uint, EncounterRegion> region,
        Func<long, uint?>? yacht = null)
    {
        var f = Of(cat, galaxySeed, unix, systems, region, yacht);
        // A flare is running from Start up to, but not including, End.
        return f is not null && unix >= f.Start && unix < f.End ? f : null;
    }

    public static string Flag(Flare f) => $"enc.flare.{f.Window}";
}
