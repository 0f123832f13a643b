/*
 * Builds a snapshot of a fitting view by merging storage and hold quantities into whole counts per
 * item name and keeping the saved layout slots and names; market, maker and plan data ride along
 * as init-only properties.
 */
using So.Contracts;

namespace So.Client;

/// <summary>
/// Materials on hand (name → count) and the saved layouts, taken from a
/// fitting view's storage and hold.
/// </summary>
internal sealed record FitStock(
    IReadOnlyDictionary<string, int> Available,
    IReadOnlyList<(int Slot, string Name)> Layouts,
    int MaxLayouts)
{
    public IReadOnlyList<UniqueInfo> Uniques { get; init; } = [];

    public IReadOnlyList<MakerLine> Makers { get; init; } = [];

    public long? Credits { get; init; }

    public IReadOnlyList<KnownElsewhere.ModuleSale> Elsewhere { get; init; } =
        [];

    public IReadOnlyList<MarketLine> Local { get; init; } = [];
    public IReadOnlyDictionary<string, string> Recipes { get; init; } =
        new Dictionary<string, string>();
    public IReadOnlyList<NamedLayout> Plans { get; init; } = [];

    public int MaxPlans { get; init; } = 8;

    public static FitStock From(FittingView view)
    {
        var stock = new Dictionary<string, int>();
        foreach (var s in view.Storage.Concat(view.Hold))
            stock[s.Item] = stock.GetValueOrDefault(s.Item) + (int)Math.Floor(s.Quantity + 1e-9);
        return new FitStock(stock, view.Layouts.Select(l => (l.Slot, l.Name)).ToArray(),
            view.MaxLayouts)
        {
            // From fills only Uniques, so the other lists stay empty, Credits stays null and
            // MaxPlans stays 8.
            Uniques = view.Uniques,
        };
    }
}
