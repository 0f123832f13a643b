/*
 * Turns codex cards and dead marks into display strings. Title and State choose wording from the
 * card's kind and key alone. Text parses the card's "key=value" variables with EncounterTexts.Vars
 * and names the card's system through a function the caller supplies. Cards that are not leads,
 * incidents or heard rumours fall through to the "hunt.notes" outcome in the encounter catalogue.
 */
using So.Contracts;
using So.Sim.Secrets;
using SC = So.Contracts.CodexCardCode;

namespace So.ClientCore;

/// <summary>The knowledge record's cards and the marks of the dead, in
/// words. A card's title, state and text come from its kind and key;
/// heard rumours and hunt notes are rebuilt from the card's variables.</summary>
public static class CodexTexts
{
    public static string Mark(DeadMarkInfo m)
        => DeadMarks.Text(new DeadPhrase(m.Template1, m.Word1, m.Conj, m.Template2, m.Word2), ClientText.Name);

    /// <summary>
    /// Arm order matters: a Rumour wins only with key "heard", and any other card, Hunt and Fact
    /// included, tries its key as a hunt id before the generic rumour title.
    /// </summary>
    public static string Title(CodexCardInfo c) => c.Kind switch
    {
        SC.Lead => c.Key switch
        {
            "unsearched" => ClientText.T("Never searched"),
            "unscanned" => ClientText.T("Never scanned"),
            "unread" => ClientText.T("Heard, not understood"),
            _ => ClientText.T("A lead"),
        },
        SC.Incident => EncounterTexts.Title(c.Key),
        SC.Rumour when c.Key == "heard" => ClientText.T("Heard at the docks"),
        _ when EncounterTexts.Catalog.Hunt(c.Key) is { } h => ClientText.Name(h.Title),
        _ => ClientText.T("A rumour"),
    };

    public static string State(CodexCardInfo c) => c.Kind switch
    {
        SC.Rumour when c.Key == "heard" => ClientText.T("heard"),
        SC.Rumour => ClientText.T("rumour"),
        SC.Hunt => c.Legs > 1 ? ClientText.F("cache {0} of {1}", c.Leg, c.Legs) : ClientText.T("open"),
        SC.Fact => ClientText.T("seen through"),
        SC.Incident => ClientText.T("unsolved"),
        _ => ClientText.T("lead"),
    };

    public static string Text(CodexCardInfo c, Func<uint, string> systemName)
    {
        // Absent variables default to "", so a lead missing its "kind" still gets the catch-all
        // site wording.
        var v = EncounterTexts.Vars(c.Vars);
        return c.Kind switch
        {
            SC.Lead => c.Key switch
            {
                "unsearched" => ClientText.F("{0} at {1}: found, never searched.",
                    EncounterTexts.SiteKindName(v.GetValueOrDefault("kind", "")), systemName(c.System)),
                "unscanned" => ClientText.F("{0} at {1}: on your chart, never scanned.",
                    ClientText.Name(v.GetValueOrDefault("phenomenon", "")), systemName(c.System)),
                "unread" => ClientText.F("The language you call {0}: heard, never read.",
                    v.GetValueOrDefault("handle", "")),
                _ => "",
            },
            SC.Incident => ClientText.T("A mystery you met and have not solved. Its answer is out there."),
            SC.Rumour when c.Key == "heard" => Rumour.Line(v.GetValueOrDefault("rumour", ""), ClientText.Name) ?? "",
            _ => EncounterTexts.Outcome("hunt.notes", Hunts.Note(c.Words), c.Vars, []),
        };
    }
}
