using System.Globalization;
using System.Numerics;
using So.Assistant;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// Drives the game for the external agent through the files of an <see cref="AgentSession"/>.
/// One action at a time: each turn's action is started, watched frame by frame until it is
/// done (or an order is interrupted, overtaken by the agent's next answer or runs past its
/// horizon), and then answered with the current screen and, when it changed, a screenshot.
/// While no action runs, the answer file is refreshed at a slow pace.
/// </summary>
sealed partial class AgentRunner
{
    /// <summary>Seconds to let the last frame settle before the report (health bars ease).</summary>
    public const double SettleSeconds = 1.0;
    /// <summary>Safety horizon for a running order, seconds; orders normally end on their own (arrival).</summary>
    public const double OrderTurnCap = 240.0;
    /// <summary>Seconds between refreshes of the answer file during an order.</summary>
    public const double RefreshEvery = 5.0;
    /// <summary>Seconds between refreshes while the agent is silent.</summary>
    public const double SilentRefreshEvery = 15.0;
    /// <summary>Width a kept screenshot is scaled to, pixels (height keeps the aspect).</summary>
    public const int ShotWidth = 1280;
    /// <summary>Screenshots are only re-taken on such a turn when the screen changed, at most this often.</summary>
    public const int MinTurnsBetweenShots = 3;
    /// <summary>Default seconds without an answer before the bot backs up this session's commander.</summary>
    public const double DefaultTimeout = 300.0;

    readonly AgentSession session;
    readonly QaLedger ledger;
    readonly string reportsFolder;
    AgentAction running;
    double startedAt;
    double until;
    readonly double startAt;
    double zoomedTo;
    /// <summary>
    /// The minimum makes the first idle frame refresh at once.
    /// </summary>
    double lastRefresh = double.MinValue;
    GameClient client;
    enum JumpPhase : byte { None, ToClearPoint, Pressed }

    sealed class Order
    {
        public required AgentVerb Verb;
        public required string Name;
        public uint Id;
        public Vec2 At;
        public double Stop;
        public uint System;
        public JumpPhase Jump;
        public double PressedAt;
        public double StartedAt;
    }
    Order order;
    string eventKey = "";
    object receiptAtStart;
    long noticeAtStart;
    AgentResult orderResult;
    /// <summary>Ids of controls known to belong to the HUD (every one before a window opens).</summary>
    readonly HashSet<string> hudControls = new(StringComparer.Ordinal);
    Func<NoticeStack> notices;
    Func<string> window;
    readonly QaHostPacer pacer = new();

    /// <summary>The screen the last screenshot showed, as readout identity (place, window, control set).</summary>
    string lastShotKey = "\x0";
    bool shotWanted = true;
    /// <summary>
    /// Starts at the minimum so the very first changed screen may be captured without waiting three
    /// turns.
    /// </summary>
    int turnsSinceShot = MinTurnsBetweenShots;
    int shotNumber;
    int shotW, shotH;
    bool wasPaused;
    bool lockedOut;

    /// <summary>
    /// Digit runs, reduced before identity hashing: control ids carry the numbers that differ
    /// between one thing of a kind and the next (core:galaxy/system/53, core:galaxy/system/54;
    /// core:notices/0) while the screen they name has not moved on.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Digits =
        new(@"\d+", System.Text.RegularExpressions.RegexOptions.Compiled);

    public AgentRunner(string folder, string qaFolder, double timeoutSeconds, string persona, double now)
    {
        session = new AgentSession(folder, timeoutSeconds);
        ledger = new QaLedger(qaFolder);
        reportsFolder = Path.Combine(qaFolder, "reports");
        Persona = persona;
        startAt = now;
        session.Log("start", new { build = CrashReporting.Build, timeout = Math.Round(session.TimeoutSeconds), persona, folder });
        Console.WriteLine($"Bot agent: files in {folder} (timeout {session.TimeoutSeconds:0} s)");
    }

