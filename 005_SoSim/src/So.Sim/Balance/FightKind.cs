namespace So.Sim.Balance;

/// <summary>The kind of match a fight spec stands for.</summary>
public enum FightKind : byte
{
    Duel,
    Mirror,
    Skill,
    Escape,
    Deny,
    Chase,
    Party,
    Tier,
    Fleet,
}
