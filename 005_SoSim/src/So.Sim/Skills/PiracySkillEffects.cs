namespace So.Sim.Skills;

/// <summary>
/// Every effect the piracy tree compiles.
/// </summary>
public readonly record struct PiracyEffects(
    double CustomsConcealment,
    double HuntedChargeCut,
    double BoardTime,
    int UnseenBoardingOdds,
    double GhostSeconds,
    double GhostStrength,
    double PatrolDetection,
    bool CargoScanWarning,
    double SpoofSeconds,
    double SpoofStrength,
    double LawCallJam,
    double StripTime,
    double StripIntact,
    double RebuildMaterials,
    int BlackMarketJumps,
    double PirateSaleFee,
    double Intimidation);
