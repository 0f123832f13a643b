namespace So.Sim.Traffic;

/// <summary>One thing an NPC did, for the headless log and the pipes.</summary>
/// <param name="Tick">When.</param>
/// <param name="Kind">What.</param>
/// <param name="Npc">Whose.</param>
/// <param name="Other">The other one.</param>
/// <param name="System">Where.</param>
public readonly record struct TrafficEvent(long Tick, TrafficEventKind Kind, uint Npc, uint Other, uint System);
