using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Logistics;

namespace So.ClientCore;

// The deskman's words about a corporate standing order, as they read on the slate. A pure
// render of the catalog: the mission chosen at the desk prints as a sentence a pilot reads
// without prior knowledge, and names run through the client's text layer (ClientText).
public static class MissionTexts
{
    // Mission bits on a taken job's Stage (protocol: Stage bit 10).
    public const int FetchPicked = 1 << 10;   // the cargo is aboard

    // The beam-spotting duty's key.
    public const string BeamSpotting = "salvage.beam_spotting";

    // The mission of a logistics order, resolved from the offer's item code.
    public static MissionTemplate Template(JobInfo j) =>
        j.Kind == JobKindCode.Mission ? MissionCatalog.Of(j.Item) : null;

    // The offer's name on the slate, or the generic word on an old server's feed.
    public static string Name(JobInfo j) =>
        j.Kind == JobKindCode.Mission
        && MissionCatalog.KindOfItem(j.Item) is { } kind
            ? ClientText.Name(kind.Name)
            : ClientText.T("Mission");

    // The desk and the line the order came from; "" when unknown.
    public static string Desk(JobInfo j) =>
        Template(j) is var t && t != null ? ClientText.Name(t.Desk) : "";
    /// <summary>
    /// Like Desk, this is "" for anything without a template.
    /// </summary>
    public static string Line(JobInfo j) =>
        Template(j) is var t && t != null ? ClientText.Name(t.Line) : "";

    // The mission's own marker priority, when it names one; null otherwise.
    public static string Marker(JobInfo j) => MissionCatalog.KindOfItem(j.Item)?.Marker;

    // The job kind's standings category: which faction's desk it is filed under (KindDefs).
    public static MissionCategory Category(JobInfo j) =>
        MissionCatalog.KindOfItem(j.Item)?.Primary switch
        {
            "commerce" or "manufacturing" or "mining" => MissionCategory.Cargo,
            "weapons" or "leadership" => MissionCategory.Combat,
            _ => MissionCategory.Exploration,
        };

    // A crafting recipe's display name, the deck's pick.
    private static string RecipeName(string pick) =>
        CraftingCatalog.Default.Recipe(pick) is { } r ? ClientText.Name(r.Name) : GameClient.ItemName(pick);

    // What the deskman sends you to do, one clause: the cargo won, the named place, and the
    // shape of the count.
    public static string What(JobInfo j)
    {
        // A null Template covers both non-mission kinds and mission items unknown to the catalog.
        if (Template(j) is not { } t)
        {
            return j.TargetName;                       // an old feed's contract, read as kept
        }
        // The pick is the variant part of the item code: a recipe for craft, a material for
        // deposit, and a hull name for hijack, which is printed as it stands.
        var pick = MissionCatalog.PickOf(j.Item);
        // Sealed orders name their own destination when the job is taken, not at the desk.
        if (t.Sealed && j.TargetSystem == 0 && j.TargetBody == 0)
        {
            // This applies only while both TargetSystem and TargetBody are 0. Once either is set,
            // the sealed order falls through and reads like any other.
            return ClientText.T("sealed orders: the destination is given when you take the run");
        }
        // A fetch run is worded by its cargo, ahead of the count verb. The cargo's own item is
        // named, not the pick.
        if (t.Fetches && t.Cargo is { } cargo)
        {
            return ClientText.F("collect {0} at {1} and bring it back here",
                GameClient.ItemName(cargo.Item), j.TargetName);
        }
        // One clause per duty.
        return t.CountVerb switch
        {
            "craft" => ClientText.F("craft {0:0} x {1}, here",
                j.Quantity, RecipeName(pick)),
            "hail" => ClientText.F("answer {0:0} captains' hails, then carry the archive text to {1}",
                j.Quantity, j.TargetName),
            "build" => ClientText.F("carry the depot kit to {0} and build it", j.TargetName),
            // Named materials into the gate site named on the slate.
            "deposit" => ClientText.F("{0:0} units of {1} into the gate site at {2}",
                j.Quantity, GameClient.ItemName(pick), j.TargetName),
            "liberate" => ClientText.F("free the people of {0}", j.TargetName),
            "front" => ClientText.F("{0:0} minutes on the front at {1}", j.Quantity, j.TargetName),
            "strike" => ClientText.F("destroy {0:0} hulls of the other side at {1}", j.Quantity, j.TargetName),
            // The newcomer's trial run: escort duty.
            "accompany" => ClientText.F("fly beside a newcomer through {0:0} lessons or first jobs", j.Quantity),
            // Beam work one slate entry at a time, naming the nearest field when the desk knows one.
            "found" => j.TargetBody == 0 && j.TargetName.Length > 0
                ? ClientText.F("find {0:0} buried wreck fields with your beam; the nearest lies in {1}",
                    j.Quantity, j.TargetName)
                : ClientText.F("find {0:0} buried wreck fields with your beam, wherever the dark has them",
                    j.Quantity),
            "hijack" => ClientText.F("take the {0} in {1} and fly her home", pick, j.TargetName),
            "lawman" => ClientText.F("burn {0:0} law hulls in {1}", j.Quantity, j.TargetName),
            // The Stranger: one system, one act.
            "visitor" => ClientText.F("reach the Stranger in {0}: read it deep or cut its core", j.TargetName),
            _ => j.TargetName,                         // an unknown duty keeps its place alone
        };
    }