    /// <summary>True for the mode name the command line gives the agent, in any capitalisation.</summary>
    public static bool IsModeName(string arg) => string.Equals(arg, "agent", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="args"/> ask for the file-protocol agent mode.</summary>
    public static bool Wanted(string[] args)
    {
        // A mode flag with no value after it is ignored.
        for (var a = 0; a + 1 < args.Length; a++)
        {
            if ((args[a].Equals("--bot", StringComparison.OrdinalIgnoreCase)
                    || args[a].Equals("--bot-mode", StringComparison.OrdinalIgnoreCase))
                && IsModeName(args[a + 1]))
                return true;
        }
        return false;
    }

    /// <summary>Seconds without an answer before the bot backs up the agent, from <c>--agent-timeout</c>.</summary>
    public static double Timeout(string[] args)
    {
        var at = Array.FindIndex(args, a => a.Equals("--agent-timeout", StringComparison.OrdinalIgnoreCase));
        // Timeouts are never shorter than 10 s. For example "--agent-timeout 3" gives 10. A
        // missing value or one that does not parse gives the 300 s default.
        return at >= 0 && at + 1 < args.Length && double.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? Math.Max(10.0, v)
            : DefaultTimeout;
    }

    public AgentSession Session => session;
    public string Persona { get; }

    /// <summary>The verb currently running, for logs; null when idle.</summary>
    public string Running => running?.Short;

    /// <summary>
    /// Whether the held-controls escape is worth showing: not while the scripted bot holds the
    /// ship, always under the agent.
    /// </summary>
    public static bool OffersEscape(bool botWanted, bool agentWanted) => !botWanted || agentWanted;

    /// <summary>HUD line for the readout.</summary>
    public string Status(BotDriver bot)
    {
        if (!bot.Active)
            return Loc.T("Bot agent: paused");
        if (lockedOut)
            return Loc.F("Bot agent: another game has the agent folder, the bot plays ({0})", StripBot(bot.Brain.Status));
        if (session.Silent)
            return Loc.F("Bot agent: the agent is silent, the bot plays ({0})", StripBot(bot.Brain.Status));
        if (running is { } r)
            return Loc.F("Bot agent: turn {0}, {1}", r.Turn, r.VerbName);
        if (order is { } o)
            return Loc.F("Bot agent: {0} {1}, waiting for the agent",
                         o.Verb == AgentVerb.Jump ? Loc.T("jumping to")
                       : o.Verb == AgentVerb.Mine ? Loc.T("mining")
                       : Loc.T("flying to"), o.Name);
        return session.PublishedThisRun
            ? Loc.F("Bot agent: waiting for the agent (turn {0})", session.Turn)
            : Loc.T("Bot agent: starting");
    }

    // The interface brain announces its own HUD line; the agent owns the controls, so the seam shows its status.
    static string StripBot(string s) => s.StartsWith("Bot: ", StringComparison.Ordinal) ? s.Substring(5) : s;

    /// <summary>One frame: take the turn's action when there is one, else refresh the file.</summary>
    public void Frame(UiContext ui, Renderer renderer, GameClient c, BotDriver bot, double now, AgentHands hands)
    {
        Follow(c, bot, hands);

        // Follow runs before the owner check, so a reconnect is noticed even while another game
        // holds the folder.
        if (!session.Owner)
        {
            // Another game reads this folder: it is its pilot's, and this session's actions
            // would step on them. Say so once, let the bot have the controls back, and stay
            // off the folder until the owner lets it go.
            if (!lockedOut)
            {
                lockedOut = true;
                Console.WriteLine("Bot agent: another game has the agent folder; this one's bot plays");
            }
            if (bot.Held)
            {
                CancelOrder(bot);
                bot.Release();
            }
            return;
        }
        if (lockedOut)
        {
            lockedOut = false;
            session.Log("owner", new { turn = session.Turn, note = "the other game let the folder go: this one has it" });
        }

        var inGame = BotDriver.InGame(c);
        var paused = !bot.Active;
        // This runs only on the frame where the pause starts. Later paused frames leave things as
        // they are.
        if (paused && !wasPaused)
        {
            // The pilot took the ship back: drop any order still standing so the ship does not
            // resume it when F12 hands the controls back, and let the held keys go.
            CancelOrder(bot);
            AgentInput.Clear();
        }
        wasPaused = paused;

        // Hold the ship the moment there is one to hold (and go away the moment there is not),
        // for the whole session. While the agent is silent the bot flies instead.
        if (!paused && hands.OpenWindow() is null)
        {
            // With no window open, every control on screen belongs to the HUD.
            foreach (var c2 in ui.Controls)
                hudControls.Add(c2.Id);
        }
        if (inGame && !paused)
        {
            if (!session.Silent && !bot.Held)
            {
                bot.Hold(c, hands.AutoMine, hands.Assist);
            }
            else if (session.Silent && bot.Held)
            {
                CancelOrder(bot);
                bot.Release();
                Console.WriteLine("Bot agent: the agent is silent; the bot plays");
            }
        }

        // Track runs before Done so an order that ends this frame has already stored its
        // orderResult, and the running action can report it in the same frame.
        if (order is not null && c is not null)
            Track(c, bot, now, hands);

        // While an action runs, nothing new is polled. The next action is read only after this one
        // has been answered.
        if (running is { } action)
        {
            if (Done(action, c, bot, now, out var result))
            {
                running = null;
                session.Finished(action, result);
                Publish(ui, renderer, c, bot, now, hands, result);
            }
            return;
        }

        // A relaunched session first answers the turn already on disk (its action already ran) and
        // only then watches for a new one; before the client is in the game there is nothing
        // (startup must not be able to stall on the agent).
        if (!session.PublishedThisRun)
        {
            // Twenty seconds after start the answer goes out even when the client never reaches
            // the game, so a failed connect cannot leave the agent waiting forever.
            if (inGame || now - startAt > 20)
                Publish(ui, renderer, c, bot, now, hands, session.ResumeResult());
            return;
        }

        // Poll before firing the timeout: writing the read-back answer refreshes the file time,
        // and an answer handed in during unanswered time is taken, not backed up over.
        switch (session.Poll(now))
        {
            case AgentPoll.Action:
                Start(session.Accepted, ui, renderer, c, bot, now, hands);
                return;
            case AgentPoll.Stale:
            case AgentPoll.Refused:
                // An action out of the valid set: answer at once with why.
                var look = Look(ui, c, bot, hands);
                // Storing the summary and refresh time here keeps the slow refresh below from
                // writing the same screen again right away.
                lastSummary = ReadoutKey(look);
                lastRefresh = now;
                session.Rewrite(look, AgentResult.Refused(session.RefusedAction, session.RefusalText ?? "refused"),
                                Shot(renderer, look, false), now);
                return;
        }
        if (session.CheckTimeout(now))
            Console.WriteLine($"Bot agent: no answer to turn {session.Turn} in {session.TimeoutSeconds:0} s; the bot plays meanwhile");

        var every = session.Silent ? SilentRefreshEvery : RefreshEvery;
        if (now - lastRefresh >= every)
        {
            lastRefresh = now;
            var state = Look(ui, c, bot, hands);
            var key = ReadoutKey(state);
            // While the agent is silent, the file is rewritten on every slow refresh even when
            // nothing changed.
            if (key != lastSummary || state.ScreenKey != lastShotKey || session.Silent)
            {
                lastSummary = key;
                session.Refresh(state, Shot(renderer, state, false));
            }
        }
    }

    /// <summary>
    /// Follows the connection behind this session: the first one is simply taken; a later one
    /// (a reconnect) ends any standing order and holds the ship afresh on the new link.
    /// </summary>
    void Follow(GameClient c, BotDriver bot, AgentHands hands)
    {
        // The connection is matched by reference, so only a new client object counts as a
        // reconnect.
        if (c is null || ReferenceEquals(c, client)) return;
        var reconnect = client is not null;
        client = c;
        if (!reconnect) return;
        // The old connection's instructions belong to the old connection's host: cancel any
        // standing order (its result becomes the next answer) and let the brain start fresh on
        // the new link.
        if (order is { } o)
            EndOrder(bot, AgentResult.Refused(AgentActions.Name(o.Verb) + " " + o.Name,
                                              "the connection was made again (a reconnect): give the order again"));
        // Release before Hold so the brain binds to the new client rather than keeping the old
        // one.
        if (bot.Held) { bot.Release(); bot.Hold(c, hands.AutoMine, hands.Assist); }
        // The baseline is taken again on the new link, so its different system or dock does not
        // read as an interruption of the next action.
        eventKey = EventKey(c, bot, null);
        session.Log("reconnect", new { turn = session.Turn, note = "a new connection: the bridge follows it" });
    }

    internal static string ReadoutKey(AgentState s) => s.Summary + "|" + s.Control + "|" + string.Join(";", s.Cargo);

    /// <summary>Last readout summary dedupe (quiet turns skip it and ride the old screenshot).</summary>
    string lastSummary = "";

    /// <summary>Answers the turn with the current screen and a screenshot (subject to the keeping rule).</summary>
    void Publish(UiContext ui, Renderer renderer, GameClient c, BotDriver bot, double now, AgentHands hands, AgentResult result)
    {
        var state = Look(ui, c, bot, hands);
        lastSummary = ReadoutKey(state);
        lastRefresh = now;
        // The count goes up once per answered turn, not per refresh, so MinTurnsBetweenShots
        // counts turns.
        turnsSinceShot++;
        var shot = Shot(renderer, state, shotWanted);
        // A requested shot is good for one answer only. Later turns fall back to the change rule.
        shotWanted = false;
        session.Publish(state, result, shot, now);
    }

    /// <summary>
    /// Begins an action. Control-setting actions run to the end of this frame and report now;
    /// window actions stretch the answer across frames (the readout shows them after the next
    /// frame opens them).
    /// </summary>
    void Start(AgentAction a, UiContext ui, Renderer renderer, GameClient c, BotDriver bot, double now, AgentHands hands)
    {
        if (a.WantShot) shotWanted = true;
        AgentResult stall = null;
        // Any failure in starting an action, other than running out of memory, becomes a refusal
        // sent to the agent, so one bad action does not stop the session.
        try { stall = Begin(a, ui, renderer, c, bot, now, hands); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            stall = AgentResult.Refused(a.Short, $"the client could not do that ({e.GetType().Name}: {e.Message})");
            Console.Error.WriteLine($"Bot agent: {a.Short} failed: {e}");
        }
        if (stall is not null)
        {
            session.Finished(a, stall);
            Publish(ui, renderer, c, bot, now, hands, stall);
            return;
        }
        running = a;
        startedAt = now;
        receiptAtStart = c?.LastReceipt;
        // Notices whose id is higher than this one arrived during the action. Outcome shows up to
        // three of them. With no history the baseline is 0.
        noticeAtStart = hands.Notices().History.Count > 0 ? hands.Notices().History.Max(n => n.Id) : 0;
        // The event key baseline for Interrupted is taken when the action starts, so only changes
        // after the start count.
        eventKey = EventKey(c, bot, hands);
    }

    /// <summary>Files the agent's report the way the QA explorer files a finding: counted once in the
    /// ledger, sent to the host while connected and the pacer allows it, always kept in the reports
    /// folder. Null once filed; the answer goes out on the next frame.</summary>
    AgentResult Report(AgentAction a, Renderer renderer, GameClient c, BotDriver bot, AgentHands hands)
    {
        var situation = c is not null
            ? new QaSituation(c.DockedBody is not null, c.SectorName ?? "", c.DockedBody?.Name ?? "",
                bot.Brain.Task.ToString(), bot.Brain.Status)
            : QaSituation.Unknown;
        var f = AgentReportText.Finding(a, hands.OpenWindow() ?? (c?.DockedBody is not null ? "port screen" : "flight HUD"), situation);
        // Anything other than a new finding is answered at once without capture or filing, so
        // repeats cost nothing.
        if (ledger.Consider(f, DateTimeOffset.UtcNow) != QaVerdict.New)
            return AgentResult.Done(a.Short, "already reported: " + QaText.ShortId(f.Signature));
        byte[] png; int w, h;
        try { (png, w, h) = ReportDialog.CapturePng(renderer); }
        catch (Exception e) { Console.Error.WriteLine($"Bot agent: screenshot failed: {e.Message}"); (png, w, h) = ([], 0, 0); }
        var (sent, path) = QaRunner.FileReport(f, AgentReportText.Describe(a, f, Persona), AgentReportText.Category(a.Category),
            png, w, h, c, pacer, reportsFolder);
        ledger.Note(DateTimeOffset.UtcNow, $"agent filed {QaText.ShortId(f.Signature)}: {(sent ? "sent to the host and " : "")}saved {Path.GetFileName(path)}");
        // With until at 0, Done sees the report as finished on the next frame.
        until = 0;
        return null;
    }

    /// <summary>Performs an action's first step; null once it runs to the end of this frame.</summary>
    AgentResult Begin(AgentAction a, UiContext ui, Renderer renderer, GameClient c, BotDriver bot, double now, AgentHands hands)
    {
        var inGame = BotDriver.InGame(c);
        var orderAction = a.Verb is AgentVerb.FlyTo or AgentVerb.Dock or AgentVerb.Undock or AgentVerb.Jump or AgentVerb.Mine;
        // While the pilot holds the controls, only actions that leave the ship alone are let
        // through.
        if (!bot.Active && a.Verb is not (AgentVerb.Wait or AgentVerb.Screenshot or AgentVerb.Report or AgentVerb.Note))
            return AgentResult.Refused(a.Short, "the pilot has the controls (F12 hands them back to the bot)");

        if (orderAction && !inGame)
            return AgentResult.Refused(a.Short, "not in space yet (connecting, or on the start screen)");
        if (orderAction && c.InPod)
            return AgentResult.Refused(a.Short, "your ship was lost: " + string.Join("; ", c.PodLines()));
        // An order needs the brain holding the ship, even if it was released earlier, for example
        // while the agent was silent.
        if (orderAction && !bot.Held)
            bot.Hold(c, hands.AutoMine, hands.Assist);

        switch (a.Verb)
        {
            case AgentVerb.Note:
                // Not a game action: the note rides the transcript and the answer goes out on
                // the next frame, without anything else starting.
                session.Log("note", new { turn = a.Turn, note = a.Text });
                // Done ends a note on the next frame, since now is already reached.
                until = now;
                return null;
            case AgentVerb.Screenshot:
                shotWanted = true;
                until = now + 0.2; // let the frame draw before the capture
                return null;
            case AgentVerb.Wait:
                until = now + a.Seconds;
                return null;
            case AgentVerb.Report:
                return Report(a, renderer, c, bot, hands);
            case AgentVerb.Click:
                return Click(a, ui, renderer, now, hands);
            case AgentVerb.PressKey:
            case AgentVerb.HoldKey:
                {
                    var refused = PressKey(a, hands.Keys, now);
                    if (refused is not null) return refused;
                    until = now + KeySeconds(a) + 1.0; // the press plus its echo frame the next read
                    return null;
                }
            case AgentVerb.TypeText:
                AgentInput.Type(a.Text);
                until = now + 0.5; // a beat for the line and its echo before the readout re-reads
                return null;
            case AgentVerb.Zoom:
                // A text zoom names a preset. With no text, the seconds field carries the amount.
                zoomedTo = hands.Zoom(a.Text, string.IsNullOrEmpty(a.Text) ? a.Seconds : null);
                until = now + 1.0;
                return null;
            case AgentVerb.OpenPanel:
                var failed = hands.OpenPanel(a.Panel, c, now);
                if (failed is not null) return AgentResult.Refused(a.Short, failed);
                until = now + 1.0; // one frame to open the panel before the readout lists its controls
                return null;
            case AgentVerb.FlyTo:
                {
                    if (Find(c, bot, a.Target, portsOnly: false) is not { } place)
                        return AgentResult.Refused(a.Short, "no place called \"" + a.Target + "\" here (where.near lists bodies and belts; or give \"x,y\" in metres)");
                    if (c.DockedBody is not null)
                        return AgentResult.Refused(a.Short, "docked: undock first");
                    SetOrder(bot, new Order { Verb = a.Verb, Name = place.Name, Id = place.Id, At = place.At, Stop = place.Stop, StartedAt = now },
                        new BotOrder(BotOrderKind.TravelTo, place.Id, place.At, place.Stop));
                    return null;
                }
            case AgentVerb.Dock:
                {
                    if (c.DockedBody is { } current)
                        return AgentResult.Refused(a.Short, "already docked at " + ClientText.Name(current.Name) + " (undock first)");
                    var port = a.Target.Length > 0
                        ? Find(c, bot, a.Target, portsOnly: true)
                        // No name: the nearest port.
                        : bot.LastView?.Ports.OrderBy(x => (x.At - c.Predicted.Position).Length - x.Radius)
                              .Select(x => (Place?)new Place(x.Id, x.Name, x.At, x.Radius * 0.5)).FirstOrDefault();
                    if (port is not Place p)
                        return AgentResult.Refused(a.Short, a.Target.Length > 0
                            ? "no port called \"" + a.Target + "\" here (where.near marks the ones you can dock at)"
                            : "no port in this system");
                    SetOrder(bot, new Order { Verb = a.Verb, Name = p.Name, Id = p.Id, At = p.At, Stop = p.Stop, StartedAt = now },
                        new BotOrder(BotOrderKind.Dock, p.Id, p.At, p.Stop));
                    return null;
                }
            case AgentVerb.Undock:
                if (c.DockedBody is not { } where)
                    return AgentResult.Refused(a.Short, "not docked");
                SetOrder(bot, new Order { Verb = a.Verb, Name = ClientText.Name(where.Name), StartedAt = now },
                    new BotOrder(BotOrderKind.Launch, 0, default, 0));
                return null;
            case AgentVerb.Mine:
                {
                    if (c.DockedBody is not null)
                        return AgentResult.Refused(a.Short, "docked: undock and fly to a belt first");
                    var view = bot.LastView;
                    if (view is not null && !view.RockInReach)
                        return AgentResult.Refused(a.Short, "no rock in reach: fly_to a belt first (where.near lists them)");
                    SetOrder(bot, new Order { Verb = a.Verb, Name = Loc.T("the field"), StartedAt = now },
                        new BotOrder(BotOrderKind.Mine, 0, default, 0));
                    return null;
                }
            case AgentVerb.Jump:
                {
                    var host = c;
                    if (FindSystem(host, a.Target) is not { } target)
                        return AgentResult.Refused(a.Short, "\"" + a.Target + "\" is not a system on your charts (where.jumps lists the known neighbours)");
                    if (target == host.SystemId)
                        return AgentResult.Refused(a.Short, "you are already there");
                    if (host.DockedBody is not null)
                        return AgentResult.Refused(a.Short, Loc.T("Launch before jumping."));
                    hands.PlanRoute(target, host);
                    if (host.Route.Count == 0)
                        return AgentResult.Refused(a.Short, "no known route to " + a.Target);
                    var o = new Order { Verb = a.Verb, Name = SystemName(host, target), System = target, StartedAt = now, Jump = JumpPhase.ToClearPoint };
                    if (!ClearPoint(host, o))
                        return AgentResult.Refused(a.Short, "cannot find the jump point toward the next system");
                    // A jump starts as a plain flight to the arrival point toward the route's
                    // first system. TrackJump presses the key once the ship is there.
                    SetOrder(bot, o, new BotOrder(BotOrderKind.TravelTo, o.Id, o.At, o.Stop));
                    return null;
                }
            default:
                return AgentResult.Refused(a.Short, "not handled");
        }
    }

    /// <summary>How long a key action holds: a scroll its seconds, any other press its hold.</summary>
    internal static double KeySeconds(AgentAction a) => a.Verb != AgentVerb.HoldKey ? a.Hold : a.Seconds;

    /// <summary>
    /// Presses one key or scroll step: resolves the name and refuses the few keys that are not for
    /// the agent (the bot toggle, the staff tools, opening the bug report). Null once the press is in.
    /// </summary>
    internal static AgentResult PressKey(AgentAction a, KeyBindings keys, double now)
    {
        if (AgentInput.Resolve(a.Key, keys) is not { } key)
            return AgentResult.Refused(a.Short, "unknown key \"" + a.Key + "\" (a key name such as m, esc, enter, f1, up, or a game action such as GalaxyMap, Thrust, TurnLeft)");
        if (key.Item1 == 69 // F12, the bot toggle
            || keys.Is(GameAction.BugReport, key.Item1) // the agent is not the user: no bug reports
            || keys.Is(GameAction.Admin, key.Item1)) // staff panels
            return AgentResult.Refused(a.Short, "that key is not for the agent (the bot toggle, staff tools or the bug report: use the report verb)");
        AgentInput.Press(key.Item1, KeySeconds(a), now, key.Item2);
        return null;
    }

    /// <summary>Left click on a control (by id, exact then ignoring case) or at a point on the screenshot.</summary>
    AgentResult Click(AgentAction a, UiContext ui, Renderer renderer, double now, AgentHands hands)
    {
        float x, y;
        // An exact id match is tried before a case-blind one. Controls with no width are hidden
        // and never matched.
        var matches = ui.Controls.Where(c => c.Rect.W > 0 && c.Id == a.Id).Cast<UiControl?>().FirstOrDefault()
            ?? ui.Controls.Where(c => c.Rect.W > 0 && c.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase)).Cast<UiControl?>().FirstOrDefault();
        UiControl control;
        if (a.Id.Length > 0)
        {
            if (matches is not { } c)
                return AgentResult.Refused(a.Short, "no control \"" + a.Id + "\" on screen now (the readout's controls list what is clickable)");
            control = c;
            if (AgentRules.IsForbiddenClick(control.Id))
                return AgentResult.Refused(a.Short, "that control is not for the agent (store, account, quit, staff or key bindings)");
            x = control.Rect.X + control.Rect.W / 2f;
            y = control.Rect.Y + control.Rect.H / 2f;
        }
        else
        {
            // The screenshot may be scaled below the render buffer: back to window pixels first,
            // then window to logical points (the unit the mouse delivers and the UI lays out in).
            var download = shotW > 0 ? (float)renderer.Width / shotW : 1f;
            x = a.X.Value * download;
            y = a.Y.Value * download;
            if (x >= renderer.Width || y >= renderer.Height)
                return AgentResult.Refused(a.Short, "that point is outside the screen");
            // The last control containing the point is the topmost one, since it was drawn last.
            // With no control there, the default has a null id and the click goes ahead.
            var topmost = ui.Controls.LastOrDefault(c => c.Rect.Contains(new System.Numerics.Vector2(x, y)));
            if (topmost.Id is { } id && AgentRules.IsForbiddenClick(id))
                return AgentResult.Refused(a.Short, "that control is not for the agent (store, account, quit, staff or key bindings)");
        }
        // Window pixels become logical points here. At 2 pixels per point, (1280, 720) clicks at
        // (640, 360). The 0.01 floor keeps a zero or missing scale from dividing by zero.
        var ppp = MathF.Max(0.01f, hands.PixelsPerPoint());
        AgentInput.Click(x / ppp, y / ppp);
        until = now + 1.0; // one frame to react before the report
        return null;
    }

