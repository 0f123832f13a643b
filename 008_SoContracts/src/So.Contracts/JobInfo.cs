using System;

namespace So.Contracts;

/// <summary>A job somewhere in the cluster. Any node can list these: every node learns every node.</summary>
[Message(536u)]
public sealed record JobInfo
{
    /// <summary>
    /// Strings default to empty rather than null, so a record built without setting them still
    /// carries a value within its MaxLength.
    /// </summary>
    [Field(1, MaxLength = 64)] public string Id { get; init; } = "";
    [Field(2)] public JobKindCode Kind { get; init; }
    /// <summary>
    /// An absolute wall-clock limit in Unix seconds. It is separate from DeadlineMinutes, which
    /// counts game-minutes from when a ship takes the job.
    /// </summary>
    [Field(3)] public uint IssuerSystem { get; init; }
    [Field(4)] public uint IssuerBody { get; init; }
    [Field(5)] public uint TargetSystem { get; init; }
    [Field(6)] public uint TargetBody { get; init; }
    [Field(7, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(8)] public double Quantity { get; init; }
    [Field(9)] public double Progress { get; init; }
    /// <summary>
    /// Base reward in whole units, and the figure BidPremium scales. A Reward of 1000 with a
    /// BidPremium of 0.2 asks 1200, and the extra 200 is spent only if the claim wins.
    /// </summary>
    [Field(10)] public long Reward { get; init; }
    [Field(11)] public long Deposit { get; init; }
    [Field(12)] public long UntilUnixSeconds { get; init; }
    /// <summary>Flight allowed to complete the job, in game-minutes (0 = no deadline). It
    /// starts when the ship takes the job, not when it is posted, so a job taken back to
    /// back has the same allowance for every ship.</summary>
    [Field(13)] public double DeadlineMinutes { get; init; }
    [Field(14)] public int Tier { get; init; }
    [Field(15)] public double Danger { get; init; }
    [Field(16)] public JobStatusCode Status { get; init; }
    [Field(17, MaxLength = 64)] public string TargetName { get; init; } = "";
    [Field(18, MaxLength = 16)] public string Faction { get; init; } = "";
    [Field(19)] public double SiteX { get; init; }
    [Field(20)] public double SiteY { get; init; }
    [Field(21)] public int Grade { get; init; }
    [Field(22)] public int PartySize { get; init; }
    [Field(23)] public double CargoTonnes { get; init; }
    [Field(24)] public int Cabins { get; init; }
    [Field(25)] public int DataUnits { get; init; }
    [Field(26)] public int MaxTierForYou { get; init; }
    [Field(27)] public bool Shared { get; init; }
    [Field(28, MaxLength = 32)] public string Holder { get; init; } = "";
    [Field(29)] public int Stage { get; init; }
    [Field(30)] public int Replacements { get; init; }
    [Field(31)] public AlienText Text { get; init; }
    [Field(32)] public bool LanguageLocked { get; init; }
    [Field(33, MaxLength = 96)] public string LockReason { get; init; } = "";
    [Field(34)] public double Reading { get; init; }
    [Field(35)] public bool Ready { get; init; }
    [Field(36)] public uint ReadyAtSystem { get; init; }
    [Field(37)] public uint ReadyAtBody { get; init; }

    /// <summary>The player behind the contract: who posted it and what kind it is. A
    /// contract traded with no poster at all is unowned (higher trust); one someone posted
    /// is owned, and the board shows the poster and charges the fee for that.</summary>
    [Field(38, MaxLength = 32)] public string Poster { get; init; } = "";
    /// <summary>
    /// Read together with Poster, which decides whether the contract is owned and whether the fee
    /// is charged.
    /// </summary>
    [Field(39)] public PlayerContractKindCode ContractKind { get; init; }

    /// <summary>Cargo the holder has opened to whoever delivers: carry it, and if its
    /// quantity matches an open Acquire, delivering it fills that too.</summary>
    [Field(40)] public bool OpenCargo { get; init; }

    /// <summary>Fee a contract carries with it, owed to whoever can do the work. Zero is
    /// not charged and not paid.</summary>
    [Field(41)] public long HaulFee { get; init; }

    /// <summary>What the holder has bid for this job ON TOP of the base reward:
    /// a fraction of the base (0.2 is +20%). A bid holds NOTHING — reward attaches the
    /// same way — and raising one is free; nothing is spent until a claim wins.</summary>
    [Field(42)] public double BidPremium { get; init; }

    /// <summary>The pilot's own Time planner's minutes for this job (JOBS.md Pacing):
    /// fit + trip, NOT the posted ceiling. The board shows this when positive instead
    /// of deriving a permissive per-class guess; zero means the job arrived without
    /// one (fake peers, old ships) and the old estimate stands.</summary>
    [Field(43)] public double PlannerMinutes { get; init; }
}
