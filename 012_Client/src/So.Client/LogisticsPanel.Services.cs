namespace So.Client;

using So.ClientCore;
using So.Contracts;
using So.Sim.Fleet;
using So.Sim.Fitting;
using So.UI;
using System.Globalization;
using static So.UI.Loc;
using Modules = So.Sim.Fitting.Modules;

/// <summary>
/// Station Services, the kept discipline (ADR-194): the service rail (Storage · Deliveries · Hangar), then the ships-first inventory; expedited deliveries; storage; and the craft hangar (buy, bay readiness, craft).
/// </summary>
internal sealed partial class LogisticsPanel : IFullPanel
{
    /// <summary>A short tip box drawn next to a point, its text wrapped to a readable width and kept inside the window.</summary>
    private static void DrawGateTip(UiContext ui, UiFont small, string text, System.Numerics.Vector2 at, float maxW = 0f)
    {
        float s = ui.Scale;
        // Uses maxW when given, else the smaller of 380 or half the window, minus 16 padding. At
        // scale 1 in a 600-wide window that is 300 - 16 = 284.
        float wrapW = (maxW > 0f ? maxW : System.MathF.Min(380f * s, ui.Width * 0.5f)) - 16f * s;
        // Explicit line breaks split first, then each piece wraps.
        List<string> lines = text.Split('\n').SelectMany(l => small.Wrap(l, wrapW)).ToList();
        float boxW = lines.Max(l => small.Measure(l)) + 16f * s;
        float boxH = lines.Count * small.LineHeight + 8f * s;
        // The box sits left of the point and below it by 4. It is clamped to stay 4 from each
        // window edge.
        UiRect box = new(System.MathF.Max(4f * s, System.MathF.Min(at.X - boxW, ui.Width - boxW - 4f * s)),
            System.MathF.Min(at.Y + 4f * s, ui.Height - boxH - 4f * s), boxW, boxH);
        // Setting the top byte gives an opaque fill whatever Theme.Panel carries.
        ui.Draw.RoundRect(box, 4f * s, Theme.Panel | 0xFF000000u);
        ui.Draw.RoundBorder(box, 4f * s, System.MathF.Max(1f, s), Theme.PanelEdge);
        for (int i = 0; i < lines.Count; i++)
            ui.Label(small, box.X + 8f * s, box.Y + 4f * s + i * small.LineHeight, lines[i], Theme.Text);
    }

    /// <summary>Why an offer can't be taken yet, and what to do about it.</summary>
    internal static string AcceptGateHelp(JobInfo o, string gate)
    {
        // The beam-spotting advice is given only when language and tier would not block. Otherwise
        // the checks below explain the gate.
        if (o.Kind == JobKindCode.Salvage)
        {
            var template = MissionTexts.Template(o);
            if (template is not null && template.CountVerb == "found" && !o.LanguageLocked && o.Tier <= o.MaxTierForYou)
                return F("You can't take this yet: {0}.", gate) + " " + T("A buried field shows only under your light's beam once you have Beam Spotting (Salvage). Train it on the Skills screen (K), then the desk will take you.");
        }
        // Checks run language, then tier, then skill, so the first blocker named is the one shown.
        if (o.LanguageLocked)
            return F("You can't take this yet: {0}.", gate) + " " + T("Language grows as you dock, trade and do rescues in this people's space; a translator fitted to your ship also helps.");
        if (o.Tier > o.MaxTierForYou)
        {
            string faction = ClientText.Name(So.Sim.Social.Factions.Find(o.Faction)?.ShortName ?? o.Faction);
            return F("This is a tier {0} job; your standing with the {1} lets you take up to tier {2}.", o.Tier, faction, o.MaxTierForYou) + " "
                + F("Raise it by doing the {0}'s jobs and missions (the main way), spending time in their space, and claiming bounties on their enemies.", faction);
        }
        // Any gate not matched above is treated as a skill rank.
        return F("You can't take this yet: {0}.", gate) + " " + T("Train that skill to the rank shown on the Skills screen (K); jobs like this give its tree experience once you can take them.");
    }

