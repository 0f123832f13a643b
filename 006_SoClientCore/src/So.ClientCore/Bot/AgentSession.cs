using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.ClientCore.Bot;

/// <summary>
/// The state machine of one agent run: which turn the window has open, what
/// answer slot is waiting, and the two files that carry that wait.
///
/// <para>There is no clock here: the caller passes <c>now</c> on every call (seconds,
/// any steady epoch), so the same class runs in the game's loop and under a test
/// that hands it invented numbers.</para>
/// </summary>
public sealed class AgentSession : IDisposable
{
    public const string TurnFile = "turn.json";
    public const string ActionFile = "action.json";
    public const string ScreenFile = "screen.png";
    public const string LogFile = "log.jsonl";

    public const double DefaultTimeout = 300;

    /// <summary>The answer file is examined no sooner than this many seconds after the previous look.</summary>
    public const double PollEvery = 0.25;

    /// <summary>An answer file that cannot be parsed is left this many seconds for its writer to finish; past it the answer is refused.</summary>
    public const double ParseGrace = 1;

    /// <summary>Held open by the process that owns the folder; a process that cannot take it writes nothing.</summary>
    public const string LockFile = "agent.lock";

    /// <summary>A process without the lock tries to take it at most this often, so it can take over once the owner is gone.</summary>
    public const double OwnRetrySeconds = 2;

    /// <summary>How many recent turns keep the screen they showed, so a late answer for one of them can still be counted (<see cref="StillSeen"/>).</summary>
    public const int SeenTurns = 8;

    /// <summary>
    /// Used only to stamp text in turn.json and the log. All timing uses the now passed by the
    /// caller.
    /// </summary>
    private readonly Func<System.DateTimeOffset> _clock;
    private double _waitingSince;
    private AgentState? _issuedState;
    private FileStream? _lead;
    /// <summary>
    /// Starts at MinValue so the first Poll always looks at the file.
    /// </summary>
    private double _lastPoll = double.MinValue;
    /// <summary>
    /// -1 means no unparseable file is pending. This relies on callers never passing a negative
    /// now.
    /// </summary>
    private double _badSince = -1;
    /// <summary>
    /// Half of MinValue lets the first attempt pass without now - _ownTriedAt overflowing.
    /// </summary>
    private long _ownTriedAt = long.MinValue / 2;
    /// <summary>
    /// Maps a turn number to the screen key it showed, for the last SeenTurns turns only.
    /// </summary>
    private readonly Dictionary<long, string> _seen = new();

    /// <summary>Creates the folder. <paramref name="clock"/> defaults to real UTC time (the seconds printed in <c>turn.json</c>); tests pass a fixed one because the JSON must be deterministic.</summary>
    public AgentSession(string folder, double timeoutSeconds = DefaultTimeout, Func<System.DateTimeOffset>? clock = null)
    {
        Folder = folder;
        // The timeout is never under 10 s: asking for 3 gives 10.
        TimeoutSeconds = Math.Max(10, timeoutSeconds);
        _clock = clock ?? (() => System.DateTimeOffset.UtcNow);
        Directory.CreateDirectory(folder);
        // Two windows on one folder corrupt a single-writer protocol: only the one that
        // holds the lock writes.
        TryOwn();
    }

    /// <summary>Whether this process holds the lock and so writes <c>turn.json</c> and reads <c>action.json</c>.</summary>
    public bool Owner => _lead is not null || TryOwn();