    /// <summary>True when the running action has concluded; fills the result for it.</summary>
    bool Done(AgentAction a, GameClient c, BotDriver bot, double now, out AgentResult result)
    {
        result = AgentResult.Done(a.Short, "ok");
        var elapsed = now - startedAt;

        switch (a.Verb)
        {
            case AgentVerb.OpenPanel:
            case AgentVerb.Click:
            case AgentVerb.PressKey:
            case AgentVerb.TypeText:
            case AgentVerb.HoldKey:
                // A held key or scroll still pressing at the end of the turn finishes first, so
                // the next turn opens on a settled screen.
                if (AgentInput.HoldingKeys || now < until) return false;
                result = AgentResult.Done(a.Short, Outcome(c, a));
                return true;
            case AgentVerb.Zoom:
                if (now < until) return false;
                result = AgentResult.Done(a.Short, "the view is " + zoomedTo.ToString("0", CultureInfo.InvariantCulture) + " m across");
                return true;
            case AgentVerb.Screenshot:
            case AgentVerb.Report:
            case AgentVerb.Note:
                return now >= until;
            case AgentVerb.Wait:
                if (now >= until)
                {
                    result = AgentResult.Done(a.Short, Outcome(c, a));
                    return true;
                }
                // A wait ends early when something changed and the client noticed: a hit,
                // an arriving hostile, death; the report carries it.
                if (elapsed > 1)
                {
                    var interrupted = Interrupted(c, bot);
                    if (interrupted is not null)
                    {
                        result = AgentResult.Done(a.Short, "interrupted early: " + interrupted);
                        return true;
                    }
                }
                // An answer already waiting ends the wait too.
                if (elapsed > 1 && session.AnswerWaiting)
                {
                    result = AgentResult.Done(a.Short, "ended early: your next answer came");
                    return true;
                }
                return false;
        }

        // Orders (and Launch): until the order is over or something demands the agent back.
        if (order is null)
        {
            result = orderResult ?? AgentResult.Done(a.Short, "ok");
            orderResult = null;
            return true;
        }
        if (elapsed > 1)
        {
            var interrupted = Interrupted(c, bot);
            if (interrupted is not null)
            {
                result = AgentResult.Done(a.Short, "still under way (" + OrderLine(c) + "); interrupted: " + interrupted);
                return true;
            }
        }
        if (elapsed > 1 && session.AnswerWaiting)
        {
            result = AgentResult.Done(a.Short, "still under way (" + OrderLine(c) + "); your next answer came");
            return true;
        }
        // Only the turn ends at the cap. The order stays standing, and the ship keeps flying into
        // the next turn.
        if (elapsed > OrderTurnCap)
        {
            result = AgentResult.Done(a.Short, $"still under way after {OrderTurnCap:0} s ({OrderLine(c)}); the order continues");
            return true;
        }
        return false;
    }

