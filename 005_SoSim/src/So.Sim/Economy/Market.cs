using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Economy;

/// <summary>A quoted trade: gross, fee, net and the unit price it was read at.</summary>
public readonly record struct TradeQuote(long Gross, long Fee, long Net, double UnitPrice);

/// <summary>
/// One system's market: a level per line, the pricing curve, event overlays, and the seller's pull.
/// Buy at <see cref="AskPerTonne"/>, sell with <see cref="QuoteSell"/>/<see cref="ApplySell"/>.
/// </summary>
public sealed class Market
{
    /// <summary>Steps a recent sale or buy keeps deciding the line's trend arrow.</summary>
    public const int TrendSteps = 10;

    /// <summary>Share of the room between a line's floor and 1 that a need event never prices below.</summary>
    public const double GlutRoom = 0.1;
    /// <summary>Lowest share of its supply a maker's shortfall relaxes with, however low
    /// <see cref="MakerSupply"/> is set.</summary>
    public const double MinMakerSupply = 0.05;
    private readonly double[] _level, _rest, _shortfall, _makerShortfall;
    /// <summary>Last step in which anyone sold and last in which anyone bought;
    /// decides the line's trend arrow.</summary>
    private readonly long[] _lastSale, _lastBuy;
    private readonly double _factor;
    private EventFactor[]? _event;
    private readonly Dictionary<(Guid Account, int Line), double> _yours = new();

    public Market(MarketSpec spec, long step = 0)
    {
        Spec = spec;
        _level = new double[spec.Lines.Count];
        _rest = new double[spec.Lines.Count];
        _shortfall = new double[spec.Lines.Count];
        _makerShortfall = new double[spec.Makers.Count];
        _lastSale = [.. Enumerable.Repeat(long.MinValue / 2, spec.Lines.Count)];
        _lastBuy = [.. Enumerable.Repeat(long.MinValue / 2, spec.Lines.Count)];
        _factor = MarketMath.HalfLifeFactor(spec.HalfLifeSteps);
        Step = step;
    }

    public MarketSpec Spec { get; }

    /// <summary>
    /// Seed a freshly built market from the one it replaces, so rebuilding after a spec change
    /// doesn't reset what was traded there: the step, the level, the shortfall, the trade clocks,
    /// the maker shortfall and the per-holder pull are copied over by commodity and module.
    /// </summary>
    public void CarryFrom(Market old)
    {
        Step = old.Step;
        for (var i = 0; i < Spec.Lines.Count; i++)
        {
            var j = old.Spec.IndexOf(Spec.Lines[i].Commodity.Id);
            if (j < 0)
            {
                // A wholly new line has had no trade to carry.
                continue;
            }
            _level[i] = old._level[j];
            _shortfall[i] = Spec.Lines[i].StockMax <= 0 ? 0 : Math.Min(Spec.Lines[i].StockMax, old._shortfall[j]);
            _lastSale[i] = old._lastSale[j];
            _lastBuy[i] = old._lastBuy[j];
        }
        for (var i = 0; i < Spec.Makers.Count; i++)
        {
            var j = old.Spec.MakerIndexOf(Spec.Makers[i].Module);
            if (j >= 0)
            {
                _makerShortfall[i] = Math.Min(Spec.Makers[i].StockMax, old._makerShortfall[j]);
            }
        }
        // Re-key the pull onto the new indices and drop whoever absorbed a line the new spec
        // doesn't contain.
        _yours.Clear();
        foreach (var ((account, oldLine), tonnes) in old._yours)
        {
            if (oldLine < 0 || oldLine >= old.Spec.Lines.Count)
            {
                continue;
            }
            var line = Spec.IndexOf(old.Spec.Lines[oldLine].Commodity.Id);
            if (line >= 0)
            {
                _yours[(account, line)] = tonnes;
            }
        }
    }

    /// <summary>Absolute step the state was lifted to (level gaps decay toward the targets).</summary>
    public long Step { get; private set; }

    /// <summary>Demand multiplier for war goods; 1 means no war demand.</summary>
    public double WarDemand { get; private set; } = 1;

    /// <summary>Tick the rest levels were last set for.</summary>
    public long RestTick { get; private set; } = long.MinValue;

