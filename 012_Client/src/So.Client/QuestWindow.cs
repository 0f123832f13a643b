using So.Contracts;
using So.ClientCore;
using So.Sim.Logistics;
using So.UI;

namespace So.Client;

/// <summary>Your story in a window of its own: a held job's card, or the full brief of an offer.
///  It only reads the same rows the journal and the board do.</summary>
internal sealed class QuestWindow : IFullPanel
{
    /// <summary>Named panel notices the bridge turns into these windows.</summary>
    public static class NoticeKeys
    {
        public const string Intro = "intro";
        public const string Story = "story";
    }

    public bool Open { get; private set; }
    public string JobId { get; private set; } = "";
    /// <summary>True while this window shows a job's full brief for a not-yet-taken offer.</summary>
    public bool Offer { get; private set; }
    /// <summary>True while the offer is read from the current dock's board, so Accept is live.
    ///  False when the window shows a kept copy: the brief stays readable, the taking is refused.</summary>
    public bool Takeable { get; private set; }
    private JobInfo? _offer;

    /// <summary>Opens the window on a held job.</summary>
    public void Show(string jobId)
    {
        // Offer is cleared so Draw reads the journal's held entries. Takeable is left as it was,
        // since it is only read while Offer is true.
        JobId = jobId;
        Open = true;
        Offer = false;
        _offer = null;
    }

    /// <summary>Opens the window on an offer; a window already open on something else is replaced.</summary>
    public void ShowOffer(JobInfo offer, bool takeable = true)
    {
        // The offer is copied here so a read-only window still has its brief after the board moves
        // on.
        JobId = offer.Id;
        _offer = offer;
        Takeable = takeable;
        Open = true;
        Offer = true;
    }

    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>The job a notice names, resolved against the current board: for the intro the first
    ///  active intro job; for the story the first active story job in the given system (any system
    ///  when it is 0), else any active job; otherwise the job whose id is the key.</summary>
    public static string? Resolve(IReadOnlyList<JobInfo> jobs, string subjectKey, uint system = 0)
    {
        // Only Active jobs count for the named notices. A job id key below is matched whatever its
        // status.
        static bool Live(JobInfo j) => j.Status == JobStatusCode.Active;
        switch (subjectKey)
        {
        case NoticeKeys.Intro:
            return jobs.FirstOrDefault(j => Live(j) && IntroChain.IsIntro(j.Id))?.Id;
        case NoticeKeys.Story:
            // With no matching story job, this falls back to the first active job of any kind,
            // story or not.
            var j = jobs.FirstOrDefault(j => Live(j) && StoryLines.Parse(j.Id) is not null
                    && (system == 0 || j.TargetSystem == system || j.IssuerSystem == system))
                ?? jobs.FirstOrDefault(Live);
            return j?.Id;
        default:
            // Null when the id is not on the list, so a notice for a job already gone opens
            // nothing.
            return jobs.FirstOrDefault(j => j.Id == subjectKey)?.Id;
        }
    }

    /// <summary>The window, or nothing if it is closed or the job is no longer held: a window that
    ///  outlives its job closes itself rather than drawing an empty card. A takeable offer is read
    ///  from the docked board's current offers.</summary>
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online,
        LogisticsPanel journal)
    {
        if (!Open) return;
        JobInfo? offered = null;
        MissionEntry? e;
        if (Offer)
        {
            // A takeable offer only counts while it still sits in the dock's current board.
            var o = Takeable ? online.DockedBody != null ? online.Board?.Offers.FirstOrDefault(o => o.Id == JobId) : null
                : _offer;
            offered = o;
            // Built from a one-item list so the offer gets the same entry shape and card as a held
            // job.
            e = o == null ? null : MissionJournal.Build([o], online.Galaxy, online.SystemId,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), LogisticsPanel.Room(online), null, null, online).FirstOrDefault();
        }
        else e = LogisticsPanel.Entries(online).FirstOrDefault(e => e.Id == JobId);
        // Covers a held job that was dropped and an offer that left the board, so no empty card is
        // drawn.
        if (e == null) { Close(); return; }

        // Set every frame, and to null for held jobs, so the journal never keeps an offer from an
        // earlier window.
        journal.WindowOffer = offered;
        float s = ui.Scale, m = 18 * s;
        float w = MathF.Min(640 * s, ui.Width - 32 * s), inner = w - 2 * m;
        // The card's height, measured from its known text.
        float h = journal.MissionCardHeight(ui, body, small, online, e, inner, true);
        float titleBand = MathF.Max(title.LineHeight, 28 * s) + 12 * s;
        float rowH = small.LineHeight + 10 * s;
        // The accept row adds its height plus a 10-unit gap only when an offer is shown.
        var r = HudChrome.FullPanel(ui, w, m + titleBand + h + (offered is null ? 0f : rowH + 10 * s) + m);
        using var win = PanelChrome.Window(ui, "quest", ref r, title, m);
        var cls = PanelChrome.Begin(ui, r, title, body, e.Title, "quest", m);
        if (cls.Closed) { Close(); return; }
        uint col = MissionMarks.Colour(e.Category);
        // A 3-unit stripe in the category colour, 6 units above the card's top edge.
        ui.Draw.Rect(new UiRect(r.X + m, r.Y + m + titleBand - 6 * s, inner, 3 * s), col);
        journal.DrawMissionCard(ui, body, small, online, e, new UiRect(r.X + m, r.Y + m + titleBand, inner, h),
            Environment.TickCount64 / 1000.0, window: true);
        if (offered is null) return;
        // Accept lives on the window itself. A window left on a kept copy is read-only, and says
        // so where Accept would have stood.
        if (!Takeable)
        {
            // Centred in the row where Accept would be. At scale 1 the offset is (rowH - line
            // height) / 2 = 5.
            ui.Label(small, r.X + m, r.Y + m + titleBand + h + 10 * s + (rowH - small.LineHeight) / 2,
                Hud.Fit(small, StoryLines.OfferOf(offered.Id) != null ? Loc.T("Dock at a port in this story's space to start it from its board.")
                    : Loc.T("Read only: dock at its port to take it."),
                    inner), Theme.TextDim);
            return;
        }
        var accept = Loc.T("Accept");
        // At least 120 units wide, or the text plus 15 units each side.
        float bw = MathF.Max(120 * s, small.Measure(accept) + 30 * s);
        string? gate = LogisticsPanel.AcceptGate(online.Skills, offered);
        // With no board, MaxActive counts as 0, so the limit reads as reached and Accept stays
        // off.
        bool full = online.Jobs.Length >= (online.Board?.MaxActive ?? 0);
        if (ui.Button("quest.take." + offered.Id, new UiRect(r.Right - m - bw, r.Y + m + titleBand + h + 10 * s, bw, rowH),
                accept, small, 4 * s, gate == null && !full, edge: Theme.Accent)) online.AcceptJob(offered.Id);
    }
}
