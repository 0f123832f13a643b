namespace So.Sim.Balance;

/// <summary>One siege, argued (<c>LIVING_GALAXY</c> §5.10): its spec and what came of it.</summary>
public sealed record SiegeResult(
    SiegeSpec Spec,
    int Attackers,
    double FirePerSecond,
    double DefencesDown,
    double AttackersGone,
    double ShareLeft,
    int Lost,
    long CreditsLost,
    double Seconds,
    ulong Hash);
