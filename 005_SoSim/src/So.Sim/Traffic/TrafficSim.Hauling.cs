/*
 * Runs the economic and movement side of each ship. SellAt and Sell decide where and how a ship
 * turns cargo and ore into money, moving credits and goods between civilisations through Purse.
 * PlanHaul ranks buy-here, sell-there runs by profit per jump and commits the ship to one.
 * SetDestination turns a target into a hop list in n.Route, which NextLeg, the per-role decision
 * for each new leg, consumes one jump at a time through JumpTo. Reborn resets a ship to its home.
 * Hop counts, danger tiers and per-ship random streams come from small memoised or seeded helpers
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using So.Sim.Economy;
using So.Sim.Mining;
using So.Sim.Strategy;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    /// <summary>
    /// Returns a market spec only when one beats selling at home after risk and haul cost; null
    /// means stay with home, and is also the answer whenever risk margins are off or the ship has
    /// no home body.
    /// </summary>
    private MarketSpec SellAt(Npc n)
    {
        if (!Config.RiskMargins || n.HomeBody == 0) return null;
        var hops = Hops(n.System);
        double hold = n.Ore.Total;
        MarketSpec best = null;
        Market homeNow = _marketAt(n.Home, n.HomeBody);
        // With no home market the baseline is -1, so any destination netting more than -1 wins,
        // even one with a slightly negative net.
        double bestNet = homeNow == null
            ? -1
            : OreValue(n, homeNow) - HaulCost(n.System == n.Home ? 0 : Math.Max(0, hops[n.Home]), hold);
        foreach (var d in _specs)
        {
            if (d.SystemId == n.Home && d.BodyId == n.HomeBody) continue;
            // A system id past the end of the hop table counts as unreachable, the same as -1.
            int dist = d.SystemId < (uint)hops.Length ? hops[d.SystemId] : -1;
            if (dist < 0 || dist > Config.HaulMaxJumps || Blockaded(d.SystemId)) continue;
            var m = _marketAt(d.SystemId, d.BodyId);
            if (m == null) continue;
            double gross = OreValue(n, m);
            if (gross <= 0) continue;
            // Risk is zero only for a destination in the ship's own system; otherwise the worse
            // danger tier of the two ends sets it. For example, gross 1000 at a risk of 0.15 gives
            // 850 before haul cost.
            double risk = dist > 0 || d.SystemId != n.System
                ? RiskMargin(Math.Max(Danger(n.System), Danger(d.SystemId))) : 0;
            double net = gross * (1 - risk) - HaulCost(dist, hold);
            // A candidate must beat the best so far by more than 1e-6, so on a tie the earlier
            // spec in _specs is kept.
            if (net <= bestNet + 1e-6) continue;
            bestNet = net;
            best = d;
        }
        return best;
    }

    /// <summary>
    /// Sells in two passes: first the bought cargo line as one lot, then every ore type in the hold
    /// that this market bids for. In each, the first civ from Civs is paid by the second when they
    /// differ.
    /// </summary>
    private void Sell(Npc n, Market market, long tick)
    {
        double fee = _catalog.SaleFee;
        TradeAtSale(n, market, tick);
        if (n.Cargo is not null
            && market.Spec.IndexOf(n.Cargo) is var line and >= 0
            && market.Spec.Lines[line].BidRef > 0
            && n.CargoTonnes > 0)
        {
            // Quoted before ApplySell, so the gross reflects the market before this sale moves it.
            var quote = market.QuoteSell(line, NpcAccount, n.CargoTonnes, fee);
            var (seller, buyer) = Civs(n, market.Spec.SystemId);
            if (seller >= 0 && seller != buyer)
            {
                var paid = Purse.Pay(buyer, seller, quote.Gross);
                Purse.Goods(seller, buyer, market.Spec.Lines[line].Commodity, n.CargoTonnes);
                HaulerCredits += paid;
            }
            market.ApplySell(line, NpcAccount, n.CargoTonnes);
            Deliveries++;
            n.Deliveries++;
            Credit(n);
            // The wage is a tenth of the margin over what the cargo cost. For example, gross 1200
            // on cargo bought for 1000 gives 20.
            Wage(n, (quote.Gross - n.CargoPaid) * 0.1);
            TonnesDelivered += n.CargoTonnes;
            Event(new TrafficEvent(tick, TrafficEventKind.Delivered, n.Id, n.Body, n.System));
            // Clearing the cargo fields here means a second call sells nothing from the cargo
            // pass.
            n.Cargo = null;
            n.CargoTonnes = 0;
            n.CargoPaid = 0;
        }

        // Walks the 22 ore types from Iron. A type is skipped when it has no commodity or the
        // market has no positive bid for it; otherwise all of that type is sold.
        if (n.Ore.Total > 0)
        {
            // left starts as the full hold and loses each sold type through Add, so what remains
            // afterwards is only the ore this market would not take.
            OreHold left = n.Ore;
            for (var ore = OreType.Iron; (byte)ore < 22; ore++)
            {
                double t = n.Ore[ore];
                if (t <= 0) continue;
                var commodity = _catalog.ForOre(ore);
                if (commodity is null) continue;
                int oreLine = market.Spec.IndexOf(commodity.Id);
                if (oreLine < 0 || market.Spec.Lines[oreLine].BidRef <= 0) continue;
                var (seller, buyer) = Civs(n, market.Spec.SystemId);
                if (seller >= 0 && seller != buyer)
                {
                    HaulerCredits += Purse.Pay(buyer, seller, market.QuoteSell(oreLine, NpcAccount, t, fee).Gross);
                    Purse.Goods(seller, buyer, market.Spec.Lines[oreLine].Commodity, t);
                }
                // Unlike cargo, ore has no purchase cost, so the wage is a tenth of the whole
                // gross.
                Wage(n, market.QuoteSell(oreLine, NpcAccount, t, fee).Gross * 0.1);
                market.ApplySell(oreLine, NpcAccount, t);
                left = left.Add(ore, -t);
            }
            var sold = n.Ore.Total - left.Total;
            if (sold > 0) { n.Deliveries++; Credit(n); TonnesDelivered += n.Ore.Total - left.Total; }
            // A remainder of 1e-9 tonnes or less is treated as empty and the hold is reset.
            n.Ore = left.Total > 1e-9 ? left : default;
        }
    }

    /// <summary>
    /// Passing only restricts destinations to that one spec. It also skips home trading and the
    /// fallback moves, and it judges runs against the fixed 0.05 margin that HaulMargin keeps for
    /// that flag.
    /// </summary>
    private void PlanHaul(Npc n, Market here, long tick, MarketSpec only = null)
    {
        if (only is null && TradeAtHome(n, here, tick)) return;

        // Buy here for the markets that pay best per jump, breaking ties by place.
        var hops = Hops(n.System);
        double fee = _catalog.SaleFee;
        var options = new List<(double PerJump, int Index, MarketSpec To, double Tonnes)>();
        // Free hold space bounds every purchase, and the line loop stops once less than one tonne
        // is free.
        double free = Math.Max(0, Config.HoldTonnes - n.Tonnage);
        for (int i = 0; i < here.Spec.Lines.Count && free >= 1; i++)
        {
            var line = here.Spec.Lines[i];
            var (offerPrice, offerQty) = OfferAsk(n.Id, here.Spec.SystemId, here.Spec.BodyId, line.Commodity.Id);
            if (line.Ask <= 0 && offerPrice <= 0) continue;
            // A negative stock reading is treated as no limit, so the ship may fill its free
            // space. Otherwise stock is floored: with 40 t free and 12.7 t in stock it buys 12.
            double ask = line.Ask > 0 ? here.Stock(i) : 0;
            double buyTonnes = line.Ask <= 0 ? 0 : ask < 0 ? free : Math.Min(free, Math.Floor(ask));
            double buyPrice = buyTonnes >= 1 ? here.AskPerTonne(i, buyTonnes) : 0;
            // A player-style offer replaces the market price when it is cheaper or when the market
            // sells nothing. Its quantity is also floored and capped by free space.
            if (offerPrice > 0 && offerQty >= 1
                && (buyPrice <= 0 || offerPrice < buyPrice))
            {
                double useful = Math.Min(free, Math.Floor(offerQty));
                buyPrice = offerPrice;
                buyTonnes = useful;
            }
            if (buyTonnes < 1) continue;
            IReadOnlyList<MarketSpec> towns = only is not null ? [only] : _specs;
            foreach (var dest in towns)
            {
                if (dest.SystemId == here.Spec.SystemId && dest.BodyId == here.Spec.BodyId) continue;
                // Only a smuggler plans runs into a blockaded system.
                if (Blockaded(dest.SystemId) && n.Agent is not AgentKind.Smuggler) continue;
                int dist = hops[dest.SystemId];
                if (dist < 0 || dist > Config.HaulMaxJumps) continue;
                int dLine = dest.IndexOf(line.Commodity.Id);
                if (dLine < 0 || dest.Lines[dLine].BidRef <= 0) continue;
                var market = _marketAt(dest.SystemId, dest.BodyId);
                if (market is null) continue;
                double demandPrice = OfferBid(n.Id, dest.SystemId, dest.BodyId, line.Commodity.Id);
                // The demand price is grossed up by the fee so the hauler still nets it after the
                // fee. With a fee of 0.05, a demand of 95 becomes 100.
                double sellPrice = Math.Max(market.BidPerTonne(dLine, NpcAccount, buyTonnes), demandPrice / Math.Max(1e-9, 1 - fee));
                var (seller, buyer) = Civs(n, dest.SystemId);
                // A run is dropped when the buying civ's treasury cannot cover the whole load at
                // the sell price.
                if (seller >= 0 && seller != buyer && Purse.Treasury(buyer) < sellPrice * buyTonnes) continue;
                double profit = (sellPrice * (1 - fee) - buyPrice) * buyTonnes
                              - (Config.RiskMargins ? HaulCost(dist, buyTonnes) : 0);
                // Profit must clear the margin as a share of the outlay. For example, 10 t bought
                // at 100 must earn at least 150 at a margin of 0.15.
                if (profit < HaulMargin(here.Spec.SystemId, dest.SystemId, only is not null) * buyPrice * buyTonnes) continue;
                // Scored per jump with one added, so a run in the same system divides by 1. For
                // example, 300 over 2 jumps scores 100.
                options.Add((profit / (dist + 1), i, dest, buyTonnes));
            }
        }

        var rng = Rng(n, tick, 3);
        if (options.Count > 0)
        {
            // Sorted best score first, with ties broken by system, body and line index, so the top
            // three are the same on every run with the same inputs.
            options.Sort((a, b) => b.PerJump == a.PerJump
                ? (a.To.SystemId == b.To.SystemId ? a.To.BodyId == b.To.BodyId ? a.Index.CompareTo(b.Index) : a.To.BodyId.CompareTo(b.To.BodyId) : a.To.SystemId.CompareTo(b.To.SystemId))
                : b.PerJump.CompareTo(a.PerJump));
            // Picks uniformly among the top three runs, or fewer if fewer exist.
            var pick = options[(int)(rng.Next() % (ulong)Math.Min(3, options.Count))];
            var (civSeller, civBuyer) = Civs(n, here.Spec.SystemId);
            bool civTrade = civSeller >= 0 && civSeller != civBuyer;
            // Offers are tried first; only when they yield under one tonne does the ship fall back
            // to buying the full planned tonnage from the market.
            double bought = BuyFromOffers(n, here, pick.Index, pick.Tonnes, out var offerPaid);
            if (bought >= 1)
            {
                n.Cargo = here.Spec.Lines[pick.Index].Commodity.Id;
                n.CargoTonnes = bought;
                n.CargoPaid = offerPaid;
                SetDestination(n, pick.To.SystemId, pick.To.BodyId);
                return;
            }
            // Here the hauler's civ, the first from Civs, pays for the purchase, so its treasury
            // must cover the gross.
            if (here.QuoteBuy(pick.Index, pick.Tonnes) is { } quote
                && (!civTrade || Purse.Treasury(civSeller) >= quote.Gross))
            {
                if (civTrade) { HaulerCredits += Purse.Pay(civSeller, civBuyer, quote.Gross); Purse.Goods(civBuyer, civSeller, here.Spec.Lines[pick.Index].Commodity, pick.Tonnes); }
                here.ApplyBuy(pick.Index, pick.Tonnes);
                n.Cargo = here.Spec.Lines[pick.Index].Commodity.Id;
                n.CargoTonnes = pick.Tonnes;
                n.CargoPaid = quote.Gross;
                SetDestination(n, pick.To.SystemId, pick.To.BodyId);
                return;
            }
        }

        // A restricted plan never falls back to going home or wandering.
        if (only is not null) return;

        // A resident ship heads back home.
        if (n.Resident && n.HomeBody != 0 && (n.System != n.Home || n.Body != n.HomeBody))
        { SetDestination(n, n.Home, n.HomeBody); return; }

        // No run pays: move on to an open depot within two jumps.
        var settled = _specs.Where(d => hops[d.SystemId] is >= 0 and <= 2
            && (d.SystemId != n.System || d.BodyId != n.Body)
            && !Blockaded(d.SystemId)).ToArray();
        // Picks uniformly among open depots within two jumps other than the one it is docked at;
        // if there are none the ship is left without a new destination.
        if (settled.Length > 0)
        {
            var pick = settled[(int)(rng.Next() % (ulong)settled.Length)];
            SetDestination(n, pick.SystemId, pick.BodyId);
        }
    }

    /// <summary>
    /// Gives a route only when at least one end is a frontier system and the two are within
    /// HaulMaxJumps + 2. That is the depth Hops searches for frontier systems, so their hop tables
    /// cover it.
    /// </summary>
    private List<uint> FrontierRoute(uint from, uint to)
    {
        if (!_galaxy.IsFrontier(from) && !_galaxy.IsFrontier(to)) return null;
        // The distance is read from the frontier end's table, since that is the one Hops builds by
        // its own search.
        int far = _galaxy.IsFrontier(from) ? Hops(from)[to] : Hops(to)[from];
        if (far < 0 || far > Config.HaulMaxJumps + 2) return null;
        return _galaxy.JumpRoute(from, to, null);
    }

    /// <summary>
    /// Destination is set even when no route is found; the route then stays empty and NextLeg tries
    /// again later.
    /// </summary>
    private void SetDestination(Npc n, uint system, uint body)
    {
        n.DestSystem = system;
        n.DestBody = body;
        n.Route.Clear();
        if (system != n.System)
        {
            var route = _galaxy.Route(n.System, system, null) ?? FrontierRoute(n.System, system);
            // The first entry of a route is the current system, so it is skipped.
            if (route is not null) n.Route.AddRange(route.Skip(1));
        }
        // GateDetour runs last, after the route is rebuilt.
        GateDetour(n, system, body);
    }

    /// <summary>
    /// Earn runs first; then a living leg, or a camp leg for a ship in a camp, can claim the turn
    /// before the role logic runs. The random stream uses purpose 4, so it differs from planning's
    /// stream on the same tick.
    /// </summary>
    private void NextLeg(Npc n, long tick, Vec2 at)
    {
        Earn(n, tick);
        if (LivingLeg(n, tick, at)) return;
        if (n.CampId != 0 && CampLeg(n, tick, at)) return;
        var rng = Rng(n, tick, 4);
        var sys = Sys(n.System);
        switch (n.Role)
        {
            case NpcRole.Hauler:
            {
                // A hauler with nowhere to go and a home body heads home.
                if (!n.HasDest && n.HomeBody != 0) SetDestination(n, n.Home, n.HomeBody);
                if (n.System != n.DestSystem)
                {
                    // A stale head equal to the current system is dropped before jumping.
                    if (n.Route.Count > 0 && n.Route[0] == n.System) n.Route.RemoveAt(0);
                    if (n.Route.Count > 0)
                    {
                        JumpTo(n, tick, at, n.Route[0]);
                        n.Route.RemoveAt(0);
                        return;
                    }
                }
                // With an empty route but still in the wrong system, the route is rebuilt once and
                // tried again.
                if (n.HasDest && n.System != n.DestSystem) SetDestination(n, n.DestSystem, n.DestBody);
                if (n.System != n.DestSystem && n.Route.Count > 0)
                {
                    JumpTo(n, tick, at, n.Route[0]);
                    n.Route.RemoveAt(0);
                    return;
                }
                // Reached when in the destination system or when no route exists; either way it
                // cruises to dock at the destination body here.
                Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.DestBody), n.DestBody);
                return;
            }
            case NpcRole.Miner:
            {
                if (n.HasDest)
                {
                    if (n.System != n.DestSystem)
                    {
                        if (n.Route.Count > 0 && n.Route[0] == n.System) n.Route.RemoveAt(0);
                        // An empty route outside the destination system triggers a rebuild before
                        // giving up on the destination.
                        if (n.Route.Count == 0) SetDestination(n, n.DestSystem, n.DestBody);
                        if (n.Route.Count > 0)
                        {
                            JumpTo(n, tick, at, n.Route[0]);
                            n.Route.RemoveAt(0);
                            return;
                        }
                    }
                    else if (n.DestBody != 0 && n.Ore.Total > 0)
                    {
                        Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.DestBody), n.DestBody);
                        return;
                    }
                    // Reaching the destination system empty-handed, or failing to route, clears
                    // the destination and drops into normal mining.
                    n.DestSystem = uint.MaxValue;
                    n.DestBody = 0;
                }
                // Docks at home when the system has no belts or the hold is within half a tonne of
                // full.
                if (sys.Belts.Count == 0 || n.Ore.Total >= Config.HoldTonnes - 0.5)
                {
                    Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.HomeBody), n.HomeBody);
                    return;
                }
                var belt = sys.Belts[(int)(rng.Next() % (ulong)sys.Belts.Count)];
                int angle = rng.NextAngle();
                // The radius is a uniform fraction of half the belt's width, so sites fall within
                // that distance of the belt centre.
                double radius = belt.RadiusAcross * 0.5 * rng.NextDouble();
                var site = belt.Centre
                    + new Vec2(FixedAngle.Cos(angle) * radius, FixedAngle.Sin(angle) * radius);
                Cruise(n, tick, at, CruiseGoal.Belt, site, 0);
                return;
            }
            case NpcRole.Salvager:
            {
                // Come home when the hold is half full, or now and then at random.
                if (n.HomeBody != 0 && (n.Ore.Total >= Config.HoldTonnes * 0.5
                    || rng.NextDouble() < GateHaulShare))
                {
                    Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.HomeBody), n.HomeBody);
                    return;
                }
                // Otherwise search for wrecks near a transit point.
                var lanes = _galaxy.Neighbours(n.System);
                Vec2 here;
                // With lanes present, about 60% of legs search a belt rim; with no lanes and a
                // belt, always the rim; with neither, the ship searches where it stands.
                if (sys.Belts.Count > 0 && (lanes.Count == 0 || rng.NextDouble() < 0.6))
                {
                    // Or just outside the rim of a belt.
                    var b = sys.Belts[(int)(rng.Next() % (ulong)sys.Belts.Count)];
                    int a = rng.NextAngle();
                    // The rim point lies GateExit beyond the belt's larger radius along a random
                    // heading.
                    here = b.Centre + new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a))
                        * (Math.Max(b.RadiusAlong, b.RadiusAcross) + GateExit);
                }
                else
                {
                    here = lanes.Count > 0 ? sys.TransitPoint(Sys(lanes[(int)(rng.Next() % (ulong)lanes.Count)])) : at;
                }
                Cruise(n, tick, at, CruiseGoal.Wrecks, here, 0);
                return;
            }
            case NpcRole.Patrol when n.Garrison:
                Cruise(n, tick, at, CruiseGoal.Waypoint, GuardPoint(n, rng), 0);
                return;
            case NpcRole.Patrol:
                // When PatrolGateLeg returns true it has handled the leg.
                if (PatrolGateLeg(n, tick, at)) return;
                // One in five puts in at home; the rest patrol.
                if (rng.NextDouble() < 0.2 && n.HomeBody != 0)
                { Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.HomeBody), n.HomeBody); return; }
                Cruise(n, tick, at, CruiseGoal.Waypoint, PatrolPoint(n, rng), 0);
                return;
            default:
            {
                // Raiders roam near the lane gates; some jump out to a low-security
                // neighbour.
                n.DestSystem = uint.MaxValue;
                var lanes = Lanes(n);
                // Neighbours at or below the pirate security threshold count as unpatrolled jump
                // targets.
                var unpatrolled = lanes.Where(s => Security(s) <= Config.PirateSecurity + 1e-9).ToArray();
                if (unpatrolled.Length > 0 && rng.NextDouble() < GatePatrolShare)
                {
                    // Only a plain raider leaves the system: one with no agent, not resident and
                    // not in a camp; others stay and roam.
                    if (n.Agent is null && !n.Resident && n.CampId == 0)
                    { JumpTo(n, tick, at, unpatrolled[(int)(rng.Next() % (ulong)unpatrolled.Length)]); return; }
                }
                var gate = lanes.Count > 0 ? sys.TransitPoint(Sys(lanes[(int)(rng.Next() % (ulong)lanes.Count)])) : Vec2.Zero;
                int heading = rng.NextAngle();
                double u = rng.NextDouble();
                if (_galaxy.IsProtectedCore(n.System))
                {
                    // In the protected core a raider keeps clear of the arrival points;
                    // when no clear point is found, a plain raider leaves through a
                    // low-security lane.
                    var (outer, trafficked) = LawProwlPoint(sys, lanes, gate, heading, u);
                    if (!trafficked && unpatrolled.Length > 0 && n.Agent is null && !n.Resident && n.CampId == 0)
                    { JumpTo(n, tick, at, unpatrolled[(uint)heading % (uint)unpatrolled.Length]); return; }
                    Cruise(n, tick, at, CruiseGoal.Waypoint, outer, 0);
                    return;
                }
                // The point lies 1500 to 5500 units from a random gate, or from the origin when
                // there are no lanes.
                double dist = 1500 + 4000 * u;
                var point = gate + new Vec2(FixedAngle.Cos(heading) * dist, FixedAngle.Sin(heading) * dist);
                // A point within StarKeepOut + 500 of the centre falls back to the gate itself.
                if (point.Length < sys.StarKeepOut + 500) point = gate;
                double reach = sys.Edge - 3000;
                // A point past Edge - 3000 is scaled back along its own direction to that radius.
                if (point.Length > reach) point *= reach / point.Length;
                Cruise(n, tick, at, CruiseGoal.Waypoint, point, 0);
                return;
            }
        }
    }

    // A point out toward the edge along the heading, at least ArrivalStandOff from
    // every arrival point if possible; otherwise the point on the outer ring that is
    // farthest from them, flagged as not free.
    private (Vec2 Point, bool Free) LawProwlPoint(StarSystem sys, IReadOnlyList<uint> lanes,
        Vec2 end, int angle, double u)
    {
        // Each lane adds two arrival points, the plain one and the one at OrbitNow. With no lanes
        // Gap returns double.MaxValue, so the first point is always free.
        var arrivals = new List<Vec2>(lanes.Count * 2);
        double Gap(Vec2 n)
        {
            double best = double.MaxValue;
            foreach (var q in arrivals)
                best = Math.Min(best, (n - q).Length);
            return best;
        }
        foreach (uint to in lanes)
        {
            arrivals.Add(sys.ArrivalPoint(Sys(to)));
            arrivals.Add(sys.ArrivalPoint(Sys(to), OrbitNow));
        }
        double outermost = arrivals.Count == 0 ? 0 : arrivals.Max(a => a.Length);
        // Aims along the end point when it is more than one unit from the origin, else along the
        // heading.
        var dir = end.Length > 1 ? end * (1 / end.Length) : new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        double reach = sys.Edge - 3000;
        // Distance is past the outermost arrival by the stand-off, EdgeKeep and 500, plus up to
        // 3000 at random, capped at the reach; then it is shifted EdgeKeep along the heading.
        var point = dir * Math.Min(outermost + ArrivalStandOff + EdgeKeep + 500
            + 3000 * u, reach)
            + new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * EdgeKeep;
        if (Gap(point) >= ArrivalStandOff) return (point, true);
        var best = point;
        double bestGap = Gap(point);
        // Fallback samples 32 points on the reach ring, 2048 angle units apart starting at the
        // heading, and keeps the one farthest from any arrival.
        for (int i = 0; i < 32; i++)
        {
            int a = angle + i * 65536 / 32;
            var cand = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * reach;
            double gap = Gap(cand);
            if (gap > bestGap) { bestGap = gap; best = cand; }
        }
        return (best, bestGap >= ArrivalStandOff);
    }

    private void JumpTo(Npc n, long tick, Vec2 at, uint next)
    {
        // A hop to a system that no lane from here reaches goes by a gate.
        if (_gatesIn.Count > 0 && n.Work is null && GateToward(n.System, next) is { } g
            && !Lanes(n).Contains(next))
        {
            GateTo(n, tick, at, g);
            return;
        }
        // A lane jump clears any gate marker and records the next system before cruising to the
        // lane slot.
        n.ViaGate = 0;
        n.NextSystem = next;
        Cruise(n, tick, at, CruiseGoal.Jump, LaneSlot(n, LaneEnd(n, Sys(n.System), Sys(next))), 0);
    }

    /// <summary>
    /// first is true for an initial spawn and false for a replacement, which bumps the generation
    /// and logs a Replaced event.
    /// </summary>
    private void Reborn(Npc n, long tick, bool first = true)
    {
        // An agent that cannot find a home goes dormant instead of respawning.
        if (n.Agent is not null && !PickAgentHome(n, tick)) { Dormant(n, tick); return; }
        // An escort is rehomed to its living ward's system and main body.
        if (n.Escorting != 0)
        {
            var ward = NpcById(n.Escorting);
            if (ward is not null && ward.Activity != NpcActivity.Dead)
            {
                n.Home = ward.System;
                n.HomeBody = MainBody(ward.System);
            }
        }

        if (!first)
        {
            n.Generation++;
            Event(new TrafficEvent(tick, TrafficEventKind.Replaced, n.Id, 0, n.Home));
        }
        // A celebrity keeps its name.
        var named = Rng(n, 0, 5);
        if (n.Celebrity == 0)
        {
            ulong first0 = named.Next(), second = named.Next();
            n.Name = NameOf(n, first0, second);
        }

        // Pick a hull, except for celebrities, patrol group members and residents.
        if (n.Celebrity == 0 && n.PatrolGroup == 0 && !n.Resident)
        {
            ulong h = named.Next();
            if (n.PeopleAgent < 0 && n.Agent is null)
            {
                var origin = _galaxy.RegionOf(n.Home)?.Origin ?? "sol";
                n.Hull = Muster.Pick(origin, n.Faction, n.Role,
                    DangerAt(n.Home), h, MetWith?.Invoke(origin),
                    n.Role == NpcRole.Pirate ? Muster.RaiderMixAt(_galaxy, n.Home) : null).Item1;
            }
            else
            {
                IReadOnlyList<string> hulls = n.PeopleAgent >= 0 ? PeopleAgents[n.PeopleAgent].Hulls
                    : RoleHulls.ForAgent(n.Agent.Value, _galaxy.RegionOf(n.Home)?.Origin ?? "sol");
                // An empty hull list gives an empty hull name.
                n.Hull = hulls.Count == 0 ? "" : hulls[(int)(h % (ulong)hulls.Count)];
            }
        }
        ReplaceEarnedHull(n);
        if (n.Progress is not null) n.Progress.LastTick = tick;
        n.System = n.Home;
        // A newborn ship is whole.
        n.HullShare = 1;
        n.Cargo = null;
        n.CargoTonnes = 0;
        n.Ore = default;
        n.Route.Clear();
        n.DestSystem = uint.MaxValue;
        n.DestBody = n.NextSystem = 0;
        n.ViaGate = 0;
        if (n.HomeBody != 0)
        {
            n.Body = n.HomeBody;
            n.Activity = NpcActivity.Docked;
            n.Goal = CruiseGoal.None;
            n.From = n.To = BodyPosition(n.System, n.HomeBody);
            n.Start = tick;
            // A first spawn stays docked for a random time under 4 × DockTicks, which spreads out
            // departures; a replacement waits exactly DockTicks.
            n.End = tick + (first ? (long)(named.Next() % (ulong)(Config.DockTicks * 4)) : Config.DockTicks);
            // A plain hauler plans its first run from the home market.
            if (n.Role == NpcRole.Hauler && n.Celebrity == 0 && n.Agent is null
                && _marketAt(n.System, n.Body) is { } spawnHomeA)
            { PlanHaul(n, spawnHomeA, tick); return; }
        }
        else
        {
            // A ship without a home body starts already under way.
            var sys = Sys(n.System);
            var lanes = Lanes(n);
            // Start point: a guard point for garrison ships, a camp guard point for camp members,
            // else a random transit point, else 2000 units past the star keep-out.
            var point = n.Garrison ? GuardPoint(n, named) : n.CampId != 0 ? CampGuardPoint(n, 500, 0)
                : lanes.Count > 0
                    ? sys.TransitPoint(Sys(lanes[(int)(named.Next() % (ulong)lanes.Count)]))
                    : new Vec2(0, sys.StarKeepOut + 2000);
            n.Activity = NpcActivity.Docked;
            n.From = n.To = point;
            NextLeg(n, tick, point);
        }
    }

    /// <summary>
    /// The pirate-holder flag is only tested for system ids at or beyond Systems.Count.
    /// </summary>
    public int DangerAt(uint system) =>
        Muster.DangerTier(_galaxy.OpenBand(system),
            system >= _galaxy.Systems.Count && Holders.IsPirate(Holders.At(_galaxy, system)));

    private AsteroidFieldSpec FirstBelt(Npc n)
    {
        var belts = Sys(n.System).Belts;
        // The belt is chosen by ship id modulo the belt count, so the same ship in the same system
        // always gets the same belt.
        return belts.Count > 0 ? belts[(int)(n.Id % (uint)belts.Count)] : null;
    }

    private static OreType MainOre(AsteroidFieldSpec belt)
    {
        // Index of the largest mix share; ties keep the lower index, and an empty mix gives 0.
        int best = 0;
        for (int i = 1; i < belt.Mix.Length; i++)
            if (belt.Mix[i] > belt.Mix[best]) best = i;
        return (OreType)best;
    }

    public Vec2 BodyPosition(uint system, uint body) =>
        Sys(system).BodyPositionAt(body, OrbitNow) ?? Vec2.Zero;

    /// <summary>
    /// Non-frontier tables come from the galaxy and are cached without limit. Frontier tables come
    /// from a bounded breadth-first search with a separate, size-capped cache.
    /// </summary>
    private int[] Hops(uint system)
    {
        if (_hops.TryGetValue(system, out var hops)) return hops;
        if (!_galaxy.IsFrontier(system)) return _hops[system] = _galaxy.Hops(system);
        if (_frontierHops.TryGetValue(system, out hops)) return hops;

        // Breadth-first out to a little past the haul range.
        hops = new int[_galaxy.AllCount];
        Array.Fill(hops, -1);
        hops[system] = 0;
        var ring = new List<uint> { system };
        // The search stops at HaulMaxJumps + 2; systems beyond it stay -1.
        for (int depth = 1; depth <= Config.HaulMaxJumps + 2 && ring.Count > 0; depth++)
        {
            var next = new List<uint>();
            foreach (var s in ring)
                foreach (var t in _galaxy.JumpNeighbours(s))
                    if (t < hops.Length && hops[t] < 0) { hops[t] = depth; next.Add(t); }
            ring = next;
        }
        // When the frontier cache reaches PatrolGroupsPerCiv entries, the lowest system id is
        // evicted to make room.
        if (_frontierHops.Count >= PatrolGroupsPerCiv) _frontierHops.Remove(_frontierHops.Keys.Min());
        return _frontierHops[system] = hops;
    }

    /// <summary>
    /// Systems with no recorded raid pressure default to 1.0.
    /// </summary>
    private double PressureAt(uint system) => State.RaidPressure.TryGetValue(system, out var p) ? p : 1.0;

    // Danger tier per system, memoised.
    private int Danger(uint system)
    {
        if (!_danger.TryGetValue(system, out int tier)) _danger[system] = tier = DangerAt(system);
        return tier;
    }

    // What a run must clear before a hauler takes it: a flat floor without risk margins,
    // the danger it crosses with them, and a small fixed margin for a smuggler.
    private double HaulMargin(uint from, uint to, bool smuggler)
    {
        if (smuggler) return 0.05;
        return Config.RiskMargins ? RiskMargin(Math.Max(Danger(from), Danger(to)))
            : Config.HaulMinMargin;
    }

    // Share of a run's value held back for risk, growing with the danger tier.
    public static double RiskMargin(int danger) => 0.15 + GateHaulShare * Math.Clamp(danger - 1, 0, 5) / 5;

    /// <summary>
    /// Cost grows linearly with jumps and with the fraction of the hold in use, capped at a full
    /// hold. For example, 3 jumps half full costs 1.5 × HaulCostPerJump; zero jumps cost nothing.
    /// </summary>
    private double HaulCost(int jumps, double tonnes) =>
        jumps > 0 ? jumps * Config.HaulCostPerJump * Math.Min(1.0, tonnes / Math.Max(1, Config.HoldTonnes)) : 0;

    /// <summary>
    /// The stream is fixed by seed, ship id, tick, purpose and generation. The generation is
    /// shifted left 8 bits, so purposes under 256 never collide with it.
    /// </summary>
    private SplitMix Rng(Npc n, long tick, ulong purpose)
        => new(SplitMix.Mix(_seed ^ n.Id, (ulong)tick, purpose | ((ulong)n.Generation << 8)));

    private void Event(TrafficEvent e)
    {
        _events.Add(e);
        // Once the log passes 512 entries, the oldest 256 are dropped at once rather than one at a
        // time.
        if (_events.Count > 512) _events.RemoveRange(0, 256);
    }
}
