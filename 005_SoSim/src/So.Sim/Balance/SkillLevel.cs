namespace So.Sim.Balance;

/// <summary>The two ends of a pilot's skills the harness fights at.</summary>
public enum SkillLevel : byte
{
    Low,
    Max,
}
