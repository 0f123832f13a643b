using So.Sim.World;

namespace So.Sim.History;

/// <summary>A founding people: its culture seed, language family, distance of its tongue from the proto,
/// display name, home planet and the planets of its sphere.</summary>
/// <remarks>Place never puts two peoples on the same planet: each candidate planet is taken at most once.</remarks>
public sealed record FoundingPeople(uint Id, ulong CultureSeed, uint Family,
    double ToProto, string Nickname, uint Home, IReadOnlyList<uint> Sphere)
{
}

public static class FoundingPeoples
{
    /// <summary>JumpHops bands a planet must lie between to be founding ground: a founding people is found
    /// between four and eight jumps from planet 0. Two founders are never fewer than Spacing jumps apart, and a
    /// sphere takes only neighbours at least Spacing jumps from planet 0.</summary>
    const int NearBand = 4, FarBand = 8, Spacing = 3;

    /// <summary>The founding peoples' display names, in order. Place founds at most as many peoples as there
    /// are nicknames; fewer suitable planets give fewer peoples.</summary>
    public static IReadOnlyList<string> Nicknames { get; set; } =
        ["the Founding People 1", "the Founding People 2", "the Founding People 3", "the Founding People 4", "the Founding People 5", "the Founding People 6"];

    /// <summary>Each people's language family and how far its tongue lies from the proto.</summary>
    public static readonly IReadOnlyList<(uint Family, double ToProto)> Layout =
        [(11, 0.80), (11, 0.80), (12, 0.63), (12, 0.63), (13, 1.00), (14, 1.00)];

    public static IReadOnlyList<FoundingPeople> Place(Galaxy galaxy)
    {
        // Seeded from the galaxy seed alone, so the same galaxy always places the same peoples.
        var rng = new SplitMix(SplitMix.Mix(galaxy.Seed, 96387557UL, 0));
        var hops = galaxy.JumpHops(0);

        var candidates = new List<uint>();
        // A negative hop count never falls inside the band, so such planets are never candidates.
        for (uint i = 0; i < hops.Length; i++)
            if (hops[i] >= NearBand && hops[i] <= FarBand) candidates.Add(i);

        var founders = new List<uint>();
        var hopsOf = new List<int[]>();
        while (candidates.Count > 0 && founders.Count < Nicknames.Count)
        {
            var at = (int)(rng.Next() % (uint)candidates.Count);
            var cand = candidates[at];
            // Each drawn planet leaves the list, so it is tried at most once and the loop ends
            // when the list runs dry.
            candidates.RemoveAt(at);
            // A planet fewer than Spacing jumps from an earlier founder is dropped; a negative
            // count from that founder never blocks it.
            if (hopsOf.Any(h => h[cand] >= 0 && h[cand] < Spacing)) continue;        // a clump is one people's sphere
            founders.Add(cand);
            hopsOf.Add(galaxy.JumpHops(cand));
        }

        var owned = new HashSet<uint>();
        var peoples = new List<FoundingPeople>();
        for (var k = 0; k < founders.Count; k++)
        {
            var sphere = new List<uint> { founders[k] };
            owned.Add(founders[k]);
            foreach (var n in galaxy.JumpNeighbours(founders[k]))
                if (hops[n] >= Spacing && owned.Add(n)) sphere.Add(n);
            // Ids start at 1. k picks the matching Layout entry and nickname, so founder k takes
            // the k-th of each.
            var id = (uint)(k + 1);
            peoples.Add(new FoundingPeople(id, SplitMix.Mix(galaxy.Seed, id, 49175UL),
                Layout[k].Family, Layout[k].ToProto, Nicknames[k], founders[k], sphere));
        }
        return peoples;
    }
}