    /// <summary>What a finished control-setting action came to, for the agent's report.</summary>
    string Outcome(GameClient c, AgentAction a)
    {
        var events = new List<string>();
        // The receipt counts only if it is a different object from the one seen at the start and
        // was not accepted.
        if (c?.LastReceipt is { } r && !ReferenceEquals(r, receiptAtStart) && !r.Accepted)
            events.Add($"the host refused: {r.Reason}");
        var fresh = (notices?.Invoke().History ?? []).Where(n => n.Id > noticeAtStart).Select(n => n.Text).Take(3).ToList();
        if (fresh.Count > 0)
            events.Add("notice: " + string.Join(" / ", fresh));
        if (window?.Invoke() is { } win)
            events.Add("open: " + win);
        else if (a.Verb == AgentVerb.OpenPanel)
            events.Add("nothing opened");
        return events.Count > 0 ? "ok; " + string.Join("; ", events) : "ok";
    }

    /// <summary>A description of a fresh interruption, or null when none is pending.</summary>
    string Interrupted(GameClient c, BotDriver bot)
    {
        var key = EventKey(c, bot, null);
        if (key == eventKey) return null;
        var before = eventKey;
        eventKey = key;
        // A new pod: the loss is reported first.
        if (c is not null && key.Split('|').ElementAtOrDefault(3) != before.Split('|').ElementAtOrDefault(3))
        {
            var lines = c.PodLines();
            if (lines is not null && lines.Count > 0)
                return string.Join("; ", lines);
        }
        // The threat is reported only when the previous key was not already "T". A fight that is
        // still going does not interrupt every later wait or order.
        if (bot.LastView is { } v && (v.HostileNear || v.UnderAttack) && !before.StartsWith("T", StringComparison.Ordinal))
        {
            // Damage with no hostile near, inside a star's warning rings, is the star's heat.
            if (v.UnderAttack && !v.HostileNear && c is not null
                && StarBody.Worst(c.Stars, c.Predicted.Position).Item1 >= HeatZone.Glare)
                return "the star's heat is burning your ship: fly away from the star";
            return v.UnderAttack ? "you are under attack" : "a hostile ship is closing in";
        }
        if (c?.DockedBody is { } dock)
            return "docked at " + ClientText.Name(dock.Name);
        // Field 1 is the system id, so a change here means the ship is now in another system.
        if (key.Split('|')[1] != before.Split('|').ElementAtOrDefault(1))
            return "now in " + c?.SectorName;
        return null;
    }

