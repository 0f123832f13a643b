/*
 * Draws the science bench part of the Craft panel and turns clicks into a CraftingRequest. It
 * first draws summary cards in a grid: the bench here, the field lab, a science station when one
 * exists or is being built, and the hull when it is living. Below them come a storage line, a
 * contamination and purge row, the station owner's controls, the living section and one row per
 * running bench job. Last is a paged list of samples in hold and storage, each with analyse,
 * aboard and sell buttons. Every click assigns the same issued variable, so a later click in draw
 * order replaces an earlier one. Only _page is kept between frames, and it is clamped on each
 * draw.
 */
using So.Assistant;
using So.ClientCore;
using So.Contracts;
using So.UI;

using So.Sim.Science;
using So.Sim.Skills;

namespace So.Client;

/// <summary>The Craft panel.</summary>
internal sealed partial class CraftingPanel : IFullPanel
{
    public const string CoachTopic = "guide_workshop";
    public const string OrdersTopic = "guide_orders";
    const string OwnLabId = "craft.ownlab";
    /// <summary>
    /// Price offered when an owner switches on buying for a sample kind the station does not yet
    /// buy.
    /// </summary>
    const int DefaultSamplePrice = 400;

    public const int ReadyNowFrom = 15;

    WorkshopSection _section;
    public const int MaxRuns = 50;
    /// <summary>
    /// Current page of the sample list; DrawBench clamps it to the page count and Pager moves it.
    /// </summary>
    int _page;
    bool? _readyNow;
    string _startProject;
    string _item;
    bool _orderFromItem;
    /// <summary>
    /// Stays null until bench data has arrived; DrawBench shows a loading line and issues nothing
    /// while it is null.
    /// </summary>
    ScienceView _science;
    (BuildKindCode Kind, string Value, int Index)? _order;
    (string Item, int Amount, int Total, long key)? _placed;
    const string SuggestId = "craft.suggest.";
    readonly LoadingState _previewLoad;
    HullFacilityCode _facility;
    bool _buyAll, _details, _whereOpen;
    int _repeat;
    bool _reserve, _split;
    int _cargoRuns;
    const int MaxCargoRuns = 8;
    /// <summary>
    /// May be null; every rank check falls back to 0, which hides the skill-gated purge button and
    /// first-of-kind earnings.
    /// </summary>
    SkillSet _skills;
    bool _coachShowing;
    public const double LoadTimeoutSeconds = 5;
    readonly LoadingState _load;

    float _pagerW;

