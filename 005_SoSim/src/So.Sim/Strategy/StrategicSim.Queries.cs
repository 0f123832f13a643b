using So.Sim.Economy;
using So.Sim.History;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Strategy;

/// The strategic layer: civilisations, their territory and economies, wars, native species and news.
public sealed partial class StrategicSim : ITrafficPurse
{
    /// Settles a species's pending catastrophe. How well it sheltered decides whether it comes up
    /// harder, falls back a stage, or simply loses those who were not underground.
    private void LiftLock(NativePeople p)
    {
        // The top 53 bits of the mix, scaled by 2^-53, give an even roll in [0, 1) that depends
        // only on the seed and the species, so a replay settles the same way.
        var roll = (SplitMix.Mix(State.Seed, (ulong)p.SpeciesId, 24299UL) >> 11) * (1.0 / (1UL << 53));
        // With no patrons confidence runs .35 to .65 and drops below .4 only when the roll is
        // under 1/6; with two or more patrons it is at least .65, so the species always comes up
        // harder.
        var confidence = .35 + .15 * Math.Min(2, p.Patrons) + .3 * roll;
        var world = p.System >= 0 && p.System < Map.Count ? Map.Names[p.System] : "a far world";

        // An empty event reads "The event"; otherwise only the first letter is raised.
        var when = p.LockEvent.Length == 0 ? "The event" : char.ToUpperInvariant(p.LockEvent[0]) + p.LockEvent[1..];
        if (confidence >= .6)
        {
            p.Pace *= .8;
            News(NewsKind.HistoryEvent, -1, -1, p.System, $"{when} crosses {world}. Its people were underground in time, and came up harder");
        }
        else if (confidence < .4)
        {
            // The stage never falls below 1.
            p.Stage = Math.Max(1, p.Stage - 1);
            p.Progress = 0;
            p.Pace *= 1.25;
            News(NewsKind.HistoryEvent, -1, -1, p.System, $"{when} crosses {world}. Too few shelters were finished, and the survivors start again");
        }
        else News(NewsKind.HistoryEvent, -1, -1, p.System, $"{when} crosses {world}. Whoever was not underground is gone");
        // Clearing the lock keeps it from being settled twice, and Hash mixes lock fields only
        // while LockStage is above zero.
        p.LockStage = 0;
        p.LockEvent = "";
    }

    /// What the simulation remembers of a species, or null when it holds nothing for it.
    public NativePeople PeopleOf(int speciesId)
    {
        foreach (var p in State.Peoples) if (p.SpeciesId == speciesId) return p;
        return null;
    }

    /// Adds progress to a species's remembered climb, clamped to one. Refused once the species
    /// has a civ or has finished the climb.
    public bool Sponsor(int speciesId, double progress)
    {
        var p = PeopleOf(speciesId);
        if (p == null || p.Civ >= 0 || p.Stage >= 7) return false;
        // Negative progress adds nothing.
        p.Progress = Math.Min(1, p.Progress + Math.Max(0, progress));
        return true;
    }

    /// Marks a species as awakened; false when the simulation does not know it.
    public bool Awaken(int speciesId)
    {
        var p = PeopleOf(speciesId);
        if (p == null) return false;
        p.Awakened = true;
        return true;
    }

    /// Puts a dispatch on the air for events that come from outside the simulation, without the
    /// caller needing to know how News works.
    public NewsItem AddNews(NewsKind kind, int system, string text)
    {
        News(kind, -1, -1, system, text);
        return State.News[^1];
    }

    void News(NewsKind kind, int a, int b, int system, string text)
    {
        State.News.Add(new NewsItem { Id = State.NextNewsId++, Tick = State.Tick, Kind = kind, CivA = a, CivB = b, System = system, Text = text });
        // Only the newest NewsKept items are kept, so the oldest go first.
        if (State.News.Count > Config.NewsKept) State.News.RemoveRange(0, State.News.Count - Config.NewsKept);
    }