    /// <summary>What an event key records about the session's current situation.</summary>
    static string EventKey(GameClient c, BotDriver bot, AgentHands hands)
        => $"{(bot.LastView is { } v && (v.HostileNear || v.UnderAttack) ? "T" : "-")}|{c?.SystemId}|{c?.DockedBody?.Id ?? 0}|{c?.PodNotices ?? 0}";

    readonly record struct Place(uint Id, string Name, Vec2 At, double Stop);

    static Place? Find(GameClient c, BotDriver bot, string target, bool portsOnly)
    {
        var t = target.Trim();
        // X,Y in metres is the address of a place the view has none for.
        var p = t.Split(',');
        // "x,y" in metres is read with invariant culture, for example "1500,-200", and stops 100 m
        // away. Ports-only lookups never take coordinates.
        if (!portsOnly && p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return new Place(0, string.Create(CultureInfo.InvariantCulture, $"{x:0},{y:0}"), new Vec2(x, y), 100);

        var view = bot.LastView;
        // No tick yet (the first frame after start): compute the same list the brain uses.
        var ports = view?.Ports ?? c.Bodies.Where(b => !b.NoDock).Select(b => new BotPlace(b.Id, ClientText.Name(b.Name), b.Position, b.Radius)).ToList();
        var all = new List<Place>();
        foreach (var port in ports)
            all.Add(new Place(port.Id, port.Name, port.At, portsOnly ? port.Radius * 0.5 : port.Radius + 300));
        if (!portsOnly)
        {
            foreach (var b in c.Bodies.Where(x => x.NoDock))
                all.Add(new Place(b.Id, ClientText.Name(b.Name), b.Position, b.Radius + 300));
            foreach (var belt in view?.Belts ?? [])
                all.Add(new Place(0, belt.Name, belt.At, BeltStop(belt))); // 0 = not a body: no dock
            // Escape objectives (bar wrecks): flown to like bodies, not docked with.
            if (c.Escape is { Running: true } es)
                foreach (var o in es.Objects.Where(x => x.Kind != EscapeThingCode.Wreck))
                    all.Add(new Place(0, o.Label, new Vec2(o.X, o.Y), 60));
        }
        // The exact name first (ignoring case), then the first name that contains it.
        return all.Where(x => x.Name.Equals(t, StringComparison.OrdinalIgnoreCase)).Cast<Place?>().FirstOrDefault()
            ?? all.Where(x => x.Name.Contains(t, StringComparison.OrdinalIgnoreCase)).Cast<Place?>().FirstOrDefault();
    }

    /// <summary>An asteroid belt's fly-to stop: half its radius, never closer than 200 m.</summary>
    internal static double BeltStop(BotPlace belt) => Math.Max(200, belt.Radius * 0.5);

    static uint? FindSystem(GameClient c, string target)
    {
        var text = target.Trim();
        uint? partial = null;
        // The current system is searched too. An exact match returns at once, and otherwise the
        // first partial match found is kept.
        foreach (var id in c.Known.Append(c.SystemId))
        {
            if (!c.Galaxy.Exists(id)) continue;
            if (c.PlaceIs(id, text)) return id;
            if (partial is null && c.PlaceMatches(id, text)) partial = id;
        }
        return partial;
    }

    static string SystemName(GameClient c, uint id) => c.Galaxy.Exists(id) ? c.PlaceName(id) : $"system {id}";

    /// <summary>The current screen as the agent reads it.</summary>
    AgentState Look(UiContext ui, GameClient c, BotDriver bot, AgentHands hands)
    {
        notices = hands.Notices;
        window = hands.OpenWindow;
        var open = hands.OpenWindow();
        var control = !bot.Active
            ? "paused by the pilot (actions refused until F12)"
            : !BotDriver.InGame(c)
                ? (c?.DisconnectReason is { } reason ? "disconnected: " + reason : "not in game yet (connecting)")
                : session.Silent ? "scripted brain (the agent was silent; answer the turn to take the ship back)" : "agent";
        // The four most recent notices, newest first. A toast on screen goes ahead of them.
        var noticeLines = hands.Notices().History.OrderByDescending(n => n.LastAt).Take(4).Select(n => n.Text).ToList();
        if (hands.Toast() is { } toast)
            noticeLines.Insert(0, toast);
        var controls = Controls(ui, open is not null);
        if (!BotDriver.InGame(c) || c is null)
            return new AgentState
            {
                Control = control,
                Panel = open,
                Controls = controls,
                Notices = noticeLines,
                Pod = c?.PodLines() ?? [],
                ScreenKey = ScreenIdentity(ui, "offline", open),
            };

        var at = c.Predicted.Position;
        var near = new List<AgentNear>();
        foreach (var body in c.Bodies)
            near.Add(new AgentNear(ClientText.Name(body.Name), body.Kind.ToString().ToLowerInvariant(),
                Math.Max(0, (body.Position - at).Length - body.Radius) / 1000, !body.NoDock));
        foreach (var belt in bot.LastView?.Belts ?? [])
            near.Add(new AgentNear(belt.Name, "belt", Math.Max(0, (belt.At - at).Length - belt.Radius) / 1000, false));
        if (c.Escape is { Running: true } escapeRun)
            foreach (var thing in escapeRun.Objects.Where(o => o.Kind != EscapeThingCode.Wreck))
                near.Add(new AgentNear(thing.Label, thing.Kind == EscapeThingCode.Ship ? "escape ship" : "escape marker",
                    (new Vec2(thing.X, thing.Y) - at).Length / 1000, false));

        var defenses = c.OwnDefenses;
        var stats = c.OwnFit.Defenses;

        var cargo = new List<string>();
        if (c.DockedHold() is { } hold)
        {
            foreach (var (item, amount) in hold)
                cargo.Add(item.StartsWith("core:module/", StringComparison.Ordinal)
                    ? string.Create(CultureInfo.InvariantCulture, $"{item} x{amount:0}")
                    : string.Create(CultureInfo.InvariantCulture, $"{item} {amount:0.#} t"));
        }
        else
        {
            foreach (var ore in Enum.GetValues<OreType>())
                if (c.OwnOre[ore] > 1e-6)
                    cargo.Add(string.Create(CultureInfo.InvariantCulture, $"{ore} ore {c.OwnOre[ore]:0.#} t"));
        }

        var threats = new List<string>();
        foreach (var remote in c.Remotes)
        {
            // Only live, undocked ships that have this ship locked count as threats.
            if ((remote.Combat.Flags & (ShipFlags.Destroyed | ShipFlags.Docked)) != 0 || !TargetLocks.Locks(c, remote))
                continue;
            var km = (remote.Present.Position - at).Length / 1000;
            // Only ships closer than 8 km are listed.
            if (km < 8)
                threats.Add(string.Create(CultureInfo.InvariantCulture, $"{c.PilotNameOf(remote.Id) ?? "a ship"} has you targeted, {km:0.0} km"));
        }
        if (bot.LastView is { UnderAttack: true })
            threats.Insert(0, "you are taking damage");
        // Inserted last at the front, so a disabled ship is the first threat line, ahead of
        // damage.
        if (c.OwnHelpless)
            threats.Insert(0, "your ship is disabled");

        var missions = new List<string>();
        if (c.Objective is { } objective)
            missions.Add(objective);
        if (c.Escape is { Running: true } escape)
            missions.Add(escape.Card
                ? "story card on screen: click escape.continue (or escape.skip)"
                : EscapePanel.ProgressLine(escape, null) is { Length: > 0 } progress
                    ? "escape: " + progress
                    : "escape: " + EscapeLines.Current.Goal(escape.Scenario, escape.StepId));

        var jumps = c.Galaxy.Neighbours(c.SystemId).Where(c.Known.Contains).Select(id => SystemName(c, id)).Take(8).ToList();
        var docked = c.DockedBody is { } dock ? ClientText.Name(dock.Name) : null;
        var hull = c.OwnFit.Hull.Name;
        if (c.FlownMarks is { Name.Length: > 0 } marks)
            hull = marks.Name + " (" + hull + ")";

        var state = new AgentState
        {
            Control = control,
            System = c.SectorName ?? "",
            Docked = docked,
            Near = near.OrderBy(n => n.Km).Take(6).ToList(),
            Hull = hull,
            HullPct = stats.ArmourMax + stats.HullMax > 0
                ? (int)Math.Round(100 * (defenses.Armour + defenses.Hull) / (stats.ArmourMax + stats.HullMax))
                : 100,
            ShieldPct = stats.ShieldMax > 0 ? (int)Math.Round(100 * defenses.Shield / stats.ShieldMax) : 0,
            CargoUsed = c.Predicted.CargoMass,
            CargoCapacity = c.Hull.CargoCapacity,
            Cargo = cargo,
            Credits = c.Credits,
            Fuel = c.Fuel is { } fuel
                ? string.Create(CultureInfo.InvariantCulture, $"{fuel.Fuel:0.#}/{fuel.Capacity:0.#} u, {c.FuelJumps} jumps")
                : "",
            Speed = c.Predicted.Speed,
            Order = OrderLine(c),
            Panel = open,
            Controls = controls,
            Missions = missions,
            Notices = noticeLines,
            Chat = c.ChatHistory.TakeLast(3).Select(l => l.Sender.Length > 0 ? l.Sender + ": " + l.Text : l.Text).ToList(),
            Threats = threats,
            Pod = c.PodLines(),
            Jumps = jumps,
        };
        // The place is the system and the dock (0 in space), so undocking counts as a new screen
        // even with the same controls.
        state = state with { ScreenKey = ScreenIdentity(ui, $"{c.SystemId}|{c.DockedBody?.Id ?? 0}", open) };
        return state;
    }

    /// <summary>Identity of the screen: the place, the open window and the set of controls on it.</summary>
    internal static string ScreenIdentity(UiContext ui, string place, string window)
        => Identity(place, window, ui.Controls.Select(k => k.Id));

    /// <summary>Hashes the control ids (digit runs reduced, distinct, sorted) behind the place and window.</summary>
    internal static string Identity(string place, string window, IEnumerable<string> controlIds)
    {
        // Each id has its digit runs turned into "#" before hashing, so core:galaxy/system/53 and
        // core:galaxy/system/54 count as the same control. Ids are then de-duplicated and sorted,
        // so the hash depends only on the set of controls, not their draw order. The 10 after each
        // id separates them, so "ab","c" and "a","bc" hash differently. The long arithmetic wraps
        // on overflow, which is fine for an identity.
        long hash = 17;
        foreach (var key in controlIds.Select(id => Digits.Replace(id, "#")).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            foreach (var ch in key)
                hash = hash * 31 + ch;
            hash = hash * 31 + 10;
        }
        return $"{place}|{window}|{hash:x}";
    }

    /// <summary>
    /// The clickable controls on screen, once each and none the agent may not use; with a window
    /// open its own controls come before the HUD's. At most 40.
    /// </summary>
    List<AgentControl> Controls(UiContext ui, bool windowOpen)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<(AgentControl Control, bool Hud)>();
        foreach (var control in ui.Controls)
        {
            var r = control.Rect;
            // Controls with no size, or lying wholly off screen, are not offered.
            if (r.W <= 0 || r.H <= 0 || r.Right <= 0 || r.Bottom <= 0 || r.X >= ui.Width || r.Y >= ui.Height)
                continue;
            if (AgentRules.IsForbiddenClick(control.Id) || !seen.Add(control.Id))
                continue;
            found.Add((new AgentControl(control.Id, control.Label, control.Role), hudControls.Contains(control.Id)));
        }
        // OrderBy keeps the original order within each group, and false sorts before true, so the
        // window's controls come first.
        var ordered = windowOpen ? found.OrderBy(x => x.Hud) : found.AsEnumerable();
        return ordered.Select(x => x.Control).Take(40).ToList();
    }

