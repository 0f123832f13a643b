using System;
using System.Collections.Generic;
using System.Linq;

namespace So.ClientCore;

/// <summary>
/// The live smoke state machine: wait for the Accounts sign-in, connect
/// and fly for a number of frames, then - when asked to - preview a
/// Start over and confirm it, which must drop the session with a pilot
/// reset, and finally rejoin and fly again. Deterministic and
/// headless-testable: <see cref="Observe"/> is driven with the client's own
/// flags, and the caller acts on the returned <see cref="Act"/>.
/// </summary>
public sealed class LiveSmoke
{
    /// <summary>The actions the caller performs for a step.</summary>
    public enum Act { None, Preview, Confirm }

    public enum Step
    {
        SignIn,   // waiting for the account to be signed in
        Connect,  // connecting / joining
        InGame,   // flying, counting frames
        Preview,  // Start-over preview pending
        Confirm,  // confirm pending
        Wiped,
        Rejoin,   // attaching afresh after the wipe
        Done,
        Failed,
    }

    public bool Finished => Now is Step.Done or Step.Failed;
    /// <summary>
    /// This is 1 for every step except Done, including while still running.
    /// </summary>
    public int ExitCode => Now == Step.Done ? 0 : 1;
    public List<string> Log { get; } = new();
    public Step Now { get; private set; }

    private readonly bool _startOver;
    private readonly double _timeout;
    private readonly int _framesInGame;
    private double _stepStarted = double.NaN;
    private int _frames;
    private int _seenUpdates = -1;
    private bool _rejoined;

    // The host's drop reason for a wiped pilot.
    private const string Reset = "pilot_reset";

    public LiveSmoke(bool startOver, double timeoutSeconds = 120, int framesInGame = 90)
    {
        _startOver = startOver;
        _timeout = timeoutSeconds;
        _framesInGame = framesInGame;
        Now = Step.SignIn;
    }

    /// <summary>One observation of the client; returns what to do next.
    /// <paramref name="startOverUpdates"/> counts the Start over preview
    /// answers received, <paramref name="dropReason"/> is the host's
    /// reported drop reason, <paramref name="joinError"/> the client's last
    /// join failure, and <paramref name="where"/> where the pilot is.</summary>
    public Act Observe(double now, bool signedIn, bool connecting, bool flying,
        string? dropReason, string? joinError, int startOverUpdates, long startOverStamp,
        string? where)
    {
        if (Finished) return Act.None;
        // The first observation starts the clock for the first step.
        if (double.IsNaN(_stepStarted)) _stepStarted = now;
        // The timeout is per step because Next resets _stepStarted. It is measured in the units of
        // now, which the message treats as seconds.
        if (now - _stepStarted > _timeout)
            return Fail($"timed out after {_timeout:0} s"
                + (string.IsNullOrEmpty(joinError) ? "" : ": " + joinError));
        switch (Now)
        {
            case Step.SignIn:
                // While connecting, the sign-in may still arrive, so only "neither signed in nor
                // connecting" fails at once.
                if (!signedIn && !connecting)
                    return Fail("this profile has no Accounts sign-in "
                        + "(sign the smoke profile in once in the launcher)");
                if (signedIn) Next(Step.Connect, now, "Accounts sign-in ok");
                return Act.None;
            case Step.Connect:
            case Step.Rejoin:
                if (flying)
                {
                    // The frame that first shows flying counts as frame 1. With framesInGame 90,
                    // that frame plus 89 InGame observations finish the run.
                    _frames = 1;
                    // The message is built before Next runs, so Now is still the step being left
                    // (Connect or Rejoin).
                    Next(Step.InGame, now, (Now == Step.Rejoin
                        ? "back in the game after Start over" : "connected to the game server")
                        + " (" + where + ")");
                    return Act.None;
                }
                // The wipe's own drop reason is still reported while
                // rejoining; it is not a failure.
                if (Now == Step.Rejoin && dropReason is { } passing
                    && RejoinSteps.Any(k => passing.Contains(k, StringComparison.Ordinal)))
                    return Act.None;
                // A join error ends Connect and Rejoin only after the wipe's own drop reasons have
                // been let through.
                if (joinError is { Length: > 0 } failed)
                    return Fail(failed + (dropReason is { Length: > 0 } ? " [host: " + dropReason + "]" : ""));
                return Act.None;
            case Step.InGame:
                if (!flying) return Fail("dropped in the game"
                    + (dropReason is { Length: > 0 } ? " [host: " + dropReason + "]" : ""));
                if (++_frames < _framesInGame) return Act.None;
                // After the rejoin, the second flight ends the run, so Start over is never asked
                // twice.
                if (!_startOver || _rejoined)
                {
                    Next(Step.Done, now, $"in the game for {_framesInGame} frames");
                    Log.Add("SMOKE OK");
                    return Act.None;
                }
                // Storing the current count means only a preview answer that arrives after this
                // request advances to Confirm.
                _seenUpdates = startOverUpdates;
                Next(Step.Preview, now, "in the game for " + _framesInGame + " frames");
                return Act.Preview;
            case Step.Preview:
                if (!flying) return Fail("dropped while asking for the Start over preview"
                    + (dropReason is { Length: > 0 } ? " [host: " + dropReason + "]" : ""));
                if (startOverUpdates <= _seenUpdates) return Act.None;
                Next(Step.Confirm, now, "Start over preview ok");
                return Act.Confirm;
            case Step.Confirm:
                // The session must drop before a verdict, so the pilot keeps flying until the
                // confirm takes effect or the step times out.
                if (flying) return Act.None;
                // This is an ordinal substring match, so a reason carrying extra text around
                // pilot_reset still counts as the wipe.
                if (dropReason is { } reset && reset.Contains(Reset, StringComparison.Ordinal))
                {
                    _rejoined = true;
                    Next(Step.Rejoin, now, "Start over wiped the pilot");
                    return Act.None;
                }
                return Fail("Start over did not wipe the pilot"
                    + (dropReason is { Length: > 0 } ? " [host: " + dropReason + "]" : ""));
            default: return Act.None;
        }
    }

    /// <summary>Drop reasons that are the wipe's answer, not a flight failure.</summary>
    private static readonly string[] RejoinSteps =
        { Reset, "account_unavailable", "choose_origin" };

    public void Crashed(Exception e) => Fail("the client crashed: " + e.GetType().Name + ": " + e.Message);

    private void Next(Step step, double now, string passed)
    {
        Log.Add("SMOKE step ok: " + passed);
        Now = step;
        _stepStarted = now;
    }

    /// <summary>
    /// This always returns Act.None, so callers can return its result directly.
    /// </summary>
    private Act Fail(string why)
    {
        Log.Add($"SMOKE FAILED at {Now}: {why}");
        Now = Step.Failed;
        return Act.None;
    }
}
