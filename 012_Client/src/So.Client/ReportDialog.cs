using System;
using System.IO;
using System.Text.Json;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// The report form: two kinds of report on one form.
///   A BUG goes to whoever runs the game: free text, a category, an
///   optional screenshot, build, place, recent log lines and a PC summary.
///   With no server it is saved as a bundle to send later.
///   A PLAYER report goes to the server: who, a preset reason, an optional
///   note, and, when it comes from chat, the reported line.
/// </summary>
public sealed class ReportDialog : IFullPanel
{
    public const int MaxDescription = 4000;
    const string BoxId = "bugreport.description";
    const int MaxPilotName = 40;
    const string NoteId = "report.note";
    const string PilotId = "report.pilot";

    public bool Open { get; private set; }
    public ReportType Type { get; private set; }

    string _description = "";
    string _bugCategory = "bug";
    byte[] _screenshot = [];
    int _shotWidth, _shotHeight;
    bool _awaitingReceipt;
    CommandReceipt? _receiptBefore;

    ReportKindCode _kind = ReportKindCode.Conduct;
    string _target = "";
    bool _targetFixed;
    long _lineId;
    string _quote = "";
    string _note = "";
    ReportCategoryCode _category = ReportCategoryCode.Cheating;

    GameClient? _client;
    int _receiptsSeen;
    string? _toast;
    double _toastUntil;

    /// <summary>The toast the last frame showed; null when none showed.</summary>
    public string? ShownToast { get; private set; }

    // ===== Bug: screenshot capture and the offline bundle =====

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where bugs are saved when there is no server to send to.</summary>
    public static string OfflineFolder => UserFolder.PathFor("bug_reports");

    /// <summary>Capture the current frame as a PNG, shrunk until it fits the
    /// screenshot cap, and open a BUG report with it, the description box
    /// focused ready to type.</summary>
    public void Capture(Gfx.Renderer renderer, UiContext ui, string pilot = "")
    {
        var (png, w, h) = CapturePng(renderer);
        OpenBug(ui, png, w, h, pilot);
    }

    /// <summary>The frame as a PNG small enough for the report's screenshot cap,
    /// halving until it fits.</summary>
    public static (byte[] Png, int W, int H) CapturePng(Gfx.Renderer renderer)
    {
        var (w, h, rgba) = renderer.ReadBackBuffer();
        var png = Gfx.PngWriter.EncodeRgba(w, h, rgba);
        while (png.Length > MaxScreenshotBytes && w > 64)
        {
            (w, h, rgba) = Halve(w, h, rgba);
            png = Gfx.PngWriter.EncodeRgba(w, h, rgba);
        }
        return (png, w, h);
    }

    /// <summary>Open a BUG report. The picture may be empty.</summary>
    public void OpenBug(UiContext ui, byte[] png, int width, int height, string pilot = "")
    {
        _screenshot = png;
        (_shotWidth, _shotHeight) = (width, height);
        _description = "";
        _target = pilot;
        _targetFixed = false;
        (_lineId, _quote, _note) = (0, "", "");
        _kind = ReportKindCode.Conduct;
        _category = ReportCategoryCode.Cheating;
        Type = ReportType.Bug;
        Open = true;
        ui.Focus(BoxId);
    }

    /// <summary>Open a PLAYER report over a specific thing: the pilot's name,
    /// or a chat line. Those reports never carry a picture.</summary>
    public void OpenFor(UiContext ui, string pilot, long lineId = 0, string quote = "")
    {
        _kind = lineId != 0 ? ReportKindCode.ChatLine : ReportKindCode.Conduct;
        (_target, _targetFixed) = (pilot, true);
        (_lineId, _quote, _note) = (lineId, quote, "");
        _category = lineId != 0 ? ReportCategoryCode.Harassment : ReportCategoryCode.Cheating;
        _screenshot = [];
        (_shotWidth, _shotHeight) = (0, 0);
        _description = "";
        Type = ReportType.Player;
        Open = true;
        ui.Focus(NoteId);
    }

