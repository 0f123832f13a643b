namespace So.Sim.Traffic;

/// <summary>Where a <see cref="NpcActivity.Cruise"/> leg ends and what comes of it.</summary>
public enum CruiseGoal : byte
{
    None,
    Dock,
    Jump,
    Belt,
    Wrecks,
    Waypoint,
}
