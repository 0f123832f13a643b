using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    public double OfferTonnesByNpcs { get; private set; }

    public double OfferTonnesByPlayers { get; private set; }

    /// <summary>The offers announced at a body: sellers before buyers,
    /// then by good, then best price first, then by id.</summary>
    public IEnumerable<NpcOffer> OffersAt(uint system, uint body) =>
        _offers.Where(o => o.System == system && o.Body == body && o.Tonnes >= 1.0)
            .OrderBy(o => o.Buy).ThenBy(o => o.Item, StringComparer.Ordinal)
            .ThenBy(o => o.Buy ? -o.Price : o.Price).ThenBy(o => o.Id);

    public NpcOffer? OfferById(long id)
    {
        foreach (var o in _offers)
            if (o.Id == id) return o;
        return null;
    }

    /// <summary>The sum of a captain's live Commerce ranks.</summary>
    private static int TradeRanks(Npc n)
    {
        var p = n.Progress;
        // Sums the live ranks of every stored skill whose id starts with "commerce".
        return p == null ? 0 : p.Skills.Stored.Where(s => s.Id.StartsWith("commerce", StringComparison.Ordinal))
            .Sum(s => p.Skills.LiveRank(s.Id));
    }

    /// <summary>Does this captain put tonnage onto the board? Only an
    /// unowned, synthetic trader with no agent and at least two
    /// Commerce ranks does.</summary>
    private bool Trades(Npc n) =>
        n.Progress != null && n.Role == NpcRole.Trader &&
        n.Patron == 0u && !n.Real && n.Celebrity == 0 && n.Agent == null && TradeRanks(n) >= 2;

    /// <summary>May this captain post one more standing offer at
    /// this body? She holds at most one buy order (and two sell
    /// lots), and a station holds at most six offers.</summary>
    private bool RoomForOffer(Npc n, uint system, uint body, bool buy)
    {
        // This is a cap on the whole book across all bodies.
        if (_offers.Count >= 2000) return false;
        int total = 0, own = 0;
        foreach (var o in _offers)
        {
            if (o.System == system && o.Body == body) total++;
            if (o.Captain == n.Id && o.Buy == buy) own++;
        }
        // The total counts every post at this body. The captain's own count covers her posts on
        // this side at every body, not just here.
        return total < 6 && own < (buy ? 1 : 2);
    }

    /// <summary>The best standing bid for a good at this body from
    /// another captain, or 0.</summary>
    private long OfferBid(uint captain, uint system, uint body, string good)
    {
        if (_offers.Count == 0) return 0;
        // Keeps only the single highest bid per system, body and good. When that bid is the asking
        // captain's own, the result is 0, even if another captain bids less.
        if (_buyIndex == null)
        {
            _buyIndex = [];
            foreach (var o in _offers)
                if (o.Buy && o.Tonnes >= 1.0 && (!_buyIndex.TryGetValue((o.System, o.Body, o.Item), out var b) || o.Price > b.Bid))
                    _buyIndex[(o.System, o.Body, o.Item)] = (o.Price, o.Captain);
        }
        return _buyIndex.TryGetValue((system, body, good), out var best) && best.Who != captain ? best.Bid : 0;
    }

    /// <summary>The cheapest offer she could buy in for a good here,
    /// and how much is in it, or none.</summary>
    private (long Ask, double Tonnes) OfferAsk(uint captain, uint system, uint body, string good)
    {
        if (_offers.Count == 0) return (0, 0);
        if (_sellIndex == null)
        {
            _sellIndex = [];
            foreach (var o in _offers)
                if (!o.Buy && o.Tonnes >= 1.0 && (!_sellIndex.TryGetValue((o.System, o.Body, o.Item), out var b) || o.Price < b.Ask))
                    _sellIndex[(o.System, o.Body, o.Item)] = (o.Price, o.Tonnes, o.Captain);
        }
        return _sellIndex.TryGetValue((system, body, good), out var best) && best.Who != captain ? (best.Ask, best.Tonnes) : (0, 0);
    }

    /// <summary>Credits to a civilian's books as income.</summary>
    private static void Pay(NpcProgress p, long credits)
    {
        p.Credits += credits;
        p.Earned += credits;
    }

    /// <summary>Sell the hold into standing buy offers here that pay
    /// better than the market does; then, if she trades, post half of
    /// what is left as a standing sell lot.</summary>
    private bool TradeAtSale(Npc n, Market market, long tick)
    {
        if (n.Cargo == null || n.CargoTonnes < 1.0) return false;
        int line = market.Spec.IndexOf(n.Cargo);
        var bs = market.Spec; var (sys, body) = (bs.SystemId, bs.BodyId);
        // This is the station's net per tonne after the fee, or 0 where the station does not bid,
        // so that any buy post beats it.
        double net = line >= 0 && bs.Lines[line].BidRef > 0
            ? market.BidPerTonne(line, NpcAccount, n.CargoTonnes) * (1.0 - _catalog.SaleFee)
            : 0.0;
        foreach (var o in _offers.Where(o => o.Buy && o.System == sys && o.Body == body
            && o.Item == n.Cargo && o.Captain != n.Id && o.Price > net && o.Tonnes >= 1.0)
            .OrderByDescending(o => o.Price).ThenBy(o => o.Id).ToList())
        {
            // Caps the tonnes at what the escrow still covers; for example, escrow 950 at price
            // 100 allows 9 tonnes. The Max(1, ...) keeps a zero price from dividing by zero.
            double q = Math.Floor(Math.Min(n.CargoTonnes, Math.Min(o.Tonnes, (double)o.Escrow / Math.Max(1, o.Price))));
            if (q < 1.0) continue;
            long gross = (long)Math.Floor(o.Price * q);
            FillBuy(o, q, gross);
            if (n.Progress is { } p) Pay(p, gross);
            Unload(n, q); OfferTonnesByNpcs += q;
            // An empty hold clears its good and cost together, so no fractional remainder lingers.
            if (n.CargoTonnes < 1.0) { n.Cargo = null; n.CargoTonnes = 0; n.CargoPaid = 0; return true; }
        }

        if (!Trades(n) || !RoomForOffer(n, sys, body, buy: false)) return false;
        // Half of the remaining hold, capped and floored; for example, 25 tonnes gives 12.
        double sell = Math.Floor(Math.Min(OfferMaxTonnes, n.CargoTonnes * 0.5));
        if (sell < 1.0) return false;
        double ask = line >= 0 ? market.AskOf(line) : 0.0;
        var (_, gross2) = BestBid(n, market, n.Cargo, sell);
        double onward = gross2 * SellOnward;
        long price = (long)Math.Floor(ask > 0 ? Math.Min(ask * SellUnderAsk, onward) : onward);
        // A lot is only posted when it asks more than selling to the station here would net.
        if (price < 1 || price <= net) return false;

        // The bid and ask summaries are built lazily from the book, so any change to it must drop
        // them, or OfferBid and OfferAsk would go on reporting a post that has changed or gone.
        _buyIndex = null; _sellIndex = null;
        _offers.Add(new NpcOffer { Id = ++_nextOffer, Captain = n.Id, System = sys, Body = body,
            Item = n.Cargo, Tonnes = sell, Price = price, Expires = tick + OfferTicks });
        OffersPosted++; Unload(n, sell);
        return true;
    }

    private static void Unload(Npc n, double tonnes)
    {
        // Pro-rate what the held cargo cost.
        double ratio = n.CargoTonnes > 0 ? Math.Clamp(tonnes / n.CargoTonnes, 0.0, 1.0) : 1.0;
        // For example, 1000 paid for 100 tonnes, unloading 30, leaves 700.
        n.CargoPaid -= (long)Math.Round(n.CargoPaid * ratio);
        n.CargoTonnes = Math.Max(0.0, n.CargoTonnes - tonnes);
    }

    // Every fill of a post retires both summaries of the book.
    private void FillBuy(NpcOffer o, double q, long gross)
    {
        _buyIndex = null; _sellIndex = null;
        o.Tonnes -= q; o.Escrow = Math.Max(0, o.Escrow - gross);
        o.Filled += q; o.FilledPaid += gross;
    }

    /// <summary>Buy goods from other captains' standing sell lots here
    /// that undercut the station ask, cheapest lot first. Returns the
    /// tonnes bought; the credits are returned through
    /// <paramref name="paid"/>.</summary>
    private double BuyFromOffers(Npc n, Market here, int line, double want, out long paid)
    {
        paid = 0;
        if (n.Progress == null) return 0;
        string good = here.Spec.Lines[line].Commodity.Id;
        // An ask of 0 means the station sells none, so a lot at any price is taken.
        double ask = here.Spec.Lines[line].Ask > 0 ? here.AskPerTonne(line, want) : 0.0;
        double got = 0.0;
        var bs = here.Spec; var (sys, body) = (bs.SystemId, bs.BodyId);
        foreach (var o in _offers.Where(o => !o.Buy && o.System == sys && o.Body == body
            && o.Item == good && o.Captain != n.Id && (ask <= 0 || o.Price < ask) && o.Tonnes >= 1.0)
            .OrderBy(o => o.Price).ThenBy(o => o.Id).ToList())
        {
            // At worst the captain buys part of the lot.
            double q = Math.Floor(Math.Min(want - got, o.Tonnes));
            if (q < 1.0) break;
            // Price is whole and q is floored, so this charges price × q exactly.
            long gross = (long)Math.Ceiling(o.Price * q);
            // Lots are visited cheapest first, so once she cannot pay for one she stops buying.
            if (!PayCredits(n, gross)) break;
            var seller = NpcById(o.Captain);
            if (seller?.Progress is { } sp) Pay(sp, gross);
            o.Tonnes -= q;
            got += q; paid += gross; OfferTonnesByNpcs += q;
        }
        if (got > 0)
        {
            // Lots that are empty are gone.
            _offers.RemoveAll(o => !o.Buy && o.Tonnes < 1.0);
            _buyIndex = null; _sellIndex = null;
        }
        return got;
    }

    /// <summary>If a captain is at home with a standing buy order that
    /// has been filled, take the tonnes aboard and head for the most
    /// lucrative place to sell them.</summary>
    private bool TradeAtHome(Npc n, Market here, long tick)
    {
        if (n.Progress == null || n.Cargo != null) return false;
        var bs = here.Spec; var (sys, body) = (bs.SystemId, bs.BodyId);
        var mine = _offers.FirstOrDefault(o => o.Buy && o.Captain == n.Id && o.System == sys && o.Body == body);
        if (mine != null && mine.Filled >= 1.0)
        {
            var dest = BestBidFor(n, here, mine.Item, mine.Filled);
            if (dest != null)
            {
                // A hold has finite room: take what fits, and leave the
                // rest of the fill on the post.
                double took = Math.Min(mine.Filled, Math.Max(1.0, Config.HoldTonnes - n.Tonnage));
                // The cost is pro-rated to the tonnes taken; for example, 900 paid for 10 filled
                // tonnes, taking 4, gives 360.
                long paid = (long)Math.Round(mine.FilledPaid * (took / mine.Filled));
                mine.Filled -= took; mine.FilledPaid -= paid;
                n.Cargo = mine.Item; n.CargoTonnes = took; n.CargoPaid = paid;
                SetDestination(n, dest.Spec.SystemId, dest.Spec.BodyId);   // sell there next
                // Once nothing remains to fill or collect, the unspent escrow is paid back and the
                // post is removed.
                if (mine.Tonnes < 1.0 && mine.Filled < 1.0)
                { Pay(n.Progress, mine.Escrow); _offers.Remove(mine); }
                return true;
            }
        }
        // A trader at her home body with no order standing posts a buy
        // order, guarded by RoomForOffer.
        if (mine == null && n.System == n.Home && n.Body == n.HomeBody
            && Trades(n) && RoomForOffer(n, sys, body, buy: true))
            PostBuy(n, n.Progress, here, tick);
        return false;
    }

    /// <summary>The market a trader would haul
    /// <paramref name="tonnes"/> of <paramref name="good"/> to: the best
    /// bid within haul range, net of the sale fee and of the haul.
    /// Null when nowhere within reach pays.</summary>
    private Market? BestBidFor(Npc n, Market here, string good, double tonnes) =>
        BestBid(n, here, good, tonnes).Ptr;

    /// <summary>The best market to send a trader to for a good, and
    /// what she nets per tonne by going. Null when nothing pays.</summary>
    private (Market? Ptr, double Gross) BestBid(Npc n, Market here, string good, double tonnes)
    {
        int[] hops = Hops(here.Spec.SystemId);
        Market? ptr = null;
        double bestNet = 0;
        foreach (var m in _specs)
        {
            if (m.SystemId == here.Spec.SystemId && m.BodyId == here.Spec.BodyId) continue;
            // A system outside the hop table, or one marked -1, is unreachable.
            int hs = m.SystemId < (uint)hops.Length ? hops[m.SystemId] : -1;
            if (hs < 0 || hs > Config.HaulMaxJumps || Blockaded(m.SystemId)) continue;
            int line = m.IndexOf(good);
            if (line < 0 || m.Lines[line].BidRef <= 0) continue;
            var there = _marketAt(m.SystemId, m.BodyId);
            if (there == null) continue;
            double net = there.BidPerTonne(line, NpcAccount, tonnes) * (1.0 - _catalog.SaleFee)
                - HaulCost(hs, tonnes) / Math.Max(1.0, tonnes);
            // The best net starts at 0, so only a profitable market is chosen. On a tie within
            // 1e-9, the first market found keeps it.
            if (net > bestNet + 1e-9) { ptr = there; bestNet = net; }
        }
        return (ptr, bestNet);
    }

    /// <summary>Post a standing order here to buy the good that pays
    /// most elsewhere; the money goes into escrow, so nothing is
    /// minted or annulled.</summary>
    private void PostBuy(Npc n, NpcProgress p, Market here, long tick)
    {
        string? good = null;
        double gross = 0;

        int[] hops = Hops(here.Spec.SystemId);
        foreach (var m in _specs)
        {
            if (m.SystemId == here.Spec.SystemId && m.BodyId == here.Spec.BodyId) continue;
            int hs = m.SystemId < (uint)hops.Length ? hops[m.SystemId] : -1;
            if (hs < 0 || hs > Config.HaulMaxJumps || Blockaded(m.SystemId)) continue;
            var there = _marketAt(m.SystemId, m.BodyId);
            if (there == null) continue;
            for (int line = 0; line < m.Lines.Count; line++)
            {
                if (m.Lines[line].BidRef <= 0 || m.Lines[line].Fence) continue;
                string g = m.Lines[line].Commodity.Id;
                int hereLine = here.Spec.IndexOf(g);
                if (hereLine < 0 || here.Spec.Lines[hereLine].BidRef <= 0) continue;
                double sup;
                if (here.Spec.Lines[hereLine].Ask > 0)
                {
                    sup = here.Stock(hereLine);      // only where local stock is modelled …
                    if (sup >= 0 && sup < 1) continue;       // … and only if there are any to buy
                }
                double net = there.BidPerTonne(line, NpcAccount, OfferMaxTonnes)
                    * (1.0 - _catalog.SaleFee)
                    // Amortise the trip over the load she brings home
                    - HaulCost(hs, OfferMaxTonnes) / OfferMaxTonnes;
                if (net > gross + 1e-9 || (Math.Abs(net - gross) <= 1e-9 && good != null
                        && string.CompareOrdinal(g, good) < 0))
                { good = g; gross = net; }              // ties break on good id
            }
        }
        if (good == null) return;
        // No order when the local bid already pays as much.
        long localBuy = (long)Math.Floor(gross * BuyMargin);
        int lo = here.Spec.IndexOf(good);
        if (lo >= 0 && here.Spec.Lines[lo].BidRef > 0
            && localBuy <= here.BidPerTonne(lo, NpcAccount, OfferMaxTonnes)) return;
        long price = localBuy;
        if (price < 1) return;
        // The order takes as many tonnes as her credits can hold in escrow.
        double need = Math.Floor(Math.Min(Math.Min(OfferMaxTonnes, Config.HoldTonnes),
            p.Credits / (double)price));
        if (need < 1.0) return;
        long escrow = price * (long)need;
        _buyIndex = null; _sellIndex = null;
        // Credits leave her purse only as escrow. They come back as unspent escrow when the post
        // is retired, or as a fill's payment to the seller.
        p.Credits -= escrow;
        _offers.Add(new NpcOffer { Id = ++_nextOffer,
            Captain = n.Id, System = here.Spec.SystemId, Body = here.Spec.BodyId,
            Item = good, Buy = true, Tonnes = need, Price = price, Escrow = escrow,
            Expires = tick + OfferTicks });
        OffersPosted++;
    }

    /// <summary>Retire expired and spent posts: what a post still holds
    /// is sold to the station, and a buy's escrow goes back to its
    /// poster.</summary>
    private void SweepOffers(long tick)
    {
        if (tick < _offerSweep) return;
        _offerSweep = tick + 1800;                                       // sweep again a minute later
        // Walks backwards so that RemoveAt does not shift posts that have not yet been visited.
        for (int i = _offers.Count - 1; i >= 0; i--)
        {
            var o = _offers[i];
            // A buy post lives on while filled tonnes wait to be collected, even after its order
            // is exhausted. Any post goes once it has expired.
            if ((o.Buy ? (o.Tonnes < 1.0 && o.Filled < 1.0) : (o.Tonnes < 1.0)) || tick >= o.Expires)
            {
                var who = NpcById(o.Captain)?.Progress;
                // A buy's filled tonnes, or a sell's unsold lot.
                double held = o.Buy ? o.Filled : o.Tonnes;
                if (held > 1e-9 && _marketAt(o.System, o.Body) is { } market)
                {
                    int line = market.Spec.IndexOf(o.Item);
                    if (line >= 0 && market.Spec.Lines[line].BidRef > 0)
                    {
                        long gross = market.QuoteSell(line, NpcAccount, held, _catalog.SaleFee).Net;
                        if (Purse is { } purse)
                        {
                            int civ = purse.CivAt(o.System);
                            // The payout becomes whatever the civ's purse actually spends, which
                            // replaces the quoted net.
                            if (civ >= 0) gross = purse.Spend(civ, gross);
                        }
                        // Stock moves into the market even when the poster no longer exists to be
                        // paid.
                        market.ApplySell(line, NpcAccount, held);
                        if (who != null && gross > 0) Pay(who, gross);
                    }
                }
                // Escrow goes back to its poster, so NPC credits are conserved.
                if (o.Buy && o.Escrow > 0 && who != null) who.Credits += o.Escrow;
                _offers.RemoveAt(i); _buyIndex = null; _sellIndex = null;
            }
        }
    }

    // ------- The standing market -------

    /// <summary>A live trader buys tonnes off a standing sell post at its
    /// price, and the poster is paid. Returns the credits paid (0 if
    /// unmet).</summary>
    public long TakeFromOffer(long id, double tonnes)
    {
        var o = OfferById(id);
        // Written as !(tonnes >= 1e-9) so that NaN is rejected as well as zero and negative
        // amounts.
        if (o is not { Buy: false } || !(tonnes >= 1e-9) || tonnes > o.Tonnes + 1e-9) return 0;
        // Rounds the charge up. The -1e-9 stops an exact product such as 10 × 2.5 = 25 from
        // becoming 26 through float error; 10 × 2.55 = 25.5 charges 26.
        long gross = (long)Math.Ceiling(o.Price * tonnes - 1e-9);
        // Only a sell post changed, so the buy summary stays valid.
        _sellIndex = null;
        o.Tonnes -= tonnes;
        var seller = NpcById(o.Captain)?.Progress;
        if (seller != null) Pay(seller, gross);
        OfferTonnesByPlayers += tonnes;
        return gross;
    }

    /// <summary>
    /// Reverses TakeFromOffer and expects the same tonnes and gross that call used and returned.
    /// </summary>
    public void UntakeFromOffer(long id, double tonnes, long gross)
    {
        var o = OfferById(id); if (o == null) return;
        _sellIndex = null;
        o.Tonnes += tonnes;
        var seller = NpcById(o.Captain)?.Progress;
        if (seller != null) { seller.Credits -= gross; seller.Earned -= gross; }
        OfferTonnesByPlayers -= tonnes;
    }

    /// <summary>A live trader sells tonnes into a standing buy post at
    /// its price, paid out of the post's escrow. Returns the credits
    /// paid (0 if unmet).</summary>
    public long SellIntoOffer(long id, double tonnes)
    {
        var o = OfferById(id);
        if (o is not { Buy: true } || !(tonnes >= 1e-9) || tonnes > o.Tonnes + 1e-9) return 0;
        // Rounds the payout down and never pays more than the escrow holds. The +1e-9 keeps an
        // exact product from dropping a credit.
        long paid = Math.Min(o.Escrow, (long)Math.Floor(o.Price * tonnes + 1e-9));
        // Leaves the post untouched when nothing would be paid.
        if (paid <= 0) return 0;
        FillBuy(o, tonnes, paid);
        OfferTonnesByPlayers += tonnes;
        return paid;
    }

    /// <summary>
    /// Reverses SellIntoOffer and expects the same tonnes and the gross it returned.
    /// </summary>
    public void UnsellIntoOffer(long id, double tonnes, long gross)
    {
        var o = OfferById(id); if (o == null) return;
        _buyIndex = null; _sellIndex = null;
        o.Tonnes += tonnes; o.Escrow += gross; o.Filled -= tonnes; o.FilledPaid -= gross;
        OfferTonnesByPlayers -= tonnes;
    }

    /// <summary>The standing book as records, with expiry kept as the
    /// ticks left.</summary>
    public List<NpcOfferRecord> ExportOffers(long tick) =>
        _offers.Select(o => new NpcOfferRecord(o.Id, o.Captain, o.System, o.Body, o.Item, o.Buy,
            o.Tonnes, o.Filled, o.FilledPaid, o.Price, o.Escrow, Math.Max(0, o.Expires - tick))).ToList();

    /// <summary>Restore recorded posts whose captain exists, skipping ids
    /// already standing and anything past the cap. Returns how many
    /// posts stand.</summary>
    public int ImportOffers(IEnumerable<NpcOfferRecord> rows, long tick)
    {
        foreach (var r in rows)
        {
            // The cap matches the 2000 in RoomForOffer. When ids repeat, the first record wins and
            // later ones are skipped.
            if (NpcById(r.Captain) == null || _offers.Count >= 2000 || _offers.Any(o => o.Id == r.Id)) continue;
            _buyIndex = null; _sellIndex = null;
            _offers.Add(new NpcOffer { Id = r.Id, Captain = r.Captain, System = r.System, Body = r.Body,
                Item = r.Item, Buy = r.Buy, Tonnes = r.Tonnes, Filled = r.Filled, FilledPaid = r.FilledPaid,
                Price = r.Price, Escrow = r.Escrow, Expires = tick + r.Left });
            // Raising the counter keeps newly posted ids from colliding with restored ones.
            _nextOffer = Math.Max(_nextOffer, r.Id);
        }
        return _offers.Count;
    }
}
