/*
 * Runs the full-screen market window, with its tabs for buying and selling, modules, broker, trade
 * desk, auctions and price alerts. Each frame, Draw asks Tabs which tabs the login and dock state
 * allow, falls back to the first allowed tab if the shown one is gone, draws the chrome and tab
 * strip, and then hands the body to a sub-panel or to one of its own Draw methods. Select runs on
 * each tab change and sends that tab's server queries, so a tab's data is asked for once on entry,
 * not every frame. Commands go through Send, which records their id so the footer reports a
 * refusal only for this panel's latest command. The shell picks up one-shot requests from the
 * sub-panels through the Take methods, each of which reads its value and then clears it.
 */
using So.Contracts;
using So.ClientCore;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>The exchange window: buy and sell, modules, broker, trade
/// desk, auctions and price alerts, each on its own tab. Escape or
/// &times; closes; Back first closes an open module card.</summary>
internal sealed class MarketPanel : IFullPanel {
        /// <summary>
        /// The declaration order matters: Trade is the default value, so a fresh one-element array
        /// built in Tabs already holds Trade.
        /// </summary>
        public enum Tab { Trade, Modules, Broker, Desk, Auctions, Alerts }

        private readonly TradePanel _trade = new();
        private readonly BrokerPanel _broker = new();
        private readonly OutfitterTab _modules = new();
                /// <summary>
                /// Copied into the trade sub-panel on every frame that draws the Trade tab, so a
                /// change here takes effect on the next frame.
                /// </summary>
                public StationPrefs? Prefs { get; set; }
        internal void PickCommodityForSheet(string commodity) =>
            _trade.PickForSheet(commodity);
        public bool Open { get; private set; }
        public Tab Showing { get; private set; }
        /// <summary>
        /// Id of the last command sent through Send. DrawStatus compares it with the receipt's
        /// CommandId, so refusals for commands sent elsewhere do not show in this footer.
        /// </summary>
        private Guid _lastCommand;
        /// <summary>
        /// Seconds since an arbitrary start, taken from TickCount64, at the last auction query.
        /// DrawAuctions asks again once more than 2 seconds have passed since this time.
        /// </summary>
        private double _auctionsAsked;
        /// <summary>
        /// Index into ProxySteps, advanced by the proxy button and wrapped back to zero at the end
        /// of the array.
        /// </summary>
        private int _proxy;
        /// <summary>
        /// Index into SealedSteps. It is shared by every sealed lot, so stepping it on one lot
        /// changes the sealed amount shown on all of them.
        /// </summary>
        private int _sealed;
        /// <summary>
        /// Click counter for the route-risk destination. It is only ever used modulo the number of
        /// known systems, so it is never reset.
        /// </summary>
        private int _riskTo;
        /// <summary>
        /// Tracks the Alerts tab's pending query, so the tab can show a loading line or a retry
        /// button.
        /// </summary>
        private readonly LoadingState _alertsLoad = new();

        /// <summary>
        /// Without a client, Select only resets the trade sub-panel and sends no query.
        /// </summary>
        public void Show() { Open = true; Select(Tab.Trade, null); }
        public void Show(GameClient? online, Tab tab = Tab.Trade) {
            Open = true; Select(tab, online);
        }
        /// <summary>
        /// Opens on the Broker tab when closed. When the window is open on any tab, the same call
        /// closes it.
        /// </summary>
        public void ToggleBroker(GameClient? online) {
            if (Open) { Close(); return; }
            Show(online, Tab.Broker);
        }
        public void Close() => Open = false;
        /// <summary>The module the outfitter tab's hangar link asks for,
        /// cleared once read. Null when none was asked for.</summary>
        public string? TakeHangarModule() {
            // Read-and-clear, so the shell acts on a hangar-link request only once.
            string? module = _modules.HangarModule;
            _modules.HangarModule = null;
            return module;
        }
        /// <summary>
        /// Like the other Take methods, this hands the broker's pending schedule request to the
        /// caller once and clears it, so it is not acted on twice.
        /// </summary>
        public (uint hauler, uint cargo, string commodity, double size)?
            TakeScheduleRequest() {
            (uint hauler, uint cargo, string commodity, double size)? r =
                _broker.ScheduleRequest;
            _broker.ScheduleRequest = null;
            return r;
        }
        /// <summary>
        /// Returns true once per request; the flag is cleared as it is read.
        /// </summary>
        public bool TakeHangarRequest() {
            bool r = _modules.HangarRequested;
            _modules.HangarRequested = false;
            return r;
        }
        void IFullPanel.Close(UiContext ui) => Close();
        /// <summary>
        /// Same order as the Back button in Draw: an open module card closes first, and only a
        /// second Back closes the window.
        /// </summary>
        void IFullPanel.Back(UiContext ui) {
            if (Showing == Tab.Modules && _modules.Card.Open) {
                _modules.Card.Close();
                return;
            }
            Close();
        }
        internal void OpenModuleInfoForSheet(string module) =>
            _modules.Card.Show(module, null);

