using So.Catalog;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>
/// NPC traffic over the whole auto-generated map.
/// </summary>
public sealed partial class TrafficSim
{
    /// <summary>One NPC garrison: the body it sits at, its unit, faction and hull, and whether it roams or polices.</summary>
    public readonly partial record struct GarrisonSpec
    {
        public int Unit { get; init; }

        public string Faction { get; init; }

        public string Hull { get; init; }

        public bool Roam { get; init; }

        public bool Police { get; init; }

        public void Deconstruct(out uint Body, out int Unit, out string Faction, out string Hull, out bool Roam, out bool Police)
        {
            Body = this.Body;
            Unit = this.Unit;
            Faction = this.Faction;
            Hull = this.Hull;
            Roam = this.Roam;
            Police = this.Police;
        }
    }

    /// <summary>One NPC patrol group: its faction and book, lead and escort hulls, how many escorts, the stop it
    /// patrols and where it comes from, its role, and whom it is an enemy of.</summary>
    public readonly record struct PatrolGroupSpec(int Group, string Faction, string Book, string Hull, string EscortHull,
        int Escorts, uint Stop, uint From, NpcRole Role = NpcRole.Patrol, string EnemyOf = "");
}