    /// <summary>
    /// Takes a screenshot when asked or when the screen changed (at most every few turns); else
    /// points at the last one kept, if any.
    /// </summary>
    AgentShot? Shot(Renderer renderer, AgentState state, bool force)
    {
        // A new image is taken only when forced, or when the screen changed and enough turns have
        // passed. Otherwise the answer points at the last kept image, or at none before the first.
        if (!force && (state.ScreenKey == lastShotKey || turnsSinceShot < MinTurnsBetweenShots))
            return shotNumber > 0 ? new AgentShot(false, shotW, shotH, shotNumber) : null;
        try
        {
            var (w, h, rgba) = renderer.ReadBackBuffer();
            // Alpha is set to 255 so the PNG never shows the back buffer's transparency.
            for (var i = 3; i < rgba.Length; i += 4)
                rgba[i] = 255; // opaque
            (w, h, rgba) = Downscale(w, h, rgba, ShotWidth);
            AgentSession.WriteAtomic(session.ScreenPath, PngWriter.EncodeRgba(w, h, rgba));
            (shotW, shotH) = (w, h);
            shotNumber++;
            lastShotKey = state.ScreenKey;
            turnsSinceShot = 0;
            return new AgentShot(true, w, h, shotNumber);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Console.Error.WriteLine("Bot agent: screenshot failed: " + e.Message);
            return shotNumber > 0 ? new AgentShot(false, shotW, shotH, shotNumber) : null;
        }
    }

