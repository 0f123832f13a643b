using So.Catalog;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.Fleet;

/// <summary>A vessel flown by the server, launched from a carrier.</summary>
public sealed class FlyingCraft
{
    /// <summary>
    /// Ship and Def must be set when the craft is created and cannot change afterwards.
    /// </summary>
    public required uint Ship { get; init; }
    public required CraftDef Def { get; init; }
    /// <summary>
    /// Owner and the state fields below can only be changed from inside this assembly.
    /// </summary>
    public Guid Owner { get; internal set; }
    public string BaySocket { get; internal set; } = ""; // to where it returns
    public CarrierBays? Carrier { get; internal set; }
    public CraftState State { get; internal set; }
    public long StateTick { get; internal set; }          // when the state began
    public long EnduranceEnd { get; internal set; }
    public long Until { get; internal set; }
    public bool Claimable { get; internal set; }
    /// <summary>
    /// The list itself is never replaced, but any caller can add or remove entries.
    /// </summary>
    public List<string> Items { get; } = [];
    public uint Engaged { get; internal set; }
    public uint Piece { get; internal set; }
    public uint LaunchedFrom { get; internal set; }
    // Last tick's defences; -1 = no tick yet.
    internal double LastDefences = -1;
    // When the hull zeroed; -1 = alive.
    internal long DeadAt = -1;
    internal uint Hostile;
    internal long HostileUntil;
    internal ShipInput Input;

    internal Vec2 ProbeFrom;
    internal Vec2 ProbeTo;
    internal long ProbeStart;
    internal long ProbeEnd;
}