    // The objective line an uncompleted job keeps pinned on the Ship screen until it is done.
    // For a run that is a sentence about BOTH ends: the thing wanted and the place to bring it.
    public static string Objective(JobInfo j)
    {
        // A non-mission job, or a mission item the catalog has no template for, gets the generic
        // line.
        if (Template(j) is not { } t)
        {
            return ClientText.F("Mission for {0}", j.TargetName);
        }
        // The freight was lost with the ship: collect it again.
        if ((j.Stage & (1 << 1)) != 0 && t.Cargo is not null)
        {
            // Stage bit 1 is tested before everything else, so lost freight outranks the lesson
            // wordings and FetchPicked alike. It needs only a Cargo, not Fetches.
            return ClientText.T("Collect the freight again where you took the job (it was lost with the ship)");
        }
        // The entry lessons, one wording per origin.
        if (t.Lesson is { Origin: "ai" })
        {
            // A lesson counts as done once Progress reaches Quantity, so a Quantity of 0 reads
            // done at once. The last arm covers the hail lesson and any other verb.
            return t.CountVerb switch
            {
                "train" when j.Progress >= j.Quantity =>
                    ClientText.T("Skill entered: report at Clockface 1"),
                "train" => ClientText.T("Open the skills book and enter one line for training"),
                "lit" when j.Progress >= j.Quantity =>
                    ClientText.T("The hull is found: report at Clockface 1"),
                "lit" => ClientText.T("Light your lamp and find the unaccounted hull in the dark off the ring"),
                "fitted" when j.Progress >= j.Quantity =>
                    ClientText.T("Improvement fitted: report at Clockface 1"),
                "fitted" => ClientText.T("Dock, open Ship, and fit an improvement from storage"),
                _ when j.Progress >= j.Quantity =>
                    ClientText.T("Hails answered: report at Clockface 1"),
                _ => ClientText.F("Answer the hails of {0:0} different captains (fly in their space, undocked; press Answer when one calls): {1:0}/{0:0}",
                    j.Quantity, j.Progress),
            };
        }
        if (t.Lesson is { Origin: "organic" })
        {
            return t.CountVerb switch
            {
                "train" when j.Progress >= j.Quantity =>
                    ClientText.T("Skill taken: return to Wetdock"),
                "train" => ClientText.T("Open the skills book and pick one line to grow"),
                "lit" when j.Progress >= j.Quantity =>
                    ClientText.T("The dead hull is found: return to Wetdock"),
                "lit" => ClientText.T("Wake the lantern and find the dead hull in the dark water off the dock"),
                "fitted" when j.Progress >= j.Quantity =>
                    ClientText.T("Graft taken: return to Wetdock"),
                "fitted" => ClientText.T("Dock, open Ship, and graft a module from your storage"),
                _ when j.Progress >= j.Quantity =>
                    ClientText.T("Hails answered: return to Wetdock"),
                _ => ClientText.F("Answer the hails of {0:0} different captains (fly in their space, undocked; press Answer when one calls), and be fed first: {1:0}/{0:0}",
                    j.Quantity, j.Progress),
            };
        }
        // Named origins are tested first. A lesson with any other Origin, or none, gets the Earth
        // wording.
        if (t.Lesson is not null)
        {
            return t.CountVerb switch
            {
                "train" when j.Progress >= j.Quantity =>
                    ClientText.T("Skill chosen: hand in at Earth"),
                "train" => ClientText.T("Open the skills book and choose a skill to train"),
                "lit" when j.Progress >= j.Quantity =>
                    ClientText.T("The wreck is found: hand in at Earth"),
                "lit" => ClientText.T("Switch on your light and find the cold freighter in the dark off the port"),
                "fitted" when j.Progress >= j.Quantity =>
                    ClientText.T("Module fitted: hand in at Earth"),
                "fitted" => ClientText.T("Dock, open Ship and fit a module from your storage"),
                _ when j.Progress >= j.Quantity =>
                    ClientText.T("Hails answered: hand in at Earth"),
                _ => ClientText.F("Answer the hails of {0:0} different captains (fly in their space, undocked; press Answer when one calls): {1:0}/{0:0}",
                    j.Quantity, j.Progress),
            };
        }
        // FetchPicked flips the line from the pickup to the return. Tonnes print to one place at
        // most, so 2.5 reads "2.5" and 3 reads "3".
        if (t.Fetches && t.Cargo is { } cargo)
        {
            return (j.Stage & FetchPicked) != 0
                ? ClientText.F("{0} aboard: bring it back where you took the job",
                    GameClient.ItemName(cargo.Item))
                : ClientText.F("Collect {0} ({1:0.#} t) at {2}: dock there to take it aboard",
                    GameClient.ItemName(cargo.Item), cargo.Tonnes, j.TargetName);
        }
        var pick = MissionCatalog.PickOf(j.Item);
        // Arms are tried in order, so each verb's completed guard must stay above its plain arm or
        // the finished line never shows. Build and liberate finish at Progress 1, whatever
        // Quantity is. Reading is the build's seconds out of 60. An unknown verb falls back to the
        // offer's name and place.
        return t.CountVerb switch
        {
            _ when j.Progress >= j.Quantity && t.CountVerb is "craft" =>
                ClientText.T("Modules built (in your storage here or your hold): hand in where you took the job"),
            "craft" => ClientText.F("Craft {0:0} x {1} at a workshop: {2:0}/{0:0} collected",
                j.Quantity, RecipeName(pick), j.Progress),
            _ when j.Progress >= j.Quantity && t.CountVerb is "hail" =>
                ClientText.F("Hails answered: carry the archive text to {0} and hand in", j.TargetName),
            "hail" => ClientText.F("Answer the hails of {0:0} different captains (fly in their space, undocked; press Answer when one calls): {1:0}/{0:0}, then carry the archive text to {2}",
                j.Quantity, j.Progress, j.TargetName),
            _ when j.Progress >= 1d && t.CountVerb is "build" =>
                ClientText.T("The depot stands: hand in where you took the job"),
            "build" => j.Reading > 0d
                ? ClientText.F("Building the depot at {0}: hold still, {1:0} of 60 s", j.TargetName, j.Reading)
                : ClientText.F("Carry the depot kit to {0} and hold still there for a minute to build it", j.TargetName),
            _ when j.Progress >= j.Quantity && t.CountVerb is "deposit" =>
                ClientText.T("Delivered to the gate site: hand in where you took the job"),
            "deposit" => ClientText.F("Put {0:0} units of {1} into the gate site at {2}: {3:0}/{0:0} (you may deposit there on this contract)",
                j.Quantity, GameClient.ItemName(pick), j.TargetName, j.Progress),
            _ when j.Progress >= 1d && t.CountVerb is "liberate" =>
                ClientText.T("The people are free: hand in where you took the job"),
            "liberate" => ClientText.F("Free the people of {0}: declare Free population there, break the defenders and hold the world through the conquest window", j.TargetName),
            _ when j.Progress >= j.Quantity && t.CountVerb is "front" =>
                ClientText.T("The front is held: hand in where you took the job"),
            "front" => ClientText.F("Hold station on the front at {0}: {1:0}/{2:0} minutes",
                j.TargetName, j.Progress, j.Quantity),
            _ when j.Progress >= j.Quantity && t.CountVerb is "strike" =>
                ClientText.T("The strike is done: hand in where you took the job"),
            "strike" => ClientText.F("Destroy {0:0} hulls of the other side at {1}: {2:0}/{0:0}",
                j.Quantity, j.TargetName, j.Progress),
            _ when j.Progress >= j.Quantity && t.CountVerb is "accompany" =>
                ClientText.T("The newcomer is through: hand in where you took the job"),
            "accompany" => ClientText.F("Fly beside a newcomer in your party through {0:0} lessons or first jobs, in the same system: {1:0}/{0:0}",
                j.Quantity, j.Progress),
            // Beam work counts; the nearest field is named when the desk knows one.
            _ when j.Progress >= j.Quantity && t.CountVerb is "found" =>
                ClientText.T("The dead are found: hand in where you took the job"),
            "found" when j.TargetBody == 0 && j.TargetName.Length > 0 =>
                ClientText.F("Find {0:0} buried wreck fields with your beam on (Beam Spotting): {1:0}/{0:0}. The nearest the desk knows lies in {2}",
                    j.Quantity, j.Progress, j.TargetName),
            "found" =>
                ClientText.F("Find {0:0} buried wreck fields with your beam on (Beam Spotting): {1:0}/{0:0}",
                    j.Quantity, j.Progress),
            _ when j.Progress >= j.Quantity && t.CountVerb is "hijack" =>
                ClientText.T("The prize is home: hand in where you took the job"),
            "hijack" => ClientText.F("Cut the {0}'s drive in {1}, board her and fly her home to the system you took the job in",
                pick, j.TargetName),
            _ when j.Progress >= j.Quantity && t.CountVerb is "lawman" =>
                ClientText.T("The names are crossed off: hand in where you took the job"),
            "lawman" => ClientText.F("Destroy law patrol hulls in {0}: {1:0}/{2:0}", j.TargetName, j.Progress, j.Quantity),
            _ when j.Progress >= j.Quantity && t.CountVerb is "visitor" =>
                ClientText.T("The reading is taken: hand in where you took the job"),
            "visitor" => ClientText.F("Reach the Stranger falling through {0} before it leaves: read it deep or cut its core",
                j.TargetName),
            _ => ClientText.F("{0} for {1}", Name(j), j.TargetName),
        };
    }

    // Whether the slate has a place to point at: a run whose target is "none" has none, unless
    // it is a wreck-finding duty whose nearest system is known.
    public static bool HasPlace(JobInfo j) =>
        Template(j) is { } t && t.Target != "none"
        || Template(j) is { CountVerb: "found" } && j.TargetBody == 0 && j.TargetSystem != 0;
}