    /// News that should not repeat: a line of the same kind about the same civ within the last
    /// 36 ticks is dropped.
    void Headline(NewsKind kind, int civ, int b, int system, string text)
    {
        // News is appended in tick order, so the walk runs from newest to oldest and stops at the
        // first item outside the gap. Only kind and CivA are compared; b and system do not count.
        for (int i = State.News.Count - 1; i >= 0 && State.Tick - State.News[i].Tick < HeadlineGapTicks; i--)
            if (State.News[i].Kind == kind && State.News[i].CivA == civ) return;
        News(kind, civ, b, system, text);
    }

    /// Takes cargo lost in transit out of a civ's stock, never below zero.
    public void ReportLostCargo(int civ, int group, double tonnes)
    {
        if (civ < 0 || civ >= State.Civs.Count || group < 0 || group >= 5 || tonnes <= 0) return;
        var stock = State.Civs[civ].Stock;
        if (stock != null) stock[group] = Math.Max(0, stock[group] - tonnes);
    }

    /// The system a civ would settle next, as last estimated; -1 when it has none.
    public int SettleTarget(Civ c) => _candidate is { } cand && c.Id < cand.Length ? cand[c.Id] : -1;

    public int OwnerOf(int system) => Cell(system)?.Owner ?? -1;
    public Civ CivOf(int system) => OwnerOf(system) is var o && o >= 0 ? State.Civs[o] : null;

    public bool HostileNeighbour(int system)
    {
        // The bounds check must come before Neighbours is indexed.
        var me = OwnerOf(system); if (me < 0 || system < 0 || system >= Map.Count) return false;
        foreach (var n in Map.Neighbours[system])
        {
            var o = OwnerOf(n);
            // This relies on Stance being ordered so that ColdWar and later values are the hostile
            // ones.
            if (o >= 0 && o != me && StanceOf(me, o) >= Stance.ColdWar) return true;
        }
        return false;
    }

    /// How a system's security shifts: unrest, a front, a blockade and a recent raid each lower it.
    public double SecurityShift(int system)
    {
        var c = Cell(system); if (c == null) return 0;
        // Full unrest of .5 with a front, a blockade and a recent raid gives -.15 - .15 - .05 - .1
        // = -.45.
        return -.3 * c.Unrest - (c.Front ? .15 : 0) - (c.Blockaded ? .05 : 0) - (RecentlyRaided(c) ? .1 : 0);
    }

    /// Which kinds of agent this system draws, and how strongly.
    public IReadOnlyList<(AgentKind Kind, double Pull)> AgentPull(int system)
    {
        var c = Cell(system); if (c == null) return Array.Empty<(AgentKind, double)>();
        var i = Map.Interest[system];
        var atWar = c.Owner >= 0 && WarsOf(c.Owner) > 0;
        return new[]
        {
            (AgentKind.RefugeeWave, Math.Min(1, c.Unrest + (c.Owner < 0 ? .3 : 0) + (RecentlyRaided(c) ? .5 : 0))),
            (AgentKind.RebelOrganizer, c.Unrest * .8),
            (AgentKind.BlockadeRunner, c.Blockaded ? 1.0 : .1 * c.Unrest),
            (AgentKind.MilitaryColumn, Math.Min(1, (c.Front ? 1 : 0) + .6 * i)),
            (AgentKind.Settler, Math.Min(1, (c.Owner < 0 ? .6 : 0) + .4 * i)),
            (AgentKind.TreatyBearer, c.Front ? .8 : atWar ? .3 : 0),
            (AgentKind.Diplomat, Math.Min(1, (c.Rebellion >= 0 ? .5 : 0) + .3 * i)),
            (AgentKind.GovernorSupplyRun, c.Rebellion >= 0 ? 1.0 : 0),
        };
    }

