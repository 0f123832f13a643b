using System;
namespace So.Contracts;
/// <summary>
/// The manifest the server returns when a player declares they're heading
/// back to their home realm: what the return costs, for the player to
/// confirm with a <see cref="ReturnHomeConfirm"/>.
/// Reliable control channel (OPCODE must agree both sides).
/// </summary>
[Message(1541)]
public sealed record ReturnHomeManifest
{
/// <summary>The bank forfeit, as a fraction in [0,1].</summary>
[Field(1)]
public double BankLossShare { get; init; }
/// <summary>The whole credits forfeit at that share.</summary>
[Field(2)]
public long BankLoss { get; init; }
/// <summary>The bank the player still goes home with.</summary>
[Field(3)]
public long BankKept { get; init; }
[Field(4)]
public int ModulesLost { get; init; }
[Field(5)]
public double CargoTonnesLost { get; init; }
/// <summary>How many of the player's hauling jobs fail as a result of the return.</summary>
[Field(6)]
public int JobsFailed { get; init; }
/// <summary>
/// Defaults to an empty array rather than null, so a manifest built without setting this still
/// holds an empty list; only an explicit null init leaves it null. The other array and string
/// fields below follow the same rule.
/// </summary>
[Field(7, MaxLength = 16)]
public string[] Memberships { get; init; } = Array.Empty<string>();
/// <summary>The player's alliance, "" when none.</summary>
[Field(8, MaxLength = 32)]
public string Alliance { get; init; } = "";
[Field(9)]
public int ShipsKept { get; init; }
[Field(10)]
public int ShipsUnreachable { get; init; }
[Field(11)]
public double OriginPointsBefore { get; init; }
[Field(12)]
public long CarriedLost { get; init; }
[Field(13)]
public int LexiconsLost { get; init; }
[Field(14)]
public int TextsLost { get; init; }
[Field(15)]
public int TranslatorsLost { get; init; }
/// <summary>The stamp the confirm must echo.</summary>
[Field(16)]
public long Stamp { get; init; }
[Field(17, MaxLength = 64)]
public string HomePort { get; init; } = "";
[Field(18)]
public int ProtectionLost { get; init; }
[Field(19)]
public bool PartyLeft { get; init; }
[Field(20, MaxLength = 16)]
public string[] ShipsKeptNames { get; init; } = Array.Empty<string>();
[Field(21)]
public int StandingsReset { get; init; }
[Field(22)]
public int WantedCleared { get; init; }
[Field(23)]
public int ReturnedDays { get; init; }
}
/// <summary>
/// The client's answer to a manifest. <see cref="CommandId"/> matches the
/// manifest; <see cref="Stamp"/> echoes it.
/// Reliable control channel (OPCODE must agree both sides).
/// </summary>
[Message(1542)]
public sealed record ReturnHomeConfirm
{
/// <summary>
/// If the client leaves this unset, it is Guid.Empty.
/// </summary>
[Field(1)]
public Guid CommandId { get; init; }
/// <summary>The client echoes the manifest's stamp.</summary>
[Field(2)]
public long Stamp { get; init; }
}
/// <summary>
/// "Is the realm ready?" Echoed in the response for correlation.
/// Reliable control channel (OPCODE must agree both sides).
/// </summary>
[Message(1543)]
public sealed record RealmQuery
{
/// <summary>
/// If the client leaves this unset, it is Guid.Empty.
/// </summary>
[Field(1)]
public Guid CommandId { get; init; }
}
/// <summary>
/// The answer to a <see cref="RealmQuery"/>: every known realm, plus where
/// this account's trip is headed. Reliable control channel.
/// </summary>
[Message(1544)]
public sealed record RealmList
{
/// <summary>Known realms.</summary>
[Field(1, MaxLength = 64)]
public RealmInfo[] Realms { get; init; } = Array.Empty<RealmInfo>();
/// <summary>
/// The realm this account's trip is headed to, Guid.Empty when unset. Nothing here ties it to an
/// entry in Realms, so readers should not expect to find it there.
/// </summary>
[Field(2)]
public Guid TripRealm { get; init; }
/// <summary>True when a trip can come home free.</summary>
[Field(3)]
public bool HomeFree { get; init; }
/// <summary>Latest unix-seconds deadline for the free return.</summary>
[Field(4)]
public long HomeFreeUntilUnixSeconds { get; init; }
}