        /// <summary>Shell hook on leaving dock: the Broker and Alerts
        /// stay open across it; the station tabs close with their
        /// station's services.</summary>
        public void Undocked() {
            // Broker and Alerts are also the only tabs Tabs offers away from dock, so leaving dock
            // on either of them keeps the window usable.
            if (Showing is not (Tab.Broker or Tab.Alerts)) Close();
        }

        // Docked, the station tabs lead and the trade desk shows only
        // with one of its skills; away from dock only the Broker and
        // Alerts remain.
        internal static bool DeskSkilled(GameClient online) =>
            online.Skills.LiveRank("commerce.trade_routes") > 0
            || online.Skills.LiveRank("commerce.route_risk") > 0
            || online.Skills.LiveRank("commerce.market_intelligence") > 0;
        /// <summary>
        /// The returned order sets the tab strip order, and its first entry is the fallback tab
        /// Draw selects when the current one is not allowed.
        /// </summary>
        internal static Tab[] Tabs(GameClient? online, bool docked) {
            // Offline this yields a single Trade tab, and Draw hides the tab strip because it only
            // draws one for more than one tab.
            if (online == null) return new Tab[1];
            if (docked && !DeskSkilled(online)) {
                return [Tab.Trade, Tab.Modules, Tab.Broker, Tab.Auctions, Tab.Alerts];
            }
            return docked
                ? [Tab.Trade, Tab.Modules, Tab.Broker, Tab.Desk, Tab.Auctions, Tab.Alerts]
                : [Tab.Broker, Tab.Alerts];
        }
        /// <summary>
        /// The default arm covers Alerts, the only value without its own arm.
        /// </summary>
        private static string TabName(Tab tab) => tab switch {
            Tab.Trade => Loc.T("Buy and sell"), Tab.Modules => Loc.T("Modules"),
            Tab.Broker => Loc.T("Broker"), Tab.Desk => Loc.T("Trade desk"),
            Tab.Auctions => Loc.T("Auctions"), _ => Loc.T("Alerts"),
        };

        /// <summary>
        /// Showing changes and the trade sheet resets even offline, but queries only go out with a
        /// client. Draw calls this only when the tab actually changes, so clicking the current tab
        /// resends nothing.
        /// </summary>
        private void Select(Tab tab, GameClient? online) {
            Showing = tab;
            if (tab == Tab.Trade) _trade.Reset();
            if (online == null) return;
            switch (tab) {
                case Tab.Trade:
                    // The market query is registered with the trade sub-panel so it can track the
                    // load. Price alerts are asked for as well, with no tracking here.
                    _trade.Asked(online.QueryMarket());
                    online.QueryPriceAlerts();
                    break;
                case Tab.Modules:
                    _modules.Opened(online);
                    break;
                case Tab.Broker:
                    _broker.Opened(online);
                    break;
                case Tab.Auctions:
                    online.QueryAuctions();
                    // Stamped here so DrawAuctions, which refreshes after 2 seconds, does not send
                    // a second query on the very next frame.
                    _auctionsAsked = Environment.TickCount64 / 1000d;
                    break;
                case Tab.Alerts:
                    _alertsLoad.Asked(online.QueryPriceAlerts());
                    break;
            }
        }

