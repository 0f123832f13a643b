using So.Catalog;

namespace So.Sim.Economy;

/// <summary>
/// A bundle of transfers that a system wants to happen. Nothing actually moves until the
/// <see cref="Book"/> agrees the plan is possible and applies the whole thing at once.
///
/// This is what turns two quiet leaks into closed books: the simulation no longer writes
/// <c>balance += x</c> against a dial nobody is holding to zero. Every credit and every unit of
/// cargo appears in a transfer with a reason; everything else holds still.
/// </summary>
public sealed class Plan
{
    public List<Transfer> Moves { get; } = [];

    public Plan Money(Pocket from, Pocket to, long credits, string why)
    {
        if (credits < 0) throw new ArgumentOutOfRangeException(nameof(credits));
        if (credits > 0) Moves.Add(new Transfer(from, to, Book.Credits, credits, why));
        return this;
    }

    public Plan Goods(Pocket from, Pocket to, string item, double quantity, string why)
    {
        if (!(quantity >= 0) || item == Book.Credits) throw new ArgumentOutOfRangeException(nameof(quantity));
        if (quantity > 0) Moves.Add(new Transfer(from, to, item, quantity, why));
        return this;
    }

    /// <summary>Net credits a pocket would gain from this plan (negative means it pays).</summary>
    public long Net(Pocket p) =>
        (long)Moves.Where(m => m.Item == Book.Credits)
                   .Sum(m => (m.To == p ? m.Quantity : 0) - (m.From == p ? m.Quantity : 0));

    /// <summary>Net quantity of one good a pocket would gain from this plan.</summary>
    public double NetGoods(Pocket p, string item) =>
        Moves.Where(m => m.Item == item)
             .Sum(m => (m.To == p ? m.Quantity : 0) - (m.From == p ? m.Quantity : 0));
}

/// <summary>
/// The only place where anything in the world changes hands. A system proposes a <see cref="Plan"/>;
/// the book applies it in full or not at all.
/// </summary>
public sealed class Book : IHoldings
{
    public const string Credits = "cr";

    private readonly Dictionary<(Pocket Pocket, string Item), double> _held = [];

    public double Has(Pocket p, string item) => _held.GetValueOrDefault((p, item));

    /// <summary>
    /// Apply a plan atomically. If any pocket would go below zero the whole plan is refused and
    /// nothing changes. Generating pockets (<see cref="Pocket.IsEdge"/>) may go below zero — that is
    /// the world being created, and each outflow from one must still be positive.
    /// </summary>
    public bool TryApply(Plan plan)
    {
        var touched = new Dictionary<(Pocket, string), double>();
        foreach (var t in plan.Moves)
        {
            touched[(t.From, t.Item)] = touched.GetValueOrDefault((t.From, t.Item), Has(t.From, t.Item)) - t.Quantity;
            touched[(t.To, t.Item)] = touched.GetValueOrDefault((t.To, t.Item), Has(t.To, t.Item)) + t.Quantity;
        }

        foreach (var ((pocket, item), v) in touched)
        {
            if (!pocket.IsEdge && v < -1e-6) return false;   // would go negative: refuse
        }

        foreach (var (k, v) in touched)
        {
            if (Math.Abs(v) < 1e-9) _held.Remove(k);
            else _held[k] = v;
        }
        return true;
    }

    /// <summary>Total of an item across every pocket — what the conservation invariants read.</summary>
    public double Total(string item) => _held.Where(kv => kv.Key.Item == item).Sum(kv => kv.Value);

    public IEnumerable<(Pocket Pocket, string Item, double Amount)> All =>
        _held.Select(kv => (kv.Key.Pocket, kv.Key.Item, kv.Value));
}
