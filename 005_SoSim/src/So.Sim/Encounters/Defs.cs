namespace So.Sim.Encounters;

/// <summary>One phase of a regional event as written: its length, a headline, what it
/// changes, the market effects it brings and whether it is a window for pilots to act in.</summary>
public sealed class RegionalPhaseDef
{
    public string Id { get; set; } = "";
    public double Hours { get; set; }
    public string Headline { get; set; } = "";
    public string Change { get; set; } = "";
    public MarketEffectDef[] Market { get; set; } = [];
    public bool Window { get; set; }

    /// <summary>Whether contracts are offered while this phase runs.</summary>
    public bool Contracts { get; set; }

    /// <summary>Whether the phase is voiced by the witnesses.</summary>
    public bool Witness { get; set; }
}

/// <summary>What one phase does to the named goods: factors on their cost and pay,
/// and a factor on their stock.</summary>
public sealed class MarketEffectDef
{
    /// <summary>
    /// The empty default means the effect names no goods.
    /// </summary>
    public string[] Goods { get; set; } = [];
    /// <summary>
    /// A factor of 1 leaves the value as it is. So Ask, Bid and Stock are untouched unless they are
    /// set.
    /// </summary>
    public double Ask { get; set; } = 1;
    public double Bid { get; set; } = 1;
    public double Stock { get; set; } = 1;
}

/// <summary>How an event is answered as a cargo job: the goods, the target tonnage,
/// the tranches it is paid out in and what it pays.</summary>
public sealed class EventFixDef
{
    public string Job { get; set; } = "supply";
    public string[] Goods { get; set; } = [];
    public double Target { get; set; }
    public double[] Tranches { get; set; } = [10, 25, 50];
    /// <summary>The contract's worth per tonne.</summary>
    public double Pay { get; set; } = 1.3;

    /// <summary>What one tonne pays for the tonnes that complete the lift.</summary>
    public double UnitPay { get; set; }

    /// <summary>Whether completing the lift ends the event.</summary>
    public bool Ends { get; set; } = true;
}

/// <summary>A marker the event lays down, how long it stands, the levy it carries
/// and what it is placed on.</summary>
public sealed class EventMarkDef
{
    public string Id { get; set; } = "";
    public double Hours { get; set; } = 24;
    public double Levy { get; set; } = 0.10;
    public string On { get; set; } = "dock";
}

/// <summary>A countdown pilots tend within a radius and below a speed; left too long
/// it breaks. Carries the texts for tending, breaking and getting through.</summary>
public sealed class CountdownDef
{
    public double Radius { get; set; } = 3000;
    public double TendSpeed { get; set; } = 40;
    public int BreakSeconds { get; set; } = 3600;
    public string Broken { get; set; } = "";
    public string YearBookBroken { get; set; } = "";
    public string Through { get; set; } = "";
    public string TendTitle { get; set; } = "";
    public string BreakTitle { get; set; } = "";
    public string ThroughTitle { get; set; } = "";
}

/// <summary>A convoy: how many haulers run it, the text for one lost and what a
/// hauler is called.</summary>
public sealed class ConvoyDef
{
    /// <summary>Haulers running the convoy.</summary>
    public int Ships { get; set; }
    public string Lost { get; set; } = "";
    public string Noun { get; set; } = "ship";
}

/// <summary>A contested ledger: how many entries it holds and how many of them are false.</summary>
public sealed class LedgerDef
{
    /// <summary>
    /// By default the ledger holds four entries, one of them false.
    /// </summary>
    public int Entries { get; set; } = 4;
    public int False { get; set; } = 1;
}

/// <summary>One account in a contested ledger — a system, the span it covers,
/// and what it names.</summary>
public readonly record struct LedgerEntry(uint System, long Start, long End, string Event);

/// <summary>An escalated twin of an event, taking the place of the base every
/// Every-th period.</summary>
public sealed class EscalationDef
{
    /// <summary>
    /// Escalation needs both a twin Event and an Every of at least 2. With Every 3, periods 2, 5
    /// and 8 escalate. A negative number never does, because C# remainders keep the dividend's
    /// sign.
    /// </summary>
    public int Every { get; set; } = 3;
    public RegionalEventDef? Event { get; set; }

    /// <summary>True when this period is an escalated one.</summary>
    public bool Escalates(long number) =>
        Event is not null && Every >= 2 && number % Every == Every - 1;

    /// <summary>Copies the base event's schedule, holder and border onto the twin.</summary>
    internal void Inherit(RegionalEventDef parent)
    {
        // If there is no twin, nothing is copied. The twin's own schedule, holder and border are
        // always overwritten by the base event's.
        if (Event is not { } e) return;
        e.PeriodDays = parent.PeriodDays;
        e.FirstDay = parent.FirstDay;
        e.Holder = parent.Holder;
        e.Border = parent.Border;
        // one escalation deep and no further
        e.Escalation = null;
    }
}

