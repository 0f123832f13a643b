using So.Sim.Fleet;

namespace So.Sim.Skills;

/// <summary>An XP award that is counted — the ledger's account of training.</summary>
public readonly record struct XpAward(string Tree, string Skill, long Xp, int NewRank);