    /// <summary>
    /// Draws the bench top to bottom, advancing y after each block. It returns the request from the
    /// last clicked control, or null when there was no click or the data is not loaded.
    /// </summary>
    private CraftingRequest DrawBench(UiContext ui, UiFont body, UiFont small, UiRect r,
        float pad, float y, CraftingView view, long nowMs)
    {
        float scale = ui.Scale;
        ScienceView sci = _science;
        var cat = ScienceCatalog.Default;
        CraftingRequest issued = null;
        if (sci is null) { ui.Label(body, r.X + pad, y, Loc.T("Loading the bench..."), Theme.TextDim); return null; }
        // An empty ScienceKind means no station kind applies, so the text names the port lab
        // instead.
        var searchLab = sci.ScienceKind.Length > 0
            ? Loc.F("{0}{1}", ScienceTexts.StationKind(sci.ScienceKind), sci.TakesLiving ? "" : Loc.T(" (no living samples)"))
            : Loc.T("the port lab");
        // The first two cards are always present and have no action or request, so clicking them
        // issues nothing.
        var cards = new List<(string Key, string Name, string Detail, (string, uint)? Right, string Action, bool Enabled, CraftingRequest Request)>
        {
            ("bench.here", Loc.T("Bench here"),
                !sci.BenchHere ? Loc.T("none: science stations and Port-class ports have one") : searchLab,
                sci.BenchHere ? (Loc.F("{0:N0} Cr a lab-hour", sci.RentPerHour), Theme.Accent) : (Loc.T("no bench"), Theme.TextDim),
                null, false, null),
            ("bench.fieldlab", Loc.T("Field Lab"),
                sci.FieldLab > 0
                    ? Loc.F("aboard: {0}", sci.FieldLab switch
                    {
                        1 => Loc.T("small, half speed"), 2 => Loc.T("medium"), _ => Loc.T("large"),
                    })
                    : Loc.T("none aboard (Shipboard Laboratory)"),
                sci.FieldLab > 0 ? (Loc.F("{0} at once", sci.FieldLabSlots), Theme.Good) : (Loc.F("catalogue {0} subjects", sci.Catalogue.Length), Theme.TextDim),
                null, false, null),
        };
        var st = sci.Station;
        // The station card appears only if a station is built, being built, or owned here.
        if (st.Stage > 0 || st.Owner || st.Building > 0)
        {
            // Stage indexes are clamped so an unknown stage shows the first or last name instead
            // of throwing. The time left is ReadyAtUnixSeconds minus the current time in seconds,
            // floored at zero.
            var stage = st.Building > 0 ? Loc.F("building the {0}, {1} left", Loc.T(StageNames[Math.Clamp(st.Building, 0, StageNames.Length - 1)]), Duration(Math.Max(0, st.ReadyAtUnixSeconds - nowMs / 1000.0))) :
                st.Stage > 0 ? Loc.F("{0}: {1}/{2} benches in use", Loc.T(StageNames[Math.Clamp(st.Stage, 0, StageNames.Length - 1)]), st.BenchesInUse, st.Benches)
                    : Loc.T("No science station on this holding yet");
            var facilities = new List<string>();
            if (st.MedicalBay) facilities.Add(Loc.T("medical bay"));
            if (st.CloneBank) facilities.Add(st.CloneFee > 0 ? Loc.F("clone bank, {0:N0} Cr a level", st.CloneFee) : Loc.T("clone bank"));
            // Building is offered only to the owner and only when a further stage exists
            // (NextStage > 0). When building is possible, facilities move into the detail line so
            // the right side can show the next stage's cost.
            bool canBuild = st.Owner && st.NextStage > 0;
            // The card is enabled only when Refusal is empty. It carries a BuildStation request,
            // but that fires only if the card reports a click (a return of 1).
            cards.Add(("bench.station", Loc.T("Science station"),
                stage + (canBuild && facilities.Count > 0 ? "  ·  " + string.Join(", ", facilities) : ""),
                canBuild ? (Loc.F("next: {0}, {1:N0} Cr, {2:0} d", Loc.T(StageNames[Math.Clamp(st.NextStage, 0, StageNames.Length - 1)]), st.NextCredits, st.NextDays), Theme.Accent)
                    : (facilities.Count > 0 ? string.Join(", ", facilities) : st.Owner ? Loc.T("yours") : Loc.T("a player's"), Theme.Accent),
                canBuild ? Loc.T("Build next") : null, st.Refusal.Length == 0,
                new CraftingRequest.BuildStation()));
        }
        if (sci.Living.Organic)
        {
            var living = sci.Living;
            // Maturity 1 reads as mature, 2 as old and any other value as young. When maturity is
            // hidden the hull is just called living.
            var state = living.MaturityShown ? (living.Maturity == 1 ? Loc.T("mature") : living.Maturity == 2 ? Loc.T("old") : Loc.T("young")) : Loc.T("living");
            // Scar names are listed only when ScarsShown is set; otherwise only their count is
            // given. Two raw names are mapped to friendlier words.
            var scars = living.Scars.Length == 0 ? "" : living.ScarsShown
                ? Loc.F("  ·  scarred: {0}", string.Join(", ", living.Scars.Select(s => s switch { "oxygen" => Loc.T("breathing") + " ", "conductivity" => Loc.T("energy") + " ", _ => Loc.T(s) + " " }).ToArray()))
                : Loc.F("  ·  {0} grafts working short", living.Scars.Length);
            cards.Add(("bench.living", Loc.T("Living hull"), Loc.F("{0}{1}", state, scars),
                (Loc.F("biohacks {0}/{1}", living.Biohacks.Length, living.Slots), living.Basin ? Theme.Good : Theme.TextDim),
                null, false, null));
        }
        float gap = 10 * scale;
        // Cards per row is the number of 210-unit-wide cards that fit, kept between 1 and the card
        // count. Example: width 900, pad 20, scale 1 gives (860 + 10) / 220 = 3.95, so 3 per row.
        // Each card is then (860 - 20) / 3 = 280 wide.
        int take = Math.Max(1, Math.Min(cards.Count, (int)((r.W - 2 * pad + gap) / (210 * scale + gap))));
        float cardW = (r.W - 2 * pad - (take - 1) * gap) / take;
        float cardH = StationChrome.CardHeight(ui, body, small, sub: true, true);
        for (int i = 0; i < cards.Count; i++)
        {
            var (key, name, detail, right, action, enabled, request) = cards[i];
            // Cards fill rows left to right: column is i % take and row is i / take.
            var rect = new UiRect(r.X + pad + (i % take) * (cardW + gap), y + (i / take) * (cardH + gap), cardW, cardH);
            if (StationChrome.Card(ui, rect, body, small, key, name, detail, right, null, action, enabled, null, edge: Theme.Research) == 1 && request != null) issued = request;
        }
        // Rows are rounded up, so 4 cards at 3 per row take 2 rows.
        y += ((cards.Count + take - 1) / take) * (cardH + gap);
        ui.Label(small, r.X + pad, y,
            Hud.Fit(small, Loc.F("Cold space {0:0.#} t  ·  cold case {1}  ·  catalogue {2} subjects", sci.ColdTonnes, sci.CaseSlots, sci.Catalogue.Length), r.W - 2 * pad),
            Theme.TextDim);
        y += small.LineHeight + 8 * scale;
        // The row is shown while there is contamination or a purge is still running. A running
        // purge's countdown takes the place of the contamination list.
        if (sci.Contamination.Length != 0 || sci.PurgeEndsMs > nowMs)
        {
            var blight = string.Join(", ", sci.Contamination.Select(ContaminationName));
            var note = sci.PurgeEndsMs > nowMs ? Loc.F("Purging: {0} left", Duration((sci.PurgeEndsMs - nowMs) / 1000.0))
                : Loc.F("Contamination: {0}", blight);
            if (sci.SpecimenPlaces > 0) note += Loc.F("  ·  specimen places {0}", sci.SpecimenPlaces);
            float purgeW = Em.ButtonW(ui, small, Loc.T("Purge"), 110, 24);
            float pH = Em.Row(ui, small, 24, 1, 8);
            ui.Label(small, r.X + pad, y + (pH - small.LineHeight) / 2,
                Hud.Fit(small, note, r.W - 2 * pad - purgeW - 10 * scale), Theme.Warning);
            // Purge is offered only if some entry parses, with underscores removed and case
            // ignored, as a purgeable ContaminationSource, and the decontamination skill has rank
            // 1 or more. The button stays disabled until the previous purge has ended.
            if (sci.Contamination.Any(b => Enum.TryParse<ContaminationSource>(b.Replace("_", ""), true, out var src) && Contamination.Purgeable(src)))
                if ((_skills?.LiveRank("science.decontamination") ?? 0) >= 1)
                    if (ui.Button("bench.purge", new UiRect(r.Right - pad - purgeW, y, purgeW, pH),
                                  Loc.T("Purge"), small, 4 * scale, sci.PurgeEndsMs <= nowMs))
                        issued = new CraftingRequest.Purge();
            y += pH + 4 * scale;
        }
        // Station controls and the living section can each overwrite issued, and they draw before
        // the job rows.
        y = DrawStation(ui, small, r, pad, y, sci, view, nowMs, ref issued);
        y = DrawLiving(ui, small, r, pad, y, sci, view, ref issued);

        float barH = Em.Row(ui, small, 26, 1, 8), toHoldW = Em.ButtonW(ui, small, Loc.T("To hold"), 90, 20),
            toStorageW = Em.ButtonW(ui, small, Loc.T("To storage"), 90, 20);
        foreach (var job in sci.Benches)
        {
            // The span is at least 1 ms so a job with equal start and finish times cannot divide
            // by zero. Example: started at 1000, finishing at 5000, now 3000 gives fraction 0.5.
            var span = Math.Max(1L, job.FinishesAtMs - job.StartedAtMs);
            double fraction = Math.Clamp((double)(nowMs - job.StartedAtMs) / span, 0, 1);
            bool finished = nowMs >= job.FinishesAtMs;
            var note = Loc.F("{0} x{1} → {2:0} u {3}", ScienceTexts.Sample(job.Item), job.Count, job.Units, GameClient.ItemName(job.Output));
            // && binds tighter than ||, so a job counts as local when it is aboard or when both
            // the system and the body match the current view.
            bool local = job.Aboard || job.SystemId == view.SystemId && job.BodyId == view.BodyId;
            // Controls are placed from the right edge toward the left, and dx shrinks after each
            // one.
            float dx = r.Right - pad; // meters grow leftward so the left title keeps every pixel
            if (!local) // nothing here can collect there
            {
                var away = Loc.T("Collect where it was queued");
                dx -= small.Measure(away);
                ui.Label(small, dx, y + (barH - small.LineHeight) / 2, away, Theme.TextDim);
            }
            else
            {
                // Aboard jobs can only go to the hold; station jobs also offer storage. Both
                // buttons are enabled only once the job has finished.
                if (!job.Aboard)
                {
                    dx -= toStorageW;
                    if (ui.Button($"bench.collect.store.{job.Slot}", new UiRect(dx, y, toStorageW, barH), Loc.T("To storage"), small, 4 * scale, finished))
                        issued = new CraftingRequest.CollectBench(job.Slot, false);
                    dx -= 6 * scale;
                }
                dx -= toHoldW;
                if (ui.Button($"bench.collect.hold.{job.Slot}", new UiRect(dx, y, toHoldW, barH), Loc.T("To hold"), small, 4 * scale, finished))
                    issued = new CraftingRequest.CollectBench(job.Slot, true);
            }
            var detail = finished ? Loc.T("Done") : Loc.F("{0} left", Duration((job.FinishesAtMs - nowMs) / 1000.0));
            dx -= 10 * scale + small.Measure(detail);
            ui.Label(small, dx, y + (barH - small.LineHeight) / 2, detail, finished ? Theme.Good : Theme.TextDim);
            // The meter takes 20% of the space left, kept between 40 and 120 scaled units.
            float meterW = MathF.Min(120 * scale, MathF.Max(40 * scale, (dx - r.X - pad) * 0.2f));
            dx -= 8 * scale + meterW;
            ui.Meter(new UiRect(dx, y + barH / 2 - 3 * scale, meterW, 6 * scale), fraction, finished ? Theme.Good : Theme.Accent);
            // The job title gets whatever width remains left of the meter.
            ui.Label(body, r.X + pad, y + (barH - body.LineHeight) / 2,
                Hud.Fit(body, (job.Aboard ? Loc.T("Aboard: ") : "") + note, dx - 10 * scale - r.X - pad), Theme.Text);
            y += barH + 4 * scale;
        }
        if (sci.Benches.Length != 0) y += 6 * scale;
        // Lists each sample item in hold or storage once, ordered ordinally so paging stays stable
        // between frames. Scalar is always 0 here.
        var have = view.Hold.Concat(view.Storage).Where(s => cat.Sample(s.Item) is not null)
            .Select(s => s.Item).Distinct(StringComparer.Ordinal)
            .Select(item => { var (subject, grade) = cat.Sample(item).Value; return (Item: item, Units: Have(view, item), Scalar: 0d); })
            .OrderBy(h => h.Item, StringComparer.Ordinal).ToArray();
        // With no samples, a hint is shown and nothing below is drawn.
        if (have.Length == 0)
        {
            StationChrome.Empty(ui, body, small, r.X + pad, y, r.W - 2 * pad,
                Loc.T("No samples in the hold or storage here. Take them with the sample kit (Field Sampling) and bring them to a bench."));
            return issued;
        }
        // The sell button is sized for a five-digit price so the columns do not shift as prices
        // change.
        float runW = Em.ButtonW(ui, small, Loc.F("Analyse x{0}", cat.Rules.BenchMaxBatch), 100, 20), toLabW = Em.ButtonW(ui, small, Loc.T("Aboard"), 90, 20),
            sellW = Em.ButtonW(ui, small, Loc.F("Sell {0:N0} Cr", 99999), 110, 20);
        var labels = have.Select(h => Loc.F("{0:0.#} u", h.Units)).ToArray();
        float haveW = MathF.Max(body.Measure(Loc.T("Have")), labels.Max(l => body.Measure(l))) + 14 * scale;
        // A column for the sell button is reserved only when the player does not own the station,
        // matching when that button can appear.
        float haveX = r.Right - pad - toLabW - 6 * scale - runW - (sci.Station.Owner ? 0 : 6 * scale + sellW) - 10 * scale - haveW;
        ui.Label(small, r.X + pad, y, Loc.T("SAMPLE"), Theme.TextDim);
        ui.Label(small, haveX, y, Loc.T("HAVE"), Theme.TextDim);
        y += small.LineHeight + 4 * scale;
        float limit = r.Bottom - pad - small.LineHeight, rowH = barH + small.LineHeight + 4 * scale;
        // At least one row fits per page, and the page count rounds up. Example: 23 samples at 10
        // per page gives 3 pages, and a stored _page of 5 clamps to 2.
        int per = Math.Max(1, (int)((limit - 8 * scale - y) / rowH));
        int pages = (have.Length + per - 1) / per;
        _page = Math.Clamp(_page, 0, Math.Max(0, pages - 1));
        var catalogue = sci.Catalogue.ToHashSet(StringComparer.Ordinal);
        bool cataloguing = (_skills?.LiveRank("science.cataloguing") ?? 0) >= 1;
        // first walks through labels in step with the rows shown on this page.
        int first = _page * per;
        foreach (var (item, units, scalar) in have.Skip(_page * per).Take(per))
        {
            var (subject, grade) = cat.Sample(item)!.Value;
            var textY = y + (barH - body.LineHeight) / 2;
            ItemIcons.Label(ui, body, r.X + pad, textY,
                item, Hud.Fit(body, ScienceTexts.Sample(item), haveX - 10 * scale - r.X - pad - ItemIcons.Indent(ui, body)), Theme.Text);
            ui.Label(body, haveX, textY, labels[first++], Theme.Text);
            int each = ScienceRules.DataUnits(cat, subject, grade, _skills);
            var domainName = cat.DomainOf(subject)?.Name ?? "";
            // A subject not yet in the catalogue is a first, and it earns first-of-kind data only
            // with a cataloguing rank of 1 or more.
            bool firsts = !catalogue.Contains(subject.Id), earns = firsts && cataloguing;
            var rate = ScienceRules.ClassShown(subject, _skills)
                ? Loc.F("{0} {1} data each", each, Loc.T(domainName)) : Loc.F("{0} data each, of a class Exotic Theory names", each);
            if (earns) rate = Loc.F("{0}  ·  first of its kind: first-of-kind data", rate);
            var lot = sci.Samples.FirstOrDefault(s => s.Item == item);
            // For living samples with a known lot, the line shows hours until the grade drops, or
            // that the grade is held.
            if (lot != null && cat.Living(item)) rate = lot.HoursToNextGrade > 0
                ? Loc.F("{0}  ·  next grade lost in {1:0} h{2}", rate, lot.HoursToNextGrade,
                    lot.Kept > 0 ? Loc.F(" ({0:0} kept cold)", lot.Kept) : lot.Cold > 0 ? Loc.F(" ({0:0} in the Cold Pod)", lot.Cold) : "")
                : Loc.F("{0}  ·  kept at its grade", rate);
            ui.Label(small, r.X + pad + 12 * scale, y + barH + 1 * scale,
                Hud.Fit(small, rate, r.W - 2 * pad - 12 * scale), earns ? Theme.Good : Theme.TextDim);
            // The small epsilon lets a value like 2.9999999999 floor to 3.
            int batch = (int)Math.Floor(units + scalar + 1e-9);
            // Analysing here needs a local bench, a lab that takes living samples if the item is
            // living, and no station job already running.
            bool canLab = sci.BenchHere && (sci.TakesLiving || !cat.Living(item)) && !sci.Benches.Any(j => !j.Aboard);
            float ax = r.Right - pad - toLabW;
            // Analysing aboard needs a field lab with a free slot and at least one whole unit.
            // Both analyse buttons cap the batch at BenchMaxBatch.
            bool canAboard = sci.FieldLab > 0 && sci.Benches.Count(j => j.Aboard) < sci.FieldLabSlots && units >= 1;
            if (ui.Button($"bench.aboard.{item}", new UiRect(ax, y, toLabW, barH), Loc.T("Aboard"), small, 4 * scale, canAboard))
                issued = new CraftingRequest.Analyse(item, Math.Min((int)Math.Floor(units + 1e-9), cat.Rules.BenchMaxBatch), true);
            ax -= 6 * scale + runW;
            if (ui.Button($"bench.analyse.{item}", new UiRect(ax, y, runW, barH),
                          batch > 1 ? Loc.F("Analyse x{0}", Math.Min(batch, cat.Rules.BenchMaxBatch)) : Loc.T("Analyse"),
                          small, 4 * scale, canLab && batch >= 1))
                issued = new CraftingRequest.Analyse(item, Math.Min(batch, cat.Rules.BenchMaxBatch), false);
            // Sell appears only if this station buys the subject's kind at a positive price, the
            // player is not the owner, and there is at least one unit. It sells every whole unit
            // held.
            long price = StationPrice(sci, subject.Kind);
            ax -= 6 * scale + sellW;
            if (price > 0 && !sci.Station.Owner && units >= 1)
                if (ui.Button($"bench.sell.{item}", new UiRect(ax, y, sellW, barH),
                              Loc.F("Sell {0:N0} Cr", price), small, 4 * scale, true))
                    issued = new CraftingRequest.SellSamples(item, (int)Math.Floor(units + 1e-9));
            y += rowH;
        }
        // The pager shows only when there is more than one page, and it writes the new page back
        // into _page.
        if (pages > 1)
        {
            string prev = Loc.T("Previous"), next = Loc.T("Next");
            var pageLabel = Loc.F("Page {0} of {1}", _page + 1, pages);
            Pager.Draw(ui, "bench", r.Right - pad - Pager.Width(ui, small, prev, next, pageLabel), limit - 6 * scale, small, prev, next, pageLabel, ref _page, pages);
        }
        return issued;
    }
    /// <summary>
    /// Buys entries have the form kind=price. The first entry whose kind matches exactly is used; a
    /// missing or unparsable price gives 0, which callers treat as not buying.
    /// </summary>
    static long StationPrice(ScienceView sci, string kind)
    {
        var pair = sci.Station.Buys.Select(b => b.Split('=')).FirstOrDefault(p => p.Length == 2 && p[0] == kind);
        return pair is not null && long.TryParse(pair[1], out var price) ? price : 0;
    }

