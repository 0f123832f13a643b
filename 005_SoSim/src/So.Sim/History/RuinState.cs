/*
 * Per-site ruin record: amount taken and when, per-account search times, cache and elder openings,
 * forcing, breach, party and per-account locks.
 */
namespace So.Sim.History;

using System;
using System.Collections.Generic;
using So.Catalog;

public sealed class RuinState
{
    public int SiteId { get; set; }
    /// <summary>
    /// Amount removed as of AtMs; Ruins.Left subtracts refill since then, so this can exceed what
    /// is missing now.
    /// </summary>
    public double Taken { get; set; }
    public long AtMs { get; set; }

    public bool CacheOpened { get; set; }

    public string CacheBy { get; set; } = "";
    public bool ElderOpened { get; set; }
    public string ElderBy { get; set; } = "";

    public long ForcedUntilMs { get; set; }
    public Guid ForcedBy { get; set; }

    public Dictionary<Guid, long> Searched { get; set; } = [];

    public long BreachedDay { get; set; }
    public string BreachedBy { get; set; } = "";

    public List<Guid> Party { get; set; } = [];
    public long PartyUntilMs { get; set; }

    public Dictionary<Guid, long> LockedFor { get; set; } = [];
}