    /// <summary>
    /// Tries to take the lock, at most every <see cref="OwnRetrySeconds"/>. The winner
    /// clears a left-over <c>action.json</c> and carries on numbering past the turn a
    /// previous run left in <c>turn.json</c>.
    /// </summary>
    private bool TryOwn()
    {
        // Lock retries are throttled on the real tick count in milliseconds, not on the caller's
        // now, because Owner is read without one.
        var now = Environment.TickCount64;
        if (now - _ownTriedAt < OwnRetrySeconds * 1000) return false;
        _ownTriedAt = now;
        try
        {
            // FileShare.None lets only one process hold the file; the next gets an IOException.
            // DeleteOnClose removes the file when the handle closes, including on Dispose.
            _lead = new FileStream(Path.Combine(Folder, LockFile), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        // Clears a left-over answer so it cannot be taken as the reply to this run's first turn.
        TryDelete(ActionPath);
        // Pick up the turn a finished run left open, so this run serves the next one past
        // it instead of reusing a number the agent already has an answer for.
        try
        {
            if (File.Exists(TurnPath))
            {
                using var doc = JsonDocument.Parse(ReadShared(TurnPath));
                // Turn only moves upward here.
                if (doc.RootElement.TryGetProperty("turn", out var t) && t.TryGetInt64(out var n) && n > Turn)
                    ResumedFrom = Turn = n;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { /* no usable turn file: start afresh */ }
        return true;
    }

    public void Dispose() { _lead?.Dispose(); _lead = null; }

    /// <summary>Whether this run has published a turn of its own.</summary>
    public bool PublishedThisRun => Turn > ResumedFrom;

    /// <summary>The last turn a previous run in this folder left behind (0 on a fresh folder); turns this window serves are numbered past it.</summary>
    public long ResumedFrom { get; private set; }

    /// <summary>The result to show first when carrying on from a previous run's turns; null on a fresh folder.</summary>
    public AgentResult? ResumeResult() =>
        ResumedFrom != 0 ? AgentResult.Done("restart", "the game started again; the turns carry on") : null;

    public string Folder { get; }
    public double TimeoutSeconds { get; }

    /// <summary>The open turn; its number only ever increases.</summary>
    public long Turn { get; private set; }

    /// <summary>The revision of the open turn: 0 when published, +1 for each rewrite of it.</summary>
    public int Revision { get; private set; }

    /// <summary>Whether an answer for the open turn is expected: the window may act on its own once this stops being true.</summary>
    public bool Waiting { get; private set; }

    /// <summary>Whether the agent has gone quiet and the scripted layer has the ship (<see cref="CheckTimeout"/> fired and no answer arrived since).</summary>
    public bool Silent { get; private set; }

    /// <summary>How many times the agent went quiet and the scripted layer took the wheel.</summary>
    public int Timeouts { get; private set; }

    /// <summary>The result written into the turn as <c>last</c>: the consequence of the last ruling.</summary>
    public AgentResult? LastResult { get; private set; }

    /// <summary>The action that settled the open turn, once <see cref="Poll"/> returned <see cref="AgentPoll.Action"/>.</summary>
    public AgentAction? Accepted { get; private set; }

    /// <summary>Why the last polled answer was refused.</summary>
    public string? RefusalText { get; private set; }

    public string TurnPath => Path.Combine(Folder, TurnFile);
    public string ActionPath => Path.Combine(Folder, ActionFile);
    public string ScreenPath => Path.Combine(Folder, ScreenFile);
    public string LogPath => Path.Combine(Folder, LogFile);

    /// <summary>What was refused: the action's short form, or <c>action.json</c> when the file could not be parsed.</summary>
    public string RefusedAction { get; private set; } = ActionFile;

    /// <summary>Writes a new turn (next number, revision 0): the caller has finished acting this frame. The turn's screen is remembered, so an answer that turns out to be for it can still be counted.</summary>
    public void Publish(AgentState state, AgentResult? last, AgentShot? shot, double now)
    {
        if (!Owner) return;
        // The number is raised before writing: resuming from 12 publishes 13 first.
        Turn++;
        Revision = 0;
        LastResult = last;
        _issuedState = state;
        Waiting = true;
        // The timeout counts from here. Refresh and Rewrite do not restart it.
        _waitingSince = now;
        Write(state, shot);
    }

    /// <summary>
    /// Rewrites the open turn in place after one of its actions was carried out: a new
    /// revision of the same turn and a screen that shows what the action changed.
    /// The agent reads turn.json whenever it likes, so a consequence need not wait for
    /// its turn to close. The timeout still runs across the rewrite.
    /// </summary>
    public void Refresh(AgentState state, AgentShot? shot)
    {
        // Until this run publishes, turn.json still holds the previous run's turn, which is not
        // ours to revise.
        if (!PublishedThisRun) return;
        Revision++;
        _issuedState = state;
        Write(state, shot);
    }

    /// <summary>
    /// Rewrites the open turn one revision later with a new result. When no turn of this
    /// run is waiting, a new turn is published instead.
    /// </summary>
    public void Rewrite(AgentState state, AgentResult refusal, AgentShot? shot, double now)
    {
        // With no open turn to revise, the refusal goes out as a fresh turn instead.
        if (!PublishedThisRun || !Waiting) { Publish(state, refusal, shot, now); return; }
        Revision++;
        LastResult = refusal;
        _issuedState = state;
        Write(state, shot);
    }

    private void Write(AgentState state, AgentShot? shot)
    {
        if (!Owner) return;
        _seen[Turn] = state.ScreenKey;
        // Keeps a window of SeenTurns entries. Writing turn 20 drops 12 and keeps 13 to 20.
        // Rewrites of the same turn only overwrite its entry.
        _seen.Remove(Turn - SeenTurns);
        WriteAtomic(TurnPath, AgentReadout.Build(Turn, Revision, state, LastResult, shot, _clock(), TimeoutSeconds));
    }

    /// <summary>An answer for an earlier turn is still the right answer when it describes the screen the open turn is showing.</summary>
    private bool StillSeen(long turn) =>
        turn > ResumedFrom && turn < Turn && _seen.TryGetValue(turn, out var key) && _issuedState is { } s && key == s.ScreenKey;

    /// <summary>Whether this process holds the lock and an answer file is lying in the folder.</summary>
    public bool AnswerWaiting => _lead is not null && File.Exists(ActionPath);

    /// <summary>
    /// Looks at the action file at most every <see cref="PollEvery"/> seconds: returns the
    /// accepted action, a refusal, or nothing yet. A file that cannot be parsed is given
    /// <see cref="ParseGrace"/> seconds to be finished before it is refused.
    /// </summary>
    public AgentPoll Poll(double now)
    {
        // The first call always passes, because _lastPoll starts at MinValue.
        if (now - _lastPoll < PollEvery) return AgentPoll.Nothing;
        _lastPoll = now;
        // A window that lost the lock writes none of the bookkeeping below: the open turn
        // and the history on disk belong to the process that owns the folder.
        if (!Owner) return AgentPoll.Nothing;
        // Once the file is gone, the grace period for a half-written file starts over.
        if (!File.Exists(ActionPath)) { _badSince = -1; return AgentPoll.Nothing; }
        string text;
        try { text = ReadShared(ActionPath); }
        catch (IOException) { return AgentPoll.Nothing; }
        catch (UnauthorizedAccessException) { return AgentPoll.Nothing; }
        var action = AgentActions.Parse(text, out var error);
        if (action is null)
        {
            // The grace runs from the first failed parse. A bad read at 10.0 is refused at the
            // first poll at or after 11.0.
            if (_badSince < 0) _badSince = now;
            if (now - _badSince < ParseGrace) return AgentPoll.Nothing; // let the writer finish
            _badSince = -1;
            // Consumed before refusing, so the same broken file is refused once, not on every
            // poll.
            Consume(text);
            return Refuse(error, AgentPoll.Refused, "?");
        }
        _badSince = -1;
        // Every parsed answer is consumed before it is judged, so none is read twice.
        Consume(text);
        // A late answer is retargeted to the open turn before the turn check below, which then
        // passes.
        if (Waiting && StillSeen(action.Turn))
        {
            Log("late_answer", new { to = Turn, answered = action.Turn, what = action.Short, why = "the screen is the one that turn showed: it counts for this turn" });
            action = action with { Turn = Turn };
        }
        if (action.Turn != Turn || !Waiting)
        {
            // Checked in this order: an older turn, an already answered turn, then a turn not yet
            // published.
            var why = action.Turn < Turn
                ? (action.Turn > ResumedFrom && _seen.ContainsKey(action.Turn)
                    ? $"turn {action.Turn} is over and the screen changed since; answer turn {Turn}"
                    : $"turn {action.Turn} is over; answer turn {Turn}")
                : !Waiting ? $"turn {Turn} was already answered; wait for turn {Turn + 1}"
                : $"there is no turn {action.Turn} yet; answer turn {Turn}";
            return Refuse(why, AgentPoll.Stale, action.Short);
        }
        Accepted = action;
        // Clearing Waiting makes any further answer for this turn a Stale refusal.
        Waiting = false;
        if (Silent)
        {
            Silent = false;
            Log("agent_back", new { turn = Turn, what = "the agent answered again: it has the ship" });
        }
        return AgentPoll.Action;
    }

    /// <summary>Records why the last polled answer was not used.</summary>
    private AgentPoll Refuse(string why, AgentPoll kind, string action)
    {
        RefusalText = why;
        // "?" marks an unparseable file, reported by the file's name.
        RefusedAction = action == "?" ? ActionFile : action;
        Log("refused", new { turn = Turn, action, why });
        return kind;
    }

    /// <summary>
    /// Hands the ship to the scripted brain once the open turn has waited longer than
    /// <see cref="TimeoutSeconds"/> without an answer; true only on the call that does so.
    /// </summary>
    public bool CheckTimeout(double now)
    {
        // Fires once per silence: Silent is cleared only when Poll accepts an answer.
        if (!Waiting || Silent || now - _waitingSince < TimeoutSeconds) return false;
        Silent = true;
        Timeouts++;
        Log("timeout", new { turn = Turn, seconds = Math.Round(TimeoutSeconds), what = "no answer: the scripted brain has the ship until the agent answers" });
        return true;
    }

    /// <summary>Appends the consequence of the answer settling the turn: <c>log.jsonl</c>, next to the screens it describes.</summary>
    public void Finished(AgentAction action, AgentResult result) =>
        Log("turn", new { turn = action.Turn, state = _issuedState?.Summary ?? "", action = action.Short,
            why = action.Why.Length > 0 ? action.Why : null, result = result.Ok ? "ok" : "refused", text = result.Text });

    public void Log(string kind, object data)
    {
        try
        {
            // One JSON object per line. Null members are dropped, so a turn without a "why" has no
            // "why" key.
            var line = JsonSerializer.Serialize(new
            {
                time = _clock().ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                kind,
                data
            }, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            File.AppendAllText(LogPath, line + "\n");
        }
        catch (IOException) { /* full disk or the file is busy: the next line is enough */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Removes the action file once it has been read and keeps its text as <c>action.last.json</c>.</summary>
    private void Consume(string text)
    {
        // The copy in action.last.json is best effort; a failed copy does not bring the answer
        // back.
        TryDelete(ActionPath);
        WriteAtomic(Path.Combine(Folder, "action.last.json"), text);
    }

    /// <summary>Writes the whole file under a temporary name, then renames it: the agent either reads a complete previous file or a complete new one, nothing in between. Best effort: on a read-only folder the write is skipped and the game keeps running all the same.</summary>
    public static void WriteAtomic(string path, string text) => WriteAtomic(path, Encoding.UTF8.GetBytes(text));

    public static void WriteAtomic(string path, byte[] bytes)
    {
        // The temporary file sits beside the target, so the rename stays within one folder. Move
        // overwrites an existing file.
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        catch (IOException) { TryDelete(tmp); }
        catch (UnauthorizedAccessException) { TryDelete(tmp); }
    }

    /// <summary>Reads a file while the agent may still be writing it: the window must never keep the file from the agent.</summary>
    private static string ReadShared(string path)
    {
        // Sharing write and delete lets the agent replace or remove the file while the window
        // reads it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