    public ulong Hash()
    {
        var h = new Fnv();
        // Hash order is part of the value: reordering, adding or dropping any mix changes every
        // hash. Optional fields are mixed only once set, each behind its own tag constant, so
        // states that never used them hash as before.
        h.Mix((ulong)State.Tick); h.Mix((ulong)State.CarryMs); h.Mix((ulong)State.NextNewsId);
        foreach (var c in State.Civs)
        {
            // Adding one before the cast turns a -1 "none" into 0; the same shift is used for
            // every index that may be -1.
            h.Mix((ulong)c.Id); h.S(c.Name); h.Mix((byte)c.Kind); h.Mix((ulong)(c.Parent + 1));
            h.Mix(c.ColourA); h.Mix(c.ColourB);
            h.Mix(c.Alive ? 1UL : 0); h.D(c.Population); h.Mix((ulong)c.Treasury);
            h.D(c.Tech); h.D(c.Military); h.D(c.Stability); h.D(c.Expansion); h.D(c.Tax);
            h.D(c.WarWeariness); h.Mix((ulong)c.Systems);
            if (c.Stock != null) foreach (var s in c.Stock) h.D(s);
            if (c.Fleet != null) foreach (var f in c.Fleet) h.D(f);
            h.D(c.Strain); h.Mix((ulong)c.DeficitTicks);
            // The build ledger is state too.
            h.D(c.BuildProgress);
            // A price the player has traded moves, and forks every trade that followed.
            if (c.Prices != null) foreach (var p in c.Prices) h.D(p);
            // The alignment a merger kept.
            if (c.AlignedWith >= 0) h.Mix(0xA11E0000UL + (ulong)c.AlignedWith);
            // The last rungs of the ladder, and any offshoot or pirate state.
            if (c.Stage is 7 or 8) { h.Mix(0x57A60000UL + (ulong)c.Stage); h.D(c.StageProgress); h.Mix((ulong)(c.StageReadySince + 1)); }
            if (c.OffshootOf >= 0 || c.PiratePower) { h.Mix(0x0FF50000UL + (ulong)(c.OffshootOf + 1)); h.Mix(c.PiratePower ? 1UL : 0); }
            if (c.GangMark >= 0) h.Mix(0x6A460000UL + (ulong)c.GangMark);
        }
        // Raid tallies enter only once any raid or gang has happened.
        if (State.Raids.Won + State.Raids.Lost + State.Raids.GangsBorn > 0)
        {
            h.Mix((ulong)State.Raids.Won); h.Mix((ulong)State.Raids.Lost); h.Mix((ulong)State.Raids.GangsBorn);
            h.Mix((ulong)State.Raids.Promoted); h.D(State.Raids.Tonnes); h.Mix((ulong)State.Money.Looted);
        }
        // A voyage in flight is state, not a side effect of a colony count.
        foreach (var v in State.Voyages) { h.Mix(0xC0100000UL + (ulong)v.Civ); h.Mix((ulong)(v.From + 1)); h.Mix((ulong)v.Target); h.Mix((ulong)v.Arrive); }
        // This month's quota tallies, left out while both are zero.
        if (State.SpacefarersThisMonth + State.PowersThisMonth > 0)
        { h.Mix((ulong)State.QuotaMonth); h.Mix((ulong)State.SpacefarersThisMonth); h.Mix((ulong)State.PowersThisMonth); }
        var m = State.Money;
        h.Mix((ulong)m.Opened); h.Mix((ulong)m.Minted); h.Mix((ulong)m.Burned);
        h.Mix((ulong)m.FromPlayers); h.Mix((ulong)m.ToPlayers); h.Mix((ulong)m.Traded);
        foreach (var sys in State.Systems)
        {
            h.Mix((ulong)(sys.Owner + 1)); h.D(sys.Unrest); h.D(sys.Prosperity); h.D(sys.Control);
            h.Mix((ulong)(sys.Rebellion + 1)); h.Mix((ulong)sys.Works);
            h.Mix((sys.Front ? 1UL : 0) | (sys.Blockaded ? 2UL : 0) | (sys.PlayerHeld ? 4UL : 0));
            // The tick of the last raid, only where there was one.
            if (sys.RaidedAt >= 0) h.Mix(0x7A1D0000UL + (ulong)sys.RaidedAt);
        }
        foreach (var r in State.Relations) { h.Mix((ulong)r.A); h.Mix((ulong)r.B); h.D(r.Value); h.Mix((ulong)r.Tick); h.Mix((ulong)r.TruceUntil); }
        foreach (var w in State.Wars)
        {
            // The offset shifts the score before the cast, so small negative scores hash as
            // ordinary small numbers.
            h.Mix((ulong)w.A); h.Mix((ulong)w.B); h.Mix((ulong)w.Start); h.Mix((ulong)(w.Score + 1000000));
            h.Mix((ulong)(w.JoinedFor + 1));
            foreach (var g in w.Goal) h.Mix((ulong)g);
            h.S(w.Reason);
        }
        foreach (var p in State.Pacts) { h.Mix((ulong)p.A); h.Mix((ulong)p.B); h.Mix((byte)p.Kind); h.Mix((ulong)p.Since); }
        if (m.Escrowed != 0) h.Mix((ulong)m.Escrowed);
        // Guids are hashed in "N" form, 32 hex digits with no hyphens.
        foreach (var o in State.Orders) { h.S(o.Id.ToString("N")); h.Mix((ulong)o.Civ); h.S(o.Item); h.D(o.Quantity); h.D(o.Reserved); h.Mix((ulong)o.Price); h.Mix((ulong)o.Escrow); h.Mix((ulong)o.Ends); }
        foreach (var p in State.PlayerPacts) { h.S(p.Side.ToString("N")); h.Mix((ulong)p.Civ); h.Mix((byte)p.Kind); h.Mix((ulong)p.Since); }
        foreach (var w in State.PlayerWars) { h.S(w.Side.ToString("N")); h.Mix((ulong)w.Civ); h.Mix((ulong)w.Start); h.Mix((ulong)(w.TargetSystem + 1)); h.Mix((ulong)(w.AttackAt + 1)); h.Mix((ulong)w.Taken); h.D(w.Lost); }
        foreach (var t in State.Threats) { h.Mix((ulong)t.Watcher); h.Mix((ulong)t.Grabber); h.D(t.Value); h.Mix((ulong)t.Tick); }
        foreach (var r in State.Rebellions) { h.Mix((ulong)r.Id); h.D(r.Momentum); foreach (var mm in r.Members) h.Mix((ulong)mm); }
        foreach (var n in State.News) { h.Mix((ulong)n.Id); h.S(n.Text); }
        // A remembered species: who it is, how far along, and which civ it became. Freezing,
        // patrons, awakening, thresholds and locks only enter the hash once they are set.
        foreach (var p in State.Peoples)
        {
            h.Mix((ulong)p.SpeciesId); h.Mix((ulong)p.Stage); h.D(p.Progress); h.Mix((ulong)(p.Civ + 1));
            if (p.Frozen || p.Patrons > 0) { h.Mix(p.Frozen ? 1UL : 0); h.Mix((ulong)p.Patrons); }
            if (p.Awakened) h.Mix(0x5717UL);
            if (p.ThresholdSince >= 0) h.Mix((ulong)p.ThresholdSince);
            if (p.LockStage > 0) { h.Mix((ulong)p.LockStage); h.Mix((ulong)p.LockUntil); }
        }
        return h.Value;
    }

