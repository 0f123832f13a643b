/*
 * Draws the pilot's full-screen panel each frame from a YouData snapshot and turns button presses
 * into requests for the client to carry out. A press never talks to the server. It stores its
 * arguments in a public property (HeistOrder, ChartAsk, LaneAsk, SectorAsk, PendingTeam,
 * PendingStake, PendingBan, PendingCompetition, PendingRoute, MarkPhrase, ConfirmStamp) and sets
 * the single Pending slot, which the client reads. Draw lays the shown tab out in three equal
 * columns and hands each column to a drawing method; that method moves a y cursor down and stops
 * before the bottom edge. Toggle, Show and Select queue the tab's query and reset the LoadingState
 * trackers, so a tab with no data yet shows a loading line with a retry. Sales, reports,
 * surrender, rigging and return home each take two presses, with the armed state kept in private
 * fields between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.Augments;
using So.Sim.Languages;
using So.Sim.Licences;
using So.Sim.Secrets;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>Your pilot: who you are, the skills your ship is training, credits, ships, holdings.</summary>
internal sealed class YouPanel : IFullPanel
{
	/// <summary>
	/// Read by the client when Pending is HeistOrder. It holds the command kind plus the heist id
	/// and role key; each is an empty string when the command does not use it, so Launch and
	/// Abandon carry neither.
	/// </summary>
	public (HeistCommandCode Kind, string Heist, string Role) HeistOrder { get; private set; }
	
	/// <summary>
	/// Every heist button goes through here, so the order and the Pending flag are always set
	/// together. A second press in the same frame overwrites the first, because there is only one
	/// slot.
	/// </summary>
	private void Order(HeistCommandCode kind, string heist = "", string role = "")
	{
		HeistOrder = (kind, heist, role);
		Pending = Request.HeistOrder;
	}
	
	/// <summary>
	/// The heist planning tab across all three columns. Column one holds either the offers (Idle
	/// phase) or the current job's title, crew, role picker and leader buttons. Column two holds
	/// the preparation steps, and column three the finale, the ending and pay, and the routine.
	/// Idle returns early, so columns two and three stay empty until a job is open. A null Board
	/// shows only a loading line, with no retry.
	/// </summary>
	private void DrawBoard(UiContext ui, UiFont body, UiFont small, YouData d,
		float x1, float x2, float x3, float top, float cw, float bottom)
	{
		var s = ui.Scale;
		// Height of every button row on this tab: one small line plus 8 scaled pixels of padding.
		var rowH = small.LineHeight + 8 * s;
		var y = Heading(ui, body, x1, top, cw, T("The Planning Board"));
		var board = d.Board;
		if (board is null) { ui.Label(small, x1, y, T("Loading…"), Theme.TextDim); return; }
		// A refusal from the last order sits above everything else on the tab, in the warning
		// colour, and pushes the rest down.
		if (board.Refusal.Length > 0) y = Lines(ui, small, board.Refusal, x1, y, cw, Theme.Warning) + 4 * s;
		if (board.Phase == HeistPhaseCode.Idle)
		{
			if (board.Offers.Count == 0)
			{
				Lines(ui, small, T("Nothing on the board here. Dock where the work is: near a celebrity's stop, or out past the cores."), x1, y, cw, Theme.TextDim);
				return;
			}
			foreach (var (id, title, blurb) in board.Offers)
			{
				// An offer is started only if its title, two more small lines and its button row
				// fit above the bottom; later offers are not drawn at all.
				if (y + small.LineHeight * 3 + rowH > bottom) break;
				ui.Label(small, x1, y, Hud.Fit(small, title, cw), Theme.Accent);
				y += small.LineHeight;
				foreach (var l in small.Wrap(blurb, cw - 10 * s).Take(4))
				{
					ui.Label(small, x1 + 10 * s, y, l, Theme.TextDim);
					y += small.LineHeight;
				}
				var planLabel = T("Plan it");
				// The button id carries the heist id, so each offer's button is a distinct
				// control; a press sends Open with that id and no role.
				if (ui.Button("you.heist.open." + id, new(x1 + 10 * s, y + 2 * s, small.Measure(planLabel.AsSpan()) + 24 * s, rowH), planLabel, small, 5 * s, true, Theme.Accent)) Order(HeistCommandCode.Open, heist: id);
				y += rowH + 8 * s;
			}
			return;
		}
		// The phase name is right-aligned first, so the title can be fitted into the width left
		// over: the column width minus the phase name minus an 8-pixel gap.
		ui.Label(small, x1 + cw - small.Measure(board.PhaseName.AsSpan()), y, board.PhaseName,
			board.Phase == HeistPhaseCode.Succeeded ? Theme.Good
				: board.Phase == HeistPhaseCode.Failed ? Theme.Hostile : Theme.Accent);
		ui.Label(small, x1, y, Hud.Fit(small, board.Title, cw - small.Measure(board.PhaseName.AsSpan()) - 8 * s), Theme.Text);
		y += small.LineHeight + 2 * s;
		foreach (var l in small.Wrap(board.Blurb, cw).Take(5))
		{
			if (y + small.LineHeight > bottom) return;
			ui.Label(small, x1, y, l, Theme.TextDim);
			y += small.LineHeight;
		}
		y += 6 * s;
		y = Heading(ui, body, x1, y, cw, T("Crew"));
		foreach (var (handle, title, fit, leader) in board.Crew)
		{
			if (y + small.LineHeight > bottom) return;
			// The leader is marked in the line itself. Crew members flagged as fitting their role
			// are drawn in the accent colour.
			var name = leader ? string.Format(T("{0} (leads)"), handle) : handle;
			ui.Label(small, x1, y, Hud.Fit(small, title.Length > 0 ? name + "  ·  " + title : name, cw),
				fit ? Theme.Accent : Theme.Text);
			y += small.LineHeight;
		}
		// Roles can only be picked while the crew is still assembling or being briefed; after that
		// the picker is not drawn.
		if (board.Phase == HeistPhaseCode.Assembling || board.Phase == HeistPhaseCode.Briefing)
		{
			// choosing a role while there is still time to choose
			y += 4 * s;
			var rx = x1;
			foreach (var (key, label, who) in board.Roles)
			{
				var text = who.Length > 0 ? label + ": " + who : label;
				var rw = Math.Min(cw, small.Measure(text.AsSpan()) + 24 * s);
				// Role buttons flow left to right; one that would pass the column's right edge
				// starts a new row. Widths are capped at the column, so even one long label fits
				// on a row of its own.
				if (rx + rw > x1 + cw) { rx = x1; y += rowH + 4 * s; }
				if (y + rowH > bottom) return;
				// Roles nobody has taken are accented, and a taken role shows its holder after the
				// label. Pressing any role button sends a Role order with that key.
				if (ui.Button("you.heist.role." + key, new(rx, y, rw, rowH), Hud.Fit(small, text, rw - 12 * s), small, 5 * s,
					true, who.Length == 0 ? Theme.Accent : null)) Order(HeistCommandCode.Role, role: key);
				rx += rw + 6 * s;
			}
			y += rowH + 6 * s;
		}
		// Only the leader gets these buttons, and only while the job is live. Launch exists only
		// during Briefing; Walk away is offered in all four live phases.
		if (board.Leader && board.Phase is HeistPhaseCode.Assembling or HeistPhaseCode.Briefing or HeistPhaseCode.Moving or HeistPhaseCode.Working)
		{
			// leader actions
			if (y + rowH <= bottom)
			{
				var ax = x1;
				// Launch is placed first, and ax moves past it so Walk away sits to its right;
				// outside Briefing, Walk away takes the left edge.
				if (board.Phase == HeistPhaseCode.Briefing)
				{
					var launch = T("Launch");
					var lw = small.Measure(launch.AsSpan()) + 24 * s;
					if (ui.Button("you.heist.launch", new(ax, y, lw, rowH), launch, small, 5 * s, true, Theme.Accent))
						Order(HeistCommandCode.Launch);
					ax += lw + 6 * s;
				}
				var walk = T("Walk away");
				var ww = small.Measure(walk.AsSpan()) + 24 * s;
				if (ui.Button("you.heist.abandon", new(ax, y, ww, rowH), walk, small, 5 * s,
					true, null)) Order(HeistCommandCode.Abandon);
			}
		}
		// Columns two and three restart at the top of the tab. Only the finale column's end y is
		// kept, because the ending, pay and routine go below it.
		DrawBoardLines(ui, body, small, T("Preparation"), board.Prep, x2, top, cw, bottom);
		var yEnd = DrawBoardLines(ui, body, small, T("The finale"), board.Finale, x3, top, cw, bottom);
		// The ending is drawn only if at least two small lines fit. Its colour follows the
		// outcome, and the pay lines follow it in the accent colour.
		if (board.Ending.Length > 0 && yEnd + small.LineHeight * 2 <= bottom)
		{
			yEnd = Lines(ui, small, board.Ending, x3, yEnd + 4 * s, cw, board.Phase switch
			{
				HeistPhaseCode.Succeeded => Theme.Good,
				HeistPhaseCode.Failed => Theme.Hostile,
				_ => Theme.Text,
			});
			// The pay, once the job is over: what it came to, and what the crew still has coming.
			if (board.Pay.Length > 0) yEnd = Lines(ui, small, board.Pay, x3, yEnd + 2 * s, cw, Theme.Accent);
		}
		// The routine a living job keeps.
		if (board.Schedule.Count > 0 && yEnd + body.LineHeight + small.LineHeight <= bottom)
		{
			yEnd = Heading(ui, body, x3, yEnd + 8 * s, cw, T("The routine"));
			// Each schedule row is flagged when it is this job's own slot; that row gets a suffix
			// and the accent colour, the rest are dimmed.
			foreach (var (l, mine) in board.Schedule)
			{
				if (yEnd + small.LineHeight > bottom) return;
				ui.Label(small, x3, yEnd, Hud.Fit(small, mine ? string.Format(T("{0} (the job)"), l) : l, cw),
					mine ? Theme.Accent : Theme.TextDim);
				yEnd += small.LineHeight;
			}
		}
	}
	
	/// <summary>
	/// Draws a heading and a list of heist steps in one column, and returns the y below the last
	/// step. A step is started only if three small lines fit. Its state is right-aligned: Good once
	/// done, Accent when it is the current step, dim otherwise. The label is fitted into the space
	/// left of it, then comes an optional Where line and up to three wrapped lines of text. The
	/// text is shown only while the step is not done, so finished steps shrink to one or two lines.
	/// </summary>
	private float DrawBoardLines(UiContext ui, UiFont body, UiFont small, string heading,
		IReadOnlyList<YouBoardLine> lines, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, heading);
		foreach (var l in lines)
		{
			if (y + small.LineHeight * 3 > bottom) break;
			ui.Label(small, x + cw - small.Measure(l.State.AsSpan()), y, l.State,
				l.Done ? Theme.Good : l.Now ? Theme.Accent : Theme.TextDim);
			ui.Label(small, x, y, Hud.Fit(small, l.Label, cw - small.Measure(l.State.AsSpan()) - 8 * s), l.Done ? Theme.TextDim : Theme.Text);
			y += small.LineHeight;
			if (l.Where.Length > 0) { ui.Label(small, x + 10 * s, y, Hud.Fit(small, l.Where, cw - 10 * s), Theme.Accent); y += small.LineHeight; }
			if (!l.Done) foreach (var t in small.Wrap(l.Text, cw - 10 * s).Take(3))
			{
				if (y + small.LineHeight > bottom) break;
				ui.Label(small, x + 10 * s, y, t, Theme.TextDim);
				y += small.LineHeight;
			}
			y += 4 * s;
		}
		return y;
	}
	
	/// <summary>
	/// Read by the client when Pending is ChartOrder. Site, Chart and Entry stay at zero or
	/// Guid.Empty when the command does not use them. Confirm is true only on the second press of a
	/// sale or report.
	/// </summary>
	public (ChartCommandCode Kind, uint Site, Guid Chart, Guid Entry, bool Confirm) ChartAsk { get; private set; }
	/// <summary>
	/// Read by the client when Pending is SectorOrder: Copy or Sell, and the system the sector
	/// chart covers.
	/// </summary>
	public (ChartCommandCode Kind, uint System) SectorAsk { get; private set; }
	/// <summary>
	/// Read by the client when Pending is LaneOrder. A lane is named by the pair of ids it joins;
	/// Confirm is true only on the second press of a sale.
	/// </summary>
	public (ChartCommandCode Kind, uint A, uint B, bool Confirm) LaneAsk { get; private set; }
	/// <summary>
	/// The pair is split into A and B in the order given, then Pending is set, mirroring Ask for
	/// sites.
	/// </summary>
	private void AskLane(ChartCommandCode kind, (uint, uint) lane, bool confirm = false)
	{
		LaneAsk = (kind, lane.Item1, lane.Item2, confirm);
		Pending = Request.LaneOrder;
	}
	/// <summary>Sell box's way in: show sectors and offer one, named and priced as the cartographer will pay.</summary>
	internal void ShowSectorsForSheet(bool sell)
	{
		// Switches the Charts tab to its sectors view. With sell, the sectors view also opens
		// straight on its confirmation step instead of the list.
		_chartSectors = true;
		if (sell) _sectorConfirm = (41, "Tamsin's Reach", 2940);
	}
	/// <summary>A Ship's Sell box chart's way in: sell it to the cartographer, through this panel's confirmation step.</summary>
	internal void AskSellForSheet(uint site, long fee)
	{
		// Sets only the confirmation state: the next DrawCharts shows the sell question for this
		// site, and only its Confirm press sends the order. The question shows only on the sites
		// view with no lane sale waiting. Select(Tab.Charts) clears _chartConfirm, so this has to
		// follow the tab change, not come before it.
		_chartConfirm = (ChartCommandCode.Sell, site, fee, false);
	}
	/// <summary>
	/// Every site, chart and reading command goes through here; arguments it does not use keep
	/// their defaults, so one tuple shape serves all chart commands.
	/// </summary>
	private void Ask(ChartCommandCode kind, uint site = 0, Guid chart = default, Guid entry = default, bool confirm = false)
	{
		ChartAsk = (kind, site, chart, entry, confirm);
		Pending = Request.ChartOrder;
	}
	
	/// <summary>
	/// Each of these three holds the item waiting for its second press. A non-null value turns the
	/// list into a confirmation view on the next frame; Confirm sends the order and Cancel only
	/// clears the value back to null.
	/// </summary>
	private ((uint A, uint B) Lane, string Where, long Fee)? _laneConfirm;
	private (ChartCommandCode Kind, uint Site, long Fee, bool Confirm)? _chartConfirm;
	private (uint Site, string Where, long Fee)? _sectorConfirm;
	/// <summary>
	/// Which view column one of the Charts tab shows: false for known sites, true for charted
	/// sectors. It is kept across frames and tab changes.
	/// </summary>
	private bool _chartSectors;
	/// <summary>
	/// The docked state seen on the last Charts draw, so a change can be detected; it starts false.
	/// </summary>
	private bool _chartDocked;
	/// <summary>
	/// Environment.TickCount64 at the last automatic re-ask while the charts were not loaded.
	/// </summary>
	private long _chartAskedAt;
	private void DrawCharts(UiContext ui, UiFont body, UiFont small, YouData d,
		float x1, float x2, float x3, float top, float cw, float bottom)
	{
		var s = ui.Scale;
		var h = small.LineHeight + 8 * s;
		// Without a Charts object nothing at all is drawn on this tab, not even a loading line.
		if (d.Charts is null) return;
		// Any change in the docked state since the last draw asks for the charts again, so the
		// lists and prices match where the ship now is.
		if (_chartDocked != d.Docked) { _chartDocked = d.Docked; Pending = Request.QueryCharts; }
		var c = d.Charts;
		if (!c.Loaded)
		{
			ui.Label(small, x1, top, T("Loading…"), Theme.TextDim);
			// While not loaded, this re-asks at most once every 1.5 seconds (TickCount64 counts
			// milliseconds), and only when Pending is empty, so it never overwrites an order. The
			// tab keeps asking until an answer arrives.
			if (Pending == Request.None && Environment.TickCount64 - _chartAskedAt > 1500) { Pending = Request.QueryCharts; _chartAskedAt = Environment.TickCount64; }
			return;
		}
		// Two chart stocks, one panel: the plates the game knows, and the sectors the same people have charted.
		var y = Heading(ui, body, x1, top, cw, _chartSectors ? T("Sectors you charted") : T("Sites you know"));
		var tabSites = T("Sites");
		var tabSectors = T("Sectors");
		var sitesWidth = small.Measure(tabSites.AsSpan()) + 20 * s;
		if (ui.Button("you.chart.tab.sites", new(x1, y, sitesWidth, h), tabSites, small, 5 * s, true,
				!_chartSectors ? Theme.Accent : null)) _chartSectors = false;
		if (ui.Button("you.chart.tab.sectors", new(x1 + sitesWidth + 5 * s, y,
				small.Measure(tabSectors.AsSpan()) + 20 * s, h), tabSectors, small, 5 * s, true,
				_chartSectors ? Theme.Accent : null)) _chartSectors = true;
		y += h + 6 * s;
		// Column one shows exactly one of these: the sectors view, the lane sale question, the
		// site sale or report question, the empty text, or the site list. A waiting lane question
		// takes precedence over a waiting site question.
		if (_chartSectors)
		{
			DrawSectors(ui, small, c, x1, y, cw, bottom);
		}
		else if (_laneConfirm is { } ld)
		{
			ui.Label(small, x1, y, Hud.Fit(small, ld.Where, cw), Theme.Accent);
			y += small.LineHeight + 4 * s;
			y = Lines(ui, small, string.Format(T("Sell this hidden lane to the {0} cartographer for {1:N0} cr? They will sell sealed charts of it at ports on the arms it reaches, two a week. Others will start to use it, and it stays in your record."), c.Network, ld.Fee), x1, y, cw, Theme.Text) + 6 * s;
			var confirmLabel = T("Confirm"); var cancelLabel = T("Cancel");
			var cw2 = small.Measure(confirmLabel.AsSpan()) + 24 * s;
			if (ui.Button("you.lane.confirm", new(x1, y, cw2, h), confirmLabel, small, 5 * s, true, Theme.Accent))
			{
				AskLane(ChartCommandCode.Sell, ld.Lane, confirm: true);
				_laneConfirm = null;
			}
			if (ui.Button("you.lane.cancel", new(x1 + cw2 + 6 * s, y, small.Measure(cancelLabel.AsSpan()) + 24 * s, h),
					cancelLabel, small, 5 * s, true, null)) _laneConfirm = null;
		}
		else if (_chartConfirm is { } reporting)
		{
			// The confirmation is drawn from the current site list, looked up by the id saved at
			// the first press.
			var site = c.Sites.FirstOrDefault(x => x.Id == reporting.Site);
			ui.Label(small, x1, y, Hud.Fit(small, site.Kind + ", " + site.Where, cw), Theme.Accent);
			y += small.LineHeight + 4 * s;
			// In the saved tuple, Confirm is true only for a report. It picks the report text over
			// the sale text here, and Report over Sell when the order is sent. A report on a site
			// whose kind reads as a hidden colony gets the colony wording instead of the camp
			// wording.
			var text = reporting.Confirm
				? string.Format(site.Kind == T("Hidden colony") ? T("Sell this colony to the police for {0:N0} cr? They burn it out within one to three days. Its people will know who sold them, and no colony of their kind will let you land again.") : T("Report this camp to the police for {0:N0} cr? They raid it within one to three days. It stays in your record, and the report cannot be taken back."), reporting.Fee)
				: string.Format(T("Sell this site to the {0} cartographer for {1:N0} cr? They keep a copy and will sell charts of it to other pilots. It stays private: it never becomes public, and it stays in your record."), c.Network, reporting.Fee);
			y = Lines(ui, small, text, x1, y, cw, Theme.Text) + 6 * s;
			var confirm = T("Confirm"); var cancel = T("Cancel");
			var cw2 = small.Measure(confirm.AsSpan()) + 24 * s;
			if (ui.Button("you.chart.confirm", new(x1, y, cw2, h), confirm, small, 5 * s, true, Theme.Accent))
			{
				// The order goes out with confirm set, and the question is dropped in the same
				// press, so the next frame is back on the list.
				Ask(reporting.Confirm ? ChartCommandCode.Report : ChartCommandCode.Sell, site: reporting.Site, confirm: true);
				_chartConfirm = null;
			}
			if (ui.Button("you.chart.cancel", new(x1 + cw2 + 6 * s, y, small.Measure(cancel.AsSpan()) + 24 * s, h), cancel, small, 5 * s, true, null))
				_chartConfirm = null;
		}
		else if (c.Sites.Count == 0)
		Lines(ui, small, T("Nothing found yet. A deep survey of a world, a chart, a party member or your alliance's library adds a site to your record."), x1, y, cw, Theme.TextDim);
		else foreach (var site in c.Sites)
		{
			// A site is started only if its two text lines, a button row and a 6-pixel gap fit;
			// sites after that are not drawn.
			if (y + small.LineHeight * 2 + h + 6 * s > bottom) break;
			ui.Label(small, x1, y, Hud.Fit(small, site.Kind + "  ·  " + site.Where, cw), Theme.Text); y += small.LineHeight;
			ui.Label(small, x1 + 10 * s, y, Hud.Fit(small, site.Learned, cw - 10 * s), Theme.TextDim); y += small.LineHeight + 2 * s;
			var bx = x1 + 10 * s;
			// Local button helper for one site row. It places buttons left to right at bx and
			// advances bx past each one. A button that would pass the column's right edge is not
			// drawn, and the helper returns false, so that action cannot be pressed on this row.
			// Ids include the site id, so each row's buttons are distinct.
			bool Btn(string id, string label, bool accent = false)
			{
				var bw = small.Measure(label.AsSpan()) + 20 * s;
				if (bx + bw > x1 + cw) return false;
				var pressed = ui.Button($"you.chart.{id}.{site.Id}", new(bx, y, bw, h), label, small, 5 * s, true, accent ? Theme.Accent : null);
				bx += bw + 5 * s;
				return pressed;
			}
			// A hidden lane uses the lane commands and the lane confirmation, then skips the site
			// buttons with continue. Its sale price still comes from the site's SaleFee.
			if (site.Lane is { } lane)
			{ // Hidden lanes: named private route
				if (site.Copy && Btn("copy", string.Format(T("Copy ({0:N0} cr)"), c.CopyFee))) AskLane(ChartCommandCode.Copy, lane);
				if (site.Share && Btn("share", T("Share"))) AskLane(ChartCommandCode.Share, lane);
				if (site.File && Btn("file", T("File"))) AskLane(ChartCommandCode.File, lane);
				if (site.SaleFee > 0 && Btn("sell", string.Format(T("Sell ({0:N0} cr)"), site.SaleFee), accent: true)) _laneConfirm = (lane, site.Where, site.SaleFee);
				y += h + 4 * s; continue;
			}
			if (site.Copy && Btn("copy", string.Format(T("Copy ({0:N0} cr)"), c.CopyFee))) Ask(ChartCommandCode.Copy, site: site.Id);
			if (site.Share && Btn("share", T("Share"))) Ask(ChartCommandCode.Share, site: site.Id);
			if (site.File && Btn("file", T("File"))) Ask(ChartCommandCode.File, site: site.Id);
			// The sale, and the report, one press to ask, one to go: the game never burns a colony or
			// raids a camp, or sells a plate the player cannot take back, on a single click.
			if (site.SaleFee > 0 && Btn("sell", string.Format(T("Sell ({0:N0} cr)"), site.SaleFee), accent: true)) _chartConfirm = (ChartCommandCode.Sell, site.Id, site.SaleFee, false);
			// Sale and report both arm _chartConfirm rather than sending anything; the last field
			// tells the confirmation view which of the two it is.
			if (site.ReportFee > 0 && Btn("report", string.Format(T("Report ({0:N0} cr)"), site.ReportFee), accent: true)) _chartConfirm = (ChartCommandCode.Report, site.Id, site.ReportFee, true);
			y += h + 4 * s;
		}
		
		// Column two stacks three lists, each starting 4 pixels below where the last one ended.
		// The cartographer's offers appear only where the port has a network name.
		y = Heading(ui, body, x2, top, cw, T("Charts"));
		y = ChartList(ui, small, T("In your hold"), c.Held, x2, y, cw, bottom, "held", T("Read"), null, T("Nothing in the hold. A chart is a one-data-unit item: copy one, buy one, or take one from a wreck."));
		y = ChartList(ui, small, T("Alliance library"), c.Library, x2, y + 4 * s, cw, bottom, "lib", T("Read"), T("Withdraw"), T("Nothing filed."));
		if (c.Network.Length > 0)
			y = ChartList(ui, small, string.Format(T("{0} cartographer"), c.Network), c.Offers, x2, y + 4 * s, cw, bottom, "buy", T("Buy"), null, T("No charts for sale that you do not know."));
		
		y = Heading(ui, body, x3, top, cw, T("Throat probes"));
		y = Lines(ui, small, string.Format(T("Probes in your bay: {0}"), c.Probes), x3, y, cw, c.Probes > 0 ? Theme.Text : Theme.TextDim);
		// The label depends on whether an open mouth is in reach; the longer not-in-reach wording
		// is used only when the button is not drawn.
		var probeButton = c.MouthInReach ? T("Launch a probe into the mouth") : T("Launch (fly within 3 km of an open mouth)");
		// The probe status and button appear only with at least one probe aboard. The button
		// itself is drawn only with a mouth in reach, and y moves past it only then.
		if (c.Probes > 0 && y + h <= bottom)
		{
			ui.Label(small, x3, y + 2 * s, Hud.Fit(small, c.MouthInReach ? T("An open mouth is in reach.") : T("No open mouth in reach."), cw), c.MouthInReach ? Theme.Good : Theme.TextDim);
			y += small.LineHeight + 4 * s;
			if (c.MouthInReach && ui.Button("you.chart.probe", new(x3, y, Math.Min(cw, small.Measure(probeButton.AsSpan()) + 24 * s), h), Hud.Fit(small, probeButton, cw - 24 * s), small, 5 * s, true, Theme.Accent))
				Pending = Request.LaunchProbe;
			if (c.MouthInReach) y += h + 6 * s;
		}
		y += 4 * s;
		if (c.Readings.Count == 0)
			y = Lines(ui, small, T("No readings. A probe relays the exit to you and your party; a chart of the reading can be shared or sold until the throat shifts."), x3, y, cw, Theme.TextDim);
		// Each reading needs three lines and a button row. Writing one as a chart sends
		// WriteReading with the reading's id as the entry.
		foreach (var (reading, where, learned) in c.Readings)
		{
			if (y + small.LineHeight * 3 + h > bottom) break;
			ui.Label(small, x3, y, Hud.Fit(small, where, cw), Theme.Accent); y += small.LineHeight;
			y = Lines(ui, small, learned, x3 + 10 * s, y, cw - 10 * s, Theme.TextDim);
			var button = T("Write as a chart");
			if (ui.Button($"you.chart.write.{reading}", new(x3 + 10 * s, y + 2 * s, small.Measure(button.AsSpan()) + 24 * s, h), button, small, 5 * s, true)) Ask(ChartCommandCode.WriteReading, entry: reading);
			y += h + 8 * s;
		}
		// The note is pinned two lines above the bottom edge instead of following the readings,
		// and is skipped when the readings have reached that far.
		if (c.Note.Length > 0 && y + small.LineHeight * 2 <= bottom) Lines(ui, small, c.Note, x3, bottom - small.LineHeight * 2, cw, Theme.TextDim);
	}
	/// <summary>
	/// The sectors view of column one: either the sale confirmation for one sector, or the list of
	/// charted sectors with Copy and Sell buttons.
	/// </summary>
	private void DrawSectors(UiContext ui, UiFont small, YouCharts c,
		float x1, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		var h = small.LineHeight + 8 * s;
		// The same two-step the throat plates get: there is no taking back a survey once the
		// cartographer has it.
		if (_sectorConfirm is { } pick)
		{
			// Returning after the confirmation hides the list entirely until the player confirms
			// or cancels.
			ui.Label(small, x1, y, Hud.Fit(small, pick.Where, cw), Theme.Accent);
			y += small.LineHeight + 4 * s;
			y = Lines(ui, small, string.Format(T("Sell your chart of {0} to the {1} cartographer for {2:N0} cr? They will sell copies to anyone who pays. What you saw there stops being yours alone, and it stays in your record."), pick.Where, c.Network, pick.Fee), x1, y, cw, Theme.Text) + 6 * s;
			var confirm = T("Confirm"); var cancel = T("Cancel");
			var ok = small.Measure(confirm.AsSpan()) + 24 * s;
			if (ui.Button("you.sector.confirm", new(x1, y, ok, h), confirm, small, 5 * s, true, Theme.Accent))
			{
				// The order is set before Pending, then the question is cleared in the same press.
				SectorAsk = (ChartCommandCode.Sell, pick.Site);
				Pending = Request.SectorOrder;
				_sectorConfirm = null;
			}
			if (ui.Button("you.sector.cancel", new(x1 + ok + 6 * s, y, small.Measure(cancel.AsSpan()) + 24 * s, h), cancel, small, 5 * s, true, null))
				_sectorConfirm = null;
			return;
		}
		if (c.Sectors.Count == 0)
		{
			Lines(ui, small, T("No sector charted yet. Survey a system in person from the sector map, and a chart of it is yours to copy or sell."), x1, y, cw, Theme.TextDim);
			return;
		}
		foreach (var sec in c.Sectors)
		{
			// Same space rule as the site list: two text lines, a button row and a gap, or stop.
			if (y + small.LineHeight * 2 + h + 6 * s > bottom) break;
			ui.Label(small, x1, y, Hud.Fit(small, sec.Name, cw), Theme.Text);
			y += small.LineHeight;
			ui.Label(small, x1 + 10 * s, y, Hud.Fit(small, sec.Detail, cw - 10 * s), Theme.TextDim);
			y += small.LineHeight + 2 * s;
			var bx = x1 + 10 * s;
			// Copy is drawn without an edge check. Sell is drawn only when it still fits to the
			// right of Copy, so a narrow column can lose the sale button but never the copy.
			if (sec.Copy)
			{
				var label = string.Format(T("Copy ({0:N0} cr)"), c.CopyFee);
				var bw = small.Measure(label.AsSpan()) + 20 * s;
				if (ui.Button($"you.sector.copy.{sec.System}", new(bx, y, bw, h), label, small, 5 * s, true))
				{
					SectorAsk = (ChartCommandCode.Copy, sec.System);
					Pending = Request.SectorOrder;
				}
				bx += bw + 5 * s;
			}
			if (sec.SaleFee > 0)
			{
				var label = string.Format(T("Sell ({0:N0} cr)"), sec.SaleFee);
				var bw = small.Measure(label.AsSpan()) + 20 * s;
				if (bx + bw <= x1 + cw && ui.Button($"you.sector.sell.{sec.System}", new(bx, y, bw, h),
					label, small, 5 * s, true, Theme.Accent)) _sectorConfirm = (sec.System, sec.Name, sec.SaleFee);
			}
			y += h + 4 * s;
		}
	}
	/// <summary>
	/// Draws one labelled list of chart entries and returns the y below it. key sets both the
	/// button id prefix and the command: held sends Read by chart id, lib sends ReadLibrary and buy
	/// sends Buy, both by entry id. Any other key draws buttons that send nothing. The second
	/// button, Withdraw, appears only when a label is passed and the entry is the pilot's own; of
	/// the three calls, only the library one passes it.
	/// </summary>
	private float ChartList(UiContext ui, UiFont small, string heading, IReadOnlyList<YouChartEntry> entries,
		float x, float y, float cw, float bottom, string key, string act, string second, string empty)
	{
		var s = ui.Scale;
		var h = small.LineHeight + 8 * s;
		ui.Label(small, x, y, heading, Theme.Text); y += small.LineHeight + 2 * s;
		// An empty list shows its empty text, indented, and returns the y below it.
		if (entries.Count == 0) return Lines(ui, small, empty, x + 10 * s, y, cw - 10 * s, Theme.TextDim);
		foreach (var e in entries)
		{
			if (y + small.LineHeight * 2 + h > bottom) break;
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, e.Text, cw - 10 * s), Theme.Accent); y += small.LineHeight;
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, e.Detail, cw - 10 * s), Theme.TextDim); y += small.LineHeight + 2 * s;
			// A price of 0 shows the bare verb. A price of 1200 shows the verb followed by "(1,200
			// cr)", grouped by the current culture.
			var label = e.Price > 0 ? $"{act} ({e.Price:N0} cr)" : act;
			var w = small.Measure(label.AsSpan()) + 20 * s;
			var id = e.Id;
			if (ui.Button($"you.chart.{key}.{id}", new(x + 10 * s, y, w, h), label, small, 5 * s, true, Theme.Accent))
			{
				switch (key)
				{
					case "held": Ask(ChartCommandCode.Read, chart: id); break;
					case "lib": Ask(ChartCommandCode.ReadLibrary, entry: id); break;
					case "buy": Ask(ChartCommandCode.Buy, entry: id); break;
				}
			}
			if (second is not null && e.Mine && ui.Button($"you.chart.{key}.withdraw.{id}", new(x + 10 * s + w + 5 * s, y, small.Measure(second.AsSpan()) + 20 * s, h), second, small, 5 * s, true))
				Ask(ChartCommandCode.Withdraw, entry: id);
			y += h + 4 * s;
		}
		return y;
	}

	/// <summary>Whether the panel is open.</summary>
	public bool Open { get; private set; }

	/// <summary>The title bar's screen rect while the panel is open, in logical pixels (empty when closed).</summary>
	public UiRect HeaderRect { get; private set; }

	/// <summary>The pilot's mugshot on the Overview. Empty when closed, or when there is no face to draw.</summary>
	public UiRect PortraitRect { get; private set; }

	/// <summary>Set by a press on the Looks button, so the client can open Looks.</summary>
	public bool LooksRequested { get; set; }

	/// <summary>Set by a press on the credits' retry button.</summary>
	public bool ReloadRequested { get; set; }
	/// <summary>
	/// Tracks the credits line on the Overview. It is also the tracker that the public Asked
	/// records query ids on.
	/// </summary>
	private readonly LoadingState _load = new();

	/// <summary>
	/// Shared loading line for the tabs. LoadingState.Draw shows either loading or the failure text
	/// for the given receipt, and returns true when its retry button is pressed. The retry then
	/// queues the tab's query and records an empty query id on that tracker.
	/// </summary>
	private void Wait(UiContext ui, UiFont small, float x, float y, LoadingState load, string id, Request retry,
		string what, CommandReceipt? receipt)
	{
		if (load.Draw(ui, small, small, x, y, T("Loading…"),
				string.Format(T("Couldn't load {0}, try again."), what),
				string.Format(T("Retry loading {0}"), what), id, receipt))
		{
			Pending = retry;
			load.Asked(default);
		}
	}

	/// <summary>A reopened panel refetches, so a second open does not show what the first one did by mistake.</summary>
	private void ResetWaits()
	{
		// Called on open, close and every tab change, so each tab's tracker starts over; the
		// credits tracker is reset separately by Toggle.
		_standingLoad.Loaded();
		_codexLoad.Loaded();
		_recordsLoad.Loaded();
		_racingLoad.Loaded();
		_previewLoad.Loaded();
	}

	/// <summary>
	/// Only the credits tracker learns the query id; the other trackers are only told
	/// Asked(default) by their retry buttons.
	/// </summary>
	public void Asked(Guid query) => _load.Asked(query);
	private readonly LoadingState _standingLoad = new();
	private readonly LoadingState _codexLoad = new();
	private readonly LoadingState _recordsLoad = new();
	private readonly LoadingState _racingLoad = new();
	private readonly LoadingState _previewLoad = new();
	/// <summary>
	/// Arguments for the racing requests, read for the matching Pending value. PendingTeam serves
	/// PlaceBet and RigHeat, PendingStake serves PlaceBet, and PendingBan is an index into the
	/// table's course pool for BanTable. PendingCompetition serves EnterCompetition, and
	/// PendingRoute serves Marshal.
	/// </summary>
	public int PendingTeam { get; private set; }
	public long PendingStake { get; private set; }
	public int PendingBan { get; private set; }
	public string PendingCompetition { get; private set; } = "";
	public IReadOnlyList<uint> PendingRoute { get; private set; } = [];
	/// <summary>
	/// Which racing column last sent an order. True after a bet or a rig from the book, false after
	/// an entry, ban or marshal from the competitions. The answer to a receipt is drawn in only
	/// that column, so the same receipt never shows twice.
	/// </summary>
	private bool _bookAsked;
	/// <summary>
	/// The team index whose Rig button is armed and waiting for Yes or No; -1 means none. Arming
	/// another team moves the armed state there.
	/// </summary>
	private int _rigArmed = -1;

	/// <summary>The query a racing command was sent under, so a stale receipt cannot be read as this one's answer.</summary>
	public Guid RacingSent { get; set; }

	/// <summary>What a racing receipt means here: the text to show and whether it is a refusal, or none yet. One
	/// reason means something different on this tab from everywhere else, so it is decided here and the client
	/// shows the string.</summary>
	internal static (string Text, bool Refused)? RacingAnswer(CommandReceipt? receipt, Guid sent) =>
		sent == Guid.Empty || receipt is null || receipt.CommandId != sent ? null
		: receipt.Accepted ? (Loc.T("Done."), false)
		: (receipt.Reason is ReasonCode.BetAlreadyPlaced ? Loc.T("You already rigged this heat, or another job waits on you.")
			: receipt.Reason is ReasonCode.InventoryFull ? Loc.T("Your job list is full: finish or abandon a job first.")
			: receipt.Reason is ReasonCode.Embargoed ? Loc.T("That passes today's stake limit.")
			: ReasonText.Of(receipt), true);

	/// <summary>The phrase being put together for a mark of the pilot's own.</summary>
	public DeadPhrase MarkPhrase { get; private set; }
	/// <summary>
	/// The tab shown; it survives a close, so the next open returns to it.
	/// </summary>
	public Tab Showing { get; private set; }
	/// <summary>
	/// The single outgoing request slot. Any press sets it, and a later assignment in the same
	/// frame replaces an earlier one.
	/// </summary>
	public Request Pending { get; set; }

	/// <summary>Whether the return-home steps are showing.</summary>
	public bool PreviewOpen => _return.Open;

	/// <summary>
	/// Flips Open and resets every tracker on both open and close. Only when opening does it queue
	/// the query for the remembered tab. The Overview queues nothing here; its credits retry goes
	/// through ReloadRequested instead.
	/// </summary>
	public void Toggle()
	{ Open = !Open; _load.Loaded(); ResetWaits(); if (Open && Showing == Tab.Standing) Pending = Request.QueryStanding; if (Open && Showing == Tab.Records) Pending = Request.QueryRecords; if (Open && Showing == Tab.Codex) Pending = Request.QueryCodex; if (Open && Showing == Tab.Board) Pending = Request.QueryHeists; if (Open && Showing == Tab.Racing) Pending = Request.QueryRacing; if (Open && Showing == Tab.Languages) Pending = Request.QueryLanguages; if (Open && Showing == Tab.Charts) Pending = Request.QueryCharts; }

	/// <summary>
	/// Cancels the return-home steps and the surrender question. Showing and the chart, lane and
	/// sector confirmations are left as they were.
	/// </summary>
	public void Close()
	{ Open = false; CancelReturn(); _surrenderConfirm = false; }
	/// <summary>
	/// The interface close ignores the UI context and does the same as Close.
	/// </summary>
	void IFullPanel.Close(UiContext ui) => Close();

	/// <summary>
	/// True between the first Surrender press and Confirm or Cancel; cleared by tab changes and
	/// Close.
	/// </summary>
	private bool _surrenderConfirm;

	/// <summary>Opens the panel on a tab, optionally straight into the return-home steps.</summary>
	public void Show(Tab tab, bool returnHome = false, int returnHomeUpdates = 0)
	{
		Open = true;
		Select(tab);
		// StartReturn runs after Select because Select hides the return steps; in the other order,
		// the steps would be started and then hidden at once.
		if (returnHome) StartReturn(returnHomeUpdates);
	}
	
	/// <summary>
	/// Resets trackers, hides the return steps, drops the surrender question, then queues the new
	/// tab's query; the Overview tab queues none.
	/// </summary>
	private void Select(Tab tab)
	{
		ResetWaits();
		Showing = tab;
		_return.Hide();
		_surrenderConfirm = false;
		if (tab == Tab.Standing) Pending = Request.QueryStanding;
		if (tab == Tab.Records) Pending = Request.QueryRecords;
		if (tab == Tab.Codex) Pending = Request.QueryCodex;
		if (tab == Tab.Board) Pending = Request.QueryHeists;
		if (tab == Tab.Racing) Pending = Request.QueryRacing;
		// -1 makes the next Languages draw see a version change and ask again, even if the sheets
		// have not changed.
		if (tab == Tab.Languages) { Pending = Request.QueryLanguages; _langSheetsSeen = -1; }
		// Only the site question is dropped here; a waiting lane or sector question stays.
		if (tab == Tab.Charts) { Pending = Request.QueryCharts; _chartConfirm = null; }
	}

	/// <summary>Only tier 1 has a row today; a later hull would set <c>Tier</c> from the catalogue.</summary>
	public static string HullTier(string hullId, Func<string, string> T) =>
		hullId == HullDef.Starter.Id ? string.Format(T("tier {0}"), 1) : "";

	/// <summary>
	/// Stages with a code map to their names. Any other value reads by whether the world can be
	/// terraformed, so a world needing no work reads as a living world rather than not started.
	/// </summary>
	public static string StageName(ColonyInfo c, Func<string, string> T) => c.Stage switch
	{
		TerraformStageCode.Seed => T("Seeding the soil"),
		TerraformStageCode.Atmosphere => T("Building an atmosphere"),
		TerraformStageCode.Biosphere => T("Growing a biosphere"),
		TerraformStageCode.Done => T("Terraformed"),
		_ => c.Terraformable ? T("Not started") : T("Living world"),
	};

	/// <summary>
	/// Any tier without its own case, including None, reads as unsettled.
	/// </summary>
	public static string TierName(ColonyTierCode t, Func<string, string> T) => t switch
	{
		ColonyTierCode.Outpost => T("Outpost"),
		ColonyTierCode.Settlement => T("Settlement"),
		ColonyTierCode.Colony => T("Colony"),
		_ => T("Unsettled"),
	};

	/// <summary>A colony message as text.</summary>
	public static string ReportText(ColonyReport r, Func<string, string> T)
	{
		// A report with no body name still reads as a sentence, naming a colony in general.
		var name = r.BodyName.Length > 0 ? r.BodyName : T("a colony");
		// Each kind has its own sentence; a kind with no case falls back to the name plus the
		// enum's own name, untranslated.
		return r.Kind switch
		{
			ColonyReportCode.TerraformStarted => string.Format(T("{0}: terraforming started."), name),
			ColonyReportCode.StageDone => string.Format(T("{0}: stage done ({1})."), name, T(r.Item)),
			ColonyReportCode.Habitable => string.Format(T("{0} passed the habitable mark ({1:P0}): colonists may land."), name, r.Value),
			ColonyReportCode.EcosystemDone => string.Format(T("{0}: the ecosystem is complete."), name),
			ColonyReportCode.Settled => string.Format(T("{0}: {1:N0} colonists landed."), name, r.Value),
			ColonyReportCode.ShortageStarted => string.Format(T("{0} is short of {1}."), name, GameClient.ItemName(r.Item)),
			ColonyReportCode.ShortageEnded => string.Format(T("{0} has {1} again."), name, GameClient.ItemName(r.Item)),
			ColonyReportCode.TierChanged => string.Format(T("{0} is now a {1} ({2:N0} people)."), name, T(r.Item), r.Value),
			ColonyReportCode.Captured => string.Format(T("{0} was captured with its ecosystem and colonists."), name),
			ColonyReportCode.TradeBlocked => string.Format(T("{0}: trade is on but no route you know reaches a market within {1:0} jumps; nothing is bought or sold."), name, r.Value),
			ColonyReportCode.TradeResumed => string.Format(T("{0}: trade reaches {1:0} markets again."), name, r.Value),
			ColonyReportCode.Raided => string.Format(T("{0}: raiders hit its trade traffic; {1:P0} of its trade still moves."), name, r.Value),
			ColonyReportCode.Blockaded => string.Format(T("{0} is under blockade: only {1:P0} of its trade gets through."), name, r.Value),
			ColonyReportCode.BlockadeLifted => string.Format(T("{0}: the blockade has lifted."), name),
			ColonyReportCode.WarFront => string.Format(T("{0} is on a war front: imports cost {1:0.##} times as much, and medicine and parts run out faster."), name, r.Value),
			ColonyReportCode.FrontEnded => string.Format(T("{0}: the front has moved on."), name),
			_ => name + ": " + r.Kind,
		};
	}

	/// <summary>The panel: its head and tabs, then the shown tab in three columns.</summary>
	public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, YouData d)
	{
		// While closed, both rects are emptied so the client hit-tests nothing, and nothing is
		// drawn.
		if (!Open) { HeaderRect = default; PortraitRect = default; return; }
		var s = ui.Scale;
		var pad = 18 * s;
		// The panel asks for 1240 by 820 logical pixels, scaled; FullPanel decides the rect
		// actually used.
		var panel = HudChrome.FullPanel(ui, 1240 * s, 820 * s);
		// The window scope is disposed when Draw returns, early returns included.
		using var _ = PanelChrome.Window(ui, "you", ref panel, title, pad);
		var head = PanelChrome.Begin(ui, panel, title, body, T("You"), "you", pad);
		HeaderRect = new(panel.X, panel.Y, panel.W, head.Below - panel.Y);
		// A press on the close control closes through Close, so the return steps and the surrender
		// question are dropped too.
		if (head.Closed) { Close(); return; }
		PanelChrome.Hint(ui, ref head, small);
		var top = head.Below + 8 * s;
		DrawTabs(ui, small, panel.X + pad, top);
		// Content starts below the tab row: the button height (a small line plus 8) and 12 more
		// pixels.
		top += small.LineHeight + 8 * s + 12 * s;
		var bottom = panel.Bottom - pad;
		var gap = 22 * s;
		// Three equal columns with two gaps. For a 1240-pixel-wide panel at scale 1: (1240 − 36 −
		// 44) / 3 ≈ 386.7 pixels per column.
		var cw = (panel.W - pad * 2 - gap * 2) / 3;
		float x1 = panel.X + pad, x2 = x1 + cw + gap, x3 = x2 + cw + gap;
		switch (Showing)
		{
			case Tab.Overview:
				DrawCharacter(ui, body, small, d, x1, top, cw, bottom);
				DrawFleet(ui, body, small, d, x2, top, cw, bottom);
				DrawColonies(ui, body, small, d, x3, top, cw, bottom);
				break;
			case Tab.Standing:
				DrawFactions(ui, body, small, d, x1, top, cw, bottom);
				DrawLaw(ui, body, small, d, x2, top, cw, bottom);
				DrawReturnHome(ui, body, small, d, x3, top, cw, bottom);
				break;
			case Tab.Records:
				// Each Records column filters the same record list by its own kinds, so one fetch
				// fills all three.
				DrawRecords(ui, body, small, d, T("Firsts"), [RecordKindCode.Charted, RecordKindCode.Scanned, RecordKindCode.Decoded, RecordKindCode.Named,
					RecordKindCode.Solved, RecordKindCode.Contact, RecordKindCode.Line, RecordKindCode.Heard], x1, top, cw, bottom);
				DrawRecords(ui, body, small, d, T("Honours"), [RecordKindCode.Honour, RecordKindCode.Event], x2, top, cw, bottom);
				DrawRecords(ui, body, small, d, T("Routes flown"), [RecordKindCode.Stops], x3, top, cw, bottom);
				break;
			case Tab.Codex:
				DrawCodex(ui, body, small, d, x1, top, cw, bottom);
				DrawRumours(ui, body, small, d, T("Rumours"), [CodexCardCode.Hunt, CodexCardCode.Lead, CodexCardCode.Clue, CodexCardCode.Thread,
					CodexCardCode.Rumour, CodexCardCode.Fact, CodexCardCode.Done], x2, top, cw, bottom);
				DrawRumours(ui, body, small, d, T("On your record"), [CodexCardCode.SitePlacement, CodexCardCode.Incident, CodexCardCode.Standing],
					x3, top, cw, bottom);
				break;
			case Tab.Board:
				DrawBoard(ui, body, small, d, x1, x2, x3, top, cw, bottom);
				break;
			case Tab.Racing:
				DrawCompetitions(ui, body, small, d, x1, top, cw, bottom);
				DrawBook(ui, body, small, d, x2, top, cw, bottom);
				// The Racing tab's third column is the galaxy racing board, drawn by the other
				// DrawBoard overload, not the heist board.
				DrawBoard(ui, body, small, d, x3, top, cw, bottom);
				break;
			case Tab.Languages:
				DrawLanguagesTab(ui, body, small, d, x1, x2, x3, top, cw, bottom);
				break;
			case Tab.Charts:
				DrawCharts(ui, body, small, d, x1, x2, x3, top, cw, bottom);
				break;
		}
	}

	/// <summary>
	/// Draws the tab row in a fixed order and returns its total width, including the trailing gap.
	/// </summary>
	private float DrawTabs(UiContext ui, UiFont small, float x, float y)
	{
		var s = ui.Scale;
		var startX = x;
		foreach (var (tab, name) in new[] { (Tab.Overview, T("Overview")), (Tab.Standing, T("Standing")), (Tab.Records, T("Records")), (Tab.Codex, T("Codex")), (Tab.Board, T("Board")), (Tab.Racing, T("Racing")), (Tab.Languages, T("Learning")), (Tab.Charts, T("Charts")) })
		{
			var w = small.Measure(name.AsSpan()) + 24 * s;
			// Pressing the tab already shown does nothing, so it does not re-query.
			if (ui.Button($"you.tab.{tab}", new(x, y, w, small.LineHeight + 8 * s), name, small, 5 * s, true, Showing == tab ? Theme.Accent : null) && Showing != tab)
				Select(tab);
			x += w + 6 * s;
		}
		return x - startX;
	}

	/// <summary>
	/// Wraps text to width cw and returns the y below the last line; most multi-line text in the
	/// panel goes through here.
	/// </summary>
	private float Lines(UiContext ui, UiFont small, string text, float x, float y, float cw, uint colour)
	{
		foreach (var line in small.Wrap(text, cw)) { ui.Label(small, x, y, line, colour); y += small.LineHeight; }
		return y;
	}

	/// <summary>Standing reads as a record: hostility is as worth keeping as allegiance.</summary>
	private static uint LevelColour(StandingLevelCode level) => level switch
	{
		StandingLevelCode.Unfriendly or StandingLevelCode.Hostile => Theme.Hostile,
		StandingLevelCode.Cautious => Theme.Warning,
		StandingLevelCode.Friendly or StandingLevelCode.Allied => Theme.Good,
		_ => Theme.Text,
	};

	/// <summary>What the standing means here, in the one sentence a pilot can act on: which ships a shipyard
	/// faction sells you, or the highest mission tier the faction offers.</summary>
	public static string UsePart(FactionStandingInfo f, Func<string, string> T)
	{
		// Faction ids with the m: prefix are shipyard factions, whose standing sets the ships on
		// sale rather than a mission tier.
		if (f.Faction.StartsWith("m:", StringComparison.Ordinal)) return T("sets which ships their yards sell you");
		// A negative tier means the faction offers no missions at all; 0 and above name the
		// highest tier.
		return f.MaxMissionTier < 0 ? T("no missions") : string.Format(T("missions to tier {0}"), f.MaxMissionTier);
	}

	/// <summary>
	/// Lists each faction the pilot is known to, highest points first, with a note line of
	/// membership, rank, what the standing unlocks and any reputation multiplier. This column is
	/// the one that marks the standing tracker loaded.
	/// </summary>
	private void DrawFactions(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Factions"));
		if (d.Standing is not { } standing) { Wait(ui, small, x, y, _standingLoad, "you.standing.retry", Request.QueryStanding, T("your standing"), d.Receipt); return; }
		_standingLoad.Loaded();
		if (standing.Factions.Length == 0) { Lines(ui, small, T("No faction knows you yet. Fly, trade and take missions to be noticed."), x, y, cw, Theme.TextDim); return; }
		// Stops at the first faction whose two lines do not fit.
		foreach (var f in standing.Factions.OrderByDescending(f => f.Points))
		{
			if (y + small.LineHeight * 2 > bottom) return;
			// The points format shows a sign on non-zero values: 12 reads +12, −4 reads -4, and
			// zero reads 0.
			var right = string.Format(T("{0} ({1:+0;-0;0})"), GameClient.LevelName(f), f.Points);
			ui.Label(small, x + cw - small.Measure(right.AsSpan()), y, right, LevelColour(f.Level));
			ui.Label(small, x, y, Hud.Fit(small, GameClient.FactionName(f.Faction), cw - small.Measure(right.AsSpan()) - 8 * s), Theme.Text);
			y += small.LineHeight;
			// These are not yours to improve by hand: they come from play, and this only shows where you stand.
			var notes = new List<string>();
			// The primary allegiance and a plain membership are told apart by comparing with the
			// standing's primary faction.
			if (f.Member) notes.Add(T(f.Faction == standing.Primary ? "primary allegiance" : "member"));
			if (f.Rank > 0) notes.Add(f.RankTitle.Length > 0 ? T(f.RankTitle) : string.Format(T("rank {0}"), f.Rank));
			notes.Add(UsePart(f, T));
			// A multiplier is shown only above 1.001, so a neutral 1.0 adds nothing; 1.25 reads
			// ×1.25.
			if (f.KRep > 1.001) notes.Add(string.Format(T("reputation ×{0:0.00}"), f.KRep));
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, string.Join("  ·  ", notes), cw - 10 * s), Theme.TextDim);
			y += small.LineHeight + 5 * s;
		}
	}

	/// <summary>
	/// Discovery counts in pairs or triples, then the chapter's rotation clock, then the marks
	/// section below.
	/// </summary>
	private void DrawCodex(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Codex"));
		if (d.Codex is not { } codex) { Wait(ui, small, x, y, _codexLoad, "you.codex.retry", Request.QueryCodex, T("the codex"), d.Receipt); return; }
		_codexLoad.Loaded();
		// The last field is −1 for rows with only two figures; such rows print two numbers instead
		// of three.
		foreach (var (name, v, cap, earned) in new[]
		{
			(T("Systems: visited, charted"), codex.SystemsVisited, codex.SystemsCharted, -1),
			(T("Phenomena: seen, scanned, understood"), codex.PhenomenaSeen, codex.PhenomenaScanned, codex.PhenomenaUnderstood),
			(T("Remains: found, searched, read"), codex.SitesFound, codex.SitesSearched, codex.SitesRead),
			(T("Languages: heard, named, understood"), codex.LanguagesHeard, codex.LanguagesNamed, codex.LanguagesUnderstood),
			(T("Mysteries: met, solved"), codex.MysteriesMet, codex.MysteriesSolved, -1),
			(T("Hunts: open, seen through"), codex.HuntsOpen, codex.HuntsSolved, -1),
		})
		{
			if (y + small.LineHeight * 2 > bottom) break;
			ui.Label(small, x, y, Hud.Fit(small, name, cw), Theme.Text); y += small.LineHeight;
			var count = earned >= 0 ? string.Format(T("{0}  ·  {1}  ·  {2}"), v, cap, earned) : string.Format(T("{0}  ·  {1}"), v, cap);
			// A row is green once anything past the first figure is non-zero, dim otherwise.
			ui.Label(small, x + 10 * s, y, count, earned > 0 || cap > 0 ? Theme.Good : Theme.TextDim);
			y += small.LineHeight + 4 * s;
		}
		// The edition clock, so a guide a pilot keeps reads as what it is: this chapter's, not the galaxy's.
		if (codex.Chapter > 0 && y + small.LineHeight * 2 <= bottom)
		{
			y += 6 * s;
			// Days left in the chapter, clamped at zero, so an ended chapter reads 0 days rather
			// than a negative count.
			var days = Math.Max(0, (codex.ChapterEndsUnixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400);
			y = Lines(ui, small, string.Format(T("Chapter {0}: its rumours rotate in {1} days. Old guides die with them."), codex.Chapter, days), x, y, cw, Theme.TextDim);
		}
		// The marks continue in the same column 10 pixels below, with their own space checks.
		DrawMarks(ui, body, small, d, x, y + 10 * s, cw, bottom);
	}

	/// <summary>What others left, and this pilot's own marks, inside the Codex. The editor for placing one is
	/// drawn only while flying.</summary>
	private void DrawMarks(UiContext ui, UiFont body, UiFont small, YouData d,
		float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		// The section is skipped entirely unless the heading and three small lines fit.
		if (y + body.LineHeight + small.LineHeight * 3 > bottom) return;
		y = Heading(ui, body, x, y, cw, T("Messages from the dead"));
		if (d.Marks.Count == 0)
		{
			y = Lines(ui, small, T("Nobody has left a mark here. Or nobody lived to."), x, y, cw, Theme.TextDim);
		}
		// At most four marks are listed; each one needs three lines of room before it is drawn.
		foreach (var (text, mine) in d.Marks.Take(4))
		{
			if (y + small.LineHeight * 3 > bottom) return;
			y = Lines(ui, small, mine ? string.Format(T("{0} (yours)"), text) : text, x, y, cw,
				mine ? Theme.Accent : Theme.Text);
		}
		// Placing one: a template and a word, the exact text shown beside the button that sends it.
		if (!d.Flying || y + (small.LineHeight + 8 * s) * 2 + 4 * s > bottom) return;
		y += 4 * s;
		var p = MarkPhrase;
		var row = small.LineHeight + 8 * s;
		// The template's slot is shown as an ellipsis on its button, since the word is picked on
		// the other button.
		var template = Loc.Name(DeadMarks.Templates[p.Template1])
			.Replace("{0}", "…");
		var word = Loc.Name(DeadMarks.Words[p.Word1]);
		var half = (cw - 6 * s) / 2;
		// Each press steps to the next template or word.
		if (ui.Button("you.mark.template", new(x, y, half, row),
				Hud.Fit(small, template, half - 12 * s), small, 5 * s))
			MarkPhrase = p with { Template1 = (p.Template1 + 1) % DeadMarks.Templates.Length };
		// Each press steps to the next entry and wraps past the last one back to index 0; the new
		// phrase is stored in MarkPhrase.
		if (ui.Button("you.mark.word", new(x + half + 6 * s, y, half, row),
				Hud.Fit(small, word, half - 12 * s), small, 5 * s))
			MarkPhrase = p with { Word1 = (p.Word1 + 1) % DeadMarks.Words.Length };
		y += row + 4 * s;
		var place = T("Leave it here");
		// The full phrase, built from the current template and word, is shown beside the button
		// that places it.
		var shown = DeadMarks.Text(MarkPhrase, Loc.Name);
		var placeW = small.Measure(place.AsSpan()) + 24 * s;
		// The press sends no text. The client reads MarkPhrase for PlaceMark, so what goes out is
		// the phrase shown here.
		if (ui.Button("you.mark.place", new(x, y, placeW, row), place, small, 5 * s, true, Theme.Accent))
			Pending = Request.PlaceMark;
		ui.Label(small, x + placeW + 8 * s, y + 4 * s, Hud.Fit(small, shown, cw - placeW - 8 * s),
			Theme.TextDim);
	}

	/// <summary>Codex cards of the given kinds, in the order the kinds are given.</summary>
	private void DrawRumours(UiContext ui, UiFont body, UiFont small, YouData d, string heading, CodexCardCode[] kinds,
		float x, float y, float cw, float bottom)
	{
		// Shows the codex cards whose kind is in kinds. It waits on the same codex tracker as
		// DrawCodex, but only DrawCodex marks it loaded.
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, heading);
		if (d.Codex is null) { Wait(ui, small, x, y, _codexLoad, "you.rumours.retry", Request.QueryCodex, T("the codex"), d.Receipt); return; }
		// Cards are ordered by where their kind appears in kinds. OrderBy is stable, so cards of
		// one kind keep their server order: with kinds [Hunt, Lead], cards Lead1, Hunt, Lead2
		// become Hunt, Lead1, Lead2.
		var cards = d.CodexCards.Where(c => kinds.Contains(c.Kind)).OrderBy(c => Array.IndexOf(kinds, c.Kind)).ToArray();
		// The record column is recognised by its SitePlacement kind and gets its own empty text.
		if (cards.Length == 0) { Lines(ui, small, kinds.Contains(CodexCardCode.SitePlacement) ? T("Nothing waits on your record. Survey, scan and search, and it will.") : T("No rumours reach you yet. The dead keep their own counsel."), x, y, cw, Theme.TextDim); return; }
		foreach (var card in cards)
		{
			if (y + small.LineHeight * 3 > bottom) break;
			// The state is right-aligned: Good for Done cards, Accent for Hunts. The title fits
			// into what is left of the width.
			ui.Label(small, x + cw - small.Measure(card.State.AsSpan()), y, card.State, card.Kind == CodexCardCode.Done ? Theme.Good : card.Kind == CodexCardCode.Hunt ? Theme.Accent : Theme.TextDim);
			ui.Label(small, x, y, Hud.Fit(small, card.Title, cw - small.Measure(card.State.AsSpan()) - 8 * s), card.Kind == CodexCardCode.Hunt ? Theme.Accent : Theme.Text); y += small.LineHeight;
			// Hunts and the kinds before them show up to five lines; the rest three.
			foreach (var l in small.Wrap(card.Text, cw - 10 * s).ToArray().Take(card.Kind <= CodexCardCode.Hunt ? 5 : 3))
			{
				if (y + small.LineHeight > bottom) break;
				ui.Label(small, x + 10 * s, y, l, Theme.TextDim); y += small.LineHeight;
			}
			y += 5 * s;
		}
	}

	/// <summary>The galaxy-wide racing board: the racing record kinds, grouped by what they are about.</summary>
	public static IReadOnlyList<(string What, IReadOnlyList<RecordEntryInfo> Firsts)> BoardGroups(RecordsView? v) =>
		(v?.Entries ?? []).Where(e => e.Kind is RecordKindCode.Lap or RecordKindCode.RaceWin)
			.GroupBy(e => e.Subject).Select(g => (g.Key, (IReadOnlyList<RecordEntryInfo>)g.ToArray())).ToArray();
	
	/// <summary>
	/// The racing board column: records grouped by subject, with each entry's line and detail.
	/// Entries where the pilot has a number are green. It waits on the records tracker but does not
	/// mark it loaded.
	/// </summary>
	private void DrawBoard(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Racing board"));
		if (d.Records is null) { Wait(ui, small, x, y, _recordsLoad, "you.board.retry", Request.QueryRecords, T("your records"), d.Receipt); return; }
		var groups = BoardGroups(d.Records);
		if (groups.Count == 0) { Lines(ui, small, T("No laps yet. The first name here could be yours."), x, y, cw, Theme.TextDim); return; }
		foreach (var (what, entries) in groups)
		{
			// A group starts only if three lines fit; within it, each entry needs two.
			if (y + small.LineHeight * 3 > bottom) return;
			ui.Label(small, x, y, Hud.Fit(small, what, cw), Theme.Accent); y += small.LineHeight + 2 * s;
			foreach (var e in entries)
			{
				if (y + small.LineHeight * 2 > bottom) break;
				ui.Label(small, x + 8 * s, y, Hud.Fit(small, RacingTexts.BoardLine(e), cw - 8 * s), e.YourNumber > 0 ? Theme.Good : Theme.Text); y += small.LineHeight;
				ui.Label(small, x + 18 * s, y, Hud.Fit(small, RacingTexts.BoardDetail(e), cw - 18 * s), Theme.TextDim); y += small.LineHeight + 3 * s;
			}
			y += 6 * s;
		}
	}
	
	/// <summary>
	/// Lists competitions with their status and the buttons each allows, then the route marshal and
	/// the answer to the last order sent from this column. Each press that sends something clears
	/// _bookAsked.
	/// </summary>
	private void DrawCompetitions(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Competitions"));
		if (d.Competitions is not { } comp) { Wait(ui, small, x, y, _racingLoad, "you.racing.retry", Request.QueryRacing, T("the competitions"), d.Receipt); return; }
		_racingLoad.Loaded();
		// One clock reading is used for every status line in the frame.
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var rowH = small.LineHeight + 8 * s;
		if (comp.Running.Length > 0)
			y = Lines(ui, small, string.Format(T("Flying now: {0}. The Jobs list shows the next checkpoint."),
				RacingTexts.KindName(comp.Running)), x, y, cw, Theme.Good) + 4 * s;
		foreach (var one in comp.Competitions)
		{
			if (y + small.LineHeight * 3 > bottom) break;
			ui.Label(small, x, y, Hud.Fit(small, one.Name, cw), one.Open ? Theme.Text : Theme.TextDim); y += small.LineHeight;
			ui.Label(small, x + 8 * s, y, Hud.Fit(small, RacingTexts.Status(one, now), cw - 8 * s), Theme.TextDim); y += small.LineHeight + 3 * s;
			// A pick table has two stages. While it is open and not yet entered, docked pilots get
			// one ban button per course in its pool; after entry closes with a ban chosen, Fly it
			// enters the competition.
			if (one.Kind == CompetitionKindCode.PickTable)
			{
				if (one.Open && !one.Entered && d.Docked)
					// One button per course the party could still be drawn on, worded in the game's own
					// course names, so nobody types anything before the table takes its picks.
					for (var p = 0; p < one.Pool.Length && y + rowH <= bottom; p++)
					{
						// PendingBan is the course's index in the pool, not its name. The buttons
						// stop when the next row would pass the bottom.
						if (ui.Button($"you.ban.{p}", new(x + 8 * s, y, cw - 8 * s, rowH),
								Hud.Fit(small, string.Format(T("Enter your party, banning {0}"), one.Pool[p]), cw - 24 * s),
								small, 4 * s))
						{
							PendingBan = p; Pending = Request.BanTable; _bookAsked = false;
						}
						y += rowH + 3 * s;
					}
				else if (one.Entered && !one.Open && one.BanCourse.Length > 0 && d.Docked && y + rowH <= bottom)
				{
					// Fly it sends the same EnterCompetition as an ordinary entry.
					if (ui.Button("you.ban.fly", new(x + 8 * s, y, 160 * s, rowH), T("Fly it"),
							small, 4 * s, true, Theme.Accent))
					{ PendingCompetition = one.Id; Pending = Request.EnterCompetition; _bookAsked = false; }
					y += rowH + 3 * s;
				}
			}
			else if (one.EnterHere && y + rowH <= bottom)
			{
				// Other competitions show Enter only where the data marks them enterable here.
				if (ui.Button("you.enter." + one.Id, new(x + 8 * s, y, 160 * s, rowH), T("Enter"),
						small, 4 * s, true, Theme.Accent))
				{ PendingCompetition = one.Id; Pending = Request.EnterCompetition; _bookAsked = false; }
				y += rowH + 3 * s;
			}
		}
		// Marshalling needs the ship docked and a plotted route of at least two systems. The route
		// is copied at the press, so later route edits do not change what is sent.
		if (d.Docked && d.Route.Count >= 2 && y + rowH <= bottom)
		{
			var label = Hud.Fit(small, string.Format(T("Marshal your plotted route ({0} systems)"), d.Route.Count), cw - 24 * s);
			if (ui.Button("you.marshal", new(x, y + 4 * s, cw, rowH), label, small, 4 * s))
			{ PendingRoute = d.Route.ToArray(); Pending = Request.Marshal; _bookAsked = false; }
			y += rowH + 8 * s;
		}
		// What the last attempt was met with, once a receipt comes back.
		if (!_bookAsked) if (RacingAnswer(d.Receipt, RacingSent) is (var msg, var no) && y + small.LineHeight <= bottom)
			Lines(ui, small, msg, x, y, cw, no ? Theme.Hostile : Theme.Good);
	}

	/// <summary>
	/// The betting book for the one running heat: a price line and three buttons per team, then the
	/// answer to the last bet, the last result, the day's stake total and the pilot's bets. It
	/// needs the competitions data but leaves marking it loaded to DrawCompetitions.
	/// </summary>
	private void DrawBook(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Syndicate Book"));
		if (d.Competitions is not { } comp) { Wait(ui, small, x, y, _racingLoad, "you.book.retry", Request.QueryRacing, T("the competitions"), d.Receipt); return; }
		if (comp.Heat.Length == 0) { Lines(ui, small, T("No heats are running."), x, y, cw, Theme.TextDim); return; }
		// Only the first heat is shown, since one runs at a time.
		var heat = comp.Heat[0];   // one heat running at a time
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var rowH = small.LineHeight + 8 * s;
		y = Lines(ui, small, string.Format(T("Heat {0}: one lap of the Sol loop. Bets close as it starts, in {1}."), heat.Heat, RacingTexts.Left(heat.StartsUnixSeconds, now)), x, y, cw, Theme.Text) + 4 * s;
		// One row per team: the price, then a ticket for each denomination.
		for (var t = 0; t < heat.Teams.Length && t < heat.OddsMilli.Length; t++)
		{
			if (y + rowH * 2 > bottom) return;
			// Odds come in thousandths: 1850 reads "pays 1.85 a credit".
			ui.Label(small, x, y, Hud.Fit(small, string.Format(T("{0}: pays {1:0.00} a credit"), heat.Teams[t], heat.OddsMilli[t] / 1000.0), cw), Theme.Text);
			y += small.LineHeight + 2 * s;
			if (d.Docked)
			{
				// Three equal buttons with two 6-pixel gaps. At cw 300 and scale 1, each is 96
				// wide, starting at 0, 102 and 204 and ending at 300.
				var half = (cw - 12 * s) / 3;   // three ways to back a side: 100, 500, or rig the race
				foreach (var (stake, col) in new (long, int)[] { (100, 0), (500, 1) })
				{
					// The two fixed stakes send PlaceBet at once, with no second press.
					if (ui.Button($"you.bet.{t}.{stake}", new(x + col * (half + 6 * s), y, half, rowH),
							string.Format(T("Bet {0}"), stake), small, 4 * s)) { PendingTeam = t; PendingStake = stake; Pending = Request.PlaceBet; _bookAsked = true; }
				}
				// Rigging takes two presses. Arm marks this team, Yes sends RigHeat and disarms,
				// and No only disarms.
				switch (ui.ConfirmButton($"you.rig.{t}", new(x + 2 * (half + 6 * s), y, half, rowH), T("Rig it"), _rigArmed == t, small, 4 * s, Theme.Hostile))
				{
					case ConfirmPress.Arm: _rigArmed = t; break;
					case ConfirmPress.Yes: PendingTeam = t; Pending = Request.RigHeat; _rigArmed = -1; _bookAsked = true; break;
					case ConfirmPress.No: _rigArmed = -1; break;
				}
				y += rowH + 4 * s;
				// The warning stays under the armed team's row until Yes or No.
				if (_rigArmed == t && y + small.LineHeight * 2 <= bottom)
					y = Lines(ui, small, T("A syndicate job, and a crime: if an inspector catches you Sol marks you Wanted, and your own bets on that heat are void. Yes takes it, No keeps clear."), x, y, cw, Theme.Warning) + 4 * s;
			}
		}
		// What the last bet was met with, once a receipt for it comes back.
		if (_bookAsked) if (RacingAnswer(d.Receipt, RacingSent) is (var msg, var no) && y + small.LineHeight <= bottom)
			y = Lines(ui, small, msg, x, y, cw, no ? Theme.Hostile : Theme.Good) + 4 * s;
		// The last result is shown only when exactly two lap times came back; the winner index is
		// clamped to 0 or 1 before naming the team.
		if (heat.LastLaps.Length == 2 && y + small.LineHeight * 2 <= bottom) y = Lines(ui, small, string.Format(T("Last heat: {0} won ({1} against {2})."), heat.Teams[Math.Clamp(heat.LastWinner, 0, 1)], RacingTexts.Time(heat.LastLaps[0]), RacingTexts.Time(heat.LastLaps[1])), x, y, cw, Theme.TextDim);
		// Both the day's stake and the cap are shown, so the limit behind an Embargoed refusal is
		// visible.
		y = Lines(ui, small, string.Format(T("Staked today: {0:N0} of {1:N0} credits."), comp.StakedToday, comp.StakeCap), x, y + 4 * s, cw, Theme.TextDim) + 6 * s;
		foreach (var b in comp.Bets)
		{
			if (y + small.LineHeight > bottom) break;
			ui.Label(small, x, y, Hud.Fit(small, RacingTexts.BetLine(b), cw), b.Paid > 0 ? Theme.Good : Theme.Text); y += small.LineHeight;
		}
	}

	/// <summary>
	/// One records column: the entries of the given kinds, each with a line and a detail line. Only
	/// the pilot's own first (number 1) is green. This column marks the records tracker loaded.
	/// </summary>
	private void DrawRecords(UiContext ui, UiFont body, UiFont small, YouData d, string heading, RecordKindCode[] kinds, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, heading);
		if (d.Records is not { } records) { Wait(ui, small, x, y, _recordsLoad, "you.records.retry", Request.QueryRecords, T("your records"), d.Receipt); return; }
		_recordsLoad.Loaded();
		var entries = records.Entries.Where(e => kinds.Contains(e.Kind)).ToArray();
		if (entries.Length == 0) { Lines(ui, small, T("Nobody yet. The first name here could be yours."), x, y, cw, Theme.TextDim); return; }
		foreach (var e in entries)
		{
			if (y + small.LineHeight * 2 > bottom) break;
			ui.Label(small, x, y, Hud.Fit(small, RecordLine(e, T), cw), e.YourNumber == 1 ? Theme.Good : Theme.Text); y += small.LineHeight;
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, RecordDetail(e, T), cw - 10 * s), Theme.TextDim); y += small.LineHeight + 4 * s;
		}
	}

	/// <summary>One record as a short line: the title it stands for, then whose it is.</summary>
	public static string RecordLine(RecordEntryInfo e, Func<string, string> T) =>
		string.Format(T("{0}: {1}"), CapitalFirst(e.Subject), e.Pilot);

	/// <summary>When it happened, and how often the pilot has since, so a first mark is told from one that was taken.</summary>
	public static string RecordDetail(RecordEntryInfo e, Func<string, string> T)
	{
		// The wording for each first kind. Event and any kind without its own case read as a
		// chapter honour.
		var what = e.Kind switch
		{
			RecordKindCode.Charted => T("first charted"), RecordKindCode.Scanned => T("first scanned"),
			RecordKindCode.Decoded => T("first decoded"),
			RecordKindCode.Named => T("first named"), RecordKindCode.Solved => T("first solved"),
			RecordKindCode.Contact => T("first contact"), RecordKindCode.Line => T("first to break the line"),
			RecordKindCode.Heard => T("first to hear it"),
			RecordKindCode.Honour => T("Year Book: top contributor"),
			_ => T("chapter honour"),
		};
		var parts = new List<string> { what };
		// The date appears only when a time is known, in UTC and as year-month-day regardless of
		// culture.
		if (e.AtUnixSeconds > 0) parts.Add(DateTimeOffset.FromUnixTimeSeconds(e.AtUnixSeconds).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
		// The Year Book row counts who took part, and your own part.
		if (e.Kind == RecordKindCode.Honour)
		{
			// Honour rows count participants and the pilot's share, and skip the since and place
			// counts used by other rows.
			if (e.Count > 0) parts.Add(string.Format(T("{0} took part"), e.Count));
			if (e.YourNumber > 0) parts.Add(string.Format(T("your part: {0}"), e.YourNumber));
			return string.Join("  ·  ", parts);
		}
		// How often since, and your own place among them when you were not first.
		if (e.Count > 1) parts.Add(string.Format(T("{0} since"), e.Count - 1));
		if (e.YourNumber > 1) parts.Add(string.Format(T("you: number {0}"), e.YourNumber));
		return string.Join("  ·  ", parts);
	}

	/// <summary>
	/// Upper-cases only the first character and leaves the rest as given; an empty subject is
	/// returned as it is.
	/// </summary>
	private static string CapitalFirst(string text) =>
		text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

	/// <summary>
	/// Allegiance, Wanted records with the surrender flow, the escape record and protection, in
	/// that order. It waits on the standing tracker that DrawFactions marks loaded.
	/// </summary>
	private void DrawLaw(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Allegiance and law"));
		if (d.Standing is not { } standing) { Wait(ui, small, x, y, _standingLoad, "you.law.retry", Request.QueryStanding, T("your standing"), d.Receipt); return; }
		var primary = standing.Primary.Length > 0 ? string.Format(T("Primary allegiance: {0}"), GameClient.FactionName(standing.Primary)) : T("No primary allegiance.");
		ui.Label(small, x, y, Hud.Fit(small, primary, cw), standing.Primary.Length > 0 ? Theme.Accent : Theme.TextDim);
		y += small.LineHeight;
		// Minutes until the allegiance can change, shown in days: 2160 minutes reads 1.5 d. Zero
		// or less draws nothing.
		var freeAt = GameClient.MinutesUntil(standing.PrimaryFreeUnixSeconds);
		if (freeAt > 0) { ui.Label(small, x + 10 * s, y, Hud.Fit(small, string.Format(T("can switch in {0:0.#} d"), freeAt / 1440.0), cw - 10 * s), Theme.TextDim); y += small.LineHeight; }

		y += 10 * s; y = Heading(ui, body, x, y, cw, T("Wanted"));
		if (standing.Wanted.Length == 0) { ui.Label(small, x, y, T("No one is hunting you."), Theme.Good); y += small.LineHeight; }
		// Each Wanted record may wrap to several lines, with a 2-pixel gap between records.
		foreach (var w in standing.Wanted) { y = Lines(ui, small, GameClient.WantedLine(w), x, y, cw, Theme.Hostile); y += 2 * s; }
		if (standing.Wanted.Length != 0)
		{
			y = Lines(ui, small, T("Pay the fine docked at one of its stations, or surrender to its police in space: a steep fine, but you keep ordinary cargo."), x, y + 2 * s, cw, Theme.TextDim);
			y += 6 * s;
			var rowH = small.LineHeight + 10 * s;
			// Surrender takes two presses, and the first one only sets _surrenderConfirm.
			if (!_surrenderConfirm)
			{
				// The surrender button is passed d.Flying where other buttons pass true, and the
				// only-in-space label is drawn beside it when not flying.
				if (ui.Named(T("Surrender to the police hunting you")).Button("you.surrender", new(x, y, 150 * s, rowH), T("Surrender"), small, 4 * s, d.Flying, Theme.Warning))
					_surrenderConfirm = true;
				if (!d.Flying) ui.Label(small, x + 160 * s, y + (rowH - small.LineHeight) / 2, Hud.Fit(small, T("only in space"), cw - 160 * s), Theme.TextDim);
			}
			else
			{
				y = Lines(ui, small, T("Surrender: the police take the fine and contraband; you stop being Wanted."), x, y, cw, Theme.Warning) + 4 * s;
				// Confirm sends Surrender and closes the question in the same press.
				if (ui.Button("you.surrender.confirm", new(x, y, 120 * s, rowH), T("Confirm"), small, 4 * s, true, Theme.Hostile))
				{ Pending = Request.Surrender; _surrenderConfirm = false; }
				if (ui.Button("you.surrender.cancel", new(x + 128 * s, y, 120 * s, rowH), T("Cancel"), small, 4 * s))
					_surrenderConfirm = false;
			}
			y += rowH + 6 * s;
		}

		// How this pilot got away, when there is a record of it.
		var escape = d.Escape;
		// The escape section needs three body lines of room. Its lines stop at the bottom edge,
		// though a wrapped line can still run past it.
		if (escape is not null && y + body.LineHeight * 3 < bottom)
		{
			y = Heading(ui, body, x, y + 6 * s, cw, escape.Heading);
			foreach (var line in escape.Lines)
			{
				if (y + small.LineHeight > bottom) break;
				// The term line of an escape from sol is drawn in the fuel colour; all other lines
				// are dimmed.
				y = Lines(ui, small, line, x, y, cw, line == escape.TermLine && escape.Origin == "sol" ? Theme.Fuel : Theme.TextDim);
			}
			if (escape.Skipped && y + small.LineHeight <= bottom)
				y = Lines(ui, small, T("(the escape was skipped)"), x, y, cw, Theme.TextDim);
			y += 4 * s;
		}

		// The protection section is skipped when there is none or when two body lines do not fit.
		if (standing.Protection.Length == 0 || y + body.LineHeight * 2 > bottom) return;
		y = Heading(ui, body, x, y + 6 * s, cw, T("Protection"));
		foreach (var p in standing.Protection)
		{
			if (y + small.LineHeight > bottom) break;
			y = Lines(ui, small, GameClient.ProtectionLine(p), x, y, cw, Theme.Text);
		}
	}

	/// <summary>The five steps of returning home, each read and accepted before the next.</summary>
	private readonly StampedSteps _return = new("you.returnhome", 5);

	/// <summary>The words a pilot types to confirm, in the language this client was built in.</summary>
	public static string ReturnPhrase => Loc.T("RETURN HOME");

	/// <summary>Where the pilot is in it: 0 shows nothing, 1-4 each ask, 5 shows the last step.</summary>
	public int ReturnStep => _return.Step;

	/// <summary>Echoed back on confirm, so an answer to a manifest the server has since superseded is refused, not
	/// followed.</summary>
	public long ConfirmStamp => _return.Stamp;

	/// <summary>What one step says: its heading, then its lines, each a whole format string with its numbers.</summary>
	public static (string Head, string[] Lines) ReturnStepText(int step, ReturnHomeManifest m)
	{
		// With no home port in the manifest, the text speaks of the start port in general.
		var port = m.HomePort.Length > 0 ? m.HomePort : Loc.T("your start port");
		// Steps 1 to 4 have their own pages. The default covers step 5 and any other value, and
		// always ends with the phrase to type.
		switch (step)
		{
			case 1:
				return (Loc.T("Crawl home"), [
					Loc.F("You give up out here and crawl back to {0} like a pilot who never left. Everyone who matters will know.", port),
					Loc.T("You keep your XP, skills, research, licences and implants, and the ships, hangars and holdings you own. Everything else on these pages goes."),
					Loc.T("It cannot be undone."),
				]);
			case 2:
				// The bank loss and what remains both come from the manifest; the text does not
				// compute the half itself.
				var money = new List<string> { Loc.F("You pay {0:N0} cr, half your bank, to be let back in. {1:N0} cr stays.", m.BankLoss, m.BankKept) };
				if (m.CarriedLost > 0)
					money.Add(Loc.F("The {0:N0} cr carried aboard is lost too.", m.CarriedLost));
				return (Loc.T("Half your money"), money.ToArray());
			case 3:
				var items = new List<string> { Loc.F("{0} modules and {1:0.#} t of cargo are stripped from this ship.", m.ModulesLost, m.CargoTonnesLost) };
				// The line about books and devices appears only if any of the three counts is
				// above zero.
				if (m.LexiconsLost + m.TextsLost + m.TranslatorsLost > 0)
					items.Add(Loc.F("{0} lexicons, {1} texts and {2} translators aboard are lost.",
						m.LexiconsLost, m.TextsLost, m.TranslatorsLost));
				if (m.JobsFailed > 0) items.Add(Loc.F("{0} mission jobs are abandoned and fail.", m.JobsFailed));
				items.Add(Loc.F("This ship limps into {0} on its basic fit, worn and marked.", port));
				return (Loc.T("This ship and everything aboard"), items.ToArray());
			case 4:
				var oaths = new List<string>();
				if (m.Memberships.Length > 0)
					oaths.Add(Loc.F("You break your oaths to {0}. Your allegiance ends.", string.Join(", ", m.Memberships.Select(GameClient.FactionName))));
				if (m.Alliance.Length > 0)
					oaths.Add(Loc.F("You desert the alliance {0}.", m.Alliance));
				if (m.PartyLeft)
					oaths.Add(Loc.T("You leave your party behind."));
				if (m.ProtectionLost > 0)
					oaths.Add(Loc.F("{0} pirate protections end.", m.ProtectionLost));
				// When a count of reset standings is known it is named; otherwise the line speaks
				// of every standing in general.
				oaths.Add(m.StandingsReset > 0
					? Loc.F("Your standing with {0} peoples and factions, good and bad, is wiped to a new pilot's.", m.StandingsReset)
					: Loc.T("Your standing everywhere is a new pilot's."));
				if (m.WantedCleared > 0)
					oaths.Add(Loc.F("{0} Wanted records are dropped. Nobody hunts a nobody.", m.WantedCleared));
				oaths.Add(Loc.F("For {0} days others see you marked Returned.", m.ReturnedDays));
				return (Loc.T("Your oaths and your name"), oaths.ToArray());
			// Kept ships are counted, then named when names came, then the unreachable ones.
			default:
				var left = new List<string> { Loc.F("{0} ships stay where they are, still yours.", m.ShipsKept) };
				if (m.ShipsKeptNames.Length > 0) left.Add(string.Join(", ", m.ShipsKeptNames));
				if (m.ShipsUnreachable > 0)
					left.Add(Loc.F("{0} in hostile space stay yours but can't be reached until relations recover.", m.ShipsUnreachable));
				left.Add(Loc.F("Type {0} to go.", ReturnPhrase));
				return (Loc.T("Last step"), left.ToArray());
		}
	}

	/// <summary>True only when the typed words match the return phrase.</summary>
	public static bool PhraseMatches(string typed) => StampedSteps.Matches(typed, ReturnPhrase);

	/// <summary>
	/// Without the steps open, this shows the summary and a button that starts them. While open and
	/// waiting for a current manifest, it shows a loading line and Cancel. Once the manifest is
	/// current, StampedSteps draws the step, and its result is turned into a request.
	/// </summary>
	private void DrawReturnHome(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, Loc.T("Return home"));
		var rowH = small.LineHeight + 10 * s;
		if (!PreviewOpen)
		{
			y = Lines(ui, small, Loc.T("Give up and crawl back to your origin, at any time. You keep what you have learned; you lose half your bank, everything aboard and every standing."),
				x, y, cw, Theme.TextDim);
			y += 8 * s;
			if (ui.Named(Loc.T("Show what return home keeps and loses")).Button("you.returnhome", new(x, y, 180 * s, rowH), Loc.T("Return home…"),
					small, 4 * s, true, Theme.Warning))
				StartReturn(d.ReturnHomeUpdates);
			return;
		}
		// A manifest counts only while the update count it was started with is still current, so
		// an older manifest shows the wait instead of a step.
		if (d.ReturnHome is not { } m || !_return.Fresh(d.ReturnHomeUpdates))
		{
			Wait(ui, small, x, y, _previewLoad, "you.returnhome.retry", Request.PreviewReturnHome, Loc.T("what return home keeps"), d.Receipt);
			if (ui.Button("you.returnhome.cancel", new(x, y + small.LineHeight + 6 * s, 120 * s, rowH), Loc.T("Cancel"), small, 4 * s)) CancelReturn();
			return;
		}
		// The step text is rebuilt every frame from the manifest, so its figures always match the
		// one held.
		var (head, lines) = ReturnStepText(ReturnStep, m);
		// The manifest's stamp and the update count are passed in so the steps can tell a changed
		// manifest from the one already read.
		switch (_return.Draw(ui, small, x, y, cw, bottom, head, lines,
			ReturnPhrase, T("Type RETURN HOME to confirm"), Loc.T("Return home"), m.Stamp, d.ReturnHomeUpdates))
		{
			case StampedSteps.Act.Reread:
				_previewLoad.Loaded();   // let the panel ask again rather than keeping the one already answered
				Pending = Request.PreviewReturnHome;
				break;
			// The client takes ConfirmStamp with this request, so the server can refuse an answer
			// to a manifest it has since replaced.
			case StampedSteps.Act.Confirm:
				Pending = Request.ConfirmReturnHome;
				break;
		}
	}

	/// <summary>Ask for a fresh manifest of what this would take, and show the steps once it arrives.</summary>
	private void StartReturn(int updates)
	{
		// The order matters: start the steps, clear the preview tracker, then queue the preview,
		// so the wait line shows loading rather than an old failure.
		_return.Start(updates);
		_previewLoad.Loaded();
		Pending = Request.PreviewReturnHome;
	}

	/// <summary>
	/// Only the steps are cancelled; a preview request already queued in Pending stays there.
	/// </summary>
	private void CancelReturn() => _return.Cancel();

	/// <summary>Returns the y below the heading.</summary>
	private float Heading(UiContext ui, UiFont body, float x, float y, float width, string text)
	{
		// The text, a rule at least one pixel thick, then a 6-pixel gap. With scale 1 and a
		// 20-pixel body line, a heading at y returns y + 28.
		var s = ui.Scale;
		ui.Label(body, x, y, text, Theme.Accent); y += body.LineHeight + 2 * s;
		ui.Draw.Rect(new(x, y, width, MathF.Max(1, s)), Theme.PanelEdge);
		return y + 6 * s;
	}

	/// <summary>Who the pilot is, skills by tree, licences, then credits and their history. Returns the y below
	/// the name block.</summary>
	private float DrawCharacter(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		// One ledger row: the kind's name on the left, the signed amount on the right. Amount 1500
		// with count 3 and counting on reads "+1,500  ×3"; −200 reads "-200" in the warning
		// colour.
		void ItemRow(LedgerLine l, bool count)
		{
			var right = (l.Amount > 0 ? "+" : "") + $"{l.Amount:N0}" + (count && l.Count > 1 ? $"  ×{l.Count}" : "");
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, KindName(l.Kind), cw - small.Measure(right.AsSpan()) - 24 * s), Theme.Text);
			ui.Label(small, x + cw - small.Measure(right.AsSpan()), y, right, l.Amount < 0 ? Theme.Warning : Theme.Good);
			y += small.LineHeight + 1 * s;
		}

		// The portrait is square, as tall as the name line plus the summary line beneath it.
		float y0 = y, barH = body.LineHeight + 2 * s + small.LineHeight;
		float lx = x; PortraitRect = default;
		if (d.Face is not null)
		{
			PortraitRect = new(x, y, barH, barH);
			PilotPortraits.Draw(ui.Draw, d.Face, d.Look, PortraitRect, 3 * s);
			// With at least 140 scaled pixels beside the portrait, the name goes to its right.
			// Otherwise the name block moves below it, and y0 is set so the later max still clears
			// the portrait.
			if (cw - barH - 8 * s >= 140 * s) lx = x + barH + 8 * s;
			else { y += barH + 6 * s; y0 = y - barH; }
		}
		float labelW = 0;
		// The Looks button takes the right end of the name line, and the name is fitted into what
		// is left.
		if (d.Looks)
		{
			var looksLabel = T("Looks");
			labelW = small.Measure(looksLabel.AsSpan()) + 20 * s;
			if (ui.Named(T("Open Looks")).Button("you.looks", new(x + cw - labelW, y, labelW, small.LineHeight + 8 * s), looksLabel, small, 5 * s))
				LooksRequested = true;
			labelW += 8 * s;
		}
		ui.Label(body, lx, y, Hud.Fit(body, d.Name, cw - (lx - x) - labelW), Theme.Text);
		y += body.LineHeight + 2 * s;
		var summary = d.Hull + (d.Tier.Length > 0 ? "  ·  " + d.Tier : "");
		// y ends below whichever is taller: the summary line or the portrait.
		ui.Label(small, lx, y, Hud.Fit(small, summary, cw - (lx - x)), Theme.TextDim); y = MathF.Max(y + small.LineHeight, y0 + barH);

		// The y under the name block is what DrawCharacter returns, whatever is drawn below it.
		var summaryGap = y;
		y += 12 * s;
		y = Heading(ui, body, x, y, cw, T("Skills"));

		var cat = d.Skills.Catalog;
		// The tree name and rank total share a fixed 150-pixel column; the training line takes the
		// rest of the width.
		float nameCol = 150 * s;
		// A header row, then one row per tree: its name, its rank total, the one rank in training.
		ui.Label(small, x, y, T("Skill tree"), Theme.TextDim);
		var ranks = T("Ranks");
		ui.Label(small, x + nameCol - 8 * s - small.Measure(ranks.AsSpan()), y, ranks, Theme.TextDim);
		ui.Label(small, x + nameCol, y, Hud.Fit(small, T("In training, next rank"), cw - nameCol), Theme.TextDim); y += small.LineHeight + 3 * s;
		foreach (var tree in cat.Trees)
		{
			// Total ranks learned in this tree.
			var ranked = cat.InTree(tree.Id).Sum(k => d.Skills.Rank(k.Id));
			ui.Label(small, x, y, Hud.Fit(small, Loc.Name(tree.Name), nameCol - 34 * s), ranked > 0 ? Theme.Text : Theme.TextDim);
			var rankTxt = ranked.ToString();
			ui.Label(small, x + nameCol - 8 * s - small.Measure(rankTxt.AsSpan()), y, rankTxt, Theme.TextDim);
			// Only the one skill queued or training in this tree gets a progress line; a second in
			// the same tree would mean two skills training at once, which the server refuses.
			string? queuedHere = d.Selected is not null && d.Selected.TryGetValue(tree.Id, out var qid) ? qid : d.Skills.Selected(tree.Id)?.Id;
			var queuedX = x + nameCol;
			var queuedW = cw - nameCol;
			// A maxed skill, or no skill at all, reads as all learned. d.Selected holds the local
			// choice per tree and takes precedence over the skill the server reports.
			if (queuedHere is not null && cat.Find(queuedHere) is { } queued && !d.Skills.Maxed(queued))
			{
				int next = d.Skills.Rank(queued.Id) + 1;
				// Progress toward the next rank, as a fraction of its cost: 300 of 1200 reads 25%.
				// The meter is drawn only once progress is above zero.
				double prog = (double)d.Skills.Progress(queued.Id) / cat.Cost(queued, next);
				var pctTxt = $"{prog:P0}";
				ui.Label(small, queuedX, y, Hud.Fit(small, $"{Loc.Name(queued.Name)} {next}", queuedW - small.Measure(pctTxt.AsSpan()) - 8 * s), Theme.Text);
				ui.Label(small, queuedX + queuedW - small.Measure(pctTxt.AsSpan()), y, pctTxt, Theme.TextDim);
				if (prog > 0) ui.Meter(new(queuedX, y + small.LineHeight, queuedW, 2 * s), prog, Theme.Accent);
			}
			else ui.Label(small, queuedX, y, Hud.Fit(small, T("all learned"), queuedW), Theme.TextDim);
			// The whole row is clickable and opens Skills at the skill in training on this tree,
			// or at the tree's first skill.
			if (ui.Named(Loc.F("Open {0} in Skills", Loc.Name(tree.Name))).ClickArea($"you.skill.{tree.Id}", new(x, y, cw, small.LineHeight + 3 * s)))
				// The skill being trained on this tree if there is one, otherwise its first.
				SkillLinks.RequestOpen(queuedHere ?? cat.InTree(tree.Id).First().Id);
			y += small.LineHeight + 5 * s;
		}

		y += 8 * s;
		y = DrawLicences(ui, small, body, d, x, y, cw);

		y = Heading(ui, body, x, y, cw, T("Credits"));
		// The ledger's balance, or the plain credit figure while no ledger has come;
		// a null means the server has not answered yet.
		if ((d.Ledger is { } ledger ? ledger.Balance : d.Credits) is { } credits)
		{
			// A known credit figure also marks the credits tracker loaded.
			ui.Label(body, x, y, string.Format(T("{0:N0} cr"), credits), Theme.Fuel);
			_load.Loaded();
		}
		else
		{
			// While no figure has come, the loading line stands in for credits. Its retry sets
			// ReloadRequested rather than Pending, and nothing else of the column is drawn.
			if (_load.Draw(ui, body, small, x, y, T("Loading…"),
				T("Couldn't load your credits, try again."), T("Retry loading your credits"), "you.retry", d.Receipt,
					loadingColour: Theme.Fuel))
				ReloadRequested = true;
			return summaryGap;
		}
		// A ledger that was not saved is marked as covering this session only.
		if (d.Ledger is { Saved: false })
		{
			var note = T("this session only");
			ui.Label(small, x + cw - small.Measure(note.AsSpan()), y + (body.LineHeight - small.LineHeight) / 2, note, Theme.TextDim);
		}
		y += body.LineHeight + 4 * s;
		if (d.Ledger is not { } archive) return summaryGap;
		ui.Label(small, x, y, T("This week"), Theme.TextDim); y += small.LineHeight + 1 * s;
		// The week's lines are sorted by size, whatever their sign, so −500 comes before +200.
		// Each row needs three lines of room.
		foreach (var l in archive.Week.OrderByDescending(l => Math.Abs(l.Amount)))
		{
			if (y + small.LineHeight * 3 > bottom) break;
			ItemRow(l, true);
		}
		if (archive.Week.Length == 0) { ui.Label(small, x + 10 * s, y, T("nothing posted"), Theme.TextDim); y += small.LineHeight + 1 * s; }
		y += 4 * s;
		// The recent list is skipped when empty or when two lines do not fit.
		if (archive.Recent.Length == 0 || y + small.LineHeight * 2 > bottom) return summaryGap;
		ui.Label(small, x, y, T("Recent"), Theme.TextDim); y += small.LineHeight + 1 * s;
		foreach (var l in archive.Recent)
		{
			if (y + small.LineHeight > bottom) break;
			ItemRow(l, false);
		}
		return summaryGap;
	}

	/// <summary>
	/// Turns a ledger kind key into words: "trade_fee" becomes "Trade fee" before translation. Dots
	/// become spaces too, and an empty key reads as other.
	/// </summary>
	private string KindName(string kind) => kind.Length == 0 ? T("other")
		: T(char.ToUpperInvariant(kind[0]) + kind[1..].Replace('_', ' ').Replace('.', ' '));

	/// <summary>Hull-family licences (always on, earned by use) and the body's fittable augments;
	/// empty while the server has sent nothing.</summary>
	/// <returns>The next y below the drawn rows.</returns>
	private float DrawLicences(UiContext ui, UiFont small, UiFont body,
		YouData d, float x, float y, float cw)
	{
		var s = ui.Scale;
		// A hull family counts as earned once it has any experience toward tier 1; without
		// training data the list is empty.
		var earned = d.Training is { } t
			? Enum.GetValues<HullFamily>().Where(f => f != HullFamily.None && t.Xp(f, 1) > 0).ToArray()
			: [];
		// Augments are shown only when at least one implant or permanent development is present.
		AugmentView? aug = d.Augments is { } a && (a.Implants.Length > 0 || a.Development.Length > 0) ? a : null;
		if (earned.Length == 0 && aug is null) return y;
		y = Heading(ui, body, x, y, cw, T("Licences and augments"));
		foreach (var family in earned)
		{
			// The highest tier held, from 1 up to the maximum, or 0 when none is held.
			var high = Enumerable.Range(1, HullTraining.MaxTier).LastOrDefault(k => d.Training.Has(family, k));
			var next = Math.Min(6, high + 1);
			// Progress is toward the next tier, capped at 6. At high 2, the line shows tier 3 with
			// XP toward 3 divided by what 3 needs; at 6 or above, the bar is full.
			var fraction = high >= 6 ? 1
				: (double)d.Training.Xp(family, next) / HullTraining.Needed(next);
			var line = string.Format(T("{0} hull training, tier {1}: {2:P0}"), T(family.ToString()), next, fraction);
			ui.Label(small, x, y, Hud.Fit(small, line, cw), high > 0 ? Theme.Text : Theme.TextDim);
			ui.Meter(new(x, y + small.LineHeight, cw, 2 * s), fraction, Theme.Accent);
			y += small.LineHeight + 5 * s;
		}
		if (aug is not null)
		{
			// Catalogue names where known, the raw id otherwise; permanent developments are listed
			// after the implants with a marker.
			var names = aug.Implants
				.Select(i => AugmentCatalog.Find(i)?.Name ?? i)
				.Concat(aug.Development.Select(i => (AugmentCatalog.Find(i)?.Name ?? i) + " " + T("(permanent)")));
			var line = string.Format(T("Body slots {0} / {1}"), aug.Implants.Length, aug.Slots)
				+ "  ·  " + string.Join(", ", names);
			ui.Label(small, x, y, Hud.Fit(small, line, cw), Theme.Text);
			y += small.LineHeight + 5 * s;
		}
		return y + 8 * s;
	}

	/// <summary>The ships you own, your holdings, your languages, the reports that have come back, and
	/// the encounter strip at the bottom.</summary>
	private void DrawFleet(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		// Ships, holdings, languages, reports and encounters in one column. The encounter strip's
		// height is reserved first, so reports stop before it.
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Ships and fleet"));
		// At most five ships are listed; the rest are counted in one line that names the fleet
		// panel's key.
		const int maxRows = 5;
		// A large fleet outgrows the panel; render what fits and name the overflow rather than
		// overdrawing the report feed.
		if (d.Ships.Count == 0)
		{
			ui.Label(small, x, y, T("No fleet ships yet (buy one at a shipyard)."), Theme.TextDim); y += small.LineHeight + 4 * s;
		}
		int drawn = 0;
		foreach (var ship in d.Ships)
		{
			if (drawn == maxRows) break;
			ui.Label(small, x, y, Hud.Fit(small, ship.Name + "  ·  " + ship.Hull, cw), Theme.Text); y += small.LineHeight;
			ui.Label(small, x + 10 * s, y, Hud.Fit(small, ship.Status, cw - 10 * s), Theme.TextDim); y += small.LineHeight + 4 * s;
			drawn++;
		}
		if (d.Ships.Count > drawn)
		{
			ui.Label(small, x, y, string.Format(T("{0} more in the fleet panel ({1})"),
				d.Ships.Count - drawn, KeyBindings.Key(GameAction.Fleet)), Theme.TextDim);
			y += small.LineHeight + 4 * s;
		}

		y += 10 * s;
		y = Heading(ui, body, x, y, cw, T("Holdings"));
		if (d.Holdings.Count == 0) { ui.Label(small, x, y, T("You hold no planets."), Theme.TextDim); y += small.LineHeight + 2 * s; }
		// At most five holdings are shown, and the rest are counted.
		foreach (var h in d.Holdings.Take(5)) { ui.Label(small, x, y, Hud.Fit(small, h.Text, cw), h.Colour); y += small.LineHeight + 2 * s; }
		if (d.Holdings.Count > 5) { ui.Label(small, x, y, string.Format(T("and {0} more systems (galaxy map, N)"), d.Holdings.Count - 5), Theme.TextDim); y += small.LineHeight + 2 * s; }

		// Languages sit between the holdings and the reports.
		y += 10 * s;
		// Languages appear here only when the pilot has heard at least one, and push the reports
		// down.
		if (d.Languages.Count > 0) y = DrawLanguages(ui, body, small, d, x, y, cw) + 10 * s;

		// Encounters claim the bottom of the column and are skipped when reports have eaten it.
		var encH = d.Encounters.Count == 0 ? 0f
			: 10 * s + body.LineHeight + 8 * s + d.Encounters.Count * (small.LineHeight + 2 * s);
		// Space kept for the encounter strip: a gap, a heading, a gap and one row per encounter.
		// With 3 encounters, a 20-pixel body line and a 16-pixel small line at scale 1: 10 + 20 +
		// 8 + 3 × 18 = 92 pixels above the bottom.
		var reportLimit = bottom - encH;
		y = Heading(ui, body, x, y, cw, T("Reports"));
		if (d.Reports.Count == 0) { ui.Label(small, x, y, T("Nothing to report."), Theme.TextDim); y += small.LineHeight + 4 * s; }
		foreach (var r in d.Reports)
		{
			// A report is wrapped but drawn in at most two lines: its first line, then the
			// remaining lines joined into one dimmed line cut to fit.
			var lines = small.Wrap(r, cw).ToList();
			// A report is dropped once its first one or two lines would pass the report limit.
			if (y + small.LineHeight * Math.Min(2, lines.Count) > reportLimit) break;
			ui.Label(small, x, y, lines.Count > 0 ? lines[0] : "", Theme.Text); y += small.LineHeight;
			if (lines.Count > 1) { ui.Label(small, x + 10 * s, y, Hud.Fit(small, string.Join(" ", lines.Skip(1)), cw - 10 * s), Theme.TextDim); y += small.LineHeight; }
			y += 4 * s;
		}
		// With no encounters there is no strip, and the reports were allowed to reach the bottom.
		if (d.Encounters.Count == 0) return;
		// The encounters start no lower than the reports were allowed to reach.
		y = Heading(ui, body, x, Math.Min(y, reportLimit) + 6 * s, cw, T("Encounters"));
		foreach (var e in d.Encounters) { ui.Label(small, x, y, Hud.Fit(small, e.Text, cw), e.Colour); y += small.LineHeight + 2 * s; }
	}

	/// <summary>One encounter record as a single readable line: scenario title, then what happened to
	/// it, with what was said and decided.</summary>
	public static string EncounterText(EncounterLogInfo e)
	{
		// The lines that produce no text are dropped, and what remains is joined after the
		// outcome.
		var context = string.Join("  ·  ", e.Lines.Select(EncounterTexts.Line).Where(t => t.Length > 0));
		var what = EncounterTexts.Outcome(e.Scenario, e.Outcome, e.Vars, e.Lines);
		return $"{EncounterTexts.Title(e.Scenario)} ({EncounterTexts.Result(e.Result)}): {what}"
			+ (context.Length > 0 ? "  ·  " + context : "");
	}

	/// <summary>The encounter strip's rows: what is open, then the recent record, consequences and all.</summary>
	public static IReadOnlyList<YouHolding> EncounterLines(EncounterLog? log, Func<string, string> T)
	{
		// The strip's rows in a fixed order: the open scenario, up to four recent results, the
		// count of consequences to come, up to two open threads, up to three characters and the
		// count of solved mysteries. A null log gives an empty list.
		var lines = new List<YouHolding>();
		if (log is null) return lines;
		if (log.OpenScenario.Length > 0)
			lines.Add(new(string.Format(T("Open: {0} (answer in the hail box)"), EncounterTexts.Title(log.OpenScenario)), Theme.Warning));
		foreach (var e in log.Recent.Take(4))
			lines.Add(new(EncounterTexts.Title(e.Scenario) + ": " + EncounterTexts.Result(e.Result),
				e.Result switch { EncounterResultCode.Good => Theme.Good, EncounterResultCode.Bad => Theme.Hostile, EncounterResultCode.Escaped => Theme.Warning, _ => Theme.TextDim }));
		// Singular and plural are separate format strings, chosen by the count before translation.
		if (log.Pending > 0)
			lines.Add(new(string.Format(T(log.Pending == 1 ? "{0} consequence still to come" : "{0} consequences still to come"), log.Pending), Theme.TextDim));
		foreach (var tid in log.Threads.Take(2))
			lines.Add(new(string.Format(T("Thread: {0} (not over yet)"), EncounterTexts.Title(tid)), Theme.Warning));
		foreach (var n in log.Npcs.Take(3))
		{
			// A character with a status reads name, status and disposition; without one, name and
			// disposition. Disposition 1 or more is green, −1 or less is hostile.
			var readout = EncounterTexts.Status(n.Status);
			lines.Add(new(readout is { Length: > 0 }
				? string.Format(T("{0}: {1}, {2}"), n.Name, readout, EncounterTexts.Disposition(n.Disposition))
				: string.Format(T("{0}: {1}"), n.Name, EncounterTexts.Disposition(n.Disposition)),
				n.Disposition >= 1 ? Theme.Good : n.Disposition <= -1 ? Theme.Hostile : Theme.TextDim));
		}
		if (log.Solved.Length > 0)
			lines.Add(new(string.Format(T(log.Solved.Length == 1 ? "{0} mystery solved" : "{0} mysteries solved"), log.Solved.Length), Theme.Good));
		return lines;
	}

	/// <summary>Up to four heard languages: name and band, then the learned, researched, translator and
	/// related parts of what the pilot understands.</summary>
	/// <returns>The next y below the drawn rows, so the caller can place what follows on the column.</returns>
	private float DrawLanguages(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw)
	{
		// Up to four languages, each with a glyph sample, its band, a stacked bar and detail
		// lines. Returns the y below, so the reports follow.
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Languages"));
		foreach (var l in d.Languages.Take(4))
		{
			// Scripts are built once per seed and cached in a static dictionary that outlives the
			// panel.
			if (!Scripts.TryGetValue(l.ScriptSeed, out var f)) Scripts[l.ScriptSeed] = f = new(l.ScriptSeed, (ScriptSystem)l.Script);
			// A little of its own script, drawn from its own glyph data, so the row shows which
			// writing this is rather than only its name.
			float gx = x;
			// Four glyphs at fixed positions of the script (3, 10, 17, 24); gx advances by each
			// glyph's drawn width.
			for (int g = 0; g < 4; g++) gx += AlienTextView.DrawGlyph(ui, f, g * 7 + 3, gx, y + 2 * s, small.LineHeight - 4 * s, AlienTextView.Glyph);
			var band = $"{l.Band} {l.Effective:0}";
			ui.Label(small, gx + 6 * s, y, Hud.Fit(small, l.Name, cw - (gx - x) - small.Measure(band.AsSpan()) - 14 * s), Theme.Text);
			ui.Label(small, x + cw - small.Measure(band.AsSpan()), y, band, Theme.Accent);
			y += small.LineHeight + 2 * s;
			// One bar: learned, then researched, which together are permanent; then translator and related beyond them.
			var bar = new UiRect(x, y, cw, 5 * s);
			ui.Draw.Rect(bar, Theme.BarTrack);
			// The bar is on a 0 to 100 scale. Learned 20 and researched 15 give permanent 35; in a
			// 300-pixel bar that is 60 pixels of accent, then 45 of research.
			var permanent = l.Learned + l.Researched;
			ui.Draw.Rect(new(x, bar.Y, (float)(cw * l.Learned / 100), bar.H), Theme.Accent);
			ui.Draw.Rect(new(x + (float)(cw * l.Learned / 100), bar.Y, (float)(cw * l.Researched / 100), bar.H), Theme.Research);
			// The translator, then the related tongues: drawn beyond the permanent part, never added to it.
			if (l.Gear > permanent) ui.Draw.Rect(new(x + (float)(cw * permanent / 100), bar.Y, (float)(cw * (l.Gear - permanent) / 100), bar.H), DrawList.WithAlpha(Theme.Fuel, 200 / 255f));
			if (l.Derived > Math.Max(permanent, l.Gear)) ui.Draw.Rect(new(x + (float)(cw * Math.Max(permanent, l.Gear) / 100), bar.Y, (float)(cw * (l.Derived - Math.Max(permanent, l.Gear)) / 100), bar.H), DrawList.WithAlpha(Theme.Related, 180 / 255f));
			y += bar.H + 3 * s;
			// A translator's value is shown when above zero; a fitted translator still at zero
			// reads as calibrating.
			var detail = $"{string.Format(T("Permanent {0:0} = learned {1:0} + researched {2:0}"), permanent, l.Learned, l.Researched)}"
				+ (l.Gear > 0 ? $"  ·  {string.Format(T("translator {0:0}"), l.Gear)}" : l.TranslatorFitted ? $"  ·  {T("translator calibrating")}" : "")
				+ (l.Derived > 0 ? $"  ·  {string.Format(T("related {0:0}"), l.Derived)}" : "");
			ui.Label(small, x, y, Hud.Fit(small, detail, cw), Theme.TextDim); y += small.LineHeight;
			if (l.NextUnlock.Length > 0) { ui.Label(small, x, y, Hud.Fit(small, T("Next: ") + l.NextUnlock, cw), Theme.TextDim); y += small.LineHeight; }
			if (l.Family.Length > 0) { ui.Label(small, x, y, Hud.Fit(small, T("Family: ") + l.Family, cw), Theme.TextDim); y += small.LineHeight; }
			y += 4 * s;
		}
		return y;
	}

	/// <summary>
	/// Colonies as fixed-height cards while they fit, then a count of the rest.
	/// </summary>
	private void DrawColonies(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Colonies"));
		if (d.Colonies.Count == 0)
		{
			Lines(ui, small, string.Format(T("No colonies yet. Claim a dead rock world ({0}), bring a Control Mast and nanobots, and start terraforming."), KeyBindings.Key(GameAction.Territory)), x, y, cw, Theme.TextDim);
			return;
		}
		// A card's height: a body line, five small lines for the status rows and 22 pixels of
		// padding, of which 6 are the gap below the card.
		var cardH = body.LineHeight + small.LineHeight * 5 + 22 * s;
		var shown = 0;
		foreach (var c in d.Colonies)
		{
			// One small line is kept free below the last card for the more-colonies line.
			if (y + cardH > bottom - small.LineHeight) break;
			DrawColonyCard(ui, body, small, c, new(x, y, cw, cardH - 6 * s), T);
			y += cardH;
			shown++;
		}
		if (d.Colonies.Count > shown)
			ui.Label(small, x, y, string.Format(T("and {0} more colonies"), d.Colonies.Count - shown), Theme.TextDim);
	}

	/// <summary>One colony as a card: name and tier, then its status lines, each with a meter where it has one.</summary>
	internal static void DrawColonyCard(UiContext ui, UiFont body, UiFont small, ColonyInfo c, UiRect card, Func<string, string> T)
	{
		// Draws the card background and title, then one row per status line with a 70-pixel meter
		// on the right where the line has a fill.
		var s = ui.Scale;
		ui.Draw.Rect(card, DrawList.WithAlpha(Theme.Panel, 0.7f));
		var x = card.X + 8 * s;
		var w = card.W - 16 * s;
		var y = card.Y + 5 * s;
		var tier = TierName(c.Tier, T);
		ui.Label(small, x + w - small.Measure(tier.AsSpan()), y + (body.LineHeight - small.LineHeight) / 2, tier,
			c.Tier == ColonyTierCode.None ? Theme.TextDim : Theme.Accent);
		ui.Label(body, x, y, Hud.Fit(body, c.Name + "  ·  " + c.SystemName, w - small.Measure(tier.AsSpan()) - 10 * s), Theme.Text);
		y += body.LineHeight + 3 * s;
		foreach (var (text, colour, fill) in StatusLines(c, T))
		{
			var meterW = fill.HasValue ? 70 * s : 0f;
			ui.Label(small, x, y, Hud.Fit(small, text, w - meterW - (meterW > 0 ? 8 * s : 0)), colour);
			// A dimmed line's meter is drawn in the accent colour, so the bar stays visible.
			if (fill is { } f)
				ui.Meter(new(x + w - meterW, y + small.LineHeight / 2 - 2 * s, meterW, 4 * s), f, colour == Theme.TextDim ? Theme.Accent : colour);
			y += small.LineHeight;
		}
	}

	/// <summary>A colony's status lines: people, quality, terraforming stage, supplies and trade, each with its
	/// colour and, where it has one, how full its meter is.</summary>
	internal static IEnumerable<(string Text, uint Colour, double? Fill)> StatusLines(ColonyInfo c, Func<string, string> T)
	{
		// Yields five rows in a fixed order: people, quality, stage, supplies and trade. A null
		// fill means that row has no meter.
		var people = c.PopulationCap > 0
			? string.Format(T("People {0:N0} / {1:N0}"), c.Population, c.PopulationCap)
				+ (c.Output < 0.999 ? "  ·  " + string.Format(T("output {0:P0}"), c.Output) : "")
			: T("No colonists yet");
		double? peopleFill = c.PopulationCap > 0 ? c.Population / c.PopulationCap : null;
		// Output under 0.999 is shown and turns the people row to warning; the small margin keeps
		// a full 1.0 from showing.
		yield return (people, c.Output < 0.999 ? Theme.Warning : Theme.Text, peopleFill);

		var habitable = c.Quality >= c.HabitableMark;
		// Quality has a meter only when a habitable mark is set, capped at full.
		double? qualityFill = c.HabitableMark > 0 ? Math.Min(1, c.Quality) : null;
		yield return (string.Format(T("Quality {0:P0}  ·  habitable at {1:P0}"), c.Quality, c.HabitableMark),
			habitable ? Theme.Good : Theme.TextDim, qualityFill);

		var stage = StageName(c, T);
		// Only the three active stages show progress, days left and a meter.
		var working = c.Stage is TerraformStageCode.Seed or TerraformStageCode.Atmosphere or TerraformStageCode.Biosphere;
		if (working)
			stage += "  ·  " + string.Format(T("{0:P0}"), c.StageProgress)
				+ (c.StageDaysLeft > 0 ? "  ·  " + string.Format(T("{0:0.#} d left"), c.StageDaysLeft) : "");
		double? stageFill = working ? c.StageProgress : null;
		yield return (stage, c.Stage == TerraformStageCode.Done ? Theme.Good : Theme.TextDim, stageFill);

		// A negative runway means there is no figure to show. Supplied with under three days left
		// turns to warning.
		var runway = c.RunwayDays < 0 ? "" : "  ·  " + string.Format(T("stores last {0:0.#} d"), c.RunwayDays);
		if (c.ShortOf.Length > 0)
			yield return (string.Format(T("Short of {0}"), GameClient.ItemName(c.ShortOf)) + runway, Theme.Warning, null);
		else
			yield return (T("Supplied") + runway, c.RunwayDays >= 0 && c.RunwayDays < 3 ? Theme.Warning : Theme.TextDim, null);

		var trade = c.TradeOn
			? string.Format(T("Trade on  ·  {0:N0} of {1:N0} cr this week  ·  reserve {2:0} d"), c.SpentThisWeek, c.AllowancePerWeek, c.ReserveDays)
			: T("Trade off");
		// The week's spend as a share of the allowance, capped at full: 750 of 1000 fills 75%.
		// There is no meter when trade is off or the allowance is zero.
		double? tradeFill = c.TradeOn && c.AllowancePerWeek > 0 ? Math.Min(1, (double)c.SpentThisWeek / c.AllowancePerWeek) : null;
		yield return (trade, c.TradeOn ? Theme.Text : Theme.TextDim, tradeFill);
	}

	/// <summary>A plain-English rendering of a comprehension band.</summary>
	internal static string BandWord(ComprehensionBand band, Func<string, string> T) => band switch
	{
		ComprehensionBand.Fragments => T("Fragments"),
		ComprehensionBand.Working => T("Working"),
		ComprehensionBand.Conversant => T("Conversant"),
		ComprehensionBand.Technical => T("Technical"),
		ComprehensionBand.Mastery => T("Mastery"),
		_ => T("Unintelligible"),
	};

	/// <summary>What the fitted translator gives for this language, as its own plain sentence.</summary>
	internal static string TranslatorLine(LanguageInfo l, Func<string, string> T)
	{
		// An outage reads as its own message while it lasts.
		if (l.TranslatorOffline) return T("Translator offline (an EMP or a hacking disruption): your reading falls to what you know and what the related tongues give, until it clears.");
		// An empty device name reads two ways: a translator that is fitted but works for none of
		// this language, or no translator at all.
		if (l.Device.Length == 0) return l.TranslatorFitted ? T("Translator: none works for this language") : T("Translator: none fitted");
		// The band comes from the translator's own value, not the combined one: Gear 62 with cap
		// 80 reads "Conversant 62/80".
		var band = BandWord(Comprehension(l.Gear), T);
		return string.Format(T("Translator: {0} {1:0}/{2:0}  ({3})"), band, l.Gear, l.DeviceCap, l.Device);
	}

	// The band a reading value falls in: fragments 10, working 30, conversant 55, technical 75, mastery 90.
	private static ComprehensionBand Comprehension(double value) =>
		value >= 90 ? ComprehensionBand.Mastery
		: value >= 75 ? ComprehensionBand.Technical
		: value >= 55 ? ComprehensionBand.Conversant
		: value >= 30 ? ComprehensionBand.Working
		: value >= 10 ? ComprehensionBand.Fragments
		: ComprehensionBand.Unintelligible;

	/// <summary>The one plain reason this language's missions are locked, or null when they are not: missions
	/// need Working comprehension.</summary>
	internal static string? Prerequisite(LanguageInfo l, Func<string, string> T) =>
		l.Effective >= 30 ? null
		: string.Format(T("Missions locked: Working {0} needed (you: {1} {2:0})."), l.Name, BandWord(l.Band, T), l.Effective);

	/// <summary>Which registers this language is studied in: formal, trade and ritual.</summary>
	internal static string RegisterWords(int flags, Func<string, string> T)
	{
		// Bit 1 is formal, 2 is trade and 4 is ritual: flags 5 read "formal, ritual", and 0 reads
		// "none yet".
		var parts = new List<string>();
		if ((flags & 1) != 0) parts.Add(T("formal"));
		if ((flags & 2) != 0) parts.Add(T("trade"));
		if ((flags & 4) != 0) parts.Add(T("ritual"));
		return parts.Count == 0 ? T("none yet") : string.Join(", ", parts);
	}

	/// <summary>The code key for this language: held and when it rotates, rotated, or none held.</summary>
	internal static string CodeKeyLine(LanguageInfo l, DateTimeOffset now, Func<string, string> T)
	{
		if (l.CodeKeyUntilMs > 0)
		{
			// Time left on the key. Under 48 hours it is in whole hours, clamped at zero;
			// otherwise in days. 30 hours reads "30 h", 72 hours "3 days".
			var left = DateTimeOffset.FromUnixTimeMilliseconds(l.CodeKeyUntilMs) - now;
			return left.TotalHours < 48
				? string.Format(T("Code key: held, rotates in {0:0} h"), Math.Max(0, left.TotalHours))
				: string.Format(T("Code key: held, rotates in {0:0.#} days"), left.TotalDays);
		}
		// With no expiry time, the expired flag tells a rotated key from never having held one.
		return l.CodeKeyExpired ? T("Code key: rotated, a new one is needed") : T("Code key: none held");
	}

	/// <summary>Family groups first (members beside one another, by handle), the languages with no family link
	/// after.</summary>
	internal static IReadOnlyList<(string Heading, IReadOnlyList<LanguageInfo> Rows)> Families(
		IReadOnlyList<LanguageInfo> languages, FamilyGraphView? graph, Func<string, string> T)
	{
		// Sections in order: each family group (non-zero FamilyGroup), ordered by its smallest
		// handle with members by handle, then the languages with no group.
		var sections = new List<(string, IReadOnlyList<LanguageInfo>)>();
		var groups = languages.Where(l => l.FamilyGroup != 0)
			.GroupBy(l => l.FamilyGroup).OrderBy(g => g.Min(l => l.Handle));
		foreach (var g in groups)
		{
			// The family's root in the graph, when the graph knows it.
			var centre = graph?.Nodes.Where(n => n.Group == g.Key).OrderBy(n => n.Depth).ThenBy(n => n.Handle).FirstOrDefault();
			// The heading is the graph's shallowest node in the group, lowest handle first. An
			// unknown node reads as an unknown ancestor; with no graph node, the group's first
			// member by handle names it.
			var heading = centre is null ? g.OrderBy(l => l.Handle).First().Name
				: centre.Kind == FamilyNodeKind.Unknown ? T("Unknown ancestor") : centre.Name;
			var members = new List<LanguageInfo>();
			members.AddRange(g.OrderBy(l => l.Handle));
			sections.Add((string.Format(T("Family of {0}"), heading), members.AsReadOnly()));
		}
		var flat = languages.Where(l => l.FamilyGroup == 0).OrderBy(l => l.Handle).ToList();
		// Ungrouped languages are headed "Languages" when they are the only section, and "No
		// family link yet" when families come first.
		if (flat.Count > 0) sections.Add((sections.Count == 0 ? T("Languages") : T("No family link yet"), flat));
		return sections;
	}
	
	// One generated script per seed, kept across opens of the panel.
	private static readonly Dictionary<ulong, AlienScript> Scripts = new();
	/// <summary>
	/// Handle of the selected language. It is reset to the first language when the selection is not
	/// among the heard ones.
	/// </summary>
	private uint _langSelected;
	/// <summary>
	/// Index of the first list row shown; clamped on every draw to the rows available.
	/// </summary>
	private int _langScroll;
	/// <summary>
	/// Translator sellers from the last Find translator press; null hides the list, and the other
	/// two buttons clear it.
	/// </summary>
	private IReadOnlyList<(string Port, int Jumps, long Price, string Model)>? _translatorSales;
	/// <summary>
	/// Whether the held texts list is showing under a locked language.
	/// </summary>
	private bool _showOwnedTexts;
	/// <summary>
	/// The sheets version last queried; −1 forces a query on the next draw.
	/// </summary>
	private int _langSheetsSeen = -1;
	/// <summary>
	/// The Learning tab: a breadcrumb line, then the family list, the selected language's card and
	/// the family graph in the three columns. With no languages, only the explanation is shown,
	/// across two columns' width.
	/// </summary>
	private void DrawLanguagesTab(UiContext ui, UiFont body, UiFont small, YouData d, float x1, float x2, float x3, float top, float colW, float bottom)
	{
		var s = ui.Scale;
		ui.Label(small, x1, top, T("Character Development  >  Learning  >  Languages"), Theme.TextDim);
		top += small.LineHeight + 6 * s;
		// A change of the sheets' content version means what was fetched is stale, so ask again.
		if (_langSheetsSeen != d.LanguageSheets) { _langSheetsSeen = d.LanguageSheets; Pending = Request.QueryLanguages; }
		if (d.Languages.Count == 0)
		{
			var y = Heading(ui, body, x1, top, colW, T("Languages"));
			Lines(ui, small, T("You have not heard an alien language yet. A language becomes Heard when your own ship receives its speakers' call, docks at their port, scans a text on site or observes their world."), x1, y, colW * 2 + 22 * s, Theme.TextDim);
			return;
		}
		// A selection that no longer matches falls back to the first language and is stored, so
		// the list, the card and the graph agree.
		var selected = d.Languages.FirstOrDefault(l => l.Handle == _langSelected) ?? d.Languages[0];
		_langSelected = selected.Handle;
		DrawLanguageList(ui, body, small, d, x1, top, colW, bottom);
		DrawLanguageCard(ui, body, small, d, selected, x2, top, colW, bottom);
		DrawFamilyGraph(ui, body, small, d, selected, x3, top, colW, bottom);
	}

	/// <summary>
	/// Flattens the families into header rows and language rows, shows one window of them and
	/// scrolls by one row per press.
	/// </summary>
	private void DrawLanguageList(UiContext ui, UiFont body, UiFont small, YouData d, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Languages by family"));
		var rows = new List<(string? Header, LanguageInfo? L)>();
		foreach (var (heading, members) in Families(d.Languages, d.Graph, T))
		{
			rows.Add((heading, null));
			foreach (var l in members) rows.Add((null, l));
		}
		float rowH = small.LineHeight + 8 * s;
		// Rows that fit, with 30 pixels kept for the scroll bar, and never fewer than 3. With 250
		// pixels available and 25-pixel rows, 10 show; with 14 rows, the scroll can go from 0 to
		// 4.
		var per = Math.Max(3, (int)((bottom - y - 30 * s) / rowH));
		_langScroll = Math.Clamp(_langScroll, 0, Math.Max(0, rows.Count - per));
		foreach (var row in rows.Skip(_langScroll).Take(per))
		{
			if (row.Header is { } heading)
			{
				// The family's mark before its heading, when the picture is there.
				var size = rowH - 6 * s;
				// Cover reports whether the picture was drawn; the heading moves right only when
				// it was.
				bool seal = ArtImages.Cover(ui.Draw, "pictures", GameArt.LanguageGraphPicture("language_family"),
					new(x, y + 2 * s, size, size), 1024, 3 * s);
				ui.Label(small, x + (seal ? size + 6 * s : 0), y + 3 * s, Hud.Fit(small, heading, cw - (seal ? size + 6 * s : 0)), Theme.TextDim);
				y += rowH; continue;
			}
			var l = row.L!;
			var rect = new UiRect(x + 8 * s, y, cw - 8 * s, rowH - 2 * s);
			var label = $"{l.Name}  ·  {BandWord(l.Band, T)} {l.Effective:0}";
			// Selecting a language changes the card and the graph on the next frame.
			if (ui.Button($"you.lang.{l.Handle}", rect, Hud.Fit(small, label, rect.W - 14 * s), small, 4 * s, true,
				l.Handle == _langSelected ? Theme.Accent : null)) _langSelected = l.Handle;
			y += rowH;
		}
		if (rows.Count > per)
		{
			var status = bottom - 24 * s;
			// Each button is enabled only while it can move; at the top, 10 of 14 rows reads "10
			// of 14".
			if (ui.Named(T("Scroll the languages up")).Button("you.lang.up", new(x, status, 40 * s, 22 * s), "▴", small, 4 * s, _langScroll > 0)) _langScroll--;
			if (ui.Named(T("Scroll the languages down")).Button("you.lang.down", new(x + 46 * s, status, 40 * s, 22 * s), "▾", small, 4 * s, _langScroll < rows.Count - per)) _langScroll++;
			ui.Label(small, x + 94 * s, status + 3 * s, string.Format(T("{0} of {1}"), Math.Min(rows.Count, _langScroll + per), rows.Count), Theme.TextDim);
		}
	}

	/// <summary>
	/// The selected language's details, top to bottom. It adds the locked-missions help only when
	/// Working is not reached.
	/// </summary>
	private void DrawLanguageCard(UiContext ui, UiFont body, UiFont small, YouData d, LanguageInfo l, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, l.Name);
		// Local row writer that wraps text to the column and stops at the bottom edge; a colour of
		// 0 means the normal text colour.
		void Row(string text, uint colour = 0) { if (y + small.LineHeight > bottom) return; foreach (var line in small.Wrap(text, cw)) { if (y + small.LineHeight > bottom) return; ui.Label(small, x, y, line, colour == 0 ? Theme.Text : colour); y += small.LineHeight; } }
		Row($"{BandWord(l.Band, T)} {l.Effective:0}  ·  " + string.Format(T("permanent {0:0} = learned {1:0} + researched {2:0}"), l.Learned + l.Researched, l.Learned, l.Researched), Theme.Accent);
		var bar = new UiRect(x, y + 2 * s, cw, 6 * s);
		ui.Draw.Rect(bar, Theme.BarTrack);
		var permanent = l.Learned + l.Researched;
		ui.Draw.Rect(new(x, bar.Y, (float)(cw * l.Learned / 100), bar.H), Theme.Accent);
		ui.Draw.Rect(new(x + (float)(cw * l.Learned / 100), bar.Y, (float)(cw * l.Researched / 100), bar.H), Theme.Research);
		// Same rule as above: translator and related parts are drawn beyond the permanent part, never added to it.
		if (l.Gear > permanent) ui.Draw.Rect(new(x + (float)(cw * permanent / 100), bar.Y, (float)(cw * (l.Gear - permanent) / 100), bar.H), DrawList.WithAlpha(Theme.Fuel, 200 / 255f));
		if (l.Derived > Math.Max(permanent, l.Gear)) ui.Draw.Rect(new(x + (float)(cw * Math.Max(permanent, l.Gear) / 100), bar.Y, (float)(cw * (l.Derived - Math.Max(permanent, l.Gear)) / 100), bar.H), DrawList.WithAlpha(Theme.Related, 180 / 255f));
		// The bar is drawn by hand, so y is moved past it, with its gap, explicitly.
		y += 12 * s;
		Row(T("learned · researched · translator · related"), Theme.TextDim);
		var translator = TranslatorLine(l, T);
		// An outage mark beside the translator line, and the whole line as a tooltip when it does not fit.
		var translatorRect = new UiRect(x, y, cw, small.LineHeight);
		if (l.TranslatorOffline) ArtImages.Cover(ui.Draw, "pictures", GameArt.LanguageGraphPicture("translator_offline"),
			new(x + cw - small.LineHeight, y, small.LineHeight, small.LineHeight), 1024, 3 * s);
		Row(Hud.Fit(small, translator, cw - small.LineHeight - 4 * s),
			l.TranslatorOffline ? Theme.Warning : Theme.TextDim);
		// The tooltip is shown only when the full line is wider than the column, since only then
		// is the row cut.
		if (ui.Hovered(translatorRect) && small.Measure(translator.AsSpan()) > cw)
			Tooltip(ui, small, translator, x, y + small.LineHeight + 2 * s, cw);
		if (l.NextUnlock.Length > 0) Row(T("Next: ") + l.NextUnlock, Theme.TextDim);
		if (l.Family.Length > 0) Row(T("Family: ") + l.Family, Theme.TextDim);
		y += 4 * s;
		// A dialect names its mother only when the mother is among the heard languages; otherwise
		// it reads as a dialect of an unheard language.
		if (l.IsDialect)
		{
			// A dialect names its mother only when this pilot has heard it.
			var mother = l.DialectOf != 0 ? d.Languages.FirstOrDefault(o => o.Handle == l.DialectOf) : null;
			Row(mother is not null
				? string.Format(T("A dialect of {0}: it reads from your {0} up to one band below, never above Technical."), mother.Name)
				: T("A dialect of a language you have not heard."), Theme.Text);
		}
		Row(string.Format(T("Registers studied: {0}"), RegisterWords(l.Registers, T)));
		Row(CodeKeyLine(l, d.Now, T), l.CodeKeyUntilMs > 0 ? Theme.Good : Theme.TextDim);
		if (l.CaptainsRemember > 0)
			Row(string.Format(T(l.CaptainsRemember == 1 ? "{0} recurring captain remembers you spoke their language." : "{0} recurring captains remember you spoke their language."), l.CaptainsRemember), Theme.Good);
		y += 4 * s;
		Row(T("Learning from contact: answered calls, docking at their port, a settled basic trade, a rescue delivered, their missions, a world surveyed. Their outcomes count; shouting at a post does not."), Theme.TextDim);
		Row(string.Format(T("This hour: {0:0} of {1:0} language points left  ·  today before the soft cap: {2:0}"), l.BudgetHourLeft, l.BudgetHourMax, l.BudgetDayLeft), l.BudgetHourLeft <= 0 ? Theme.Warning : Theme.Text);
		// The hour's remaining points against the hourly maximum, clamped to 0 to 1: 15 of 60
		// fills a quarter. There is no meter when the maximum is zero.
		if (l.BudgetHourMax > 0) ui.Meter(new(x, y + 1 * s, cw, 4 * s), Math.Clamp(l.BudgetHourLeft / l.BudgetHourMax, 0, 1), Theme.Accent);
		y += 8 * s;
		Row(T("No language XP from: combat, mining, ordinary trade, hauling, buying or reading an item, or anything an escort or a teammate did for you."), Theme.TextDim);
		y += 4 * s;
		Row(string.Format(T("Texts: {0} held, {1} studied, {2} to study  ·  lexicon covers {3:P0} of the next band"), l.TextsHeld, l.TextsStudied, l.TextsToStudy, l.LexiconCoverage));
		// The research project that helps, by name when the catalogue knows it.
		if (l.ResearchLink.Length > 0) Row(string.Format(T("Research that helps: {0}"), CraftingCatalog.Default.Project(l.ResearchLink)?.Name ?? l.ResearchLink), Theme.Research);
		// Locked because Working is missing, and only then: what is needed, where the ground is, what buys it.
		if (Prerequisite(l, T) is { } why)
		{
			y += 6 * s; Row(why, Theme.Warning);
			// Three equal buttons with two 6-pixel gaps, drawn only when a 26-pixel row fits.
			var each = (cw - 12 * s) / 3;
			if (y + 26 * s < bottom)
			{
				if (ui.Button("you.lang.view", new(x, y + 2 * s, each, 24 * s), T("View language"), small, 4 * s))
				{ _langSelected = l.Handle; _showOwnedTexts = false; _translatorSales = null; }
				// Find translator calls the client's lookup; with no lookup set, the list is empty
				// and reads as no known seller.
				if (ui.Button("you.lang.find", new(x + each + 6 * s, y + 2 * s, each, 24 * s), T("Find translator"), small, 4 * s))
				{ _translatorSales = d.FindTranslators?.Invoke() ?? []; _showOwnedTexts = false; }
				if (ui.Button("you.lang.texts", new(x + 2 * (each + 6 * s), y + 2 * s, each, 24 * s), T("Research texts"), small, 4 * s))
				{ _showOwnedTexts = true; _translatorSales = null; }
				y += 30 * s;
			}
			if (_translatorSales is { } ports)
			{
				if (ports.Count == 0) Row(T("No known port sells a translator you could reach. Visit more ports to learn where they are sold."), Theme.TextDim);
				// At most three sellers are shown, in the order the lookup gave.
				foreach (var (port, jumps, price, model) in ports.Take(3)) Row(string.Format(T("{0} at {1}: {2:N0} cr, {3} jumps"), model, port, price, jumps), Theme.Text);
			}
			if (_showOwnedTexts)
			{
				// Filtered by language before taking the first few.
				var held = d.OwnedTexts.Where(t => t.Language == l.Handle).ToList();
				if (held.Count == 0) Row(T("You hold no texts in this language. Texts come from archives, inscriptions at ruins and your own recordings."), Theme.TextDim);
				foreach (var t in held.Take(4))
					Row(string.Format(T(t.Studied ? "{0}: studied" : "{0}: study it at a port with a lab (Workshop, Research)"), t.Label),
						t.Studied ? Theme.TextDim : Theme.Text);
			}
		}
	}

	/// <summary>
	/// The wrap width is at least 280 pixels and never wider than the screen minus 24. The box is
	/// moved up and left as needed to stay 8 pixels inside the screen.
	/// </summary>
	private static void Tooltip(UiContext ui, UiFont font, string text, float x, float y, float width)
	{
		var s = ui.Scale;
		var lines = font.Wrap(text, Math.Min(ui.Width - 24 * s, Math.Max(width, 280 * s))).ToList();
		var w = lines.Max(l => font.Measure(l.AsSpan())) + 16 * s;
		var h = lines.Count * font.LineHeight + 10 * s;
		var r = new UiRect(Math.Min(x, ui.Width - w - 8 * s), Math.Min(y, ui.Height - h - 8 * s), w, h);
		ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Panel, 0.96f));
		ui.Draw.RoundBorder(r, 3 * s, 1, Theme.PanelEdge);
		for (int i = 0; i < lines.Count; i++) ui.Label(font, r.X + 8 * s, r.Y + 5 * s + i * font.LineHeight, lines[i], Theme.Text);
	}

	/// <summary>
	/// Node colours by kind; an ordinary language is accented.
	/// </summary>
	private static uint NodeColour(FamilyNode n) => n.Kind switch
	{
		FamilyNodeKind.Ancestor => Theme.Research,
		FamilyNodeKind.Secretive => Theme.Warning,
		FamilyNodeKind.Dialect => Theme.Related,
		FamilyNodeKind.Unknown => Theme.TextDim,
		_ => Theme.Accent,
	};

	/// <summary>The picture a node is drawn as, or none for an ordinary language. Ancestral, secretive and unknown
	/// are all the same mark, told apart by colour; a dialect has its own.</summary>
	private static string NodePicture(FamilyNode n) => n.Kind switch
	{
		FamilyNodeKind.Ancestor or FamilyNodeKind.Secretive or FamilyNodeKind.Unknown
			=> GameArt.LanguageGraphPicture("language_proto"),
		FamilyNodeKind.Dialect => GameArt.LanguageGraphPicture("language_dialect"),
		_ => "",
	};

	/// <summary>Node positions for one graph: one column per depth, left to right, and within a column the
	/// nodes spread evenly down the height, ordered by group and then handle.</summary>
	internal static IReadOnlyDictionary<uint, Vector2> Layout(FamilyGraphView graph, float width, float height)
	{
		// The number of depth columns.
		var maxDepth = Math.Max(1, graph.Nodes.Max(n => n.Depth) + 1);
		// Columns run left to right by depth, from 10% to 90% of the width; within a column, nodes
		// spread evenly down the height. With depths 0 to 2, the middle column sits at 50%; two
		// nodes in a column sit at 25% and 75%. A graph of one depth centres it. Nodes must not be
		// empty, since Max on an empty sequence throws; DrawFamilyGraph checks this first.
		var places = new Dictionary<uint, Vector2>();
		foreach (var column in graph.Nodes.GroupBy(n => n.Depth).OrderBy(g => g.Key))
		{
			// Group within a column, then by handle: deterministic across runs.
			var nodes = column.OrderBy(n => n.Group).ThenBy(n => n.Handle).ToList();
			// Ordering by group, then handle, keeps each node's place the same from frame to
			// frame.
			for (int i = 0; i < nodes.Count; i++)
				places[nodes[i].Handle] = new(maxDepth == 1 ? width / 2
					: width * (0.10f + 0.80f * column.Key / (maxDepth - 1)),
					height * (i + 0.5f) / nodes.Count);
		}
		return places;
	}

	/// <summary>
	/// Draws the family graph in a shaded box that leaves 70 pixels below for the hover line and
	/// the legend. Edges are drawn before nodes, so nodes sit on top. A node's invisible button
	/// selects that language when it has been heard.
	/// </summary>
	private void DrawFamilyGraph(UiContext ui, UiFont body, UiFont small, YouData d, LanguageInfo selected, float x, float y, float cw, float bottom)
	{
		var s = ui.Scale;
		y = Heading(ui, body, x, y, cw, T("Family graph"));
		// The server lists only the revealed nodes and the links between them.
		if (d.Graph is not { Nodes.Length: > 0 } graph)
		{
			Lines(ui, small, T("No family link is revealed yet. Two Heard languages show a link once you understand both to Fragments by learning or research (a translator or a related tongue does not count); an ancestor shows as an unknown ancestor once two of its descendants do."), x, y, cw, Theme.TextDim);
			return;
		}
		// The graph box is never shorter than 80 pixels, even if that runs it past the bottom
		// margin.
		UiRect r = new(x, y, cw, Math.Max(80 * s, bottom - y - 70 * s));
		ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Panel, 0.5f));
		UiRect inner = new(r.X + 22 * s, r.Y + 14 * s, r.W - 44 * s, r.H - 28 * s);
		var places = Layout(graph, inner.W, inner.H);
		Vector2 At(uint h) => new(inner.X + places[h].X, inner.Y + places[h].Y);
		foreach (var e in graph.Edges)
		{
			// Edges to nodes without a place are skipped, so the lookup in At never misses.
			if (!places.ContainsKey(e.From) || !places.ContainsKey(e.To)) continue;
			var c = e.Kind switch { FamilyEdgeKind.Pidgin => Theme.Warning, FamilyEdgeKind.Loan => Theme.Hostile, FamilyEdgeKind.Dialect => Theme.Related, _ => Theme.PanelEdge };
			// Thickness grows with closeness: Percent 0 draws at the scale, 50 at twice it, and
			// never under one pixel.
			ui.Draw.Line(At(e.From), At(e.To), MathF.Max(1, s * (1 + e.Percent / 50f)), DrawList.WithAlpha(c, 0.85f));
		}
		// Hovering a node names it and its kind, as one line below the graph.
		string? hover = null;
		foreach (var n in graph.Nodes)
		{
			var at = At(n.Handle);
			// The selected language's node is larger and gets a ring.
			var radius = n.Handle == selected.Handle ? 9 * s : 6 * s;
			var box = new UiRect(at.X - 12 * s, at.Y - 12 * s, 24 * s, 24 * s);
			// The node's picture when it has one, otherwise a coloured dot.
			var picture = NodePicture(n);
			// The coloured dot is drawn when the kind has no picture or the picture could not be
			// drawn.
			if (picture is not { Length: > 0 } || !ArtImages.Cover(ui.Draw, "pictures", picture,
				new(at.X - 9 * s, at.Y - 9 * s, 18 * s, 18 * s), 1024, 3 * s)) ui.Draw.Circle(at, radius, NodeColour(n));
			if (n.Handle == selected.Handle) ui.Draw.Ring(at, radius + 3 * s, 1.5f * s, Theme.Accent);
			// Only one hover line is kept; with overlapping boxes, the last node drawn wins.
			if (ui.Hovered(box)) hover = n.Name + "  (" + KindWord(n.Kind) + ")";
			// Selecting a node selects that language, when it is one this pilot has heard.
			if (ui.Named(T("Select this language in the family graph")).Button($"you.graph.{n.Handle}", box, "", small, 3 * s)
				&& d.Languages.Any(l => l.Handle == n.Handle)) _langSelected = n.Handle;
		}
		y = r.Bottom + 6 * s;
		if (hover is not null) ui.Label(small, x, y, Hud.Fit(small, hover, cw), Theme.Text);
		y += small.LineHeight + 2 * s;
		ui.Label(small, x, y, Hud.Fit(small, T("lines: descent · dialect · trade pidgin · loan words (thicker = closer)"), cw), Theme.TextDim);
		// Shown only when the graph was cut short to fit.
		if (graph.Truncated) ui.Label(small, x, y + small.LineHeight, T("More nodes than fit; the nearest to the roots are shown."), Theme.TextDim);
	}

	/// <summary>
	/// Words for a node's kind in the hover line; an ordinary language reads as language.
	/// </summary>
	private string KindWord(FamilyNodeKind kind) => kind switch
	{
		FamilyNodeKind.Ancestor => T("ancestor language"),
		FamilyNodeKind.Secretive => T("elder script"),
		FamilyNodeKind.Dialect => T("dialect"),
		FamilyNodeKind.Unknown => T("unknown ancestor"),
		_ => T("language"),
	};

	/// <summary>
	/// The tab order in DrawTabs is separate from this enum's order.
	/// </summary>
	public enum Tab { Overview, Standing, Records, Codex, Board, Racing, Languages, Charts }

	/// <summary>
	/// What the client is asked to do next; None means nothing is waiting. Each value pairs with
	/// the public properties that carry its arguments.
	/// </summary>
	public enum Request
	{
		None, QueryStanding, PreviewReturnHome, ConfirmReturnHome, Surrender, QueryRecords, QueryCodex, PlaceMark,
		QueryHeists, HeistOrder, QueryRacing, EnterCompetition, PlaceBet, RigHeat, BanTable, Marshal,
		QueryLanguages, QueryCharts, ChartOrder, LaunchProbe, SectorOrder, LaneOrder,
	}
	/// <summary>
	/// Translator for the instance methods; the static helpers take it as a parameter, so they can
	/// be called without a panel.
	/// </summary>
	public Func<string, string> T { get; init; } = Loc.Translator;
}
