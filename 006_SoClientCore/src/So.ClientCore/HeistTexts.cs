using static So.ClientCore.ClientText;
using So.Contracts;
using So.Sim.Encounters;
using So.Sim.Heists;

namespace So.ClientCore;

/// <summary>
/// The player's words for heists: the Planning Board, its notes, and how a run froze. The registry's
/// lines of the heist board bring the prose, its voice, and the words of the encounter they share.
/// </summary>
public static class HeistTexts
{
    /// <summary>
    /// As a property it reads EncounterCatalog.Default on every call, so the texts follow whatever
    /// catalog is current.
    /// </summary>
    private static EncounterCatalog Catalog => EncounterCatalog.Default;

    /// <summary>The job's title, by its board key.</summary>
    public static string Title(string heist) =>
        Catalog.Heist(heist) is { } h ? Name(h.Title) : T("A job");

    /// <summary>The job: filled in.</summary>
    public static string Blurb(string heist, string[] vars) =>
        Words(PlanningBoard.BlurbWord(heist), vars);

    /// <summary>A note's line as it stands to this crew.</summary>
    public static string Line(string heist, string key, string[] vars) => key switch
    {
        "scope" => T("Read the routine: watch the target at its stop, close, until you know it."),
        _ when key.StartsWith("prep:", StringComparison.Ordinal) => Words(PlanningBoard.TaskWord(heist, key[5..]), vars),
        _ when key.StartsWith("role:", StringComparison.Ordinal) => Words(PlanningBoard.ActWord(heist, key[5..]), vars),
        _ => ""
    };

    /// <summary>A note's label: what one click on it means, by its word.</summary>
    public static string Label(string heist, string key)
    {
        // key[5..] drops the five-character "prep:" or "role:" prefix, so "role:x" looks up "x".
        var word = key switch
        {
            "scope" => "",
            _ when key.StartsWith("prep:", StringComparison.Ordinal) => PlanningBoard.TaskWord(heist, key[5..]),
            _ when key.StartsWith("role:", StringComparison.Ordinal) => PlanningBoard.ActWord(heist, key[5..]),
            _ => ""
        };
        // "scope", an unknown key, or a prefix whose word comes back empty all fall to the same
        // scope label.
        if (word.Length == 0) return T("Scope the target");
        // The label comes from the choice whose Id equals the word in the "notes" step of
        // "heist.notes". A missing encounter, step or choice anywhere in the chain gives null.
        var choice = Catalog.Find("heist.notes")?.Step("notes")?.Choices.FirstOrDefault(c => c.Id == word);
        // With no matching choice, the raw word is shown instead of nothing.
        return choice is null ? word : Name(choice.Label);
    }

    /// <summary>How the crew's job froze into its record.</summary>
    public static string Ending(string heist, HeistPhaseCode phase, string[] vars) => phase switch
    {
        HeistPhaseCode.Done => Words(PlanningBoard.EndWord(heist, HeistPhase.Done), vars),
        HeistPhaseCode.Blown => Words(PlanningBoard.EndWord(heist, HeistPhase.Blown), vars),
        HeistPhaseCode.Walked => Words(PlanningBoard.EndWord(heist, HeistPhase.Walked), vars),
        HeistPhaseCode.Failed => Words(PlanningBoard.EndWord(heist, HeistPhase.Failed), vars),
        _ => ""
    };

    /// <summary>A crew's phase in the player's words.</summary>
    public static string Phase(HeistPhaseCode phase) => phase switch
    {
        HeistPhaseCode.Scope => T("Scope"),
        HeistPhaseCode.Prep => T("Preparation"),
        HeistPhaseCode.Finale => T("Finale"),
        HeistPhaseCode.Getaway => T("Getaway"),
        HeistPhaseCode.Done => T("Done"),
        HeistPhaseCode.Blown => T("Blown"),
        HeistPhaseCode.Walked => T("Walked away"),
        HeistPhaseCode.Failed => T("Failed"),
        _ => T("The Planning Board"),
    };

    /// <summary>A job role by its key: who does what.</summary>
    public static string Role(string role) => role switch
    {
        "pilot" => T("Pilot"),
        "breacher" => T("Breacher"),
        "decoy" => T("Decoy"),
        "fence" => T("Fence"),
        "runner" => T("Runner"),
        "lookout" => T("Lookout"),
        _ => role,
    };

    /// <summary>A refusal by its key.</summary>
    public static string Refusal(string why) => why switch
    {
        "docked" => T("The Planning Board is in a port's back room: dock first."),
        "offer" => T("That job is not on this board."),
        "leader" => T("Only the crew's leader can do that."),
        "run" => T("Your crew already has a job open, or has none."),
        "crew" => T("The crew is the wrong size for this job."),
        "roles" => T("Every role needs a pilot first."),
        "scope" => T("Read the target's routine first."),
        "role" => T("That role is taken, or you hold enough."),
        _ => T("Not now."),
    };

    /// <summary>
    /// All heist prose is an outcome of the "heist.notes" encounter, found by the note key the
    /// Planning Board builds from the word and filled with vars.
    /// </summary>
    private static string Words(string word, string[] vars) =>
        EncounterTexts.Outcome("heist.notes", PlanningBoard.Note(word), vars, []);
}
