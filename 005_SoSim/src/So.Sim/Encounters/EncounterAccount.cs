using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Competitions;
using So.Sim.Crew;
using So.Sim.Fitting;
using So.Sim.Logistics;
using So.Sim.Science;
using So.Sim.Secrets;

namespace So.Sim.Encounters;

/// <summary>
/// The per-account sim-game projection: days with something seen, day plus per-scenario
/// cooldowns, flags with expiries, per-scenario seen counts, pending consequences, the
/// captain record, a small log, and the tallies. Malformed JSON reads as an empty account.
/// </summary>
public sealed class EncounterAccount
{
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Captains kept outside the crew. The oldest with no rival, no tongue and a
    /// neutral disposition go first; crew members are never pruned away.</summary>
    public const int MaxNpcs = 40;

    /// <summary>
    /// 30 days is 2,592,000 s.
    /// </summary>
    public const long NpcDecaySeconds = 30L * 24 * 3600;

    /// <summary>The cap on captains holding a tongue record outside rivals and crew; the
    /// one spoken to longest ago loses theirs first.</summary>
    public const int MaxTongues = 24;

    /// <summary>Log entries kept on the account.</summary>
    public const int LogSize = 20;

    public long Version { get; set; }
    public long Serial { get; set; }

    /// <summary>The fit-from-void ceremony, when it has been recorded.</summary>
    public VoidMark VoidStarter { get; set; }

    /// <summary>The account's block and time clocks.</summary>
    public long Blocks { get; set; }
    public double BlockSeconds { get; set; }

    public bool Due { get; set; }
    public long DueBlock { get; set; }

    /// <summary>
    /// Block times within the last day, read by ActiveBlocksToday.
    /// </summary>
    public List<long> Day { get; set; } = [];

    /// <summary>
    /// Scenario id to last seen time. The director splits readable keys for generated spacing.
    /// </summary>
    public Dictionary<string, long> Seen { get; set; } = new(StringComparer.Ordinal);

    public int Count { get; set; }
    /// <summary>
    /// Zero or less means nothing has closed, which gives Ramp 1.
    /// </summary>
    public long ClosedAt { get; set; }

    /// <summary>
    /// −1 means never shown; Drought then counts from NewPilotBlocks.
    /// </summary>
    public long ShownBlock { get; set; } = -1;

    /// <summary>
    /// Times shown within the last day, capped by DailyCap.
    /// </summary>
    public List<long> Shown { get; set; } = [];

    public string LastHook { get; set; } = "";

    public List<string> LastResults { get; set; } = [];