    /// <summary>Share of their steady supply the makers deliver; below 1 their shortfall relaxes slower.</summary>
    public double MakerSupply { get; set; } = 1;

    /// <summary>Share of a war good's want the target falls below zero under war demand.</summary>
    public double WarShortfall => WarDemand <= 1 ? 0 : Math.Min(1, Math.Sqrt((WarDemand - 1) / Spec.CrisisPremium));

    public void SetConditions(long step, double warDemand, bool blockaded)
    {
        CatchUp(step);
        WarDemand = warDemand;
        Blockaded = blockaded;
    }

    static double War(int line) => 1;

    /// <summary>Active event factors by line, or null when none applies.</summary>
    public IReadOnlyList<EventFactor>? Event => _event;

    public void SetEvent(long step, IReadOnlyDictionary<string, EventFactor>? factors)
    {
        CatchUp(step);
        if (factors is null || factors.Count == 0)
        {
            _event = null;
            return;
        }
        var f = new EventFactor[Spec.Lines.Count];
        var any = false;
        for (var i = 0; i < f.Length; i++)
        {
            f[i] = factors.TryGetValue(Spec.Lines[i].Commodity.Id, out var ef) ? ef : EventFactor.None;
            any |= f[i] != EventFactor.None;
        }
        _event = any ? f : null;
        if (_event is null)
        {
            return;
        }
        // A need's level applies at once rather than ramping in over the half-life.
        for (var i = 0; i < f.Length; i++)
        {
            if (f[i].Need)
            {
                var e = EventLevel(i);
                if (e < 0 && _level[i] > e) _level[i] = e;
                if (e > 0 && _level[i] < e) _level[i] = e;
            }
        }
    }

    /// <summary>The raw factor a line sits under.</summary>
    EventFactor Ev(int line) => _event?[line] ?? EventFactor.None;

    /// <summary>The factor's price multipliers; a need leaves ask and bid at 1.</summary>
    EventFactor Mult(int line)
    {
        var ev = Ev(line);
        if (!ev.Need)
        {
            return Ev(line);
        }
        var m = ev;
        m = m with { Ask = 1, Bid = 1 };
        return m;
    }

    /// <summary>The level a need puts on its line, never above the floor plus <see cref="GlutRoom"/>
    /// of the room to 1; 0 without a need.</summary>
    double EventLevel(int line)
    {
        var ev = Ev(line);
        if (!ev.Need)
        {
            return 0;
        }
        return LevelFor(line, Math.Max(ev.Share, Spec.Lines[line].Floor + GlutRoom * (1 - Spec.Lines[line].Floor)));
    }

    /// <summary>The level the line is heading to: its rest, pulled down for a war good under war
    /// demand, and moved to a need's level where an event sets one.</summary>
    public double Target(int line)
    {
        var t = _rest[line];
        if (WarDemand > 1 && Spec.Lines[line].Commodity.War)
        {
            t = Math.Min(t, -Want(line) * WarShortfall);
        }
        if (Ev(line).Need)
        {
            var ne = EventLevel(line);
            t = ne < 0 ? Math.Min(t, ne) : Math.Max(t, ne);
        }
        return t;
    }

    public double AskOf(int line) => AskPerTonne(line, 0);
    /// <summary>A buyer's unit price for taking the next <paramref name="tonnes"/>, read at the
    /// middle of the draw.</summary>
    public double AskPerTonne(int line, double tonnes)
    {
        var l = Spec.Lines[line];
        if (l.Ask <= 0)
        {
            return 0;
        }
        return l.Ask * Price(line, _level[line] - Math.Max(0, tonnes) / 2, War(line) * Mult(line).Ask);
    }

    /// <summary>The ask for buying back <paramref name="tonnes"/> just sold in, read at the
    /// middle of the level they added.</summary>
    public double AskToBuyBack(int line, double tonnes)
    {
        var l = Spec.Lines[line];
        if (l.Ask <= 0)
        {
            return 0;
        }
        return l.Ask * Price(line, _level[line] + Math.Max(0, tonnes) / 2, War(line) * Mult(line).Ask);
    }

    /// <summary>The line's want: its Qh where set, its stock ceiling otherwise.</summary>
    public double Want(int line)
    {
        var l = Spec.Lines[line];
        return l.Qh > 0 ? l.Qh : l.StockMax;
    }