    // ITrafficPurse
    int ITrafficPurse.CivAt(uint system) => system < (uint)State.Systems.Length && TreasuryAt((int)system) is { } c ? c.Id : -1;
    long ITrafficPurse.Treasury(int civ) => civ < 0 || civ >= State.Civs.Count ? 0 : State.Civs[civ].Treasury;
    /// <summary>
    /// Returns what was actually burned, never more than the treasury.
    /// </summary>
    long ITrafficPurse.Spend(int civ, long credits) => civ < 0 || civ >= State.Civs.Count ? 0 : Burn(State.Civs[civ], credits);

    void ITrafficPurse.Goods(int fromCiv, int toCiv, Commodity commodity, double tonnes)
    {
        var g = CivEconomy.GroupOf(commodity);
        if (g < 0 || tonnes <= 0) return;
        // The sender is floored at zero, but the receiver always gets the full tonnes.
        if (fromCiv >= 0 && fromCiv < State.Civs.Count && State.Civs[fromCiv].Stock is { } a) a[g] = Math.Max(0, a[g] - tonnes);
        if (toCiv >= 0 && toCiv < State.Civs.Count && State.Civs[toCiv].Stock is { } b) b[g] += tonnes;
    }

    /// A civ's economic fit, cached until its habitat changes.
    public CivEconomy.Fit FitOf(Civ c)
    {
        // The cache is keyed by civ id and holds only while the habitat matches.
        if (_fits.TryGetValue(c.Id, out var cached) && cached.Item1 == c.Habitat) return cached.Item2;
        var fit = CivEconomy.FitOf(c);
        _fits[c.Id] = (c.Habitat, fit);
        return fit;
    }

