/*
 * Chooses at most one coaching hint for each call to Step from a GuideInput snapshot, and records
 * which topics the player has already finished. Step gets a candidate from PickCore (port tour,
 * jump, landing, waypoint, mine, sell, craft, bounty), or from the starter track when PickCore has
 * nothing. Advance then times how long the same "topic/beat" key has stayed on screen and retires
 * the topic through MarkSeen when its time or condition is met. Completed topics are restored
 * through Sync, and topics newly finished are handed out once by TakeNewlySeen. Hint text comes
 * from an overlay dictionary, with built-in English fallbacks, passed through ClientText.T.
 */
using So.Catalog;
using So.Contracts;
using So.Sim.Logistics;

namespace So.ClientCore.Tutorial;

public sealed class Guidance
{
    public const string Waypoint = "guide_waypoint";
    public const string Jump = "guide_jump";
    public const string Landing = "guide_landing";
    public const string Port = "guide_port";
    public const string Mine = "guide_mine";
    public const string Sell = "guide_sell";
    public const string Craft = "guide_craft";
    public const string Bounty = "guide_bounty";
    /// <summary>
    /// The eight topic keys; these same strings are what _seen stores.
    /// </summary>
    public static readonly IReadOnlyList<string> Topics = [Waypoint, Jump, Landing, Port, Mine, Sell, Craft, Bounty];
    /// <summary>
    /// Within this distance of the goal, landing coaching replaces the waypoint hint.
    /// </summary>
    public const double LandingMetres = 3000;
    public const double WaypointSeconds = 20;
    public const double ThroughSeconds = 5;
    public const double StepBeatSeconds = 9;
    public static string LineId(string beat) => $"coach.{beat}";

    /// <summary>
    /// The crafting beat appears only when crafting is true, between Ship and Services; Word is the
    /// label sent with each beat.
    /// </summary>
    public static IReadOnlyList<(string Key, string Word)> PortBeats(bool crafting) => crafting
        ? [("port_jobs", "Jobs"), ("port_trade", "Trade"), ("port_ship", "Ship"), ("port_crafting", "Crafting"), ("port_services", "Services")]
        : [("port_jobs", "Jobs"), ("port_trade", "Trade"), ("port_ship", "Ship"), ("port_services", "Services")];

    private readonly Dictionary<string, string> _lines;
    /// <summary>
    /// Topics already retired; only ever added to, never removed.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Topics retired since the last TakeNewlySeen call.
    /// </summary>
    private readonly List<string> _newlySeen = new();
    /// <summary>
    /// "topic/beat" of the hint last returned, and how many seconds it has been shown unchanged.
    /// </summary>
    private string? _shownKey;
    private double _shownFor;
    /// <summary>
    /// NaN means Step has not run yet, so the first delta is 0.
    /// </summary>
    private double _lastNow = double.NaN;
    /// <summary>
    /// Jump tutorial stage: -1 is inactive, 0 to 4 are the stages in PickCore; _jumpTo and _jumpJob
    /// tie the stage to one job and destination system.
    /// </summary>
    private int _jumpBeat = -1;
    private uint _jumpTo;
    private string? _jumpJob;
    /// <summary>
    /// Set while landing coaching targets _landingBody, so that docking there counts as a finished
    /// landing.
    /// </summary>
    private bool _landingActive;
    private uint _landingBody;
    private readonly StarterTrack _track;
    /// <summary>
    /// Port tour time, tied to _portKey ("port@" plus the docked body); it has its own clock,
    /// _stepNow.
    /// </summary>
    private double _portElapsed;
    private string? _portKey;
    private double _stepNow = double.NaN;

    public Guidance(IReadOnlyDictionary<string, string>? lines = null, StarterTrack? track = null)
    {
        // The overlay is copied into an ordinal dictionary, so later changes to the caller's
        // dictionary have no effect.
        _lines = lines is null ? new(StringComparer.Ordinal) : new(lines, StringComparer.Ordinal);
        _track = track ?? StarterTrack.Empty;
    }

