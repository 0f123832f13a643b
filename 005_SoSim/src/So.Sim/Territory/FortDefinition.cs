using So.Sim.Fitting;

namespace So.Sim.Territory;

/// <summary>One rung of the fort ladder: the layer composition (how many layers and their hit points),
/// the per-weapon hit cap, the buy price, the weekly upkeep, the assembly time and its floor, the roles,
/// the weapon mix declared per module SIZE (how many mounts of each size), and the skill ranks
/// needed to place it.</summary>
public sealed record FortSizeDef(
    FortSize Size,
    string Name,
    char Letter,
    int Layers,
    double LayerHp,
    double DamageCap,
    long Credits,
    double UpkeepPerWeek,
    double AssemblySeconds,
    double AssemblyFloorSeconds,
    string[] Roles,
    (ModuleSize Size, int Count)[] Guns,
    int Fortification,
    string OtherSkill,
    int OtherRank,
    bool AtGate);