    /// Fills in habitats the state lacks from the history's species.
    public void FillHabitats(HistoryRecord history)
    {
        if (history == null) return;
        foreach (var c in State.Civs)
            if (c.Habitat < 0 && c.SpeciesId > 0 && history.SpeciesOf(c.SpeciesId) is { } s) c.Habitat = (byte)s.Habitat;
        foreach (var p in State.Peoples)
            if (p.Habitat < 0 && history.SpeciesOf(p.SpeciesId) is { } s) p.Habitat = (byte)s.Habitat;
    }

    public double SettleValue(Civ c, int system) => CivEconomy.ValueFor(FitOf(c), Map.Yield[system]);

    /// Hops from the owner's seat, or -1 outside the map.
    public int DistanceOf(int system) => system < 0 || system >= _dist.Length ? -1 : _dist[system];

    public double MintPerDay(Civ c) => c.Id < _mintDay.Length ? _mintDay[c.Id] : 0;

    /// Two days' minting, held back while the civ still holds its capital.
    public double CapitalReserve(Civ c) =>
        c.Kind != default || c.Capital < 0 || OwnerOf(c.Capital) != c.Id ? 0 : 2 * MintPerDay(c);

    public double UpkeepPerDay(Civ c) => c.Id < _upkeepDay.Length ? _upkeepDay[c.Id] : 0;

    /// <summary>
    /// Needs are stored five groups per civ; a civ past the cached count needs nothing.
    /// </summary>
    public double NeedOf(Civ c, int group) => c.Id < _needCivs ? _need[c.Id * 5 + group] : 0;

    /// The civ's traded price where it has one, the computed price from stock and need otherwise.
    public double PriceOf(Civ c, int group) =>
        c.Prices is { } p && p[group] > 0 ? p[group] : CivEconomy.Price(group, c.Stock?[group] ?? 0, NeedOf(c, group));

    /// How much of its alloy need the owner holds, 0..1; 1 where there is no need.
    public double AlloyShare(int system)
    {
        var c = TreasuryAt(system);
        var need = c == null ? 0 : NeedOf(c, 4);
        // The threshold avoids dividing by a near-zero need. Stock 50 against a need of 200 gives
        // .25.
        return need > 1e-9 ? Math.Clamp(c.Stock[4] / need, 0, 1) : 1;
    }

    public double PriceShare(int system, int group) =>
        TreasuryAt(system) is { } c && group >= 0 ? PriceOf(c, group) / CivEconomy.Reference(group) : 1;

    public bool CanAffordWar(Civ c) =>
        c.Strain < StrainNoWar && (c.Id >= _upkeepDay.Length || _upkeepDay[c.Id] <= _mintDay[c.Id]);

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The shared-alignment case needs AlignedWith &gt;= 0, so
    /// two unaligned civs are never aligned with each other.
    /// </summary>
    public static bool Aligned(Civ a, Civ b) =>
        a.AlignedWith == b.Id || b.AlignedWith == a.Id || a.AlignedWith >= 0 && a.AlignedWith == b.AlignedWith;

