using System.Collections.Generic;
using So.Sim.Skills;

namespace So.Client;

sealed partial class SkillsPanel
{
    /// <summary>Where one tab's skills sit (built by <c>Build</c>): the bands
    /// top to bottom, each skill's place, the reading order (column, then
    /// band, then row) and the bands that start from another tab's skills.</summary>
    internal sealed class TabLayout
    {
        public List<Lane> Lanes { get; } = new();
        /// <summary>
        /// Keyed by skill id with ordinal comparison.
        /// </summary>
        public Dictionary<string, Place> Pos { get; } = new(StringComparer.Ordinal);
        public List<string> Order { get; } = new();
        /// <summary>
        /// Each entry is an index into Lanes, paired with the branch that band starts from.
        /// </summary>
        public List<(int Lane, string Branch)> StartsFrom { get; } = new();
    }

    /// <summary>One band of a tab: a branch's skills, the line that colours
    /// them, how many are still hidden, and the skills from other tabs its
    /// skills need (each with the rank needed and who needs it).</summary>
    internal sealed class Lane
    {
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public string Line { get; init; } = "";
        public int Hidden { get; init; }
        public bool Started { get; init; }
        public int Rows { get; set; }
        public bool Chips { get; set; }
        /// <summary>
        /// Each foreign need appears once, carrying the rank required and the ids of this band's
        /// skills that require it.
        /// </summary>
        public List<(SkillDef Need, int Rank, List<string> Users)> Foreign { get; } = new();
    }
}
