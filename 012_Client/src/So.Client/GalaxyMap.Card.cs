/*
 * Draws the galaxy map's side card for one selected system: a fixed-width window pinned near the
 * right edge of the screen. Its height is worked out before any drawing, from the number of
 * wrapped customs, danger and place-label rows. Rows are then drawn top to bottom through the
 * local Line helper, which moves a shared y cursor down. Which sections appear depends on whether
 * a live client exists, whether the star is blank and whether the chart covers the system. The
 * cursor is then moved back down to the bottom of the card for route, fuel, arrival and seam
 * controls and a single jump control. RouteCalcText formats jump timing, and Wrap breaks text
 * greedily by its measured width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.Contracts;
using So.Sim;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.Survey;
using So.Sim.World;
using So.ClientCore;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    /// <summary>
    /// Builds the card and handles its button presses on the same pass; id is the shown system and
    /// here is the pilot's current one.
    /// </summary>
    private void DrawCard(UiContext ui, UiFont title, UiFont body, UiFont small, Galaxy galaxy, uint id, uint here,
        IReadOnlySet<uint> known, GameClient? online, MapRoute mapRoute)
    {
        // The card is 360 units wide at scale 1; text gets cw - 28*s because x starts 14*s inside
        // the left edge, leaving the same margin on the right.
        float s = ui.Scale, cw = 360 * s;
        var draw = ui.Draw;
        // Cargo and contraband for the coming lane: the live client's, or the offline galaxy's.
        var offline = OfflineCustoms;
        // The offline tuple carries hold points, a contraband flag and skills; without it these
        // fall back to 0, false and null.
        double holdPoints = online is null ? offline?.Item1 ?? 0 : online.HoldPoints;
        bool contraband = online is null ? offline?.Item2 ?? false : online.CarriesContrabandInto(id);
        SkillSet? skills = online?.Skills ?? offline?.Item3;
        // Each wrapped piece keeps its source line's colour, so customs.Count is the number of
        // rows actually drawn, not the number of source lines.
        var customs = CustomsLines(galaxy, id, here, holdPoints, contraband, skills)
            .SelectMany(l => Wrap(body, l.Item1, cw - 28 * s).Select(w => (w, l.Item2)))
            .ToList();
        // One row's step, the same amount Line adds to y.
        float lh = body.LineHeight + 4 * s;
        // Room kept for the route block near the bottom: 30*s plus three rows.
        float height = 30 * s + 3 * lh;
        // Blank stars on a live client get no danger rows; otherwise the danger source for id is
        // read with the frontier band, which is 0 off the frontier.
        var dangerLines = online?.IsBlankStar(id) == true
            ? new List<(string, uint)>()
            : ((IEnumerable<(string, uint)>)DangerLines(DangerSource(online, galaxy, OfflineDanger)(id), galaxy.Frontier.Node(id)?.Band ?? 0))
                .SelectMany(l => Wrap(body, l.Item1, cw - 28 * s).Select(w => (w, l.Item2)))
                .ToList();
        // A pilot's own chart name, with a short reason when they labelled this place themselves.
        var place = online is not null && !online.IsBlankStar(id)
            ? online.PlaceLabelOf(id)
            : null;
        // place is only non-null when online is, which is what the null-forgiving operator depends
        // on.
        string whyMark = place is null ? "" : online!.PlaceWhy(id);
        // labelRows must match the rows drawn under the title: one for the other names, plus up to
        // two wrapped reason lines.
        int labelRows = 0;
        if (place is not null)
            labelRows = (place.AlsoCalled.Count > 0 ? 1 : 0)
                + Wrap(body, whyMark, cw - 28 * s).Take(2).Count();
        // Example at s=1 with body lines of 16: lh is 20 and height is 90, so two customs rows,
        // one danger row and no label rows give 370 + (2+1+1+0)*20 + 90 = 540.
        var rect = new UiRect(ui.Width - cw - 16 * s, 70 * s, cw,
            370 * s + (customs.Count + dangerLines.Count + 1 + labelRows) * lh + height);
        // rect is passed by ref, and every later position is read from it after this call.
        using var win = PanelChrome.Window(ui, "galaxy.card", ref rect, 12f * s + small.LineHeight + body.LineHeight);
        draw.Rect(rect, DrawList.WithAlpha(MapPalette.CardBack, 0.90f));
        ui.Panel(rect);
        float x = rect.X + 14 * s;
        float y = rect.Y + 12 * s;
        var node = galaxy.Frontier.Node(id);
        // The card may show what is in the system when it is off the frontier, is
        // the current system, or has been scanned.
        bool chartCovered = node is null || id == here || online?.Scanned.Contains(id) == true;
        // The small header tells apart the current system and a destination.
        draw.Text(small, x, y, id == here ? Loc.T("YOU ARE HERE") : Loc.T("DESTINATION"), Theme.TextDim);
        y += small.LineHeight + 2 * s;
        bool blank = online?.IsBlankStar(id) == true;
        // The name is fitted into the width left after 104*s reserved for the bookmark and chain
        // buttons; the client's place name wins over the galaxy entry's.
        draw.Text(title, x, y, blank ? Loc.T("UNNAMED STAR") : Hud.Fit(title, (online?.PlaceName(id) ?? Entry(galaxy, id).Name).ToUpperInvariant(), cw - 28 * s - 104 * s),
            blank ? Theme.Hostile : Theme.Rgba(110, 220, 140));
        // The bookmark mark sits at the far corner; the chain toggle to its left.
        var close = new UiRect(rect.Right - 14 * s - 30 * s, rect.Y + 10 * s, 30 * s, 26 * s);
        // The bookmark state is read again on every frame, so the glyph below shows a toggle right
        // away.
        bool pinned = Prefs.IsBookmarked(id);
        if (ui.Named(pinned ? Loc.T("Remove the bookmark") : Loc.T("Bookmark this system"))
            .Button("galaxy-star", close, "", small, 4 * s, true, pinned ? Theme.Fuel : null))
            Prefs.ToggleBookmark(id);
        // The star glyph is centred on the empty-labelled button and gets the same fuel colour
        // when pinned.
        DrawStar(draw, new Vector2(close.X + close.W / 2, close.Y + close.H / 2), 7 * s, pinned ? Theme.Fuel : Theme.TextDim, pinned);
        // The chain of systems along the route; hidden for the system already being lived in.
        if (id != here && ui.Named(Loc.T("Show the route as a chain of systems")).Button("galaxy-nodeview",
                new UiRect(close.X - 64 * s, close.Y, 58 * s, 26 * s), Loc.T("Chain"),
                small, 4 * s, true, NodeView ? Theme.Accent : null))
            NodeView = !NodeView;
        // Rows start below the title.
        y += title.LineHeight + 8 * s;
        if (place is not null)
        {
            // These rows are counted in labelRows, so their conditions and the Take(2) limit must
            // stay in step with that count.
            if (place.AlsoCalled.Count > 0)
                Line(Hud.Fit(body, Loc.F("Also called {0}", string.Join(", ", place.AlsoCalled)), cw - 28 * s), Theme.TextDim);
            foreach (var why in Wrap(body, whyMark, cw - 28 * s).Take(2))
                Line(why, Theme.TextDim);
        }
        // A blank star shows a warning in the hostile colour when the sovereign chart has been
        // warned, and a dim note otherwise.
        if (blank)
            Line(online!.SovereignChart.Warned
                ? Loc.T("Pilots have died here. The news tells everyone to stay away.")
                : Loc.T("No name on any chart."), online.SovereignChart.Warned ? Theme.Hostile : Theme.TextDim);
        if (!blank && online is not null)
        {
            // The name query runs on each frame the card is drawn for a non-blank star; the alien
            // text layers are read straight after it.
            online.QuerySystemNames(id);
            foreach (var (snippet, rgba) in AlienTextView.LayerLines(online, id))
                Line(Hud.Fit(body, snippet, cw - 28 * s), rgba);
        }
        foreach (var (text, rgba) in dangerLines)
            Line(text, rgba);
        // Only frontier nodes show this row here; off-frontier systems get the same row from the
        // scanned data further down.
        if (!blank && node is not null)
            Line(Loc.F("{0} star  ·  {1}", StarName(node.Star), node.Faction));
        // Who holds the system, and how settled it is.
        if (!blank && online?.StrategicSystem(id) is { } strategic)
        {
            var civ = online.CivOf(id);
            // wars is the number of entries in the holder's AtWarWith list, 0 when nobody holds
            // the system.
            int wars = civ is null ? 0 : civ.AtWarWith.Length;
            Line(civ is null
                    ? Loc.T("Held by nobody")
                    : Loc.F("Held by {0}", civ.Name)
                        + (civ.Rebel ? " " + Loc.T("(rebels)") : "")
                        + (wars > 0 ? "  ·  " + Loc.F("at war with {0}", wars) : ""),
                civ is null ? Theme.TextDim : FlagColour(civ, 255));
            // Each flag that is set adds a separator and its word; when none is set, the string is
            // empty.
            string flags = (strategic.Front ? "  ·  " + Loc.T("FRONT") : "")
                + (strategic.Blockaded ? "  ·  " + Loc.T("BLOCKADED") : "")
                + (strategic.Uprising ? "  ·  " + Loc.T("UPRISING") : "")
                + (strategic.Protected ? "  ·  " + Loc.T("protected") : "");
            Line(Loc.F("Unrest {0}%  ·  security now {1:0.00}{2}", strategic.Unrest, strategic.Security, flags),
                strategic.Front || strategic.Uprising ? UnrestColour : Theme.TextDim);
        }
        // System contents appear only for non-blank stars the chart covers and the galaxy can
        // find.
        if (!blank && chartCovered && galaxy.Find(id) is { } scanned)
        {
            // Customs rows are drawn only in this off-frontier case.
            if (node is null)
            {
                Line(Loc.F("{0} star  ·  {1}", StarName(scanned.Star), scanned.Faction));
                foreach (var (text, rgba) in customs)
                    Line(text, rgba);
            }
            Line(ClassificationText.Star(scanned.Star, scanned.Spectral), Theme.TextDim);
            int planets = scanned.Bodies.Count(b => b.Kind == BodyKind.Planet);
            int sites = scanned.Bodies.Count(b => b.Kind == BodyKind.Station && b.Dockable);
            // The singular is used only for exactly 1, so 0 reads as plural.
            string planetText = planets == 1 ? Loc.F("{0} planet", planets) : Loc.F("{0} planets", planets);
            // Sites are called stations off the frontier and outposts on it.
            string siteText = node is null
                ? (sites == 1 ? Loc.F("{0} station", sites) : Loc.F("{0} stations", sites))
                : (sites == 1 ? Loc.F("{0} outpost", sites) : Loc.F("{0} outposts", sites));
            string beltText = scanned.Belts.Count == 1 ? Loc.F("{0} belt", scanned.Belts.Count) : Loc.F("{0} belts", scanned.Belts.Count);
            Line(planetText + "  ·  " + siteText + "  ·  " + beltText);
            Line(Loc.F("Known for: {0}", KnowledgeText.Signature(scanned, online)), Theme.TextDim);
            if (online is not null)
            {
                Line(online.KnowledgeLine(ScanKindCode.System, id, id, id == here), Theme.TextDim);
                var charter = online.CharterLine(ScanKindCode.System, id, id);
                if (charter is not null)
                    Line(charter, Theme.TextDim);
                foreach (var belt in online.MinedBeltLines(id))
                    Line(belt, Theme.TextDim);
                foreach (var deposit in online.DepositLines(id))
                    Line(deposit, Theme.TextDim);
            }
            // Phenomena are listed first, then star-level ids; without a client label, each falls
            // back to the unknown label of its category.
            foreach (var note in scanned.Phenomena.Concat(scanned.StarLevelIds))
                Line(Loc.F("Phenomenon: {0}", online?.PhenomenonLabel(scanned, note)
                    ?? PhenomenonKnowledge.UnknownLabel(PhenomenonKnowledge.CategoryOf(note))), MapPalette.Caution);
            // A shroud, named by the family of its gas.
            ShroudForm shroudForm = Shrouds.Of(scanned);
            // No shroud row is drawn for ShroudForm.None; any other form that is not Full reads as
            // half-shrouded.
            if (shroudForm != ShroudForm.None)
            {
                // The gas family is looked up from the system id and shroud form, then localised.
                string banks = Loc.T(NebulaFamilies.Name(Shrouds.FamilyOf(scanned.Id, shroudForm)));
                Line(shroudForm == ShroudForm.Full
                    ? Loc.F("Shrouded: the whole sector lies in {0} gas", banks)
                    : Loc.F("Half-shrouded: a bank of {0} gas over part of the sector", banks),
                    MapPalette.Caution);
            }
            var history = online?.HistoryIn(id);
            // Example: six sites show four snippets and then "... and 2 more history sites".
            if (history is not null && history.Count > 0)
            {
                // A brief snippet per history site, at most four.
                foreach (var site in history.Take(4))
                    Line(Hud.Fit(body, site.Snippet, cw - 28 * s), HistoryColour);
                if (history.Count > 4)
                    Line(Loc.F("... and {0} more history sites", history.Count - 4), Theme.TextDim);
            }
            // Only the first territory entry for this system is used.
            var territory = online?.TerritoryMap?.Systems.FirstOrDefault(t => t.SystemId == id);
            if (territory is not null)
            {
                Line(Loc.F("Territory: {0} held by players", territory.PlayerHoldings)
                    + (territory.YourHoldings > 0 ? " " + Loc.F("({0} yours)", territory.YourHoldings) : "")
                    + (territory.ControllerName.Length > 0 ? "  ·  " + Loc.F("controlled by {0}", territory.ControllerName) : "")
                    + (territory.Contested ? "  ·  " + Loc.T("CONQUEST") : ""),
                    territory.Contested ? Theme.Warning : territory.YourHoldings > 0 ? FleetColour : TerritoryColour);
                if (territory.Realm.Length > 0)
                    Line(Loc.F("Held by [{0}]  ·  {1}", territory.Tag, territory.Realm)
                        + (territory.Capital ? "  ·  " + Loc.T("capital") : "")
                        + "  ·  " + Loc.T("Crown law: player-run"), RealmColour(territory.Colour));
                else if (territory.Tag.Length > 0)
                    Line(Loc.F("Held by [{0}]", territory.Tag), TerritoryColour);
            }
        }
        else if (!blank)
            Line(Loc.T("Uncharted: jump in, or scan it from a lane end."), Theme.TextDim);
        if (!blank)
        {
            // A hidden lane counts when either of its two ends is this system.
            int hidden = HiddenLanesOf(online).Count(p => p.Item1 == id || p.Item2 == id);
            if (hidden > 0)
                Line(hidden == 1 ? Loc.T("Hidden lane (known to you)") : Loc.F("{0} hidden lanes (known to you)", hidden), Theme.Text);
        }
        // routeLeg is set only when the plotted route ends here; it is the number of systems in
        // the route, shown as the jump count.
        int? routeLeg = mapRoute.Systems.Count > 0 && mapRoute.Systems[^1] == id ? mapRoute.Systems.Count : null;
        // The route block sits just above the three bottom text rows, so its position does not
        // depend on how many rows were drawn above.
        y = rect.Bottom - 3 * body.LineHeight - 42 * s - height;
        float routeY = y;
        y += 30 * s;
        // The callback lets the route options write rows through Line and get back the moved
        // cursor.
        DrawRouteOptions(ui, body, small, galaxy, id, here, mapRoute, online, x, routeY, cw - 28 * s,
            (text, rgba) =>
            {
                Line(text, rgba);
                return y;
            });
        // The clear button sits at the right of the row just written, lifted by one line height
        // plus 6*s.
        if (WaypointsOf(online).Count > 0)
            if (ui.Named(Loc.T("Clear the stops on the way")).Button("galaxy-clear-stops",
                    new UiRect(rect.Right - 14 * s - 60 * s, y - body.LineHeight - 6 * s, 60 * s, body.LineHeight + 4 * s),
                    Loc.T("Clear"), small, 4 * s, true, null))
                ClearWaypoints(online);
        // y moves back down to the bottom rows, below the route block.
        y = rect.Bottom - 3 * body.LineHeight - 42 * s;
        if (id == here)
            Line(Loc.T("You are here."), HereColour);
        else if (routeLeg is { } legs)
            Line((legs == 1 ? Loc.F("Route: {0} jump through known space", legs) : Loc.F("Route: {0} jumps through known space", legs))
                + (online is not null ? "  ·  " + RouteCalcText(online.JumpEstimateTicks(0), online.OwnFit.ChainJumps) : ""), RouteColour);
        else
            Line(Loc.T("No known route."), Theme.TextDim);
        // The fuel the plotted jumps of this route will burn, against what the tank holds.
        if (online?.Fuel is { } fuelStatus && routeLeg is { } totalLegs && id != here)
        {
            int tankJumps = online.FuelJumps;
            // Gate legs burn no plotted fuel; example: 3 legs with 1 gate leg give 2 plotted
            // jumps.
            int plotted = totalLegs - mapRoute.GateLegs;
            double total = JumpCharge.RouteFuel(plotted, online.OwnFit.ChainJumps, fuelStatus.PerJump);
            // The line turns to the caution colour when the tank holds fewer jumps than are
            // plotted.
            Line(tankJumps == 1 ? Loc.F("Fuel: {0:0.#} u for the route  ·  tank {1} jump", total, tankJumps)
                : Loc.F("Fuel: {0:0.#} u for the route  ·  tank {1} jumps", total, tankJumps),
                tankJumps >= plotted ? Theme.TextDim : MapPalette.Caution);
        }
        var innerW = cw - 28 * s;
        // Where along the arrival side a ship comes out, cycled through by the button.
        if (online is not null)
        {
            // Rank 1 of precise arrival offers three points; rank 2 and above offer five.
            int placement = online.Skills.LiveRank("flight.precise_arrival");
            if (placement > 0)
            {
                // Offsets are divided by 1000 to show km, so they are stored in metres; negative
                // values read as right.
                int[] offsets = placement >= 2 ? [0, -2000, 2000, -5000, 5000] : [0, -2000, 2000];
                string label = online.ArrivalOffset == 0 ? Loc.T("Arrive: usual point")
                    : online.ArrivalOffset < 0 ? Loc.F("Arrive: {0} km right", -online.ArrivalOffset / 1000)
                    : Loc.F("Arrive: {0} km left", online.ArrivalOffset / 1000);
                // Each press moves to the next offset and wraps around; an offset not in the list
                // gives IndexOf -1, which lands on 0.
                if (ui.Named(Loc.T("Pick the arrival point along the arrival side"))
                    .Button("galaxy-arrival", new UiRect(x, rect.Bottom - 76 * s, innerW, 28 * s), label, body))
                    online.ArrivalOffset = offsets[(Array.IndexOf(offsets, online.ArrivalOffset) + 1) % offsets.Length];
            }
        }
        // Anomaly flying: pick where a misjump lands instead of a random system.
        if (online is not null && online.Skills.LiveRank("flight.anomaly_flying") >= 3
            && id != here && known.Contains(id))
        {
            if (ui.Named(Loc.T("A misjump lands here instead of a random system")).Button("galaxy-seam",
                    new UiRect(x, rect.Bottom - 108 * s, innerW, 28 * s),
                    online.SeamPick == id ? Loc.T("Seam fallback: this system") : Loc.T("Make this the seam fallback"),
                    body, 4 * s, true, online.SeamPick == id ? Theme.Accent : null))
                online.SeamPick = online.SeamPick == id ? 0 : id;
        }
        // A scan is offered only on a live client, for a known, uncovered system with a lane from
        // here.
        bool offerScan = online is not null && !chartCovered && known.Contains(id) && online.LaneTo(here, id);
        float halfW = (innerW - 8 * s) / 2;
        // The jump button takes the full width unless the scan button shares the row.
        var jumpRect = new UiRect(x, rect.Bottom - 40 * s, offerScan ? halfW : innerW, 30 * s);
        if (offerScan && ui.Button("galaxy-scan", new UiRect(x + halfW + 8 * s, rect.Bottom - 40 * s, halfW, 30 * s),
                online!.ScanOf(ScanKindCode.System, id, id) is null ? Loc.T("Scan") : Loc.T("Scan again"), body))
            online!.ScanSystem(id);
        // Offline with a rescue jump, the button is enabled only for a one-leg route away from
        // here, and nothing below runs.
        if (online is null && OfflineJump is { } rescue)
        {
            if (ui.Button("galaxy-jump", jumpRect, Loc.F("Jump ({0})", KeyBindings.Key(GameAction.Interact)), body,
                    id != here && routeLeg == 1))
                rescue();
            return;
        }
        // Offline without a rescue, the jump button is shown disabled and the method stops.
        if (online is null)
        {
            ui.Button("galaxy-jump", jumpRect, Loc.F("Jump ({0}): connect to a server", KeyBindings.Key(GameAction.Interact)), body, false);
            return;
        }
        // While a jump charges, only the cancel button is offered.
        if (online.JumpCharging)
        {
            if (ui.Button("galaxy-cancel", jumpRect, Loc.T("Cancel jump"), body))
                online.CancelJump();
        }
        else if (routeLeg is 2 or 3 && id != here && online.OwnFit.LongJumpSkip > 0)
        {
            // A short route the drive can skip: the plain jump beside a long jump.
            var routeRect = new UiRect(jumpRect.X, jumpRect.Y, halfW, jumpRect.H);
            if (ui.Button("galaxy-jump", routeRect, Loc.F("Jump ({0})", KeyBindings.Key(GameAction.Interact)), body, online.Route.Count > 0))
                online.StartRoute();
            int skipped = LongJumps.Skipped(galaxy, here, id);
            // The long jump needs at least one skipped system and no more than the drive and route
            // planning rank allow.
            bool canLongJump = skipped > 0
                && skipped <= LongJumps.Allowed(online.OwnFit.LongJumpSkip, online.Skills.Rank("flight.route_planning"));
            var longRect = new UiRect(x + halfW + 8 * s, jumpRect.Y, halfW, jumpRect.H);
            var jump = online.Jump;
            // confirming holds when the last jump to this system was refused for a long-jump
            // confirmation, which switches the label.
            bool confirming = jump is not null && jump.State == JumpState.Refused
                && jump.Refusal == JumpRefusal.ConfirmLongJump && jump.DestinationSystemId == id;
            // When the long jump is not allowed, the label names the cause: the drive's skip is
            // too short, or route planning is needed at 5 when two or more systems are skipped and
            // at 3 otherwise.
            string longLabel = canLongJump
                ? (confirming ? Loc.T("Confirm long jump") : Loc.T("Long jump"))
                : skipped > online.OwnFit.LongJumpSkip
                    ? Loc.T("Long jump: drive too short")
                    : Loc.F("Long jump: needs {0} {1}",
                        Loc.Name(online.Skills.Catalog.Find("flight.route_planning")?.Name ?? "Route Planning"),
                        skipped >= 2 ? 5 : 3);
            if (ui.Button("galaxy-longjump", longRect, Hud.Fit(body, longLabel, longRect.W - 12 * s), body, canLongJump))
                online.LongJump(id);
        }
        else if (Autopilot is { } autopilot && ClientCore.RouteAutopilot.Rank(online) >= 1 && id != here && online.Route.Count > 0)
        {
            var routeRect = new UiRect(jumpRect.X, jumpRect.Y, halfW, jumpRect.H);
            if (ui.Button("galaxy-jump", routeRect, Loc.F("Jump ({0})", KeyBindings.Key(GameAction.Interact)), body))
                online.StartRoute();
            var autopilotRect = new UiRect(x + halfW + 8 * s, jumpRect.Y, halfW, jumpRect.H);
            // The same handler is invoked whether the label reads start or stop.
            if (ui.Named(Loc.T("Fly the route for you; any flight key takes the controls back"))
                .Button("galaxy-autopilot", autopilotRect, autopilot.Engaged ? Loc.T("Stop autopilot") : Loc.T("Autopilot"), body))
                AutopilotStart?.Invoke(online);
        }
        else if (ui.Button("galaxy-jump", jumpRect, Loc.F("Jump ({0})", KeyBindings.Key(GameAction.Interact)), body,
                id != here && online.Route.Count > 0))
            online.StartRoute();

        // Line draws at the shared x and y and moves y down by one row; the route callback relies
        // on it changing the captured y.
        void Line(string text, uint? rgba = null)
        {
            draw.Text(body, x, y, text, rgba ?? Theme.Text);
            y += body.LineHeight + 4 * s;
        }
    }

    /// <summary>The route's jump time in seconds; with a chained drive, the
    /// slowed first jump and the following hops.</summary>
    public static string RouteCalcText(int ticks, int chain = 0)
    {
        // Ticks run at 30 per second; example: 90 ticks gives "Jump calc 3.0 s".
        if (chain < 2)
            return Loc.F("Jump calc {0:0.0} s", ticks / 30.0);
        // Hop is a fixed 1.5 s per following hop, and Factor slows the first jump of a chain.
        const double Hop = 1.5, Factor = 1.25;
        // The slowed first jump is turned back into ticks and then into seconds; example: chain 3
        // gives "then 2 hops of 1.5 s".
        double tail = JumpCharge.ToTicks(ticks / 30.0 * Factor) / 30.0;
        return Loc.F(chain == 2 ? "Jump calc {0:0.0} s, then {1} hop of {2:0.0} s" : "Jump calc {0:0.0} s, then {1} hops of {2:0.0} s",
            tail, chain - 1, Hop);
    }

    /// <summary>Greedy word wrap.</summary>
    static IEnumerable<string> Wrap(UiFont font, string text, float width)
    {
        // Splits only on single spaces; the first word of a line is never broken, so a word wider
        // than the width still gets a line to itself.
        string line = "";
        foreach (var word in text.Split(' '))
        {
            string next = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && font.Measure(next) > width)
            {
                yield return line;
                line = word;
            }
            else
            {
                line = next;
            }
        }
        // Empty text yields no rows, which keeps an empty reason at zero label rows.
        if (line.Length > 0)
            yield return line;
    }
}
