using So.Sim.World;

namespace So.Sim.History;

// The specialty a species holds (globular section 6.3, globular section 18.6 for the record line): which road
// the luck hint's own "not just whatever the system has" part walks — engine_work and
// natural_motif both have no event at all (a "none — access/travel/lore" site).
// chemistry is "a found recipe" here, a community that still knows how to transform what it has
// (globular section 6.5).
public sealed class HistorySpecialty
{
    public string Slot { get; set; } = "";
    public string Formation { get; set; } = "";   // name_pool_index-independent: the pool entry the name came from
    /// <summary>
    /// Empty rather than null by default, so a reader can take its length without a null check.
    /// </summary>
    public ushort[] Name { get; set; } = Array.Empty<ushort>();
    public double StandoutPct { get; set; }
    public int Event { get; set; } = -1;          // a pinned event this grounds on (-1: none — access/travel/lore)
    public string Standout { get; set; } = "";    // a settled standout id (globular section 6.6's own closed "e" table)
    /// <summary>
    /// One by default, so a specialty that never sets it leaves a price as it was.
    /// </summary>
    public double PriceMult { get; set; } = 1;
    public string Authored { get; set; } = "";    // the globular section 18.1 authored line this record's own specialty belongs to, if any
}
