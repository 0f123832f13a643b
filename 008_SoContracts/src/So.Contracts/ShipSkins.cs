namespace So.Contracts;

/// Appearance messages. Two modes:
///   - LIVE: the sim's ShipSkin for every hull in a system, with all per-hull state:
///     Name/Number first, then Kills/PlayerKills, then the ordered look list.
///   - OFFER: the store's list of looks you can buy.
/// The THEIR_* verbs on the hangar service are admin commands.

/// A hull's look plus its per-hull state. Kills/PlayerKills default to 0.
/// `Looks` holds body/engine/beam/extra overlays.
[Message(1011)]
public sealed record ShipSkin
{
    [Field(1)]
    public uint ShipId { get; init; }

    [Field(2, MaxLength = 64)]
    public string HullType { get; init; } = "";

    [Field(3, MaxLength = 64)]
    public string AssetRef { get; init; } = "";

    /// <summary>
    /// Order matters: In and On return the first match, so an earlier look for the same slot and
    /// target hides later ones. Looks with an empty AssetRef are skipped.
    /// </summary>
    [Field(4, MaxLength = 16)]
    public ShipLook[] Looks { get; init; } = Array.Empty<ShipLook>();

    [Field(5)]
    public int Seed { get; init; }

    [Field(6, MaxLength = 32)]
    public string Name { get; init; } = "";

    [Field(7)]
    public int Number { get; init; }

    /// <summary>
    /// Kills and PlayerKills are separate counters, and both read 0 when unset.
    /// </summary>
    [Field(8)]
    public int Kills { get; init; }

    [Field(9)]
    public int PlayerKills { get; init; }

    /// Matches the MaxLength of Looks.
    public const int MaxLooks = 16;

    /// The asset in `slot` that applies ANYWHERE (target == ""), or null if this ship
    /// doesn't have that overlay.
    public string? In(string slot) => Looks.FirstOrDefault(l => l.Slot == slot && l.Target.Length == 0 && l.AssetRef.Length > 0)?.AssetRef;

    /// The asset for `slot` when the ship is rendered inside `target`'s scope.
    public string? On(string target, string slot) => Looks.FirstOrDefault(l => l.Slot == slot && l.Target == target && l.AssetRef.Length > 0)?.AssetRef;
}

public static class SkinHulls
{
    /// The free shared starter hull. Spawns may say `core:hull/starter`; display and store
    /// asset lookup normalize through For().
    public const string Starter = "bi18_workboat";

    /// <summary>
    /// Only the exact id core:hull/starter is rewritten, to Starter. Any other id, empty ones
    /// included, comes back unchanged.
    /// </summary>
    public static string For(string hullId) => hullId == "core:hull/starter" ? Starter : hullId;
}

/// The looks of many hulls in one message.
[Message(1012)]
public sealed record ShipSkins
{
    [Field(1, MaxLength = 512)]
    public ShipSkin[] Ships { get; init; } = Array.Empty<ShipSkin>();
}

/// The reply to any THEIR_* hangar-admin verb — the text of what it did.
[Message(1013)]
public sealed record StoreAdminResult
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public bool Ok { get; init; }

    [Field(3, MaxLength = 16000)]
    public string Text { get; init; } = "";
}
