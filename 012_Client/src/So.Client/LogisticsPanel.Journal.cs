using System.Numerics;
using So.Assets;
using So.ClientCore;
using So.Contracts;
using So.Sim.Logistics;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal sealed partial class LogisticsPanel : IFullPanel
{
   /// <summary>The view strip: <b>My work, Jobs, Missions, Post a job, Running</b>, left to right.
   /// When runs have a problem, the Running tab shows how many, e.g. "Running (1)".</summary>
   private float DrawViewTabs(UiContext ui, UiFont small, GameClient online, float x, float y)
   {
      float s = ui.Scale;
      // Runs with a problem are counted on the Running tab.
      int stuck = RunningNow(online).Count(r => r.Problem != null);
      string runningLabel = stuck > 0 ? Loc.F("Running ({0})", stuck) : Loc.T("Running");
      foreach ((JobsView v, string label) in new (JobsView, string)[]
               { (JobsView.Active, Loc.T("My work")), (JobsView.Jobs, Loc.T("Jobs")), (JobsView.Missions, Loc.T("Missions")), (JobsView.Post, Loc.T("Post a job")), (JobsView.Running, runningLabel) })
      {
         float w = small.Measure(label.AsSpan()) + 24f * s;
         if (ui.Button($"jobs.view.{v}", new UiRect(x, y, w, small.LineHeight + 8f * s), label, small,
                       5f * s, true, View == v ? Theme.Accent : null) && View != v)
         {
            // Switching views starts the new list at the top and closes any open picker; clicking
            // the view already shown does nothing, because the press also needs View != v.
            View = v; _scroll = 0f; _picker.Close();
            // The three journal-fed views refresh through Opened. Jobs also restarts its board
            // list, Post opens the posting form, and Running restarts its list and asks for the
            // fleet again.
            if (v is JobsView.Active or JobsView.Jobs or JobsView.Missions) Opened(online);
            if (v == JobsView.Jobs) _boardList.Reset();
            if (v == JobsView.Post) OpenPost(online);
            if (v == JobsView.Running) { _runningList.Reset(); online.QueryFleet(); }
         }
         // Each tab is its label plus 24 px of padding, then a 6 px gap; the returned x lies past
         // the last gap.
         x += w + 6f * s;
      }
      return x;
   }

   /// <summary>The journal's room: the hull's cargo capacity, the predicted cargo mass, the cabins
   /// for the hull's tier, and the cap on waiting offers.</summary>
   internal static MissionJournal.Capacity Room(GameClient online) =>
      new(online.Hull.CargoCapacity, online.Predicted.CargoMass,
          JobRules.Cabins[Math.Clamp(online.OwnFit.Hull.Tier, 0, 6)],
          4);

   /// <summary>The journal's entries, built from the pilot's jobs, the galaxy and the current system,
   /// with the hold's tonnes per commodity (when the market's hold is known), the codex and the
   /// client's storage reads.</summary>
   internal static List<MissionEntry> Entries(GameClient online) =>
      // The hold's tonnes of an item, or no answer at all when the hold isn't known.
      MissionJournal.Build(online.Jobs, online.Galaxy, online.SystemId,
         DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Room(online),
         inHold: online.Market?.Hold is { } hold
            ? item => hold.Where(h => h.Commodity == item).Sum(h => h.Tonnes) : null,
         codex: online.Codex, viewer: online);

   /// <summary>The journal: the sort controls, the type filter, the "this system" lens and the map
   /// markers toggle on top; then the missions and the jobs, each under its own heading, in a
   /// scrolling list; the map markers' legend at the foot.</summary>
   private void DrawJournal(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float y, float footer)
   {
      float s = ui.Scale,
            left = r.X + 18f * s, right = r.Right - 18f * s;
      // This is kept unfiltered so the empty message can tell "filtered away" apart from "nothing
      // taken".
      List<MissionEntry> all = Entries(online);
      List<MissionEntry> rows = MissionJournal.View(all, _sort, _only,
         _hereOnly ? online.SystemId : null); // the filter — doesn't change the strip
      float ax = left;
      float rowH = small.LineHeight + 8f * s;
      ui.Label(small, ax, y + 4f * s, Loc.T("Sort"), Theme.TextDim);
      ax += small.Measure(Loc.T("Sort").AsSpan()) + 8f * s;
      foreach ((JournalSort js, string label) in new (JournalSort, string)[]
               { (JournalSort.Deadline, Loc.T("Deadline")), (JournalSort.Distance, Loc.T("Distance")),
                 (JournalSort.Type, Loc.T("Type")), (JournalSort.Reward, Loc.T("Reward")) })
      {
         float w = small.Measure(label.AsSpan()) + 18f * s;
         if (ui.Button($"journal.sort.{js}", new UiRect(ax, y, w, rowH), label, small, 4f * s,
                       true, _sort == js ? Theme.Accent : null))
            _sort = js;
         ax += w + 4f * s;
      }
      // The type filter — cycles through the categories, then back to all types.
      ax += 10f * s;
      string typeLabel = _only is { } c0 ? MissionJournal.CategoryName(c0) : Loc.T("All types");
      float typeW = MathF.Max(110f * s, small.Measure(typeLabel.AsSpan()) + 30f * s);
      // The cycle needs the categories to run contiguously from the zero value up to Hunt: null,
      // then the zero value, then each next one, then Hunt, then null again. A category placed
      // after Hunt is never reached.
      if (ui.Named(Loc.T("Filter by type")).Button("journal.filter", new UiRect(ax, y, typeW, rowH), typeLabel,
                    small, 4f * s, true, _only is { } c ? MissionMarks.Colour(c) : null))
         _only = _only is null ? default(MissionCategory)
            : _only == MissionCategory.Hunt ? null : _only + 1;
      ax += typeW + 4f * s;
      string here = Loc.T("This system");
      float hereW = small.Measure(here.AsSpan()) + 18f * s;
      if (ui.Button($"journal.here", new UiRect(ax, y, hereW, rowH), here, small, 4f * s,
                    true, _hereOnly ? Theme.Accent : null))
         _hereOnly = !_hereOnly;
      // Map markers — the map's side of the same list, toggled where the journal's read.
      string marks = MissionMarks.Enabled ? Loc.T("Map markers: on") : Loc.T("Map markers: off");
      float markW = small.Measure(marks.AsSpan()) + 18f * s;
      if (ui.Button($"journal.markers", new UiRect(right - markW, y, markW, rowH), marks, small,
                    4f * s, true, MissionMarks.Enabled ? Theme.Accent : null))
         MissionMarks.SetEnabled(!MissionMarks.Enabled);
      y += rowH + 10f * s;
      // The two sections the journal's read as — the missions first, everything else under JOBS.
      List<MissionEntry> missions = rows.Where(e => e.Category == MissionCategory.Mission).ToList(),
                         jobRows = rows.Where(e => e.Category != MissionCategory.Mission).ToList();
      (int carried, int carryMax) = RouteJobs.Carry(online.Jobs, online.Skills.Rank("commerce.contract_work"));
      // Headings carry a null Entry and cards a null Head; the draw loop tells them apart by Entry
      // alone.
      List<(string? Head, MissionEntry? Entry)> items = [];
      if (missions.Count > 0)
      {
         items.Add((Loc.F("MISSIONS  ·  {0}", missions.Count), null));
         items.AddRange(missions.Select(e => ((string?)null, (MissionEntry?)e)));
      }
      if (jobRows.Count > 0)
      {
         // The heading's count leaves out entries whose id starts with "hunt.", though the section
         // still lists them. The carry figures come from RouteJobs for the contract_work rank.
         items.Add((Loc.F("JOBS  ·  {0}   carry {1} / {2}", jobRows.Count(e => !e.Id.StartsWith("hunt.", StringComparison.Ordinal)),
                 carried, carryMax), null));
         items.AddRange(jobRows.Select(e => ((string?)null, (MissionEntry?)e)));
      }
      // Every card takes the fixed itemH and is drawn 6 px shorter to leave a gap. contentH must
      // add up the same heights the loop below advances by, or the scroll limit drifts.
      float legendH = small.LineHeight * 2f + 10f * s,
            headH = small.LineHeight + 8f * s,
            itemH = 3f * small.LineHeight + body.LineHeight + 14f * s,
            contentH = items.Sum(t => t.Entry is null ? headH : itemH),
            viewBottom = footer - legendH - 6f * s;
      // The toolbar and legend are still drawn when empty; the loop below simply has nothing to
      // walk.
      if (items.Count == 0)
         // Everything filtered away, or nothing in the journal at all.
         ui.Label(body, left, y,
            all.Count > 0 ? Loc.T("Nothing of that kind.")
            : Loc.T("Nothing taken. Open Jobs to take work from a port's board, or Missions to start a story."),
            Theme.TextDim);
      UiRect region = new(left, y, right - left, viewBottom - y);
      // One wheel notch moves 40 px, times the UI scale.
      if (ui.Hovered(region) && ui.Wheel != 0f) _scroll -= ui.Wheel * 40f * s;
      // Clamped every frame, so a list that shrank cannot stay scrolled past its end. Content
      // shorter than the view pins the scroll at 0.
      _scroll = Math.Clamp(_scroll, 0f, MathF.Max(0f, contentH - region.H));
      float ty = y - _scroll;
      // This is a monotonic seconds clock from the tick count, not wall time, and it only feeds
      // the cards' markers.
      double now = Environment.TickCount64 / 1000.0;
      foreach ((string? head, MissionEntry? e) in items)
      {
         float h = e is null ? headH : itemH;
         // Rows wholly above the view still advance ty so later rows keep their place.
         if (ty + h < y) { ty += h; continue; }              // above the view
         // A heading ends the walk unless it fits wholly. A card is still drawn while at least its
         // top half is inside the view.
         if (ty > viewBottom - (e is null ? headH : itemH * 0.5f)) break; // past it and enough showing
         // Cards draw even when partly above the top. A heading draws only when its top is at or
         // below y, with half a pixel of slack for float rounding.
         if (e is not null)
            DrawMissionCard(ui, body, small, online, e, new UiRect(left, ty, right - left, h - 6f * s), now);
         else if (ty >= y - 0.5f)
            ui.Label(small, left, ty + 2f * s, head!, Theme.Accent);
         ty += h;
      }
      MissionMarks.Legend(ui, small, left, footer - legendH, right - left);
   }

   /// <summary>The scope bar: where the boards are looked at (this port, this system, seen
   /// elsewhere, on my route) on the left, whose boards are shown (pilots, NPC, all) on the right,
   /// and a rule beneath. Returns the y below it.</summary>
   private float DrawScopeBar(UiContext ui, UiFont small, GameClient online, float left, float right, float y)
   {
      float s = ui.Scale, h = small.LineHeight + 8f * s, x = left;
      // WHERE the board is looked at — port first, then the system, then "seen elsewhere";
      // "On my route" closes the list.
      foreach ((JobsScope sc, string label) in new (JobsScope, string)[]
               { (JobsScope.Port, Loc.T("This port")), (JobsScope.System, Loc.T("This system")),
                 (JobsScope.Elsewhere, Loc.T("Seen elsewhere")), (JobsScope.Route, Loc.T("On my route")) })
      {
         float w = small.Measure(label.AsSpan()) + 20f * s;
         if (ui.Button($"jobs.scope.{sc}", new UiRect(x, y, w, h), label, small, 4f * s, true,
                       _scope == sc ? Theme.Accent : null) && _scope != sc)
         {
            // Changing scope restarts the board list. System and Route set _boardsAsked to
            // long.MinValue, which AskBoards clamps to 0, so the next call queries at once.
            _scope = sc; _boardList.Reset();
            if (sc is JobsScope.System or JobsScope.Route) _boardsAsked = long.MinValue; // get the far reads now, not a tick from now
         }
         x += w + 4f * s;
      }
      // And the SOURCE — whose boards are shown, right-aligned.
      float rx = right;
      foreach ((JobsSource so, string label) in new (JobsSource, string)[]
               { (JobsSource.Pilots, Loc.T("Pilots")), (JobsSource.Npc, Loc.T("NPC")), (JobsSource.All, Loc.T("All")) })
      {
         // Source tabs are placed right to left: rx steps back by the width before drawing, so
         // Pilots sits at the right edge and All furthest left.
         float w = small.Measure(label.AsSpan()) + 20f * s; rx -= w;
         if (ui.Named(Loc.F("Show {0} jobs", label)).Button(
                       $"jobs.source.{so}", new UiRect(rx, y, w, h), label, small, 4f * s, true,
                       _source == so ? Theme.Accent : null) && _source != so)
         {
            _source = so; _boardList.Reset();
         }
         rx -= 4f * s;
      }
      y += h + 6f * s;
      // The rule is at least 1 px tall so it stays visible at scales below 1.
      ui.Draw.Rect(new UiRect(left, y, right - left, MathF.Max(1f, s)), Theme.PanelEdge);
      return y + 8f * s;
   }

   /// <summary>Whether an offer survives the source toggle.</summary>
   private bool SourceKeeps(JobInfo o) => _source switch
   {
      JobsSource.Npc => !ByPilot(o),
      JobsSource.Pilots => ByPilot(o),
      _ => true,
   };

   /// <summary>Keeps the public-board reads current while the pilot sits on the journal: a 30 s
   /// refresh, and a quicker retry (every 3 s) while the live boards held belong to another system.</summary>
   private void AskBoards(GameClient online)
   {
      long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      if (_boardForSheet) return; // a sheet's handed board — no asking while it's shown
      // Clamping to 0 stops now minus long.MinValue from overflowing. A cleared stamp then gives
      // since = now, far past 30, so it asks at once.
      long since = now - Math.Max(_boardsAsked, 0L);
      // The normal refresh is every 30 s. While the held live board is another system's, it
      // retries every 3 s until the two match.
      if (since >= 30 || (online.LiveBoards is { } lb && lb.SystemId != online.SystemId && since >= 3))
      {
         // Stamped before the query, so no new ask goes out until the interval has passed again,
         // whatever the reply.
         _boardsAsked = now;
         online.QueryBoards();
      }
   }

   /// <summary>A "port, system  ·  …" heading for a board's panel: live boards show their offer
   /// count and the minutes to the next draw, stored ones how long ago they were seen.</summary>
   private static string BoardHeading(GameClient online, JobBoard board, bool live, long seen, long nowUnix)
   {
      StarSystem? sys = online.Galaxy.Find(board.SystemId);
      // An unknown system leaves the port name empty.
      string port = sys?.Bodies.FirstOrDefault(b => b.Id == board.BodyId).Name ?? "";
      string name = Loc.F("{0}, {1}", port, online.SystemName(board.SystemId)).ToUpperInvariant();
      // Minutes to the next draw round up and never drop below 1. With 61 s left, (61 + 59) / 60 =
      // 2; a draw already past shows 1.
      return live
         ? Loc.F("{0}  ·  LIVE  ·  {1} FOR YOU  ·  A NEW DRAW IN {2} MIN", name, board.Offers.Length, Math.Max(1L, (board.RollEndsUnixSeconds - nowUnix + 59L) / 60L))
         : Loc.F("{0}  ·  LAST SEEN {1} AGO", name, Ago(nowUnix - seen).ToUpperInvariant());
   }

   /// <summary>A story line's NEXT step for the pilot, when one's posted on the current board right
   /// now (docked, or with a sheet's board handed in). Nothing else → null.</summary>
   private JobInfo? StoryOfferHere(GameClient online, StoryLineInfo info, StoryLineDef line)
   {
      // Only a board in front of the pilot counts: docked, or one handed in with a sheet.
      if (!(online.DockedBody is not null || _boardForSheet)) return null;
      // What's on the board right now.
      JobBoard? board = online.Board;
      // The rung sought is Done + 1, capped at the step count. With 3 of 5 done it looks for step
      // 4; with all 5 done, step 5 again.
      return board?.Offers.FirstOrDefault(o => o.Id == StoryLines.OfferId(line.Id,
         Math.Min(info.Done + 1, line.Steps.Count)));
   }

   /// <summary>Reads one story rung as an open contract offer, so it can be shown the way contracts are.</summary>
   internal static JobInfo StoryOfferToRead(StoryLineInfo info, StoryLineDef line)
   {
      // Math.Clamp throws when the line has no steps (max below min), so the line needs at least
      // one. A Done past the end reads the last step.
      StoryStepDef step = line.Steps[Math.Clamp(info.Done, 0, line.Steps.Count - 1)];
      // Built as an Offered complete-cargo contract with the tier cap at 6, so the offer view can
      // read it like any other offer.
      return new JobInfo
      {
         Id = StoryLines.OfferId(line.Id, step.Number), Kind = JobKindCode.CompleteCargo,
         Quantity = step.Quantity, Reward = step.Reward, Faction = line.People,
         DeadlineMinutes = StoryLines.TimeOf(step).TotalMinutes, Tier = line.Tier, MaxTierForYou = 6,
         Status = JobStatusCode.Offered, Grade = StoryLines.GradeOf(step.Verb),
      };
   }
}