    /// <summary>Box-filters an RGBA image down to <paramref name="maxW"/> wide; smaller images pass unchanged.</summary>
    internal static (int W, int H, byte[] Rgba) Downscale(int w, int h, byte[] rgba, int maxW)
    {
        // Images no wider than the limit are returned as they are, in the same array.
        if (w <= maxW || w <= 0)
            return (w, h, rgba);
        var outW = maxW;
        // Example: 2560 by 1440 at 1280 wide gives 1280 by 720. The height never goes below 1.
        var outH = Math.Max(1, (int)Math.Round((double)h * maxW / w));
        var result = new byte[outW * outH * 4];
        for (var y = 0; y < outH; y++)
        {
            var y0 = y * h / outH;
            // Each output pixel averages at least one source pixel, so n is never 0.
            var y1 = Math.Max(y0 + 1, (y + 1) * h / outH);
            for (var x = 0; x < outW; x++)
            {
                var x0 = x * w / outW;
                var x1 = Math.Max(x0 + 1, (x + 1) * w / outW);
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                for (var sy = y0; sy < y1; sy++)
                {
                    for (var sx = x0; sx < x1; sx++)
                    {
                        var s = (sy * w + sx) * 4;
                        r += rgba[s];
                        g += rgba[s + 1];
                        b += rgba[s + 2];
                        a += rgba[s + 3];
                        n++;
                    }
                }
                var o = (y * outW + x) * 4;
                result[o] = (byte)(r / n);
                result[o + 1] = (byte)(g / n);
                result[o + 2] = (byte)(b / n);
                result[o + 3] = (byte)(a / n);
            }
        }
        return (outW, outH, result);
    }

    /// <summary>Points the order at the arrival point toward the route's next system; false when there is none.</summary>
    static bool ClearPoint(GameClient c, Order o)
    {
        if (c.Route.Count == 0 || c.Galaxy.Find(c.SystemId) is not { } here || c.Galaxy.Find(c.Route[0]) is not { } next)
            return false;
        (o.Id, o.At, o.Stop) = (c.Route[0], here.ArrivalPoint(next, c.OrbitNow), 100);
        return true;
    }

    /// <summary>The standing order in everyday terms ("flying to X, 4.2 km left"); null when there is none.</summary>
    string OrderLine(GameClient c)
    {
        // The hold is shown as a percentage, empty when the hull carries no cargo.
        string bot_mining(GameClient q) => q.Hull.CargoCapacity > 0
            ? string.Create(CultureInfo.InvariantCulture, $"hold {q.Predicted.CargoMass / q.Hull.CargoCapacity:P0}") : "";
        if (order is not { } o || c is null) return null;
        var to = o.At - c.Predicted.Position;
        var km = to.Length / 1000;
        return o.Verb switch
        {
            AgentVerb.FlyTo => "flying to " + o.Name + ", " + km.ToString("0.0", CultureInfo.InvariantCulture) + " km left",
            AgentVerb.Dock => "flying in to dock at " + o.Name + ", " + km.ToString("0.0", CultureInfo.InvariantCulture) + " km left",
            AgentVerb.Undock => "launching",
            AgentVerb.Mine => "mining (" + bot_mining(c) + ")",
            AgentVerb.Jump => o.Jump != JumpPhase.ToClearPoint
                ? (c.JumpCharging ? "jump drive charging for " + o.Name : "jumping to " + o.Name)
                : "to the jump point for " + o.Name + ", " + km.ToString("0.0", CultureInfo.InvariantCulture) + " km left",
            _ => null
        };
    }

