using System;
using System.Collections.Generic;
using So.Sim;

namespace So.ClientCore.Bot;

/// <summary>The bot's current understanding of the character it pilots.</summary>
public sealed record BotView
{
    /// <summary>
    /// Members are init-only, so a view cannot change once built. A newer state comes from a
    /// with-expression, which copies every member not named in it.
    /// </summary>
    public bool Online { get; init; }
    public bool Flying { get; init; }
    public double Now { get; init; }
    public uint SystemId { get; init; }
    public Vec2 Position { get; init; }
    public double Speed { get; init; }
    public bool Docked { get; init; }
    public uint DockedAt { get; init; }
    /// <summary>Station or gate name; empty when unknown.</summary>
    public string DockedName { get; init; } = "";
    /// <summary>Nearest dockable object; 0 when none.</summary>
    public uint Dockable { get; init; }

    /// <summary>0..1; 1 by default.</summary>
    public double Structure { get; init; } = 1;
    public double Cargo { get; init; }
    /// <summary>Dead in space with nobody to save them.</summary>
    public bool Helpless { get; init; }

    public bool HostileNear { get; init; }
    public bool UnderAttack { get; init; }
    public uint Attacker { get; init; }
    public bool Hazard { get; init; }

    public bool RockInReach { get; init; }
    public BotMining Mining { get; init; }

    public bool ServicesKnown { get; init; }
    /// <summary>Whether the docked station's market catalog is known this session.</summary>
    public bool MarketKnown { get; init; }
    public bool NeedsRepair { get; init; }
    public bool NeedsFuel { get; init; }
    public double Sellable { get; init; }
    public double Unsellable { get; init; }

    /// <summary>Single-system jumps the fuel allows now.</summary>
    public int FuelJumps { get; init; }
    /// <summary>Mid-jump — warp drive charging.</summary>
    public bool JumpCharging { get; init; }
    /// <summary>The node refused the jump.</summary>
    public bool JumpRefused { get; init; }

    /// <summary>
    /// Each list defaults to an empty array, so a view built without it reports no belts, ports or
    /// jumps instead of null. An initializer can still assign null.
    /// </summary>
    public IReadOnlyList<BotPlace> Belts { get; init; } = Array.Empty<BotPlace>();
    public IReadOnlyList<BotPlace> Ports { get; init; } = Array.Empty<BotPlace>();
    public IReadOnlyList<BotJump> Jumps { get; init; } = Array.Empty<BotJump>();
}
