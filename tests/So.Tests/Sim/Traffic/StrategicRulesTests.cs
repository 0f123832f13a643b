using So.Sim.Strategy;

namespace So.Tests.Sim.Traffic;

public class StrategicRulesTests
{
    [Fact]
    public void RaidOddsGuardAndLootFollowTheirBounds()
    {
        // the odds never leave 5..95 %, however lopsided the sides
        Assert.Equal(0.95, PirateLiving.Odds(1000, 0), 9);
        Assert.Equal(0.05, PirateLiving.Odds(0, 1000), 9);
        // Even sides give even odds.
        Assert.Equal(0.5, PirateLiving.Odds(10, 10), 9);

        // police count half; a holder with many systems to cover per lane is thinned
        Assert.Equal(0.5 * 10 + 4, PirateLiving.Guard(10, 4, lanes: 3, weighted: 6), 9);
        // With 60 weighted systems over 3 lanes, the guard of 9 is scaled by 2 × 3 / 60 = 0.1, to
        // 0.9.
        Assert.Equal((0.5 * 10 + 4) * 2.0 * 3 / 60, PirateLiving.Guard(10, 4, lanes: 3, weighted: 60), 9);

        // the take is a share of the treasury, capped by what the warships can carry home
        Assert.Equal((long)(1_000_000 * PirateLiving.LootShare), PirateLiving.Loot(1_000_000, 100));
        // Against a treasury of 1e8, two warships' capacity caps the take below the share.
        Assert.Equal((long)(2 * PirateLiving.LootPerWarship), PirateLiving.Loot(100_000_000, 2));
    }

    [Fact]
    public void CivMindCurvesAndDrawsStayInTheirRanges()
    {
        // Rise is clamped to 0 below its range, to 1 above it, and gives a half at the midpoint.
        Assert.Equal(0, CivMind.Rise(-5, 0, 10));
        Assert.Equal(1, CivMind.Rise(50, 0, 10));
        Assert.Equal(0.5, CivMind.Rise(5, 0, 10), 9);
        // Fall mirrors Rise over the same range.
        Assert.Equal(1 - CivMind.Rise(3, 0, 10), CivMind.Fall(3, 0, 10), 12);
        Assert.Equal(0.5, CivMind.Sat(2, 2), 12);
        // A negative input falls back to the floor, 0.2 here.
        Assert.Equal(0.2, CivMind.Soft(-1, 0.2), 12);

        var inputs = new CivMind.Input[] { new("a", 0.5), new("b", 0.8) };
        // The score is the product of the inputs and both factors: 2 × 1.1 × 0.5 × 0.8 = 0.88.
        Assert.Equal(2 * 1.1 * 0.5 * 0.8, CivMind.Score(inputs, 2, 1.1), 12);

        for (int civ = 0; civ < 50; civ++)
        {
            // Jitter stays within ±15 % and depends only on its arguments.
            double j = CivMind.Jitter(99, 1234, civ, 3);
            Assert.InRange(j, 0.85, 1.15);
            Assert.Equal(j, CivMind.Jitter(99, 1234, civ, 3));
        }
        // Changing the second argument alone changes the draw.
        Assert.NotEqual(CivMind.Jitter(99, 1234, 1, 3), CivMind.Jitter(99, 1235, 1, 3));
    }

    [Fact]
    public void StrategicStateSurvivesItsJson()
    {
        var state = new StrategicState { Seed = 77, Tick = 4321 };
        state.Civs.Add(new Civ { Id = 0, Name = "Sol", Species = "human", Kind = CivKind.Major, Treasury = 5000, Stock = [1, 2, 3, 4, 5] });
        state.Civs.Add(new Civ { Id = 1, Name = "Rust Hooks", Kind = CivKind.Pirate, Parent = 0, OffshootOf = 0 });
        state.Pacts.Add(new Pact { A = 0, B = 1, Kind = PactKind.Defensive, Since = 12, Reason = "shared enemy" });
        state.News.Add(new NewsItem { Id = 1, Tick = 4000, Kind = NewsKind.Breakaway, CivA = 1, CivB = 0, Text = "rise" });
        state.Celebrities.Add(new CelebrityShip { Id = 1, Kind = CelebrityKind.RoyalBarge, Route = [3, 5, 8], StopTicks = 10 });
        state.Orders.Add(new CivOrder { Id = new Guid(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11), Civ = 0, Group = 2, Item = "good.machine_parts", Quantity = 40, Price = 120 });

        var json = state.ToJson();
        var back = StrategicState.FromJson(json);

        // Serialising again gives identical JSON, so nothing is dropped or reordered.
        Assert.Equal(json, back.ToJson());
        Assert.Equal(CivKind.Pirate, back.Civs[1].Kind);
        Assert.Equal(PactKind.Defensive, back.Pacts[0].Kind);
        Assert.Equal(CelebrityKind.RoyalBarge, back.Celebrities[0].Kind);
        // At tick 15, with ten ticks a stop, the ship is in its second stop, Route[1] = 5.
        Assert.Equal(5, back.Celebrities[0].StopAt(15));   // the second stop of its route
        // A "null" document throws rather than yielding a null state.
        Assert.Throws<InvalidDataException>(() => StrategicState.FromJson("null"));
    }
}
