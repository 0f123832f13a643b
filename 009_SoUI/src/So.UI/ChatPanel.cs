namespace So.UI;

/// <summary>
/// The local chat log, a shell service the host keeps and the transcript
/// reads from every frame.
///
/// Each line keeps the time it arrived; each frame walks the log from
/// newest to oldest and stops at the first line that has faded out.
/// </summary>
public sealed class ChatPanel
{
    /// <summary>How long a line shows before it starts to fade.</summary>
    public const double VisibleSeconds = 10.0;

    /// <summary>The fade length after <see cref="VisibleSeconds"/>.</summary>
    public const double FadeSeconds = 1.5;

    /// <summary>
    /// How many lines the log keeps at most; the oldest drop off first.
    /// </summary>
    public const int MaxLines = 100;

    /// <summary>Lines shown closed.</summary>
    public const int ShownClosed = 6;

    /// <summary>Lines shown with the input open.</summary>
    public const int ShownOpen = 12;

    /// <summary>The input box's widget id.</summary>
    public const string InputId = "chat.input";

    /// <summary>Whether the typing line is open.</summary>
    public bool Open { get; private set; }

    /// <summary>Lines currently held, for the host's sanity checks and tests.</summary>
    public int Count => _lines.Count;

    /// <summary>The draft, as last typed.</summary>
    public string Draft => _draft;

    /// <summary>A line picked for reporting by clicking its sender's name, for the host to file with the server.</summary>
    public (string Sender, string Text, long LineId)? ReportPick { get; set; }

    /// <summary>The global chat input's capacity, for the host's client-side check.</summary>
    public int MaxInput { get; init; } = 200;

    /// <summary>
    /// How to draw a speaker's face by name, into the given cell at the
    /// given alpha. Null is no face.
    /// </summary>
    public Action<DrawList, string, UiRect, float>? DrawFace { get; set; }

    /// <summary>Records a line as it arrives.</summary>
    public void Add(string sender, string text, ChatLineStyle style, double now,
        long lineId = 0, string? face = null)
    {
        _lines.Add(new Line(sender, text, style, now, lineId, face));
        // Lines are appended, so index 0 is always the oldest.
        if (_lines.Count > MaxLines)
            _lines.RemoveAt(0);
    }

    /// <summary>Opens the input and puts the caret in it.</summary>
    public void OpenInput(UiContext ui)
    {
        Open = true;
        // Focus must land here, otherwise the next Draw sees the box without focus and closes it
        // at once.
        ui.Focus(InputId);
    }

    /// <summary>Shuts the input without sending.</summary>
    public void Close(UiContext ui)
    {
        Open = false;
        // Focus is cleared only when the chat box holds it, so closing never takes focus from
        // another widget.
        if (ui.HasFocus(InputId))
            ui.Focus(null);
    }

    /// <summary>The opacity a line has left after <paramref name="age"/> seconds.</summary>
    public static float Opacity(double age, bool open)
    {
        if (open || age <= VisibleSeconds) return 1f;
        // For example, age 10.75 gives 1 - 0.75 / 1.5 = 0.5, and age 11.5 or more gives 0.
        return (float)Math.Clamp(1 - (age - VisibleSeconds) / FadeSeconds, 0, 1);
    }

