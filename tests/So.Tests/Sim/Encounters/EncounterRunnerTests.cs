#if SO_SIM_ENCOUNTERS // EncounterRunner, the catalog and EncounterHost are out of So.Sim's build until Galaxy, the crew, heist and secrets types compile (see README)
using So.Sim.Encounters;

namespace So.Tests.Sim.Encounters;

public class EncounterRunnerTests
{
    const string Library = """
    {
      "names": { "any": ["Hale"] },
      "scenarios": [ {
        "id": "test.toll", "title": "The Toll", "triggers": ["jump_arrival"], "regions": ["near"],
        "hook": { "kind": "hail", "speaker": "{captain}", "text": "Pay the toll." },
        "steps": [ { "id": "s1", "text": "They want money.", "choices": [
          { "id": "pay", "label": "Pay", "outcomes": [
            { "result": "good", "effects": [ { "kind": "lose_credits", "minutes": 30 }, { "kind": "standing", "faction": "sol", "points": 5 } ] } ] },
          { "id": "trade", "label": "Pay in ore", "requires": { "good": "ore.iron", "t": 5 }, "outcomes": [
            { "result": "good", "effects": [ { "kind": "lose_cargo", "good": "ore.iron", "t": 5 } ] } ] },
          { "id": "bolt", "label": "Bolt", "check": { "skill": "flight.evasion", "rank": 1, "base": 55 },
            "success": [ { "result": "mixed", "effects": [ { "kind": "fuel", "jumps": -1 } ] } ],
            "fail": [ { "result": "bad", "effects": [ { "kind": "damage", "share": 0.2 } ] } ] } ] } ],
        "leave": { "result": "bad", "effects": [ { "kind": "wanted", "faction": "sol", "minutes": 20 } ] }
      } ]
    }
    """;

    static (EncounterCatalog, Scenario, EncounterAccount, EncounterHost, EncounterRun) Open()
    {
        var cat = new EncounterCatalog(EncounterCatalog.Parse(Library), EncounterCapabilities.S45);
        var s = cat.Find("test.toll")!;
        var a = new EncounterAccount();
        var w = new EncounterHost { NphHour = 600, Credits = 100_000, HoldTonnes = 50, FuelJumps = 4, FuelCapacity = 6 };
        var run = EncounterRunner.Start(cat, s, a, EncounterTrigger.JumpArrival, 42, 1_000, new Dictionary<string, string>());
        return (cat, s, a, w, run);
    }

    [Fact]
    public void ScenarioOffersItsChoicesAndAppliesTheChosenOutcome()
    {
        var (cat, _, a, w, run) = Open();
        var offers = EncounterRunner.Offer(cat, run, w, a, 1_000);
        Assert.Equal(["pay", "bolt"], offers.Select(o => o.Def.Id));          // the ore offer waits for ore
        Assert.Equal(EncounterOdds.Risky, offers[1].Odds);                       // 45%: one rank short of the check

        var outcome = EncounterRunner.Choose(cat, run, a, w, 1, 1_000);
        Assert.Equal(EncounterRefusal.None, outcome.Refusal);
        Assert.Equal(EncounterResult.Good, outcome.Result);
        Assert.True(outcome.Closed);
        Assert.Equal(100_000 - 300, w.Credits);                                   // half an hour at 600 an hour
        Assert.Equal(5.0, w.Standing("sol"));
        Assert.Contains(outcome.Effects, l => l.Kind == EncounterLineKind.Credits && l.Amount == -300);
        Assert.Equal(1L, a.Stats.Good);
    }

    [Fact]
    public void GatedChoiceOpensWithItsGoodsAndIsRefusedWithout()
    {
        var (cat, _, a, w, run) = Open();
        Assert.Equal(EncounterRefusal.RequirementMissing, EncounterRunner.Choose(cat, run, a, w, 2, 1_000).Refusal);
        Assert.Equal(EncounterRefusal.UnknownChoice, EncounterRunner.Choose(cat, run, a, w, 9, 1_000).Refusal);

        w.GiveCargo("ore.iron", 8);
        Assert.Contains(EncounterRunner.Offer(cat, run, w, a, 1_000), o => o.Def.Id == "trade");
        var outcome = EncounterRunner.Choose(cat, run, a, w, 2, 1_000);
        Assert.Equal(EncounterRefusal.None, outcome.Refusal);
        Assert.Equal(3, w.Cargo("ore.iron"), 9);
    }

    [Fact]
    public void CheckedChoiceTakesTheSuccessOrFailPoolAndLeavingTakesTheLeaveOutcome()
    {
        var (cat, _, a, w, run) = Open();
        var bolted = EncounterRunner.Choose(cat, run, a, w, 3, 1_000);
        if (bolted.Result == EncounterResult.Mixed) Assert.Equal(3, w.FuelJumps, 9);
        else { Assert.Equal(EncounterResult.Bad, bolted.Result); Assert.Equal(0.8, w.Hull, 9); }

        var (cat2, _, a2, w2, run2) = Open();
        var left = EncounterRunner.Choose(cat2, run2, a2, w2, 0, 1_000);
        Assert.Equal(EncounterResult.Bad, left.Result);
        Assert.True(w2.Wanted);
        Assert.Equal(1L, a2.Stats.Left);
    }
}
#endif