    public static Guidance Load(string file)
    {
        // starter_track.json is looked up in the same directory as the lines file.
        return new Guidance(DispatcherLines.ReadLines(file), StarterTrack.Load(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, "starter_track.json")));
    }

    public static string PathFor(string lessonsFolder) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(lessonsFolder))!, "guidance.json");

    public GuideHint? Current { get; private set; }
    public IReadOnlySet<string> Seen => _seen;

    /// <summary>
    /// Only ids that TutorialRules accepts as guide topics are kept; they do not go into
    /// _newlySeen, so restored topics are not reported again.
    /// </summary>
    public void Sync(IEnumerable<string> completed)
    {
        foreach (var beat in completed)
        {
            if (TutorialRules.IsGuide(beat))
            {
                _seen.Add(beat);
            }
        }
    }

    /// <summary>
    /// Returns a snapshot and clears the list, so each topic is reported once.
    /// </summary>
    public IReadOnlyList<string> TakeNewlySeen()
    {
        if (_newlySeen.Count == 0)
        {
            return Array.Empty<string>();
        }
        var taken = _newlySeen.ToArray();
        _newlySeen.Clear();
        return taken;
    }

    public void Dismiss()
    {
        if (Current is not null)
        {
            MarkSeen(Current.Topic);
        }
        Current = null;
    }

    /// <summary>
    /// Also clears jump and landing progress, so a retired sequence cannot come back.
    /// </summary>
    private void MarkSeen(string topic)
    {
        if (_seen.Add(topic))
        {
            _newlySeen.Add(topic);
        }
        if (topic == Jump)
        {
            _jumpBeat = -1;
            _jumpJob = null;
        }
        if (topic == Landing)
        {
            _landingActive = false;
        }
    }

    /// <summary>
    /// The overlay wins only when it has a non-empty entry; an unknown beat with no overlay shows
    /// its own id.
    /// </summary>
    private string Text(string beat) => ClientText.T(_lines.TryGetValue(beat, out var overlay) && overlay.Length > 0 ? overlay : Fallback(beat));

    private static string Fallback(string beat) => beat switch
    {
        "waypoint" => "Your job is marked in gold. Follow the gold arrow to it.",
        "jump_map" => "This job is in another system, and your route is already plotted. Press {key:GalaxyMap} to see it on the galaxy map.",
        "jump_clear" => "Close the map. Jump drives won't charge near a planet or the sun: fly clear of the ring.",
        "jump_charge" => "You're clear. Press {key:Jump} to charge the drive. Ease off the throttle while it calculates.",
        "jump_through" => "You're through. The gold arrow points to your target.",
        "land_approach" => "Fly over it. The gold ring marks where you can land.",
        "land_slow" => "Slow below 30 metres a second. {key:Brake} brakes.",
        "land_press" => "Press {key:Interact} to land.",
        "port_jobs" => "Hand the job in here. Your pay and the next job come together.",
        "port_trade" => "Buy and sell. Prices are per tonne and change with what the port needs.",
        "port_ship" => "Fit modules and save layouts.",
        "port_crafting" => "Build modules from blueprints and materials.",
        "port_services" => "Repairs, refuel, storage.",
        "mine" => "The gold arrow points to the nearest rock. Target it with {key:NextTarget}, close to 600 metres, brake, and hold {key:Mine} to cut.",
        "sell" => "Open Trade and sell your ore here. Prices are per tonne.",
        "craft" => "Open the Workshop: refine the ore, then build one module from its blueprint.",
        "bounty" => "Sol patrols fly with you here. Let them draw fire.",
        _ => beat,
    };

    /// <summary>
    /// Words divided by 2.6, plus 1.5, with a minimum of 4 seconds: 13 words gives 13/2.6+1.5 = 6.5
    /// s, and 5 words gives about 3.4, which rounds up to the 4 s minimum.
    /// </summary>
    public static double ReadSeconds(string text) => Math.Max(4, text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.6 + 1.5);

    /// <summary>
    /// Same formula, applied to the resolved text of a beat.
    /// </summary>
    public double BeatSeconds(string beat) => Math.Max(4, Text(beat).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.6 + 1.5);

    public GuideHint? Step(in GuideInput f)
    {
        // The delta is clamped to 0 to 0.25 s, so a stall or a clock that runs backwards moves the
        // timers by at most a quarter second per call.
        double delta = double.IsNaN(_lastNow) ? 0 : Math.Clamp(f.Now - _lastNow, 0, 0.25);
        _lastNow = f.Now;
        // _lastNow is already updated, so when hints come back on, the next delta covers only the
        // last frame.
        if (!f.Enabled || !f.Ready)
        {
            Current = null;
            return null;
        }
        if (f.PanelOpen)
        {
            Current = null;
            return null;
        }

        var hint = Pick(f);
        string? key = hint is null ? null : hint.Topic + "/" + hint.Beat;
        // Time builds up only while the picked key stays the same; any change restarts it from 0.
        _shownFor = key == _shownKey ? _shownFor + delta : 0;
        _shownKey = key;
        // Advance may swap the beat (next port beat, or a fresh Pick after the tour), so the timer
        // restarts for the new key.
        hint = Advance(f, hint);
        if (hint is not null && hint.Topic + "/" + hint.Beat != _shownKey)
        {
            _shownKey = hint.Topic + "/" + hint.Beat;
            _shownFor = 0;
        }
        return Current = hint;
    }

    private bool Unseen(string topic) => !_seen.Contains(topic);

    private GuideHint? Pick(in GuideInput f)
    {
        var tut = PickCore(f);
        // The starter track is used only when the tutorial has nothing, no jump is charging, and
        // Facts exist.
        if (tut is not null || f.JumpCharging || f.Facts is null)
        {
            return tut;
        }
        var t = _track.Pick(f.Facts, _seen, f.DockedBody != 0);
        return t is null ? null : new GuideHint(t.Topic, t.Id, ClientText.T(t.Say), t.Tile, t.Show);
    }

    private GuideHint? PickCore(in GuideInput f)
    {
        var goal = f.Goal;
        if (f.DockedBody != 0)
        {
            // Landing counts as done only when the player docks on the body that was being
            // coached.
            if (_landingActive && f.DockedBody == _landingBody)
            {
                MarkSeen(Landing);
            }
            _landingActive = false;

            // The player is at the job's own port: same body, same system.
            bool choosing = goal is JobGoal j && j.Body == f.DockedBody && j.System == f.SystemId;
            if (Unseen(Port) && (choosing || f.Step is not null))
            {
                // PickCore only reads the tour position; Advance moves the time forward.
                var beats = PortBeats(f.CraftingTile && f.Step == IntroVerb.Craft);
                int i = PortIndex(beats);
                return i >= beats.Count ? null : new GuideHint(Port, beats[i].Key, Text(beats[i].Key), beats[i].Word);
            }
            // Sell and craft hints wait until the port tour is retired.
            if (Unseen(Sell) && !Unseen(Port) && f.Step == IntroVerb.Sell)
            {
                return new GuideHint(Sell, "sell", Text("sell"), "Trade");
            }
            if (Unseen(Craft) && !Unseen(Port) && f.Step == IntroVerb.Craft && f.CraftingTile)
            {
                return new GuideHint(Craft, "craft", Text("craft"), "Crafting");
            }
            return null;
        }
        if (!f.Flying || goal is not JobGoal job)
        {
            _landingActive = false;
            return null;
        }
        bool here = job.System == f.SystemId;
        // A new job or a new destination system restarts the jump sequence.
        if (_jumpBeat >= 0 && (_jumpJob != job.JobId || _jumpTo != job.System))
        {
            _jumpBeat = -1;
        }
        // Starts only after a route has been plotted toward a job in another system.
        if (Unseen(Jump) && !here && _jumpBeat < 0 && f.Routed)
        {
            _jumpBeat = 0;
            _jumpTo = job.System;
            _jumpJob = job.JobId;
        }
        // Stages can advance several steps in one call; starting the charge from stage 0, 1 or 2
        // goes straight to 3.
        if (Unseen(Jump) && _jumpBeat >= 0)
        {
            if (_jumpBeat == 0 && f.GalaxyOpen)
            {
                _jumpBeat = 1;
            }

            if (_jumpBeat == 1 && !f.GalaxyOpen && f.JumpClear)
            {
                _jumpBeat = 2;
            }

            if (_jumpBeat <= 2 && f.JumpCharging)
            {
                _jumpBeat = 3;
            }

            if (_jumpBeat == 3 && here)
            {
                _jumpBeat = 4;
            }

            // Stage 3 (charging, not yet arrived) shows nothing; stage 4 is reached on arrival in
            // the job's system.
            return _jumpBeat switch
            {
                0 => new GuideHint(Jump, "jump_map", Text("jump_map"), null, "panel:galaxy"),
                1 => new GuideHint(Jump, "jump_clear", Text("jump_clear"), null),
                2 => new GuideHint(Jump, "jump_charge", Text("jump_charge"), null),
                3 => null,
                _ => new GuideHint(Jump, "jump_through", Text("jump_through"), null),
            };
        }
        if (!here)
        {
            return null;
        }
        // Needs a target body and a known distance of at most 3000 m.
        if (job.Body != 0 && f.GoalDistance is double distance && distance <= LandingMetres && Unseen(Landing))
        {
            _landingActive = true;
            _landingBody = job.Body;
            // Over the goal at 45 m/s gives land_slow; at 20 m/s it gives land_press.
            string beat = !f.OverGoal ? "land_approach" : f.Speed > 30 ? "land_slow" : "land_press";
            return new GuideHint(Landing, beat, Text(beat), null);
        }
        _landingActive = false;
        if (job.HasPlace && Unseen(Waypoint))
        {
            // The waypoint shows when the distance is unknown or above 3000 m, or when the job has
            // no body, even if close.
            bool coarse = f.GoalDistance is not double trueDistance || trueDistance > LandingMetres;
            if (coarse || job.Body == 0)
            {
                return new GuideHint(Waypoint, "waypoint", Text("waypoint"), null);
            }
        }
        if (job.Belt && f.Step == IntroVerb.Mine && Unseen(Mine))
        {
            return new GuideHint(Mine, "mine", Text("mine"), null, "hud:bar");
        }
        if (f.Step == IntroVerb.Bounty && Unseen(Bounty))
        {
            return new GuideHint(Bounty, "bounty", Text("bounty"), null, "panel:map");
        }
        return null;
    }

    /// <summary>
    /// Subtracts each beat's reading time from the elapsed time: with spans of 6 s and 5 s and 7 s
    /// elapsed, it returns beat 1; it returns Count once every beat has passed.
    /// </summary>
    private int PortIndex(IReadOnlyList<(string Key, string Word)> beats)
    {
        double left = _portElapsed;
        for (int i = 0; i < beats.Count; i++)
        {
            double span = BeatSeconds(beats[i].Key);
            if (left < span)
            {
                return i;
            }
            left -= span;
        }
        return beats.Count;
    }

    private GuideHint? Advance(in GuideInput f, GuideHint? hint)
    {
        // A hint that has not been timed yet counts as shown for 0 s.
        double shown = _shownKey is null ? 0 : _shownFor;
        if (hint is null)
        {
            // Leaving port resets the tour, so the next dock starts again at Jobs.
            if (_portKey is not null && f.DockedBody == 0)
            {
                _portKey = null;
                _portElapsed = 0;
            }
            return null;
        }
        switch (hint.Topic)
        {
            case Port:
            {
                // Docking at a different body restarts the tour.
                string key = "port@" + f.DockedBody.ToString();
                if (_portKey != key)
                {
                    _portKey = key;
                    _portElapsed = 0;
                }
                _portElapsed += StepDelta(f);
                var beats = PortBeats(f.CraftingTile && f.Step == IntroVerb.Craft);
                int i = PortIndex(beats);
                if (i >= beats.Count)
                {
                    MarkSeen(Port);
                    _portKey = null;
                    _portElapsed = 0;
                    // Once the tour is done, it picks again, so sell or craft can show in the same
                    // call.
                    return Pick(f);
                }
                return new GuideHint(Port, beats[i].Key, Text(beats[i].Key), beats[i].Word);
            }
            case Waypoint:
                if (shown < WaypointSeconds)
                {
                    return Hold(hint, shown);
                }
                break;
            // These stay up for at least 9 s, or longer if the text takes longer to read.
            case Sell or Mine or Craft or Bounty:
                if (shown < Math.Max(StepBeatSeconds, BeatSeconds(hint.Beat)))
                {
                    return Hold(hint, shown);
                }
                break;
            case Jump:
                // Jump beats stay up until jump_through has been shown for 5 s.
                if (!(hint.Beat == "jump_through" && shown >= ThroughSeconds))
                {
                    return Hold(hint, shown);
                }
                break;
            // Landing and any other topic are held; landing only ends through docking or Dismiss.
            default:
                return Hold(hint, shown);
        }
        MarkSeen(hint.Topic);
        return null;
    }

    private GuideHint? Hold(GuideHint hint, double shown)
    {
        // Starter-track topics retire once they have been shown for the longer of 9 s and their
        // reading time.
        if (_track.Has(hint.Topic) && shown >= Math.Max(StepBeatSeconds, ReadSeconds(hint.Text)))
        {
            MarkSeen(hint.Topic);
            return null;
        }
        // A landing hint also retires the waypoint topic, since the player has already reached the
        // place.
        if (hint.Topic == Landing && Unseen(Waypoint))
        {
            MarkSeen(Waypoint);
        }
        return hint;
    }

    private double StepDelta(in GuideInput f)
    {
        // Only advances when the port tour runs; after a gap, the clamp limits the jump to 0.25 s.
        double delta = double.IsNaN(_stepNow) ? 0 : Math.Clamp(f.Now - _stepNow, 0, 0.25);
        _stepNow = f.Now;
        return delta;
    }
}
