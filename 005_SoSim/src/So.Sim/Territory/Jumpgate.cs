using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace So.Sim.Territory;

/// <summary>One gate: its owner, link, toll, arrears, war bans, build, damage and defences.</summary>
public sealed record Jumpgate : IEquatable<Jumpgate>
{
    public required uint Id { get; init; }
    public required uint System { get; init; }
    public required Guid Owner { get; init; }
    public uint Link { get; init; }                 // the other gate, 0 if unlinked
    /// <summary>
    /// Claim requires at least max(1, CreatorRank).
    /// </summary>
    public int CreatorRank { get; init; } = 3;      // gate engineering the claimant must reach
    public double BuildCost { get; init; }
    public double BaseToll { get; init; }           // scaled by escorts at use
    /// <summary>
    /// Status treats 30 days or more as dormant. Clock resets it to zero on any paid tick.
    /// </summary>
    public double Arrears { get; init; }            // seconds owed
    public bool Abandoned { get; init; }
    /// <summary>
    /// Key joins these in stored order, so OnConquest keeps them sorted by side to give one
    /// fingerprint for the same set.
    /// </summary>
    public GateWarBan[] WarBans { get; init; } = [];
    public string Npc { get; init; } = "";          // non-empty for a pocket NPC gate
    public GateBuild? Build { get; set; }          // non-null while under way
    public double MaterialFactor { get; init; } = 1;
    public double Damage { get; init; }
    public double ShieldDamage { get; init; }
    public double LastHit { get; init; }
    public double RestoreEnds { get; init; }
    public DefenceUnit[] Defences { get; init; } = [];
    public DefensePolicy Policy { get; init; }
    public int RingPin { get; init; }

    public PocketTie? Tie { get; init; }

    public uint PocketOffer { get; init; }

    public bool ThroatLocked { get; init; }

    public long ThroatStay { get; init; }

    public GateWorks.TollSchedule? Schedule { get; init; }

    /// <summary>
    /// A non-empty Npc makes this an NPC holder whatever Owner holds. It is derived from Npc and
    /// Owner, so it is never serialized.
    /// </summary>
    [JsonIgnore] public Holder Holder => Npc.Length > 0 ? Holder.Npc(Npc) : Holder.Player(Owner);

    /// <summary>Fingerprint of the gate fields that affect routing and defence.</summary>
    public string Key() => $"{Id}:{System}:{Owner.ToString("N").Substring(0, 8)}:{Link}:{CreatorRank}:{BaseToll:R}:{Arrears:R}:{Abandoned}:{Npc}:{Build?.Stage}:{Damage:R}:{(byte)Policy}:{(RingPin != 0 ? RingPin + ":" : "")}{(Tie is null && PocketOffer == 0 ? "" : $"p{PocketOffer}:{Tie?.Holder.ToString("N").Substring(0, 8)}:{Tie?.HolderGate}:{Tie?.Lost}:{Tie?.Attempts.Length}:")}{string.Join(",",
        WarBans.Select(b => $"{b.Side.ToString("N").Substring(0, 8)}@{b.Until:R}"))}";
}
