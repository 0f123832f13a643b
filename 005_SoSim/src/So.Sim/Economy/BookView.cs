namespace So.Sim.Economy;

/// <summary>
/// A read-only IStorageView + IHoldings over a Book — what StorageRaid negotiates against
/// (D-26, D-29), and what a fence market asks of the same standing stock. It holds the Book
/// by reference: each query reads the live shards, so a raid or a fence sale taken between two
/// asks is seen on the next one (a structurally partial model of whatever it last saw would
/// agree on the figure and go on selling stock that's no longer there).
/// </summary>
public sealed class BookView : IStorageView, IHoldings
{
    //----------------------------------------------------------------------------

    public BookView(Book book, Func<string, double> unitTonnes) { Book = book; _unitTonnes = unitTonnes; }

    //============================================================================

    public Book Book { get; }

    //----------------------------------------------------------------------------

    /// <summary>Adapts SharedStorage.Available / Puddle.Held — D-21, datum-defined below the ledger.</summary>
    public double Has(Pocket p, string item) => Book.Has(p, item);

    //----------------------------------------------------------------------------

    /// <summary>Adapts SharedStorage.Stored — a living group's stock on a body: its holdings in
    ///          the body's storage pocket, freight weighed, cr fenced out of the mass.</summary>
    public double StorageTonnes(Guid owner, uint system, uint body) => Book.All.Where(x => x.Pocket == Pocket.Storage(owner, system, body) && x.Item != "cr").Sum(x => x.Amount * _unitTonnes(x.Item));

    //============================================================================

    private readonly Func<string, double> _unitTonnes;
}
