namespace So.Sim;

/// <summary>The kind of power a galaxy plan gives a system's holder; None where no one holds it.</summary>
public enum PlanPower : byte
{
    None,
    Major,
    Minor,
    Aligned,
    Independent,
    Passive,
    Pirate,
    Gang,
}