    /// <summary>
    /// Tech is clamped to 0..5, so the weight runs from .6 to 1.6; Tech 3 gives 1.2.
    /// </summary>
    public static double TierWeight(Civ c) => .6 + .2 * Math.Min(5, Math.Max(0, c.Tech));

    /// Opens an economy for every civ that has none yet: works on its worlds, a starting stock and
    /// fleet, and a treasury of thirty days' minting.
    public void FillEconomy()
    {
        var fresh = new bool[State.Civs.Count];
        var any = false;
        // Civ ids are used as indices, so each civ's Id must equal its list position.
        foreach (var c in State.Civs) if (c.Stock == null) fresh[c.Id] = any = true;
        if (!any) return;

        var systems = State.Systems;
        var worked = new bool[State.Civs.Count];
        // A fresh civ that already works any world keeps the works it has.
        foreach (var s in systems) if (s.Owner >= 0 && s.Works > 0) worked[s.Owner] = true;
        for (int i = 0; i < systems.Length; i++)
        {
            var o = systems[i].Owner;
            if (o < 0 || !fresh[o] || worked[o]) continue;
            var civ = State.Civs[o];
            // A pirate capital gets PirateCapitalWorks and other pirate worlds 1. Other civs get 4
            // at the capital, 3 on a protected world and 2 elsewhere.
            systems[i].Works = civ.Kind == CivKind.Pirate ? (i == civ.Capital ? PirateCapitalWorks : 1) : i == civ.Capital ? 4 : Map.Protected[i] ? 3 : 2;
        }
        // The capital is set even for a fresh civ that already had works, so its capital level is
        // always the standard one.
        foreach (var c in State.Civs)
            if (fresh[c.Id] && c.Capital >= 0 && c.Capital < systems.Length && systems[c.Capital].Owner == c.Id)
                systems[c.Capital].Works = c.Kind == CivKind.Pirate ? PirateCapitalWorks : 4;

        Distances();
        var mint = new double[State.Civs.Count];
        for (int i = 0; i < systems.Length; i++)
        {
            var o = systems[i].Owner;
            if (o >= 0 && fresh[o])
                mint[o] += SettleValue(State.Civs[o], i) * CivEconomy.WorksOutput[systems[i].Works] * CivEconomy.MintPerValue * Config.MintScale * Weight(i);
        }
        // A dead civ gets stock and fleet but opens with an empty treasury.
        foreach (var c in State.Civs) if (fresh[c.Id]) StartEconomy(c, c.Alive ? (long)(CivEconomy.OpeningDays * mint[c.Id]) : 0);
    }

    void StartEconomy(Civ c, long treasury)
    {
        c.Stock = new double[5];
        // Group 3 starts at nine times the population; population 10 gives 90.
        c.Stock[3] = c.Population * 3 * 3;
        c.Stock[4] = 100;
        c.Stock[0] = 50;
        c.Stock[2] = 20;
        c.Fleet = new double[6];
        // The warship count is stored as military over tier weight so that SyncMilitary gets the
        // military back. For example, Military 12 at Tech 3 gives weight 1.2 and 10 ships. A civ
        // with no military still starts with one ship's worth.
        c.Fleet[0] = Math.Max(1, c.Military) / TierWeight(c);
        c.Fleet[1] = 1 + .5 * c.Systems;
        c.Fleet[2] = 1 + .5 * c.Systems;
        c.Fleet[3] = .5 * c.Systems;
        c.Fleet[4] = 1;
        SyncMilitary(c);
        // A negative opening balance adds nothing to the treasury or the tally.
        var opened = Math.Max(0, treasury);
        c.Treasury += opened;
        State.Money.Opened += opened;
    }

    void Mint(Civ c, long credits)
    {
        if (credits <= 0) return;
        c.Treasury += credits;
        State.Money.Minted += credits;
    }

