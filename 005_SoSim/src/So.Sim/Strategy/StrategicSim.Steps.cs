using So.Sim.Economy;
using So.Sim.Social;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

// ---- Procurement, makers, raids, gangs and explorers ----

public sealed partial class StrategicSim : ITrafficPurse
{
    /// <summary>The goods the procurement desks order from; no orders open while it is null.</summary>
    public EconomyCatalog? OrderCatalog { get; set; }

    /// <summary>Systems a new gang takes beside its seat.</summary>
    public const int GangSystems = 3;

    /// <summary>The origin a civ's line comes from: its root's species, "sol" for humans.</summary>
    private string OriginOf(Civ c)
    {
        var r = CivIdentity.Root(c, State.Civs);
        // An empty species counts as human, so both fall under the one origin "sol".
        return r.Species is "human" or "" ? "sol" : r.Species;
    }

    /// <summary>Two pirate civs of one origin stand together.</summary>
    private bool PirateAllies(Civ a, Civ b) =>
        a.Id != b.Id && a.Kind == CivKind.Pirate && b.Kind == CivKind.Pirate && OriginOf(a) == OriginOf(b);

    /// <summary>The third civ both fear most, by the lesser of their two menaces: the menace and the foe, (0, -1)
    /// for none.</summary>
    private (double Shared, int Foe) SharedEnemy(Civ a, Civ b)
    {
        // Starting at zero means a foe is named only when both civs feel some menace from it; on a
        // tie the earlier civ in the list stays.
        double best = 0;
        int foe = -1;
        foreach (Civ f in State.Civs)
        {
            if (f.Id == a.Id || f.Id == b.Id || !f.Alive) continue;
            double shared = Math.Min(Menace(a, f), Menace(b, f));
            if (shared > best) { best = shared; foe = f.Id; }
        }
        return (best, foe);
    }

    /// <summary>Which civs have a desk order open on which price group: those do not trade the group away.</summary>
    private void NoteOrdering()
    {
        _ordering.Clear();
        foreach (CivOrder o in State.Orders) _ordering.Add((o.Civ, o.Group));
    }

    /// <summary>The procurement desks: spent or lapsed orders come down with their unspent escrow back to the
    /// treasury; an open one rises toward its ceiling; and every few ticks a civ short of a price group's need posts
    /// an order for its best candidate good, escrowing what it offers.</summary>
    private void Orders()
    {
        // Walks backwards so RemoveAt does not skip the order after a removed one.
        for (int i = State.Orders.Count - 1; i >= 0; i--)
        {
            CivOrder o = State.Orders[i];
            Civ? c = o.Civ >= 0 && o.Civ < State.Civs.Count ? State.Civs[o.Civ] : null;
            // The small tolerance lets fractional fills that sum to a hair under the quantity
            // still count as filled.
            bool filled = o.FilledByPlayers + o.FilledByNpcs >= o.Quantity - 1e-9;
            // An order stays only while it is unfilled, before its end tick, and its civ is alive.
            if (!filled && State.Tick < o.Ends && c is { Alive: true }) continue;
            // The escrow leaves the ledger total in every case, but it returns only to a civ that
            // exists, dead or alive.
            if (c is not null) c.Treasury += o.Escrow;
            State.Money.Escrowed -= o.Escrow;
            State.Orders.RemoveAt(i);
        }
        foreach (CivOrder o in State.Orders)
            if (o.Price < o.Ceiling)
                o.Price = Math.Min(o.Ceiling, (long)Math.Ceiling(o.Price * (1 + CivOrders.RisePerTick)));
        // Prices rise every tick, but new orders are posted only on every PostEveryTicks-th tick
        // and only with a catalog set.
        if (OrderCatalog is null || State.Tick % CivOrders.PostEveryTicks != 0) return;
        foreach (Civ c in State.Civs)
        {
            if (!c.Alive || c.Stock is null || c.Kind == CivKind.Pirate || c.Capital < 0) continue;
            // The cap on open orders counts the civ's orders across all groups, not per group.
            int open = State.Orders.Count(o => o.Civ == c.Id);
            for (int g = 0; g < c.Stock.Length && open < CivOrders.MaxOpen; g++)
            {
                if (_ordering.Contains((c.Id, g))) continue;
                double need = NeedOf(c, g), shortness = CivOrders.Shortness(c.Stock[g], need);
                if (shortness < CivOrders.ShortAt) continue;
                // The roll depends only on seed, tick, civ and group, so a rerun posts the same
                // orders; it also seeds the order's id.
                ulong roll = SplitMix.Mix(State.Seed, (ulong)State.Tick, 0x0D350000UL + (ulong)(c.Id * 8 + g));
                Commodity pick = CivOrders.Pick(CivOrders.Candidates(OrderCatalog, g), c, roll);
                if (pick is null) continue;
                // Only goods above the civ's own tier add a gap; lower-tier goods count as zero.
                int gap = Math.Max(0, CivOrders.TierOf(pick) - CivOrders.OwnTier(c));
                // A crisis needs strain below 1 and a shortness of at least one half; it lifts the
                // premium cap from 1 to CrisisPremium.
                bool crisis = c.Strain < 1 && shortness >= 0.5;
                double cap = crisis ? CivOrders.CrisisPremium : 1;
                // The floor of one keeps the price and ceiling above zero for a free good.
                long reference = Math.Max(1, (long)Math.Ceiling(pick.Price));
                long price = (long)Math.Ceiling(reference * (1 + CivOrders.Premium(shortness, gap, cap)));
                // With reference 100, cap 1 and gap 0 the ceiling is 200.
                long ceiling = (long)Math.Ceiling(reference * (1 + cap * (1 + CivOrders.TierGapWeight * gap)));
                double quantity = Math.Clamp(need - c.Stock[g], CivOrders.MinQuantity, CivOrders.MaxQuantity);
                // Escrow is the lesser of the treasury share and the cost of the whole quantity at
                // the ceiling.
                long escrow = Math.Min((long)(c.Treasury * CivOrders.EscrowShareMax), (long)Math.Ceiling(ceiling * quantity));
                // If the escrow cannot pay even the minimum quantity at the ceiling, no order is
                // posted.
                if (escrow < ceiling * CivOrders.MinQuantity) continue;
                // Shrinks the quantity to what the escrow covers at the ceiling: 1000 escrowed at
                // a 200 ceiling allows 5.
                quantity = Math.Min(quantity, escrow / (double)ceiling);
                // Money moves from treasury to the escrow total here and moves back when the order
                // comes down.
                c.Treasury -= escrow;
                State.Money.Escrowed += escrow;
                var id = new SplitMix(roll);
                State.Orders.Add(new CivOrder
                {
                    Id = new Guid((int)id.Next(), (short)id.Next(), (short)id.Next(), BitConverter.GetBytes(id.Next())),
                    Civ = c.Id, System = c.Capital, Group = g, Tier = CivOrders.TierOf(pick), TierGap = gap,
                    Item = pick.Id, Crisis = crisis, Quantity = quantity,
                    Price = price, Opening = price, Ceiling = ceiling, Reference = reference,
                    Escrow = escrow, HaulBudget = (long)(escrow * CivOrders.HaulShare),
                    PostedTick = State.Tick, Ends = State.Tick + (long)(CivOrders.OrderDays * TicksPerDay),
                });
                _ordering.Add((c.Id, g));
                open++;
            }
        }
    }

