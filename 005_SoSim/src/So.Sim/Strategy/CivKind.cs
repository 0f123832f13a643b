namespace So.Sim.Strategy;

/// <summary>What a civ is on the board: a major (origin) power, a minor people, a pirate band or a breakaway.</summary>
public enum CivKind : byte
{
    Major,
    Minor,
    Pirate,
    Breakaway,
}
