using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Mining;

/// <summary>Caretaker belt rotation: the haul between refills, the size a field reads, what a slate sets out, the rotation nudge.</summary>
public static class BeltRotation
{
    public const string Id = "mining.belt_rotation";

    /// <summary>Keep a belt this full. The fraction is where the walk turns steep: the last tonnes come as one crawling round instead of four chasing fresh rock.</summary>
    public const double SuggestShare = 0.6;

    /// <summary>Whole seconds the haul takes at <paramref name="refillSeconds"/> a round: the tonnes <paramref name="tonnes"/> must rise to get from rock to half.</summary>
    public static long HalfSeconds(double tonnes, double cap, double rockTonnes, int refillSeconds)
    {
        double gap = cap / 2 - tonnes;
        // A belt at or past half needs no haul. Zero or negative rock or refill also returns 0, so
        // the division below never sees zero.
        if (gap <= 1e-9 || refillSeconds <= 0 || rockTonnes <= 0) return 0;
        // Epsilon keeps exact multiples from rounding up a round. Example: cap 100, tonnes 20,
        // rock 10, refill 60 gives gap 30, three rounds, 180 seconds.
        return (long)System.Math.Ceiling(gap / rockTonnes * refillSeconds - 1e-9);
    }

    /// <summary>Average tonnes per belt, and the whole field: the size a field reads and a belt generates with.</summary>
    public static (double PerBelt, double Total) Size(AsteroidFieldSpec spec)
    {
        // Midpoint of the range. Min 40, max 60 gives 50 per belt, and four belts total 200.
        double perBelt = (spec.MinTonnes + spec.MaxTonnes) / 2;
        return (perBelt, spec.Count * perBelt);
    }

    /// <summary>Whether the field can hold this ore: a null ore is the basket, which every belt holds.</summary>
    public static bool Holds(AsteroidFieldSpec spec, OreType? ore) =>
        ore is not { } o || ((byte)o < spec.Mix.Length && spec.Mix[(byte)o] > 0);

    /// <summary>Cheapest belt a full round leaves unmined, with the belt's index for the address; null if every belt is fresh or nearly.</summary>
    public static (BeltReading Belt, int Index)? Suggest(IEnumerable<(BeltReading Belt, int Index)> belts) =>
        belts.Where(b => b.Index >= 0 && b.Belt.Cap > 0 && b.Belt.Share >= SuggestShare - 1e-9)
            .OrderBy(b => b.Index).ThenBy(b => b.Belt.System).ThenBy(b => b.Belt.Belt)
            .Select(b => ((BeltReading Belt, int Index)?)b).FirstOrDefault();
}
