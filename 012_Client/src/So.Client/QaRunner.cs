/*
 * Runs QA passes for a bot that otherwise mines, and records what goes wrong as findings. Drive is
 * called each tick and moves between three phases: Miner, a flight pass and a docked pass. A pass
 * takes its steps from QaPlan, holds the bot, and lets Step open one window or command at a time,
 * checking whether it showed and whether it got an answer. Inspect is called each frame; it
 * watches the frame rate, checks HUD labels, and files queued findings with one screenshot. Report
 * drops repeats of a signature within RecountSeconds and queues only what the ledger calls New, so
 * _step, _go and _issued link steps to receipts and findings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.Sim.Content;
using So.UI;

namespace So.Client;

// The bot that tests the game instead of playing it.
//
// Most of the time it mines. Once a while after it has been flying, and again every
// FlightEvery seconds, it holds the miner and walks the flight plan of windows, one
// step at a time; once per dock, after DockedAfter seconds, it walks the docked plan.
// A window that isn't showing CheckShowingAt seconds into its step is a finding; a
// step whose command got no answer within ResponseTimeout is a finding too.
sealed partial class QaRunner
{
    /// <summary>
    /// Minimum gap between flight passes, counted from the end of the previous one because EndPass
    /// sets _lastFlightPass; Quick mode uses 300 instead.
    /// </summary>
    public const double FlightEvery = 480;
    /// <summary>
    /// Seconds of unbroken flying before the first flight pass; the clock restarts whenever the
    /// client leaves the game. Quick mode uses 10.
    /// </summary>
    public const double FirstFlightPass = 90;
    public const double DockedAfter = 4;
    /// <summary>
    /// Pause after windows close, both at the start of a pass and between steps, before the next
    /// step begins.
    /// </summary>
    public const double SettleSeconds = 0.8;
    public const double CheckShowingAt = 2;
    /// <summary>
    /// A step with an answer probe waits up to this long for the answer, even past its own Seconds.
    /// </summary>
    public const double ResponseTimeout = 15;
    public const double LowFps = 15;
    /// <summary>
    /// The rate must stay under LowFps for this long, without a break, before it is reported.
    /// </summary>
    public const double LowFpsSeconds = 30;
    /// <summary>
    /// Report drops a repeat of the same signature within this window, and Caught counts exceptions
    /// over the same span.
    /// </summary>
    public const double RecountSeconds = 60;
    /// <summary>
    /// When more exceptions than this arrive within RecountSeconds, Caught returns false instead of
    /// recording them.
    /// </summary>
    public const int MaxCaughtPerMinute = 30;

    /// <summary>
    /// Refusals with these reasons, for commands this runner issued, are only noted in the ledger
    /// and never reported as findings.
    /// </summary>
    public static readonly IReadOnlySet<ReasonCode> ExpectedRefusals = new HashSet<ReasonCode>
    {
        ReasonCode.NotEnoughCredits, ReasonCode.HoldFull, ReasonCode.NotDocked, ReasonCode.OutOfRange,
        ReasonCode.ControlRestricted, ReasonCode.Cooldown, ReasonCode.NotAvailable, ReasonCode.AlreadyInProgress,
    };

    readonly QaLedger _ledger;
    readonly QaHostPacer _pacer = new();
    readonly string _reportsFolder;
    /// <summary>
    /// Step id to the number of times the step was started, skipped starts included; WriteSummary
    /// writes it out sorted by id.
    /// </summary>
    readonly Dictionary<string, int> _coverage = new(StringComparer.Ordinal);
    /// <summary>
    /// Signature to the time Report last let it through.
    /// </summary>
    readonly Dictionary<string, double> _lastCounted = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the "id|label" pairs already checked while flying (and the next set while docked), so
    /// each pair is judged once per situation.
    /// </summary>
    readonly HashSet<string> _baselineFlight = new(StringComparer.Ordinal);
    readonly HashSet<string> _baselineDocked = new(StringComparer.Ordinal);
    readonly HashSet<string> _hudControlsFlight = new(StringComparer.Ordinal);
    readonly HashSet<string> _hudControlsDocked = new(StringComparer.Ordinal);
    /// <summary>
    /// Findings the ledger called New. They wait here for FileDue, which runs from Inspect where
    /// the renderer is available for a screenshot.
    /// </summary>
    readonly Queue<QaFinding> _toFile = new();
    /// <summary>
    /// Command ids sent by steps; receipts for other commands are not treated as refusals of QA
    /// work.
    /// </summary>
    readonly HashSet<Guid> _issued = new();
    /// <summary>
    /// Times of recent caught exceptions, trimmed to the last RecountSeconds.
    /// </summary>
    readonly Queue<double> _caught = new();
    readonly bool _selfTest;

    IReadOnlyList<QaStep> _steps = [];
    /// <summary>
    /// -1 so the first Step after a pass starts moves to index 0.
    /// </summary>
    int _index = -1;
    Phase _phase;
    QaStep? _step;
    /// <summary>
    /// What the current step's hands returned: the optional Showing and Answered probes, the
    /// command id and any skip reason.
    /// </summary>
    QaGo _go;
    double _stepAt;
    double _settleUntil;
    bool _checkedShowing;
    bool _answeredByReceipt;
    /// <summary>
    /// -1 while out of the game; set on the first flying tick.
    /// </summary>
    double _flyingSince = -1;
    double _dockedSince;
    /// <summary>
    /// Id of the body docked at, 0 in flight; a change restarts the docked timer.
    /// </summary>
    uint _dockedAt;
    /// <summary>
    /// MinValue makes the FlightEvery gap already satisfied before any flight pass has run.
    /// </summary>
    double _lastFlightPass = double.MinValue;
    bool _dockPassDone;
    /// <summary>
    /// Compared by reference, so each new receipt object is handled once.
    /// </summary>
    object? _receiptSeen;
    string? _lastDisconnect;
    int _recoveriesSeen;
    BotTask _lastTask;
    string _lastBotStatus = "";
    /// <summary>
    /// -1 until WatchFps has opened its first one-second window.
    /// </summary>
    double _fpsWindowStart = -1;
    int _fpsFrames;
    double _lowSince = -1;
    bool _lowReported;
    int _frame;
    double _lastSummary;

    public QaRunner(string folder, bool selfTest = false)
    {
        // The ledger owns the given folder; full reports are written to its "reports" subfolder.
        _ledger = new(folder);
        _reportsFolder = Path.Combine(folder, "reports");
        _selfTest = selfTest;
        _ledger.Note(DateTimeOffset.UtcNow, $"QA explorer started (build {CrashReporting.Build}); {_ledger.Filed} signatures already filed");
        Console.WriteLine($"Bot QA: findings log {_ledger.LogPath}");
    }

    public QaLedger Ledger => _ledger;
    public int Filed { get; private set; }
    public int SentToHost { get; private set; }
    public int Passes { get; private set; }
    public int StepsRun { get; private set; }
    public bool Quick { get; init; }

    // The QA step, when there is one, replaces the brain's idea of what it is doing;
    // otherwise the brain's own status shows, without its "Bot" prefix.
    public string Status(BotDriver bot)
    {
        // For example, a brain status "Bot: mining" shows as "Bot QA: mining", and while a step
        // runs the window under test is shown instead.
        if (_step is { } s) return Loc.F("Bot QA: testing {0}", s.Window);
        var raw = bot.Brain.Status;
        if (raw.StartsWith("Bot: ", StringComparison.Ordinal)) raw = raw[5..];
        else if (raw.StartsWith("Bot ", StringComparison.Ordinal)) raw = raw[4..];
        return Loc.F("Bot QA: {0}", raw);
    }

    // -------------------------------------------------------------------- driving

    public void Drive(GameClient? c, BotDriver bot, AutoMine? autoMine, FlightAssistPilot? assist, double now, QaHands hands)
    {
        // With the bot inactive nothing is watched, the connection included.
        if (!bot.Active) return;
        var flying = BotDriver.InGame(c);

        // Watch the link the whole time, in every situation, not just the walk.
        WatchConnection(c, now);

        if (!flying)
        {
            // Leaving the game ends any running pass, and clearing _flyingSince makes the
            // first-flight delay start over.
            if (_phase != Phase.Miner) EndPass(bot, hands, now, "offline");
            _flyingSince = -1;
            return;
        }
        if (_flyingSince < 0) _flyingSince = now;

        // Past the check above the client is used as non-null; 0 stands for flying free.
        var docked = c!.DockedBody?.Id ?? 0;
        // Docking somewhere new, or undocking to 0, restarts the dock timer and allows one more
        // docked pass.
        if (docked != _dockedAt) { _dockedAt = docked; _dockedSince = now; _dockPassDone = false; }

        WatchMiner(c, bot, now);
        // The self-test finding is raised once per run, 5 s into flying.
        if (_selfTest && !_selfTestDone && now - _flyingSince > 5)
        {
            _selfTestDone = true;
            Report(new QaFinding(QaDetector.Self, "QA explorer", Situation(c, bot),
                "self-test finding (--qa-selftest), not a bug",
                "proves the dedup, the screenshot, the host's intake and the local copy end to end"), now);
        }

        switch (_phase)
        {
            case Phase.Miner:
            {
                // A docked pass needs an undone pass at this dock, more than DockedAfter seconds
                // docked, and the brain in its Docked task; otherwise a flight pass needs both
                // flight timers met, a mining or farming task (or patrol in Quick mode) and no
                // danger.
                if (docked != 0 && !_dockPassDone && now - _dockedSince > DockedAfter
                    && bot.Brain.Task == BotTask.Docked)
                    StartPass(Phase.Docked, c, bot, autoMine, assist, now, hands);
                else if ((docked == 0
                          && (now - _flyingSince > (Quick ? 10 : FirstFlightPass))
                          && (now - _lastFlightPass > (Quick ? 300 : FlightEvery))
                          && (bot.Brain.Task is BotTask.Mining or BotTask.FarmGun
                              || (Quick && bot.Brain.Task == BotTask.Patrol)))
                         && !bot.InDanger)
                    StartPass(Phase.Flight, c, bot, autoMine, assist, now, hands);
                break;
            }
            case Phase.Flight:
                // Docking or danger ends a flight pass at once, so the miner gets control back.
                if (docked != 0 || bot.InDanger)
                    EndPass(bot, hands, now, docked != 0 ? "docked during a flight pass" : "danger: back to the miner");
                else Step(c, bot, now, hands);
                break;

            case Phase.Docked:
                // A docked pass survives only while the ship stays docked.
                if (docked == 0) EndPass(bot, hands, now, "undocked during a docked pass");
                else Step(c, bot, now, hands);
                break;
        }
    }

    void StartPass(Phase phase, GameClient c, BotDriver bot, AutoMine? autoMine, FlightAssistPilot? assist, double now, QaHands hands)
    {
        var docked = phase == Phase.Docked;
        // An empty plan returns before the bot is held, so the phase stays Miner and the same
        // checks run again next tick.
        _steps = QaPlan.Steps(hands.Menu(), docked, docked && hands.DeskTab());
        if (_steps.Count == 0) return;
        bot.Hold(c, autoMine, assist);
        _phase = phase;
        _index = -1;
        _step = null;
        // The settle delay spaces the first step from the start of the pass, and clearing _testBuy
        // keeps a sell-back from using a buy from an earlier pass.
        _settleUntil = now + SettleSeconds;
        _testBuy = null;
        // Each pass begins with no window open.
        hands.CloseAll();
        Passes++;
        Console.WriteLine($"Bot QA: {(docked ? "docked" : "flight")} pass {Passes}, {_steps.Count} steps");
        _ledger.Note(DateTimeOffset.UtcNow, $"pass {Passes} ({(docked ? $"docked at {ClientText.Name(c.DockedBody?.Name ?? "")}" : "in flight")}, {c.SectorName}): {_steps.Count} steps");
    }

    void EndPass(BotDriver bot, QaHands hands, double now, string why)
    {
        // Windows are closed only when a step or pass could have left them open.
        if (_step is not null || _phase != Phase.Miner) hands.CloseAll();
        // The next pass's timers count from this moment; a finished docked pass is not repeated at
        // this dock until the ship docks somewhere again.
        if (_phase == Phase.Flight) _lastFlightPass = now;
        if (_phase == Phase.Docked) _dockPassDone = true;
        _ledger.Note(DateTimeOffset.UtcNow, $"pass {Passes} ended: {why}");
        Console.WriteLine($"Bot QA: pass ended ({why})");
        _phase = Phase.Miner;
        _step = null;
        _index = -1;
        // The bot is released before the summary, whatever the reason for ending.
        bot.Release();
        WriteSummary(now);
    }

    /// <summary>
    /// Step is in one of two states: a step is running, or it waits for the settle time to start
    /// the next one.
    /// </summary>
    void Step(GameClient c, BotDriver bot, double now, QaHands hands)
    {
        if (_step is not null)
        {
            var age = now - _stepAt;
            // Whether the window shows is checked once per step, CheckShowingAt seconds in.
            if (!_checkedShowing && age >= CheckShowingAt)
            {
                _checkedShowing = true;
                if (_go.Showing is { } shown && !shown())
                    Report(new QaFinding(QaDetector.ImplName, _step.Window, Situation(c, bot),
                        $"{_step.Window} did not open (step {_step.Id})", ""), now);
            }
            // Answered when there is no probe, when WatchMiner matched a receipt to this step's
            // command, or when the probe returns true; a probe that throws counts as no answer.
            var answered = _go.Answered is null || _answeredByReceipt || SafeCall(_go.Answered);
            // The step runs at least its Seconds (40% of it in Quick mode), and unanswered ones
            // wait up to ResponseTimeout. For example, Seconds 5 and no answer keeps the step open
            // until age 15, then reports it; Seconds 20 ends at 20 and reports at once.
            if (age < _step.Seconds * (Quick ? 0.4 : 1) || (!answered && age < ResponseTimeout)) return;
            if (!answered)
                Report(new QaFinding(QaDetector.NoResponse, _step.Window, Situation(c, bot),
                    $"no answer within {ResponseTimeout:0} s (step {_step.Id})", ""), now);
            hands.CloseAll();
            _step = null;
            _settleUntil = now + SettleSeconds;
            return;
        }

        if (now < _settleUntil) return;
        // Walking past the last step ends the pass.
        if (++_index >= _steps.Count) { EndPass(bot, hands, now, "all steps done"); return; }
        var step = _steps[_index];
        // A forbidden step does not count as covered and sets no settle delay, so the next tick
        // moves straight to the following step.
        if (QaPlan.IsForbidden(step.Id)) return;
        // An exception while starting a step becomes a TestBug finding, and the step is then
        // handled as skipped.
        try { _go = Hands(step, c, hands); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Report(new QaFinding(QaDetector.TestBug, step.Window, Situation(c, bot),
                $"{e.GetType().Name} starting step {step.Id}: {e.Message}", Frames(e)), now);
            _go = QaGo.Skipped("exception");
        }
        // Counted before the skip check, so skipped steps appear in coverage too.
        _coverage[step.Id] = _coverage.GetValueOrDefault(step.Id) + 1;
        if (_go.Skip is { } skip)
        {
            _ledger.Note(DateTimeOffset.UtcNow, $"step {step.Id} skipped: {skip}");
            // A skipped step waits only 0.1 s instead of the full settle time.
            _settleUntil = now + 0.1;
            return;
        }
        StepsRun++;
        // Remembering the id lets WatchMiner tie receipts and refusals to QA's own commands.
        if (_go.Command != Guid.Empty) _issued.Add(_go.Command);
        (_step, _stepAt, _checkedShowing, _answeredByReceipt) = (step, now, false, false);
        Console.WriteLine($"Bot QA: testing {step.Window} ({step.Id})");
    }

    QaGo Hands(QaStep step, GameClient c, QaHands hands)
    {
        // The two market steps are driven by this class; every other step goes to the hands.
        if (step.Id == "market.buy-small") return TestBuy(c, hands, step);
        if (step.Id == "market.sell-back") return SellBack(c, hands, step);
        return hands.Run(step, c);
    }

    (string Commodity, double Tonnes, double Before)? _testBuy;
    bool _selfTestDone;

    QaGo TestBuy(GameClient c, QaHands hands, QaStep step)
    {
        // The market is opened through the hands under a rewritten step id, and the Showing probe
        // of that call is used for this step.
        var open = hands.Run(step with { Id = "open:gamemenu.market" }, c);
        if (c.Market is not { } m || c.DockedBody is not { } dock || m.BodyId != dock.Id)
            return QaGo.Skipped("no market view for this port yet");
        var credits = c.Credits ?? 0;
        var held = m.Hold.Sum(l => l.Tonnes);
        // At least 1.5 t of free hold is required, more than the largest test buy.
        if (m.HoldCapacity - held < 1.5) return QaGo.Skipped("hold full");
        // The cheapest line whose 0.1 t costs at most 2% of credits. With 10000 cr the limit is
        // 200: ask 150 gives 15, which qualifies, and since 150 itself is under 200 the buy is 1
        // t; an ask of 1500 would qualify for only 0.1 t.
        var line = m.Lines.Where(l => l.Ask > 0 && l.Stock >= 1 && l.Ask * 0.1 <= credits * 0.02)
            .OrderBy(l => l.Ask).FirstOrDefault();
        if (line is null) return QaGo.Skipped($"nothing cheap enough (2% of {credits} cr)");
        // The amount already held, so SellBack sells only what the buy added.
        var before = m.Hold.Where(l => l.Commodity == line.Commodity).Sum(l => l.Tonnes);
        var exclusive = line.Ask <= credits * 0.02 ? 1 : 0.1;
        _testBuy = (line.Commodity, exclusive, before);
        // The step counts as answered once the client's MarketViews value differs from this
        // snapshot.
        var views = c.MarketViews;
        // The third argument is false here and true in SellBack.
        var command = c.Trade(line.Commodity, exclusive, false, 0);
        Console.WriteLine($"Bot QA: test buy {exclusive:0.#} t {line.Commodity} at {line.Ask:0}");
        return new QaGo(null, open.Showing, () => c.MarketViews != views, command);
    }

    QaGo SellBack(GameClient c, QaHands hands, QaStep step)
    {
        // The pending buy is taken and cleared, so one buy is sold back at most once.
        if (_testBuy is not { } buy) return QaGo.Skipped("no test buy to sell back");
        _testBuy = null;
        var open = hands.Run(step with { Id = "open:gamemenu.market" }, c);
        if (c.Market is not { } m) return QaGo.Skipped("no market view");
        var held = m.Hold.Where(l => l.Commodity == buy.Commodity).Sum(l => l.Tonnes);
        // Sells the smaller of what was bought and what the hold gained. With 2 t before and a 1 t
        // buy, a hold of 3 sells 1 and a hold of 2.5 sells 0.5.
        var tonnes = Math.Min(buy.Tonnes, held - buy.Before);
        if (tonnes <= 1e-6) return QaGo.Skipped("the test buy did not arrive in the hold");
        var views = c.MarketViews;
        var command = c.Trade(buy.Commodity, tonnes, true, 0);
        Console.WriteLine($"Bot QA: test sale {tonnes:0.##} t {buy.Commodity}");
        return new QaGo(null, open.Showing, () => c.MarketViews != views, command);
    }

    // -------------------------------------------------------------------- the miner's own health

    void WatchMiner(GameClient c, BotDriver bot, double now)
    {
        var brain = bot.Brain;
        // A change in the brain's recovery count is a finding only when its status is the stuck
        // text, and it is reported under the task remembered before the reset.
        if (brain.Recoveries != _recoveriesSeen)
        {
            _recoveriesSeen = brain.Recoveries;
            if (brain.Status == ClientText.T("Bot: stuck, planning again"))
                Report(new QaFinding(QaDetector.Stuck,
                                     c.DockedBody is not null ? "port screen" : "flight", Situation(c, bot) with { Task = _lastTask.ToString() },
                                     $"ship stuck during {_lastTask}",
                                     $"last status \"{_lastBotStatus}\"; position {c.Predicted.Position.X:0}, {c.Predicted.Position.Y:0}; speed {c.Predicted.Speed:0.0} m/s"), now);
        }
        // Remember what the brain was doing, not the word it used for it: the reset turns
        // the brain to Stuck, so never record Stuck itself as the task that was stuck.
        if (brain.Task != BotTask.Recovering)
        {
            _lastTask = brain.Task;
            _lastBotStatus = brain.Status;
        }

        // A refusal of a command we issued is a finding, unless the simulation is
        // expected to refuse it.
        if (c.LastReceipt is { } r && !ReferenceEquals(r, _receiptSeen))
        {
            _receiptSeen = r;
            // A receipt for the current step's command marks the step answered, even when it is a
            // refusal.
            if (_step is not null && r.CommandId == _go.Command) _answeredByReceipt = true;
            // ControlRestricted refusals of commands this runner did not issue are passed to the
            // host pacer.
            if (!r.Accepted && r.Reason == ReasonCode.ControlRestricted && !_issued.Contains(r.CommandId))
                _pacer.Refused(DateTimeOffset.UtcNow);
            if (!r.Accepted && _issued.Contains(r.CommandId))
            {
                var on = _step?.Window ?? "a command";
                if (ExpectedRefusals.Contains(r.Reason))
                    _ledger.Note(DateTimeOffset.UtcNow, $"expected refusal {r.Reason} ({on})");
                else Report(new QaFinding(QaDetector.ServerImpossible, _step?.Window ?? "flight", Situation(c, bot),
                    $"host refused: {r.Reason}", $"step {_step?.Id ?? "-"}; params [{string.Join(", ", r.ReasonParams)}]"), now);
            }
        }

        // Art problems queued elsewhere are drained each tick, one finding per image.
        while (ArtImages.Problems.TryDequeue(out var image))
            Report(new QaFinding(QaDetector.BadArt, Window(c, null), Situation(c, bot), image, ""), now);
    }

    void WatchConnection(GameClient? c, double now)
    {
        var dropped = c?.DisconnectReason;
        // Reported once per distinct reason; after the reason clears to null, the same reason can
        // be reported again, still subject to Report's dedup.
        if (dropped is not null && dropped != _lastDisconnect)
            Report(new QaFinding(QaDetector.Connection, "connection",
                QaSituation.Unknown with { Doing = _step is { } s ? $"testing {s.Window}" : "mining" },
                $"connection dropped: {dropped}", ""), now);
        _lastDisconnect = dropped;
    }

    // ----------------------------------------------------------- the interface checks

    // With nothing open every control on screen is the HUD's. Each control is looked at once per
    // situation (flying, docked): a label that shows its own id, or reads as a code name (dots or
    // underscores, no space), is an implementation name leaking onto the screen.
    void CheckInterface(UiContext ui, GameClient c, BotDriver bot, double now, QaHands hands)
    {
        // Runs only while no step is active and no window is open, so every control belongs to the
        // HUD.
        if (_step is not null || hands.AnyOpen()) return;
        var docked = c.DockedBody is not null;
        var baseline = docked ? _baselineDocked : _baselineFlight;
        var hud = docked ? _hudControlsDocked : _hudControlsFlight;
        foreach (var control in ui.Controls)
        {
            hud.Add(control.Id);
            // The key includes the label, so a control whose label changes is checked again.
            if (!baseline.Add(control.Id + "|" + control.Label)) continue;
            var label = control.Label.Trim();
            // For example "ui.market_title" reads as a code name, while "Sell all" and "3.5" do
            // not, as both lack either a space-free form or a dot or underscore.
            bool code = label.Length > 0 && !label.Contains(' ') && (label.Contains('.') || label.Contains('_'));
            if (label == control.Id || code)
                Report(new QaFinding(QaDetector.ImplName, Window(c, hands), Situation(c, bot),
                    $"a control shows an internal name: {Cut(label)}", $"control {control.Id} ({control.Role})"), now);
        }
    }

    public void Inspect(UiContext ui, GameClient? c, BotDriver bot, double now, double frameSeconds, Renderer renderer, QaHands hands)
    {
        _frame++;
        WatchFps(c, bot, now, frameSeconds, hands);
        // Labels are checked on every fifth frame, and only while flying with the bot active.
        if (c is { Flying: true } && bot.Active && _frame % 5 == 0) CheckInterface(ui, c, bot, now, hands);

        // Filing waits for a client, since the report reads its state.
        if (_toFile.Count > 0 && c is not null) FileDue(renderer, c, now);
        // A summary is also written every 300 s, besides the one at each pass end.
        if (now - _lastSummary > 300) WriteSummary(now);
    }

    // A dip under the floor that LASTS is a finding; one slow second gets nothing.
    // Measured over whole seconds, never one frame.
    void WatchFps(GameClient? c, BotDriver bot, double now, double frameSeconds, QaHands hands)
    {
        // The first call only opens the measuring window.
        if (_fpsWindowStart < 0) { _fpsWindowStart = now; _fpsFrames = 0; return; }
        _fpsFrames++;
        if (now - _fpsWindowStart < 1) return;

        // Averaged over the window: 12 frames in 1.2 s is 10 fps.
        var fps = _fpsFrames / (now - _fpsWindowStart);
        _fpsWindowStart = now;
        _fpsFrames = 0;
        // A good second, or not flying, resets the streak, so a new report needs another full
        // LowFpsSeconds under the floor.
        if (fps >= LowFps || c is not { Flying: true }) { _lowSince = -1; _lowReported = false; return; }

        if (_lowSince < 0) _lowSince = now;
        if (!_lowReported && now - _lowSince >= LowFpsSeconds)
        {
            _lowReported = true;
            Report(new QaFinding(QaDetector.LowFps, Window(c, hands), Situation(c, bot),
                $"under {LowFps:0} fps for {LowFpsSeconds:0} s",
                $"last second {fps:0.0} fps; {c.Remotes.Count} other ships, {c.Projectiles.Count} projectiles, {c.Bodies.Count} bodies; " +
                $"working set {Process.GetCurrentProcess().WorkingSet64 / 1048576} MB"), now);
        }
    }

    /// <summary>
    /// True for window names starting with one of the three map or free-look prefixes.
    /// </summary>
    static bool WorldWindow(string window) =>
        window.StartsWith("Galaxy map", StringComparison.Ordinal)
        || window.StartsWith("Sector map", StringComparison.Ordinal)
        || window.StartsWith("Free look", StringComparison.Ordinal);

    /// <summary>
    /// Labels longer than 80 characters are cut to 80 plus "...".
    /// </summary>
    static string Cut(string s) => s.Length <= 80 ? s : s[..80] + "...";

    // -------------------------------------------------------------------- exceptions

    public bool Caught(Exception e, double now, GameClient? c, BotDriver bot)
    {
        while (_caught.TryPeek(out var t) && now - t > RecountSeconds) _caught.Dequeue();
        // The current exception counts toward the limit before it is checked.
        _caught.Enqueue(now);
        Console.Error.WriteLine($"Bot QA: caught {e}");
        // Too many recent exceptions, or an out-of-memory, stack overflow or access violation,
        // returns false without recording.
        if (_caught.Count > MaxCaughtPerMinute || e is OutOfMemoryException or StackOverflowException or AccessViolationException) return false;

        // Falls back to the port screen or flight HUD when no step is running.
        var window = _step?.Window ?? (c?.DockedBody is not null ? "port screen" : "flight HUD");
        var site = e.TargetSite;
        var where = site is not null ? $"{site.DeclaringType?.Name}.{site.Name}" : "?";
        try
        {
            Report(new QaFinding(QaDetector.TestBug, window, c is not null ? Situation(c, bot) : QaSituation.Unknown,
                $"{e.GetType().Name} in {where}: {e.Message}", Frames(e)), now);
        }
        catch (Exception reporting) { Console.Error.WriteLine($"Bot QA: could not record the exception: {reporting.Message}"); }
        // True means the exception was counted, whether or not Report itself succeeded.
        return true;
    }

    /// <summary>
    /// The first six non-empty stack lines, trimmed and joined with " | ".
    /// </summary>
    static string Frames(Exception e) => string.Join(" | ", (e.StackTrace ?? "").Split('\n')
        .Select(l => l.Trim()).Where(l => l.Length > 0).Take(6));

    // -------------------------------------------------------------------- filing

    void Report(QaFinding f, double now)
    {
        // Within RecountSeconds a repeat is dropped before the ledger sees it, so the ledger's
        // count grows at most once per window per signature.
        if (_lastCounted.TryGetValue(f.Signature, out var last) && now - last < RecountSeconds) return;
        _lastCounted[f.Signature] = now;
        var verdict = _ledger.Consider(f, DateTimeOffset.UtcNow);
        // Only New findings are filed; a Counted verdict is also kept off the console.
        if (verdict == QaVerdict.New) _toFile.Enqueue(f);
        if (verdict != QaVerdict.Counted) Console.WriteLine($"Bot QA: {verdict} [{f.Detector}] {f.Window}: {f.Message}");
    }

    void FileDue(Renderer renderer, GameClient c, double now)
    {
        byte[] png; int w, h;
        // One screenshot serves every finding queued this frame; when capture fails the findings
        // are still filed, with an empty image.
        try { (png, w, h) = ReportDialog.CapturePng(renderer); }
        catch (Exception e) { Console.Error.WriteLine($"Bot QA: screenshot failed: {e.Message}"); (png, w, h) = ([], 0, 0); }

        while (_toFile.TryDequeue(out var f))
        {
            // The description includes how often the ledger has seen this signature.
            var text = QaText.Describe(f, _ledger.SeenCount(f.Signature));
            var (sent, path) = FileReport(f, text, f.Category, png, w, h, c, _pacer, _reportsFolder);
            if (sent) SentToHost++;
            Filed++;
            _ledger.Note(DateTimeOffset.UtcNow, $"filed {QaText.ShortId(f.Signature)}: {(sent ? "sent to the host and " : "")}saved {Path.GetFileName(path)}");
        }
    }

    // The one delivery path for a finding the bot reports. It goes to the host while
    // connected and the pacer allows it, and is always kept locally as well.
    internal static (bool Sent, string Path) FileReport(QaFinding f, string description, string category,
        byte[] png, int w, int h, GameClient? c, QaHostPacer pacer, string reportsFolder)
    {
        // The log tail and hardware summary go both to the host and into the local file.
        var logTail = CrashReporting.LogTailSnapshot();
        var hardware = CrashReporting.HardwareSummary();
        var now = DateTimeOffset.UtcNow;
        var sent = false;
        // Sent only with a welcomed, connected client, never for a connection finding, and only
        // when the pacer allows it.
        if (c is not null && c.Welcome is not null && c.DisconnectReason is null
            && f.Detector != QaDetector.Connection && pacer.MaySend(now))
        {
            sent = c.SendBugReport(description, png, category, null, logTail, hardware);
            if (sent) pacer.Sent(now);
        }
        // The local copy is saved whether or not the send happened.
        return (sent, SaveLocal(reportsFolder, f, category, description, png, w, h, logTail, hardware, c, sent));
    }

    static string SaveLocal(string reportsFolder, QaFinding f, string category, string description,
        byte[] png, int w, int h, string logTail, string hardware, GameClient? c, bool sentToHost)
    {
        try
        {
            Directory.CreateDirectory(reportsFolder);
            // File stem: UTC time, detector name and the signature's short id, shared by the .png,
            // .replay and .json files.
            var stem = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}_{f.Detector}_{QaText.ShortId(f.Signature)}";
            if (png.Length > 0) File.WriteAllBytes(Path.Combine(reportsFolder, stem + ".png"), png);
            byte[] replay = [];
            try { replay = c?.Replay.Encode() ?? []; }
            catch (Exception) { }              // best effort; a recorder problem must not stop the report
            if (replay.Length > 0) File.WriteAllBytes(Path.Combine(reportsFolder, stem + ".replay"), replay);
            // The JSON record points to the screenshot and replay files by name, and adds the
            // client's sector and position when there is a client.
            var record = new
            {
                Recorded = DateTime.UtcNow, Sent = sentToHost, Category = category, Description = description,
                Detector = f.Detector.ToString(), f.Window, f.Situation, f.Message, f.Details, f.Signature, ShortId = QaText.ShortId(f.Signature),
                Position = c is null ? null : new { System = c.SectorName, c.Predicted.Position.X, c.Predicted.Position.Y },
                Screenshot = png.Length > 0 ? $"{stem}.png ({w}x{h})" : null,
                Replay = replay.Length > 0 ? stem + ".replay" : null,
                Hardware = hardware, LogTail = logTail,
            };
            var json = Path.Combine(reportsFolder, stem + ".json");
            File.WriteAllText(json, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
            return json;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Bot QA: could not save the report: {e.Message}");
            return "(not saved)";
        }
    }

    public void WriteSummary(double now)
    {
        // The summary lists each step id with its count, sorted by id.
        _lastSummary = now;
        _ledger.WriteSummary(DateTimeOffset.UtcNow,
            _coverage.OrderBy(k => k.Key).Select(k => $"{k.Key} x{k.Value}"));
    }

    // -------------------------------------------------------------------- text

    QaSituation Situation(GameClient c, BotDriver bot) => new(
        c.DockedBody is not null, c.SectorName ?? "", c.DockedBody?.Name ?? "",
        _step is not null ? "qa" : bot.Brain.Task.ToString(),
        _step is not null ? $"testing {_step.Window} ({_step.Id})" : bot.Brain.Status);

    /// <summary>
    /// Names the window under test, else the window the hands say is open, else the port screen or
    /// flight HUD.
    /// </summary>
    string Window(GameClient? c, QaHands? hands) => _step?.Window
        ?? hands?.OpenWindow()
        ?? (c?.DockedBody is not null ? "port screen" : "flight HUD");

    /// <summary>
    /// Any exception from the probe counts as false.
    /// </summary>
    static bool SafeCall(Func<bool> f) { try { return f(); } catch (Exception) { return false; } }

    /// <summary>
    /// Miner means no pass is running and the bot is under its own control.
    /// </summary>
    enum Phase
    {
        Miner,
        Flight,
        Docked,
    }
}
