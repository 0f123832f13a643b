namespace So.Sim.Balance;

/// <summary>
/// One live alliance WAR — <see cref="Alliances"/>.
/// </summary>
public sealed class AllianceWar
{
    /// <summary>The two alliances at war.</summary>
    public int A, B, StartDay;

    /// <summary>Who scored, and how much — skirmishes and territory.</summary>
    public int ScoreA, ScoreB, TakenA, TakenB, Skirmishes;

    /// <summary>Losses taken by each side.</summary>
    public int LossesA, LossesB;

    /// <summary>-1 while the war grinds; else the day it ended.</summary>
    public int EndDay = -1;

    /// <summary>The war's own account of its end.</summary>
    public string Why = "";
}