    public double Level(int line) => _level[line];

    public double Ceiling(int line) => Spec.Lines[line].Commodity.War && WarDemand > 1 || Event is { } e && e[line].Crisis
        ? Spec.CrisisPremium : Spec.ShortagePremium;

    /// <summary>The price factor at level <paramref name="n"/>: down toward the floor above zero,
    /// up to 1 plus the ceiling at a deficit of the whole want.</summary>
    public double Curve(int line, double n)
    {
        var l = Spec.Lines[line];
        var want = Want(line);
        if (want <= 0)
        {
            return 1;
        }
        if (n >= 0)
        {
            return l.Floor + (1 - l.Floor) * want / (want + n);
        }
        var deficit = Math.Min(1, -n / want);
        return 1 + Ceiling(line) * deficit * deficit;
    }

    double Price(int line, double n, double mult)
    {
        var c = Curve(line, n);
        return c > 1 ? Math.Min(mult * c, Math.Max(mult, 1 + Ceiling(line))) : mult * c;
    }

    public double Rest(int line) => _rest[line];

    /// <summary>The level at which the line's curve gives <paramref name="share"/>.</summary>
    public double LevelFor(int line, double share)
    {
        var l = Spec.Lines[line];
        var want = Want(line);
        if (want <= 0 || share == 1)
        {
            return 0;
        }
        if (share > 1)
        {
            return -want * Math.Min(1, Math.Sqrt((share - 1) / Ceiling(line)));
        }
        var s = Math.Max(share, l.Floor + 0.01 * (1 - l.Floor));
        return want * ((1 - l.Floor) / (s - l.Floor) - 1);
    }

    /// <summary>Set each line's rest from its share; a fresh market also starts at its rest.</summary>
    public void SetRest(long step, IReadOnlyList<double> shares, long restTick, bool fresh)
    {
        CatchUp(step);
        for (var i = 0; i < _rest.Length; i++)
        {
            _rest[i] = LevelFor(i, shares[i]);
            if (fresh)
            {
                _level[i] = _rest[i];
            }
        }
        RestTick = restTick;
    }

    /// <summary>Age the state to <paramref name="step"/>: levels decay toward their targets (under a
    /// blockade only downward), shortfalls and the per-holder pull decay away.</summary>
    public void CatchUp(long step)
    {
        if (step <= Step)
        {
            return;
        }
        var decay = MarketMath.PowInt(_factor, step - Step);
        for (var i = 0; i < _level.Length; i++)
        {
            var target = Target(i);
            if (!Blockaded || _level[i] > target)
            {
                _level[i] = target + (_level[i] - target) * decay;
            }
            if (!Blockaded)
            {
                _shortfall[i] *= decay;
            }
        }
        if (!Blockaded)
        {
            var makerDecay = MakerSupply >= 1 ? decay : Math.Pow(decay, Math.Max(MinMakerSupply, MakerSupply));
            for (var i = 0; i < _makerShortfall.Length; i++)
            {
                _makerShortfall[i] *= makerDecay;
            }
        }
        foreach (var key in _yours.Keys.ToArray())
        {
            var tonnes = _yours[key] * decay;
            if (tonnes < 0.001)
            {
                _yours.Remove(key);
            }
            else
            {
                _yours[key] = tonnes;
            }
        }
        Step = step;
    }

    public bool Blockaded { get; private set; }

    /// <summary>Tonnes the line holds above its non-negative target.</summary>
    public double Absorbed(int line) => Math.Max(0, _level[line] - Math.Max(0, Target(line)));

    /// <summary>Tonnes the line's cap still takes; -1 without a cap.</summary>
    public double Room(int line) => Spec.Lines[line].Cap <= 0
        ? -1 : Math.Max(0, Spec.Lines[line].Cap - Absorbed(line));

    /// <summary>How many tons of <paramref name="line"/>'s good a holder has sold in and that
    /// haven't decayed yet.</summary>
    public double AbsorbedBy(Guid account, int line) => _yours.GetValueOrDefault((account, line), 0);

    /// <summary>The largest pull credited to the account, its install or its network on this line.</summary>
    public double AbsorbedBy(DemandKeys who, int line)
    {
        var a = AbsorbedBy(who.Account, line);
        if (who.Install != Guid.Empty)
        {
            a = Math.Max(a, AbsorbedBy(who.Install, line));
        }
        return who.Network == Guid.Empty ? a : Math.Max(a, AbsorbedBy(who.Network, line));
    }

