using System;

namespace So.Contracts;


// ---------------------------------------------------------------------------
// Fabrication — economy + supply + build (the vet dev loop).
//
// Every pose's ad-hoc verb becomes a versioned message here first — same
// remit as Mining.cs. craft is an atomic machine Job (the same one
// paint/style runs); research a long Timer-gated campaign the watchers
// stop/start.
// ---------------------------------------------------------------------------

/// <summary>state/craft/job/current — empty = idle. Two shapes share it, told
/// apart by <see cref="Research"/>: a craft run consuming <see cref="Job"/> ,
/// or a research campaign working <see cref="Job"/>. Stamps the place (origin
/// star + body).</summary>
[Message(502)]
public sealed record CraftJob
{
    /// <summary>True = research campaign; false = a craft run.</summary>
    [Field(1)] public bool Research { get; init; }
    /// <summary>The recipe or project name being worked.</summary>
    [Field(2, MaxLength = 64)] public string Job { get; init; } = "";
    [Field(3)] public int Runs { get; init; }          // craft: runs left / in flight
    /// <summary>
    /// With BodyId, stamps where the job was started.
    /// </summary>
    [Field(4)] public uint SystemId { get; init; }
    [Field(5)] public uint BodyId { get; init; }
    /// <summary>
    /// A long, because wall-clock milliseconds pass int's limit of about 2.1 billion, roughly 24.8
    /// days' worth.
    /// </summary>
    [Field(6)] public long StartedAtMs { get; init; }   // wall-clock ms
    /// <summary>
    /// Shares StartedAtMs's wall-clock millisecond scale, so the span is FinishesAtMs minus
    /// StartedAtMs; 60000 is one minute.
    /// </summary>
    [Field(7)] public long FinishesAtMs { get; init; }  // research: the Timer's finish
    /// <summary>Research: lab slots running in parallel (own + NPC).</summary>
    [Field(8)] public int Labs { get; init; }
    /// <summary>Research: whether OUR hub lab is among them.</summary>
    [Field(9)] public bool OwnLab { get; init; }
    /// <summary>Research: party credits being diverted to the NPC lab.</summary>
    [Field(10)] public long Credits { get; init; }
}

/// <summary>A cargo line — one stack of a commodity the hold has / wants.
/// state/cargo/manifest. <see cref="Label"/> joins the content's display name
/// (the dev's wire name unless a source fills it).</summary>
[Message(503)]
public sealed record ItemStack
{
    [Field(1, MaxLength = 64)] public string Item { get; init; } = "";
    /// <summary>
    /// A double, so a stack may hold a fractional amount such as 2.5.
    /// </summary>
    [Field(2)] public double Quantity { get; init; }
    [Field(3, MaxLength = 64)] public string Label { get; init; } = "";
}

/// <summary>Start a craft run — a lane consuming state/craft/recipes/&lt;recipe>.
/// Refused while another job runs (one at a time).</summary>
[Message(504)]
public sealed record StartCraft
{
    /// <summary>Client-generated; carried into the stored reply for
    /// correlation (fire-and-correlate).</summary>
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// Capped at 64 like CraftJob.Job, so any accepted recipe name fits the job record it starts.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Recipe { get; init; } = "";
    [Field(3)] public int Runs { get; init; }
}

/// <summary>Start a research campaign. Labs ride the hub's lab pool;
/// <see cref="NpcLab"/> diverts party credits to the NPC lab instead.</summary>
[Message(505)]
public sealed record StartResearch
{
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// Same 64 cap as CraftJob.Job, which holds the project name while research runs.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Project { get; init; } = "";
    [Field(3)] public int Labs { get; init; }
    [Field(4)] public bool NpcLab { get; init; }
}

/// <summary>Collect a finished job — a craft run or, with
/// <see cref="Research"/>, a research campaign.</summary>
[Message(506)]
public sealed record CollectJob
{
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// Matches CraftJob.Research, picking which of the job's two shapes is being collected.
    /// </summary>
    [Field(2)] public bool Research { get; init; }    // the job is research
    [Field(3)] public bool ToHold { get; init; }       // else: comm → credits
}

/// <summary>Teach a crafted T3 a blueprint.</summary>
[Message(507)]
public sealed record LearnBlueprint
{
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// Same 64 cap as ItemStack.Item, so a cargo line's item name fits here.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
}

/// <summary>A command to the NPC crew roster — the crew's skill verbs angled
/// into protocol, so a soul running AWAY from home reaches the roster over a
/// message rather than a per-verb law. Stored as an expiring
/// state/crew/command request; the home ship's watcher answers by folding
/// the request into the roster and deleting it.</summary>
[Message(6500)]
public sealed record CrewCommand
{
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// Kind decides what Key, Role and Flag mean, so a reader must switch on it before reading
    /// them.
    /// </summary>
    [Field(2)] public CrewCommandCode Kind { get; init; }
    /// <summary>hire: character name · assign: crewmate name · sack: role
    /// override (empty = the crewmate's own).</summary>
    [Field(3, MaxLength = 48)] public string Key { get; init; } = "";
    /// <summary>assign: a ROLE word (ship_ops).</summary>
    [Field(4, MaxLength = 16)] public string Role { get; init; } = "";
    /// <summary>assign: PILOT · sack: FIRE (drop the pay too).</summary>
    [Field(5)] public bool Flag { get; init; }
}