    /// <summary>Switch between the two in-form options: a bug or a player.</summary>
    public void Select(UiContext ui, ReportType type)
    { Type = type; ui.Focus(type == ReportType.Bug ? BoxId
        : _target.Length == 0 && !_targetFixed ? PilotId : NoteId); }

    /// <summary>Close, dropping the form's input focus.</summary>
    public void Close(UiContext ui)
    {
        Open = false;
        if (ui.HasFocus(BoxId) || ui.HasFocus(NoteId) || ui.HasFocus(PilotId))
            ui.Focus(null);
    }

    /// <summary>One category as player text.</summary>
    public static string CategoryText(ReportCategoryCode c) => c switch
    {
        ReportCategoryCode.Harassment => Loc.T("Harassment"),
        ReportCategoryCode.Spam => Loc.T("Spam"),
        ReportCategoryCode.Offensive => Loc.T("Offensive"),
        ReportCategoryCode.Cheating => Loc.T("Cheating or bots"),
        ReportCategoryCode.RealMoneyTrading => Loc.T("Selling for money"),
        _ => Loc.T("Other"),
    };

    // ===== After it is sent =====

    /// <summary>A report's result as player text.</summary>
    public static string ReceiptText(CommandReceipt r) => r.Accepted
        ? Loc.T("Report sent. Staff will look at it. Thank you.")
        : r.Reason switch
        {
            ReasonCode.AlreadyReported => Loc.T("You already reported that. Staff will look at it."),
            // The line was real, but no longer exists to be judged.
            ReasonCode.ReportTargetMissing => Loc.T("That line can no longer be reported."),
            ReasonCode.UnknownPilot => Loc.T("No pilot by that name."),
            ReasonCode.RateLimited => Loc.T("Too many reports just now. Try again later."),
            _ => Loc.T("The report was not sent."),
        };

    /// <summary>The largest screenshot a report carries.</summary>
    const int MaxScreenshotBytes = 4 * 1024 * 1024;

    // ===== Drawing =====

