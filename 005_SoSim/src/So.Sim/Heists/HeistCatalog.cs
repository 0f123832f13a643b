using System;

namespace So.Sim.Heists;

/// <summary>One heist's plan: its target, board, law, take, prep ladder and roles (doc/45: a heist is a role
/// game - this is its plan, data not code, like Story.Webs and Vendettas.Webs; the same ids and prose on every
/// world, doc/06 determinism).</summary>
public sealed class HeistDef
{
    public string Id { get; set; } = ""; public string Title { get; set; } = ""; public string Ref { get; set; } = "";
    /// <summary>The crew size: one number is fixed, two numbers are a seeded range.</summary>
    public int[] Crew { get; set; } = { 1, 4 };
    /// <summary>
    /// An empty Crew counts as a crew of one. With one number, CrewMax falls back to CrewMin: { 3 }
    /// gives 3..3 and { } gives 1..1.
    /// </summary>
    public int CrewMin => Crew.Length == 0 ? 1 : Crew[0];
    public int CrewMax => Crew.Length > 1 ? Crew[1] : CrewMin;

    /// <summary>
    /// Mark is the only part that may be null. The other parts default to empty defs, so readers
    /// need no null check on them.
    /// </summary>
    public HeistMarkDef? Mark { get; set; }
    public HeistTargetDef Target { get; set; } = new();
    public HeistBoardDef Board { get; set; } = new();
    public HeistLawDef Law { get; set; } = new();
    public HeistTakeDef Take { get; set; } = new();
    public HeistTaskDef[] Prep { get; set; } = Array.Empty<HeistTaskDef>();
    public HeistRoleDef[] Roles { get; set; } = Array.Empty<HeistRoleDef>();
    /// <summary>The responsibilities network that says where the money can go (doc/47): money_can_move.</summary>
    public string Needs { get; set; } = "";

    /// <summary>
    /// Role and Task are linear scans by id. On duplicate ids the first row wins, and an unknown id
    /// gives null.
    /// </summary>
    public HeistRoleDef? Role(string id) { for (int i = 0; i < Roles.Length; i++) if (Roles[i].Id == id) return Roles[i]; return null; }
    public HeistTaskDef? Task(string id) { for (int i = 0; i < Prep.Length; i++) if (Prep[i].Id == id) return Prep[i]; return null; }
}

/// <summary>
/// The defaults (independent faction, 4 stops, 90 minutes, a 3000 spot, 20 seconds) apply to any
/// field the data leaves out.
/// </summary>
public sealed class HeistTargetDef
{
    /// <summary>route (a specific run) or celebrity (a person who moves around): doc/62.</summary>
    public string Kind { get; set; } = "route";
    public string Celebrity { get; set; } = "";
    public string Name { get; set; } = "";
    public string Hull { get; set; } = "";
    public string Faction { get; set; } = "independent";
    public int Stops { get; set; } = 4;
    public double Minutes { get; set; } = 90;
    public string[] Regions { get; set; } = Array.Empty<string>();
    /// <summary>How much the mark carries when it works.</summary>
    public double Spot { get; set; } = 3000;
    /// <summary>How long the crew has, from when everything fails.</summary>
    public double Seconds { get; set; } = 20;
}

public sealed class HeistBoardDef
{
    public int Near { get; set; }
    public string[] Regions { get; set; } = Array.Empty<string>();
}

/// <summary>
/// The law defaults to a 60-minute response, a 20 route value and a -150 standing hit. An empty
/// Faction is kept as it stands.
/// </summary>
public sealed class HeistLawDef
{
    public string Faction { get; set; } = "";
    public double Minutes { get; set; } = 60;
    public double Route { get; set; } = 20;
    /// <summary>The standing the heist costs when it works.</summary>
    public double Standing { get; set; } = -150;
}

/// <summary>The mark as a person: the npc, its name, its Clean and Blown values and a status.</summary>
public sealed class HeistMarkDef
{
    public string Npc { get; set; } = "";
    public string Name { get; set; } = "";
    public double Clean { get; set; }
    public double Blown { get; set; } = -3;
    public string Status { get; set; } = "";
}

/// <summary>The take: when it arrives (a fraction of the spot) and where it is delivered, on its good's market line.</summary>
public sealed class HeistTakeDef
{
    public double T { get; set; }
    public double Minutes { get; set; } = 60;
    public string Good { get; set; } = "";
}

/// <summary>One row of the prep ladder: a task the heist commits, with its verb, place, good, time, cost,
/// flag and seconds (data).</summary>
public sealed class HeistTaskDef
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>consult, dock, wait, set, pay.</summary>
    public string Verb { get; set; } = "dock";
    public string Place { get; set; } = "";
    public string Good { get; set; } = "";
    public double T { get; set; }
    public double Cost { get; set; }
    public string Flag { get; set; } = "";
    public double Seconds { get; set; }
}

/// <summary>One role of the score: what they do at the start and where the money can go (read from the needs
/// network so the chooser below can offer only those sinks - doc/47 "what does each role do with it").</summary>
public sealed class HeistRoleDef
{
    public string Id { get; set; } = "";
    /// <summary>ride, lift, stall, cover, shadow, route, hold.</summary>
    public string Act { get; set; } = "hold";
    public double Metres { get; set; } = 3000;
    public double Seconds { get; set; }
    public double Away { get; set; }
    public string Scene { get; set; } = "";
    public string Place { get; set; } = "";
    /// <summary>
    /// After defaults to empty, so a role with no After list simply has no follow-ons.
    /// </summary>
    public string[] After { get; set; } = Array.Empty<string>();
}
