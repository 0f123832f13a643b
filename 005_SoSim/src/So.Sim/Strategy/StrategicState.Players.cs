using So.Catalog;

namespace So.Sim.Strategy;

/// <summary>A pact the player signed, held under their side's Guid.</summary>
public sealed class PlayerPact
{
    public Guid Side { get; set; }
    public int Civ { get; set; }
    public string Tag { get; set; } = "";
    public PactKind Kind { get; set; }
    public string Reason { get; set; } = "";
    public long Since { get; set; }
}

/// <summary>A war the player started or joined.</summary>
public sealed class PlayerWar
{
    public Guid Side { get; set; }
    public int Civ { get; set; }
    public string Tag { get; set; } = "";
    public int JoinedFor { get; set; } = -1;
    public long Start { get; set; }
    public bool ByCiv { get; set; }
    /// <summary>Why the war opened, frozen at the declaration.</summary>
    public string Reason { get; set; } = "";
    public uint TargetBody { get; set; }
    /// <summary>
    /// -1 until a system is targeted.
    /// </summary>
    public int TargetSystem { get; set; } = -1;
    public int Taken { get; set; }
    public double Lost { get; set; }
    /// <summary>Strength of the standing fleet under this side's flag at the declaration.</summary>
    public double StartFleet { get; set; }
    /// <summary>
    /// -1 until set.
    /// </summary>
    public long AttackAt { get; set; } = -1;
}

public sealed class Threat
{
    public int Watcher { get; set; }
    public int Grabber { get; set; }
    public double Value { get; set; }
    public long Tick { get; set; }
}
