using System.Text.RegularExpressions;
using So.Sim.Encounters;

namespace So.Sim;

/// <summary>
/// The words a scenario's text takes from the place it happens in: the local people's
/// history (their old foe, their old war, a people or tongue now dead), the local good and
/// the system's holder. The world answers each word; a scenario whose text uses a word the
/// place cannot answer does not happen there.
/// </summary>
public static class LocalWords
{
    // The local words, as text variables.
    private static readonly string[] Words =
        { "local_good", "old_foe", "old_war", "dead_people", "dead_tongue", "holder" };

    /// <summary>
    /// This matches only lowercase letters, underscores and dots between braces. "{old_war}" yields
    /// old_war, while "{Old_War}" and "{old war}" are not matched.
    /// </summary>
    private static readonly Regex Variable = new("\\{([a-z_.]+)\\}", RegexOptions.Compiled);

    /// <summary>Whether a text variable is a local word.</summary>
    public static bool Is(string key) => Array.IndexOf(Words, key) >= 0;

    /// <summary>A local word's value as prose: the local good through the catalogue's own
    /// name for it (the item id without one), the old war as translated prose, and the
    /// names of peoples, tongues and holders as they are.</summary>
    public static string Render(string key, string value, Func<string, string> translate,
        Func<string, string>? goodName) => key switch
        {
            "local_good" => goodName?.Invoke(value) ?? value,
            "old_war" => translate(value),
            _ => value,
        };

    /// <summary>The variables that occur in a scenario's text: its hook, its object's name,
    /// its steps and every outcome's text.</summary>
    public static HashSet<string> VariablesIn(Scenario s)
    {
        // The hook's speaker is scanned too, so a variable in a speaker name counts as used.
        var texts = new List<string> { s.Hook.Text, s.Hook.Speaker };
        if (s.Object is { } obj) texts.Add(obj.Name);
        foreach (var step in s.Steps)
        {
            texts.Add(step.Text);
            foreach (var c in step.Choices)
                texts.AddRange(c.AllOutcomes.Select(o => o.Text));
        }
        if (s.Leave is { } leave) texts.Add(leave.Text);
        // Ordinal set: each variable appears once however often it occurs. Null texts scan as
        // empty.
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var text in texts)
            foreach (Match m in Variable.Matches(text ?? ""))
                found.Add(m.Groups[1].Value);
        return found;
    }

    /// <summary>The local words a scenario's text uses, in the order of the list above.</summary>
    public static string[] Used(Scenario s) => Words.Where(s.VariablesUsed.Contains).ToArray();
}
