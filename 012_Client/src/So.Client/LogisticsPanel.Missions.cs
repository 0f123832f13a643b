/*
 * Draws the missions half of the Logistics screen: a scrolling list of story lines grouped by
 * state, and the cards of taken missions. DrawStories pairs each known story with its definition,
 * lays out fixed-height cards under three headings, and turns presses into QuestRequested,
 * OfferRequested or job messages passed to Send. MissionCardHeight and DrawMissionCard both build
 * their detail block through CardMore, so a card's measured height and its drawn lines come from
 * the same wrapped text. The Abandon button needs two presses; the armed card's key stays in
 * _abandonArmed between frames, and the story list's offset stays in _scroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Logistics;
using So.Sim.Social;
using So.UI;
using static So.Client.Em;

namespace So.Client;

/// <summary>The missions side of the Logistics screen: the story lines you are on or that are offered, and the cards of the
/// missions you have taken on.</summary>
sealed partial class LogisticsPanel : IFullPanel
{
    /// <summary>A story line finished, or closed for good: it goes under DONE OR CLOSED.</summary>
    private static bool Done(StoryLineInfo p) => p.State is StoryLineStateCode.Done or StoryLineStateCode.Closed;

    /// <summary>The story lines: the main ones first, then local ones, then the ones you are done with or have closed. Each card has
    /// the step to do next, its reward, and Start, Resume, Open or Info buttons.</summary>
    private void DrawStories(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float y, float footer)
    {
        float s = ui.Scale;
        float inset = 18f * s;
        float cx = r.X + inset, cr = r.Right - inset;
        // Lines with no definition, or with a definition that has no steps, are dropped here, so
        // every card below can index line.Steps safely.
        var defs = online.Stories.Select(i => (i, StoryLines.Find(i.Line))).Where(p => p.Item2 is { Steps.Count: > 0 }).ToList();
        // Each story falls in exactly one group: Done and Closed go to the third whatever their
        // Main flag, and the other two split the rest on Main.
        var groups = new (string, List<(StoryLineInfo, StoryLineDef)>)[]
        {
            (Loc.T("MAIN STORY"), defs.Where(p => p.Item1.Main && !Done(p.Item1)).ToList()),
            (Loc.T("STORIES HERE"), defs.Where(p => !p.Item1.Main && !Done(p.Item1)).ToList()),
            (Loc.T("DONE OR CLOSED"), defs.Where(p => Done(p.Item1)).ToList()),
        };
        // The docking hint takes a line above the list unless the ship is docked or _boardForSheet
        // is set.
        if (!online.DockedBody.HasValue && !_boardForSheet)
        {
            ui.Label(small, cx, y,
                Hud.Fit(small, Loc.T("Start and Resume work at a port: dock to take a story's next step from its board."), cr - cx), Theme.TextDim);
            y += small.LineHeight + 6f * s;
        }
        // With nothing to list, the method returns before any scroll area is set up, so _scroll is
        // left as it was.
        if (defs.Count == 0)
        {
            ui.Label(body, cx, y, Loc.T("No story here yet. Stories open as you travel: each people's space has its own."), Theme.TextDim);
            return;
        }
        float cardH = small.LineHeight + body.LineHeight + 14f * s, headH = small.LineHeight + 10f * s;
        // Total content height for the scroll clamp, built the same way the loop advances cy.
        // Math.Max(1, count) lets an empty group count as its one "None." row. Example: groups of
        // 2, 0 and 1 cards give 3 headings + 3 × (cardH + 6s) + (small line + 4s).
        float total = groups.Sum(g => headH + Math.Max(1, g.Item2.Count) * (g.Item2.Count == 0 ? small.LineHeight + 4f * s : cardH + 6f * s));
        var viewR = new UiRect(cx, y, cr - cx, footer - 6f * s - y);
        // The wheel scrolls 40 scaled pixels per notch, and only while the pointer is over the
        // list.
        if (ui.Hovered(viewR) && ui.Wheel != 0f) _scroll -= ui.Wheel * 40f * s;
        // The clamp stops the content's bottom from rising above the view's bottom; when
        // everything fits, the upper bound is 0 and the list stays pinned to the top.
        _scroll = Math.Clamp(_scroll, 0f, Math.Max(0f, total - viewR.H));
        // cy starts above the view by the scroll offset; viewBottom keeps a 6-pixel gap above the
        // footer.
        float cy = y - _scroll, viewBottom = footer - 6f * s;
        uint markCol = MissionMarks.Colour(MissionCategory.Story);
        // One width, taken from the Resume label, serves the Start, Resume and Open buttons, which
        // all share the same slot.
        float btnW = Em.ButtonW(ui, small, Loc.T("Resume"), 84f, 20f), infoW = Em.ButtonW(ui, small, Loc.T("Info"), 52f, 18f);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var (head, list) in groups)
        {
            // Nothing is clipped: a heading or row is drawn only when it lies wholly inside the
            // view, and the half-pixel slack absorbs rounding at the top edge.
            if (cy >= y - 0.5f && cy + headH <= viewBottom) ui.Label(small, cx, cy + 4f * s, head, Theme.Accent);
            cy += headH;
            if (list.Count == 0)
            {
                if (cy >= y - 0.5f && cy + small.LineHeight <= viewBottom) ui.Label(small, cx, cy, Loc.T("None."), Theme.TextDim);
                cy += small.LineHeight + 4f * s;
                continue;
            }
            foreach (var (p, line) in list)
            {
                var rect = new UiRect(cx, cy, cr - cx, cardH);
                // cy moves on before the visibility test, so skipped cards still take their space
                // and later cards land where the total height expects them.
                cy += cardH + 6f * s;
                if (rect.Y < y - 0.5f || rect.Bottom > viewBottom + 0.5f) continue;
                bool shelved = Done(p);
                ui.Draw.Rect(rect, Theme.Well(120));
                // The left stripe is dimmed for done or closed lines and uses the story colour
                // otherwise.
                ui.Draw.Rect(new UiRect(rect.X, rect.Y, 3f * s, rect.H), shelved ? Theme.TextDim : markCol);
                float tx = rect.X + 12f * s, ty = rect.Y + 5f * s;
                MissionMarks.Draw(ui.Draw, new Vector2(tx + 6f * s, ty + body.LineHeight / 2f), 5.5f * s, MissionCategory.Story, false, 0d, s, false);
                // The done count is clamped to the last step index. Example: a 4-step line with
                // Done 4 gives si 3, so a finished line still reads its last step instead of going
                // out of range.
                int si = Math.Clamp(p.Done, 0, line.Steps.Count - 1);
                var next = line.Steps[si];
                string name = ClientText.Name(line.Name);
                // Active, Waiting and Owed all take the default text with the next step's number
                // and title. Closed reports one past the done count: Done 2 of 5 reads "closed at
                // step 3 of 5".
                string stepLine = p.State switch
                {
                    StoryLineStateCode.Done => Loc.F("{0} steps · done", line.Steps.Count),
                    StoryLineStateCode.Closed => p.Done > 0 ? Loc.F("closed at step {0} of {1}", p.Done + 1, line.Steps.Count) : Loc.T("closed"),
                    StoryLineStateCode.Open => Loc.F("{0} steps", line.Steps.Count),
                    _ => Loc.F("step {0} of {1}  ·  {2}", next.Number, line.Steps.Count, ClientText.Name(next.Title)),
                };
                // Width kept free at the right for the main button and the Info button, plus their
                // gaps.
                float wrLeft = btnW + 4f * s + infoW + 8f * s;
                ui.Label(body, tx + 18f * s, ty, Hud.Fit(body, name, rect.Right - wrLeft - tx - 26f * s),
                    shelved ? Theme.TextDim : Theme.Text);
                // The step text starts after the name, but the name's width counts for at most 40%
                // of the card, so a long name cannot push it off; MathF.Max keeps the fit width
                // from going negative.
                ui.Label(small, tx + 18f * s + MathF.Min(body.Measure(name), rect.W * 0.4f) + 12f * s, ty + (body.LineHeight - small.LineHeight) / 2f,
                    Hud.Fit(small, stepLine, MathF.Max(0f, rect.Right - wrLeft - tx - MathF.Min(body.Measure(name), rect.W * 0.4f) - 40f * s)),
                    Theme.TextDim);
                // Uses the faction's short name, or the raw People value when no faction matches.
                string who = ClientText.Name(Factions.Find(line.People)?.ShortName ?? line.People);
                // Closed and any other state fall to the default "closed for good" text.
                string sub = p.State switch
                {
                    StoryLineStateCode.Waiting => p.SetAsideUnixSeconds > 0
                        ? Loc.F("You set this aside on {0:d MMM}. Pays {1:N0} Cr.", DateTimeOffset.FromUnixTimeSeconds(p.SetAsideUnixSeconds).ToLocalTime(), next.Reward)
                        : Loc.F("You set this aside. Pays {0:N0} Cr.", next.Reward),
                    StoryLineStateCode.Open => Loc.F("{0}  ·  pays {1:N0} Cr for the first step.", who, next.Reward),
                    StoryLineStateCode.Active => Loc.T("On it now: open it to see where next."),
                    StoryLineStateCode.Owed => Loc.T("The next step comes to you by itself."),
                    StoryLineStateCode.Done => Loc.T("Finished."),
                    _ => Loc.T("Given up twice: this line is closed for good."),
                };
                ui.Label(small, tx, ty + body.LineHeight + 4f * s, Hud.Fit(small, sub, rect.Right - wrLeft - tx), Theme.TextDim);
                // The buttons are centred vertically in the card.
                float bY = rect.Y + (rect.H - (small.LineHeight + 8f * s)) / 2f, bH = small.LineHeight + 8f * s;
                var infoR = new UiRect(rect.Right - 8f * s - infoW, bY, infoW, bH);
                var startR = new UiRect(infoR.X - 4f * s - btnW, bY, btnW, bH);
                // Finds the taken job for this story by parsing each job id and matching its line
                // id; jobs whose ids do not parse as story ids are passed over.
                var open = online.Jobs.FirstOrDefault(j => StoryLines.Parse(j.Id) is (var lid, _, _) && lid == line.Id);
                // An Active line shows Open only when its job is found; an Active line without one
                // gets no buttons, because the Info branch below also needs open.
                if (p.State == StoryLineStateCode.Active && open != null)
                {
                    if (ui.Named(Loc.F("Open the quest: {0}", name)).Button("story.open." + line.Id, startR, Loc.T("Open"), small, 4f * s,
                        true, Theme.Accent)) QuestRequested = open.Id;
                }
                else if (p.State is StoryLineStateCode.Open or StoryLineStateCode.Waiting)
                {
                    // StoryOfferHere picks the offer to accept. When it gives null, the button is
                    // disabled and its name says to dock. The button is also disabled once the
                    // taken jobs reach the board's MaxActive, or 16 when there is no board.
                    var at = StoryOfferHere(online, p, line);
                    string verb = p.State == StoryLineStateCode.Waiting ? Loc.T("Resume") : Loc.T("Start");
                    if (ui.Named(at == null ? Loc.T("Dock at a port where this story is offered") : Loc.F("{0}: {1}", verb, name))
                        .Button("story.go." + line.Id, startR, verb, small, 4f * s, at != null && online.Jobs.Length < (online.Board?.MaxActive ?? 16),
                        Theme.Accent))
                        Send(online.AcceptJob(at.Id));
                }
                // Info is offered only for lines that are neither shelved nor Active. It requests
                // the offer here with the flag true, or else the one from StoryOfferToRead with
                // the flag false.
                if (!shelved && p.State != StoryLineStateCode.Active)
                    if (ui.Named(Loc.F("About: {0}", name)).Button("story.info." + line.Id, infoR, Loc.T("Info"), small, 4f * s, true, null))
                    {
                        var a = StoryOfferHere(online, p, line);
                        OfferRequested = a != null ? (a, true) : (StoryOfferToRead(p, line), false);
                    }
                // This reuses the story.info id, which is possible because the branch above
                // excludes Active, so a card never draws two Info buttons.
                if (p.State == StoryLineStateCode.Active && open != null)
                    if (ui.Named(Loc.F("Open the quest: {0}", name)).Button("story.info." + line.Id, infoR, Loc.T("Info"), small, 4f * s,
                        true, null)) QuestRequested = open.Id;
            }
        }
    }

    /// <summary>Asked to open a mission's full brief: the id of the job to show. Its host consumes the request.</summary>
    public string QuestRequested { get; set; }

    /// <summary>An offer being read in the window, whose details a card can show before the job is taken.</summary>
    internal JobInfo WindowOffer { get; set; }

    /// <summary>
    /// Detail lines exist only in window mode. The taken job is looked up first, then WindowOffer
    /// when its id matches, then the board's offers. The detail text loses its first line and each
    /// remaining line is wrapped to width. Only an offer passes an accept gate built from the
    /// pilot's skills.
    /// </summary>
    private List<string> CardMore(UiFont small, GameClient online, MissionEntry e, float width, bool window)
    {
        if (window)
        {
            var job = online.Jobs.FirstOrDefault(j => j.Id == e.Id);
            if (job == null)
            {
                var offer = WindowOffer is { } wo && wo.Id == e.Id ? wo : online.Board?.Offers.FirstOrDefault(o => o.Id == e.Id);
                // An id found nowhere yields no lines, so the card gets no detail block and its
                // height adds nothing for it.
                if (offer == null) return [];
                string offerTxt = DetailText(online.Shown(offer), true, online.SystemName, online.IntroByDispatcher, AcceptGate(online.Skills, offer));
                return offerTxt.Split('\n').Skip(1).SelectMany(l => small.Wrap(l, width)).ToList();
            }
            string txt = DetailText(online.Shown(job), false, online.SystemName, online.IntroByDispatcher, null);
            return txt.Split('\n').Skip(1).SelectMany(l => small.Wrap(l, width)).ToList();
        }
        return [];
    }

    /// <summary>Card height for one mission, including its details when expanded.</summary>
    internal float MissionCardHeight(UiContext ui, UiFont body, UiFont small, GameClient online, MissionEntry e, float width, bool window)
    {
        float s = ui.Scale;
        // The width given is 24 pixels narrower, the same as in DrawMissionCard, so both wrap the
        // text to the same number of lines.
        var more = CardMore(small, online, e, width - 24f * s, window);
        // One title line, three small lines (task, route, giver), a line per warning, one more for
        // a note, and the wrapped details with an 8-pixel gap. Example: two warnings, no note and
        // no details give 5 small lines + body + 8s.
        return 3f * small.LineHeight + body.LineHeight + 8f * s + e.Warnings.Count * small.LineHeight
            + (e.Note.Length > 0 ? small.LineHeight : 0f) + (more.Count > 0 ? more.Count * small.LineHeight + 8f * s : 0f);
    }

    /// <summary>Draws one mission card; <paramref name="window"/> expands its details.</summary>
    internal void DrawMissionCard(UiContext ui, UiFont body, UiFont small, GameClient online, MissionEntry e, UiRect card, double now, bool window = false)
    {
        float s = ui.Scale;
        ui.Draw.Rect(card, Theme.Well(120));
        uint markCol = MissionMarks.Colour(e.Category);
        ui.Draw.Rect(new UiRect(card.X, card.Y, 3f * s, card.H), markCol);
        float cx = card.X + 12f * s, cy = card.Y + 5f * s;
        MissionMarks.Draw(ui.Draw, new Vector2(cx + 6f * s, cy + body.LineHeight / 2f), 5.5f * s, e.Category, e.Urgent || e.Late, now, s, e.Late);
        // Reward and time left sit to the right, clear of the title (which stops short of them), and never disappear.
        float clockW = 230f * s, rightEdge = card.Right - clockW - 8f * s;
        // With no reward, the clock shows the time left alone.
        string rewardTxt = e.Reward > 0 ? Loc.F("{0:N0} Cr", e.Reward) : "", left = MissionJournal.TimeLeft(e);
        string clock = rewardTxt.Length > 0 ? $"{rewardTxt}  ·  {left}" : left;
        ui.Label(body, cx + 18f * s, cy, Hud.Fit(body, e.Title, rightEdge - cx - 26f * s - body.Measure(clock)), Theme.Text);
        // The colour goes by lateness first, then urgency, and is the good colour otherwise.
        ui.Label(body, rightEdge - body.Measure(clock), cy, clock, e.Late ? Theme.Hostile : e.Urgent ? Theme.Warning : Theme.Good);
        cy += body.LineHeight + 2f * s;
        ui.Label(small, cx, cy, Hud.Fit(small, e.What, rightEdge - cx), Theme.Text);
        cy += small.LineHeight;
        // A negative jump count shows the place without any distance.
        string where = e.Jumps switch
        {
            < 0 => Loc.F("Next: {0}", e.PlaceName),
            0 => Loc.F("Next: {0} (this system)", e.PlaceName),
            1 => Loc.F("Next: {0} · 1 jump", e.PlaceName),
            _ => Loc.F("Next: {0} · {1} jumps", e.PlaceName, e.Jumps),
        };
        var bits = new List<string> { where };
        // Stopover ids are turned into names through online.SystemName.
        if (e.Stopovers.Count > 0) bits.Add(Loc.F("then {0}", string.Join(", ", e.Stopovers.Select(online.SystemName))));
        if (e.CargoTonnes > 0) bits.Add(Loc.F("{0:0.#} t aboard", e.CargoTonnes));
        if (e.Cabins > 0) bits.Add(Loc.F("{0} cabins", e.Cabins));
        if (e.DataUnits > 0) bits.Add(Loc.F("{0} data units", e.DataUnits));
        // The step count is one-based here: with 2 done of 5, it reads "step 3 of 5".
        if (e.StepsTotal > 0) bits.Add(Loc.F("step {0} of {1}", e.StepsDone + 1, e.StepsTotal));
        ui.Label(small, cx, cy, Hud.Fit(small, string.Join("  ·  ", bits), rightEdge - cx), Theme.TextDim);
        cy += small.LineHeight;
        string from = e.DeskLine.Length > 0 ? Loc.F("From {0}: \"{1}\"", e.Giver, Loc.T(e.DeskLine)) : Loc.F("From {0}", e.Giver);
        ui.Label(small, cx, cy, Hud.Fit(small, from, rightEdge - cx), Theme.TextDim);
        cy += small.LineHeight;
        foreach (var w in e.Warnings) { ui.Label(small, cx, cy, Hud.Fit(small, w, card.Right - cx - 8f * s), Theme.Hostile); cy += small.LineHeight; }
        if (e.Note.Length > 0) { ui.Label(small, cx, cy, Hud.Fit(small, e.Note, card.Right - cx - 8f * s), Theme.Warning); cy += small.LineHeight; }
        // In the window the details are drawn in full; in the journal the card's left area, clear
        // of the clock and buttons, acts as a click that asks for the quest brief.
        if (window)
        {
            cy += 8f * s;
            foreach (var line in CardMore(small, online, e, card.W - 24f * s, window)) { ui.Label(small, cx, cy, line, Theme.Text); cy += small.LineHeight; }
        }
        else if (ui.Named(Loc.F("Open the quest: {0}", e.Title)).ClickArea("journal.detail." + e.Id,
            new UiRect(cx, card.Y, MathF.Max(0f, rightEdge - cx), card.H))) QuestRequested = e.Id;
        // Buttons sit at the top right: Abandon in the corner, Show on map to its left, and Hand
        // in below Abandon.
        float btnW = 110f * s, btnY = card.Y + 6f * s, bH = small.LineHeight + 8f * s;
        // Hand in shows once the job can pay out where you are docked.
        var offer = online.Jobs.FirstOrDefault(j => j.Id == e.Id);
        // Hand in needs the taken job and a JobHandIn.Ready result for this system and docked
        // body, with 0 passed when undocked. The quest or journal prefix keeps the widget ids
        // apart when the same job shows in both places.
        if (offer != null && JobHandIn.Ready(offer, online.SystemId, online.DockedBody?.Id ?? 0))
            if (ui.Named(Loc.F("Hand in: {0}", e.Title)).Button((window ? "quest" : "journal") + ".handin." + e.Id,
                new UiRect(card.Right - 8f * s - btnW, btnY + bH + 6f * s, btnW, bH), Loc.T("Hand in"), small, 4f * s, true, Theme.Good))
                Send(online.CompleteJob(e.Id));
        var rec = e.MapSystems.ToArray();
        if (rec.Length > 0)
        {
            float mapX = card.Right - 8f * s - btnW * 2 - 6f * s;
            if (ui.Button((window ? "quest" : "journal") + ".map." + e.Id, new UiRect(mapX, btnY, btnW, bH), Loc.T("Show on map"), small, 4f * s,
                true, null))
            {
                // The map highlight is replaced, not added to. The second value of the request is
                // true only when the single system marked is the current one.
                MissionMarks.Highlight.Clear();
                foreach (uint id in rec) MissionMarks.Highlight.Add(id);
                ShowOnMapRequested = (rec, rec.Length == 1 && rec[0] == online.SystemId);
            }
        }
        // The window and journal copies of a card arm separately, so pressing Abandon in one does
        // not arm the other.
        string armKey = window ? "quest:" + e.Id : e.Id;
        if (!e.CanAbort) return;
        var act = ui.Named(Loc.T("Abandon this job: the deposit is kept and the issuer remembers")).ConfirmButton(
            (window ? "quest" : "journal") + ".abort." + e.Id,
            new UiRect(card.Right - 8f * s - btnW, btnY, btnW, bH), e.Kind == JobKindCode.Posted ? Loc.T("Leave") : Loc.T("Abandon"),
            _abandonArmed == armKey, small, 4f * s, Theme.Hostile, true);
        // Arm records this card; Yes sends the abandon and disarms; No disarms. One field holds
        // the armed key, so arming a card disarms any other.
        switch (act)
        {
            case ConfirmPress.Arm: _abandonArmed = armKey; break;
            case ConfirmPress.Yes: Send(online.AbandonJob(e.Id)); _abandonArmed = ""; break;
            case ConfirmPress.No: _abandonArmed = ""; break;
        }
    }

    /// <summary>Compact age of a story step's message ("12 min" / "3 h" / "2 d").</summary>
    private static string Ago(long seconds) =>
        seconds >= 3600 ? (seconds >= 86400 ? Loc.F("{0} d", seconds / 86400) : Loc.F("{0} h", seconds / 3600)) : Loc.F("{0} min", Math.Max(1, seconds / 60));

    /// <summary>A posting's refusal, in your language; any other reason falls back to the shared wording.</summary>
    internal static string PostRefusal(ReasonCode reason) => reason switch
    {
        ReasonCode.SlotsExhausted => Loc.T("All your contract slots are in use: wait for one to finish or cancel one. Contracts Desk adds more slots."),
        ReasonCode.NotInStorage => Loc.T("That is not in your storage there."),
        ReasonCode.NotEnoughCredits => Loc.T("Not enough credits for that reward."),
        ReasonCode.NoInterchange => Loc.T("You do not know a port there."),
        ReasonCode.NoSuchRecipient => Loc.T("No pilot goes by that name."),
        ReasonCode.OutOfRange => Loc.T("Check the numbers: a reward above 0, 1 to 720 hours, and an NPC wait from a quarter hour to under the deadline."),
        ReasonCode.ContractGone => Loc.T("That contract is gone."),
        ReasonCode.ContractTaken => Loc.T("Someone has taken it: it cannot be withdrawn now."),
        ReasonCode.WrongCargoClass => Loc.T("That cannot be carried there."),
        ReasonCode.NoBrokerLink => Loc.T("Posting from storage at another port needs a Broker Link fitted."),
        ReasonCode.LinkRange => Loc.T("That storage is beyond your Broker Link's reach."),
        ReasonCode.NotDocked => Loc.T("Dock to post this kind of job."),
        _ => Refusal(reason, null),
    };
}
