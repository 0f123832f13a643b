namespace So.Contracts;

/// <summary>
/// A shelter site: who holds it, what it keeps and what it offers.
/// </summary>
[Message(6647)]
public sealed record ShelterView
{
    [Field(1)] public uint SiteId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4, MaxLength = 96)] public string Name { get; init; } = "";
    [Field(5)] public ShelterSizeCode Size { get; init; }
    [Field(6)] public ShelterOccupantCode Occupant { get; init; }
    [Field(7)] public bool OccupantLive { get; init; }
    [Field(8)] public ShelterHazardCode Hazard { get; init; }
    [Field(9)] public double StashTonnes { get; init; }
    [Field(10)] public double StashCapacity { get; init; }
    [Field(11, MaxLength = 128)] public CargoLine[] Stash { get; init; } = [];
    [Field(12)] public int KeepDaysLeft { get; init; }
    [Field(13)] public bool Holdfast { get; init; }
    [Field(14)] public bool YouOwn { get; init; }
    [Field(15, MaxLength = 64)] public string OwnerName { get; init; } = "";
    [Field(16)] public bool Repairing { get; init; }
    [Field(17)] public bool Refuelling { get; init; }
    [Field(18)] public bool Icy { get; init; }
    [Field(19)] public double ClaimSteel { get; init; }
    [Field(20)] public int Bays { get; init; }
    [Field(21)] public int Platforms { get; init; }
    [Field(22)] public int Concealment { get; init; }
    [Field(23)] public int BaseConcealment { get; init; }
    [Field(24)] public bool Hangar { get; init; }
}

/// <summary>
/// Store cargo in the shelter's stash (Kind 0) or take it out (Kind 1).
/// </summary>
[Message(6648)]
public sealed record ShelterCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public int Kind { get; init; }
    [Field(3, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(4)] public double Quantity { get; init; }
    [Field(5)] public bool All { get; init; }
}