    /// <summary>Once a day every living civ's maker access rolls on (<see cref="CivMakers.Day"/>).</summary>
    private void MakerDays()
    {
        if (State.Tick % TicksPerDay != 0) return;
        foreach (Civ c in State.Civs)
            if (c.Alive) CivMakers.Day(c);
    }

    /// <summary>A pirate civ on its turn raids a neighbour's border system (<see cref="PirateLiving"/>): the warships
    /// it commits against the holder's guard there. A won raid carries off treasury and stores, strips the victim's
    /// hulls and leaves the system poorer and restive; a failed one costs the raiders dear.</summary>
    private void Raid(Civ c)
    {
        if (!c.Alive || c.Id >= _border.Length || c.Fleet is not { Length: > 0 } fleet || fleet[0] <= 0) return;
        var rng = new SplitMix(SplitMix.Mix(State.Seed, (ulong)State.Tick, 0x7A1D0000UL + (ulong)c.Id));
        var targets = new List<int>();
        foreach (int s in _border[c.Id])
            foreach (int n in Map.Neighbours[s])
            {
                SystemCell cell = State.Systems[n];
                if (cell.Owner < 0 || cell.Owner == c.Id || Map.Protected[n] || cell.PlayerHeld
                    || RecentlyRaided(cell) || targets.Contains(n)) continue;
                Civ holder = State.Civs[cell.Owner];
                if (holder.Kind == CivKind.Pirate || AtPeaceByPact(c, holder)) continue;
                targets.Add(n);
            }
        if (targets.Count == 0) return;
        // The target is chosen from the seeded generator, so a rerun picks the same system.
        int target = targets[(int)(rng.Next() % (ulong)targets.Count)];
        SystemCell at = State.Systems[target];
        Civ victim = State.Civs[at.Owner];
        double sent = fleet[0] * PirateLiving.RaidCommit;
        double police = victim.Fleet is { Length: > 3 } vf ? vf[3] : 0;
        double guard = PirateLiving.Guard(police, victim.Fleet is { Length: > 0 } vw ? vw[0] : 0,
            Map.Neighbours[target].Length, Weighted(victim));
        // Marked before the roll, so a failed raid also counts as recent for the holder's system.
        at.RaidedAt = State.Tick;
        if (rng.NextDouble() < PirateLiving.Odds(sent, guard))
        {
            long loot = PirateLiving.Loot(victim.Treasury, sent);
            victim.Treasury -= loot;
            c.Treasury += loot;
            State.Money.Looted += loot;
            // Cargo room is what the surviving raiders can carry.
            double room = sent * (1 - PirateLiving.LossOnWin) * PirateLiving.TonnesPerWarship, tonnes = 0;
            if (victim.Stock is { } vs && c.Stock is { } cs)
                for (int g = 0; g < vs.Length && g < cs.Length && room > tonnes; g++)
                {
                    double t = Math.Min(vs[g] * PirateLiving.StoreShare, room - tonnes);
                    vs[g] -= t;
                    cs[g] += t;
                    tonnes += t;
                }
            LoseWarships(victim, PirateLiving.HullShare);
            // The loss is passed as a share of the whole fleet: 10 lost of 100 warships is 0.1.
            LoseWarships(c, PirateLiving.LossOnWin * sent / fleet[0]);
            at.Prosperity = Math.Max(0, at.Prosperity - PirateLiving.ProsperityHit);
            at.Unrest = Math.Min(1, at.Unrest + PirateLiving.UnrestHit);
            State.Raids.Won++;
            State.Raids.Tonnes += tonnes;
            State.Raids.ShipsLost += sent * PirateLiving.LossOnWin;
            Grabbed(c.Id, target, PirateLiving.RaidPull, victim.Id);
        }
        else
        {
            LoseWarships(c, PirateLiving.LossOnFail * sent / fleet[0]);
            State.Raids.Lost++;
            State.Raids.ShipsLost += sent * PirateLiving.LossOnFail;
        }
    }