    /// <summary>Asked to open the hold without the main screen: the station sheet (Services off the task strip) shows the board from its own list.</summary>
    internal void ShowBoardForSheet()
    {
        View = JobsView.Jobs;
        _scope = JobsScope.Port;
        _boardForSheet = true;
    }

    /// <summary>Asked to open a job detail without Services: the logistics totals close up (ADR-250).</summary>
    internal void OpenDetailForSheet(string id) => _detailId = id;

    /// <summary>Asked to drop a job without Services: it lands on the board's drop-offs strip, the same armed-drop the active list uses.</summary>
    internal void ArmAbandonForSheet(string id, bool journal)
    {
        // Arming a drop switches to the active list and leaves sheet mode, so the armed row is the
        // one drawn.
        _abandonArmed = id;
        View = JobsView.Active;
        _boardForSheet = false;
    }

    /// <summary>The world's offers shaped for the board to draw: the chosen type kept, a type sort (hold before the sheet's hauls and everything else), the search applied to the mission and its places, then the order. Pure.</summary>
    internal static List<JobInfo> BoardView(
        IReadOnlyList<JobInfo> offers, BoardSort sort, MissionCategory? only, string find,
        Func<JobInfo, int> jumps, Func<JobInfo, string> destination)
    {
        // The original index is kept so every sort breaks ties in board order.
        var rows = offers.Select((o, i) => (j: o, i)).Where(p =>
            (!only.HasValue || MissionJournal.CategoryOf(p.j) == only.Value)
            && (find.Length == 0 || PanelChrome.Matches(find, destination(p.j)) || PanelChrome.Matches(find, What(p.j))));
        IOrderedEnumerable<(JobInfo j, int i)> ordered = sort switch
        {
            BoardSort.Type => rows.OrderBy(p => MissionJournal.CategoryOf(p.j)).ThenBy(p => p.j.Kind).ThenBy(p => p.i),
            BoardSort.Pay => rows.OrderByDescending(p => p.j.Reward).ThenBy(p => p.i),
            BoardSort.Jumps => rows.OrderBy(p => jumps(p.j) < 0 ? int.MaxValue : jumps(p.j)).ThenBy(p => p.i),
            BoardSort.Destination => rows.OrderBy(p => destination(p.j).Length == 0 ? "￿" : destination(p.j), StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.i),
            _ => rows.OrderBy(p => p.i),
        };
        return ordered.Select(p => p.j).ToList();
    }

    /// <summary>The board's own tools: a Sort toggle per rule, the type filter, and the search — so any order of offers can come to the top of the list, ADR-214.</summary>
    private float DrawBoardTools(UiContext ui, UiFont small, float left, float right, float y)
    {
        float s = ui.Scale, h = small.LineHeight + 8f * s;
        float x = left;
        ui.Label(small, x, y + 4f * s, T("Sort"), Theme.TextDim); x += small.Measure(T("Sort")) + 8f * s;
        float x0 = x; // the sorts wrap to a second row where the board's width runs out, ADR-304
        foreach ((BoardSort which, string name) in new[] {
            (BoardSort.Type, T("Type")), (BoardSort.Pay, T("Pay")), (BoardSort.Jumps, T("Jumps")), (BoardSort.Destination, T("Destination")) })
        {
            float w = small.Measure(name) + 18f * s;
            // Wraps only when something already sits on the row, so a button wider than the space
            // stays on the first row instead of wrapping forever.
            if (x + w > right && x > x0) { x = x0; y += h + 4f * s; }
            if (ui.Named(F("Sort the board by {0}", name)).Button($"job.sort.{which}", new UiRect(x, y, w, h), name, small, 4f * s, true, _boardSort == which ? Theme.Accent : null))
            { _boardSort = _boardSort == which ? BoardSort.Board : which; _boardList.Reset(); }
            x += w + 4f * s;
        }
        x = System.MathF.Min(x, right) + 8f * s;
        // The type filter (wraps to its own row at the window's width like the 1.7a.1 tabs, ADR-304): one choice or all, with its sheet seal's colour against the list.
        string typeLabel = _boardOnly is { } only ? MissionJournal.CategoryName(only) : T("All types");
        float typeW = small.Measure(typeLabel) + 30f * s;
        if (x + typeW > right && x > x0) { x = x0; y += h + 4f * s; }
        if (ui.Named(T("Filter the board by type")).Button("job.filter", new UiRect(x, y, typeW, h), typeLabel, small, 4f * s, true,
            _boardOnly is { } w2 ? MissionMarks.Colour(w2) : null))
        { _boardOnly = _boardOnly is null ? MissionCategory.Logistics : (_boardOnly == MissionCategory.Other ? null : _boardOnly + 1); _boardList.Reset(); }
        x += typeW + 10f * s;
        float findW = System.MathF.Min(260f * s, right - x);
        // With less than 120 left, the search moves to its own row at up to 260 wide.
        if (findW < 120f * s) { y += h + 4f * s; x = left; findW = System.MathF.Min(260f * s, right - left); }
        if (PanelChrome.Filter(ui, "job.find", new UiRect(x, y, findW, h), small, ref _boardFind)) _boardList.Reset();
        return y + System.MathF.Max(h, PanelChrome.FilterHeight(ui, small)) + 6f * s;
    }