    /// <summary>
    /// Name to expiry time; 0 keeps the flag forever.
    /// </summary>
    public Dictionary<string, long> Flags { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Committed choices awaiting their successor scenario.</summary>
    public List<PendingLater> Pending { get; set; } = [];

    /// <summary>The jumps this account has made.</summary>
    public long Jumps { get; set; }

    /// <summary>The system the account's ship was last in.</summary>
    public uint System { get; set; }

    public long HuntSerial { get; set; }

    public RacingRecord Racing { get; set; }

    public int Trophies { get; set; }

    public HeldShip Held { get; set; }

    public CrewBook Crew { get; set; }

    public ScienceBook Science { get; set; }

    /// <summary>Chain follow-ups awaiting their timing, place, or next dock.</summary>
    public List<PendingChain> Chains { get; set; } = [];

    /// <summary>The captains the account has met.</summary>
    public List<EncounterNpc> Npcs { get; set; } = [];

    /// <summary>The chain series solved so far.</summary>
    public Dictionary<string, long> Solved { get; set; } = new(StringComparer.Ordinal);

    public List<string> Earned { get; set; } = [];

    /// <summary>Marks every chain follow-up waiting for the next dock as docked.</summary>
    public void NoteDock()
    {
        foreach (var c in Chains)
            if (c.NextDock)
                c.Docked = true;
    }

    /// <summary>A system arrived at; a jump also counts toward <see cref="Jumps"/>.</summary>
    public void NoteArrival(uint system, bool jumped)
    {
        if (jumped)
            Jumps++;
        System = system;
        Version++;
    }

    public EncounterNpc Npc(string key) => Npcs.FirstOrDefault(n => n.Key == key);

    public EncounterNpc Remember(string key, string name, double delta, string status, long now)
    {
        var n = Npc(key);
        if (n == null)
        {
            n = new EncounterNpc { Key = key, Name = name, Met = now };
            Npcs.Add(n);
        }
        // An empty name or status leaves the stored one. Disposition stays within −3 to 3.
        if (name.Length > 0)
            n.Name = name;
        n.Disposition = Math.Clamp(n.Disposition + delta, -3, 3);
        if (status.Length > 0)
            n.Status = status;
        n.Seen = now;

        // Shed captains back under the cap, oldest first: crew are kept regardless, and
        // rivals, tongues and opinions are the last to go.
        while (Npcs.Count(x => x.Crew == null) > MaxNpcs)
        {
            var others = Npcs.Where(x => !ReferenceEquals(x, n) && x.Crew == null).ToList();
            if (others.Count == 0)
                break;
            var drop = others.Where(x => x.Rival == null && x.Tongue == null
                                      && Math.Abs(x.Disposition) < 1e-9)
                .OrderBy(x => x.Seen).FirstOrDefault()
                ?? others.Where(x => x.Rival == null && x.Tongue == null)
                    .OrderBy(x => x.Seen).FirstOrDefault()
                ?? others.Where(x => x.Rival == null)
                    .OrderBy(x => x.Seen).FirstOrDefault()
                ?? others.OrderBy(x => x.Seen).First();
            Npcs.Remove(drop);
        }
        return n;
    }

    public EncounterNpc RememberTongue(string key, string name, uint language, bool spoke, long now)
    {
        // Speaking with a captain also warms where they stand a little.
        var n = Remember(key, name, spoke ? 0.5 : 0, "", now);
        var t = n.Tongue ??= new CaptainTongue();
        t.Language = language;
        t.Meetings++;
        if (spoke)
            t.SpokeCount++;
        t.Spoke = spoke;
        t.Last = now;
        // Over MaxTongues, the captain spoken to longest ago loses only the tongue record, not
        // their place. Rivals, crew and this captain don't count.
        while (Npcs.Count(x => x.Tongue != null && x.Rival == null && x.Crew == null) > MaxTongues)
            Npcs.Where(x => x.Tongue != null && x.Rival == null && x.Crew == null
                         && !ReferenceEquals(x, n))
                .OrderBy(x => x.Tongue!.Last).First().Tongue = null;
        return n;
    }

    /// <summary>Sliding decay: disposition closes on neutral one step per lapsed
    /// <see cref="NpcDecaySeconds"/>, measured from the later of last contact and
    /// the previous decay, so the clock advances only by whole steps consumed.</summary>
    public void DecayNpcs(long now)
    {
        foreach (var n in Npcs)
        {
            // Example: disposition 2.5 with 70 days since contact and no decay yet gives 2 steps,
            // so disposition drops to 0.5. Decayed then moves 60 days on, and the spare 10 days
            // count toward the next step. Fresh contact restarts the clock through Seen.
            var elapsed = now - Math.Max(n.Seen, n.Decayed);
            var steps = elapsed / NpcDecaySeconds;
            if (steps <= 0)
                continue;
            // Each step moves toward zero and stops there; the sign never flips.
            n.Disposition = n.Disposition > 0 ? Math.Max(0, n.Disposition - steps) : Math.Min(0, n.Disposition + steps);
            n.Decayed = Math.Max(n.Seen, n.Decayed) + steps * NpcDecaySeconds;
        }
    }

    // --- Flags -----------------------------------------------------------------------

    /// <summary>False once a day flag has passed; <c>expires == 0</c> is a flag kept forever.</summary>
    public bool HasFlag(string name, long now) =>
        Flags.TryGetValue(name, out var expires) && (expires == 0 || expires > now);

    /// <summary>Sets a flag for the given days; zero or fewer keeps it forever.</summary>
    public void SetFlag(string name, double days, long now) =>
        Flags[name] = days <= 0 ? 0 : now + (long)Math.Round(days * 86400.0);

    /// <summary>Drops day and shown entries older than a day, expired flags and expired
    /// chain follow-ups, then decays the captains.</summary>
    public void Prune(long now)
    {
        // Entries exactly a day old are dropped too. Accrue calls Prune on every block, so captain
        // decay also runs every block.
        Day.RemoveAll(t => t <= now - 86400);

        Shown.RemoveAll(t => t <= now - 86400);

        foreach (var key in Flags
            .Where(kv => kv.Value != 0 && kv.Value <= now)
            .Select(kv => kv.Key).ToArray())
            Flags.Remove(key);

        // A chain follow-up whose time has passed is over.
        Chains.RemoveAll(c => c.Expires > 0 && c.Expires <= now);
        DecayNpcs(now);
    }

    // --- Log -------------------------------------------------------------------------

    public void AddLog(EncounterLogEntry entry)
    {
        // Newest first; entries past LogSize fall off the end.
        Log.Insert(0, entry);
        if (Log.Count > LogSize)
            Log.RemoveRange(LogSize, Log.Count - LogSize);
    }

    public List<EncounterLogEntry> Log { get; set; } = [];

    // --- Serialization ----------------------------------------------------------------

    public List<HuntState> Hunts { get; set; } = [];

    public List<string> HuntFinds { get; set; } = [];

    public Dictionary<string, int> HuntsSolved { get; set; } = new(StringComparer.Ordinal);

    public List<UniqueProvenance> Uniques { get; set; } = [];

    public EncounterStats Stats { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static EncounterAccount FromJson(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return new EncounterAccount();
        try
        {
            // A JSON literal null deserializes to null and also gives an empty account.
            return JsonSerializer.Deserialize<EncounterAccount>(json, Json) ?? new EncounterAccount();
        }
        catch (JsonException)
        {
            return new EncounterAccount();
        }
    }
}

public sealed class EncounterLogEntry
{
    public long At { get; set; }
    public string Scenario { get; set; } = "";

    public string Outcome { get; set; } = "";

    public List<EncounterLine> Lines { get; set; } = [];
    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The primary award the host actually applied, if any.</summary>
    public EncounterResult? Result { get; set; }
}

public sealed class PendingLater
{
    public string Scenario { get; set; } = "";

    /// <summary>The outcome whose <c>later</c> effect scheduled this.</summary>
    public string Ref { get; set; } = "";

    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);
    public bool NextDock { get; set; }
    public uint System { get; set; }
    public ulong Seed { get; set; }
    public long DueBlocks { get; set; } = -1;

    /// <summary>-1 when not waiting on jumps.</summary>
    public long DueJumps { get; set; } = -1;

    /// <summary>The next dock first, then jumps, then blocks, else arrival at the system.</summary>
    public bool Due(EncounterAccount a, bool docked, bool arrived)
    {
        // Only one wait applies: the next dock, else jumps, else blocks when System is 0, else
        // arrival there. With System 0 and DueBlocks −1 it is never due.
        if (NextDock)
            return docked;
        if (DueJumps >= 0)
            return a.Jumps >= DueJumps;
        if (System == 0)
            return DueBlocks >= 0 && a.Blocks >= DueBlocks;
        return arrived && a.System == System;
    }
}

public sealed record EncounterLine(EncounterLineKind Kind, string Item, double Amount = 0);

/// <summary>A chain follow-up: due once its blocks, jumps, dock and system all allow.</summary>
public sealed class PendingChain
{
    public string Scenario { get; set; } = "";
    public bool NextDock { get; set; }
    public uint System { get; set; }
    public long Expires { get; set; }