    /// <summary>A pirate power grows gangs as it holds ground: one per <see cref="PirateEmergence.SystemsPerGang"/>
    /// systems. On its turn a power short of gangs breaks one off at a seat two to ten jumps from its capital,
    /// with a few of its systems beside it.</summary>
    private void Emergence(ref SplitMix rng)
    {
        // The count is taken first, so a civ appended during the loop is not visited in this pass.
        int civs = State.Civs.Count;
        for (int i = 0; i < civs; i++)
        {
            Civ p = State.Civs[i];
            if (!p.Alive || !p.PiratePower || p.Capital < 0 || !Turn(p)) continue;
            // Only living offshoots count, so a dead gang frees a slot.
            int gangs = State.Civs.Count(g => g.Alive && g.OffshootOf == p.Id);
            if (gangs >= PirateEmergence.Gangs(p.Systems)) continue;
            var seats = new List<int>();
            foreach (var (s, depth) in Around(p.Capital, PirateEmergence.SeatMaxJumps))
            {
                SystemCell cell = State.Systems[s];
                if (depth >= PirateEmergence.SeatMinJumps && cell.Owner == p.Id && cell.Rebellion < 0
                    && !Map.Protected[s] && !cell.PlayerHeld && s != p.Capital)
                    seats.Add(s);
            }
            if (seats.Count == 0) continue;
            // The generator is shared by reference, so civ order decides who draws what.
            int seat = seats[(int)(rng.Next() % (ulong)seats.Count)];
            var reb = new Rebellion { Id = State.NextRebellionId++, Civ = p.Id, Seat = seat, Start = State.Tick };
            reb.Members.Add(seat);
            foreach (int n in Map.Neighbours[seat])
            {
                // The check comes before each add, so the gang holds its seat plus at most
                // GangSystems neighbours.
                if (reb.Members.Count > GangSystems) break;
                SystemCell cell = State.Systems[n];
                if (cell.Owner == p.Id && cell.Rebellion < 0 && !Map.Protected[n] && !cell.PlayerHeld && n != p.Capital)
                    reb.Members.Add(n);
            }
            Civ gang = Breakaway(reb, ref rng, p);
            State.Raids.GangsBorn++;
            News(NewsKind.Breakaway, gang.Id, p.Id, seat, $"{gang.Name} rise at {Map.Names[seat]} under {p.Name}");
        }
    }

    /// <summary>A civ with no free system on its border sends its explorers out: within a jump per explorer of its
    /// capital, the free system worth most to it becomes its settlement candidate.</summary>
    private void Explorers()
    {
        foreach (Civ c in State.Civs)
        {
            // Civs that already have a settlement candidate keep it and send no explorers.
            if (!c.Alive || c.Capital < 0 || c.Id >= _censusCivs || _candidate[c.Id] >= 0) continue;
            // Reach is one jump plus one per whole explorer: 2.7 explorers give 3, and under one
            // explorer skips the civ.
            int reach = 1 + (int)Math.Floor(c.Fleet is { Length: > 4 } f ? f[4] : 0);
            if (reach <= 1) continue;
            int best = -1;
            double bestValue = double.NegativeInfinity;
            foreach (var (s, _) in Around(c.Capital, reach))
            {
                SystemCell cell = State.Systems[s];
                if (cell.Owner >= 0 || Map.Protected[s] || cell.PlayerHeld) continue;
                double v = SettleValue(c, s);
                // On equal value the lower system index wins, whatever order Around visits in.
                if (v > bestValue || (v == bestValue && s < best)) { bestValue = v; best = s; }
            }
            // Stays -1 when nothing free lies in reach, so the search runs again next time.
            _candidate[c.Id] = best;
        }
    }
}