    /// Destroys up to the civ's whole treasury; returns what was actually burned.
    long Burn(Civ c, long credits)
    {
        // A negative request burns nothing, and a request above the treasury burns only what is
        // held.
        credits = Math.Min(Math.Max(0, credits), c.Treasury);
        c.Treasury -= credits;
        State.Money.Burned += credits;
        return credits;
    }

    /// Moves credits between two civs, no more than the payer holds; returns what moved.
    public long Pay(int fromCiv, int toCiv, long credits)
    {
        // Paying oneself moves nothing.
        if (fromCiv == toCiv || fromCiv < 0 || toCiv < 0 || fromCiv >= State.Civs.Count || toCiv >= State.Civs.Count) return 0;
        var from = State.Civs[fromCiv];
        credits = Math.Min(Math.Max(0, credits), from.Treasury);
        from.Treasury -= credits;
        State.Civs[toCiv].Treasury += credits;
        // Transfers go to Traded, not to Minted or Burned, because no credits are created or
        // destroyed.
        State.Money.Traded += credits;
        return credits;
    }

    /// The living civ with an economy that owns this system, or null.
    public Civ TreasuryAt(int system) => CivOf(system) is { Alive: true, Stock: not null } c ? c : null;

    /// A player sold goods here: the owner pays what it can and takes the tonnes in.
    public void PlayerSold(int system, int group, double tonnes, long credits)
    {
        var c = TreasuryAt(system); if (c == null) return;
        // The owner pays at most its treasury, yet takes in the full tonnes.
        credits = Math.Min(Math.Max(0, credits), c.Treasury);
        c.Treasury -= credits;
        State.Money.ToPlayers += credits;
        if (group >= 0 && tonnes > 0) Received(c, group, tonnes);
    }

    static void Received(Civ c, int group, double tonnes)
    {
        c.Stock[group] += tonnes;
        // Group 1 arrivals are also counted into RareIn.
        if (group == 1) c.RareIn += tonnes;
    }

    /// A player bought goods here: the owner is paid and the tonnes leave its stock.
    public void PlayerBought(int system, int group, double tonnes, long credits)
    {
        // With no credits paid, no goods leave either.
        var c = TreasuryAt(system); if (c == null || credits <= 0) return;
        c.Treasury += credits;
        State.Money.FromPlayers += credits;
        if (group >= 0 && tonnes > 0) c.Stock[group] = Math.Max(0, c.Stock[group] - tonnes);
    }

    static void SyncMilitary(Civ c) => c.Military = (c.Fleet?[0] ?? 0) * TierWeight(c);

    static void LoseWarships(Civ c, double share)
    {
        // Without a fleet array the share is applied to Military directly and is not clamped.
        if (c.Fleet == null) { c.Military *= 1 - share; return; }
        c.Fleet[0] *= 1 - Math.Clamp(share, 0, 1);
        SyncMilitary(c);
    }

    static void GrantWarships(Civ c, double military)
    {
        if (c.Fleet == null) { c.Military += military; return; }
        c.Fleet[0] += military / TierWeight(c);
        SyncMilitary(c);
    }

    /// Hands a share of the parent's stock, fleet and treasury to a new civ.
    void SplitEconomy(Civ parent, Civ fresh, double share)
    {
        fresh.Stock = new double[5];
        fresh.Fleet = new double[6];
        if (parent.Stock is { } stock)
            for (int g = 0; g < 5; g++) { fresh.Stock[g] = stock[g] * share; stock[g] -= fresh.Stock[g]; }
        if (parent.Fleet is { } fleet)
            for (int k = 0; k < 6; k++) { fresh.Fleet[k] = fleet[k] * share; fleet[k] -= fresh.Fleet[k]; }
        // Truncation leaves any fraction of a credit with the parent.
        var credits = (long)(parent.Treasury * share);
        parent.Treasury -= credits;
        fresh.Treasury += credits;
        State.Money.Traded += credits;
        SyncMilitary(parent);
        SyncMilitary(fresh);
    }

