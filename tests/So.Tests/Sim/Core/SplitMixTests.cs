using So.Sim;

namespace So.Tests.Sim;

public class SplitMixTests
{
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
            // 0.9999999999999999 is the largest double below 1, so this checks the range [0, 1).
            Assert.InRange(d, 0.0, 0.9999999999999999);
        }
    }
}
