/*
 * Draws the delivery controls of the logistics panel: shipping cargo out of the hold, starting a
 * supply run delivered to the current place, keep-stocked orders, and a scrolled list of supply
 * orders and shipments. It also turns job results, command receipts and refusal codes into status
 * text, and switches the panel between job views. The selections are plain counters that are taken
 * modulo the length of their list when read, so they stay in range when lists shrink. Actions go
 * out through Send with a GameClient command, and the replies come back as client state (quotes,
 * trade desk results, receipts) that later frames read.
 */
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Logistics;
using So.Sim.Skills;
using So.Sim.Social;
using So.UI;

namespace So.Client;

internal sealed partial class LogisticsPanel : IFullPanel
{
    private void DrawDeliveries(UiContext ui, UiFont body, UiFont small, GameClient online, ServicesView v, float right, float colW, float y, float footer)
    {
        var s = ui.Scale;
        var e = online.Galaxy;
        var hold = online.Market?.Hold ?? System.Array.Empty<CargoLine>();
        (uint, uint) here = (v?.SystemId ?? 0u, v?.BodyId ?? 0u);
        // Hop counts are indexed by system id, and a negative entry marks a system without a hop
        // count, as DestinationRow and the jump clamp below show.
        var hopsHere = HopsFrom(e, here.Item1);
        var dests = Destinations(e, online, here, hopsHere);
        var goods = EconomyCatalog.Default.Commodities.ToArray();

        // An open picker takes the whole column until a row is chosen.
        if (_picker.OpenId is { } open)
        {
            // The picker fills the column from y down to 6 scaled units above the footer.
            var r = new UiRect(right, y, colW, footer - 6f * s - y);
            switch (open)
            {
                // The when guards mean an empty hold or empty destination list matches no case, so
                // control reaches the Close call below instead of drawing an empty picker.
                case "svc.item" when hold.Length > 0:
                {
                    var picked = _picker.Draw(ui, r, body, small, Loc.T("SHIP WHICH CARGO?"),
                        [.. hold.Select(h => (GameClient.ItemName(h.Commodity), Loc.F("{0:0.#} t", h.Tonnes), h.Commodity))],
                        _shipItem % hold.Length);
                    // A negative result means no row was picked this frame, and the selection is
                    // left unchanged.
                    if (picked >= 0)
                    {
                        _shipItem = picked;
                    }
                    // Returning here skips the rest of the column while the picker is drawn.
                    return;
                }
                case "svc.dest" when dests.Length > 0:
                {
                    var picked = _picker.Draw(ui, r, body, small, Loc.T("SHIP IT TO"),
                        [.. dests.Select(d => DestinationRow(d, hopsHere))],
                        _shipDest % dests.Length);
                    if (picked >= 0)
                    {
                        _shipDest = picked;
                    }
                    return;
                }
                case "sup.item":
                {
                    var picked = _picker.Draw(ui, r, body, small, Loc.T("SUPPLY WHICH GOOD?"),
                        [.. goods.Select(CommodityRow)],
                        _supplyItem % goods.Length);
                    if (picked >= 0)
                    {
                        _supplyItem = picked;
                    }
                    return;
                }
                case "keep.item":
                {
                    var picked = _picker.Draw(ui, r, body, small, Loc.T("KEEP WHICH GOOD STOCKED?"),
                        [.. goods.Select(CommodityRow)],
                        _keepItem % goods.Length);
                    if (picked >= 0)
                    {
                        _keepItem = picked;
                    }
                    return;
                }
            }
            // Reached for an open id with no case here, or when a guarded list has become empty,
            // so a stale picker does not keep covering the column.
            _picker.Close();
        }

        ui.Label(small, right, y, Loc.T("SHIP CARGO"), Theme.Accent);
        // The mode switch changes the shipping fee formula, doubles the travel time, and is passed
        // along with shipments, supply quotes and splits.
        if (ui.Button("svc.mode", new UiRect(right + colW - 150f * s, y - 4f * s, 150f * s, 24f * s), _exposed ? Loc.T("Exposed (NPC hauler)") : Loc.T("Protected"), small, 4f * s, true, _exposed ? Theme.Hostile : Theme.Accent))
        {
            _exposed = !_exposed;
        }
        y += small.LineHeight + 10f * s;
        // Both lists must be non-empty, because the modulo reads below would divide by zero
        // otherwise.
        if (hold.Length != 0 && dests.Length != 0)
        {
            var item = hold[_shipItem % hold.Length];
            var dest = dests[_shipDest % dests.Length];
            _picker.Choice(ui, "svc.item", new UiRect(right, y, colW / 2f - 4f * s, 26f * s), $"{GameClient.ItemName(item.Commodity)} {item.Tonnes:0.#} t", small, item.Commodity, Loc.T("Choose the cargo to ship"));
            _picker.Choice(ui, "svc.dest", new UiRect(right + colW / 2f + 4f * s, y, colW / 2f - 4f * s, 26f * s), Loc.F("to {0}", dest.Name), small, null, Loc.T("Choose where to ship it"));
            y += 32f * s;
            var commodity = EconomyCatalog.Default.Find(item.Commodity);
            // An unknown or negative hop count is priced as 0 jumps.
            var jumps = System.Math.Max(0, hopsHere[(int)dest.SystemId]);
            // The shipping desk rank lowers the protected fee through CommerceDesk.ShippingFee,
            // shows Compare at rank 1, and shows the three-way split at rank 2.
            var desk = online.Skills.LiveRank("commerce.shipping_desk");
            // Exposed fees depend only on tier, tonnes and jumps. Protected fees also take the
            // cargo value, price × tonnes (0 for an unknown commodity), and then the desk rank
            // adjusts them.
            long fee = _exposed
                ? ShippingRates.ExposedFee(commodity?.Tier, item.Tonnes, jumps)
                : CommerceDesk.ShippingFee(ShippingRates.ProtectedFee(commodity?.Tier, item.Tonnes, jumps, (commodity?.Price ?? 0d) * item.Tonnes), desk);
            // Exposed shipping shows twice the time; if TravelSeconds gives 300 s, the label reads
            // about 10 min instead of 5.
            double seconds = ShippingRates.TravelSeconds(jumps) * (_exposed ? 2 : 1);
            ui.Label(small, right, y + 5f * s, Loc.F("{0:N0} Cr  ·  {1} jumps  ·  about {2:0.#} min", fee, jumps, seconds / 60d) + (_exposed ? Loc.T("  ·  pirates can take it") : ""), _exposed ? Theme.Fuel : Theme.TextDim);
            if (ui.Button("svc.ship", new UiRect(right + colW - 90f * s, y, 90f * s, 26f * s), Loc.T("Ship"), small, 4f * s, true, Theme.Accent))
            {
                // Ships the whole hold line, all of its tonnes, in one shipment.
                Send(online.ShipCargo(item.Commodity, item.Tonnes, dest.SystemId, dest.BodyId, _exposed));
            }
            y += 34f * s;
            if (desk >= 1 && ui.Button("svc.compare", new UiRect(right, y, 110f * s, 24f * s), Loc.T("Compare"), small, 4f * s, true, null))
            {
                Send(online.QueryTradeDesk(TradeDeskKind.Shipping, dest.SystemId, dest.BodyId, item.Commodity, item.Tonnes));
            }
            // The split needs at least three destinations so that dests[k] exists for k = 0..2
            // when fewer distinct systems are found. Each leg carries a third, so 30 t becomes
            // three 10 t legs.
            if (desk >= 2 && dests.Length >= 3 && ui.Button("svc.split", new UiRect(right + 118f * s, y, 130f * s, 24f * s), Loc.T("Split in three"), small, 4f * s, true, null))
            {
                Send(online.ShipCargoSplit(item.Commodity, _exposed, System.Linq.Enumerable.Range(0, 3)
                    .Select(k => SplitDestination(dests, k))
                    .Select(d => (d.SystemId, d.BodyId, item.Tonnes / 3d))
                    .ToArray()));
            }
            // The comparison shows once a shipping-desk reply is stored, and it is looked up by
            // desk kind alone.
            if (desk >= 1 && online.TradeDesk.TryGetValue(TradeDeskKind.Shipping, out var compare))
            {
                y += 28f * s;
                ui.Label(small, right, y, Hud.Fit(small, Loc.F("Protected {0:N0} Cr, {1:0.#} min  ·  yourself {2:0.#} fuel ({3:N0} Cr), {4:0.#} min, {5} risky systems", compare.ProtectedFee, compare.ProtectedSeconds / 60d, compare.CarryFuel, compare.CarryFuelCost, compare.CarrySeconds / 60d, compare.CarryDanger), colW), compare.CarryDanger > 0 ? Theme.Fuel : Theme.TextDim);
            }
            // Leaves room below the row the compare result would occupy whenever the desk rank
            // allows comparing.
            if (desk >= 1)
            {
                y += 30f * s;
            }
        }
        else
        {
            ui.Label(small, right, y, Loc.T("Nothing in the hold to ship."), Theme.TextDim);
            y += 30f * s;
        }

        ui.Label(small, right, y, Loc.T("START SUPPLYING (delivered here)"), Theme.Accent);
        y += small.LineHeight + 8f * s;
        var good = goods[_supplyItem % goods.Length];
        // The quantity button cycles through SupplyAmounts by incrementing the counter, and it
        // wraps through the modulo.
        var amount = SupplyAmounts[_supplyAmount % SupplyAmounts.Length];
        _picker.Choice(ui, "sup.item", new UiRect(right, y, colW / 2f - 4f * s, 26f * s), good.Name, small, good.Id, Loc.T("Choose the good to supply"));
        if (ui.Button("sup.qty", new UiRect(right + colW / 2f + 4f * s, y, 70f * s, 26f * s), Loc.F("{0:0} t", amount), small, 4f * s, true, null))
        {
            _supplyAmount++;
        }
        if (ui.Button("sup.preview", new UiRect(right + colW - 90f * s, y, 90f * s, 26f * s), Loc.T("Preview"), small, 4f * s, true, null))
        {
            Send(online.QuoteSupply(good.Id, amount, _exposed));
        }
        y += 32f * s;
        var quote = online.LastSupplyQuote;
        // A stored quote is shown only while its good and quantity match the current selection, so
        // a quote for another good or amount stays hidden.
        if (quote is not null && quote.Item == good.Id && quote.Quantity == amount)
        {
            var line = quote.Available
                ? Loc.F("From {0}: {1:N0} + delivery {2:N0} = {3:N0} Cr", quote.FromName, quote.Goods, quote.Fee, quote.Total)
                : Loc.T("No known market sells it.");
            ui.Label(small, right, y + 5f * s, Hud.Fit(small, line, colW - 100f * s), quote.Available ? Theme.Text : Theme.Hostile);
            if (quote.Available && ui.Button("sup.confirm", new UiRect(right + colW - 90f * s, y, 90f * s, 26f * s), Loc.T("Confirm"), small, 4f * s, true, Theme.Accent))
            {
                // Confirm sends the quote's TopTotal as the confirmed total. The PriceRose refusal
                // text below tells the player to preview again when the price goes past it.
                Send(online.StartSupplying(quote.Item, quote.Quantity, quote.TopTotal, quote.Exposed));
            }
            y += 34f * s;
        }
        y = DrawKeepStocked(ui, small, online, right, colW, y, here);

        var orders = online.Mail?.SupplyOrders ?? System.Array.Empty<SupplyOrderInfo>();
        var shipments = online.ShipmentLines;
        // The list viewport is at least 28 scaled units tall, even when little room is left above
        // the footer.
        var listView = new UiRect(right - 4f * s, y, colW + 8f * s, System.MathF.Max(28f * s, footer - 6f * s - y));
        var rowH = small.LineHeight + 4f * s;
        // Content height is 28 per order, plus the SHIPMENTS header, plus at least one row for the
        // "None." line. For example, two orders and no shipments give 56s + LineHeight + 6s +
        // rowH.
        y = _ordersList.Begin(ui, listView, orders.Length * 28 * s + small.LineHeight + 6f * s + System.Math.Max(1, shipments.Length) * rowH);
        foreach (var order in orders)
        {
            // Rows outside the viewport are not drawn, but y still advances past them so positions
            // match the content height given to Begin.
            if (RowShows(listView, y, 24f * s))
            {
                // A system missing from the galaxy passes an empty place, which makes KeepLine
                // drop its " at …" part.
                ui.Label(small, right, y + 4f * s, Hud.Fit(small, KeepLine(order, online.Galaxy.Exists(order.SystemId) ? online.PlaceName(order.SystemId) : ""), colW - 80f * s), Theme.Text);
                // The order id in the button id keeps Remove buttons of different orders apart.
                if (ui.Button($"keep.remove.{order.Id}", new UiRect(right + colW - 74f * s, y, 74f * s, 24f * s), Loc.T("Remove"), small, 4f * s, true, null))
                {
                    Send(online.SetSupplyOrder(new SetSupplyOrder { Id = order.Id, Remove = true }));
                }
            }
            y += 28f * s;
        }
        if (RowShows(listView, y, small.LineHeight))
        {
            ui.Label(small, right, y, Loc.T("SHIPMENTS"), Theme.Accent);
        }
        y += small.LineHeight + 6f * s;
        if (shipments.Length == 0 && RowShows(listView, y, small.LineHeight))
        {
            ui.Label(small, right, y, Loc.T("None."), Theme.TextDim);
        }
        foreach (var shipment in shipments)
        {
            if (RowShows(listView, y, small.LineHeight))
            {
                // Remaining minutes use integer division plus one, so 90 s left shows 2 min, and
                // an arrival time already passed clamps to 0 and shows 1 min. Any status other
                // than in transit or delivered reads as lost to pirates.
                var when = shipment.Status switch
                {
                    ShipmentStatusCode.InTransit => Loc.F("{0} min", System.Math.Max(0L, shipment.ArrivesUnixSeconds - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60L + 1L),
                    ShipmentStatusCode.Delivered => Loc.T("delivered"),
                    _ => Loc.T("lost to pirates"),
                };
                ItemIcons.Label(ui, small, right, y, shipment.Item,
                    Hud.Fit(small, Loc.F("{0} {1:0.#} → {2}{3}  ·  {4}", GameClient.ItemName(shipment.Item), shipment.Quantity, shipment.ToName, shipment.Exposed ? Loc.T(" (exposed)") : "", when), colW - ItemIcons.Indent(ui, small)),
                    shipment.Status == ShipmentStatusCode.Lost ? Theme.Hostile : shipment.Status == ShipmentStatusCode.Delivered ? Theme.Good : Theme.TextDim);
            }
            y += rowH;
        }
        _ordersList.End(ui);
    }

    /// <summary>
    /// Returns the y below what it drew. It draws nothing when the planning skill is missing and no
    /// orders exist.
    /// </summary>
    private float DrawKeepStocked(UiContext ui, UiFont small, GameClient online, float x, float colW, float y, (uint, uint) here)
    {
        var s = ui.Scale;
        var orders = online.Mail?.SupplyOrders ?? System.Array.Empty<SupplyOrderInfo>();
        var canPlan = online.Skills.LiveRank(SupplyPlanningId) > 0;
        if (!canPlan && orders.Length == 0)
        {
            return y;
        }
        // The counter counts only orders that are not Planet orders, against SupplyLimit, which
        // reads 0 when no mail state is loaded.
        ui.Label(small, x, y, Loc.F("KEEP STOCKED  {0}/{1}", orders.Count(o => !o.Planet), online.Mail?.SupplyLimit ?? 0), Theme.Accent);
        y += small.LineHeight + 8f * s;
        // The form needs the planning skill and a known current system; system id 0 hides it.
        if (canPlan && here.Item1 != 0u)
        {
            var goods = EconomyCatalog.Default.Commodities;
            var good = goods[_keepItem % goods.Count];
            var target = KeepTargets[_keepTarget % KeepTargets.Length];
            var refills = KeepRefills[_keepRefills % KeepRefills.Length];
            // The order is built every frame, so the summary line shows the same cap and allowance
            // that Keep stocked would send.
            var order = KeepOrder(good, target, refills, here.Item1, here.Item2);
            var setW = 100f * s;
            var targetW = 64f * s;
            var allowW = 80f * s;
            var gap = 6f * s;
            // The good picker gets whatever width is left after the three fixed-width buttons and
            // the three gaps.
            var itemRect = new UiRect(x, y, colW - setW - targetW - allowW - gap * 3f, 26f * s);
            _picker.Choice(ui, "keep.item", itemRect, good.Name, small, good.Id, Loc.T("Choose the good to keep stocked"));
            if (ui.Button("keep.target", new UiRect(itemRect.Right + gap, y, targetW, 26f * s), Loc.F("{0:0} t", target), small, 4f * s, true, null))
            {
                // Target and refill counters cycle through KeepTargets and KeepRefills and wrap
                // through the modulo reads above.
                _keepTarget++;
            }
            if (ui.Named(Loc.T("Spending allowance")).Button("keep.allow", new UiRect(itemRect.Right + gap * 2f + targetW, y, allowW, 26f * s), Loc.F("{0} fills", refills), small, 4f * s, true, null))
            {
                _keepRefills++;
            }
            if (ui.Button("keep.set", new UiRect(x + colW - setW, y, setW, 26f * s), Loc.T("Keep stocked"), small, 4f * s, true, Theme.Accent))
            {
                Send(online.SetSupplyOrder(order));
            }
            y += 30f * s;
            ui.Label(small, x, y, Hud.Fit(small, Loc.F("Keep stocked: {0} {1:0} · max {2:N0} Cr · allowance {3:N0} Cr", good.Name, target, order.MaxPrice, order.Allowance), colW), Theme.TextDim);
            y += small.LineHeight + 6f * s;
        }
        return y + 6f * s;
    }

    /// <summary>A keep-stocked order: a price cap 10% over the good's price, and an allowance for that many refills of the target.</summary>
    internal static SetSupplyOrder KeepOrder(Commodity c, double target, int refills, uint system, uint body) => new()
    {
        Item = c.Id,
        Target = target,
        MaxPrice = (long)System.Math.Ceiling(c.Price * 1.1),
        Allowance = (long)System.Math.Ceiling(target * System.Math.Ceiling(c.Price * 1.1) * System.Math.Max(1, refills)),
        SystemId = system,
        BodyId = body
    };

    /// <summary>
    /// The place part appears only for a non-empty place. The tail shows stock here, stock under
    /// way, and spending against the allowance.
    /// </summary>
    internal static string KeepLine(SupplyOrderInfo o, string place) => Loc.F("Keep stocked: {0} {1:0} · max {2:N0} Cr", GameClient.ItemName(o.Item), o.Target, o.MaxPrice) + (place.Length > 0 ? Loc.F(" at {0}", place) : "") + Loc.F(" · {0:0.#} here, {1:0.#} on the way · {2:N0}/{3:N0} Cr", o.Stocked, o.OnTheWay, o.Spent, o.Allowance);

    /// <summary>
    /// Picks the first message that applies: a refusal of the panel's own last command (matched by
    /// CommandId), then the last job result on the Jobs tab, then the last repair on the Services
    /// tab, else empty dim text.
    /// </summary>
    private (string, uint) Status(GameClient online)
    {
        var receipt = online.LastReceipt;
        if (receipt is not null && !receipt.Accepted && receipt.CommandId == _lastCommand)
        {
            return (Refusal(receipt), Theme.Hostile);
        }
        if (Showing == Tab.Jobs && online.LastJobResult is { } job)
        {
            return JobResultText(job);
        }
        if (Showing == Tab.Services && online.LastRepair is { } repair)
        {
            // Scrap is mentioned only when some was used; otherwise the sentence ends after the
            // credits.
            return (Loc.F("Repaired for {0:N0} Cr", repair.Credits) + (repair.ScrapUsed > 0d ? Loc.F(" and {0:0.0} t of Repair Scrap.", repair.ScrapUsed) : "."), Theme.Good);
        }
        return ("", Theme.TextDim);
    }

    /// <summary>Why this job cannot be accepted, or null when it can.</summary>
    internal static string AcceptGate(SkillSet skills, JobInfo o)
    {
        // Checks run in order and the first failing one returns: language lock, then faction
        // standing tier, then at most one skill requirement from the else-if chain below.
        if (o.LanguageLocked)
        {
            return o.LockReason.Length > 0 ? o.LockReason : Loc.T("needs Working comprehension");
        }
        // The faction is shown by its short name when Factions knows it, else by its raw id.
        if (o.Tier > o.MaxTierForYou)
        {
            return Loc.F("needs more {0} standing", ClientText.Name(Factions.Find(o.Faction)?.ShortName ?? o.Faction));
        }
        (string Skill, int Rank)? need = null;
        // Only the first matching job category is checked, so a job that is both science and
        // hauling is gated by science alone. Science, medical, hauling and mission checks read
        // LiveRank, while smuggling and passenger checks read Rank.
        if (JobBoards.IsScienceJob(o.Id) && skills.LiveRank("science.station_contracts") < 1)
        {
            need = ("science.station_contracts", 1);
        }
        else if (JobBoards.IsMedicalJob(o.Id) && skills.LiveRank("science.medical_contracts") < 1)
        {
            need = ("science.medical_contracts", 1);
        }
        else if (o.Kind == JobKindCode.Hauling && skills.LiveRank("commerce.hauling_contracts") < 2)
        {
            need = ("commerce.hauling_contracts", 2);
        }
        else if (o.Kind == JobKindCode.Mission && MissionTexts.Template(o) is { } mt && mt.CountVerb == "found" && skills.LiveRank("salvage.beam_spotting") < 1)
        {
            need = ("salvage.beam_spotting", 1);
        }
        else if (o.Kind == JobKindCode.Smuggling && skills.Rank("commerce.smuggling") < o.Grade)
        {
            need = ("commerce.smuggling", o.Grade);
        }
        else if (o.Kind == JobKindCode.Passenger && o.Grade != 3 && skills.Rank("commerce.passenger_service") < o.Grade + 1)
        {
            need = ("commerce.passenger_service", o.Grade + 1);
        }
        if (need is not { } n)
        {
            return null;
        }
        // When a skill blocks the job, Encounter is called on the skill set before the text is
        // returned, so the gate check is not free of side effects.
        skills.Encounter(n.Skill);
        // The skill's catalogue name is used when found, else its raw id.
        return Loc.F("needs {0} {1}", Loc.Name(SkillCatalog.Default.Find(n.Skill)?.Name ?? n.Skill), n.Rank);
    }

    /// <summary>
    /// A finished job reports credits and XP. Otherwise credits of 0 or less mean the deposit was
    /// kept, and a positive amount is the refunded deposit.
    /// </summary>
    internal static (string Text, uint Colour) JobResultText(JobResult j)
    {
        if (j.Outcome == JobStatusCode.Done)
        {
            return (Loc.F("Job done: +{0:N0} Cr, {1:0} XP.", j.Credits, j.Xp), Theme.Good);
        }
        if (j.Credits <= 0L)
        {
            return (Loc.T("Job failed; the deposit is kept."), Theme.Hostile);
        }
        return (Loc.F("Job abandoned; your {0:N0} Cr deposit was refunded.", j.Credits), Theme.Warning);
    }

    /// <summary>
    /// Handles refusals whose text needs the receipt's parameters. A NeedsSkill without a readable
    /// skill or a TooManyJobs without arguments falls through to the code-only overload below.
    /// </summary>
    internal static string Refusal(CommandReceipt r)
    {
        switch (r.Reason)
        {
            case ReasonCode.NeedsSkill when ReasonText.Skill(r.ReasonParams) is { Length: > 0 } skill:
                return Loc.F("That job needs {0}.", skill);
            case ReasonCode.TooManyJobs when r.ReasonParams is { Length: >= 1 } args:
                return Loc.F("You already hold as many of these jobs as you can ({0} at once).", args[0]);
            case ReasonCode.LanguageLocked:
            case ReasonCode.ComprehensionTooLow:
            case ReasonCode.StandingTooLow:
                return ReasonText.Of(r);
        }
        return Refusal(r.Reason, r.ReasonParams);
    }

    /// <summary>
    /// Parameters are optional, and the pattern check below also handles null.
    /// </summary>
    internal static string Refusal(ReasonCode reason, IReadOnlyList<string> p = null)
    {
        switch (reason)
        {
            case ReasonCode.NotEnoughCredits:
                return Loc.T("Not enough credits.");
            case ReasonCode.HoldFull:
                return Loc.T("Not enough room in the hold.");
            case ReasonCode.NotEnoughCargo:
                return Loc.T("You do not have that much.");
            case ReasonCode.TooManyJobs:
                return Loc.T("You already have the most jobs you can hold.");
            case ReasonCode.JobNotComplete:
                return Loc.T("Not yet: finish the job, then hand it in at the right station.");
            case ReasonCode.JobExpired:
                return Loc.T("That job has expired.");
            case ReasonCode.NoHaulerDocked:
                return Loc.T("No NPC hauler is docked here to carry it. Try protected shipping.");
            case ReasonCode.NoSeller:
                return Loc.T("No known market sells that.");
            case ReasonCode.PriceRose:
                return Loc.T("The price rose past your confirmed total; preview again.");
            case ReasonCode.Busy:
                return Loc.T("Still recording the last change.");
            case ReasonCode.Outbid:
                return Loc.T("Someone bid first: the next bid is higher now.");
            case ReasonCode.LotClosed:
                return Loc.T("That lot has closed.");
            case ReasonCode.LotGone:
                return Loc.T("That lot is gone.");
            case ReasonCode.Invalid:
                return Loc.T("That cannot be done.");
            case ReasonCode.SupplyOrderLimit:
                return Loc.T("You already have the most supply orders your skills allow.");
            // Without a readable skill name in the parameters, the text falls back to naming
            // Commerce.
            case ReasonCode.NeedsSkill:
                if (p is { Count: > 0 } && ReasonText.Skill(p) is { Length: > 0 } skill)
                {
                    return Loc.F("That needs {0}.", skill);
                }
                return Loc.T("You need the Commerce skill for that first.");
            // Codes not listed here are left to ReasonText.
            default:
                return ReasonText.Of(reason, p);
        }
    }

    public JobsView View { get; private set; }

    public (uint[], bool)? ShowOnMapRequested { get; set; }

    /// <summary>
    /// Opens the panel on the Jobs tab. For the Post view, OpenPost runs before Opened resets the
    /// scroll and sends the queries.
    /// </summary>
    public void ShowView(GameClient online, JobsView view, JobsScope scope = JobsScope.Port)
    {
        Open = true;
        Showing = Tab.Jobs;
        View = view;
        _scope = scope;
        if (view == JobsView.Post)
        {
            OpenPost(online);
        }
        Opened(online);
    }

    internal JobsScope Scope => _scope;

    /// <summary>
    /// Sets only the view state and the sheet flag; unlike ShowView, it neither opens the panel nor
    /// sends queries.
    /// </summary>
    internal void ShowJobsForSheet(JobsScope scope, JobsSource source = JobsSource.All)
    {
        View = JobsView.Jobs;
        _scope = scope;
        _source = source;
        _boardForSheet = true;
    }

    internal void ShowTabForSheet(JobsView view)
    {
        View = view;
        _boardForSheet = true;
    }

    /// <summary>
    /// The codex is queried on every open, but the job board only while docked, and _boardLoad
    /// records that query.
    /// </summary>
    private void Opened(GameClient online)
    {
        _scroll = 0f;
        online.QueryCodex();
        if (online.DockedBody.HasValue)
        {
            _boardLoad.Asked(online.QueryJobs());
        }
    }

    /// <summary>One of the three destinations a split shipment goes to: the k-th nearest in a
    /// system of its own, else simply the k-th nearest.</summary>
    private static MarketSpec SplitDestination(MarketSpec[] dests, int k) =>
        dests.DistinctBy(d => d.SystemId).ElementAtOrDefault(k) ?? dests[k];

    /// <summary>A good as a picker row: its name, its base price and its icon.</summary>
    private static (string, string?, string?) CommodityRow(Commodity c) =>
        (GameClient.ItemName(c.Id), Loc.F("{0:N0} Cr", c.Price), c.Id);

    /// <summary>A market as a picker row: its name, and how many jumps away it is.</summary>
    private static (string, string?, string?) DestinationRow(MarketSpec m, int[] hops) =>
        (Loc.Name(m.Name),
         m.SystemId < hops.Length && hops[m.SystemId] >= 0 ? Loc.F("{0} jumps", hops[m.SystemId]) : null, null);

    /// <summary>Whether a row this high at y shows in the list's viewport, so rows out of it are not drawn.</summary>
    private static bool RowShows(UiRect view, float y, float h) => y + h >= view.Y && y <= view.Bottom;
}
