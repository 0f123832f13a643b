/*
 * Builds and queries a star map held as parallel per-system arrays, which the constructor checks
 * for matching lengths and fills with zero interest and richness-derived yields when those are
 * omitted. HopsFrom walks the neighbour lists breadth-first from several sources at once.
 * Synthetic lays systems on a near-square grid, links them randomly from a seeded generator,
 * attaches any isolated system to a neighbour, then deduplicates and sorts every adjacency list.
 * CivNames draws syllable names and breakaway titles from a caller's generator passed by ref, so
 * every draw advances the caller's state, and turns a hue into a packed RGB colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace So.Sim.Strategy;

/// <summary>The campaign's star map: a planar graph, jump-limited.</summary>
public sealed class StrategicMap
{
    public StrategicMap(string[] names, int[][] neighbours, double[] richness,
                        bool[] protectedSystems, double[]? interest = null,
                        SystemYield[]? yield = null)
    {
        // Yield is length-checked only when supplied, because a null yield is rebuilt below from
        // richness with one entry per system.
        if (neighbours.Length != names.Length || richness.Length != names.Length
            || protectedSystems.Length != names.Length
            || yield is not null && yield.Length != names.Length)
            throw new ArgumentException("Map arrays differ in length.");
        Names = names; Neighbours = neighbours; Richness = richness;
        Protected = protectedSystems;
        // Without interest figures every system starts at zero.
        Interest = interest ?? new double[names.Length];
        // A map without its own yields derives them from each system's richness.
        Yield = yield ?? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(richness, r => SyntheticYield(r)));
    }

    /// <summary>The synthetic valuation: derived from a system's
    /// <paramref name="richness"/> and scaled by the scenario's
    /// <paramref name="resources"/> figure.</summary>
    public static SystemYield SyntheticYield(double richness, double resources = 1.0)
        => new SystemYield(30 * richness, richness * richness, 12 * richness,
               0.8 * richness, 0.3, 0.6 * richness, 0.5, 0.3)
              .Scaled(resources);

    /// <summary>Jump hops from each index to the nearest source (-1 unreachable).
    /// <paramref name="limit"/> caps the walk.</summary>
    public int[] HopsFrom(IEnumerable<int> sources, int limit = int.MaxValue,
                          int[]? into = null)
    {
        // The buffer is reused only when its length equals Count; otherwise a new array is
        // allocated, so callers must read the returned array rather than their own buffer.
        var d = into is not null && into.Length == Count ? into : new int[Count];
        System.Array.Fill(d, -1);
        var q = new Queue<int>();
        foreach (int s in sources)
            if (s >= 0 && s < Count && d[s] < 0) { d[s] = 0; q.Enqueue(s); }
        while (q.Count > 0)
        {
            int c = q.Dequeue();
            // With limit 2, a system at depth 2 is recorded but not expanded, so systems three or
            // more hops away keep -1.
            if (d[c] >= limit) continue;       // neighbours are 1 hop deeper - beyond the limit
            foreach (int n in Neighbours[c])
                if (d[n] < 0) { d[n] = d[c] + 1; q.Enqueue(n); }
        }
        return d;
    }

    public int Count => Names.Length;
    public string[] Names { get; }
    public int[][] Neighbours { get; }
    public double[] Richness { get; }
    public bool[] Protected { get; }           // no-war zones
    public double[] Interest { get; }          // crisis-significance
    public SystemYield[] Yield { get; }        // what this system outputs

    // -------------------------------------------------- synthetic map

    /// <summary>A procedural frontier: planar, jump-limited, varied.</summary>
    public static StrategicMap Synthetic(ulong seed, int count, double resources = 1.0)
    {
        var rng = new SplitMix(SplitMix.Mix(seed, 0x6A1Au, 0));
        // For count 50, w is 7 and system 15 sits at x 1, y 2; the floor of 2 keeps one-system
        // maps from getting a zero width.
        int w = Math.Max(2, (int)Math.Sqrt(count));
        var links = new List<int>[count];
        for (int i = 0; i < count; i++) links[i] = new List<int>();
        void Link(int a, int b) { links[a].Add(b); links[b].Add(a); }
        for (int i = 0; i < count; i++)
        {
            int x = i % w, y = i / w;
            // A right-hand link is never made across the end of a row, and each candidate link is
            // kept with probability 0.85.
            if (x + 1 < w && i + 1 < count && rng.NextDouble() < 0.85) Link(i, i + 1);
            if (i + w < count && rng.NextDouble() < 0.85) Link(i, i + w);
            if (x + 1 < w && i + w + 1 < count && rng.NextDouble() < 0.15) Link(i, i + w + 1);  // a shortcut
        }
        for (int i = 0; i < count; i++)            // no orphans
            if (links[i].Count == 0 && count > 1) Link(i, i == 0 ? 1 : i - 1);
        var names = new string[count];
        var rich = new double[count];
        for (int i = 0; i < count; i++)
        {
            names[i] = "S-" + i.ToString(CultureInfo.InvariantCulture);
            // Richness falls in [0.25, 0.85), and the same generator continues on from the linking
            // draws.
            rich[i] = 0.25 + 0.6 * rng.NextDouble();
        }
        var yield = new SystemYield[count];
        for (int i = 0; i < count; i++)
        {
            yield[i] = SyntheticYield(rich[i], resources);
        }
        // Distinct guards against duplicate links, and the ascending order keeps neighbour
        // iteration stable for a given seed.
        return new StrategicMap(names, Array.ConvertAll(links.ToArray(),
            l => l.Distinct().OrderBy(x => x).ToArray()),
            rich, new bool[count], yield: yield);
    }
}

/// <summary>Procedural civ names: compounds, derived never stated.</summary>
public static class CivNames
{
    private static readonly string[] Onsets =
        { "K", "V", "Th", "M", "S", "Dr", "B", "C", "Ash", "N",
          "Qu", "T", "L", "G", "Ph", "R", "Br", "H", "Z", "Or" };
    private static readonly string[] Vowels = { "a", "e", "i", "o", "u", "ae", "y", "ia" };
    private static readonly string[] Codas = { "n", "r", "l", "th", "s", "m", "x", "nd",
                                               "rk", "", "", "v" };
    private static readonly string[] Forms =
        { "Free {0}", "{0} Compact", "{0} Accord", "Republic of {0}", "{0} Remnant",
          "{0} Covenant", "{0} Free Holds", "{0} Assembly" };

    public static string Word(ref SplitMix rng)
    {
        // A name is drawn again until the originality guard passes it.
        string surname;
        do
        {
            // A name has 2 or 3 syllables.
            int syllables = 2 + (int)(rng.Next() % 2);
            surname = "";
            for (int i = 0; i < syllables; i++)
            {
                string onset = Onsets[(int)(rng.Next() % (ulong)Onsets.Length)];
                // Only the first syllable keeps its capital onset, so names read as one
                // capitalised word.
                surname += (i == 0 ? onset : onset.ToLowerInvariant())
                    + Vowels[(int)(rng.Next() % (ulong)Vowels.Length)];
                // The last syllable always draws a coda and earlier ones do so 30% of the time,
                // though the two empty codas can still leave a syllable open.
                if (i == syllables - 1 || rng.NextDouble() < 0.3)
                    surname += Codas[(int)(rng.Next() % (ulong)Codas.Length)];
            }
        } while (!So.Sim.History.OriginalityGuard.IsClean(surname));
        return surname;
    }
    /// <summary>
    /// The form is drawn before the word, so this order fixes which generator values each part
    /// consumes.
    /// </summary>
    public static string Breakaway(ref SplitMix rng)
        => string.Format(CultureInfo.InvariantCulture,
            Forms[(int)(rng.Next() % (ulong)Forms.Length)], Word(ref rng));

    /// <summary>A state's colour - chosen, not derived.</summary>
    public static uint Colour(int hue, int value = 220)
    {
        // Negative hues wrap around, so -30 becomes 330.
        hue = ((hue % 360) + 360) % 360;
        int c = value / 4;                       // floor keeps the hue identifiable
        // For hue 90 and value 220: c is 55, x is 55+165*30/60 = 137, and z is 220-82 = 138, so
        // sector 1 yields (138, 220, 55).
        int x = c + (value - c) * (hue % 60) / 60, z = value - (value - c) * (hue % 60) / 60;
        (int r, int g, int b) = (hue / 60) switch
        {
            0 => (value, x, c),    1 => (z, value, c),  2 => (c, value, x),
            3 => (c, z, value),    4 => (x, c, value),  _ => (value, c, z)
        };
        // The channels are packed as 0xRRGGBB.
        return (uint)((r << 16) | (g << 8) | b);
    }
}
