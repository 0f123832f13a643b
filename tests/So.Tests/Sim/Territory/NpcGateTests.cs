using So.Sim.History;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Tests.Sim.Territory;

/// <summary>
/// NPC gate pairs are checked against the galaxy they are placed in.
/// </summary>
public class NpcGateTests
{
    [Fact]
    public void EachWebsFactionLaysAGateFromItsInnerRingOutToItsOpenSpaceAndFortsStandAtBothEnds()
    {
        var g = Galaxy.Launch;
        var history = new HistoryRecord { GalaxySeed = g.Seed };
        var pairs = NpcGates.Place(g, history);
        Assert.NotEmpty(pairs);
        // Every gate id is distinct across all pairs, near and far ends alike.
        Assert.Equal(pairs.Count * 2, pairs.SelectMany(p => new[] { p.NearGate, p.FarGate }).Distinct().Count());
        foreach (var p in pairs)
        {
            var near = g.Find(p.Near)!;
            Assert.True(g.IsProtectedCore(p.Near));
            // The near end sits one or two deep inside its faction's protected core.
            Assert.InRange(near.CoreDepth, 1, 2);
            Assert.Equal(near.Faction, p.Faction);
            Assert.True(g.IsOpenSpace(p.Far));
            Assert.Equal(g.WebOf(p.Near), g.WebOf(p.Far));
            Assert.Equal(g.JumpHops(p.Near)[p.Far], p.MapJumps);                  // no plan: the leg in jumps
            // NPC gate ids never fall among pocket, ring or NPC fort ids.
            Assert.False(PocketGates.IsPocketId(p.NearGate) || GateRings.IsRingId(p.FarGate) || NpcForts.IsNpcId(p.FarGate));
        }
        Assert.Equal(pairs, NpcGates.Place(g, history));                            // the same galaxy, the same gates

        // The forts read the pairs' ends: a Bastion beside the inner end, a Redoubt out at the far one.
        var first = pairs[0];
        // Fort placement is given only the first pair's ends; its other lists are empty.
        var forts = NpcForts.Place(new NpcFortWorld(g.Seed, g.Systems, [], [], [], first.Ends(g), g.Find, g.JumpNeighbours,
            g.IsProtectedCore, _ => FortLook.Standard, g.WebOf, (_, _) => false));
        var gateForts = forts.Where(f => f.Rule == NpcFortRule.Gate).ToDictionary(f => f.Gate);
        Assert.Equal(FortSize.Bastion, gateForts[first.NearGate].Size);
        Assert.Equal(FortSize.Redoubt, gateForts[first.FarGate].Size);

        // A Grant Ring where the far end stood sends the gate elsewhere.
        var ringed = new HistoryRecord { GalaxySeed = g.Seed, Sites = [new HistorySite { Id = 1, System = (int)first.Far, Kind = SiteKind.GateRing }] };
        // A Grant Ring on the old far system keeps every pair off that system, at either end.
        Assert.DoesNotContain(NpcGates.Place(g, ringed), p => p.Far == first.Far || p.Near == first.Far);
    }
}
