namespace So.Contracts;

/// <summary>One NPC's rolling encounter record, for the log and the HUD.</summary>
[Message(3406)]
public sealed record EncounterNpcInfo
{
    /// <summary>
    /// Name is capped at 48, the same cap as crew names.
    /// </summary>
    [Field(1, MaxLength = 48)] public string Name { get; init; } = "";
    /// <summary>
    /// Disposition is a double with no range enforced by this record.
    /// </summary>
    [Field(2)] public double Disposition { get; init; }
    /// <summary>"idle", "talking", "called", "queued", or "moved".</summary>
    [Field(3, MaxLength = 16)] public string Status { get; init; } = "";
    /// <summary>
    /// SeenUnixSeconds is a long in Unix seconds.
    /// </summary>
    [Field(4)] public long SeenUnixSeconds { get; init; }
}

/// <summary>
/// The Encounter view's full picture: the shared log - bounded and
/// everyone-sees-everything - plus this player's own encounters. Pushed
/// whenever either changes.
/// </summary>
[Message(3404)]
public sealed record EncounterLog
{
    /// <summary>The mission this system's log is open on, 0 if none.</summary>
    [Field(1)] public long OpenInstance { get; init; }

    /// <summary>"investigation" or "combat".</summary>
    [Field(2, MaxLength = 64)] public string OpenScenario { get; init; } = "";

    /// <summary>
    /// Recent holds at most 20 entries. Pending and Total are world-wide counts, so they can exceed
    /// what the capped lists carry.
    /// </summary>
    [Field(3, MaxLength = 20)]
    public EncounterLogInfo[] Recent { get; init; } = System.Array.Empty<EncounterLogInfo>();

    /// <summary>UtilityAi decisions queued but not yet resolved, world-wide.</summary>
    [Field(4)] public int Pending { get; init; }
    /// <summary>Threads resolved, world-wide.</summary>
    [Field(5)] public int Total { get; init; }

    /// <summary>Everyone's NPCs - the log is shared, so there is no "mine".</summary>
    [Field(6, MaxLength = 40)]
    public EncounterNpcInfo[] Npcs { get; init; } = System.Array.Empty<EncounterNpcInfo>();

    /// <summary>Unresolved threads - called asks still unanswered, queued decisions.</summary>
    [Field(7, MaxLength = 16)]
    public string[] Threads { get; init; } = System.Array.Empty<string>();

    /// <summary>Threads that closed recently - a continuity question answered.</summary>
    [Field(8, MaxLength = 32)]
    public string[] Solved { get; init; } = System.Array.Empty<string>();
}
