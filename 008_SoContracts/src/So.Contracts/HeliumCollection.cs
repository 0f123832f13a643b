using So.Contracts;

namespace So.Contracts;

// Galactic Helium Collection: the operator's own role, run on their own harness
// account - gather the ambient helium-3 the base is glitching in and keep the
// supply depot fed, timed to the glitch rota. The collector draws from the
// glitch it can see and sells while clear.

[Message(3300)]
public sealed record CollectorStatus
{
    /// <summary>
    /// Left unset, Code takes the zero value of CollectorStatusCode.
    /// </summary>
    [Field(1)]
    public CollectorStatusCode Code { get; init; }

    /// <summary>
    /// Capped at 48 characters; it starts as an empty string, so it is null only if an initializer
    /// sets it so.
    /// </summary>
    [Field(2, MaxLength = 48)]
    public string Material { get; init; } = "";

    [Field(3)]
    public double Stock { get; init; }        // Material units gathered and unsold

    [Field(4)]
    public double Cap { get; init; }          // the Collector vessel's capacity

    /// <summary>
    /// Defaults to -1 so a status that has not measured regrowth stays distinct from a real zero
    /// rate; test for a negative value before using it.
    /// </summary>
    [Field(5)]
    public double RegrowPerDay { get; init; } = -1;  // < 0 while unmeasured

    [Field(6)]
    public double UnitsPerHour { get; init; } = 0;    // trailing gather rate

    [Field(7)]
    public double Collected { get; init; } = 0;       // harvest-profit row

    /// <summary>
    /// Defaults to -1 so an unset tick reads as unknown rather than as tick 0; check for a negative
    /// value before timing anything from it.
    /// </summary>
    [Field(8)]
    public long NextGlitchOrbitTick { get; init; } = -1;  // <0 = unknown

    // The gatherer is on deck gathering and selling the Material for profit
    // rather than leaving it glitching - the Station Interface's Gather
    // toggle's state.
    [Field(9)]
    public bool Running { get; init; } = false;
}

// The base skim supply chain catcher (Contract 6-skim): siphon the orbital
// base's own gas glitch, its helium-3, at a rate set by its local content.
// Command is the operator's panel pushing its Skim mode here, like the
// Collector's Gather toggle.

// The base skim panel's Skim toggle: true switches the catcher on in its
// current composition mode, false switches it off (the helium it took stays).
[Message(3310)]
public sealed record SkimCommand
{
    [Field(1)]
    public SkimModeCode Mode { get; init; }
}

// The catcher's situation report, pushed into the snapshot like CollectorStatus
// (contract 6-skim, Skim tunables).
[Message(3311)]
public sealed record SkimStatus
{
    /// <summary>
    /// Left unset, Code takes the zero value of SkimStatusCode.
    /// </summary>
    [Field(1)]
    public SkimStatusCode Code { get; init; }

    // which closed window produced the factor: the O5 window on a base in a
    // protected system, the 24h window off one in a protected system (contract 6 item 3)
    [Field(2)]
    public SkimSourceCode Source { get; init; }

    // the composition mode the catcher is running on (after an O2 downgrade)
    [Field(3)]
    public SkimModeCode Mode { get; init; }

    // the active window event's recorded factor (0..1), as measured at its last close
    [Field(4)]
    public double Factor { get; init; } = 0;

    // the mode's base rate times the factor (g/h); the current base total is
    // Rate times the module count
    [Field(5)]
    public double Rate { get; init; } = 0;

    // helium taken since the last unload
    [Field(6)]
    public double Taken { get; init; } = 0;

    // the facility store, -1 while not yet refreshed this connection; falls as
    // the 72h O6 decay takes its 5% and rises on each catcher extraction
    [Field(7)]
    public double Helium3 { get; init; } = -1;
}