    /// <summary>Tonnes on offer: 0 where nothing is sold, -1 for unlimited stock.</summary>
    public double Stock(int line)
    {
        var l = Spec.Lines[line];
        if (l.Ask <= 0)
        {
            return 0;
        }
        var pressure = Ev(line).Stock;
        if (pressure <= 0)
        {
            return 0;
        }
        if (l.StockMax <= 0)
        {
            return -1;
        }
        return Math.Max(0, l.StockMax * pressure - _shortfall[line]);
    }

    /// <summary>A seller's unit price for <paramref name="tonnes"/> of one line: Beta weighs what
    /// the seller's own earlier sales have absorbed on this line, and the tonnes are priced at the
    /// middle of the draw.</summary>
    /// <param name="depth">Divisor applied to the level before pricing.</param>
    public double BidPerTonne(int line, DemandKeys account, double tonnes, double depth = 1)
    {
        var l = Spec.Lines[line];
        if (l.BidRef <= 0)
        {
            return 0;
        }
        var half = Math.Max(0, tonnes) / 2;
        var n = (_level[line] + half + l.Beta * (AbsorbedBy(account, line) + half)) / Math.Max(1e-9, depth);
        return l.BidRef * Price(line, n, War(line) * Mult(line).Bid);
    }
    /// <summary>The line's price relative to its reference price: the bid where it buys,
    /// the ask otherwise.</summary>
    public double Demand(int line, DemandKeys account)
    {
        var l = Spec.Lines[line];
        if (l.BidRef > 0)
        {
            return BidPerTonne(line, account, 0) / (l.BidRef * War(line) * Mult(line).Bid);
        }
        return l.Ask > 0 ? AskOf(line) / (l.Ask * War(line) * Mult(line).Ask) : 0;
    }

    /// <summary>The line's trend arrow: -1 after a recent sale, 1 after a recent buy, otherwise
    /// the direction the level still has to go toward its target.</summary>
    public int Trend(int line)
    {
        var l = Spec.Lines[line];
        if (l.BidRef <= 0 && l.Ask <= 0)
        {
            return 0;
        }
        var sold = Step - _lastSale[line] < TrendSteps;
        if (sold && (Step - _lastBuy[line] >= TrendSteps || _lastSale[line] >= _lastBuy[line]))
        {
            return -1;                             // most recent trade was a sale
        }
        if (Step - _lastBuy[line] < TrendSteps)
        {
            return 1;                                          // most recent trade was a buy
        }
        var gap = _level[line] - Target(line);
        if (gap > 0.01 * Want(line))
        {
            return 1;
        }
        if (gap < -0.01 * Want(line))
        {
            return -1;
        }
        return 0;
    }

    /// <summary>Quote a sale without changing anything: the gross is rounded down, the fee is
    /// <paramref name="feeRate"/> of it rounded up, never more than the gross.</summary>
    public TradeQuote QuoteSell(int line, DemandKeys account, double tonnes, double feeRate, double depth = 1)
    {
        var price = BidPerTonne(line, account, tonnes, depth);
        var gross = (long)Math.Floor(price * tonnes + 1e-9);
        var fee = Math.Min(gross, (long)Math.Ceiling(gross * feeRate - 1e-9));
        return new TradeQuote(gross, fee, gross - fee, price);
    }

    /// <summary>The purchase quote, or null if the order can't be placed: nothing on offer, or
    /// a limited stock (Stock &lt; 0 = unlimited) that can't cover the whole order.</summary>
    public TradeQuote? QuoteBuy(int line, double tonnes)
    {
        var l = Spec.Lines[line];
        var stock = Stock(line);
        if (l.Ask <= 0 || (stock >= 0 && tonnes > stock + 1e-9))
        {
            return null;
        }
        var p = AskPerTonne(line, tonnes);
        var gross = (long)Math.Ceiling(p * tonnes - 1e-9);
        return new TradeQuote(gross, 0, gross, p);
    }