    void SetOrder(BotDriver bot, Order order, BotOrder steer)
    {
        this.order = order;
        orderResult = null;
        bot.Steer = steer;
    }

    /// <summary>Stops the standing order without an answer (the pilot took the controls back).</summary>
    void CancelOrder(BotDriver bot)
    {
        order = null;
        bot.Steer = null;
    }

    /// <summary>Ends the standing order with a final answer.</summary>
    void EndOrder(BotDriver bot, AgentResult result)
    {
        orderResult = result;
        order = null;
        bot.Steer = null;
    }

    /// <summary>Watches the standing order and ends it once it is done or cannot go on.</summary>
    void Track(GameClient c, BotDriver bot, double now, AgentHands hands)
    {
        var o = order;
        var name = AgentActions.Name(o.Verb);
        // For FlyTo this value is worked out again after the target has moved.
        var to = o.At - c.Predicted.Position;

        switch (o.Verb)
        {
            case AgentVerb.FlyTo:
                {
                    // The port may have drifted; track it so the arrival test and the
                    // brain's steer are about where it is, not where the order began.
                    foreach (var body in c.Bodies)
                        if (body.Id == o.Id && o.Id != 0)
                        {
                            o.At = body.Position;
                            bot.Steer = new BotOrder(BotOrderKind.TravelTo, o.Id, o.At, o.Stop);
                        }
                    to = o.At - c.Predicted.Position;
                    // Arrival means within the stop plus 400 m and slower than 40 m/s, so a ship
                    // that flies past does not count.
                    if (to.Length <= o.Stop + 400 && c.Predicted.Speed < 40)
                    {
                        EndOrder(bot, AgentResult.Done("fly_to " + o.Name, "arrived near " + o.Name));
                        return;
                    }
                    if (c.DockedBody is not null) // cut through a station on the way
                    {
                        EndOrder(bot, AgentResult.Done("fly_to " + o.Name, "docked on the way"));
                        return;
                    }
                    break;
                }
            case AgentVerb.Dock:
                if (c.DockedBody is { } dock)
                {
                    EndOrder(bot, AgentResult.Done("dock " + o.Name,
                        dock.Id == o.Id ? "docked at " + ClientText.Name(dock.Name)
                                        : $"docked at {ClientText.Name(dock.Name)} (not {o.Name})"));
                    return;
                }
                break;
            case AgentVerb.Undock:
                if (c.DockedBody is null)
                {
                    EndOrder(bot, AgentResult.Done(name, "launched: in space"));
                    return;
                }
                // After 30 s still docked, the launch is given up.
                if (now - o.StartedAt > 30)
                {
                    EndOrder(bot, AgentResult.Refused(name, "still docked after 30 s"));
                    return;
                }
                break;
            case AgentVerb.Mine:
                {
                    // The brain's mining state answers the order when there is nothing left to do here.
                    var mining = bot.LastView?.Mining;
                    if (mining == BotMining.HoldFull)
                    {
                        EndOrder(bot, AgentResult.Done(name, "the hold is full"));
                        return;
                    }
                    if (mining == BotMining.NoRock)
                    {
                        EndOrder(bot, AgentResult.Refused(name, AutoMine.Describe(hands.AutoMine.LastStop) ?? "no rock left in reach"));
                        return;
                    }
                    if (mining == BotMining.Unreachable)
                    {
                        EndOrder(bot, AgentResult.Refused(name, AutoMine.Describe(hands.AutoMine.LastStop) ?? "no mining laser can reach a rock"));
                        return;
                    }
                    break;
                }
            case AgentVerb.Jump:
                {
                    TrackJump(c, bot, now, hands, o);
                    break;
                }
        }
    }

    /// <summary>Jump order state: fly to the jump point, press the jump key, then watch for the arrival.</summary>
    void TrackJump(GameClient c, BotDriver bot, double now, AgentHands hands, Order o)
    {
        var name = "jump " + o.Name;
        // Arrival needs the target system, an empty route and no charge in progress.
        if (c.SystemId == o.System && c.Route.Count == 0 && !c.JumpCharging)
        {
            EndOrder(bot, AgentResult.Done(name, "arrived in " + o.Name));
            return;
        }
        // The host refused or cancelled the jump after the press: the order ends with the host's reason.
        var jump = c.Jump;
        // A Refused or Cancelled jump state only counts after the press and half a second later,
        // so a state left from an earlier jump cannot end this order as soon as it is pressed.
        if (jump is { State: JumpState.Refused or JumpState.Cancelled } && o.Jump == JumpPhase.Pressed
            && now - o.PressedAt > 0.5)
        {
            EndOrder(bot, AgentResult.Refused(name, GalaxyMap.JumpStatusText(jump, c.Galaxy, 0, null, false, null, c) ?? "jump refused"));
            return;
        }
        switch (o.Jump)
        {
            case JumpPhase.ToClearPoint:
                var offNode = o.At - c.Predicted.Position;
                // The ship has reached the point but the jump is not yet clear, so the target
                // moves outward from the system's origin by the clearance plus 800 m. Example:
                // 1500 m still needed moves the point 2300 m further along its bearing. A point at
                // the origin uses straight up (0, -1) as its bearing.
                if (offNode.Length <= o.Stop + 300 && c.Predicted.Speed < 60 && c.JumpClearMetres() > 0)
                {
                    // Not yet clear for the jump: step outward along the point's bearing.
                    var away = o.At.Length > 1 ? o.At * (1 / o.At.Length) : new Vec2(0, -1);
                    o.At += away * (c.JumpClearMetres() + 800);
                    bot.Steer = new BotOrder(BotOrderKind.TravelTo, o.Id, o.At, o.Stop);
                    return;
                }
                if ((o.At - c.Predicted.Position).Length <= o.Stop + 300 && c.Predicted.Speed < 60)
                {
                    bot.Steer = new BotOrder(BotOrderKind.Halt, 0, default, 0);
                    var key = hands.Keys.Primary(GameAction.Jump); // the action's binding, read now
                    // Codes outside 1 to 4095 count as no key bound.
                    if (key is < 1 or >= 4096) // nothing bound
                    {
                        EndOrder(bot, AgentResult.Refused(name, "the jump action has no key bound"));
                        return;
                    }
                    // A zero hold makes this a single tap. The host and client then run the jump
                    // on their own.
                    AgentInput.Press(key, 0, now, false);
                    o.Jump = JumpPhase.Pressed;
                    o.PressedAt = now;
                }
                break;
            case JumpPhase.Pressed:
                // The three-second grace stops the route from being judged empty before the jump
                // has begun.
                if (c.Route.Count == 0 && c.SystemId != o.System && !c.JumpCharging && now - o.PressedAt > 3)
                {
                    EndOrder(bot, AgentResult.Refused(name, "the route ended before arriving"));
                    return;
                }
                // Ninety seconds after the press with no charge and no arrival, the jump is given
                // up.
                if (now - o.PressedAt > 90 && !c.JumpCharging && c.SystemId != o.System)
                {
                    EndOrder(bot, AgentResult.Refused(name, "no jump after 90 s"));
                    return;
                }
                break;
        }
    }
}
