using System;
using System.Collections.Generic;

namespace So.Sim.Crew;

/// <summary>What crew can learn and do. Data refers to these by name so saves never
/// depend on array order.</summary>
public static class CrewRoles
{
    public const string Gunner = "gunner";
    public const string Pilot = "pilot";
    public const string Engineer = "engineer";
    public const string Medic = "medic";
    public const string Scientist = "scientist";
    public const string Marine = "marine";
    public const string Salvager = "salvager";
    public const string Quartermaster = "quartermaster";

    public static readonly string[] All =
    {
        Gunner, Pilot, Engineer, Medic, Scientist, Marine, Salvager, Quartermaster,
    };

    /// <summary>
    /// The lookup is an exact, case-sensitive match against All, so "Gunner" is not a role and null
    /// is always false.
    /// </summary>
    public static bool Is(string role) => role != null && Array.IndexOf(All, role) >= 0;

    /// <summary>Team role name -> the crew role it maps to. Known crew roles map
    /// to themselves. Unknown -> "".</summary>
    public static string ForRole(string role)
    {
        // A null role falls through to default, because switching on a null string matches no
        // case.
        switch (role)
        {
            case "breacher": return Marine;
            case "fence": return Quartermaster;
            case Pilot: return Pilot;
            case "decoy": return Gunner;
            case "runner": return Pilot;
            case "lookout": return Gunner;
            case "scan": return Scientist;
            case "guard": return Gunner;
            case "haul": return Salvager;
            // Null and any name that is neither mapped above nor in All come back as "", so
            // callers must handle an empty result rather than a null one.
            default: return Is(role) ? role : "";
        }
    }
}

/// <summary>One crew member aboard: people, role, wounds, clone backups.
/// Status is "aboard", "cloning" or "dead".</summary>
public sealed class CrewRecord
{
    public double Xp { get; set; }
    public long Joined { get; set; }
    public long WoundedUntil { get; set; }
    public long Until { get; set; }
    public uint System { get; set; }
    public uint Body { get; set; }
    public int Crises { get; set; }
    public int Boardings { get; set; }
    public CloneRecord Clone { get; set; }
    public long Trained { get; set; }
    public long PodId { get; set; }
    public CloneRecord Clone2 { get; set; }

    /// <summary>
    /// The check is strict, so a member is fit again at the exact tick WoundedUntil is reached, and
    /// the default of 0 reads as unwounded for any positive now.
    /// </summary>
    public bool Wounded(long now) => WoundedUntil > now;

    /// <summary>
    /// Only "dead" and "cloning" count as not alive, so any other status string, including an
    /// unknown one, counts as alive.
    /// </summary>
    public bool Alive => !(Status == "dead" || Status == "cloning");

    /// <summary>
    /// A member who is cloning stays on the roster while not alive; only "dead" removes them.
    /// </summary>
    public bool OnRoster => Status != "dead";

    /// <summary>
    /// This default equals CrewRoles.Gunner, so a new record already holds a valid role.
    /// </summary>
    public string Role { get; set; } = "gunner";
    public string Second { get; set; } = "";
    public string People { get; set; } = "sol";
    public string Portrait { get; set; } = "";
    public string Quirk { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Status { get; set; } = "aboard";
    public List<string> Service { get; set; } = new();
    public string Implant { get; set; } = "";
    public string Morph { get; set; } = "";
    public string Bound { get; set; } = "";
}

/// <summary>One clone backup: the kept level, role and service tags, where and when.</summary>
public sealed class CloneRecord
{
    public long Date { get; set; }
    public uint System { get; set; }
    public uint Body { get; set; }
    public double Xp { get; set; }
    public int Crises { get; set; }
    public int Boardings { get; set; }
    public bool Fast { get; set; }
    public string Kind { get; set; } = "medical";
    public int Level { get; set; } = 1;
    public string Role { get; set; } = "";
    public string Second { get; set; } = "";
    public List<string> Service { get; set; } = new();
}

/// <summary>One name on the port board: someone who would sign on at this port,
/// what they are, what they want, until when.</summary>
public sealed class CrewCandidate
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "gunner";
    public string People { get; set; } = "sol";
    public string Portrait { get; set; } = "";
    public string Quirk { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Source { get; set; } = "board";
    public string Wanted { get; set; } = "";
    public long Fee { get; set; }
    public long Expires { get; set; }
}

/// <summary>A standing ask: what you want posted here, and when it was made.</summary>
public sealed class CrewAsk
{
    public long Day { get; set; }
    public string Port { get; set; } = "";
    public string Role { get; set; } = "";
}

/// <summary>Crew hiring state: offers on the boards, taken keys, standing asks.</summary>
public sealed class CrewBook
{
    public bool CabinsForCrew { get; set; } = true;
    public long Serial { get; set; }
    public List<CrewCandidate> Offers { get; set; } = new();
    public List<string> Hired { get; set; } = new();        // keys already taken or passed
    public List<CrewAsk> Asks { get; set; } = new();        // standing asks per port/role
    public long SurgeonSaved { get; set; }
    public string CloneFreeAt { get; set; } = "";
}
