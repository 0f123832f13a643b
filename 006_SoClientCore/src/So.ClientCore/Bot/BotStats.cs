using System.Globalization;

namespace So.ClientCore.Bot;

/// <summary>
/// One notable thing the bot did, with elapsed seconds, so a run can be read as a sequence rather
/// than only as a final state.
/// </summary>
public sealed record ProgressEvent(double At, string Kind, string Text);

/// <summary>
/// Running totals for a bot session: credits with their source, material taken out of the world
/// and sold, and time to each milestone. Milestones are first-time: "time to first jump" is when
/// the bot first jumped, not the last.
/// </summary>
public sealed class BotStats
{
    public long Credits { get; private set; }
    /// <summary>
    /// -1 means no reading yet. Summary shows it as 0.
    /// </summary>
    public long CreditsStart { get; private set; } = -1;

    /// <summary> Credits observed coming in this session (the rise summed). </summary>
    public long Earned { get; private set; }

    /// <summary> Credits observed going out: every decrease seen. </summary>
    public long Spent { get; private set; }

    /// <summary> Tonnes that arrived in the hold away from port — material taken out of the world. </summary>
    public double TonnesMined { get; private set; }

    /// <summary> Tonnes that left the hold in port — material sold. </summary>
    public double TonnesSold { get; private set; }
    /// <summary>
    /// Sales and Jumps are set by the caller. Add never counts them.
    /// </summary>
    public int Sales { get; set; }
    public int Jumps { get; set; }
    public int Docks { get; private set; }
    public int ModulesFitted { get; private set; }
    public int ShipsBought { get; private set; }

    /// <summary> Modules bought, counted from "buy" events. </summary>
    public int ModulesBought { get; private set; }

    public int ModulesSold { get; private set; }
    public int HullsSold { get; private set; }
    public int SkillsTrained { get; private set; }

    /// <summary> Events kept; beyond this the oldest is dropped. </summary>
    public const int MaxEvents = 200;

    public IReadOnlyList<ProgressEvent> Events { get => _events; }

    /// <summary>
    /// Times things did NOT happen ("refused" events, the last 50 kept), so a run does not read as
    /// all successes.
    /// </summary>
    public IReadOnlyList<ProgressEvent> Failures { get => _failures; }

    /// <summary> Milestone name mapped to elapsed seconds its first achievement happened at. </summary>
    public IEnumerable<(string Name, double At)> Milestones =>
        _milestoneOrder.Select(m => (m, _milestones[m]));

    public void OnCredits(long credits)
    {
        // Only the first reading sets the start. With no earlier reading, nothing counts as earned
        // or spent.
        if (CreditsStart < 0) CreditsStart = credits;
        if (_lastCredits is { } before)
        {
            // For example, 100 then 150 then 120 gives earned 50 and spent 30. An unchanged value
            // adds 0 to Spent.
            if (credits > before) Earned += credits - before;
            else Spent += before - credits;
        }
        _lastCredits = credits;
        Credits = credits;
    }

    /// <summary>
    /// A rise in the hold while in flight counts as mined; a fall while docked counts as sold.
    /// Both need a previous reading to compare against.
    /// </summary>
    public void OnCargo(double tonnes, bool docked)
    {
        // The -1 sentinel makes the first reading only a baseline. For example, in flight 10 then
        // 25 adds 15 mined, and docked 25 then 5 adds 20 sold. A rise in port and a fall in flight
        // count as neither.
        if (_lastCargo >= 0)
        {
            if (!docked && tonnes > _lastCargo) TonnesMined += tonnes - _lastCargo;
            if (docked && tonnes < _lastCargo) TonnesSold += _lastCargo - tonnes;
        }
        _lastCargo = tonnes;
    }

    public void OnDock() => ++Docks;

    public void Add(double at, string kind, string text, string? milestone = null)
    {
        _events.Add(new(at, kind, text));
        // Removing from the front keeps the list at most MaxEvents long, oldest first.
        if (_events.Count > MaxEvents) _events.RemoveAt(0);

        // The totals the report names individually.
        switch (kind)
        {
            case "fit": ++ModulesFitted; break;
            case "ship": ++ShipsBought; break;
            case "buy": ++ModulesBought; break;
            case "sell": ++ModulesSold; break;
            case "yard": ++HullsSold; break;
            case "skill": ++SkillsTrained; break;
            // A refused event is kept both in Events and in Failures.
            case "refused":                    // the outcomes a run chased in vain
                _failures.Add(new(at, kind, text));
                if (_failures.Count > 50) _failures.RemoveAt(0);
                break;
        }

        // Recorded once, at the first achievement: overwriting would report "time to first jump"
        // as the latest jump and quietly flatter a run that stalled after it.
        if (milestone is not null && _milestones.TryAdd(milestone, at) == true) _milestoneOrder.Add(milestone);
    }

    /// <summary>
    /// The "0" format rounds to whole seconds, so 12.6 prints as "[13s]".
    /// </summary>
    public static string Stamp(double at) => "[" + at.ToString("0", CultureInfo.InvariantCulture) + "s]";

    /// <summary>A plain-text summary of the session so far.</summary>
    public string Summary(double now)
    {
        var sb = new System.Text.StringBuilder();
        // The time reads days.hours:minutes:seconds, so 3725 seconds prints as 0.01:02:05.
        sb.Append(CultureInfo.InvariantCulture, $"Bot progression summary at {Stamp(now)} ({TimeSpan.FromSeconds(now):d\\.hh\\:mm\\:ss} played)\n");
        sb.Append(CultureInfo.InvariantCulture, $"Credits {Credits:N0} (start {Math.Max(0, CreditsStart):N0}, earned {Earned:N0}, spent {Spent:N0})\n");
        sb.Append(CultureInfo.InvariantCulture, $"Ore mined {TonnesMined:0.#} t, sold {TonnesSold:0.#} t in {Sales} sales; {Jumps} jumps, {Docks} docks\n");
        sb.Append(CultureInfo.InvariantCulture, $"Skills trained {SkillsTrained}, modules fitted {ModulesFitted}, ships bought {ShipsBought}\n");
        sb.Append(CultureInfo.InvariantCulture, $"From the makers: modules bought {ModulesBought}, sold {ModulesSold}; hulls sold to the yard {HullsSold}\n");
        sb.Append("Milestones:\n");
        // -10 left-aligns the stamp in ten characters so the names line up.
        foreach (var (m, at) in Milestones) sb.Append(CultureInfo.InvariantCulture, $"  {Stamp(at),-10} {m}\n");
        return sb.ToString();
    }

    private readonly List<ProgressEvent> _events = [];
    private readonly List<ProgressEvent> _failures = [];
    private readonly Dictionary<string, double> _milestones = new(StringComparer.Ordinal);
    private readonly List<string> _milestoneOrder = [];
    private long? _lastCredits;
    private double _lastCargo = -1;
    public string Task { get; set; } = "";
    public string Goal { get; set; } = "";
    public string Training { get; set; } = "";
    public string Ship { get; set; } = "";
}
