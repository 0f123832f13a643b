using So.Sim;

namespace So.Tests.Sim;

public class SplitMixTests
{
    private static ulong[] Draw(ulong seed, int n)
    {
        var rng = new SplitMix(seed);
        var values = new ulong[n];
        for (int i = 0; i < n; i++) values[i] = rng.Next();
        return values;
    }

    [Fact]
    public void SameSeedSameSequenceOtherSeedAnother()
    {
        Assert.Equal(Draw(42, 16), Draw(42, 16));
        Assert.NotEqual(Draw(42, 16), Draw(43, 16));
        Assert.Equal(16, Draw(0, 16).Distinct().Count());   // seed 0 still mixes
    }

    [Fact]
    public void KnownSplitMix64Stream()
    {
        // reference values of the published SplitMix64 for seed 1234567
        var rng = new SplitMix(1234567);
        Assert.Equal(6457827717110365317UL, rng.Next());
        Assert.Equal(3203168211198807973UL, rng.Next());
    }

    [Fact]
    public void NextDoubleStaysInUnitRange()
    {
        var rng = new SplitMix(7);
        for (int i = 0; i < 1000; i++)
        {
            double d = rng.NextDouble();
            Assert.InRange(d, 0.0, 0.9999999999999999);
        }
    }
}
