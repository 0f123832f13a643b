using So.Sim.Encounters;
using So.Sim.Logistics;

namespace So.Tests.Sim.Encounters;

public class StorySetPiecesTests
{
    [Fact]
    public void EverySceneTheStorySheetShowsIsInTheBaselineAsAStepTheDirectorNeverDeals()
    {
        // the ids the story sheet looks up, named as the story lines name them
        string[] named =
        [
            Unsated.CorridorScene, WakeGarden.HarvestScene, WakeGarden.BloomScene, WakeGarden.MessageScene,
            Lodger.TableScene, Lodger.SoftScene, Lodger.WallScene, Lodger.ChoiceScene, Auditor.SeatScene,
            .. new[] { 2, 4, 5, 6, 7 }.Select(Choir.SceneOf), Choir.CopyScene,
            .. new[] { 2, 3, 4, 5, 6 }.Select(Unshared.SceneOf),
        ];
        var catalog = EncounterCatalog.Default;
        // Each scene must exist and carry a Chain, which marks it as a step and not a card the
        // director deals.
        Assert.All(named, id => Assert.NotNull(catalog.Find(id)?.Chain));
        // The toll is looked up by its literal id and only needs to exist.
        Assert.NotNull(catalog.Find("core.toll"));
    }
}
