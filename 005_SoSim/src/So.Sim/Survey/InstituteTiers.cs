using So.Sim.Economy;
using So.Sim.Secrets;
using So.Sim.World;

namespace So.Sim.Survey;
/// <summary>The doctrine ladder over the peoples: low tech first ages land into richer work.</summary>
public static class InstituteTiers
{
    /// <summary>The day each tier opens.</summary>
    public static readonly int[] Days = { 90, 360, 720 };

    /// <summary>The share of peoples a tier finishes with, cumulative.</summary>
    public static readonly double[] Share = { 0.05, 0.15, 0.40 };

    /// <summary>The tier that takes every people left after the dealt ones.</summary>
    public const int LaterTier = 3;

    /// <summary>How many tiers have opened by <paramref name="day"/>.</summary>
    public static int Open(long day) => Days.Count(d => day >= d);

    /// <summary>Each living people assigned a permanent place in the ladder: the same share
    /// of the league finishes in each tier, the deck dealt once — a settled people does not
    /// get promoted or slip back.</summary>
    public static IReadOnlyDictionary<int, int> Assign(IEnumerable<int> peoples, ulong salt)
    {
        // Salted order with ties broken by id, so a given salt always deals the same ladder.
        var deck = peoples.OrderBy(p => SplitMix.Mix(salt, (ulong)p, 0xD607))
                          .ThenBy(p => p).ToArray();
        var tier = new Dictionary<int, int>();
        int at = 0;
        // Example: 100 peoples puts 5 in tier 0, 10 in tier 1, 25 in tier 2 and 60 in tier 3. With
        // 3 peoples, each of tiers 0 to 2 gets one and tier 3 none.
        for (int t = 0; t < Days.Length; t++)
        {
            // Never fewer than one per tier, so a small league still starts somewhere.
            int upTo = Math.Min(deck.Length, Math.Max(at + 1,
                (int)Math.Round(deck.Length * Share[t], MidpointRounding.AwayFromZero)));
            while (at < upTo) tier[deck[at++]] = t;
        }
        while (at < deck.Length) tier[deck[at++]] = LaterTier;
        return tier;
    }
}