    // ── Station Services, the real inventory (ADR-163) — storage, the hold, the craft hangar ──

    private void DrawServices(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float y, float footer)
    {
        float s = ui.Scale, pad = 18f * s;
        // A module card replaces the body for its one item, ADR-355.
        if (_card.Open)
        {
            string cardModule = _card.Module!;
            // Counts the card's module in storage and in the hold together.
            double cardHold = online.Services is { } cs ? cs.Storage.Concat(cs.Hold).Where(st => st.Item == cardModule).Sum(st => st.Quantity) : 0;
            ModuleInfoContext cardCtx = new(ModuleInfoButtons.OpenInFit, null,
                (int)System.Math.Floor(cardHold + 1e-9), null, online.Credits, null,
                online.Services is { } hs ? hs.Hold.Where(h => Modules.Find(h.Item) is null).Sum(h => h.Quantity) : 0,
                online.Fuel?.Fuel ?? 0);
            if (_card.Draw(ui, body, body, small, new UiRect(r.X + pad, y, r.W - 2f * pad, footer - 6f * s - y), online.OwnFit, online.Skills, cardCtx) is { } cardAction
                && cardAction.Action == ModuleInfoButtons.OpenInFit)
            { FitRequest = cardModule; _card.Close(); }
            return;
        }
        // Asked to leave: the pod's notice overlay, always reachable where the pod is.
        if (online.LastPodNotice is { Kind: PodNoticeCode.HomeAdvised } hp && hp.SystemId == online.SystemId
            && ui.Named(T("Return home: see what it keeps and loses")).Button("svc.returnhome", new UiRect(r.Right - pad - 480f * s, y - 34f * s, 140f * s, 26f * s), T("Return home…"), small, 4f * s, true, Theme.Warning))
        {
            ReturnHomeRequested = true;
            return;
        }

        // The craft hangar (buy, then bays and craft) is contextual, ADR-195: it opens the hangar editor with the kit-tab sheet, not a third column here.
        int orderCount = online.Mail?.SupplyOrders.Length ?? 0,
            incoming = online.ShipmentLines.Count(sh => sh.Status == ShipmentStatusCode.InTransit);

        // The service rail claims its width before the content (ADR-194).
        RailItem[] rail = {
            new RailItem("storage", T("Storage here"), true, false,
                online.Services?.Storage is { Length: > 0 } stored ? stored.Length.ToString(CultureInfo.InvariantCulture) : null),
            new RailItem("deliveries", T("Deliveries"), true, online.ShipmentLines.Any(sh => sh.Status == ShipmentStatusCode.Arrived),
                orderCount + incoming > 0 ? (orderCount + incoming).ToString(CultureInfo.InvariantCulture) : null),
            new RailItem("hangar", T("Hangar"), true, false, null) };
        float railW = StationChrome.RailWidth(ui, body, rail);
        int secTab = StationChrome.Rail(ui, new UiRect(r.X + pad, y, railW, System.MathF.Max(0f, footer - 6f * s - y)), body, rail, (int)_section, "svc.section");
        // Rail index 2 opens the hangar editor instead of becoming a section. Other indexes cast
        // straight to ServicesSection, so the rail order must match that enum. -1 means nothing
        // was pressed.
        if (secTab == 2) HangarRequest = true; else if (secTab >= 0) { _section = (ServicesSection)secTab; _picker.Close(); }
        float left = r.X + pad + railW + pad, w = r.Right - pad - left;

        if (_section == ServicesSection.Deliveries)
        {
            // Deliveries draw even before services load, and get the services as they are,
            // possibly null.
            DrawDeliveries(ui, body, small, online, online.Services, left, w, y, footer);
            return;
        }

        if (online.Services is not { } view)
        {
            // A legible loading and unreachable state, with a retry, ADR-158.
            if (_servicesLoad.Draw(ui, small, small, left, y, T("Loading..."), T("Couldn't load the services here, try again."),
                T("Retry loading the services"), "svc.retry", online.LastReceipt))
            { _servicesLoad.Asked(online.QueryServices()); return; }
        }
        else
        {
            // Marked loaded on every frame that has a view, so a later retry starts from a clean
            // state.
            _servicesLoad.Loaded();

            // Craft hangar: buy and bays only (ADR-159); the hold's other items load into the column.
            if (online.HasBays)
            {
                // Two buy buttons split the width with an 8 gap.
                float hw = (w - 8f * s) / 2f;
                foreach ((CraftDef def, int idx) in new[] { (CraftCatalog.CombatDrone, 0), (CraftCatalog.Interceptor, 1) })
                    if (ui.Button($"svc.buycraft.{def.Id}", new UiRect(left + idx * (hw + 8f * s), y, hw, 26f * s),
                        Hud.Fit(small, F("Buy {0} · {1:N0} Cr", T(def.Name), def.Price), hw - 12f * s), small, 4f * s))
                        Send(online.BuyCraft(def.Id, 1));
                y += 26f * s + 14f * s;
            }

            ui.Label(small, left, y, T("STORAGE HERE"), Theme.Accent);
            float sf = left + small.Measure(T("STORAGE HERE")) + 16f * s;
            if (PanelChrome.Filter(ui, "svc.filter", new UiRect(sf, y - 5f * s, left + w - sf, small.LineHeight + 8f * s), small, ref _storageFilter))
                _storageList.Reset();
            y += small.LineHeight + 8f * s;
            var storage = view.Storage.Where(st => PanelChrome.Matches(_storageFilter, GameClient.ItemName(st.Item))).ToArray();
            var hold = view.Hold.Where(h => PanelChrome.Matches(_storageFilter, GameClient.ItemName(h.Item))).ToArray();
            if (storage.Length == 0)
            {
                ui.Label(small, left, y, view.Storage.Length == 0 ? T("Empty.") : T("Nothing matches."), Theme.TextDim);
                y += 28f * s;
            }

            // The storage and the hold are the scroll list, ADR-190, reset by the filter.
            UiRect storeView = new(left - 4f * s, y, w + 8f * s, System.MathF.Max(28f * s, footer - 6f * s - y));
            // Drawing clips to the view; clicks also need the row inside it, so a stale footer receipt can't reuse a row that moved under the pointer, ADR-304.
            bool InView(float top, float h) => top >= storeView.Y - 0.5f && top + h <= storeView.Bottom + 0.5f;
            // Must match the loop's steps: 28 per shown storage row, a hold header of 6 + line +
            // 10 only when the hold has anything, and 28 per shown hold row. Otherwise the scroll
            // range is wrong.
            float total = storage.Length * 28 * s + (view.Hold.Length == 0 ? 0 : 6 * s + small.LineHeight + 10 * s) + hold.Length * 28 * s;
            y = _storageList.Begin(ui, storeView, total);
            foreach (var st in storage)
            {
                // Off-view rows still advance 28 to keep the total in step.
                if (!InView(y, 26f * s)) { y += 28f * s; continue; }
                CraftDef? def = online.HasBays ? CraftCatalog.Find(st.Item) : null;
                bool mod = def is null && Modules.Find(st.Item) is not null;
                // Leaves 90 for Load alone, or 180 when To bays or Fit shares the row.
                float nameW = w - ((def is null && !mod ? 90 : 180) * s) - ItemIcons.Indent(ui, body);
                if (mod && ui.Named(F("Info on {0}", GameClient.ItemName(st.Item))).ClickArea($"svc.open.{st.Item}", new UiRect(left, y, nameW + ItemIcons.Indent(ui, body), 26f * s)))
                    _card.Show(st.Item);
                ItemIcons.Label(ui, body, left, y + 3f * s, st.Item, Hud.Fit(body, $"{GameClient.ItemName(st.Item)}  {st.Quantity:0.#}", nameW), Theme.Text);
                if (def is not null)
                {
                    // Free points across all bays. A bay with more used than points counts as 0.
                    int freeTotal = online.Bays.Bays.Sum(b => System.Math.Max(0, b.Points - b.Used));
                    // With 5 stored, 14 free points and a 4-point craft, fill is min(5, 3) = 3.
                    // Max(1, …) keeps a 0-point craft from dividing by zero.
                    int fill = System.Math.Min((int)System.Math.Floor(st.Quantity + 1e-9), freeTotal / System.Math.Max(1, def.Points));
                    if (ui.Button($"svc.bays.{st.Item}", new UiRect(left + w - 170f * s, y, 84f * s, 24f * s), T("To bays"), small, 4f * s, fill > 0)) Send(online.LoadCraft(st.Item, fill));
                }
                if (mod) // a counted module in storage (a charge loaded back out), fits onto the ship (ADR-266)
                    if (ui.Named(F("Fit {0} on your ship", GameClient.ItemName(st.Item))).Button($"svc.fit.{st.Item}", new UiRect(left + w - 170f * s, y, 84f * s, 24f * s), T("Fit…"), small, 4f * s))
                        // Not a Send: the Fit panel reads its own receipt to close when this lands, and a Send would close it here instead (ADR-261).
                        FitRequest = st.Item;
                if (ui.Button($"svc.load.{st.Item}", new UiRect(left + w - 80f * s, y, 80f * s, 24f * s), T("Load"), small, 4f * s))
                    Send(online.LoadFromStorage(st.Item, st.Quantity));
                y += 28f * s;
            }
            if (view.Hold.Length > 0)
            {
                y += 6f * s;
                ui.Label(small, left, y, view.StorageCapacity > 0 ? F("IN THE HOLD  ·  storage {0:N0}/{1:N0} t", view.StorageTonnes, view.StorageCapacity) : T("IN THE HOLD"), Theme.Accent);
                UiRect storeAllRect = new(left + w - 100f * s, y - 4f * s, 100f * s, 24f * s);
                // Clicks count only while the header is inside the view. Empty item, 0 and true
                // ask to store the whole hold.
                if (InView(storeAllRect.Y, storeAllRect.H) && ui.Named(T("Store everything in the hold here")).Button("svc.storeall", storeAllRect, T("Store all"), small, 4f * s, true, Theme.Accent))
                    Send(online.StoreInStorage("", 0, true));
                y += small.LineHeight + 10f * s;
                foreach (var h in hold)
                {
                    if (!InView(y, 26f * s)) { y += 28f * s; continue; } // off-view: keep the accounted height, draw skipped
                    if (Modules.Find(h.Item) is not null // a counted module's name opens its card, ADR-355
                        && ui.Named(F("Info on {0}", GameClient.ItemName(h.Item))).ClickArea($"svc.openhold.{h.Item}", new UiRect(left, y, w - 90f * s, 26f * s)))
                        _card.Show(h.Item);
                    ItemIcons.Label(ui, body, left, y + 3f * s, h.Item, Hud.Fit(body, $"{GameClient.ItemName(h.Item)}  {h.Quantity:0.##}", w - 90f * s - ItemIcons.Indent(ui, body)), Theme.Text);
                    if (ui.Button($"svc.store.{h.Item}", new UiRect(left + w - 80f * s, y, 80f * s, 24f * s), T("Store"), small, 4f * s))
                        Send(online.StoreInStorage(h.Item, h.Quantity));
                    y += 28f * s;
                }
            }
            _storageList.End(ui);
        }
    }
}
