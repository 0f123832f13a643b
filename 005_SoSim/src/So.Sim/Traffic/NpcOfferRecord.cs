namespace So.Sim.Traffic;

/// <summary>An offer an NPC has posted: what, where, how much of it has been filled, and the money held against it.</summary>
public sealed record NpcOfferRecord(
    long Id,
    uint Captain,
    uint System,
    uint Body,
    string Item,
    bool Buy,
    double Tonnes,
    double Filled,
    long FilledPaid,
    long Price,
    long Escrow,
    long Left);