    /// Hops from each civ's seat to every system it holds, through its own territory. Systems cut
    /// off from the seat count as 12 hops away.
    void Distances()
    {
        var systems = State.Systems;
        var civs = State.Civs.Count;
        // The buffers are rebuilt only when their size is wrong. The per-civ arrays grow to twice
        // the civ count so new civs don't force a rebuild each time.
        if (_dist.Length != systems.Length) { _dist = new int[systems.Length]; _queue = new int[systems.Length]; }
        if (_maxDist.Length < civs) _maxDist = new int[Math.Max(16, civs * 2)];
        if (_seat.Length < civs) _seat = new int[Math.Max(16, civs * 2)];

        // The seat is the capital while the civ still holds it; a civ that lost its capital is
        // run from its best-worked, then richest, world.
        var lostCapital = false;
        foreach (var c in State.Civs)
        {
            // -1 here marks a capital that is lost or out of range.
            _seat[c.Id] = c.Capital >= 0 && c.Capital < systems.Length && systems[c.Capital].Owner == c.Id ? c.Capital : -1;
            if (c.Alive && c.Systems > 0 && c.Capital >= 0 && _seat[c.Id] < 0) lostCapital = true;
        }
        if (lostCapital)
        {
            var best = new int[civs];
            Array.Fill(best, -1);
            for (int i = 0; i < systems.Length; i++)
            {
                var o = systems[i].Owner; if (o < 0) continue;
                var k = best[o];
                // Ties on works go to the richer world; on a full tie the lower index stays.
                if (k < 0 || systems[i].Works > systems[k].Works || systems[i].Works == systems[k].Works && Map.Richness[i] > Map.Richness[k]) best[o] = i;
            }
            foreach (var c in State.Civs)
                if (c.Alive && c.Systems > 0 && c.Capital >= 0 && _seat[c.Id] < 0) _seat[c.Id] = best[c.Id];
        }

        // All seats start in one queue, but a step only enters a neighbour with the same owner.
        // Each civ's distances therefore stay inside its own territory. Every system is queued at
        // most once, so a queue the size of the map is enough.
        Array.Fill(_dist, -1);
        int head = 0, tail = 0;
        foreach (var c in State.Civs)
        {
            _maxDist[c.Id] = 0;
            if (c.Alive && _seat[c.Id] >= 0) { _dist[_seat[c.Id]] = 0; _queue[tail++] = _seat[c.Id]; }
        }
        while (head < tail)
        {
            var s = _queue[head++];
            var owner = systems[s].Owner;
            foreach (var n in Map.Neighbours[s])
            {
                if (_dist[n] >= 0 || systems[n].Owner != owner) continue;
                _dist[n] = _dist[s] + 1;
                if (_dist[n] > _maxDist[owner]) _maxDist[owner] = _dist[n];
                _queue[tail++] = n;
            }
        }
        for (int i = 0; i < systems.Length; i++)
        {
            var o = systems[i].Owner;
            if (o < 0 || _dist[i] >= 0) continue;
            // An owned system the search never reached counts as 12 hops, and its owner's furthest
            // distance is raised to match.
            _dist[i] = 12;
            if (_maxDist[o] < 12) _maxDist[o] = 12;
        }
    }

    /// Wages in an owned system: more works and more distance from the seat cost more, a protected
    /// world far less.
    public double WagesOf(int system)
    {
        var s = State.Systems[system];
        if (s.Owner < 0) return 0;
        // A system outside the distance table is charged as 12 hops, the same as one cut off from
        // the seat.
        var hops = DistanceOf(system) is var d && d >= 0 ? d : 12;
        // Works 2, three hops, unprotected: 1837.5 × 3 × 1.45 = 7993.125. The same world protected
        // costs 1598.625.
        return 1837.5 * (s.Works + 1) * (1 + .15 * hops) * (Map.Protected[system] ? .2 : 1);
    }
}
