/*
 * Immutable record of fleet-order settings, tagged as message 700. Its thirty-seven properties
 * carry distinct field numbers 1 to 37 in declaration order. Values can be set only at
 * initialization through init accessors, so a change needs a with-expression that produces a new
 * instance. The string and the arrays default to empty rather than null.
 */
using System.Runtime.CompilerServices;

namespace So.Contracts
{
    /// <summary>
    /// Fleet-order details. Every array here has explicit capacity bounds.
    /// </summary>
    [Message(700)]
    public sealed record FleetOrderInfo
    {
        [Field(1)] public FleetJobCode Job { get; init; }

        [Field(2)] public AllowedRiskCode Risk { get; init; }

        [Field(3)] public bool Fight { get; init; }
        [Field(4)] public bool ReturnAndWait { get; init; }
        [Field(5)] public uint HomeSystem { get; init; }
        [Field(6)] public uint HomeBody { get; init; }
        [Field(7)] public uint TargetSystem { get; init; }
        [Field(8)] public uint TargetBody { get; init; }
        [Field(9)] public int Belt { get; init; }
        [Field(10)] public uint DestSystem { get; init; }
        [Field(11)] public uint DestBody { get; init; }
        /// <summary>
        /// Item is capped at 64 by its MaxLength and starts empty unless a caller assigns another
        /// value.
        /// </summary>
        [Field(12, MaxLength = 64)] public string Item { get; init; } = "";
        [Field(13)] public double Tonnes { get; init; }

        /// <summary>
        /// Record equality compares these arrays by reference, not by their elements, so two orders
        /// holding equal contents in separate arrays compare unequal.
        /// </summary>
        [Field(14, MaxLength = 8)] public uint[] Systems { get; init; } = [];

        [Field(15)] public bool SellAtMarket { get; init; }
        [Field(16)] public long Budget { get; init; }

        [Field(17)] public uint Group { get; init; }
        [Field(18, MaxLength = 6)] public uint[] Guards { get; init; } = [];
        [Field(19)] public bool SplitGuards { get; init; }
        [Field(20)] public long MaxPrice { get; init; }
        [Field(21)] public bool NoHelp { get; init; }
        [Field(22)] public uint HelpSystem { get; init; }
        [Field(23)] public uint HelpBody { get; init; }
        [Field(24)] public int Window { get; init; }
        /// <summary>
        /// Then holds at most one chained job, because its MaxLength is 1.
        /// </summary>
        [Field(25, MaxLength = 1)] public ChainedJobInfo[] Then { get; init; } = [];

        /// <summary>
        /// MoreHomeSystems and MoreHomeBodies have the same cap of two entries.
        /// </summary>
        [Field(26, MaxLength = 2)] public uint[] MoreHomeSystems { get; init; } = [];
        [Field(27, MaxLength = 2)] public uint[] MoreHomeBodies { get; init; } = [];

        [Field(28)] public double FleeAt { get; init; }

        [Field(29)] public bool ToColony { get; init; }

        [Field(30)] public bool AnyWorld { get; init; }

        [Field(31)] public int Goods { get; init; }

        [Field(32)] public int Lode { get; init; }

        [Field(33)] public int Lode2 { get; init; }

        [Field(34, MaxLength = 5)] public uint[] RouteSystems { get; init; } = [];
        /// <summary>
        /// RouteBodies has the same cap of five as RouteSystems.
        /// </summary>
        [Field(35, MaxLength = 5)] public uint[] RouteBodies { get; init; } = [];
        [Field(36)] public bool Watch { get; init; }

        [Field(37)] public bool HoldingHome { get; init; }
    }
}
