using System;
using System.IO;

namespace So.ClientCore.Bot;

/// <summary>
/// The goal file on disk. Anything else can point a bot somewhere: a shell, a
/// script, another process on the same machine. This side reads a file and
/// writes nothing back to it.
///
/// A goal it cannot run is refused and the fallback takes over: a goal the
/// client cannot do must never strand a bot.
/// </summary>
public sealed class FileGoalSource : IBotGoalSource
{
    readonly string path;
    readonly IBotGoalSource fallback;

    public string? LastRejection { get; private set; }
    public Action<string>? Rejected { get; set; }

    public FileGoalSource(string path, IBotGoalSource fallback) { this.path = path; this.fallback = fallback; }

    public BotGoal? Next(So.Sim.Skills.SkillSet skills, string flyingClass)
    {
        // This runs on every poll. It costs one timestamp check unless the file changed.
        Reload();

        if (_goal is { } wanted)
        {
            var why = wanted.Rejection(skills);
            if (why is null) return wanted;

            // Said once per edit, and then forgotten: the answer only changes
            // when the file does.
            Reject($"goal '{wanted}' set aside: {why}");
            // The stamp is kept, so the same file is not parsed and refused again until it is
            // rewritten.
            _goal = null;
        }

        return fallback.Next(skills, flyingClass);
    }

    DateTime _stamp;
    BotGoal? _goal;

    void Reload()
    {
        DateTime stamp;
        // A missing file maps to the default stamp. A failed check leaves the current goal as it
        // was.
        try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default; }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }

        if (stamp == _stamp) return;
        _stamp = stamp;

        _goal = null;
        if (stamp == default) return;                     // file gone: back to the fallback quietly

        string json;
        try { json = File.ReadAllText(this.path); }
        catch (IOException) { this._stamp = default; return; }   // mid-write: try again next poll
        catch (UnauthorizedAccessException) { return; }

        _goal = BotGoal.Parse(json, out var error);
        if (_goal is null) Reject("goal.json rejected: " + error);
    }

    void Reject(string why)
    {
        LastRejection = why;
        Rejected?.Invoke(why);
    }
}
