using So.Sim.Mining;

namespace So.Sim.World;

/// <summary>
/// A broken ship's wreckage, in space (self-repair-loss, ADR 0015): drifts on
/// its own momentum, no dynamics of its own so it goes stale if forgotten
/// (Refugium's law), and is the one pickup the wielder cannot take: a
/// salvager's beam finishes it instead (<c>Phase1.ScrapBeamTicks</c>).
/// </summary>
public readonly record struct ScrapPiece(
    uint Id,
    Vec2 Position,
    Vec2 Velocity,
    double Tonnes,
    int TicksLeft,
    uint FromShip,
    OreType Ore = OreType.RepairScrap,
    string? Item = null)
{
    public byte Tier { get; init; }

    public string? Hull { get; init; }

    /// <summary>
    /// True whenever an item name is set, regardless of ore.
    /// </summary>
    public bool IsSystem => Item is not null;

    public bool Material { get; init; }

    /// <summary>
    /// Only fragments are subject to claims; loose scrap is taken freely.
    /// </summary>
    public bool Fragment { get; init; }

    public uint Blaster { get; init; }

    /// <summary>
    /// Zero means unowned, which any taker may work.
    /// </summary>
    public uint ClaimOwner { get; init; }

    /// <summary>
    /// The claim holds while Tick is below this; from this tick on, anyone may take the piece.
    /// </summary>
    public long ClaimUntil { get; init; }

    /// <summary>Other ships with a claim on this fragment besides its owner; null for none.</summary>
    public IReadOnlyList<uint>? Rivals { get; init; }
}

/// <summary>
/// One ship's pickup of a scrap piece for the tick (ADR 0021).
/// </summary>
public readonly record struct SalvagePickup(
    uint Ship,
    uint Piece,
    string? Item,
    double Tonnes,
    bool Material = false);