    public long NotBefore { get; set; }

    public bool Docked { get; set; }
    public long DueBlocks { get; set; } = -1;
    public long DueJumps { get; set; } = -1;
    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike PendingLater, every wait that is set must hold at once; −1, false and 0 mean not
    /// waiting. Docked stays set once NoteDock sets it.
    /// </summary>
    public bool Due(EncounterAccount a) =>
        (DueBlocks < 0 || a.Blocks >= DueBlocks)
        && (DueJumps < 0 || a.Jumps >= DueJumps)
        && (!NextDock || Docked)
        && (System == 0 || a.System == System);
}

public sealed class EncounterNpc
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>-3 hostile … 0 neutral … 3 friendly.</summary>
    public double Disposition { get; set; }

    /// <summary>The captain's own label for their life.</summary>
    public string Status { get; set; } = "";
    public long Met { get; set; }
    public long Seen { get; set; }
    /// <summary>
    /// End of the last whole decay step.
    /// </summary>
    public long Decayed { get; set; }
    public RivalRecord? Rival { get; set; }
    public CrewRecord? Crew { get; set; }
    public CaptainTongue? Tongue { get; set; }
}

public sealed class EncounterStats
{
    public long Rolls { get; set; }
    public long Hits { get; set; }
    public long Shown { get; set; }
    public long Good { get; set; }
    public long Mixed { get; set; }
    public long Bad { get; set; }
    public long Left { get; set; }
    public long Expired { get; set; }
    public long Forced { get; set; }
    public long Later { get; set; }
    public long Paid { get; set; }
    public long Taken { get; set; }
}
