using So.Sim.Social;

namespace So.Tests.Sim.Social;

public class PactTests
{
    private static readonly EmpireRules Rules = new();

    [Fact]
    public void TermsAreReadCheckedAndSpoken()
    {
        // Commas and plus signs both separate terms, and "na" reads as non-aggression.
        var terms = PactLaw.Parse("tribute + na, access");
        Assert.Equal(PactTerms.Tribute | PactTerms.NonAggression | PactTerms.Access, terms);
        Assert.Equal("", PactLaw.Check(terms, 0.1, Rules));
        // The rate is printed with P0 under the current culture, and wePay says "paid".
        Assert.Equal($"tribute {0.1:P0} paid, non-aggression, access", PactLaw.Words(terms, 0.1, wePay: true));
        Assert.Equal(PactTerms.All, PactLaw.Parse("all"));

        var pact = new Pact { Terms = terms, Pending = true };
        Assert.False(pact.Has(PactTerms.Access));                                    // not signed yet
        pact.Pending = false;
        Assert.True(pact.Has(PactTerms.Access | PactTerms.Tribute));
        Assert.False(pact.Has(PactTerms.Standing));
    }

    [Fact]
    public void ABadPactIsRefusedWithItsReason()
    {
        Assert.Equal("a pact needs at least one known term", PactLaw.Check(PactTerms.None, 0, Rules));
        // One unknown word refuses the whole list, even beside a known term.
        Assert.Equal("a pact needs at least one known term", PactLaw.Check(PactLaw.Parse("access, bribes"), 0, Rules));
        Assert.StartsWith("tribute must be above 0", PactLaw.Check(PactTerms.Tribute, 0.2, Rules));   // past the 15 % cap
        Assert.StartsWith("tribute must be above 0", PactLaw.Check(PactTerms.Tribute, 0, Rules));
        Assert.Equal("a rate needs the tribute term", PactLaw.Check(PactTerms.NonAggression, 0.05, Rules));
    }

    [Fact]
    public void TributeIsCappedByTheRuleAndTheFund()
    {
        // 10 % of 1000 is 100. A rate of 0.5 is held to 15 %, giving 150. A fund of 40 caps it at
        // 40, and a negative base pays nothing.
        Assert.Equal(100, PactLaw.Tribute(1000, 0.1, 5000, Rules));
        Assert.Equal(150, PactLaw.Tribute(1000, 0.5, 5000, Rules));                    // the ceiling's 15 %
        Assert.Equal(40, PactLaw.Tribute(1000, 0.1, 40, Rules));
        Assert.Equal(0, PactLaw.Tribute(-5, 0.1, 5000, Rules));
    }
}