    /// <summary>Draw the form (and any standing report toast).</summary>
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
        GameClient? online, Vec2 position, double now)
    {
        if (_awaitingReceipt)
        {
            // A bug report's answer is the first receipt that is not the one
            // seen before sending, compared by reference.
            var r = online?.LastReceipt;
            if (r != null && !ReferenceEquals(r, _receiptBefore))
            {
                _awaitingReceipt = false;
                Toast(r.Accepted
                    ? Loc.T("Bug report sent. Thank you.")
                    : r.Reason == ReasonCode.RateLimited
                        ? Loc.T("Too many reports just now. Try again in a few minutes.")
                        : Loc.T("The server did not accept the report."), now);
            }
        }

        if (online != _client) (_client, _receiptsSeen) = (online, online?.ReportReceipts ?? 0);
        if (online is { ReportReceipts: var r2 } && r2 != _receiptsSeen
            && online.ReportReceipt is { } rr)
        {
            _receiptsSeen = r2;
            Toast(ReceiptText(rr), now);
        }
        // A report's answer is a toast, not chat.
        ShownToast = _toast != null && now < _toastUntil ? _toast : null;
        if (_toast != null && now < _toastUntil)
        {
            var ts = small.Measure(_toast.AsSpan()) + 24f * ui.Scale;
            var tr = new UiRect((ui.Width - ts) / 2, 60 * ui.Scale, ts, small.LineHeight + 14 * ui.Scale);
            ui.Panel(tr);
            ui.Label(small, tr.X + 12 * ui.Scale, tr.Y + 7 * ui.Scale, _toast, Theme.Text);
        }

        if (!Open) return;

        var scale = ui.Scale;
        float margin = 16 * scale;
        var w = MathF.Round(MathF.Min(560 * scale, ui.Width - 32 * scale));
        var h = MathF.Round(MathF.Min(420 * scale, ui.Height - HudChrome.PanelTop(scale) - 16 * scale));
        var y0 = MathF.Round(MathF.Max(HudChrome.PanelTop(scale),
            MathF.Min(ui.Height * 0.20f, ui.Height - h - 16 * scale)));
        var panel = new UiRect(MathF.Round((ui.Width - w) / 2), y0, w, h);

        var shade = PanelChrome.Window(ui, "report", ref panel, title, margin);
        try
        {
            ui.Scrim(false);
            // Frame after the scrim so the stroke reads over it.
            var head = PanelChrome.Begin(ui, panel, title, body, Loc.T("Report"), "report",
                margin, 10f, Theme.Accent);
        if (head.Closed)
        {
            Close(ui);
            return;
        }
        PanelChrome.Hint(ui, ref head, small);
        // Client area; the border already insets the panel, so one margin each.
        var x = panel.X + margin;
        var y = head.Below + 8 * scale;

        float chipH = MathF.Round(small.LineHeight + 10 * scale);

        // Type: what kind of report this is.
        float tx = x;
        foreach (var (type, label) in (ReadOnlySpan<(ReportType, string)>)
            [(ReportType.Bug, Loc.T("A bug")), (ReportType.Player, Loc.T("A player"))])
        {
            float tw = MathF.Round(small.Measure(label.AsSpan()) + 24 * scale);
            if (ui.Button("report.type." + type.ToString().ToLowerInvariant(),
                    new UiRect(tx, y, tw, chipH), label, small, 4 * scale, true,
                    edge: Type == type ? Theme.Accent : null) && Type != type)
                Select(ui, type);
            tx += tw + 6 * scale;
        }
        y += chipH + 12 * scale;

        float bodyH = MathF.Round(body.LineHeight + 12 * scale);
        float sendW = MathF.Round(MathF.Max(110 * scale,
            body.Measure(Loc.T("Send").AsSpan()) + 24 * scale));
        var sendRect = new UiRect(panel.Right - margin - sendW, panel.Bottom - margin - bodyH, sendW, bodyH);

        if (Type == ReportType.Bug)
        {
            DrawBug(ui, body, small, online, position, now, panel, x, y, chipH, sendRect);
            return;
        }

        DrawPlayer(ui, body, small, online, now, panel, x, y, chipH, sendRect);
        }
        finally { shade.Dispose(); }
    }

    /// <summary>Draw the bug body: what happened, the screenshot note,
    /// the category chips, and the description box.</summary>
    void DrawBug(UiContext ui, UiFont body, UiFont small,
        GameClient? online, Vec2 position, double now, UiRect panel,
        float x, float y, float chipH, UiRect sendRect)
    {
        float scale = ui.Scale;
        float pad = x - panel.X;
        ui.Label(small, x, y, _screenshot.Length > 0
            ? Loc.T("What happened? Your screenshot is attached.")
            : Loc.T("What happened?"), Theme.TextDim);
        y += small.LineHeight + 8 * scale;

        // Category chips, wrapped, accent on the chosen one.
        float cx = x;
        foreach (var cat in BugCategories.Picker)
        {
            string label = Loc.T(char.ToUpperInvariant(cat[0]) + cat[1..]);
            float cw = MathF.Round(small.Measure(label.AsSpan()) + 18 * scale);
            if (cx + cw > panel.Right - pad && cx > x)
            {
                cx = x;
                y += chipH + 6 * scale;
            }
            if (ui.Button("bugreport.cat." + cat, new UiRect(cx, y, cw, chipH), label, small, 4 * scale, true,
                    edge: cat == _bugCategory ? Theme.Accent : null))
                _bugCategory = cat;
            cx += cw + 6 * scale;
        }
        y += chipH + 8 * scale;

        // Text box: the rest of the panel down to just above Send.
        var caption = _screenshot.Length > 0
            ? Loc.F("Also sent: {0}x{1} screenshot, build, sector, position, recent log lines, PC summary, your last minute of controls.", _shotWidth, _shotHeight)
            : Loc.T("Also sent: build, sector, position, recent log lines, PC summary, your last minute of controls.");
        var note = small.Wrap(caption, sendRect.X - 12 * scale - x);
        float noteH = note.Count * small.LineHeight;
        var box = new UiRect(x, y, panel.W - 2 * pad,
            MathF.Max(body.LineHeight + 12 * scale, sendRect.Y - 8 * scale - y));
        bool submit = ui.Named(Loc.T("Bug description")).TextBox(BoxId, box, ref _description, body, MaxDescription);

        // Screenshot note, bottom-left level with Send.
        float noteY = sendRect.Y + (sendRect.H - noteH) / 2;
        foreach (var line in note)
        {
            ui.Label(small, x, noteY, line, Theme.TextDim);
            noteY += small.LineHeight;
        }

        bool canSend = _description.Trim().Length > 0;
        if ((ui.Button("bugreport.send", sendRect, Loc.T("Send"), body, canSend) || submit) && canSend)
            SubmitBug(ui, online, position, now);
    }

    /// <summary>Draw the player body: who, why, and the notes box.</summary>
    void DrawPlayer(UiContext ui, UiFont body, UiFont small,
        GameClient? online, double now, UiRect panel,
        float x, float y, float chipH, UiRect sendRect)
    {
        float scale = ui.Scale;
        float pad = x - panel.X;
        if (_targetFixed)
        {
            ui.Label(body, x, y, Hud.Fit(body, Loc.F("Report {0}", _target),
                panel.W - 2 * pad), Theme.Text);
            y += body.LineHeight + 6 * scale;
        }
        else
        {
            var label = Loc.T("Pilot");
            ui.Label(small, x, y + 6 * scale, label, Theme.TextDim);
            float ex = x + small.Measure(label.AsSpan()) + 10 * scale;
            ui.Named(Loc.T("Pilot name")).TextBox(PilotId,
                new UiRect(ex, y, MathF.Min(280 * scale, panel.Right - pad - ex), body.LineHeight + 10 * scale),
                ref _target, body, MaxPilotName);
            y += body.LineHeight + 16 * scale;
        }

        if (_lineId != 0)
        {
            // From Chat: the line is attached, shown on one line and cut
            // short when it is too wide.
            string quote = small.Measure(_quote.AsSpan()) > panel.W - 2 * pad
                ? _quote[..Math.Max(0, Math.Min(_quote.Length, 70))] + "..." : _quote;
            ui.Label(small, x, y, "“" + quote + "”", Theme.Text);
            y += small.LineHeight + 4 * scale;
            ui.Label(small, x, y,
                Loc.T("The line and the lines around it go to staff."),
                Theme.TextDim);
            y += small.LineHeight + 8 * scale;
        }
        else
        {
            float kx = x;
            foreach (var (kind, label) in (ReadOnlySpan<(ReportKindCode, string)>)
                [(ReportKindCode.Conduct, Loc.T("Behaviour")),
                 (ReportKindCode.PilotName, Loc.T("Their name"))])
            {
                float kw = MathF.Round(small.Measure(label.AsSpan()) + 18 * scale);
                if (ui.Button("report.kind." + ((int)kind).ToString(),
                        new UiRect(kx, y, kw, chipH), label, small, 4 * scale, true,
                        edge: kind == _kind ? Theme.Accent : null))
                    _kind = kind;
                kx += kw + 6 * scale;
            }
            y += chipH + 8 * scale;
        }

        // Category chips, wrapped, accent on the chosen one.
        ui.Label(small, x, y, Loc.T("Why?"), Theme.TextDim);
        y += small.LineHeight + 4 * scale;
        float cx = x;
        foreach (var cat in Categories)
        {
            string label = CategoryText(cat);
            float cw = MathF.Round(small.Measure(label.AsSpan()) + 18 * scale);
            if (cx + cw > panel.Right - pad && cx > x)
            {
                cx = x;
                y += chipH + 6 * scale;
            }
            if (ui.Button("report.cat." + ((int)cat).ToString(), new UiRect(cx, y, cw, chipH), label, small, 4 * scale, true,
                    edge: cat == _category ? Theme.Accent : null))
                _category = cat;
            cx += cw + 6 * scale;
        }
        y += chipH + 10 * scale;

        // Notes: the rest of the panel down to just above Send.
        var notes = new UiRect(x, y, panel.W - 2 * pad,
            MathF.Max(body.LineHeight + 12 * scale, sendRect.Y - 10 * scale - y));
        bool submit = ui.Named(Loc.T("What happened (optional)")).TextBox(NoteId, notes, ref _note, body, 300);
        if (_note.Length == 0) ui.Label(small, notes.X + 8 * scale, notes.Y + 6 * scale,
            Loc.T("What happened (optional)"), Theme.TextDim);

        bool canSend = _target.Trim().Length > 0;
        if ((ui.Button("report.send", sendRect, Loc.T("Send"), body, canSend) || submit) && canSend)
        {
            // A player report needs the server: with no connection, say so
            // and close.
            if (online == null)
            {
                Toast(Loc.T("Reports need a connection to the server."), now);
                Close(ui);
                return;
            }
            // Feedback that the send actually happened, until the server's
            // reply lands.
            online.Report(_kind, _target.Trim(), _lineId, _category, _note.Trim());
            Toast(Loc.T("Sending report..."), now, seconds: 20);
            Close(ui);
        }
        }

    /// <summary>Send the bug report: over the connection (tagged with the
    /// screenshot, build, and place) when one is up, otherwise save it as a
    /// bundle to send later.</summary>
    void SubmitBug(UiContext ui, GameClient? online, Vec2 position, double now)
    {
        var text = _description.Trim();
        var logTail = CrashReporting.LogTailSnapshot();
        var hardware = CrashReporting.HardwareSummary();
        if (online != null)
        {
            _receiptBefore = online.LastReceipt;
            if (online.SendBugReport(text, _screenshot, _bugCategory, logTail: logTail, hardware: hardware))
            {
                _awaitingReceipt = true;
                Toast(Loc.T("Sending bug report..."), now, seconds: 30);
                Close(ui);
                return;
            }
        }
        try
        {
            var path = SaveOffline(text, _screenshot, position, _bugCategory, logTail, hardware);
            Toast(Loc.F("Saved offline: {0}", Path.GetFileName(path)), now);
        }
        catch (IOException e) { Toast(Loc.F("Could not save the report: {0}", e.Message), now); }
        Close(ui);
    }

    /// <summary>Save a bug as a metadata file plus, when there is one, its
    /// screenshot; returns the metadata path.</summary>
    public static string SaveOffline(string description, byte[] png, Vec2 position,
        string category = "", string logTail = "", string hardware = "")
    {
        Directory.CreateDirectory(OfflineFolder);
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var baseName = $"{stamp}_{Guid.NewGuid().ToString("N")[..8]}";
        if (png.Length > 0) File.WriteAllBytes(Path.Combine(OfflineFolder, baseName + ".png"), png);
        var meta = new
        {
            created = DateTime.UtcNow,
            description,
            build = "so-client/0.1",
            context = new GameContext { SectorId = "Sol (offline)", PositionX = position.X, PositionY = position.Y },
            category,
            hardware,
            logTail,
            screenshot = png.Length > 0 ? baseName + ".png" : null,
        };
        var metaPath = Path.Combine(OfflineFolder, baseName + ".json");
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, Json));
        return metaPath;
    }

    void Toast(string text, double now, double seconds = 4)
        { _toast = text; _toastUntil = now + seconds; }

    static (int W, int H, byte[]) Halve(int w, int h, byte[] rgba)
    {
        int ow = w / 2, oh = h / 2;
        var o = new byte[ow * oh * 4];
        for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++)
            {
                int Px(int dx, int dy, int ct) => rgba[((2 * y + dy) * w + 2 * x + dx) * 4 + ct];
                for (int ct = 0; ct < 4; ct++)
                    o[(y * ow + x) * 4 + ct] = (byte)((Px(0, 0, ct) + Px(1, 0, ct) + Px(0, 1, ct) + Px(1, 1, ct) + 2) / 4);
            }
        return (ow, oh, o);
    }

    /// <summary>Every category the picker can offer, in order.</summary>
    static readonly ReportCategoryCode[] Categories = Enum.GetValues<ReportCategoryCode>();

}
