using So.Assets;
using So.Contracts;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Fleet;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// The workshop. Four sections: assemble something, research something, see
/// what you could build from what you already hold, and keep an eye on the
/// work under way here.
/// </summary>
internal sealed partial class CraftingPanel : IFullPanel
{
    /// <summary>
    /// Draws the hangar line and the orders list. It returns at most one request a frame: when
    /// several buttons fire, the last one drawn wins. It returns null while the industry view is
    /// still loading.
    /// </summary>
    private CraftingRequest? DrawQueue(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y,
        IndustryView? industry, CraftingView view, long nowMs)
    {
        CraftingRequest? request = null;
        float K = ui.Scale;

        if (industry is null)
        {
            ui.Label(small, r.X + pad, y, Loc.T("Loading..."), Theme.Accent);
            return null;
        }

        // What this is here is worth knowing before the list: a hangar's slots are
        // yours, a visit's are on someone else's time.
        string capacity = industry.Berth
            ? Loc.F("Your hangar here: {0} work slots{1}  ·  cancelling started work loses {2:0}% of its materials",
                industry.Slots, industry.Upgraded ? Loc.T(" · upgraded hangar")
                    : industry.UpgradeReadyAtMs > nowMs ? Loc.T(" · upgrade under way") : "",
                100.0 * industry.CancelLoss)
            : Loc.F("No hangar of yours here: one visiting work slot  ·  cancelling started work loses {0:0}% of its materials",
                100.0 * industry.CancelLoss);
        // The upgrade is offered only for your own hangar, not yet upgraded, with no upgrade
        // pending. A nonzero ready time means one was started.
        bool canUpgrade = industry.Berth && !industry.Upgraded && industry.UpgradeReadyAtMs == 0;
        float upgradeW = Em.ButtonW(ui, small, Loc.T("Upgrade this hangar"), 190f, 20f);
        float capacityRow = Em.Row(ui, small, 26f, 1, 8f);
        // The text gives up the button's width and gap only when the button is drawn.
        ui.Label(small, r.X + pad, y + (capacityRow - small.LineHeight) / 2f, Hud.Fit(small, capacity,
            r.W - 2f * pad - (canUpgrade ? upgradeW + 12f * K : 0f)), Theme.TextDim);
        if (canUpgrade &&
            ui.Button("craft.upgrade", new UiRect(r.Right - pad - upgradeW, y, upgradeW, capacityRow),
                Loc.T("Upgrade this hangar"), small)) request = new CraftingRequest.UpgradeHangar();
        y += capacityRow + 8f * K;

        ui.Label(small, r.X + pad, y, Loc.F("Orders {0}/{1}", industry.QueueOrders, industry.QueueCap),
            Theme.TextDim);
        y += small.LineHeight + 4f * K;

        // With nothing running or waiting, the empty state replaces the list. An upgrade clicked
        // above is still returned.
        if (industry.Jobs.Length == 0 && industry.Queue.Length == 0)
        {
            if (StationChrome.Empty(ui, body, small, r.X + pad, y, r.W - 2f * pad,
                Loc.T("Nothing waiting. Build something from Make."), Loc.T("Make something"), "craft.orders.make"))
                _section = WorkshopSection.Make;
            return request;
        }

        // The work under way comes first, each with how far through it is. What is
        // waiting comes after, in order, with the moving buttons on what is the
        // pilot's own. Built one rank at a time, because one list holds both.
        float rowH = Em.Row(ui, body, 28f, 1, 6f);
        float cancelW = Em.ButtonW(ui, small, Loc.T("Cancel"), 80f, 16f);
        float collectW = Em.ButtonW(ui, small, Loc.T("To storage"), 110f, 16f);
        float moveW = Em.ButtonW(ui, small, "v", 34f, 12f);
        // Soonest to finish goes on top.
        var jobs = industry.Jobs.OrderBy(j => j.FinishesAtMs).ToArray();
        // The gap between the two groups appears only when both have rows, so one alone sits
        // flush.
        float jobsGap = jobs.Length != 0 && industry.Queue.Length != 0 ? 8f * K : 0f;

        // A long work floor is a long list, and the panel is sized for four
        // conditions below it.
        UiRect listView = new(r.X + pad - 4f * K, y, r.W - 2f * pad + 8f * K,
            MathF.Max(rowH, r.Bottom - pad - y));

        string Where(uint sys, uint dd) =>
            sys != view.SystemId || dd != view.BodyId ? Loc.T("elsewhere") : Loc.T("here");

        bool Visible(float rowY) => rowY + rowH >= listView.Y && rowY <= listView.Bottom;

        // The content height counts every row, drawn or not, so the scroll range covers the whole
        // list.
        float start = _ordersList.Begin(ui, listView, (jobs.Length + industry.Queue.Length) * rowH + jobsGap);
        // Clicks count only while the mouse is inside the list, so a button scrolled out under the
        // clip edge can't fire.
        bool hovering = listView.Contains(ui.Mouse);

        float nameX = r.X + pad;
        float rightEdge = r.Right - pad - 10f * K;
        float nameW = MathF.Min(300f * K, (rightEdge - nameX) * 0.36f);
        foreach (var j in jobs)
        {
            // The row position advances before the visibility test, so skipped rows still take
            // their space.
            float rowTop = start;
            start += rowH;
            if (!Visible(rowTop)) continue;

            // A span of at least 1 ms avoids dividing by zero when start equals finish. For
            // example, started at 1000, finishing at 5000, now 3000 gives 0.5.
            long span = Math.Max(1, j.FinishesAtMs - j.StartedAtMs);
            double frac = Math.Clamp((double)(nowMs - j.StartedAtMs) / span, 0, 1);
            ui.Label(body, nameX, rowTop + (rowH - body.LineHeight) / 2f,
                Hud.Fit(body, Loc.F("{0} x{1}", Name(j.Job), j.Runs), nameW), Theme.Text);

            float barX = nameX + nameW + 10f * K;
            float barW = MathF.Min(160f * K, (rightEdge - barX) * 0.30f);
            ui.Meter(new UiRect(barX, rowTop + (rowH - 6f * K) / 2f, barW, 6f * K), frac,
                frac >= 1 ? Theme.Good : Theme.Accent);

            string when = nowMs >= j.FinishesAtMs ? Loc.T("Done") : Loc.F("{0} left", Duration((j.FinishesAtMs - nowMs) / 1000.0));
            // A job from an order can be cancelled. A job with no order is collected instead.
            float tailW = j.OrderId != Guid.Empty ? cancelW : collectW;
            float textX = barX + barW + 10f * K;
            ui.Label(small, textX, rowTop + (rowH - small.LineHeight) / 2f,
                Hud.Fit(small, Loc.F("{0} · {1}{2}", when, Where(j.SystemId, j.BodyId), j.Xp ? "" : Loc.T(" · no XP")),
                    rightEdge - tailW - 10f * K - textX), Theme.TextDim);

            if (j.OrderId != Guid.Empty &&
                ui.Named(Loc.F("Cancel the order for {0}", Name(j.Job))).Button(
                    $"queue.cancel.run.{j.Slot}", new UiRect(rightEdge - cancelW, rowTop + 1f * K, cancelW, rowH - 2f * K),
                    Loc.T("Cancel"), small) && hovering)
                request = new CraftingRequest.Queue(QueueCommandCode.Cancel, j.OrderId);
            // Collecting works only where the job ran, and only once it is finished.
            if (j.OrderId == Guid.Empty && j.SystemId == view.SystemId && j.BodyId == view.BodyId &&
                ui.Button($"queue.collect.{j.Slot}", new UiRect(rightEdge - collectW, rowTop + 1f * K, collectW, rowH - 2f * K),
                    Loc.T("To storage"), small, enabled: nowMs >= j.FinishesAtMs) && hovering)
                request = new CraftingRequest.Collect(false, false);   // both false: to storage, no work
        }

        start += jobsGap;

        var shown = Guid.Empty;
        foreach (var e in industry.Queue)
        {
            float rowTop = start;
            start += rowH;
            // Buttons go on the first row of each run of entries with the same order. The marker
            // is updated before the visibility test, so scrolling never changes which row counts
            // as first.
            bool firstOfOrder = e.OrderId != shown;
            shown = e.OrderId;
            if (!Visible(rowTop)) continue;

            string waiting = e.Waiting switch
            {
                QueueWaitCode.Earlier => Loc.T("after the step before"),
                QueueWaitCode.Slot => Loc.T("waiting for a free slot"),
                QueueWaitCode.Inputs => Loc.T("waiting for inputs"),
                QueueWaitCode.Credits => Loc.T("waiting for credits"),
                _ => Loc.T("starting"),
            };
            // Only a first row reserves room for the cancel and move buttons.
            float tailW = firstOfOrder ? cancelW + 2f * (moveW + 6f * K) : 0f;

            ui.Label(body, nameX, rowTop + (rowH - body.LineHeight) / 2f,
                Hud.Fit(body, Loc.F("{0} x{1}", Name(e.Job), e.Runs), nameW),
                e.Final ? Theme.Text : Theme.TextDim);
            float textX = nameX + nameW + 10f * K;
            ui.Label(small, textX, rowTop + (rowH - small.LineHeight) / 2f,
                Hud.Fit(small, Loc.F("{0} · {1}", waiting, Where(e.SystemId, e.BodyId)), rightEdge - tailW - 10f * K - textX),
                e.Waiting == QueueWaitCode.Inputs ? Theme.Warning : Theme.TextDim);

            if (!firstOfOrder) continue;
            // Order matters only between one system and another (§4.7), and then the
            // list decides which step has the records before it.
            float cx = rightEdge - cancelW;
            if (ui.Named(Loc.T("Cancel this order")).Button($"queue.cancel.{e.Id}", new UiRect(cx, rowTop + 1f * K, cancelW, rowH - 2f * K), Loc.T("Cancel"), small)
                && hovering) request = new CraftingRequest.Queue(QueueCommandCode.Cancel, e.OrderId);
            cx -= moveW + 6f * K;
            if (ui.Named(Loc.T("Move this order down")).Button($"queue.down.{e.Id}", new UiRect(cx, rowTop + 1f * K, moveW, rowH - 2f * K), "v", small)
                && hovering) request = new CraftingRequest.Queue(QueueCommandCode.Down, e.OrderId);
            cx -= moveW + 6f * K;
            if (ui.Named(Loc.T("Move this order up")).Button($"queue.up.{e.Id}", new UiRect(cx, rowTop + 1f * K, moveW, rowH - 2f * K), "^", small)
                && hovering) request = new CraftingRequest.Queue(QueueCommandCode.Up, e.OrderId);
        }

        _ordersList.End(ui);
        return request;
    }

