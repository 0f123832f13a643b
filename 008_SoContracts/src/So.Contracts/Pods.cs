using System;

namespace So.Contracts
{
    /// <summary>
    /// Standard cover and PvP cover are kept as parallel count/price pairs: Units with UnitPrice,
    /// PvpUnits with PvpUnitPrice. All money fields are 64-bit longs.
    /// </summary>
    [Message(2600)]
    public sealed record FlownInsuranceView
    {
        [Field(1, MaxLength = 64)] public string HullId { get; init; } = "";
        [Field(2)] public bool KeepInsured { get; init; }
        [Field(3)] public bool PvpCover { get; init; }
        [Field(4)] public bool ReplaceIfUninsured { get; init; }
        [Field(5)] public int Units { get; init; }
        [Field(6)] public int PvpUnits { get; init; }
        [Field(7)] public long UnitPrice { get; init; }
        [Field(8)] public long PvpUnitPrice { get; init; }
        [Field(9)] public long InsuredValue { get; init; }
        [Field(10)] public long Appraisal { get; init; }
        [Field(11)] public bool Coverable { get; init; }
        [Field(12)] public bool Limited { get; init; }
        [Field(13)] public long OverhaulPrice { get; init; }
    }

    [Message(2601)]
    public sealed record PodNotice
    {
        /// <summary>
        /// Kind is the only required field. The location, timer and flags are filled in only when
        /// they apply and otherwise stay at zero or false.
        /// </summary>
        [Field(1)] public required PodNoticeCode Kind { get; init; }
        [Field(2)] public uint SystemId { get; init; }
        [Field(3)] public uint BodyId { get; init; }
        [Field(4)] public int Seconds { get; init; }
        [Field(5)] public bool StarterIssued { get; init; }
        /// <summary>
        /// Boarded is declared nullable but defaults to an empty string. A reader should treat both
        /// null and empty as "no value".
        /// </summary>
        [Field(6, MaxLength = 32)] public string? Boarded { get; init; } = "";
        /// <summary>Loss: the ground shuttle is back — offer a free lift home.</summary>
        [Field(7)] public bool OfferReturnHome { get; init; }
        /// <summary>Loss: your hull insurance bought a replacement, flown out free.</summary>
        [Field(8)] public bool Replaced { get; init; }
        /// <summary>Loss: your abandoned wreck was collected into a rare-hull claim.</summary>
        [Field(9)] public bool RareWreck { get; init; }
    }

    /// <summary>One rare hull wreck and what salvaging it costs.</summary>
    [Message(2602)]
    public sealed record RareWreckInfo
    {
        /// <summary>
        /// WreckId is required because RareWreckCommand names its target wreck by this value.
        /// </summary>
        [Field(1)] public required Guid WreckId { get; init; }
        [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
        [Field(3, MaxLength = 48)] public string HullName { get; init; } = "";
        [Field(4, MaxLength = 32)] public string ShipName { get; init; } = "";
        [Field(5)] public uint SystemId { get; init; }
        [Field(6)] public double X { get; init; }
        [Field(7)] public double Y { get; init; }
        [Field(8)] public int Sections { get; init; }
        /// <summary>
        /// DeadlineUnix and ReadyUnix are 64-bit unix times. QuoteArrivesUnix and RebuildSeconds
        /// instead use 0 for "unknown".
        /// </summary>
        [Field(9)] public long DeadlineUnix { get; init; }
        [Field(10)] public RareWreckStateCode State { get; init; }
        [Field(11)] public uint HangarSystem { get; init; }
        [Field(12)] public uint HangarBody { get; init; }
        [Field(13)] public long ReadyUnix { get; init; }
        /// <summary>Fee of the displayed recover-in-time quote (0 when unquotable).</summary>
        [Field(14)] public long QuoteCost { get; init; }
        /// <summary>UTC unix time the quoted hull arrives (0 when unknown).</summary>
        [Field(15)] public long QuoteArrivesUnix { get; init; }
        /// <summary>
        /// QuoteInTime pairs with QuoteCost and QuoteArrivesUnix. When QuoteCost is 0 the quote
        /// could not be made.
        /// </summary>
        [Field(16)] public bool QuoteInTime { get; init; }
        /// <summary>Standing late fee charged when the recover-in-time window has lapsed.</summary>
        [Field(17)] public long RebuildCost { get; init; }
        /// <summary>Construction time of the late rebuild, seconds (0 when unknown).</summary>
        [Field(18)] public int RebuildSeconds { get; init; }
    }

    [Message(2603)]
    public sealed record RareWreckView
    {
        /// <summary>
        /// A view lists at most 16 wrecks.
        /// </summary>
        [Field(1, MaxLength = 16)] public RareWreckInfo[] Wrecks { get; init; } = [];
    }

    [Message(2604)]
    public sealed record RareWreckQuery
    {
        [Field(1)] public Guid CommandId { get; init; }
    }

    [Message(2605)]
    public sealed record RareWreckCommand
    {
        [Field(1)] public Guid CommandId { get; init; }
        [Field(2)] public Guid WreckId { get; init; }
        /// <summary>
        /// Code starts as Noop explicitly. A command sent without setting Code asks for no action
        /// on the wreck.
        /// </summary>
        [Field(3)] public RareWreckCommandCode Code { get; init; } = RareWreckCommandCode.Noop;
    }
}
