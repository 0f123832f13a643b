using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Languages
{
    /// <summary>
    /// The lexicography survey account, <c>survey.lexicography</c>:
    /// <i>at-the-desk lexicon curation</i>. Higher ranks improve the
    /// compiler's own recordings and complete local recordings.
    /// </summary>
    public static class Lexicography
    {
        public const string Id = "survey.lexicography";

        /// <summary>
        /// Rank 2+ compiles systematically: five percent more
        /// compiled-data knowledge for the compiler's own recordings.
        /// </summary>
        public static double OfficeFactor(int rank, bool compiledByYou) =>
            rank >= 2 && compiledByYou ? 1.05 : 1.0;

        /// <summary>
        /// Heard words the buyer does not yet hold.
        /// </summary>
        public static int NewForOffice(
            IReadOnlyDictionary<ushort, double> entries,
            IReadOnlySet<ushort> bought) =>
            entries.Keys.Count(w => !bought.Contains(w));

        /// <summary>
        /// Card completion into a local recording: every record the
        /// player already holds, plus <c>ceil(count × 0.1)</c> additional
        /// <i>lowest-rank</i> heard words at or below the player's own
        /// understanding — filled at the recording's own average value,
        /// with no RNG. Below rank 3 the records return unchanged.
        /// </summary>
        public static SortedDictionary<ushort, double> Complete(
            IReadOnlyDictionary<ushort, double> recording,
            IEnumerable<(ushort Rank, LanguageBand Band)> words,
            LanguageBand understood, int rank)
        {
            var result = new SortedDictionary<ushort, double>(recording.ToDictionary(kv => kv.Key, kv => kv.Value));
            // Returns a copy either way. An empty recording also has to stop here, because Average
            // throws on an empty sequence.
            if (rank < 3 || recording.Count == 0) return result;
            // The epsilon keeps float error from adding a word. For 30 records, 30 × 0.1 evaluates
            // just above 3, and without it the ceiling would give 4.
            var additional = (int)Math.Ceiling(recording.Count * 0.1 - 1e-9);
            var fill = recording.Values.Average();
            // Lowest rank first, so the most basic words are filled before rarer ones.
            foreach (var (w, b) in words.OrderBy(w => w.Rank))
            {
                if (additional <= 0) break;
                // Relies on the enum's numeric order. Unintelligible words are never filled, even
                // when understood is itself Unintelligible.
                if (b > understood || b == LanguageBand.Unintelligible) continue;
                if (result.ContainsKey(w)) continue;
                result[w] = fill;
                additional--;
            }
            return result;
        }
    }
}
