namespace So.Sim.Encounters;

public static partial class EncounterGenerator
{
    /// <summary>
    /// One who, one problem and one twist made into a scenario, or null where they do not
    /// fit: the twist names the problems it serves, and who and problem must share a region
    /// when both name some. The problem gives the hook, the step's text and its choices; the who
    /// gives the cast, the speaker and the object (in the problem's state); the twist gives
    /// its conditions, an extra choice, and the outcomes of the choices of each role it
    /// names. Only mild parts make a mild scene; a twist's language effects are stripped
    /// when the who speaks for no people.
    /// </summary>
    public static Scenario? Compose(WhoPart who, ProblemPart problem, TwistPart twist)
    {
        if (twist.Problems.Length > 0 && !twist.Problems.Contains(problem.Id, StringComparer.Ordinal)) { return null; }
        string[] regions = who.Regions.Length == 0 ? problem.Regions
            : problem.Regions.Length == 0 ? who.Regions
            : who.Regions.Intersect(problem.Regions, StringComparer.Ordinal).ToArray();
        if (who.Regions.Length > 0 && problem.Regions.Length > 0 && regions.Length == 0) { return null; }
        if (problem.Object && who.Object is null) { return null; }

        ChoiceDef[] choices = Clone(problem.Choices);
        foreach (ChoiceDef c in choices)
        {
            if (twist.Rows.FirstOrDefault(r => r.Role == c.Role) is { } row)
            {
                OutcomeDef[] outcomes = Clone(row.Outcomes);
                if (c.Check is null) { c.Outcomes = outcomes; } else { c.Fail = outcomes; }
            }
        }
        if (twist.Choice is { } extra) { choices = [.. choices, Clone(extra)]; }
        if (who.PeoplePhrase.Length == 0)
        {
            foreach (OutcomeDef o in choices.SelectMany(c => c.AllOutcomes)) { Strip(o); }
        }

        HookDef hook = Clone(problem.Hook);
        if (hook.Speaker.Length == 0) { hook.Speaker = who.Speaker; }
        return new Scenario
        {
            Id = $"{Prefix}{who.Id}.{problem.Id}.{twist.Id}",
            Title = problem.Title,
            Tone = problem.Tone,
            Minutes = problem.Minutes,
            PayoutK = problem.PayoutK,
            Port = problem.Port,
            Triggers = problem.Triggers,
            Regions = regions,
            Cast = who.Casts.FirstOrDefault() ?? "any",
            Casts = who.Casts,
            Mild = who.Mild && problem.Mild && twist.Mild,
            Tags = ["generated", who.Id, problem.Id, twist.Id, .. who.Tags],
            Conditions = Clone(twist.Conditions),
            Object = problem.Object ? WithState(Clone(who.Object!), problem.ObjectState) : null,
            Hook = hook,
            Steps = [new StepDef { Id = "start", Text = problem.Step, Choices = choices }],
            Who = who,
            GeneratedWeight = Math.Max(0, twist.Weight),
        };
    }
}
