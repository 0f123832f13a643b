namespace So.Sim.Traffic;

/// <summary>A gate, as traffic sees it.</summary>
/// <param name="GateId">This gate.</param>
/// <param name="System">Where it stands.</param>
/// <param name="At">In that system.</param>
/// <param name="LinkGateId">The gate on the other end.</param>
/// <param name="LinkSystem">Where that is.</param>
/// <param name="Power">The power that holds it, if any.</param>
/// <param name="Toll">What it costs to use, in cr.</param>
public readonly record struct TrafficGate(uint GateId, uint System, Vec2 At, uint LinkGateId, uint LinkSystem, string? Power, long Toll);
