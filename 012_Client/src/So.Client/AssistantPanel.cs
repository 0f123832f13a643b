using So.Assistant;
using So.Contracts;
using So.UI;
namespace So.Client;

/// <summary>The HUD's single question box: your words in, a confirm-or-cancel card out.</summary>
public sealed class AssistantPanel : IFullPanel
{
    public Func<string, string> T { get; init; } = Loc.Translator;
    public const string InputId = "assistant.input";
    public const int MaxInput = 200;

    private string _draft = "";

    public bool Open { get; private set; }
    public bool HelpMode { get; set; }
    public string Draft => _draft;
    /// <summary>The question just submitted, trimmed.</summary>
    public string Asked { get; private set; } = "";

    public void Show(UiContext ui, bool help = false)
    {
        Open = true;
        HelpMode = help;
        ui.Focus(InputId);
    }

    /// <summary>Close the box, releasing the input focus with it if the box held it.</summary>
    public void Close(UiContext ui)
    {
        Open = false;
        if (ui.HasFocus(InputId)) ui.Focus(null);
    }

    /// <summary>Set the draft from outside, so the game can put up a sentence a button already meant
    /// rather than sending it: the same question is then one edit away instead of needing retyping.</summary>
    public void SetDraft(string text)
    {
        _draft = text;
    }

