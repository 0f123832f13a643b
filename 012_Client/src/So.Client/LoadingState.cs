using System;
using System.Diagnostics;
using So.Contracts;
using So.UI;

namespace So.Client;

/// The honest loading screen for a console question (§18). A receipt that names the refusal wins over the clock, so a refused request never sits as long as one merely waiting.
/// One question's worth: a fresh ask restarts the count, so a state is reused across asks.
internal sealed class LoadingState {
	/// How long a question may sit unanswered before the screen gives up on it.
	public const double TimeoutSeconds = 5.0;

	private readonly Func<long> _clock;
	private Guid _query;
	private long _since;
	private bool _waiting;

	/// <param name="clock">A stopwatch reading in <see cref="Stopwatch.Frequency"/> ticks. Injectable so the count runs under test without real time.</param>
	public LoadingState(Func<long>? clock = null) => _clock = clock ?? Stopwatch.GetTimestamp;

	/// The reason from a receipt that refused this question, or null when none has.
	public ReasonCode? Refused { get; private set; }

	/// Whether a question is outstanding.
	public bool Waiting => _waiting;

	/// Seconds the question has sat unanswered, zero while none is.
	public double Waited =>
		_waiting ? (double)(_clock() - _since) / Stopwatch.Frequency : 0;

	/// Starts waiting on an answer. A default id matches no receipt, so only the clock can end such a wait.
	public void Asked(Guid query = default) {
		_query = query;
		_since = _clock();
		_waiting = true;
		Refused = null;
	}

	/// The answer arrived. Clears the wait, so unrelated receipts afterwards are ignored.
	public void Loaded() {
		_waiting = false;
		_query = Guid.Empty;
		Refused = null;
	}

	/// Records the refusal this question was answered with. Receipts for other questions, any receipt while no id is set, or any receipt while not waiting, are ignored.
	public void Notice(CommandReceipt? receipt) {
		if (!_waiting || receipt is not { Accepted: false } r) return;
		if (_query == Guid.Empty || r.CommandId != _query) return;
		Refused = r.Reason;
	}

	/// <summary>The problem to show for an open question, or null while none should be shown; a refusal beats the clock.</summary>
	/// <param name="failed">The fallback ending, present tense: "Not connected." Only used when the reason is unnamed.</param>
	/// <param name="reason">Maps a reason to the reason's words. Null, or a reason it returns null for, falls back to the generic ending.</param>
	public static string? Problem(ReasonCode? refused, double waitedSeconds, string failed,
		Func<ReasonCode, string?>? reason = null) {
		if (refused is { } code) return reason?.Invoke(code) ?? RefusalText(code, failed);
		return waitedSeconds >= TimeoutSeconds ? failed : null;
	}

	/// What a refusal reads as: the reason's words when it names one, otherwise "<paramref name="failed"/> Reason".
	public static string RefusalText(ReasonCode code, string failed) => code switch {
		ReasonCode.NotDocked => Loc.T("Dock at a port first."),
		ReasonCode.NothingHere => Loc.T("That service isn't offered here."),
		ReasonCode.TooSoon => Loc.T("The host is busy, try again."),
		ReasonCode.Unreachable => Loc.T("Not available here."),
		_ => Loc.F("{0} {1}", failed, ReasonText.Of(code))
	};

	/// The problem to show for this state's question, or null while none is outstanding or none should be shown yet.
	public string? Problem(string failed, Func<ReasonCode, string?>? reason = null) {
		if (!_waiting) return null;
		return Problem(Refused, Waited, failed, reason);
	}

	/// <summary>The screen: <paramref name="loading"/> while the question is pending, <paramref name="failed"/> with a retry once it has failed, and true exactly when Retry is pressed.</summary>
	/// <param name="failed">The ending, present tense: "Not connected." Read with "retrying": "Not retrying." before a reason explains why.</param>
	/// <param name="id">The retry button's parameter; give each question its own so two states cannot press one another's button.</param>
	/// <param name="receipt">The frame's receipt, so a refusal to this question shows before the timeout.</param>
	/// <param name="reason">Reason words to use, from <see cref="Problem(ReasonCode?, double, string, Func{ReasonCode, string?}?)"/>'s reason.</param>
	/// <param name="loadingFont">The wait's line, for a heading it speaks in.</param>
	/// <param name="loadingColour">The wait's colour, for the heading's gold. Left unset, the wait's dim.</param>
	public bool Draw(UiContext ui, UiFont text, UiFont button, float x, float y,
		string loading, string failed, string retryName, string id, CommandReceipt? receipt = null,
		Func<ReasonCode, string?>? reason = null, UiFont? loadingFont = null, uint? loadingColour = null) {
		if (!_waiting) Asked();

		Notice(receipt);
		float s = ui.Scale;
		if (Problem(failed, reason) is { } problem) {
			ui.Label(text, x, y, problem, Theme.Hostile);
			var width = MathF.Max(120 * s, button.Measure(Loc.T("Retry")) + 24 * s);
			return ui.Named(retryName).Button(id, new UiRect(x, y + text.LineHeight + 8 * s, width, 28 * s),
				Loc.T("Retry"), button, 4 * s);
		}

		ui.Label(loadingFont ?? text, x, y, loading, loadingColour ?? Theme.TextDim);
		return false;
	}
}
