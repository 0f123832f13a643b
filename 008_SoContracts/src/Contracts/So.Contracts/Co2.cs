using System.Runtime.CompilerServices;

namespace So.Contracts
{
    /// <summary>
    /// Fleet-order details. Every array here has explicit capacity bounds.
    /// </summary>
    [Message(700)]
    public sealed record FleetOrderInfo
    {
        [Field(1)] public FleetJobCode Job { get; set; }

        [Field(2)] public AllowedRiskCode Risk { get; set; }

        [Field(3)] public bool Fight { get; set; }
        [Field(4)] public bool ReturnAndWait { get; set; }
        [Field(5)] public uint HomeSystem { get; set; }
        [Field(6)] public uint HomeBody { get; set; }
        [Field(7)] public uint TargetSystem { get; set; }
        [Field(8)] public uint TargetBody { get; set; }
        [Field(9)] public int Belt { get; set; }
        [Field(10)] public uint DestSystem { get; set; }
        [Field(11)] public uint DestBody { get; set; }
        [Field(12, MaxLength = 64)] public string Item { get; set; } = "";
        [Field(13)] public double Tonnes { get; set; }

        [Field(14, MaxLength = 8)] public uint[] Systems { get; set; } = [];

        [Field(15)] public bool SellAtMarket { get; set; }
        [Field(16)] public long Budget { get; set; }

        [Field(17)] public uint Group { get; set; }
        [Field(18, MaxLength = 6)] public uint[] Guards { get; set; } = [];
        [Field(19)] public bool SplitGuards { get; set; }
        [Field(20)] public long MaxPrice { get; set; }
        [Field(21)] public bool NoHelp { get; set; }
        [Field(22)] public uint HelpSystem { get; set; }
        [Field(23)] public uint HelpBody { get; set; }
        [Field(24)] public int Window { get; set; }
        [Field(25, MaxLength = 1)] public ChainedJobInfo[] Then { get; set; } = [];

        [Field(26, MaxLength = 2)] public uint[] MoreHomeSystems { get; set; } = [];
        [Field(27, MaxLength = 2)] public uint[] MoreHomeBodies { get; set; } = [];

        [Field(28)] public double FleeAt { get; set; }

        [Field(29)] public bool ToColony { get; set; }

        [Field(30)] public bool AnyWorld { get; set; }

        [Field(31)] public int Goods { get; set; }

        [Field(32)] public int Lode { get; set; }

        [Field(33)] public int Lode2 { get; set; }

        [Field(34, MaxLength = 5)] public uint[] RouteSystems { get; set; } = [];
        [Field(35, MaxLength = 5)] public uint[] RouteBodies { get; set; } = [];
        [Field(36)] public bool Watch { get; set; }

        [Field(37)] public bool HoldingHome { get; set; }
    }
}