    /// <summary>Draw the box and return what was asked of it this frame. Empty while closed, so the
    /// caller can run it unconditionally. <c>pending</c> is a question still in flight; a reply that
    /// carries a title or lines shows them, with its plan's cost and the buttons it needs, here.</summary>
    public AssistantAction Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
        AssistantReply? reply, bool pending, bool underFire, string receipt = "")
    {
        // Returns before any layout or input, so a closed box draws nothing and leaves the draft
        // and focus alone.
        if (!Open) return AssistantAction.None;

        var s = ui.Scale;
        var pad = 14f * s;
        // Capped at 680 scaled units, otherwise the screen less a 16-unit margin each side. At
        // scale 1 on a 600-wide screen that gives 568.
        var width = MathF.Min(680f * s, ui.Width - 32f * s);
        var x = (ui.Width - width) / 2f;
        var rowH = body.LineHeight + 16f * s;
        // The bottom edge of the reply window. The input row is hung just above it.
        var top = ui.Height - 150f * s;
        var action = AssistantAction.None;

        // Lay the answer out first: the box is as tall as what it holds.
        var lines = new List<(string Text, UiFont Font, uint Colour)>();
        var textWidth = width - 2f * pad;
        void add(string text, UiFont font, uint colour)
        {
            foreach (var wrapped in font.Wrap(text, textWidth))
                lines.Add((wrapped, font, colour));
        }
        if (pending)
        {
            add(T("Working it out..."), body, Theme.TextDim);
        }
        else if (reply is not null)
        {
            add(KeyBindings.Expand(Strings.Render(reply.Title, T)), title, KindColour(reply.Kind));
            foreach (var line in reply.Lines)
                add(KeyBindings.Expand(Strings.Render(line, T)),
                    body, line.Key.StartsWith("line.limited") ? Theme.Warning : Theme.Text);
            // Help answers carry only article ids: the articles are looked up and drawn here.
            foreach (var id in reply.HelpIds)
            {
                var entry = HelpCorpus.Default.Find(id);
                // An id the corpus does not know is skipped, not drawn as an empty article.
                if (entry is null) continue;
                add(T(entry.Title), body, Theme.Accent);
                foreach (var paragraph in entry.Body)
                    add(KeyBindings.Expand(T(paragraph)), body, Theme.Text);
            }
            // This is the same condition Buttons uses, so the cost line and Confirm/Cancel always
            // appear together.
            if (reply.Kind is AssistantReplyKind.Preview or AssistantReplyKind.Answer
                && reply.PlanId != Guid.Empty)
                add(CostLine(reply), small,
                    reply.Risk == AssistantRisk.Consequence ? Theme.Warning : Theme.TextDim);
            // A note of what came of the player's last confirmation follows the reply.
            if (receipt.Length > 0) add(receipt, small, Theme.TextDim);
        }
        else
        {
            add(T(HelpMode
                ? "Help mode: ask how to do something, for example \"how do I mine?\""
                : "Type what you want, for example \"buy 10 water ice\" or \"jump to Alpha Centauri\"."),
                body, Theme.TextDim);
        }

        // Confirm/Cancel for a plan, or the game's own action and Close. Only shown once a reply
        // is in hand.
        var buttons = Buttons(reply, pending);
        var buttonRowH = body.LineHeight + 12f * s;
        // Line heights plus the button row and its 10-unit gap, plus padding top and bottom. Three
        // 20-high lines with a 32-high button row at scale 1 give 60 + 42 + 28 = 130.
        var contentH = lines.Sum(l => l.Font.LineHeight)
            + (buttons.Count > 0 ? buttonRowH + 10f * s : 0f) + 2f * pad;

        // The assistant's own window: the reply stands on the strip above the input box.
        var inputRect = new UiRect(x, top - rowH - 8f * s - contentH, width, contentH);
        var replyRect = new UiRect(x, inputRect.Y, width, top - inputRect.Y);
        // replyRect is passed by ref, so its position after this call is the one to draw at. x,
        // top and the content rect are re-read from it below.
        using var win = PanelChrome.Window(ui, "assistant", ref replyRect, pad + title.LineHeight);
        x = replyRect.X;
        top = replyRect.Bottom;
        // Only the position follows the window; the width and height laid out above are kept.
        inputRect = inputRect with { X = replyRect.X, Y = replyRect.Y };
        var rect = inputRect;
        ui.Draw.RoundRect(rect, 8f * s, Theme.Backing(235));
        ui.Panel(rect, 8f * s,
            reply is { Kind: AssistantReplyKind.Danger } ? Theme.Hostile : null);

        var lineY = rect.Y + pad;
        foreach (var (text, font, colour) in lines)
        {
            ui.Label(font, rect.X + pad, lineY, text, colour);
            lineY += font.LineHeight;
        }
        if (buttons.Count > 0)
        {
            lineY += 10f * s;
            var bx = rect.X + pad;
            foreach (var (id, label, which) in buttons)
            {
                var w = body.Measure(label) + 28f * s;
                if (ui.Button($"assistant.{id}", new UiRect(bx, lineY, w, buttonRowH), label, body,
                    6f * s, true, which == AssistantAction.Cancel ? Theme.TextDim
                        : which == AssistantAction.Confirm ? Theme.Accent : null))
                    action = which;
                bx += w + 8f * s;
            }
            // This sits inside the button block, so Report only shows next to Confirm/Cancel or a
            // client action, and never while a question is in flight.
            if (reply is not null && reply.RequestId != Guid.Empty && !pending)
            {
                var reportLabel = T("Report this answer");
                var reportW = small.Measure(reportLabel) + 16f * s;
                if (ui.Button("assistant.report",
                    new UiRect(rect.Right - pad - reportW, lineY + (buttonRowH - small.LineHeight - 8f * s) / 2f,
                        reportW, small.LineHeight + 8f * s), reportLabel, small, radius: 4f * s))
                    action = AssistantAction.Report;
            }
        }

        // The input row sits on the reply window's bottom edge and is one row high.
        var boxRect = new UiRect(x, top - rowH, width, rowH);
        // Named scopes the box to its own panel.
        var submitted = ui.Named(T("Ask the assistant")).TextBox(InputId, boxRect, ref _draft, body,
            MaxInput);
        // The hint only shows while the draft is empty, so it never overlaps typed text.
        if (_draft.Length == 0)
        {
            ui.Label(body, boxRect.X + 14f * s, boxRect.Y + 8f * s,
                HelpMode ? T("Ask a question · Enter asks · Esc closes")
                         : T("Ask the assistant · Enter asks · Esc closes"), Theme.TextDim);
        }
        // The mode toggle belongs to the box, so it stays in reach while typing.
        var helpLabel = HelpMode ? T("Help mode on") : T("Help mode");
        var helpW = small.Measure(helpLabel) + 16f * s;
        if (ui.Button("assistant.mode",
            new UiRect(boxRect.Right - helpW - 6f * s, boxRect.Y + (rowH - small.LineHeight - 8f * s) / 2f,
                helpW, small.LineHeight + 8f * s), helpLabel, small, 4f * s, true,
            HelpMode ? Theme.Accent : null))
        {
            HelpMode = !HelpMode;
            // Hands focus back to the input so typing carries on after the click.
            ui.Focus(InputId);
        }
        if (underFire)
            ui.Label(small, boxRect.X, boxRect.Bottom + 4f * s,
                T("Under fire: your ship keeps coasting while you type."), Theme.Hostile);

        // A blank or whitespace-only submit is ignored and the draft is kept. A real one overrides
        // any button action from this frame.
        if (submitted && _draft.Trim().Length > 0)
        {
            Asked = _draft.Trim();
            _draft = "";
            action = AssistantAction.Ask;
        }
        return action;
    }

    private List<(string Id, string Label, AssistantAction Action)> Buttons(
        AssistantReply? reply, bool pending)
    {
        var result = new List<(string, string, AssistantAction)>();
        // No buttons while a question is pending or before any reply.
        if (reply is null || pending) return result;
        // A plan takes precedence over a client action when a reply carries both.
        if ((reply.Kind is AssistantReplyKind.Preview or AssistantReplyKind.Answer)
            && reply.PlanId != Guid.Empty)
        {
            result.Add(("confirm", T("Confirm"), AssistantAction.Confirm));
            result.Add(("cancel", T("Cancel"), AssistantAction.Cancel));
        }
        else if (reply.ClientAction.Length > 0)
        {
            // A solution the game itself can do (open the escape tutorial): one button carries it.
            result.Add(("open", ActionLabel(reply.ClientAction), AssistantAction.ClientAction));
            result.Add(("cancel", T("Close"), AssistantAction.Cancel));
        }
        return result;
    }

    /// <summary>The label for an action the game does itself: a fixed string keyed after the verb,
    /// so the serialized tree can carry it rather than translated text. One per verb, because an
    /// unrecognized one is still owed a sensible name.</summary>
    public string ActionLabel(string action)
    {
        if (action == "open_tutorial") return T("Play the escape again");
        if (action == "insure") return T("Insure this ship (spends credits)");
        if (action == "pay_fine") return T("Pay the fine (spends credits)");
        if (action == "return_home") return T("Show what I keep and lose");
        if (action == "pod_status") return T("Show my pod");
        if (action.StartsWith("cancel_order:", StringComparison.Ordinal)
            || action.StartsWith("cancel_supply:", StringComparison.Ordinal))
            return T("Cancel the order");
        // Any panel a verb names gets a sensible label from the one panel table, rather than the
        // bare "Open".
        if (action.StartsWith("panel:", StringComparison.Ordinal)
            && Strings.EnglishText.TryGetValue($"panel.{action[6..]}", out var panel))
            return string.Format(T("Open {0}"), T(panel));
        return T("Open");
    }

    private string CostLine(AssistantReply r)
    {
        var risk = r.Risk switch
        {
            AssistantRisk.None => T("Free and reversible"),
            AssistantRisk.Consequence => T("Spends credits or goods, or sends ships out"),
            _ => T("Opens a screen"),
        };
        var cost = r.Cost > 0 ? string.Format(T("Cost about {0:N0} cr"), r.Cost)
            : r.Cost < 0 ? string.Format(T("Earns about {0:N0} cr"), -r.Cost)
            : T("No cost");
        return $"{cost} · {risk} · {T("Nothing happens until you confirm")}";
    }

    /// <summary>
    /// Kinds not listed, such as Preview, take the accent colour.
    /// </summary>
    private static uint KindColour(AssistantReplyKind kind) => kind switch
    {
        AssistantReplyKind.Danger => Theme.Hostile,
        AssistantReplyKind.Answer or AssistantReplyKind.NotUnderstood or AssistantReplyKind.Failed => Theme.Warning,
        AssistantReplyKind.Changed => Theme.Good,
        _ => Theme.Accent,
    };
}