    /// <summary>
    /// Reverse-engineering projects come first, one per distinct item held, and only at rank 1 or
    /// more in that skill. Catalogue research follows.
    /// </summary>
    private IReadOnlyList<ResearchDef> Projects(CraftingView view, string origin)
    {
        var catalog = CraftingCatalog.Default;
        // Considering it is the skill already trained (quality designed in from
        // the first off-standard design), not any merchant in range.
        var fromModel = (_skills?.LiveRank("manufacturing.reverse_engineering") ?? 0) >= 1
            ? view.Storage.Concat(view.Hold).Select(i => i.Item).Distinct()
                .Select(m => ReverseEngineering.ProjectFor(catalog, m, ReverseEngineering.OwnStandard(origin)))
                .OfType<ResearchDef>().ToList()
            : [];
        return fromModel.Concat(catalog.Research).ToArray();
    }

    /// <summary>
    /// What is worth starting with the lab free, in order. Every rule that decides it,
    /// in one place where a test can reach it (§4.10).
    /// </summary>
    internal IReadOnlyList<ResearchDef> Suggested(IReadOnlyList<ResearchDef> projects, CraftingView view, long nowMs) =>
        [
        .. projects.Select(p => (p, ResearchState(p, view, nowMs)))
            .Where(x => !x.Item2.Locked && x.Item2.CanAfford && x.Item2.ReachableHere)
            .Where(x => x.p.Unlocks.Any(u => _looked.Contains(u) || Pinned.Contains(u)))
            .OrderBy(x => x.Item2.Item1.Credits).ThenBy(x => x.p.Id, StringComparer.Ordinal).Take(3)
            .Select(x => x.p)
        ];

