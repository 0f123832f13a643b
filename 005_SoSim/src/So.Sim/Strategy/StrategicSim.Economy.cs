/*
 * Runs one tick of the strategic economy, and also holds threat memory, pact bookkeeping and the
 * settle and trade checks. Economy first sums every system into reused per-civ arrays: five-good
 * production rows, alloy capacity, staffing, wages, the best system to build up and the poorest
 * one to drop. It then walks each living civ to mint, smelt, consume, pay upkeep, update its
 * stats, set prices and spend through Arm, BuildUp and Support. The _need, _mintDay and _upkeepDay
 * values it writes are read on the next tick and by CanSettle and TradePair, which reject civs
 * whose id lies beyond the last pass's _needCivs. Threats carry a tick stamp and decay only when
 * read, and _threatIdx and _pactIdx mirror State.Threats and State.Pacts and are rebuilt by
 * LoadMind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Economy;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

public sealed partial class StrategicSim : ITrafficPurse
{
    /// <summary>
    /// One economy tick. Systems drift in unrest and prosperity and produce goods. Each living civ
    /// then mints coin, smelts alloy, feeds its people, pays upkeep, sets prices and spends its
    /// spare treasury on hulls, works and support ships.
    /// </summary>
    private void Economy()
    {
        FillEconomy();
        int civCount = State.Civs.Count;
        const int groups = 5;
        // The buffers grow only when the civ count outgrows them. Each holds one slot per civ, and
        // _prod and _need hold five goods per civ, so civ i's goods sit at i*5 to i*5+4.
        if (_prod.Length < civCount * groups)
        {
            // Allocation doubles the civ count, with a floor of 16, so a few new civs do not force
            // a reallocation each tick. Growing discards the old contents, including last tick's
            // _need.
            int size = Math.Max(16, civCount * 2);
            _prod = new double[size * groups];
            _need = new double[size * groups];
            _alloyCap = new double[size];
            _worksSum = new double[size];
            _habitat = new double[size];
            _wages = new double[size];
            _bestScore = new double[size];
            _poorMargin = new double[size];
            _mintDay = new double[size];
            _upkeepDay = new double[size];
            _bestBuild = new int[size];
            _poorest = new int[size];
            _farPort = new int[size];
            _yards = new int[size];
            _ports = new int[size];
            _worked = new int[size];
        }
        // Only the rows in use are cleared, and _need is not cleared here. The alloy target below
        // therefore reads the needs written on the previous tick.
        Array.Clear(_prod, 0, civCount * groups);
        for (int i = 0; i < civCount; i++)
        {
            _popCap[i] = 0.0;
            _unrestSum[i] = 0.0;
            _alloyCap[i] = 0.0;
            _worksSum[i] = 0.0;
            _wages[i] = 0.0;
            _habitat[i] = 0.0;
            // -1 marks "no system chosen". _bestScore starts at 0 so that only a build with a
            // positive gain is picked, and _poorMargin starts at MaxValue so that the first
            // eligible system always wins.
            _bestBuild[i] = -1;
            _bestScore[i] = 0.0;
            _poorest[i] = -1;
            _poorMargin[i] = double.MaxValue;
            _farPort[i] = -1;
            _yards[i] = 0;
            _ports[i] = 0;
            _worked[i] = 0;
        }
        // A civ counts as at war if it is on either side of any civ war or any player war.
        var atWar = new bool[civCount];
        foreach (var war in State.Wars) { atWar[war.A] = true; atWar[war.B] = true; }
        foreach (var playerWar in State.PlayerWars)
            if (playerWar.Civ < civCount) atWar[playerWar.Civ] = true;
        // Runs before the system loop, which reads _dist for each system and _maxDist for each
        // owner.
        Distances();

        var systems = State.Systems;
        for (int s = 0; s < systems.Length; s++)
        {
            var cell = systems[s];
            double richness = Map.Richness[s];
            if (cell.Owner < 0)
            {
                // An unowned system calms by 0.01 a tick down to zero, and its prosperity closes
                // 1% of the gap to half its richness each tick. It also loses all its works.
                cell.Unrest = Math.Max(0.0, cell.Unrest - 0.01);
                cell.Prosperity += (richness * 0.5 - cell.Prosperity) * 0.01;
                cell.Works = 0;
                continue;
            }
            int owner = cell.Owner;
            var civ = State.Civs[owner];
            var fit = FitOf(civ);
            // For example, richness 1.0 under blockade with unrest 0.5 gives a target of
            // 1.0*0.4*0.75 = 0.3, and prosperity closes 2% of the gap each tick.
            double prosperityTarget = richness * (cell.Blockaded ? 0.4 : 1.0) * (cell.Front ? 0.6 : 1.0) * (1.0 - 0.5 * cell.Unrest);
            cell.Prosperity += (prosperityTarget - cell.Prosperity) * 0.02;
            int dist = _dist[s];
            // Reach runs from 0 at the nearest system to 1 at the owner's farthest one, so strain
            // raises unrest most at the edges.
            double reach = (double)dist / Math.Max(1, _maxDist[owner]);
            // A civ at peace with tax 0.2, no strain and stability 1 gets 0.001 - 0.003 - 0.003 =
            // -0.005, so its unrest falls. War, fronts, blockades, high tax and strain push the
            // sum positive.
            double drift = (atWar[owner] ? 0.0015 : 0.0) + (cell.Front ? 0.004 : 0.0) + (cell.Blockaded ? 0.004 : 0.0)
                + (civ.Tax - 0.15) * 0.02 + civ.Strain * 0.012 * reach
                + (s != civ.Capital && civ.Stability < 0.4 ? 0.001 : 0.0) - 0.003 - 0.003 * civ.Stability;
            // A system in rebellion never calms, because its drift is at least +0.002.
            if (cell.Rebellion >= 0) drift = Math.Max(drift, 0.002);
            // A protected system takes half the drift and never goes above 0.6 unrest.
            cell.Unrest = Map.Protected[s]
                ? Math.Clamp(cell.Unrest + drift * 0.5, 0.0, 0.6)
                : Math.Clamp(cell.Unrest + drift, 0.0, 1.0);

            // The clamp keeps WorksOutput indexing in range. The build check below reads works +
            // 1, which is at most maxWorks, which is at most 4.
            int works = Math.Clamp(cell.Works, 0, 4);
            double calm = 1.0 - cell.Unrest;
            double output = CivEconomy.WorksOutput[works] * calm * (cell.Blockaded ? 0.4 : 1.0) * (cell.Front ? 0.6 : 1.0) * Weight(s);
            var yield = Map.Yield[s];
            double fitness = fit.Of(in yield);
            // In a civ's row, slots 0 to 2 take ore, rare and volatiles, and slot 3 takes food
            // from fitness. Slot 4 gets no production here, because alloy enters stock only
            // through smelting.
            int row = owner * groups;
            _prod[row] += yield.Ore * output;
            _prod[row + 1] += yield.Rare * output;
            _prod[row + 2] += yield.Volatiles * output;
            _prod[row + 3] += fitness * 20.0 * output;
            // Each work level above the first adds 20 alloy a day of smelting capacity, scaled
            // down by unrest.
            _alloyCap[owner] += Math.Max(0, works - 1) * 20.0 * calm * Weight(s);
            // This is the staffing load: a system needs people for works + 1 levels, so even an
            // unworked system counts once.
            _worksSum[owner] += (works + 1) * Weight(s);
            double wages = WagesOf(s);
            _wages[owner] += wages;
            _habitat[owner] += HabitatPop * Weight(s);
            // Population room comes from habitat plus one third of the food the system could feed
            // at its current works level.
            _popCap[owner] += (HabitatPop + fitness * 20.0 * CivEconomy.WorksOutput[works] / 3.0) * Weight(s);
            _unrestSum[owner] += cell.Unrest;
            // The cumulative counts match the thresholds in BuildUp: level 2 opens a market and
            // level 3 a yard. Arm requires at least one yard, and Support sizes its fleets from
            // these counts.
            if (works >= 1) _worked[owner]++;
            if (works >= 2) _ports[owner]++;
            if (works >= 3) _yards[owner]++;

            double value = CivEconomy.ValueFor(in fit, in yield) * CivEconomy.MintPerValue * Config.MintScale * Weight(s);
            // Only the capital and systems with richness of at least 0.8 may reach level 4. Every
            // other system stops at 3.
            int maxWorks = s == civ.Capital || Map.Richness[s] >= 0.8 ? 4 : 3;
            if (works < maxWorks)
            {
                // The score is the extra coin the next level would mint, less this level's wages
                // spread over works + 1 levels. The highest positive score across the civ becomes
                // its BuildUp target.
                double gain = value * calm * (CivEconomy.WorksOutput[works + 1] - CivEconomy.WorksOutput[works]) - wages / (works + 1);
                if (gain > _bestScore[owner]) { _bestScore[owner] = gain; _bestBuild[owner] = s; }
            }
            // The capital, protected systems and player-held systems are never candidates for
            // abandonment or port decay.
            if (s != civ.Capital && !Map.Protected[s] && !cell.PlayerHeld)
            {
                double margin = value * CivEconomy.WorksOutput[works] * calm - wages;
                // The system with the worst margin of coin minus wages is chosen, and ties go to
                // the higher system index.
                if (margin < _poorMargin[owner] || margin == _poorMargin[owner] && s > _poorest[owner])
                {
                    _poorMargin[owner] = margin;
                    _poorest[owner] = s;
                }
                // This tracks the working port farthest from the capital. On a tie the earlier
                // system is kept.
                if (works >= 2 && (_farPort[owner] < 0 || dist > _dist[_farPort[owner]]))
                    _farPort[owner] = s;
            }
        }
        // This records how many civs have valid per-civ data this tick. CanSettle and TradePair
        // check ids against it.
        _needCivs = civCount;
        ThreatIn();

        double perTick = 1.0 / TicksPerDay;
        double mintDial = 1.0;
        // With a target set, the dial rescales all minting so the world's coin tends toward
        // MintTarget per system. The projection here leaves out MintScale.
        if (Config.MintTarget > 0.0)
        {
            double total = 0.0;
            foreach (var civ in State.Civs)
            {
                if (!civ.Alive || civ.Stock == null || civ.Fleet == null) continue;
                // If population is half of what the works need, staffing is 0.5. Staffing never
                // falls below 0.25, so an empty civ still produces a quarter.
                double staffed = Math.Clamp(civ.Population / Math.Max(1e-9, PopPerWorks * _worksSum[civ.Id]), 0.25, 1.0);
                double value = 0.0;
                for (int g = 0; g < groups; g++)
                    value += _prod[civ.Id * groups + g] * staffed * CivEconomy.UnitValue[g];
                total += value * CivEconomy.MintPerValue * (civ.Tax / 0.2);
            }
            // For example, a target of 10 on 100 systems against a projected 4000 gives 1000/4000
            // = 0.25, which is clamped up to 0.5.
            if (total > 0.0) mintDial = Math.Clamp(Config.MintTarget * Map.Count / total, 0.5, 2.0);
        }
        MintDial = mintDial;

        foreach (var civ in State.Civs)
        {
            if (!civ.Alive || civ.Stock == null || civ.Fleet == null) continue;
            int id = civ.Id;
            int row = id * groups;
            double[] stock = civ.Stock;
            double[] fleet = civ.Fleet;
            // Military is treated as authoritative. If it has drifted from warships times tier
            // weight, the warship count is rebuilt from it.
            if (Math.Abs(civ.Military - fleet[0] * TierWeight(civ)) > 1e-9 * Math.Max(1.0, civ.Military))
                fleet[0] = civ.Military / TierWeight(civ);

            double staffed = Math.Clamp(civ.Population / Math.Max(1e-9, PopPerWorks * _worksSum[id]), 0.25, 1.0);
            double value = 0.0;
            for (int g = 0; g < groups; g++)
            {
                // Production is scaled in place, so from here on _prod holds staffed output. The
                // stock cap below falls back to that value.
                _prod[row + g] *= staffed;
                value += _prod[row + g] * CivEconomy.UnitValue[g];
            }
            // The rate is per day, and a tax of 0.2 is the neutral point.
            double mint = value * CivEconomy.MintPerValue * Config.MintScale * mintDial * (civ.Tax / 0.2);
            _mintDay[id] = mint;
            // Only the per-tick share is minted, and it is truncated to whole units.
            Mint(civ, (long)(mint * perTick));
            for (int g = 0; g < groups; g++) stock[g] += _prod[row + g] * perTick;
            if (_prod[row + 1] > 0.0) civ.RareIn = Math.Max(civ.RareIn, 5.0);

            // The target is twice last tick's alloy need, with a floor of 140, minus what is
            // already stocked.
            double alloyWanted = 2.0 * Math.Max(140.0, _need[row + 4]) - stock[4];
            // Two ore make one alloy. With capacity 2.5 a tick, ore 4 and a target of 10, smelting
            // makes min(2.5, 4/2, 10) = 2 alloy and uses 4 ore.
            double alloy = Math.Max(0.0, Math.Min(Math.Min(_alloyCap[id] * staffed * perTick, stock[0] / 2.0), alloyWanted));
            stock[0] -= alloy * 2.0;
            stock[4] += alloy;

            double hulls = 0.0;
            // The sum covers all six fleet classes, including colony ships.
            for (int k = 0; k < 6; k++) hulls += fleet[k];
            // Only population above habitat has to be fed, at 3 food a day each.
            double foodDay = Math.Max(0.0, civ.Population - _habitat[id]) * 3.0;
            double alloyDay = _worksSum[id] * 0.6 + hulls * 0.05;
            double fuelDay = hulls * 0.3;
            // Only the food shortfall is kept as hunger. Shortfalls of alloy and fuel are absorbed
            // silently.
            double hunger = Use(stock, 3, foodDay * perTick);
            Use(stock, 4, alloyDay * perTick);
            Use(stock, 2, fuelDay * perTick);
            // Needs are three days of use. The ore need is enough to run smelting at full capacity
            // for three days.
            _need[row + 3] = foodDay * 3.0;
            _need[row + 4] = (alloyDay + 8.0) * 3.0 + 140.0;
            _need[row + 2] = fuelDay * 3.0;
            _need[row] = _alloyCap[id] * 2.0 * 3.0;
            // Rare is needed only from stage 9, which is also the stage at which Arm starts
            // spending it.
            _need[row + 1] = (civ.Stage >= 9 ? 1.0 : 0.0) * 3.0;
            for (int g = 0; g < groups; g++)
            {
                // Stock is capped at twice the need. A good with no need is capped at one day of
                // staffed output, so with no output it is emptied.
                double cap = _need[row + g] > 0.0 ? 2.0 * _need[row + g] : _prod[row + g];
                if (stock[g] > cap) stock[g] = cap;
            }

            double upkeep = _wages[id];
            for (int k = 0; k < 6; k++) upkeep += fleet[k] * CivEconomy.ShipWage[k];
            _upkeepDay[id] = upkeep;
            // Upkeep is wages plus per-class ship wages per day. Only whole units are charged each
            // tick.
            long due = (long)(upkeep * perTick);
            long unpaid = due - Burn(civ, due);
            // Shortfall is the unpaid fraction of the bill or a quarter of hunger, whichever is
            // larger. A zero bill counts as fully paid.
            double shortfall = Math.Max(due > 0 ? (double)unpaid / due : 0.0, 0.25 * hunger);
            // Strain is a slow moving average, with 2% weight on this tick's shortfall.
            civ.Strain = civ.Strain * 0.98 + 0.02 * shortfall;
            // Each unpaid tick adds one to the deficit count, and each paid tick takes off two.
            // The count never goes below zero.
            civ.DeficitTicks = unpaid > 0 ? civ.DeficitTicks + 1 : Math.Max(0, civ.DeficitTicks - 2);
            // The headline fires at 25% hunger, or after a quarter of a day of unpaid ticks, and
            // hunger wins the wording.
            if (civ.Alive && civ.Systems > 0 && (hunger >= 0.25 || civ.DeficitTicks >= TicksPerDay / 4))
                Headline(NewsKind.Hardship, id, -1, civ.Capital, hunger >= 0.25
                    ? civ.Name + " goes hungry: its people are short of food"
                    : civ.Name + " cannot pay its upkeep: its far ports begin to decay");
            // Strain wears every fleet class down by up to 0.4% a tick.
            if (civ.Strain > 1e-6)
                for (int k = 0; k < 6; k++) fleet[k] *= 1.0 - 0.004 * civ.Strain;

            double popCap = Math.Max(1.0, _popCap[id]);
            // Growth is logistic at 0.2% a tick. Pop 50 with room for 100 and no hunger gains
            // 0.002*50*0.5 = 0.05, and hunger subtracts up to 0.3% of population. Population never
            // drops below 0.1.
            civ.Population = Math.Max(0.1, civ.Population + 0.002 * civ.Population * (1.0 - civ.Population / popCap) - 0.003 * hunger * civ.Population);
            // Weariness rises by one step for each war and each player war the civ is in. At peace
            // it recovers by a fixed amount.
            civ.WarWeariness = atWar[id]
                ? Math.Min(1.0, civ.WarWeariness + WearPerWar * (WarsOf(id) + PlayerWarsOf(id)))
                : Math.Max(0.0, civ.WarWeariness - WearRecovery);
            double unrest = civ.Systems > 0 ? _unrestSum[id] / civ.Systems : 0.0;
            // Stability is recomputed from scratch each tick from mean system unrest, strain and
            // weariness.
            civ.Stability = Math.Clamp(1.0 - 1.2 * unrest - 0.5 * civ.Strain - 0.3 * civ.WarWeariness, 0.0, 1.0);
            // Tax eases 0.2% of the way toward 0.2 each tick.
            civ.Tax += (0.2 - civ.Tax) * 0.002;
            var persona = civ.Personality ?? new CivPersonality();
            // The treasury term stops adding once the treasury reaches 294000, where it caps at
            // 0.3.
            civ.Expansion = Math.Clamp(0.8 * civ.Population / popCap + Math.Min(0.3, civ.Treasury / 980000.0) + 0.2 * (persona.Expand - 1.0), 0.0, 1.5);
            // Any treasury above TreasuryCapDays of minting is burned away.
            double treasuryCap = CivEconomy.TreasuryCapDays * mint;
            if (civ.Treasury > treasuryCap) Burn(civ, civ.Treasury - (long)treasuryCap);

            // A price at or below zero is seeded directly from stock and need. Later ticks step
            // from the previous price.
            civ.Prices ??= new double[groups];
            for (int g = 0; g < groups; g++)
                civ.Prices[g] = civ.Prices[g] <= 0.0
                    ? CivEconomy.Price(g, stock[g], _need[row + g])
                    : CivEconomy.PriceStep(civ.Prices[g], g, stock[g], _need[row + g]);

            // The plan slots read here are 1 for building, 2 for exploring and 3 for arming.
            Span<double> plan = Plan(civ, persona, atWar[id], mint, upkeep);
            // Five days of upkeep and the capital reserve are held back, and only the rest is
            // spendable.
            double spare = civ.Treasury - 5.0 * upkeep - CapitalReserve(civ);
            if (spare > 0.0)
            {
                // Each tick spends 0.2% of the spare treasury, so spending tapers as the treasury
                // drains.
                double budget = spare * 0.002;
                // Threat raises the military target. For example, threat 0.5 asks for 1.5 times
                // the base target.
                double shipsWanted = CivEconomy.MilitaryTarget(Weighted(civ), persona.Fight, atWar[id]) * (1.0 + _threatIn[id]) - civ.Military;
                // A civ below its home fleet arms with at least half the budget, whatever its plan
                // says.
                double armBudget = budget * Math.Max(plan[3], civ.Military < HomeFleet(civ) ? 0.5 : 0.0);
                // At peace, a civ whose upkeep already exceeds ArmMargin times its minting and
                // that holds its home fleet stops arming.
                if (!atWar[id] && upkeep > ArmMargin * mint && civ.Military >= HomeFleet(civ)) armBudget = 0.0;
                double buildBudget = budget * plan[1];
                // Arming is capped at the cost of the ships still wanted, at 79625 a military
                // point. Building gets 75% of the build share and support ships get the rest, with
                // exploring funded separately.
                double spent = Arm(civ, Math.Min(armBudget, Math.Max(0.0, shipsWanted) * 79625.0))
                    + BuildUp(civ, buildBudget * 0.75)
                    + Support(civ, buildBudget * 0.25, budget * plan[2]);
                // Tech grows with the fraction of a day's minting spent this tick, capped at 1,
                // and each gain shrinks as tech rises.
                civ.Tech += 0.0002 * Math.Min(1.0, spent * TicksPerDay / Math.Max(1.0, mint)) / (1.0 + civ.Tech);
            }
            // Colony ships fade by one day's share each tick.
            fleet[5] *= 1.0 - perTick;
            SyncMilitary(civ);
            // Each full day spent in deficit removes one work level from the farthest port.
            if (civ.DeficitTicks > 0 && civ.DeficitTicks % TicksPerDay == 0 && _farPort[id] >= 0)
                systems[_farPort[id]].Works--;
            // After 288 deficit ticks the poorest system is dropped. Taking off 72 means a civ
            // that stays unpaid drops another system every 72 ticks.
            if (civ.DeficitTicks >= 288 && _poorest[id] >= 0)
            {
                Abandon(civ, _poorest[id]);
                civ.DeficitTicks -= 72;
            }
        }
    }

    /// Draws from one stock group; returns the share of the draw that could not be met.
    private static double Use(double[] stock, int group, double amount)
    {
        // For example, a stock of 3 against a draw of 4 empties the stock and returns 0.25.
        if (amount <= 0.0) return 0.0;
        if (stock[group] >= amount) { stock[group] -= amount; return 0.0; }
        double unmet = (amount - stock[group]) / amount;
        stock[group] = 0.0;
        return unmet;
    }

    /// <summary>
    /// Warships cost 79625 times tier weight and 12 alloy each, and are bought in fractions. Arming
    /// needs a yard. The return value is the coin actually burned.
    /// </summary>
    private double Arm(Civ c, double credits)
    {
        if (_yards[c.Id] == 0 || credits <= 0.0) return 0.0;
        double tier = TierWeight(c);
        double[] stock = c.Stock;
        double hulls = Math.Min(credits / (79625.0 * tier), stock[4] / 12.0);
        if (hulls <= 0.0) return 0.0;
        stock[4] -= hulls * 12.0;
        // From stage 9 each hull also uses 0.5 rare, with the stock floored at zero.
        if (c.Stage >= 9) stock[1] = Math.Max(0.0, stock[1] - hulls * 0.5);
        c.Fleet[0] += hulls;
        return Burn(c, (long)(hulls * 79625.0 * tier));
    }

    /// <summary>
    /// Coin builds up in BuildProgress across ticks toward the next level of the current best
    /// system, which costs 159250 and 40 alloy per level being reached. Excess progress carries
    /// over to whatever system is best on a later tick.
    /// </summary>
    private double BuildUp(Civ c, double credits)
    {
        int target = _bestBuild[c.Id];
        if (target < 0 || credits <= 0.0) return 0.0;
        var cell = State.Systems[target];
        double cost = 159250.0 * (cell.Works + 1);
        double alloy = 40.0 * (cell.Works + 1);
        double paid = 0.0;
        if (c.BuildProgress < cost) paid = Burn(c, (long)Math.Min(credits, cost - c.BuildProgress));
        c.BuildProgress += paid;
        // Completion waits for the alloy even when the coin is already paid.
        if (c.BuildProgress >= cost && c.Stock[4] >= alloy)
        {
            c.Stock[4] -= alloy;
            c.BuildProgress -= cost;
            cell.Works++;
            if (cell.Works == 2)
                Headline(NewsKind.PortOpened, c.Id, -1, target, c.Name + " opens a market at " + Map.Names[target]);
            else if (cell.Works == 3)
                Headline(NewsKind.YardOpened, c.Id, -1, target, c.Name + " opens a port and a shipyard at " + Map.Names[target]);
        }
        return paid;
    }

    /// Tops up the support classes toward their targets; the explorer class draws on its own budget.
    private double Support(Civ c, double credits, double explore)
    {
        double[] fleet = c.Fleet;
        double[] stock = c.Stock;
        int id = c.Id;
        // The targets are one survey-class ship plus one per port for class 1, one per worked
        // system for class 2, half the system count for class 3 and the explorer target for class
        // 4. Classes 0 and 5 are not bought here.
        Span<double> target = stackalloc double[] { 0.0, 1 + _ports[id], _worked[id], 0.5 * c.Systems, ExplorerTarget(c), 0.0 };
        double spent = 0.0, explored = 0.0;
        for (int k = 1; k <= 4; k++)
        {
            // Classes 1 to 3 share the credits budget in order, so class 1 is served first. Class
            // 4 draws only on the explore budget.
            double budget = k == 4 ? explore - explored : credits - spent;
            double gap = target[k] - fleet[k];
            if (gap <= 0.0 || budget <= 0.0) continue;
            // Ships cost 24500 and 6 alloy each. With a gap of 3, a budget of 49000 and 30 alloy,
            // 2 ships are bought.
            double count = Math.Min(gap, Math.Min(budget / 24500.0, stock[4] / 6.0));
            if (count <= 0.0) continue;
            stock[4] -= count * 6.0;
            fleet[k] += count;
            long paid = Burn(c, (long)(count * 24500.0));
            if (k == 4) explored += paid; else spent += paid;
        }
        return spent + explored;
    }

    /// <summary>
    /// The base is one explorer. A civ with a candidate gets 2 times its Explore trait more, or 2
    /// more when it has no personality.
    /// </summary>
    public double ExplorerTarget(Civ c) =>
        1.0 + (c.Id < _candidate.Length && _candidate[c.Id] >= 0 ? 2.0 * (c.Personality?.Explore ?? 1.0) : 0.0);

    private void Abandon(Civ c, int system)
    {
        var cell = State.Systems[system];
        // The system becomes unowned and is reset to a calm, empty state. Headlines are
        // rate-limited per civ by HeadlineGapTicks, but the abandon count still rises each time.
        Transfer(system, -1);
        cell.Works = 0;
        cell.Attacker = -1;
        cell.Control = 0.0;
        cell.Unrest = 0.1;
        State.AbandonedSystems++;
        if (State.Tick - c.AbandonNews < HeadlineGapTicks) return;
        c.AbandonNews = State.Tick;
        News(NewsKind.Abandoned, c.Id, -1, system, c.Name + " cannot pay to hold " + Map.Names[system] + " and abandons it");
    }

    public bool CanSettle(Civ c, int target)
    {
        // Reads last pass's per-civ values, so civs not covered by that pass are refused.
        if (c.Stock == null || c.Id >= _needCivs) return false;
        double upkeep = _upkeepDay[c.Id];
        double expand = c.Personality?.Expand ?? 1.0;
        // Expand 1 keeps a full five days of upkeep in reserve, 1.5 keeps half of that, and 2 or
        // more keeps none.
        double reserve = 5.0 * upkeep * Math.Clamp(2.0 - expand, 0.0, 1.0);
        // The 245000 coin and 60 alloy thresholds match what PayColonyShip takes.
        if (c.Treasury - 245000.0 < reserve || c.Stock[4] < 60.0) return false;
        // The distance is one hop past the nearest owned neighbour, or 12 when the civ owns no
        // neighbour.
        int hops = 12;
        foreach (int nb in Map.Neighbours[target])
            if (State.Systems[nb].Owner == c.Id && _dist[nb] + 1 < hops) hops = _dist[nb] + 1;
        double mint = _mintDay[c.Id];
        double gain = SettleValue(c, target) * CivEconomy.WorksOutput[1] * CivEconomy.MintPerValue * Config.MintScale;
        double cost = 3675.0 * (1.0 + 0.15 * hops);
        double slack = Math.Max(0.0, expand - 1.0) * 0.6 * mint;
        // The check compares a day's minting plus the new system's first-level coin against upkeep
        // and the travel cost. Civs with Expand above 1 may run up to 0.6 times a day's minting
        // per point of excess into the red.
        return mint + gain - upkeep - cost >= -slack;
    }

    private void PayColonyShip(Civ c)
    {
        Burn(c, 245000);
        c.Stock[4] -= 60.0;
        c.Fleet[5]++;
    }

    /// The cheaper side of each good sells its surplus to the dearer side when the gap beats the haul.
    private void TradePair(Civ a, Civ b, int lanes)
    {
        if (a.Stock == null || b.Stock == null || a.Id >= _needCivs || b.Id >= _needCivs || !a.Alive || !b.Alive) return;
        double perTick = 1.0 / TicksPerDay;
        var pact = PactOf(a.Id, b.Id);
        bool pacted = pact != null && pact.Kind == PactKind.Trade;
        // Haul defaults to 1 when the pair has no recorded value, and a trade pact doubles lane
        // capacity.
        int haul = _haul.TryGetValue(Key(a.Id, b.Id), out int known) ? known : 1;
        if (pacted) lanes *= 2;
        for (int g = 0; g < 5; g++)
        {
            double priceA = PriceOf(a, g);
            double priceB = PriceOf(b, g);
            // On equal prices, a sells.
            bool aSells = priceA <= priceB;
            Civ seller = aSells ? a : b;
            Civ buyer = aSells ? b : a;
            double low = aSells ? priceA : priceB;
            double high = aSells ? priceB : priceA;
            // A buyer already listed in _ordering for this good skips the trade, as does a gap too
            // small to cover the haul.
            if (_ordering.Contains((buyer.Id, g)) || high - low < CivEconomy.HaulCost(g, haul, pacted)) continue;
            double surplus = seller.Stock[g] - NeedOf(seller, g);
            if (surplus <= 0.0) continue;
            double wanted = 1.5 * NeedOf(buyer, g) - buyer.Stock[g];
            double worth = CivEconomy.UnitValue[g] * CivEconomy.MintPerValue;
            // A buyer with a Trade trait of at least 1.2 that needs nothing still buys cheap
            // goods, at 85% of value or less, up to 20% of its treasury minus the surplus it
            // already holds.
            if (wanted <= 0.0 && (buyer.Personality?.Trade ?? 1.0) >= 1.2 && low <= 0.85 * worth)
                wanted = (0.2 * buyer.Treasury - HeldForResale(buyer)) / low;
            if (wanted <= 0.0) continue;
            double price = (low + high) / 2.0;
            // Each good moves at the midpoint price. The amount is limited by surplus, what the
            // buyer wants, lane value per tick and 10% of the buyer's treasury.
            double amount = Math.Min(Math.Min(surplus, wanted),
                Math.Min(lanes * LaneValuePerDay * perTick / CivEconomy.UnitValue[g], 0.1 * buyer.Treasury / price));
            if (amount <= 1e-9) continue;
            long paid = Pay(buyer.Id, seller.Id, (long)(amount * price));
            if (paid <= 0) continue;
            // The amount is rescaled to what Pay actually moved, so goods and coin stay matched.
            amount = paid / price;
            seller.Stock[g] -= amount;
            Received(buyer, g, amount);
        }
    }

    private double HeldForResale(Civ c)
    {
        double held = 0.0;
        for (int g = 0; g < 5; g++)
            held += Math.Max(0.0, c.Stock[g] - NeedOf(c, g)) * CivEconomy.UnitValue[g] * CivEconomy.MintPerValue;
        return held;
    }

    public List<WhyEntry> WhyLog { get; set; }

    private void LoadMind()
    {
        // Threat keys put the watcher in the high 32 bits and the grabber in the low bits. The
        // uint cast stops a negative grabber id from sign-extending into the watcher half.
        foreach (var t in State.Threats) _threatIdx[(long)t.Watcher << 32 | (uint)t.Grabber] = t;
        foreach (var p in State.Pacts) _pactIdx[Key(p.A, p.B)] = p;
    }

    /// <summary>
    /// Nothing is logged while WhyLog is null.
    /// </summary>
    private void Why(Civ c, string kind, string text, params ReadOnlySpan<CivMind.Input> inputs) =>
        WhyLog?.Add(new WhyEntry(State.Tick, c.Id, kind, text, CivMind.Inputs(inputs)));

    /// <summary>
    /// Each civ acts once a day. The 37-tick stride per id spreads civs across different ticks of
    /// the day.
    /// </summary>
    private bool Turn(Civ c) => (State.Tick + c.Id * 37L) % TicksPerDay == 0;

    /// <summary>
    /// The factor is computed once and cached; a negative _threatFactor means it has not been
    /// computed yet.
    /// </summary>
    private double ThreatFactor => _threatFactor >= 0
        ? _threatFactor : _threatFactor = MarketMath.HalfLifeFactor(30 * TicksPerDay);
    public double ThreatOf(int watcher, int grabber)
    {
        if (!_threatIdx.TryGetValue((long)watcher << 32 | (uint)grabber, out Threat t)) return 0.0;
        // The stored value decays by the per-tick factor for every tick since its stamp.
        return State.Tick == t.Tick
            ? t.Value : t.Value * MarketMath.PowInt(ThreatFactor, State.Tick - t.Tick);
    }
    private void AddThreat(int watcher, int grabber, double amount)
    {
        long key = (long)watcher << 32 | (uint)grabber;
        if (!_threatIdx.TryGetValue(key, out Threat t))
        {
            t = new Threat { Watcher = watcher, Grabber = grabber, Tick = State.Tick };
            _threatIdx[key] = t;
            State.Threats.Add(t);
        }
        // The old value is decayed to now before the new amount is added and the stamp is reset,
        // so stored values stay exact.
        t.Value = ThreatOf(watcher, grabber) + amount;
        t.Tick = State.Tick;
    }
    /// <summary>
    /// How much a watcher fears a grabber: the remembered grabs, decaying with a thirty-day
    /// half-life, scaled by the grabber's size against the watcher's (capped between a quarter
    /// and three). <c>ThreatMemory</c> switches the whole channel off.
    /// </summary>
    public double Fear(int watcher, int grabber)
    {
        if (!Config.ThreatMemory) return 0.0;
        double v = ThreatOf(watcher, grabber);
        if (v <= 0.0) return 0.0;
        // The ratio is grabber systems over watcher systems. For example, 30 against 5 gives 6,
        // which is clamped to 3.
        double ratio = Math.Clamp((double)State.Civs[grabber].Systems
            / Math.Max(1, State.Civs[watcher].Systems), 0.25, 3.0);
        return CivMind.Rise(v * ratio, 2.0, 9.0);
    }

    private IEnumerable<(int System, int Depth)> Around(int from, int reach)
    {
        // Stamping marks visited systems with a fresh number on each call, so the arrays never
        // need clearing.
        if (_stamp.Length != Map.Count)
        {
            _stamp = new int[Map.Count]; _bfs = new int[Map.Count]; _depth = new int[Map.Count];
        }
        int stamp = ++_stampNow;
        int tail = 0, n = 0;
        _bfs[n] = from; _depth[n++] = 0; _stamp[from] = stamp;
        var found = new List<(int, int)>();
        while (tail < n)
        {
            int s = _bfs[tail];
            int d = _depth[tail++];
            found.Add((s, d));
            // Systems at the reach limit are recorded but not expanded. The result includes the
            // origin at depth 0, in breadth-first order.
            if (d == reach) continue;
            foreach (int nb in Map.Neighbours[s])
                if (_stamp[nb] != stamp) { _stamp[nb] = stamp; _bfs[n] = nb; _depth[n++] = d + 1; }
        }
        return found;
    }
    public void Grabbed(int grabber, int system, double amount, int victim)
    {
        // The victim takes double the amount. Every other living owner within 3 hops takes the
        // amount once, however many of its systems are in range.
        if (victim >= 0 && victim != grabber && State.Civs[victim].Alive)
            AddThreat(victim, grabber, amount * 2);
        foreach (var (s, _) in Around(system, 3))
        {
            int o = State.Systems[s].Owner;
            if (o >= 0 && o != grabber && o != victim && State.Civs[o].Alive && _noticed.Add(o))
                AddThreat(o, grabber, amount);
        }
        _noticed.Clear();
    }
    private void PruneThreats()
    {
        const double threatFloor = 0.05;
        // Pruning runs once a day. It walks backward so that RemoveAt does not skip entries, and
        // drops threats involving dead civs or decayed below 0.05.
        if (State.Tick % TicksPerDay != 0 || State.Threats.Count == 0) return;
        for (int i = State.Threats.Count - 1; i >= 0; i--)
        {
            var t = State.Threats[i];
            if (!State.Civs[t.Watcher].Alive || !State.Civs[t.Grabber].Alive
                || ThreatOf(t.Watcher, t.Grabber) < threatFloor)
            { State.Threats.RemoveAt(i); _threatIdx.Remove((long)t.Watcher << 32 | (uint)t.Grabber); }
        }
    }

    public Pact PactOf(int a, int b) =>
        a != b && _pactIdx.TryGetValue(Key(a, b), out Pact p) ? p : null;
    public bool AtPeaceByPact(Civ a, Civ b)
    {
        return Aligned(a, b) || PirateAllies(a, b)
            || PactOf(a.Id, b.Id) is { Kind: PactKind.NonAggression or PactKind.Defensive };
    }
    public Pact Sign(int a, int b, PactKind kind, string reason)
    {
        var p = PactOf(a, b);
        // An existing pact is changed in place to the new kind. A new pact stores the lower id as
        // A.
        if (p != null) { p.Kind = kind; p.Since = State.Tick; p.Reason = reason; return p; }
        p = new Pact { A = Math.Min(a, b), B = Math.Max(a, b), Kind = kind, Since = State.Tick, Reason = reason };
        State.Pacts.Add(p);
        _pactIdx[Key(a, b)] = p;
        return p;
    }
    private void Unsign(Pact p) { State.Pacts.Remove(p); _pactIdx.Remove(Key(p.A, p.B)); }
    private int PactsOf(int c)
    {
        int n = 0;
        foreach (var p in State.Pacts)
            if (p.A == c || p.B == c) n++;
        return n;
    }
    /// Defensive pact partners plus every living aligned civ, sorted by id.
    private List<int> AlliesOf(Civ c)
    {
        var list = new List<int>();
        foreach (var p in State.Pacts)
            if (p.Kind == PactKind.Defensive && (p.A == c.Id || p.B == c.Id)) list.Add(p.A == c.Id ? p.B : p.A);
        foreach (var o in State.Civs)
            if (o.Id != c.Id && o.Alive && Aligned(o, c) && !list.Contains(o.Id)) list.Add(o.Id);
        list.Sort();
        return list;
    }
    public static string PactName(PactKind k) => k switch
    {
        PactKind.NonAggression => "a non-aggression pact",
        PactKind.Trade => "a trade pact",
        _ => "a defensive alliance",
    };

    /// <summary>
    /// One full-world pass per cadence over the pair map rather than per-civ over the pair list.
    /// </summary>
    private void ThreatIn()
    {
        int nc = State.Civs.Count;
        if (_threatIn.Length < nc)
        {
            _threatIn = new double[Math.Max(16, nc * 2)];
            // _plan is regrown together with _threatIn, five slots per civ.
            _plan = new double[Math.Max(16, nc * 2) * 5];
        }
        Array.Clear(_threatIn, 0, nc);
        // Each contact key holds two civ ids in its high and low halves. Both directions are
        // summed, and each civ's total is clamped to 0–1.
        foreach (var (key, _) in _contacts)
        {
            int i = (int)(key >> 32), j = (int)(key & 0xffffffff);
            _threatIn[i] += Menace(State.Civs[i], State.Civs[j]);
            _threatIn[j] += Menace(State.Civs[j], State.Civs[i]);
        }
        for (int c = 0; c < nc; c++) _threatIn[c] = CivMind.Clamp01(_threatIn[c]);
    }
    /// <summary>
    /// War, bad relations or fear of a grabber, weighted by their share of the pair's military.
    /// Dead civs and defensive allies pose none.
    /// </summary>
    private double Menace(Civ me, Civ them)
    {
        if (!them.Alive || (AtPeaceByPact(me, them) &&
            PactOf(me.Id, them.Id) is { Kind: PactKind.Defensive })) return 0.0;
        // War counts as full menace. Otherwise menace is the larger of bad relations and fear.
        double raw = AtWar(me.Id, them.Id)
            ? 1.0 : Math.Max(CivMind.Rise(-RelationOf(me.Id, them.Id), 10, 70), Fear(me.Id, them.Id));
        // Menace is scaled by the other side's share of the pair's combined military: raw 1
        // against 30 versus 10 gives 0.25. The tiny term keeps two empty fleets from dividing by
        // zero.
        return raw * them.Military / (me.Military + them.Military + 1e-9);
    }

    /// The slice of a fleet held back as garrison and to answer a raid on its own space.
    private double HomeFleet(Civ c) => 0.25 * CivEconomy.MilitaryTarget(Weighted(c), 1, false);
}
