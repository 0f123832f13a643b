using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// The client's request to send a stashed crash report. It goes over the game's own
/// command channel as a bug report once a session is online, and only with the
/// player's consent.
/// </summary>
public sealed class CrashPrompt(string folder) : IFullPanel
{
    private readonly string _folder = folder;
    private CrashReport? _report;
    private bool _checked, _done, _awaiting;
    private CommandReceipt? _receiptBefore;
    private string? _toast;
    private double _toastUntil;

    /// <summary>
    /// With AutoSend set the prompt stays hidden, but the report is still sent from Draw.
    /// </summary>
    public bool Open => _report != null && !_done && !AutoSend;

    /// <summary>The toast the last frame showed; null when none showed.</summary>
    public string? ShownToast { get; private set; }

    /// <summary>
    /// Consent was given in advance: the report is sent the moment a session is online,
    /// with the same toasts, and no prompt is ever shown.
    /// </summary>
    public bool AutoSend { get; set; }

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient? online, double now)
    {
        // A receipt newer than the click is the server's answer: say so.
        if (_awaiting && online?.LastReceipt is { } receipt && !ReferenceEquals(receipt, _receiptBefore))
        {
            // Cleared first so a single receipt is answered only once.
            _awaiting = false;
            // Only the report that was actually sent is resolved.
            if (receipt.Accepted && _report != null) CrashReports.Resolve(_folder, _report.Id);
            // A refused send leaves the report pending, so it is offered again on a later launch.
            Toast(receipt.Accepted
                ? Loc.T("Crash report sent. Thank you.")
                : Loc.T("The server is busy; the crash report will be offered again next time."), now);
        }

        // Kept under the same condition as the drawing below, so ShownToast matches what is on
        // screen.
        ShownToast = _toast != null && now < _toastUntil ? _toast : null;
        if (_toast != null && now < _toastUntil)
        {
            float width = small.Measure(_toast) + 24 * ui.Scale;
            var tr = new UiRect((ui.Width - width) / 2f, 96 * ui.Scale, width, small.LineHeight + 14 * ui.Scale);
            ui.Panel(tr);
            ui.Label(small, tr.X + 12 * ui.Scale, tr.Y + 7 * ui.Scale, _toast, Theme.Text);
        }

        // Nothing is offered before the server's welcome, but a pending toast still shows above.
        if (_done || online?.Welcome == null) return;
        // The folder is read once per prompt; only the newest pending report is offered, and the
        // rest stay on disk.
        if (!_checked)
        {
            _checked = true;
            _report = CrashReports.Pending(_folder).LastOrDefault();
        }
        if (_report == null) return;

        if (AutoSend)
        {
            Send(online, now);
            return;
        }

        float s = ui.Scale;
        float pad = 14 * s, w = MathF.Round(470 * s);
        float button = MathF.Round(body.LineHeight + 12 * s);
        float h = MathF.Round(pad * 2 + title.LineHeight + 6 * s + small.LineHeight * 4 + 22 * s + button);
        var rect = new UiRect(MathF.Round((ui.Width - w) / 2f), MathF.Round(ui.Height * 0.2f), w, h);
        using var _ = PanelChrome.Window(ui, "crash", ref rect, title, pad);
        ui.Panel(rect);

        float y = rect.Y + pad;
        ui.Label(title, rect.X + pad, y, _report.Kind == "gpu"
            ? Loc.T("The graphics device was lost last time")
            : Loc.T("The game closed unexpectedly last time"), Theme.Accent);
        y += title.LineHeight + 6 * s;
        // A summary over 70 characters becomes 67 plus "...", 70 in all.
        string summary = _report.Summary is { Length: > 70 } long_ ? long_[..67] + "..." : _report.Summary;
        ui.Label(small, rect.X + pad, y, summary, Theme.Text);
        y += small.LineHeight + 6 * s;
        ui.Label(small, rect.X + pad, y, Loc.T("Send the crash report? It holds the error, the last log lines, your build,"), Theme.TextDim);
        y += small.LineHeight;
        ui.Label(small, rect.X + pad, y, Loc.T("OS and graphics card, and a small crash dump. No account details, chat,"), Theme.TextDim);
        y += small.LineHeight;
        ui.Label(small, rect.X + pad, y, Loc.T("names or files."), Theme.TextDim);

        float btnW = MathF.Round(120 * s);
        float btnY = rect.Bottom - pad - button;
        if (ui.Button("crash.send", new UiRect(rect.Right - pad - btnW, btnY, btnW, button), Loc.T("Send"), body))
        {
            Send(online, now);
            return;
        }
        if (ui.Button("crash.skip", new UiRect(rect.Right - pad - 2 * btnW - 8 * s, btnY, btnW, button), Loc.T("Don't send"), body))
        {
            // Declining resolves the report, so it is not offered again.
            CrashReports.Resolve(_folder, _report.Id);
            _done = true;
        }
    }

    private void Send(GameClient online, double now)
    {
        // Only a receipt newer than the click can be the answer to it.
        _receiptBefore = online.LastReceipt;
        // The full copy rides attached; the body is the short version for anything
        // that only reads the envelope.
        if (online.SendBugReport(CrashReports.Describe(_report, ""), [], "crash",
                CrashReports.Attachment(_folder, _report)))
        {
            _awaiting = true;
            // The 30-second toast covers the wait; the server's answer replaces it sooner.
            Toast(Loc.T("Sending crash report..."), now, 30);
        }
        // Set even when the send fails, so there is no retry this session; the report stays
        // pending for the next launch.
        _done = true;
    }

    private void Toast(string text, double now, double seconds = 4) { _toast = text; _toastUntil = now + seconds; }

    public bool PlayerCloses => false;
    void IFullPanel.Close(UiContext ui) { }
}