        /// <summary>
        /// Returns a trade request only from the Trade tab, and null when the window is closed or
        /// another tab is shown.
        /// </summary>
        public TradeRequest? Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
                                  TradeScreen trade, string station, GameClient? online,
                                  bool docked) {
            if (!Open) return null;
            Tab[] tabs = Tabs(online, docked);
            // Covers a tab that is no longer allowed, for example Trade after undocking while the
            // window stayed open, or Desk after losing the desk skills.
            if (!tabs.Contains(Showing)) Select(tabs[0], online);
            float s = ui.Scale;
            float pad = 18f * s;
            var panel = HudChrome.FullPanel(
                ui, 980f * s,
                MathF.Min(680f * s, ui.Height - 96f * s));
            using var window = PanelChrome.Window(ui, "market", ref panel, title, pad);
            // The station name is shown only when docked with a non-empty name, for example
            // "{STATION}  ·  MARKET".
            string surface = docked && station.Length > 0
                ? Loc.F("{0}  ·  MARKET", station.ToUpperInvariant()) : Loc.T("MARKET");
            PanelHead head = StationChrome.BackBar(ui, panel, title, body, small,
                 [surface], "market", pad, key: online is null ? null : GameAction.Broker);
            // The bar's Back button follows the same rule as IFullPanel.Back: close an open module
            // card before the window.
            if (head.Back && Showing == Tab.Modules && _modules.Card.Open) {
                _modules.Card.Close();
            } else if (head.Closed || head.Back) Open = false;
            float y = head.Below + 6f * s;
            if (tabs.Length > 1) {
                float tabX = panel.X + pad;
                float tabH = Em.Row(ui, small, 28f);
                foreach (Tab tab in tabs) {
                    string name = TabName(tab);
                    float tabW = small.Measure(name) + 28f * s;
                    // Each tab button's id is built from its lowercased enum name, which keeps ids
                    // stable across languages. The tab != Showing check stops a click on the
                    // active tab from re-running Select and its queries.
                    if (ui.Button($"market.tab.{tab.ToString().ToLowerInvariant()}",
                            new UiRect(tabX, y, tabW, tabH), name, small, 4f * s, true,
                            tab == Showing ? Theme.Accent : null) && tab != Showing) {
                        Select(tab, online);
                    }
                    tabX += tabW + 6f * s;
                }
                y += tabH;
                ui.Draw.Rect(new UiRect(panel.X + pad, y + 4f * s, panel.W - 2 * pad,
                    MathF.Max(1f, s)), Theme.Track);
                y += 14f * s;
            }
            // Reserves the bottom text line for status messages. The Desk, Auctions and Alerts
            // drawing stops rows above it.
            float footer = panel.Bottom - pad - small.LineHeight;
            TradeRequest?  result = null;
            switch (Showing) {
                case Tab.Trade:
                    // Without a client or a market view at this station there is nothing to
                    // compare against, so cross-market lookups are switched off with a null
                    // Elsewhere and zero Reach.
                    if (online is null || trade.View is not { } here) {
                        _trade.Prefs = Prefs;
                        _trade.Elsewhere = null;
                        _trade.Reach = 0;
                    } else {
                        _trade.Prefs = Prefs;
                        _trade.Reach = KnownElsewhere.CommodityReach(
                            online.Skills);
                        // The lambda captures the client and the current market, and the trade
                        // sub-panel calls it with each item and side. It reads the cached launch
                        // market build each call, limited by the skill-based Reach.
                        _trade.Elsewhere = (item, sell) => KnownElsewhere.Commodity(
                            online.Galaxy, MarketBuilder.Cached(Galaxy.Launch,
                                EconomyCatalog.Default),
                            online.Known, here.SystemId, here.BodyId, item, sell,
                            _trade.Reach);
                    }
                    result = _trade.Draw(ui, body, small, trade, panel, pad, y);
                    if (online != null) {
                        // These flags are set by the sub-panel's Draw just above, so they are
                        // handled in the same frame as the click.
                        if (_trade.ReloadRequested)
                            _trade.Asked(online.QueryMarket());
                        if (_trade.WatchPressed is { } watch)
                            Watch(online, watch);
                        // Sell-all is sent only when the trade screen lists at least one item, so
                        // an empty list sends no command.
                        if (_trade.SellAllPressed && trade.SellAll is { Count: > 0 } all)
                            online.SellAll(all);
                    }
                    break;
                case Tab.Modules:
                    if (online != null) _modules.Draw(ui, body, small, online, panel, pad, y);
                    break;
                case Tab.Broker:
                    if (online != null) _broker.Draw(ui, body, small, online, panel, pad, y);
                    break;
                case Tab.Desk:
                    if (online != null) {
                        DrawDesk(ui, small, online, panel, pad, y, footer);
                        DrawStatus(ui, small, online, panel, pad, footer);
                    }
                    break;
                case Tab.Auctions:
                    if (online != null) {
                        DrawAuctions(ui, body, small, online, panel, pad, y, footer);
                        DrawStatus(ui, small, online, panel, pad, footer);
                    }
                    break;
                default:
                    if (online != null) {
                        DrawAlerts(ui, body, small, online, panel, pad, y, footer);
                        // The Alerts tab has no footer of its own. It shows the trade screen's
                        // status line, where watch results from Watch would appear.
                        if (trade.Status.Length > 0)
                            ui.Label(small, panel.X + pad, footer, trade.Status, trade.StatusColour);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// A non-empty Remove id means removal, and the other fields are then ignored. Otherwise a
        /// new alert is set at the market the client is currently viewing; with no market nothing
        /// is sent.
        /// </summary>
        private static void Watch(GameClient online, WatchRequest watch) {
            if (watch.Remove != Guid.Empty) online.RemovePriceAlert(watch.Remove);
            else if (online.Market is { } here)
                online.SetPriceAlert(here.SystemId, here.BodyId, watch.Commodity,
                    watch.Above, watch.Price);
        }
        /// <summary>
        /// Returns the id unchanged, so calls can be wrapped in it inline while the id is still
        /// recorded.
        /// </summary>
        private Guid Send(Guid id) => _lastCommand = id;
        /// <summary>
        /// Priority: a refusal of this panel's last command comes first, then on Auctions the
        /// newest auction notice, and otherwise nothing is drawn.
        /// </summary>
        private void DrawStatus(UiContext ui, UiFont small, GameClient online,
            UiRect r, float pad, float footer) {
            string text; uint colour;
            if (online.LastReceipt is { Accepted: false } receipt
                && receipt.CommandId == _lastCommand) {
                text = Showing == Tab.Auctions
                    ? AuctionRefusal(receipt) : LogisticsPanel.Refusal(receipt);
                colour = Theme.Hostile;
            } else if (Showing == Tab.Auctions && online.AuctionNotices.Count > 0) {
                text = online.AuctionNoticeText(
                    online.AuctionNotices[^1]);
                colour = Theme.Good;
            } else {
                text = ""; colour = Theme.TextDim;
            }
            if (text.Length > 0)
                ui.Label(small, r.X + pad, footer, text, colour);
        }
        // What a refused auction bid means: a range refusal asks the
        // player to dock at the lot's station, a skill refusal names
        // Auction Bidding, and every other reason falls to the generic
        // line.
        internal static string AuctionRefusal(CommandReceipt r) => r.Reason switch {
            ReasonCode.OutOfRange when r.ReasonParams is { Length: > 0 } =>
                Loc.T("Bid while docked at that lot's station. Auction Bidding 3 lets you bid from stations you have visited."),
            ReasonCode.SkillLocked when r.ReasonParams is ["commerce.auctions", ..] =>
                Loc.T("Proxy bids and watch filters need Auction Bidding; a plain bid needs no skill."),
            _ => LogisticsPanel.Refusal(r),
        };
        /// <summary>
        /// Proxy ceiling multipliers on the next bid. The zero entry means proxy bidding is off.
        /// </summary>
        static readonly double[] ProxySteps = [0d, 1.5, 2d, 3d];
        /// <summary>
        /// Multipliers on the next bid for a sealed envelope, cycled by the step button on each
        /// sealed lot.
        /// </summary>
        static readonly double[] SealedSteps = [1d, 1.25, 1.5, 2d, 3d, 5d];
        private void DrawAuctions(UiContext ui, UiFont body, UiFont small,
            GameClient online, UiRect r, float pad, float y, float footer) {
            float s = ui.Scale;
            double now = Environment.TickCount64 / 1000d;
            // Polls the auction board every 2 seconds while this tab is drawn, so countdowns and
            // top bids stay current.
            if (now - _auctionsAsked > 2) { online.QueryAuctions(); _auctionsAsked = now; }
            int auctionRank = online.Skills.LiveRank("commerce.auctions");
            // The two knobs: proxy re-bidding headroom and the watch list.
            if (auctionRank >= 1) {
                // The proxy toggle needs Auction Bidding rank 1. The watch list needs rank 2 and a
                // loaded board.
                if (ui.Button("auc.proxy", new UiRect(r.X + pad, y, 170f * s, 26f * s),
                        ProxySteps[_proxy] == 0 ? Loc.T("Proxy: off")
                            : Loc.F("Proxy: up to ×{0:0.#}", ProxySteps[_proxy]), small))
                    _proxy = (_proxy + 1) % ProxySteps.Length;
                if (auctionRank >= 2 && online.Auctions is { } board) {
                    string watch = board.Watch.Length == 0
                        ? Loc.T("Watching: nothing")
                        : Loc.F("Watching: {0}", string.Join(", ", board.Watch));
                    ui.Label(small, r.X + pad + 180f * s, y + 5f * s,
                        Hud.Fit(small, watch, r.W - 340f * s), Theme.TextDim);
                    if (board.Watch.Length > 0 && ui.Button("auc.watch.clear",
                            new UiRect(r.Right - pad - 80f * s, y, 80f * s, 26f * s), Loc.T("Clear"), small))
                        Send(online.SetAuctionWatch([]));
                }
                y += 34f * s;
            }
            // Null means no board has arrived yet, as opposed to an empty board, which is handled
            // below.
            if (online.Auctions is not { } table) {
                ui.Label(body, r.X + pad, y, Loc.T("Asking the port..."), Theme.TextDim);
                return;
            }
            if (table.Lots.Length == 0) {
                ui.Label(body, r.X + pad, y,
                    Loc.T("No recovery lots are up. Wreck systems nobody collects come here."), Theme.TextDim);
                return;
            }
            float rowH = body.LineHeight + small.LineHeight + 16f * s;
            foreach (AuctionLotInfo lot in table.Lots) {
                // Lots that would cross the footer are left out, not scrolled. The row height
                // allows for a title line, a contents line and spacing.
                if (y + rowH > footer - 8f * s) break;
                // Uses the server's clock from the same table, not the local one, and clamps at
                // zero. For example, EndsUnixMs 90,000 past NowUnixMs gives "1 min 30 s".
                var left = TimeSpan.FromMilliseconds(
                    Math.Max(0, lot.EndsUnixMs - table.NowUnixMs));
                string where = online.SystemName(lot.SystemId);
                ui.Label(body, r.X + pad, y, Hud.Fit(body, lot.Title, r.W * 0.45f), Theme.Text);
                // Sealed lots never show a top bid: you see your own envelope if you have one,
                // otherwise only the envelope count.
                string bid = lot.Sealed
                    ? lot.YourBid > 0
                        ? Loc.F("sealed: your envelope {0:N0} Cr", lot.YourBid)
                        : Loc.F("sealed: {0} envelopes", lot.Bids)
                    : lot.Bids == 0 ? Loc.T("no bids")
                    : Loc.F("top {0:N0} Cr", lot.TopBid) + (lot.YouLead ? Loc.T(" (yours)") : "");
                ui.Label(small, r.X + pad + r.W * 0.47f, y + 2f * s,
                    $"{bid}  ·  {(left.TotalHours >= 1 ? Loc.F("{0} h {1} min", (int)left.TotalHours, left.Minutes) : Loc.F("{0} min {1} s", left.Minutes, left.Seconds))}  ·  {where}",
                    lot.YouLead ? Theme.Good : left.TotalMinutes < 1 ? Theme.Warning : Theme.TextDim);
                string contents = string.Join(", ", lot.Items.Select(i =>
                    i.Quantity == 1 ? i.Name : $"{i.Quantity:0.#} × {i.Name}"));
                ui.Label(small, r.X + pad, y + body.LineHeight + 4f * s,
                    Hud.Fit(small, contents, r.W - pad * 2 - 170f * s), Theme.TextDim);
                if (lot.Sealed) {
                    // Rounded up to whole tens of credits.
                    long seal = (long)Math.Ceiling(
                        lot.NextBid * SealedSteps[_sealed] / 10) * 10;
                    // Once you have an envelope on a lot (YourBid above zero), both the step and
                    // seal buttons are hidden for it.
                    if (lot.YourBid == 0 && ui.Button($"auc.step.{lot.LotId}",
                            new UiRect(r.Right - pad - 240f * s, y + 4f * s, 84f * s, 28f * s),
                            Loc.F("×{0:0.##}", SealedSteps[_sealed]), small))
                        _sealed = (_sealed + 1) % SealedSteps.Length;
                    if (lot.YourBid == 0 && ui.Button($"auc.bid.{lot.LotId}",
                            new UiRect(r.Right - pad - 150f * s, y + 4f * s, 150f * s, 28f * s),
                            Loc.F("Seal {0:N0}", seal), small,
                            enabled: online.Credits.GetValueOrDefault() >= seal, edge: Theme.Accent))
                        Send(online.Bid(lot.LotId, seal));
                    y += rowH;
                    continue;
                }
                // Disabled while you lead, so you cannot outbid yourself, or when credits are
                // below the next bid.
                if (ui.Button($"auc.bid.{lot.LotId}",
                        new UiRect(r.Right - pad - 150f * s, y + 4f * s, 150f * s, 28f * s),
                        Loc.F("E Bid {0:N0}", lot.NextBid), small,
                        enabled: !lot.YouLead && online.Credits.GetValueOrDefault() >= lot.NextBid, edge: Theme.Accent))
                    Send(ProxySteps[_proxy] > 0 && auctionRank >= 1
                        ? online.Bid(lot.LotId, lot.NextBid,
                            (long)Math.Ceiling(lot.NextBid * ProxySteps[_proxy]))
                        : online.Bid(lot.LotId, lot.NextBid));
                // The watch list holds at most 10 names and skips names already on it. Only the
                // lot's first item is offered, and its name is cut to 32 characters.
                if (auctionRank >= 2 && lot.Items.Length > 0 && table.Watch.Length < 10
                    && !table.Watch.Contains(lot.Items[0].Name) && ui.Button($"auc.watch.{lot.LotId}",
                        new UiRect(r.Right - pad - 240f * s, y + 4f * s, 84f * s, 28f * s), Loc.T("Watch"), small))
                    Send(online.SetAuctionWatch([.. table.Watch, lot.Items[0].Name.Length > 32
                        ? lot.Items[0].Name[..32] : lot.Items[0].Name]));
                y += rowH;
            }
        }

        /// <summary>
        /// A zero timestamp means the price is live. A timestamp in the future is clamped to an age
        /// of zero.
        /// </summary>
        internal static string SeenText(long seenUnix) => seenUnix > 0
            ? Loc.F("seen {0}", GameClient.Ago(TimeSpan.FromSeconds(Math.Max(0,
                  DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seenUnix))))
            : Loc.T("live");
        private void DrawDesk(UiContext ui, UiFont small, GameClient online,
            UiRect r, float pad, float y, float footer) {
            float s = ui.Scale;
            float x = r.X + pad; float width = r.W - pad * 2;
            // Each line advances the shared y. Lines that would cross the footer are skipped, but
            // the loops below still run through their items.
            void Line(string text, uint colour) {
                if (y + small.LineHeight > footer - 6f * s) return;
                ui.Label(small, x, y, Hud.Fit(small, text, width), colour);
                y += small.LineHeight + 4f * s;
            }
            // Each section shows only with its own skill rank. Its button sends a query, and
            // results are read from the client's TradeDesk cache by kind, so earlier results stay
            // shown until new ones arrive.
            if (online.Skills.LiveRank("commerce.trade_routes") > 0) {
                if (ui.Button("desk.routes", new UiRect(x, y, 160f * s, 24f * s),
                    Loc.T("Best trade legs"), small))
                    Send(online.QueryTradeDesk(TradeDeskKind.Routes, 0, 0, "", 0));
                y += 30f * s;
                if (online.TradeDesk.TryGetValue(TradeDeskKind.Routes, out var view)) {
                    if (view.Legs.Length == 0) Line(Loc.T("No profitable leg among the markets you have visited."), Theme.TextDim);
                    foreach (var leg in view.Legs)
                        Line(Loc.F("{0}: {1} → {2}  ·  buy {3:N0} ({7}), sell {4:N0} ({8})  ·  {5:N0} Cr/t  ·  {6} jumps",
                            GameClient.ItemName(leg.Item), online.SystemName(leg.FromSystem), online.SystemName(leg.ToSystem),
                            leg.Buy, leg.Sell, leg.ProfitPerTonne, leg.Jumps, SeenText(leg.BuySeenUnix), SeenText(leg.SellSeenUnix)),
                            leg.BuySeenUnix == 0 && leg.SellSeenUnix == 0 ? Theme.Text : Theme.TextDim);
                }
                y += 8f * s;
            }
            if (online.Skills.LiveRank("commerce.route_risk") > 0) {
                // Sorting gives a stable cycling order for the destination button. The modulo
                // keeps _riskTo in range even after the known set shrinks.
                var destinations = online.Known.OrderBy(x => x).ToArray();
                if (destinations.Length > 0) {
                    var target = destinations[_riskTo % destinations.Length];
                    if (ui.Button("desk.risk.to", new UiRect(x, y, 200f * s, 24f * s),
                        Loc.F("Route to {0}", online.SystemName(target)), small)) _riskTo++;
                    if (ui.Button("desk.risk", new UiRect(x + 208f * s, y, 120f * s, 24f * s),
                        Loc.T("Check route"), small))
                        Send(online.QueryTradeDesk(TradeDeskKind.RouteRisk, target, 0, "", 0));
                    y += 30f * s;
                }
                if (online.TradeDesk.TryGetValue(TradeDeskKind.RouteRisk, out var view)) {
                    // Only hops with raids in the last hour or a picket are listed, so a quiet
                    // route prints no hop lines.
                    foreach (var hop in view.Route.Where(x => x.RaidsLastHour > 0 || x.Picket))
                        Line(Loc.F("{0}: {1} raids in the last hour{2}{3}", online.SystemName(hop.SystemId), hop.RaidsLastHour,
                            hop.Picket ? Loc.T(", pirate picket") : "", hop.ProtectionQuote > 0 ? Loc.F(", protection {0:N0} Cr", hop.ProtectionQuote) : ""),
                            Theme.Fuel);
                    // The all-clear needs a non-empty route, so an empty result prints nothing at
                    // all.
                    if (view.Route.Length > 0 && view.Route.All(x => x.RaidsLastHour == 0 && !x.Picket))
                        Line(Loc.T("No raids or pickets reported on the route."), Theme.Good);
                    // The safest route is shown only when it costs extra jumps. A zero means the
                    // checked route is already the safe one.
                    if (view.SafeRoute.Length > 0 && view.SafeExtraJumps > 0)
                        Line(Loc.F("Safest: {0} (+{1} jumps, +{2:0.#} fuel)", string.Join(" → ", view.SafeRoute.Select(online.SystemName)),
                            view.SafeExtraJumps, view.SafeExtraFuel), Theme.Text);
                }
                y += 8f * s;
            }
            if (online.Skills.LiveRank("commerce.market_intelligence") > 0) {
                if (ui.Button("desk.intel", new UiRect(x, y, 160f * s, 24f * s),
                    Loc.T("Market intelligence"), small))
                    Send(online.QueryTradeDesk(TradeDeskKind.Intel, 0, 0, "", 0));
                y += 30f * s;
                if (online.TradeDesk.TryGetValue(TradeDeskKind.Intel, out var view)) {
                    // Grouping by item and direction merges repeated headlines into one line. At
                    // most 6 groups are shown, then 4 war fronts and 8 trends.
                    foreach (var h in view.Headlines.GroupBy(h => (h.Item, h.Direction)).Take(6))
                        Line(Loc.F("{0} {1} (in the news)", GameClient.ItemName(h.Key.Item),
                            h.Key.Direction > 0 ? Loc.T("up") : Loc.T("down")), h.Key.Direction > 0 ? Theme.Good : Theme.Hostile);
                    foreach (var f in view.Fronts.Take(4))
                        Line(Loc.F("War front {0}: war goods ×{1:0.00}", online.SystemName(f.SystemId), f.Demand), Theme.Fuel);
                    foreach (var t in view.Trends.Take(8))
                        Line(Loc.F("{0} at {1}: {2} in 24 h ({3})", GameClient.ItemName(t.Item),
                            online.SystemName(t.SystemId), t.Direction > 0 ? Loc.T("up") : Loc.T("down"), SeenText(t.SeenUnix)),
                            t.Direction > 0 ? Theme.Good : Theme.Hostile);
                }
            }
        }

        private void DrawAlerts(UiContext ui, UiFont body, UiFont small,
                                GameClient online, UiRect r, float pad, float y, float footer) {
            float s = ui.Scale;
            // Null means the alerts have not arrived yet. The load tracker then draws either a
            // loading line or, after a failed receipt, a retry button.
            PriceAlertView? view = online.PriceAlerts;
            if (view == null) {
                if (_alertsLoad.Draw(ui, body, small, r.X + pad, y,
                    Loc.T("Loading your price alerts..."),
                    Loc.T("Couldn't load your price alerts, try again."),
                    Loc.T("Retry loading the price alerts"),
                    "market.alerts.retry", online.LastReceipt))
                    _alertsLoad.Asked(online.QueryPriceAlerts());
                return;
            }
            // Clears the tracker's pending state once a view exists.
            _alertsLoad.Loaded();
            // A zero alert allowance is read as the skill being absent.
            if (view.Max == 0) {
                ui.Label(body, r.X + pad, y,
                    Loc.T("Price alerts need the Market Watch skill."), Theme.TextDim);
                return;
            }
            string count = Loc.F("{0} of {1} alerts", view.Alerts.Length, view.Max);
            // The count turns to the warning colour once the alert cap is reached.
            ui.Label(small, r.X + pad, y, count, view.Alerts.Length >= view.Max
                ? Theme.Warning : Theme.TextDim);
            if (view.Undercut) {
                ui.Label(small, r.X + pad + small.Measure(count) + 24f * s, y,
                    Loc.T("You are told when your listings are undercut."), Theme.TextDim);
            }
            y += small.LineHeight + 10f * s;
            if (view.Alerts.Length == 0) {
                ui.Label(body, r.X + pad, y,
                    Loc.T("No alerts yet. Set one with Alert on a Buy and sell line."), Theme.TextDim);
                return;
            }
            float rowH = 30f * s;
            float station = r.X + pad + 200f * s;
            float remove = r.Right - pad - 90f * s;
            foreach (PriceAlertInfo alert in view.Alerts) {
                if (y + rowH > footer - 8f * s) break;
                // Centres the body text vertically in the 30-pixel scaled row. The commodity line
                // below is centred the same way with the small font.
                float text = y + (rowH - body.LineHeight) / 2f;
                ui.Label(body, r.X + pad, text, Hud.Fit(body, alert.Station,
                    station - r.X - pad - 8f * s), Theme.Text);
                // Falls back to the raw commodity id when the catalogue has no entry for it.
                string commodity = Loc.Name(EconomyCatalog.Default.Find(alert.Commodity)?.Name ?? alert.Commodity);
                string what = alert.Above
                    ? Loc.F("{0}: alert when it pays {1:N0} Cr/t or more (now {2:N0}).", commodity, alert.Price, alert.Current)
                    : Loc.F("{0}: alert when it sells at {1:N0} Cr/t or less (now {2:N0}).", commodity, alert.Price, alert.Current);
                ui.Label(small, station, y + (rowH - small.LineHeight) / 2f,
                    Hud.Fit(small, what, remove - station - 8f * s),
                    alert.Triggered ? Theme.Good : Theme.Text);
                // Removal goes through Watch with the alert's id, which takes its removal branch,
                // so the other fields passed do not matter.
                if (ui.Button($"market.alert.remove.{alert.AlertId}",
                    new UiRect(remove, y + 2f * s, 90f * s, rowH - 4f * s), Loc.T("Remove"), small))
                    Watch(online, new WatchRequest(alert.Commodity, alert.Above, alert.Price, alert.AlertId));
                y += rowH;
            }
    }
}
