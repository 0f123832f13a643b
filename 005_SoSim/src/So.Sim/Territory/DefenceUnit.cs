namespace So.Sim.Territory;

/// <summary>
/// One unit of a holding's standing defence (§213).
///
/// The defence is the unit's (§213): separate Hp, MaxHp and DPS, shields are nobody's,
/// and a wrecked unit stays wrecked until the work starts again (§278). AI exploit
/// escorts attack it " while it exists" (§192) - so wreckage cannot be sniped, and an
/// owner who saddles a body in bought kit takes that body battle to keep it.
/// </summary>
public readonly record struct DefenceUnit(
    DefenceKind Kind, double Hp, double MaxHp, double Dps, int Tier = 0)
{
    /// <summary>
    /// A unit at exactly zero Hp counts as wrecked, as does any negative Hp left after overkill.
    /// </summary>
    public bool Alive => Hp > 0;
}