/// <summary>Ore buoys for a strike: the ores, how many buoys, tonnes each, and the
/// radius, time and speed a hold asks for.</summary>
public sealed class StrikeDef
{
    public string[] Ores { get; set; } = [];
    public int Buoys { get; set; } = 6;
    public double Tonnes { get; set; } = 8;
    public double Radius { get; set; } = 400;
    public int HoldSeconds { get; set; } = 20;
    public double HoldSpeed { get; set; } = 60;
}

/// <summary>The lots a lien seizes: how many, the goods and their tonnage range,
/// the fittings and their piece range.</summary>
public sealed class LienDef
{
    public int Lots { get; set; } = 4;
    public string[] Goods { get; set; } = [];
    /// <summary>
    /// The low and high ends of the tonnage range for seized goods.
    /// </summary>
    public double[] Tonnes { get; set; } = [20, 60];
    public string[] Fittings { get; set; } = [];
    /// <summary>
    /// The low and high ends of the piece count for seized fittings.
    /// </summary>
    public int[] Pieces { get; set; } = [2, 4];
}

/// <summary>
/// An event as written. Its schedule, holder and border are copied onto any escalated twin.
/// Standing keys compare ordinally, so faction names must match case exactly.
/// </summary>
public sealed class RegionalEventDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// If the event escalates, this value is also copied onto the twin.
    /// </summary>
    public double[] PeriodDays { get; set; } = [];
    public double[] WindowHours { get; set; } = [48, 72];
    public int RadiusJumps { get; set; } = 1;
    public double FirstDay { get; set; }
    public RegionalPhaseDef[] Phases { get; set; } = [];
    public string Opening { get; set; } = "";
    public string YearBook { get; set; } = "";
    public bool Major { get; set; }
    public string[] Names { get; set; } = [];
    public int Candidates { get; set; } = 3;
    /// <summary>
    /// Economy is true if this list has entries, if a Fix is set, or if any phase has market
    /// effects.
    /// </summary>
    public MarketEffectDef[] Market { get; set; } = [];
    public string Fixed { get; set; } = "";
    public string YearBookUnfixed { get; set; } = "";
    public long Budget { get; set; }
    public string Title { get; set; } = "";
    public int TitleAfter { get; set; } = 1;
    /// <summary>
    /// A Fix counts toward Economy even when it names no goods.
    /// </summary>
    public EventFixDef? Fix { get; set; }
    public EventMarkDef? Mark { get; set; }
    public int Route { get; set; }
    public bool Anchored { get; set; }
    public bool Once { get; set; }
    public CountdownDef? Countdown { get; set; }
    public ConvoyDef? Convoy { get; set; }
    public LedgerDef? Ledger { get; set; }
    public string Holder { get; set; } = "";
    public string Border { get; set; } = "";
    public string Fauna { get; set; } = "";

    /// <summary>The pieces of a wreck scattered by the event.</summary>
    public string[] Pieces { get; set; } = [];
    /// <summary>The wreck the event points at; empty when it has none.</summary>
    public string Site { get; set; } = "";
    /// <summary>The kind of site the event works with.</summary>
    public string SiteKind { get; set; } = "derelict";
    /// <summary>The region model this event works.</summary>
    public string Model { get; set; } = "";
    /// <summary>The standing a pilot must carry to be trusted with the job, by faction.</summary>
    public Dictionary<string, int> Standing { get; set; } =
        new(StringComparer.Ordinal);
    /// <summary>What sets the event off; empty when it has no trigger.</summary>
    public string Trigger { get; set; } = "";
    public string Contribute { get; set; } = "scout";
    /// <summary>
    /// A twin's own Escalation is cleared when it inherits, so escalation never chains.
    /// </summary>
    public EscalationDef? Escalation { get; set; }
    public StrikeDef? Strike { get; set; }
    public LienDef? Lien { get; set; }

    /// <summary>Whether the event touches the market: it has market effects of its own,
    /// a fix, or a phase with market effects.</summary>
    public bool Economy => Market.Length > 0 || Fix is not null
        || Phases.Any(p => p.Market.Length > 0);
    public string[] Permanent { get; set; } = [];
}

/// <summary>A phase of a running event with its start and end in Unix seconds.</summary>
public readonly record struct RegionalPhase(RegionalPhaseDef Def, long Start, long End)
{
    /// <summary>
    /// A phase covers Start up to, but not including, End. A moment equal to End falls in the next
    /// phase.
    /// </summary>
    public bool RunningAt(long unix) => unix >= Start && unix < End;
}
