#if SO_SIM_RULES // Fit, HullCatalog, the crafting and skill catalogs and Licensing are out of So.Sim's build until StoryLines (issue 12) and the survey kinds compile (see README)
using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;

namespace So.Tests.Sim.Rules;

public class RulesJobsTests
{
    /// <summary>A set the test builds from the baseline's own files.</summary>
    private static CatalogSet Set() =>
        CatalogSet.From(CatalogFiles.Create(2, "test", CatalogFiles.Active.Names.Select(n =>
            new KeyValuePair<string, byte[]>(n, CatalogFiles.Active.Bytes(n).ToArray()))));

    [Fact]
    public void TheStarterTakesItsFactoryLayoutAndRefusesWhatItsSocketsDoNot()
    {
        using var _ = CatalogSet.Use(Set());
        var starter = HullDef.Starter;
        Assert.Equal(FitError.None, Fit.TryCreate(starter, starter.Factory, out var fit, out var detail));
        Assert.Equal("", detail);
        Assert.Equal(starter.Factory.Count, fit!.Modules.Count);

        Assert.Equal(FitError.NotAccepted, Fit.TryCreate(starter,
            [new LayoutEntry("weapon", "core:module/mining_laser_cx20")], out fit, out detail));
        Assert.Null(fit);
        Assert.Equal("weapon", detail);
        Assert.Equal(FitError.UnknownSocket, Fit.TryCreate(starter, [new LayoutEntry("turret", "core:module/laser_turret_s")], out _, out detail));
        Assert.Equal("turret", detail);
        Assert.Equal(FitError.UnknownModule, Fit.TryCreate(starter, [new LayoutEntry("weapon", "core:module/nothing_s")], out _, out detail));
        Assert.Equal("core:module/nothing_s", detail);
        Assert.Equal(FitError.SocketUsedTwice, Fit.TryCreate(starter,
            [new LayoutEntry("weapon", "core:module/laser_turret_s"), new LayoutEntry("weapon", "core:module/laser_turret_s")], out _, out _));

        var courier = Hulls.Find("core:hull/sol_courier")!;                 // built by the hulls loader
        Assert.Equal(FitError.None, Fit.TryCreate(courier, courier.Factory, out _, out _));
        Assert.Equal(FitError.NotAccepted, Fit.TryCreate(courier, [new LayoutEntry("weapon", "core:module/cargo_pod_s")], out _, out _));
    }

    [Fact]
    public void ARecipeTurnsItsInputsIntoItsOutputsAndRefusesWithoutThem()
    {
        var c = Set().Get(CraftingCatalog.Part);
        var recipe = c.Recipe("refine.iron")!;
        var none = new HashSet<string>();
        var have = new Dictionary<string, double> { ["ore.iron"] = 4 };
        Assert.Equal(CraftRefusal.None, c.CanCraft("refine.iron", 2, none, ["refinery"], i => have.GetValueOrDefault(i)));
        Assert.Equal([("ore.iron", 4.0)], CraftingCatalog.Inputs(recipe, 2, null));
        Assert.Equal([("mat.steel", 1.0)], recipe.Outputs);

        Assert.Equal(CraftRefusal.MissingInputs, c.CanCraft("refine.iron", 3, none, ["refinery"], i => have.GetValueOrDefault(i)));
        Assert.Equal(CraftRefusal.NoFacility, c.CanCraft("refine.iron", 1, none, ["workshop"], i => have.GetValueOrDefault(i)));
        Assert.Equal(CraftRefusal.NotKnown, c.CanCraft("refine.water", 1, none, ["refinery"], _ => 99));
        Assert.Equal(CraftRefusal.None, c.CanCraft("refine.water", 1, new HashSet<string> { "refine.water" }, ["refinery"], _ => 99));
        Assert.Equal(CraftRefusal.Unknown, c.CanCraft("refine.gold", 1, none, ["refinery"], _ => 99));
        Assert.Equal(CraftRefusal.MissingInputs, c.CanResearch("research.water", new HashSet<string>(), ["lab"], _ => 0));
    }

    [Fact]
    public void SkillsAndTrainingGateWhatAPilotFliesAndBuilds()
    {
        var set = Set();
        using var _ = CatalogSet.Use(set);
        var skills = new SkillSet(set.Get(SkillCatalog.Part));
        var training = new HullTraining();
        Assert.True(Licensing.CanFly(HullDef.Starter, skills, training));     // tier 0: no licence
        var courier = Hulls.Find("core:hull/sol_courier")!;
        Assert.False(Licensing.CanFly(courier, skills, training));            // no freight training yet
        Assert.Equal(ReadyRowKind.Training, Licensing.NextStep(Licensing.ReadyToFly(courier, skills, training)).Kind);
        Licensing.GrantStarter(skills, training, out var changed);
        Assert.True(changed);
        var next = Licensing.NextStep(Licensing.ReadyToFly(courier, skills, training));
        Assert.Equal((ReadyRowKind.Skill, Licensing.AnyCommerceDepth1), (next.Kind, next.Skill));   // the courier's role cell: any commerce cell
        Assert.False(Licensing.CanFly(courier, skills, training));
        skills.Restore("commerce.trading", 1, 0);
        Assert.True(Licensing.CanFly(courier, skills, training));

        var module = new RecipeDef("craft.ion_thruster_m", "Ion Thruster M", "workshop", 3, 60, true, true,
            [("mat.steel", 4)], [("core:module/ion_thruster_m", 1)]);
        Assert.Equal(("manufacturing.systems_fab", 2), ModuleLines.Missing(module, skills));
        skills.Restore("manufacturing.systems_fab", 2, 0);
        Assert.True(ModuleLines.Allowed(module, skills));
    }
}
#endif
