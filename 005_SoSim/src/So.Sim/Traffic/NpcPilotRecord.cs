/*
 * Holds one NPC pilot in saved form: NpcProgress.ToRecord fills it from a captain and his
 * progress, and NpcProgress.FromRecord rebuilds the progress from it.
 */
namespace So.Sim.Traffic;

/// <summary>Everything an NPC has earned, saved alongside the book that names him.</summary>
public sealed class NpcPilotRecord
{
    public uint Id { get; set; }
    /// <summary>
    /// The captain's NpcRole cast to a byte.
    /// </summary>
    public byte Role { get; set; }
    public string Faction { get; set; } = "";
    public uint Home { get; set; }
    /// <summary>
    /// Skill rows in id order, then training rows, each written as id|rank|xp; and a row that does
    /// not parse is skipped on read.
    /// </summary>
    public string Rows { get; set; } = "";
    public long Kills { get; set; }
    public long Deliveries { get; set; }
    public double Hours { get; set; }
    public bool Green { get; set; }
    public string Hull { get; set; }
    public int RanksGained { get; set; }
    public double Points { get; set; }
    public string Layout { get; set; }
    public string LayoutHull { get; set; }
    public long Credits { get; set; }
    public long Earned { get; set; }
    public int Crew { get; set; }
}
