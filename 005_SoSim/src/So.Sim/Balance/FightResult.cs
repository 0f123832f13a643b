using So.Sim;

namespace So.Sim.Balance;

/// <summary>The outcome of one run — what <see cref="FightSim.Run(FightSpec)"/> returns.
/// No scoreboard. <see cref="BalanceReport"/> draws its means, dry-share and
/// escape counts from these records, which is also where the survival record per side comes from.
/// <para><b>Bounded flags, not a score.</b> Everything here is either the outcome
/// (<see cref="Winner"/>, <see cref="Seconds"/>, <see cref="FightSeconds"/>) or a measured
/// deterioration with its units shown and not summed — disabled time, shield down, hull left,
/// dry draws. A single "balance number" encourages exactly the design mistake
/// this harness exists to prevent.</para>
/// <para><b><see cref="Hash"/> is the determinism signature, and nothing else.</b>
/// Any change in simulation behaviour shows up as a different hash, and an unchanged hash
/// means the run played out identically.
/// <para>It is <b>not</b> a stable interface: it moves whenever the fold changes.</para>
/// It is never written into a balance snapshot.</para>
/// <para>The harness's own survival fractions are kept off this record and stay
/// in <see cref="FightReport"/>. The record is the game's truth about a fight, not a
/// scoring aid.</para>
/// <para><b>The accounting fields are on the record, not re-derived:</b> <see cref="HullLeftA"/>,
/// <see cref="WarningSeconds"/> / <see cref="ChargeSeconds"/> (warning into first round),
/// <see cref="SpareSeconds"/> (what no exposure covered), <see cref="FirstHitSeconds"/>,
/// <see cref="FirstSightA"/> / <see cref="FirstSightB"/>,
/// and <see cref="LeftA"/> / <see cref="LeftB"/>.</para></summary>
public sealed record FightResult(
    FightSpec Spec,
    int Winner,              // 0 = A, 1 = B, 2 = mutual / timed out
    double Seconds,          // Spec.SecondsPerTurn × turns
    // ---- The naming-dependent record ----
    // Disabled time and the shield state, named (FighterState.DisabledSeconds / ShieldSpentAt),
    // so a balance read can say a fight was spent disabled rather than lost discretely.
    double FightSeconds,     // the capped lifetime of the exchange
    double DisableA,
    double DisableB,
    double ShieldGoneA,
    double ShieldGoneB,
    double InReachA,
    double InReachB,
    bool DryA,
    bool DryB,
    bool Unresolved,
    bool Escaped,
    // The disables that ended a run early — Spec.Timing.
    bool EmpOnRunner,
    bool PinOnRunner,
    bool Damped,
    bool FieldHeld,
    double HullLeftA,
    double WarningSeconds,   // warning into first round
    double SpareSeconds,     // what no exposure covered
    double ChargeSeconds,    // warning bought its first round (capped at SpareSeconds)
    double FirstHitSeconds,
    double FirstSightA,
    double FirstSightB,
    double LeftA,
    double LeftB,
    long CreditsA,
    long CreditsB,
    long CreditsLostA,
    long CreditsLostB,
    int LostA,
    int LostB,
    long ShipTicks,
    ulong Hash);
