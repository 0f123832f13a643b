namespace So.Sim.World;

/// <summary>
/// A ship system a hack can put out of service, in tie-break order. <see cref="All"/> is the
/// whole-rig disruption: it takes the sensors and the weapons (2 to 5), not the cloak.
/// </summary>
public enum HackSystem : byte
{
    All = 0, CloakingRig = 1, Sensors = 2, Guns = 3, Missiles = 4, Lasers = 5,
}
