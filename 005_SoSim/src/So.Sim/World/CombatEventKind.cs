namespace So.Sim.World;

/// <summary>What a <see cref="CombatEvent"/> in the sector's resolution log records.</summary>
public enum CombatEventKind : byte
{
    /// <summary>A splitting shot burst into its parts near its target.</summary>
    ProofSplit,
    /// <summary>A shard screen went up on the defender.</summary>
    ShardScreenRaise,
    /// <summary>A shard screen soaked damage.</summary>
    ShardScreenStop,
    /// <summary>A Denial beam stamped its sensor mark.</summary>
    SensorMark,
    /// <summary>An armed mine burst on a hull.</summary>
    MineBurst,
}
