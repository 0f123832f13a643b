/*
 * Records one star fort's placement, ownership, build progress, weapon settings and status as an
 * immutable record changed only by making copies; two properties are derived from stored fields.
 */
namespace So.Sim.Territory;

public sealed record StarFort
{
    public uint Id { get; init; }
    public uint System { get; init; }
    public uint Body { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public FortSize Size { get; init; } = FortSize.None;
    public FortLook Look { get; init; } = FortLook.Standard;
    public FortState State { get; init; } = FortState.Building;
    public Guid Owner { get; init; }
    public Guid Builder { get; init; }
    public GateBuild? Site { get; init; }
    public double SiteDamage { get; init; }
    public double RestoreShare { get; init; }
    /// <summary>
    /// Starts at negative infinity, so a fort never hit compares as earlier than any finite time.
    /// </summary>
    public double LastHit { get; init; } = double.NegativeInfinity;
    public double ArrearsSince { get; init; } = -1;
    public bool Dark { get; init; }
    public double DarkArmour { get; init; }
    public double GunDps { get; init; }
    public string Function { get; init; } = "";
    public string[] Modules { get; init; } = Array.Empty<string>();
    public FortTarget Target { get; init; } = FortTarget.Nearest;
    public bool HoldFire { get; init; }
    public bool RailOn { get; init; }
    public int AdaptedParts { get; init; }
    public bool NpcHeld { get; init; }
    public string Power { get; init; } = "";
    public So.Sim.Logistics.CrownState Crown { get; init; } = So.Sim.Logistics.CrownState.OffCrown;
    public bool Holdfast { get; init; }

    /// <summary>
    /// Rebuilt from X and Y on each read and kept out of JSON, so only the two coordinates are
    /// serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Vec2 At => new(X, Y);
    /// <summary>
    /// True in both the Building and Restoring states, and not serialized because it follows from
    /// State.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Building => State is FortState.Building or FortState.Restoring;
}