    /// <summary>
    /// Where one project stands here: the quote for the labs chosen, whether a lab of its
    /// tier is here or yours, whether what it comes after is done (and the skill it asks),
    /// whether it is done already, whether its inputs are on hand, where it runs, what it
    /// needs, and whether it can start now.
    /// </summary>
    internal (LabPlan Plan, bool ReachableHere, bool Open, bool Done, bool CanAfford, string Where, string Needs,
        bool CanStart, bool Locked) ResearchState(ResearchDef project, CraftingView view, long nowMs)
    {
        // Only labs whose build is finished count toward the own-lab total.
        int own = ResearchRules.OwnLabsFor(view.OwnLabs.Where(l => l.ReadyAtMs <= nowMs).Select(l => l.Level), project.Tier, _skills);
        // A project is reachable through labs of your own, or through a station lab of at least
        // its tier.
        bool reachable = own > 0 || view.NpcLabTier >= project.Tier;
        var kind = own > 0 ? LabKind.Own : LabKind.Station;
        // The rumour cut is the server's to grant; the quote here is the plain one.
        var plan = ResearchRules.Plan(project, kind, own > 0 ? Math.Min(_labs, own) : _labs, _skills, false,
            CraftingCatalog.Default.ResearchHours);
        // When skills have not loaded, only the prior research is checked.
        bool open = project.Needs.All(n => view.ResearchDone.Contains(n))
            && (_skills is null || ResearchRules.MeetsPrerequisite(project, _skills));
        bool done = view.ResearchDone.Contains(project.Id);
        var inputs = ResearchRules.PrototypeInputs(project.Inputs, _skills);
        // The 1e-9 tolerance stops float rounding from blocking a start. For example, 2.9999999999
        // held still covers 3 needed.
        bool afford = inputs.All(i => Have(view, i.Item1) + 1e-9 >= i.Item2);
        string where = kind == LabKind.Own ? Loc.T("your labs") : Loc.F("NPC lab T{0}", view.NpcLabTier);
        string needs = inputs.Count == 0 ? Loc.T("nothing")
            : string.Join(", ", inputs.Select(i => Loc.F("{0:0.#} {1}", i.Item2, Name(i.Item1))));
        // Only one research job runs at a time across every job in the view.
        bool start = reachable && open && !done && afford && !view.Jobs.Any(j => j.Research);
        // Locked means not yet open, or already done.
        return (plan, reachable, open, done, afford, where, needs, start, !open || done);
    }
}