    /// <summary>
    /// Draws the panel bottom-left and returns the chat text Enter sent, or
    /// null. A slash line goes unparsed; the host reads a leading `/` as a
    /// command, the same as anywhere else.
    /// </summary>
    public string? Draw(UiContext ui, UiFont font, float x, float bottom, float width, double now)
    {
        float s = ui.Scale;
        float pad = 8 * s;
        string? sent = null;
        float lineBottom = bottom;

        if (Open)
        {
            float h = font.LineHeight + 2 * pad;
            var rect = new UiRect(x, bottom - h, width, h);
            bool enter = ui.TextBox(InputId, rect, ref _draft, font, maxLength: MaxInput);
            if (_draft.Length == 0)
                ui.Label(font, rect.X + pad + 6 * s, rect.Y + pad,
                    "Say something to the sector · Enter sends · Esc closes", Theme.TextDim);

            if (enter)
            {
                // A draft of only whitespace is discarded rather than sent.
                if (_draft.Trim().Length > 0) sent = _draft;
                _draft = "";
                // This also gives up focus, so the box stops taking keys until it is opened again.
                Close(ui);
            }
            else if (!ui.HasFocus(InputId))
            {
                // Click-away and Escape both land here on the next frame.
                Close(ui);
            }
            // While typing, the log stacks above the input box with a small gap.
            lineBottom = rect.Y - 4 * s;
        }

        var rows = new List<(string Text, string Prefix, uint Color, float Alpha, Line Origin)>();
        // This limit counts wrapped rows, not messages. A long message can use up the whole
        // budget.
        int shown = Open ? ShownOpen : ShownClosed;
        float wrapWidth = width - 2 * pad;
        // Newest first, wrapping back.
        for (int i = _lines.Count - 1; i >= 0 && rows.Count < shown; i--)
        {
            Line line = _lines[i];
            float alpha = Opacity(now - line.Time, Open);
            // The log is in arrival order and opacity only falls with age, so the first faded line
            // ends the walk. With the input open every alpha is 1, and only the row limit stops
            // it.
            if (alpha <= 0f) break; // older lines are older still

            string prefix = line.Style == ChatLineStyle.Player ? line.Sender + ": "
                : line.Style == ChatLineStyle.Server ? "Server: " : "";
            uint color = line.Style switch
            {
                ChatLineStyle.Player => Theme.Text,
                ChatLineStyle.Server => Theme.Warning,
                _ => Theme.TextDim,
            };
            // A face takes the first row's indent; continuations stay flush.
            var wrapped = font.Wrap(prefix + line.Text, wrapWidth - FaceIndent(line, font, s));
            // Rows are collected bottom-up, so a line's wrapped pieces go in last piece first. The
            // draw loop then moves upward, placing piece 0, which carries the prefix, on top.
            for (int j = wrapped.Count - 1; j >= 0 && rows.Count < shown; j--)
                rows.Add((wrapped[j], j == 0 ? prefix : "", color, alpha, line));
        }

        if (rows.Count > 0)
        {
            float lh = font.LineHeight;
            // The top of the row block sizes the backdrop that is drawn only while the input is
            // open.
            float top = lineBottom - rows.Count * lh - pad;
            if (Open)
                ui.Draw.Rect(new UiRect(x, top - pad, width, lineBottom - top + pad),
                    Theme.Rgba(9, 14, 24, 150));

            foreach (var (text, prefix, color, alpha, line) in rows)
            {
                lineBottom -= lh;
                float tx = x + pad;
                // The speaker's face, once their sheet is cached.
                float indent = FaceIndent(line, font, s);
                // A non-zero indent means FaceIndent already saw a drawer and a face, so the
                // null-forgiving calls hold. The prefix test limits the face to a line's first
                // row.
                if (indent > 0 && prefix.Length > 0 && alpha > 0.05f)
                    DrawFace!(ui.Draw, line.Face!,
                        new UiRect(tx, lineBottom + 1, lh - 2, lh - 2), alpha);
                tx += indent;
                uint shadow = Fade(Theme.Rgba(0, 0, 0, 200), alpha);
                // Only a first row that still begins with the whole prefix gets two colours. If
                // wrapping splits the prefix, for example because of a long sender name, the row
                // is drawn plainly.
                if (prefix.Length > 0 && text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // The sender's name in colour, the rest of the line in
                    // the message's.
                    uint nameColor = color == Theme.Warning ? Theme.Warning : Theme.Accent;
                    ui.Draw.Text(font, tx + s, lineBottom + s, text, shadow);
                    // The measured width of the prefix places the message body and also sizes the
                    // report click area over the name.
                    float w = ui.Draw.Text(font, tx, lineBottom, prefix, Fade(nameColor, alpha));
                    // The StartsWith check above guarantees the prefix fits, so this slice is
                    // always in range.
                    ui.Draw.Text(font, tx + w, lineBottom, text[prefix.Length..], Fade(color, alpha));
                    // Clicking the name of a line that carries an id picks
                    // that line for a report.
                    if (line.LineId != 0 && alpha > 0.5f
                        && ui.Named(Loc.F("Report {0}", line.Sender))
                            .ClickArea("chat.report." + line.LineId, new UiRect(tx, lineBottom, w, lh)))
                        ReportPick = (line.Sender, line.Text, line.LineId);
                }
                else
                {
                    ui.Draw.Text(font, tx + s, lineBottom + s, text, shadow);
                    ui.Draw.Text(font, tx, lineBottom, text, Fade(color, alpha));
                }
            }
        }
        return sent;
    }

    /// <summary>A colour with its alpha channel scaled by <paramref name="alpha"/>.</summary>
    private static uint Fade(uint rgba, float alpha)
        => (rgba & 0x00FFFFFF) | (uint)MathF.Round((rgba >> 24) * alpha) << 24;

    /// <summary>
    /// The indent a line's speaker face takes, zero when the line has no
    /// face or faces are not being drawn.
    /// </summary>
    private float FaceIndent(Line line, UiFont font, float s)
        => DrawFace is not null && line.Face is not null && line.Style == ChatLineStyle.Player
            ? font.LineHeight + 3 * s : 0;

    private readonly record struct Line(
        string Sender, string Text, ChatLineStyle Style, double Time, long LineId = 0,
        string? Face = null);

    private readonly List<Line> _lines = new();
    private string _draft = "";
}