    /// <summary>Apply a settled sale: raise the level and credit the seller's pull.</summary>
    public void ApplySell(int line, DemandKeys account, double tonnes)
    {
        _level[line] += tonnes;
        // The pull is credited to the account, and to its install and network where they differ.
        if (Spec.Lines[line].Beta > 0)
        {
            _yours[(account.Account, line)] = AbsorbedBy(account.Account, line) + tonnes;
            if (account.Install != Guid.Empty && account.Install != account.Account)
            {
                _yours[(account.Install, line)] = AbsorbedBy(account.Install, line) + tonnes;
            }
            if (account.Network != Guid.Empty && account.Network != account.Install && account.Network != account.Account)
            {
                _yours[(account.Network, line)] = AbsorbedBy(account.Network, line) + tonnes;
            }
        }
        _lastSale[line] = Step;
    }

    /// <summary>Capture a snapshot: step, levels, shortfall, trade clocks, per-holder pull and
    /// maker shortfall.</summary>
    public MarketState Export() => new(
        Step, (double[])_level.Clone(), (double[])_shortfall.Clone(),
        (long[])_lastSale.Clone(),
        _yours.OrderBy(kv => kv.Key.Account).ThenBy(kv => kv.Key.Line)
              .Select(kv => new MarketShare(kv.Key.Account, kv.Key.Line, kv.Value)).ToArray(),
        Spec.Makers.Select((l, i) => new MakerShortfall(l.Module, _makerShortfall[i])).Where(x => x.Units > 1e-6).ToArray(),
        (long[])_lastBuy.Clone());

    /// <summary>Restore a snapshot; false if its line counts don't match this market. Missing buy
    /// clocks read as never, holders on lines out of range are dropped.</summary>
    public bool Import(MarketState s)
    {
        if (s.Absorbed.Length != _level.Length || s.Shortfall.Length != _shortfall.Length || s.LastSale.Length != _lastSale.Length)
        {
            return false;
        }
        s.Absorbed.CopyTo(_level, 0);
        s.Shortfall.CopyTo(_shortfall, 0);
        s.LastSale.CopyTo(_lastSale, 0);
        if (s.LastBuy is { } lb && lb.Length == _lastBuy.Length)
        {
            lb.CopyTo(_lastBuy, 0);
        }
        else
        {
            Array.Fill(_lastBuy, long.MinValue / 2);
        }
        _yours.Clear();
        foreach (var share in s.Yours)
        {
            if (share.Line >= 0 && share.Line < _level.Length)
            {
                _yours[(share.Account, share.Line)] = share.Tonnes;
            }
        }
        Step = s.Step;
        Array.Clear(_makerShortfall);
        foreach (var m in s.Makers ?? [])
        {
            var i = Spec.MakerIndexOf(m.Module);
            if (i >= 0)
            {
                _makerShortfall[i] = Math.Clamp(m.Units, 0, Spec.Makers[i].StockMax);
            }
        }
        return true;
    }

    public int MakerStock(int line) => Spec.Makers[line].Order ? 0   // an ordered maker module announces no stock
        : (int)Math.Floor(Math.Max(0, Spec.Makers[line].StockMax - _makerShortfall[line]) + 1e-9);

    /// <summary>Book units bought from a maker against its stock; ordered makers keep none.</summary>
    public void ApplyMakerBuy(int line, int units)
    {
        if (Spec.Makers[line].Order)
        {
            return;
        }
        _makerShortfall[line] = Math.Clamp(_makerShortfall[line] + units, 0, Spec.Makers[line].StockMax);
    }

    /// <summary>Applies a purchase: books the shortfall against a limited stock and lowers the
    /// level where the line has a want.</summary>
    public void ApplyBuy(int line, double tonnes)
    {
        if (tonnes <= 0)
        {
            return;
        }
        if (Spec.Lines[line].StockMax > 0)
        {
            _shortfall[line] = Math.Min(Spec.Lines[line].StockMax, _shortfall[line] + tonnes);
        }
        if (Want(line) > 0)
        {
            _level[line] -= tonnes;
        }
        _lastBuy[line] = Step;
    }
}

/// <summary>A market state snapshot (<see cref="Market.Export"/>).</summary>
public sealed record MarketState(long Step, double[] Absorbed, double[] Shortfall,
    long[] LastSale, MarketShare[] Yours, MakerShortfall[]? Makers = null, long[]? LastBuy = null);
