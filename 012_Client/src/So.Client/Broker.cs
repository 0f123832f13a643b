/*
 * Runs the broker desk as an immediate-mode panel that is redrawn every frame. `Opened` asks the
 * server for the broker view of the current port. `Draw` shows a retryable loading line until
 * `online.Broker` arrives, then lays out stored lines and the hold on the left, listings and
 * orders on the right, a price chart below and a status line at the bottom. Every button sends a
 * command or query through `GameClient` and keeps the returned id in `_lastCommand`, so
 * `DrawStatus` shows only the receipt or result for that id. Listing needs a two-step confirm, and
 * scheduling only sets `ScheduleRequest` for the caller to read.
 */
using So.Sim.Economy;
using So.Sim.World;
using So.Sim.Crafting;
using So.Contracts;
using So.ClientCore;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// The commerce desk: your storage at the port in view, its listings and orders, a price chart of
/// the picked line, and (with Broker Link) a port far away from where you stand.
/// </summary>
internal sealed class BrokerPanel
{
	/// <summary>
	/// Index into the per-frame list of known ports; -1 means the port where you stand.
	/// </summary>
	private int _port = -1;
	/// <summary>
	/// Id of the most recent command or query sent from this panel; receipts and results with any
	/// other id are not shown.
	/// </summary>
	private Guid _lastCommand;
	/// <summary>
	/// Commodity id of the charted line; empty means no line has been picked.
	/// </summary>
	private string _chart = "";
	/// <summary>
	/// Loading trackers for the broker view and for the price history, each fed the id of its
	/// request.
	/// </summary>
	private readonly LoadingState _load = new();
	private readonly LoadingState _chartLoad = new();
	/// <summary>
	/// Scroll state of the two columns; both are reset when the filter text changes.
	/// </summary>
	private readonly ScrollList _leftList = new(), _rightList = new();
	private string _filter = "";

	/// <summary>Set when the player presses Schedule delivery on a stored line.</summary>
	public (uint System, uint Body, string Item, double Quantity)? ScheduleRequest { get; set; }

	/// <summary>The confirm that guards List, and the note it shows while armed.</summary>
	private string _listArmed = "", _listNote = "";

	/// <summary>
	/// Goes back to the current port and tracks the new query so a failure can offer a retry.
	/// </summary>
	public void Opened(GameClient online)
	{
		_port = -1;
		_load.Asked(online.QueryBroker());
	}

