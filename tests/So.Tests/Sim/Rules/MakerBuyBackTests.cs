using So.Catalog;
using So.Sim.Economy;
using So.Sim.Fitting;

namespace So.Tests.Sim.Rules;

public class MakerBuyBackTests
{
    private static CatalogSet Set() =>
        CatalogSet.From(CatalogFiles.Create(2, "test", CatalogFiles.Active.Names.Select(n =>
            new KeyValuePair<string, byte[]>(n, CatalogFiles.Active.Bytes(n).ToArray()))));

    [Fact]
    public void AMakerBuysAModuleBackAtItsShareOfTheReferenceAndBelowWhatItSellsAt()
    {
        // The scope makes this set the one static lookups such as Modules.Find read, until
        // disposed.
        using var scope = CatalogSet.Use(Set());
        var module = Modules.Find("core:module/laser_turret_s")!;
        var makers = MakerCatalog.From(new MakerCatalog.Model
        {
            BuyBack = 0.25, Multipliers = new() { ["yard"] = 1.0 },
        });
        long reference = ModuleMakers.Reference(module);

        long back = ModuleMakers.BuyBack(module, makers);

        // Buy-back is the reference times the 0.25 share, rounded half away from zero. It must
        // stay at least 1 and strictly below the reference.
        Assert.Equal((long)Math.Round(reference * 0.25, MidpointRounding.AwayFromZero), back);
        Assert.InRange(back, 1, reference - 1);
    }
}
