using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The hangar (fit, fleet, yard, looks, crew), the workshop and the jobs board as <c>RunGame</c> opens and
/// draws them through <see cref="GameScreens"/>, for a pilot docked at a port of the game-server stand-in:
/// each opens from its row or its key, draws what the client holds, and what is chosen on it leaves as
/// the panel's command and is answered with its receipt.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class HangarScreensTests : ScreenRig
{
    /// <summary>
    /// The default primary keys of the fleet and crew screens.
    /// </summary>
    static readonly int F2 = KeyBindings.Default(GameAction.Fleet).Primary, Dot = KeyBindings.Default(GameAction.Crew).Primary;

    public HangarScreensTests(EarthStationPilot pilot) : base(pilot)
    {
        // Each test starts with the shared pilot at the port.
        Dock();
        // Docking sends its own commands; clearing them leaves only what each test sends.
        Answered.Clear();
    }

    /// <summary>
    /// The first control drawn whose id has this prefix, or null; the rest of the id names the
    /// item.
    /// </summary>
    string? ControlStarting(string prefix) => Ui.Controls.Select(c => c.Id).FirstOrDefault(id => id.StartsWith(prefix, StringComparison.Ordinal));

    [Fact]
    public void TheHangarsKeyAsksForTheFleetAndTheFitTabDrawsTheFlownShipAndItsFit()
    {
        Assert.Contains("Hangar  ·  Earth Station", Press(F2));
        // Opening the hangar asks for the fleet with a page of -1.
        AnsweredCommand<FleetQuery>(q => q.Page == -1);

        // The fit tab draws the ship the client flies, with what each socket holds.
        Assert.True(Screens.OpenForAssistant("panel:fitting"));
        var drawn = Frame();
        var fit = Online.OwnFit;
        Assert.Contains("Your ship: " + Loc.Name(fit.Hull.Name), drawn);
        // A name too long for its label is cut short with an ellipsis.
        Assert.All(fit.Modules, m => Assert.Contains(drawn, t => t == m.Module.Name || t.EndsWith('…') && m.Module.Name.StartsWith(t[..^1], StringComparison.Ordinal)));
    }

    [Fact]
    public void AModuleChosenOnTheFitTabLeavesAsFitModuleAndIsAnswered()
    {
        Screens.OpenForAssistant("panel:fitting");
        Frame();
        var fit = Online.OwnFit;
        // A module the socket takes that the pilot may fit, other than the one in it.
        var (socket, module) = fit.Hull.Sockets.Where(k => !k.IsOutfit && !k.IsLight)
            .SelectMany(k => Modules.All.Where(m => k.Takes(m) && m.Id != fit.In(k.Name)?.Id && !m.AdaptedFrom.HasValue && m.Unique is null
                && ModuleGates.Unmet(m, Online.Skills) is null).Select(m => (k.Name, m.Id))).First();
        // The socket is chosen first; the module rows are drawn for it.
        Click("fit.socket." + socket);
        Click("fit.module." + module);
        AnsweredCommand<FitModule>(f => f.Socket == socket && f.Module == module);
    }

    [Fact]
    public void TheCrewKeyOpensTheRosterAndACandidateHiredOffThePortsBoardJoinsIt()
    {
        Assert.Contains("Hangar  ·  Earth Station", Press(Dot));
        // The roster and the port's board are drawn only once the crew view has come from the
        // server.
        Until(() => Online.Crew != null);
        Assert.Contains("Crew are never required: a ship with no crew flies normally.", Frame());
        Click("crew.tab.hiring");
        // The first candidate on the board, by the key in its control id.
        var key = ControlStarting("crew.hire.")!["crew.hire.".Length..];
        var name = Online.Crew!.Board.Single(c => c.Key == key).Name;
        Click("crew.hire." + key);
        AnsweredCommand<CrewCommand>(c => c.Kind == CrewCommandCode.Hire && c.Key == key);
        Until(() => Online.Crew!.Members.Any(m => m.Name == name));
        Click("crew.tab.roster");
        Assert.Contains(name, Frame());
        // The crew key, pressed again, closes the hangar.
        Assert.DoesNotContain("Hangar  ·  Earth Station", Press(Dot));
    }

    [Fact]
    public void TheWorkshopRowIsOfferedAtThePortAndABuildOrderLeavesAsItsCostingQuestion()
    {
        Press(KeyBindings.Esc);
        Assert.Contains("Workshop  ·  Earth Station", Click("gamemenu.crafting"));
        // The recipes come from the server; the build controls appear once they have.
        Until(() => ControlStarting("craft.build.") != null);
        var recipe = ControlStarting("craft.build.")!["craft.build.".Length..];
        Click("craft.build." + recipe);
        // One run is what a single build click asks to cost.
        AnsweredCommand<BuildPreviewQuery>(q => q.Job == recipe && q.Runs == 1);
    }

    [Fact]
    public void AJobTakenOffThePortsBoardLeavesAsAcceptJobAndIsAnswered()
    {
        Assert.Null(Screens.OpenPanel("jobs"));
        Until(() => ControlStarting("job.take.") != null);
        var job = ControlStarting("job.take.")!["job.take.".Length..];
        Click("job.take." + job);
        AnsweredCommand<AcceptJob>(a => a.JobId == job);
    }

    [Fact]
    public void InFlightTheWorkshopDoesNotOpen()
    {
        // A new client in flight becomes the screens' client; the shared pilot stays docked.
        Connect("Flying Pilot");
        Assert.Equal("crafting: needs a dock that has it", Screens.OpenPanel("crafting"));
        // A refused panel sends no query.
        Assert.DoesNotContain(Answered, c => c is CraftingQuery);
    }
}