    /// <summary>
    /// Draws only for the owner of a built station (stage above zero); in every other case it
    /// returns y unchanged. It may overwrite request with the last click.
    /// </summary>
    float DrawStation(UiContext ui, UiFont small, UiRect r, float pad, float y, ScienceView sci,
                             CraftingView view, long nowMs, ref CraftingRequest request)
    {
        var st = sci.Station;
        if (st.Stage == 0 && !st.Owner && st.Building == 0) return y;
        var scale = ui.Scale;
        if (st.Owner)
        {
            if (st.Stage == 0) return y;
            var barH = Em.Row(ui, small, 24, 1, 8);
            float bx = r.X + pad;
            var buyLabel = Loc.T("Buy from visitors:");
            ui.Label(small, bx, y + (barH - small.LineHeight) / 2, buyLabel, Theme.TextDim);
            bx += small.Measure(buyLabel) + 10 * scale;
            var takeLabel = Loc.F("Take bought samples ({0})", st.Stock.Length);
            var takeW = st.Stock.Length == 0 ? 0 : Em.ButtonW(ui, small, takeLabel, 160, 20) + 10 * scale;
            float startX = bx;
            // One toggle per catalogue kind, highlighted when bought. A button wraps to a new row
            // when it would run into the take-stock button, except as the first button on a row.
            foreach (var kind in ScienceCatalog.Default.Kinds)
            {
                bool carried = StationPrice(sci, kind.Id) > 0;
                var cw = Em.ButtonW(ui, small, Loc.T(kind.Name), 80, 18);
                if (bx + cw > r.Right - pad - takeW && bx > startX) { bx = startX; y += barH + 4 * scale; }
                // A click on a kind already bought sends price 0; otherwise it sends
                // DefaultSamplePrice.
                if (ui.Button($"bench.station.buy.{kind.Id}", new UiRect(bx, y, cw, barH),
                              Loc.T(kind.Name), small, 3 * scale, true, carried ? Theme.Accent : null))
                    request = new CraftingRequest.StationBuy(kind.Id, carried ? 0 : DefaultSamplePrice);
                bx += cw + 4 * scale;
            }
            // The take-stock button sits at the right end of the last row of kind toggles.
            if (st.Stock.Length != 0 && ui.Button("bench.station.stock", new UiRect(r.Right - pad - takeW + 10 * scale, y, takeW - 10 * scale, barH),
                        takeLabel, small, 3 * scale, true))
                request = new CraftingRequest.TakeStock();
            y += barH + 6 * scale;
            if (st.CloneBank)
            {
                var feeLabel = st.CloneFee > 0 ? Loc.F("Clone fee: {0:N0} Cr a level (change)", st.CloneFee)
                                                       : Loc.T("Clone bank: your side only (offer to others)");
                var feeW = Em.ButtonW(ui, small, feeLabel, 200, 20);
                // Each click sends the next fee preset, so repeated clicks cycle through the
                // presets.
                if (ui.Button("bench.station.clonefee", new UiRect(r.X + pad, y, feeW, barH),
                              feeLabel, small, 3 * scale, true, st.CloneFee > 0 ? Theme.Accent : null))
                    request = new CraftingRequest.CloneFee(NextCloneFee(st.CloneFee));
                y += barH + 6 * scale;
            }
        }
        return y;
    }

    /// <summary>Cycles the clone fee to the next preset above it, and back to free.</summary>
    public static int NextCloneFee(long fee) =>
        CloneFees.FirstOrDefault(f => f > fee); // the largest wraps to zero, the free price

}
