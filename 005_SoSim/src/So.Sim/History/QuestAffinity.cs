using So.Sim;
using So.Sim.Encounters;

namespace So.Sim.History;

/// <summary>
/// One acquisition site, as the catalogue's quest affinity rows state it. Immutable and
/// bundle-known: the id range is fixed by the catalogue, so every origin module agrees on
/// which ids are questable without running a single roll.
/// </summary>
public sealed record QuestSiteDef(int Number, string Id, string Name, double Per100k,
    EncounterRegion[] Bands, int[]? Webs = null, bool Hidden = false,
    int PerWorld = 0, int Roster = 0, bool Placed = true)
{
    /// <summary>No Webs allow-list and no per-world cap: the site may anchor its slot on any
    /// origin's own stars — the typical cataloguer rule.</summary>
    public bool EveryOrigin => Webs == null && PerWorld == 0;
}

/// <summary>
/// A realised acquisition site hosted by one origin: the catalogue line, the anchor the
/// catalogue band rolled for it, and the site's perversity seed — the slot's
/// <c>SiteSeed</c>. Pure born data: a function of its inputs and nothing else, cached nowhere.
/// <para>
/// The seed is the per-site half of the catalogue's <c>site|system|q|origin</c> rule: its
/// dives salt further — search rerolls <c>dive|seed|n</c>, budget-exhaust falls back to the
/// allocator's armed best-ever reseed — and every one of those is a pure function of
/// (seed, n), so the whole quest is unkillable the way the campaign is.
/// </para>
/// </summary>
public sealed record QuestSite(int Line, string Id, uint System, int Web,
    EncounterRegion Region, bool Hidden, int Anchor, ulong Seed)
{
    /// <summary>
    /// The hidden system's own identity — the address of the finder's campaign: a high-bit
    /// key that no catalogue shape can produce (catalogue ids are &lt; 2^31, and the finding
    /// key crosses that high bit). 0 for placed sites and holdfast anchors, which have no
    /// separate campaign: the host's own <c>origin|star|quest</c> campaign serves the run,
    /// the same one the quest's world-roll addresses.
    /// </summary>
    public uint HiddenId => Hidden ? 0x80000000u + System * 8u + 7u : 0u;

    /// <summary>
    /// The salt-0 roster pick for anchored sites: <c>mix(seed, 9459682, 0) % size</c> reads
    /// byte-equally anywhere. Luck-dependent rosters pick from the finder's own luck through
    /// <c>Luck.TopModByRank</c> in the probe instead; every other salt is dives territory.
    /// </summary>
    public int RosterPick(int size)
        => size > 0 ? (int)(SplitMix.Mix(Seed, 9459682ul, 0ul) % (ulong)size) : 0;
}
