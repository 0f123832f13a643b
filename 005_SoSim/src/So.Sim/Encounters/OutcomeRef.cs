namespace So.Sim.Encounters;

/// <summary>
/// How a saved adventure names a beat for later editions.
/// Riders, their arrivals and later effects are saved by a composite like
/// <c>"outcome#r0"</c>, <c>"rider&gt;0"</c> or <c>"outcome#0"</c>. The composite is split at the
/// <i>last</i> separator so a rider of a rider still resolves uniquely.
/// Step outcomes are saved as <c>"step/choice/list/index"</c>.
/// </summary>
public static class OutcomeRef
{
    /// <summary>Current-shape save form: list is "s" or "f" for a choice's success and fail
    /// lists, anything else for its plain outcomes.</summary>
    public static string Of(string step, string choice, char list, int index) =>
        $"{step}/{choice}/{list}/{index}";

    public static string Leave(string step) => step + "/leave";

    /// <summary>The n-th rider effect of an outcome, as the save stores it.</summary>
    public static string Rider(string outcome, int n) => $"{outcome}#r{n}";

    /// <summary>A rider's arrival-choice, as the save stores it: the rider that opened the
    /// arrival, then its position among the arrivals.</summary>
    public static string Arrival(string rider, int i) => $"{rider}>{i}";

    /// <summary>"outcome#r2" refers to the 3rd rider effect of that outcome.</summary>
    public static EffectDef? FindRider(Scenario s, string reference)
    {
        var hash = reference.LastIndexOf("#r", StringComparison.Ordinal);
        if (hash < 0 || !int.TryParse(reference[(hash + 2)..], out var ri))
            return null;
        var outcome = Find(s, reference[..hash]);
        if (outcome is null)
            return null;
        // The index counts rider effects only. With effects [later, rider, rider], "#r1" picks the
        // third effect.
        var riders = outcome.Effects.Where(e => e.Kind == "rider").ToArray();
        return ri >= 0 && ri < riders.Length ? riders[ri] : null;
    }

    public static OutcomeDef? Find(Scenario s, string reference)
    {
        // Only the last '>' is split on, so the part before it may itself be a nested rider
        // reference. Each recursion works on a shorter string, so it ends.
        var cut = reference.LastIndexOf('>');
        // A '>' at position 0 is not an arrival; such a reference falls through to the slash form.
        if (cut > 0)
        {
            var toggle = FindRider(s, reference[..cut]);
            if (toggle is null || !int.TryParse(reference[(cut + 1)..], out var ai)
                || ai < 0 || ai >= toggle.Arrive.Length)
                return null;
            return toggle.Arrive[ai];
        }

        var parts = reference.Split('/');
        if (parts.Length == 2 && parts[1] == "leave")
            return s.Leave;
        if (parts.Length != 4)
            return null;

        var choice = s.Step(parts[0])?.Choices.FirstOrDefault(c => c.Id == parts[1]);
        if (choice is null || !int.TryParse(parts[3], out var idx))
            return null;

        // Any letter other than "s" or "f" reads the plain outcomes.
        var list = parts[2] switch { "s" => choice.Success, "f" => choice.Fail, _ => choice.Outcomes };
        return idx >= 0 && idx < list.Length ? list[idx] : null;
    }

    /// <summary>"outcome#2" refers to the 3rd later effect of that outcome.</summary>
    public static EffectDef? FindLater(Scenario s, string reference)
    {
        // A rider reference like "x#r2" leaves "r2", which fails to parse, so it is never read as
        // a later effect.
        var hash = reference.LastIndexOf('#');
        if (hash < 0 || !int.TryParse(reference[(hash + 1)..], out var li))
            return null;
        var outcome = Find(s, reference[..hash]);
        if (outcome is null)
            return null;
        var laters = outcome.Effects.Where(e => e.Kind == "later").ToArray();
        return li >= 0 && li < laters.Length ? laters[li] : null;
    }
}