	/// <summary>The market list is sorted by name; cache it while the catalog is unchanged.</summary>
	private static (IReadOnlyList<MarketSpec> Source, MarketSpec[] Sorted)? _markets;
	/// <summary>
	/// Re-sorts only when `MarketBuilder.Cached` returns a different instance than the one cached,
	/// compared by reference, so the same catalog is sorted once.
	/// </summary>
	private static IReadOnlyList<MarketSpec> Markets
	{
		get
		{
			if (_markets is null || !ReferenceEquals(_markets.Value.Item1, MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default)))
				_markets = (MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default), SortMarkets());
			return _markets.Value.Item2;
		}
	}
	/// <summary>
	/// Orders markets by name with ordinal comparison, independent of culture.
	/// </summary>
	private static MarketSpec[] SortMarkets() => MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default).OrderBy(m => m.Name, StringComparer.Ordinal).ToArray();

	/// <summary>
	/// Draws one frame of the panel from top edge `y` inside `r`; every row height and offset is
	/// multiplied by the UI scale `s`.
	/// </summary>
	public void Draw(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float pad, float y)
	{
		var cat = EconomyCatalog.Default;
		float s = ui.Scale, rowH = 26 * s;
		var view = online.Broker;                          // here, until the server's listing comes
		// Empty when the view has not arrived or no market matches its system and body.
		string portName = Markets.FirstOrDefault(m => m.SystemId == view?.SystemId && m.BodyId == view.BodyId)?.Name ?? "";
		float right = r.X + r.W - pad;
		ui.Label(body, r.X + pad, y + (rowH - body.LineHeight) / 2, Hud.Fit(body, $"BROKER  ·  {portName.ToUpperInvariant()}{(view is not null && view.Remote ? "  (remote)" : "")}", r.W - 2 * pad - 240 * s), Theme.Accent);
		// Any known port, by name.
		var known = Markets.Where(m => online.Known.Contains(m.SystemId)).ToList();
		// Returns to the port where you stand by clearing the port index and querying with no
		// target.
		if (ui.Button("broker.here", new(right - 230 * s, y, 70 * s, rowH), Loc.T("Here"), small))
		{
			_port = -1;
			_lastCommand = online.QueryBroker();
		}
		if (ui.Button("broker.prev", new(right - 150 * s, y, 70 * s, rowH), Loc.T("< Port"), small, enabled: known.Count > 0))
		{
			// Steps back with wrap-around, and from "here" lands on the last port; with 5 known
			// ports, -1 or 0 becomes 4 and 3 becomes 2.
			_port = ((_port <= 0 ? known.Count : _port) - 1);
			_lastCommand = online.QueryBroker(known[_port].SystemId, known[_port].BodyId);
		}
		if (ui.Button("broker.next", new(right - 70 * s, y, 70 * s, rowH), Loc.T("Port >"), small, enabled: known.Count > 0))
		{
			// Steps forward with wrap-around; with 5 known ports, -1 becomes 0 and 4 becomes 0.
			// The button is disabled when no port is known, so the modulo never divides by zero.
			_port = (_port + 1) % known.Count;
			_lastCommand = online.QueryBroker(known[_port].SystemId, known[_port].BodyId);
		}
		y += rowH + 8 * s;

		// While the account is on hold, the line also shows the starter credits usable only with
		// NPCs; a null bank balance shows as 0.
		string money = online.OnHold ? $"Bank {online.Credits ?? 0:N0} Cr ({online.StarterHeld:N0} for NPCs only)    Carried {online.Carried:N0} Cr    New account: player trades near NPC prices" : $"Bank {online.Credits ?? 0:N0} Cr    Carried {online.Carried:N0} Cr";
		ui.Label(body, r.X + pad, y, money, Theme.Text);
		// The Deposit button sits just right of the measured money text and appears only while
		// credits are carried.
		if (online.Carried > 0 && ui.Button("broker.deposit", new(r.X + pad + body.Measure(money) + 12 * s, y - 2 * s, 90 * s, 24 * s), Loc.T("Deposit"), small))
			_lastCommand = online.DepositCarried();
		// Right-aligns the slot and storage counters by measuring the same string it draws.
		if (view is not null)
			ui.Label(small, right - small.Measure($"Orders {view.OrdersUsed}/{view.OrdersLimit}   Remote {view.RemoteUsed}/{view.RemoteLimit}   Storage {view.StorageTonnes:0}/{view.StorageCapacity:0} t"), y + 2 * s, $"Orders {view.OrdersUsed}/{view.OrdersLimit}   Remote {view.RemoteUsed}/{view.RemoteLimit}   Storage {view.StorageTonnes:0}/{view.StorageCapacity:0} t", Theme.TextDim);
		y += body.LineHeight + 10 * s;

		// Until the view arrives, only the loading line and status are drawn. A retry re-queries
		// the picked known port while the index is in range, else the current port.
		if (view is null)
		{
			if (_load.Draw(ui, body, small, r.X + pad, y, Loc.T("Loading the broker..."), Loc.T("Couldn't load the broker, try again."), Loc.T("Retry loading the broker"), "broker.retry", online.LastReceipt))
				_load.Asked(_port >= 0 && _port < known.Count ? online.QueryBroker(known[_port].SystemId, known[_port].BodyId) : online.QueryBroker());
			DrawStatus(ui, small, online, r, pad);
			return;
		}
		// Marks the load done so a later loss of the view shows loading again, not a stale error.
		_load.Loaded();

		// Splits the width into two equal columns. `listsY` ends the lists above the chart, which
		// is `leftH` tall, and above the status line.
		float half = (r.W - pad * 3) / 2, x1 = r.X + pad, x2 = x1 + half + pad, top = y;
		float leftH = 150 * s, listsY = r.Bottom - pad - small.LineHeight - leftH - 16 * s;
		// When the filter text changes, scrolling restarts at the top so a shorter list is not
		// left scrolled past its end.
		if (PanelChrome.Filter(ui, "broker.filter", new UiRect(x1, y, MathF.Min(360 * s, half), small.LineHeight + 8 * s), small, ref _filter, Loc.T("Filter lines...")))
		{
			_leftList.Reset();
			_rightList.Reset();
		}
		y += PanelChrome.FilterHeight(ui, small) + 6 * s;
		top = y;
		// All three lists are filtered on display names, not item ids.
		var storage = view.Storage.Where(st => PanelChrome.Matches(_filter, ItemName(st.Item))).ToArray();
		var listings = view.Listings.Where(l => PanelChrome.Matches(_filter, ItemName(l.Item))).ToArray();
		var orders = view.Orders.Where(o => PanelChrome.Matches(_filter, ItemName(o.Item))).ToArray();
		ui.Label(small, x1, y, Loc.T("YOUR STORAGE HERE"), Theme.Accent);
		y += small.LineHeight + 4 * s;
		// The hold section shows only at the port you are at, not at a remote one.
		int buy = view.Remote || online.Market is not { } mkt ? -1 : mkt.Hold.Count(h => PanelChrome.Matches(_filter, ItemName(h.Commodity)));
		var leftView = new UiRect(x1 - 4 * s, y, half + 8 * s, MathF.Max(rowH, listsY - y));
		// Content height keeps room for at least one row, for the empty message, plus the hold
		// header and rows when the hold is shown. With 3 stored and 2 hold lines at scale 1, that
		// is 78 + 6 + line height + 4 + 52.
		float leftContent = Math.Max(1, storage.Length) * rowH + (buy >= 0 ? 6 * s + small.LineHeight + 4 * s + buy * rowH : 0);
		// `Begin` returns the first row's y, already shifted by the scroll offset.
		y = _leftList.Begin(ui, leftView, leftContent);
		// Only rows that lie wholly inside the viewport, within half a pixel, are drawn. Hidden
		// rows still advance y so later rows keep their places.
		bool Show(float top) => top >= leftView.Y - 0.5f && top + rowH <= leftView.Bottom + 0.5f;
		foreach (var st in storage)
		{
			if (!Show(y)) { y += rowH; continue; }
			float sellX = x1 + half - 196 * s;
			// Split appears only for materials, and only with a live rank of at least 2 in
			// `commerce.ore_trading`.
			bool split = online.Skills.LiveRank("commerce.ore_trading") >= 2 && CommerceDesk.IsMaterial(st.Item);
			float schedW = Em.ButtonW(ui, small, Loc.T("Schedule delivery"), 120, 16);
			// The schedule button sits left of Sell, and left of Split when Split is shown.
			float schedX = sellX - (split ? 64 * s : 0) - 4 * s - schedW;
			ItemIcons.Label(ui, body, x1, y + 4 * s, st.Item, Hud.Fit(body, $"{ItemName(st.Item)}  {st.Quantity:0.#}", schedX - x1 - 6 * s - ItemIcons.Indent(ui, body)), Theme.Text);
			// Lines whose id starts with "lexicon:" get no Schedule delivery button.
			if (!st.Item.StartsWith("lexicon:", StringComparison.Ordinal)
				&& ui.Named(Loc.F("Schedule a delivery of {0}", ItemName(st.Item))).Button("broker.schedule." + st.Item, new(schedX, y, schedW, rowH - 2 * s), Loc.T("Schedule delivery"), small))
				ScheduleRequest = (view.SystemId, view.BodyId, st.Item, st.Quantity);
			// Sell offers the whole stored quantity.
			if (ui.Button("broker.sell." + st.Item, new(sellX, y, 60 * s, rowH - 2 * s), Loc.T("Sell"), small))
				_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Sell, SystemId = view.SystemId, BodyId = view.BodyId, Item = st.Item, Quantity = st.Quantity });
			// Split sells across the best bids; it needs the ore trading skill.
			if (split && ui.Button("broker.split." + st.Item, new(sellX - 64 * s, y, 60 * s, rowH - 2 * s), Loc.T("Split"), small))
				_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.SplitBids, SystemId = view.SystemId, BodyId = view.BodyId, Item = st.Item, Quantity = st.Quantity });
			// Suggested price is 10% above the larger of this port's bid (0 if there is none) and
			// the catalog price (10 if unknown), rounded up and at least 1. With no bid and a
			// catalog price of 25, that is 27.5, so 28 Cr.
			long suggested = (long)Math.Max(1, Math.Ceiling(Math.Max(view.Lines.FirstOrDefault(l => l.Commodity == st.Item)?.Bid ?? 0, cat.Find(st.Item)?.Price ?? 10) * 1.1));
			// Only one line can be armed at a time, because `_listArmed` holds a single item id.
			bool armed = _listArmed == st.Item;
			// When armed, the button widens to 128 to hold the confirm. It then spans the place of
			// the Chart button, which is why Chart is hidden while armed.
			switch (ui.ConfirmButton("broker.list." + st.Item, new(sellX + 64 * s, y, armed ? 128 * s : 60 * s, rowH - 2 * s), Loc.T("List"), armed, small))
			{
				case ConfirmPress.Arm:
					_listArmed = st.Item;
					// This note takes over the status line while the confirm is armed.
					_listNote = Loc.F("List all {0:0.#} {1} at {2:N0} Cr each for 7 days? Yes posts it, No keeps it.", st.Quantity, ItemName(st.Item), suggested);
					break;
				case ConfirmPress.Yes:
					// Posts the whole quantity at the suggested price for 7 days, then disarms.
					_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.List, SystemId = view.SystemId, BodyId = view.BodyId, Item = st.Item, Quantity = st.Quantity, Price = suggested, Days = 7 });
					_listArmed = ""; break;
				case ConfirmPress.No:
					_listArmed = ""; break;
			}
			// The Chart button gets an accent edge while its line is the one charted.
			if (!armed && ui.Button("broker.chart." + st.Item, new(sellX + 128 * s, y, 64 * s, rowH - 2 * s), Loc.T("Chart"), small, edge: _chart == st.Item ? Theme.Accent : null))
				Chart(online, view, st.Item);
			y += rowH;
		}
		// Tells an empty storage apart from one whose lines the filter hides.
		if (storage.Length == 0) { ui.Label(small, x1, y, view.Storage.Length == 0 ? Loc.T("Nothing stored here.") : Loc.T("Nothing matches."), Theme.TextDim); y += rowH; }
		// The hold, when at this port: store a line or chart it.
		var market = online.Market;
		// Uses the same condition as `buy` above, so the drawn rows match the content height
		// reserved for them.
		if (!view.Remote && market is not null)
		{
			y += 6 * s; ui.Label(small, x1, y, Loc.T("IN THE HOLD"), Theme.Accent); y += small.LineHeight + 4 * s;
			foreach (var h in market.Hold.Where(h => PanelChrome.Matches(_filter, ItemName(h.Commodity))))
			{
				if (!Show(y)) { y += rowH; continue; }
				ItemIcons.Label(ui, body, x1, y + 4 * s, h.Commodity, Hud.Fit(body, $"{ItemName(h.Commodity)}  {h.Tonnes:0.#} t", half - 140 * s - ItemIcons.Indent(ui, body)), Theme.Text);
				if (ui.Button("broker.store." + h.Commodity, new(x1 + half - 132 * s, y, 60 * s, rowH - 2 * s), Loc.T("Store"), small))
					_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Store, Item = h.Commodity, Quantity = h.Tonnes / CraftingCatalog.Default.UnitTonnes(h.Commodity) });
				if (ui.Button("broker.hchart." + h.Commodity, new(x1 + half - 68 * s, y, 64 * s, rowH - 2 * s), Loc.T("Chart"), small, edge: _chart == h.Commodity ? Theme.Accent : null))
					Chart(online, view, h.Commodity);
				y += rowH;
			}
		}
		_leftList.End(ui);

		// The right column starts level with the left column's first row.
		y = top; x1 = x2;
		ui.Label(small, x1, y, Loc.T("LISTINGS AND ORDERS HERE"), Theme.Accent);
		y += small.LineHeight + 4 * s;
		var rightView = new UiRect(x1 - 4 * s, y, half + 8 * s, MathF.Max(rowH, listsY - y));
		// One row per listing and per order, with at least one row for the empty message.
		y = _rightList.Begin(ui, rightView, Math.Max(1, listings.Length + orders.Length) * rowH);
		bool ShowR(float top) => top >= rightView.Y - 0.5f && top + rowH <= rightView.Bottom + 0.5f;
		foreach (var l in listings)
		{
			if (!ShowR(y)) { y += rowH; continue; }
			// An auction shows the larger of the top bid and the next bid, and the bid count; a
			// fixed listing shows its price.
			string head = l.Auction ? Loc.F("{0} {1:0.#}  bid {2:N0} ({3})", ItemName(l.Item), l.Quantity, Math.Max(l.TopBid, l.NextBid), l.Bids) : $"{ItemName(l.Item)} {l.Quantity:0.#} @ {l.Price:N0}";
			ItemIcons.Label(ui, body, x1, y + 4 * s, l.Item, Hud.Fit(body, head, half - 90 * s - ItemIcons.Indent(ui, body)), l.Yours ? Theme.Good : Theme.Text);
			float bx = x1 + half - 80 * s;
			// On your own listing you can only cancel, and only before any bid. On another
			// player's auction you bid the next amount, unless you already lead. Otherwise you buy
			// the whole quantity.
			if (l.Yours)
			{
				if (ui.Button("broker.cancel." + l.Id, new(bx, y, 76 * s, rowH - 2 * s), Loc.T("Cancel"), small, enabled: l.Bids == 0))
					_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Cancel, SystemId = view.SystemId, BodyId = view.BodyId, TargetId = l.Id });
			}
			else if (l.Auction)
			{
				if (ui.Button("broker.bid." + l.Id, new(bx, y, 76 * s, rowH - 2 * s), Loc.T("Bid"), small, enabled: !l.YouLead))
					_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Bid, SystemId = view.SystemId, BodyId = view.BodyId, TargetId = l.Id, Price = l.NextBid });
			}
			else if (ui.Button("broker.buy." + l.Id, new(bx, y, 76 * s, rowH - 2 * s), Loc.T("Buy"), small))
				_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Buy, SystemId = view.SystemId, BodyId = view.BodyId, TargetId = l.Id, Quantity = l.Quantity });
			y += rowH;
		}
		foreach (var o in orders)
		{
			if (!ShowR(y)) { y += rowH; continue; }
			// Your orders are drawn in the good colour, others' in the fuel colour; only your own
			// can be cancelled.
			ItemIcons.Label(ui, body, x1, y + 4 * s, o.Item, Hud.Fit(body, Loc.F("WANTED {0} {1:0.#} @ {2:N0}", ItemName(o.Item), o.Quantity, o.Price), half - 90 * s - ItemIcons.Indent(ui, body)), o.Yours ? Theme.Good : Theme.Fuel);
			if (o.Yours && ui.Button("broker.ocancel." + o.Id, new(x1 + half - 80 * s, y, 76 * s, rowH - 2 * s), Loc.T("Cancel"), small))
				_lastCommand = online.BrokerAction(new() { Kind = BrokerCommandCode.Cancel, SystemId = view.SystemId, BodyId = view.BodyId, TargetId = o.Id });
			y += rowH;
		}
		if (listings.Length + orders.Length == 0)
			ui.Label(small, x1, y, view.Listings.Length + view.Orders.Length == 0 ? Loc.T("No listings or orders here.") : Loc.T("Nothing matches."), Theme.TextDim);
		_rightList.End(ui);

		// The price history of the picked line: bid and ask points over volume bars.
		DrawChart(ui, small, online, view, new(r.X + pad, r.Bottom - pad - small.LineHeight - leftH - 8 * s, r.W - 2 * pad, leftH));
		// The status line is drawn last, under everything else.
		DrawStatus(ui, small, online, r, pad);
	}

	/// <summary>
	/// Picks the line and asks for its history at the viewed port. The same id feeds `_lastCommand`
	/// and the chart loader.
	/// </summary>
	private void Chart(GameClient online, BrokerView view, string item)
	{
		_chart = item;
		_lastCommand = online.QueryPrices(view.SystemId, view.BodyId, item);
		_chartLoad.Asked(_lastCommand);
	}

	private void DrawChart(UiContext ui, UiFont small, GameClient online, BrokerView view, UiRect c)
	{
		ui.Draw.Rect(c, Theme.Track);
		// Without a picked line, the plate shows only a hint.
		if (_chart.Length == 0) { ui.Label(small, c.X + 8 * ui.Scale, c.Y + 6 * ui.Scale, Loc.T("Chart: pick a line (needs Economics)."), Theme.TextDim); return; }
		var h = online.Prices;
		// History for a different commodity counts as not loaded yet, so an older reply never
		// draws under the new name.
		if (h is null || h.Commodity != _chart)
		{
			// Never leave a blank plate: busy draws, asked-and-empty says so and lets you retry.
			if (_chartLoad.Draw(ui, small, small, c.X + 8 * ui.Scale, c.Y + 6 * ui.Scale, Loc.T("Loading the price history..."), Loc.T("Couldn't load the price history, try again."), Loc.T("Retry loading the price history"), "broker.chart.retry", online.LastReceipt))
				Chart(online, view, _chart);
			return;
		}
		_chartLoad.Loaded();
		string name = EconomyCatalog.Default.Find(h.Commodity)?.Name ?? h.Commodity;
		ui.Label(small, c.X + 8 * ui.Scale, c.Y + 4 * ui.Scale, Loc.F("{0}: {1} days, {2} hours   (bid green, ask blue)", name, h.Days, h.Points.Length), Theme.Text);
		if (h.Points.Length == 0) return;
		// Bid and ask values of zero or less are left out of the scale, and those points are not
		// drawn.
		var all = h.Points.SelectMany(x => new[] { x.Bid, x.Ask }).Where(v => v > 0).ToArray();
		if (all.Length == 0) return;
		// Pads the price range by 5% each way; prices from 80 to 120 give an axis from 76 to 126.
		double lo = all.Min() * 0.95, hi = all.Max() * 1.05;
		var inner = new UiRect(c.X + 8 * ui.Scale, c.Y + 22 * ui.Scale, c.W - 16 * ui.Scale, c.H - 30 * ui.Scale);
		// The time span is at least one hour, so a single point or points within the same hour do
		// not divide by zero.
		long t0 = h.Points[0].HourUnix, span = Math.Max(3600, h.Points[^1].HourUnix - t0);
		// With no volume, `maxVol` is 0 and no bars are drawn. Otherwise the 1e-9 floor keeps an
		// all-zero volume from dividing by zero.
		double maxVol = h.HasVolume ? Math.Max(1e-9, h.Points.Max(x => x.Volume)) : 0;
		// Maps `lo` to the bottom edge and `hi` to the top edge.
		float Y(double v) => inner.Bottom - (float)((v - lo) / (hi - lo)) * inner.H;
		float hr = MathF.Max(2f, 3f * ui.Scale);
		foreach (var p in h.Points)
		{
			// Positions span `inner.W - hr`, so the last point's square stays inside. At 600 px
			// wide with 3 px squares, a point halfway through the span lands at 298.5.
			float x = inner.X + (float)((double)(p.HourUnix - t0) / span) * (inner.W - hr);
			if (maxVol > 0 && p.Volume > 0)
			{
				// Volume bars reach at most 30% of the plate height, so they stay under the price
				// points.
				float barH = (float)(p.Volume / maxVol) * inner.H * 0.30f;
				ui.Draw.Rect(new UiRect(x, inner.Bottom - barH, hr, barH), Theme.TextDim);
			}
			if (p.Bid > 0) ui.Draw.Rect(new UiRect(x, Y(p.Bid) - hr / 2, hr, hr), Theme.Good);
			if (p.Ask > 0) ui.Draw.Rect(new UiRect(x, Y(p.Ask) - hr / 2, hr, hr), Theme.Accent);
		}
		// The top and bottom axis values are right-aligned at the inner plate's corners.
		ui.Label(small, inner.Right - small.Measure($"{hi:N0}"), inner.Y, $"{hi:N0}", Theme.TextDim);
		ui.Label(small, inner.Right - small.Measure($"{lo:N0}"), inner.Bottom - small.LineHeight, $"{lo:N0}", Theme.TextDim);
	}

	/// <summary>
	/// Priority is the armed listing note first, then a rejection of the last command, then its
	/// result. Nothing is shown when none of these applies.
	/// </summary>
	private void DrawStatus(UiContext ui, UiFont small, GameClient online, UiRect r, float pad)
	{
		float y = r.Bottom - pad - small.LineHeight;
		if (_listArmed.Length > 0) { ui.Label(small, r.X + pad, y, _listNote, Theme.Warning); return; }
		var rec = online.LastReceipt;
		// Only a receipt whose id matches the last command sent from this panel counts, so replies
		// to other panels' commands are ignored.
		if (rec is not null && !rec.Accepted && rec.CommandId == _lastCommand)
			ui.Label(small, r.X + pad, y, Why(rec), Theme.Hostile);
		else if (online.LastBrokerResult is { } res && res.CommandId == _lastCommand)
			ui.Label(small, r.X + pad, y, Loc.F("{0}: {1}{2:N0} Cr (bank {3:N0} Cr).", KindWord(res.Kind), res.Credits >= 0 ? "+" : "", res.Credits, res.Balance), Theme.Good);
	}

	/// <summary>
	/// Delegates to `GameClient` so item names match across panels.
	/// </summary>
	internal static string ItemName(string id) => GameClient.ItemName(id);

	/// <summary>
	/// Kinds without their own word fall back to `ReasonText.Spelled` on the enum name.
	/// </summary>
	private static string KindWord(BrokerCommandCode kind) => kind switch
	{
		BrokerCommandCode.Sell => Loc.T("Sold"),
		BrokerCommandCode.SplitBids => Loc.T("Sold across the best orders"),
		BrokerCommandCode.Buy => Loc.T("Bought"),
		BrokerCommandCode.List => Loc.T("Listed"),
		BrokerCommandCode.Bid => Loc.T("Bid placed"),
		BrokerCommandCode.Cancel => Loc.T("Cancelled"),
		BrokerCommandCode.Store => Loc.T("Stored"),
		_ => ReasonText.Spelled(kind.ToString())
	};
	/// <summary>
	/// `SkillLocked` lists its parameters as skill ids turned into names, falling back to the raw
	/// id. Reasons not listed fall back to `ReasonText.Of`.
	/// </summary>
	private static string Why(CommandReceipt r) => r.Reason switch
	{
		ReasonCode.BrokerNotRemote => Loc.T("Remote trading needs a Broker Link fitted."),
		ReasonCode.BrokerPortUnreachable => Loc.T("That market is not on a route you know within your broker reach."),
		ReasonCode.BrokerSlots => Loc.T("You have as many listings and orders open as your Commerce skills allow."),
		ReasonCode.BrokerListingGone => Loc.T("That listing is no longer open."),
		ReasonCode.ExploitCooldown => Loc.T("Bought here: it cannot be sold back here for 6 hours."),
		ReasonCode.RestrictedGoods => Loc.T("Restricted goods cannot be traded in the Sol core."),
		ReasonCode.StorageFull => Loc.T("Your storage here is full."),
		ReasonCode.SkillLocked => Loc.F("That needs a skill: {0}.", string.Join(", ", r.ReasonParams.Select(id => Loc.Name(SkillCatalog.Default.Find(id)?.Name ?? id)))),
		ReasonCode.QuoteMismatch => Loc.T("Not enough credits in the bank."),
		ReasonCode.QuantityExceedsStock => Loc.T("Not enough of that here."),
		ReasonCode.NotDocked => Loc.T("Dock to do that here."),
		ReasonCode.UnknownMarket => Loc.T("There is no market there."),
		ReasonCode.BrokerBidLow => Loc.T("Someone bid higher; try again."),
		ReasonCode.BrokerCaughtUp => Loc.T("That auction has ended."),
		ReasonCode.RateLimited => Loc.T("The last action is still being recorded."),
		ReasonCode.NewcomerMailRestricted => Loc.F("New pilots mail only friends, party and alliance for their first hours: {0} min of play left.", r.ReasonParams.Length > 0 ? r.ReasonParams[0] : "?"),
		ReasonCode.NewcomerHold or ReasonCode.NewcomerByoc => HoldText(r),
		_ => ReasonText.Of(r)
	};

	/// <summary>
	/// For `NewcomerByoc`, the first parameter is the starter credit amount. Otherwise it is the
	/// minutes of play left, and a missing value or "0" gives the text without a minute count.
	/// </summary>
	internal static string HoldText(CommandReceipt r)
	{
		if (r.Reason == ReasonCode.NewcomerByoc)
			return Loc.F("Your starting credits ({0} cr) are for NPC markets and services while your account is new; they cannot go to other players yet.", r.ReasonParams.Length > 0 ? r.ReasonParams[0] : "?");
		// A missing first parameter counts as "0".
		string min = r.ReasonParams is [var m, ..] ? m : "0";
		return min == "0" ? Loc.T("New accounts cannot send parcels or COD to strangers, trade far from NPC prices, pay into an alliance fund or sell titles until the newcomer chain is finished or skipped.")
			: Loc.F("New accounts cannot send parcels or COD to strangers, trade far from NPC prices, pay into an alliance fund or sell titles yet: {0} min of play left, and the newcomer chain to finish or skip.", min);
	}
}
