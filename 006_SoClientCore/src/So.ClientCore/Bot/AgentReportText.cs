using So.Sim;
using System.Linq;
using System.Text;

namespace So.ClientCore.Bot;

/// <summary>
/// The agent's report rendered as the text the report endpoint receives.
///
/// <para>The text is cut at 3900 characters.</para>
/// </summary>
public static class AgentReportText
{
    /// <summary>The agent's free verdict vocabulary → the report endpoint's category; anything that is not an obvious bug is gameplay feedback.</summary>
    public static string Category(string agentCategory) => agentCategory switch
    {
        "broken" => "bug",
        _ => "gameplay" // "unfair", "missing", "confusing" — and whatever else the agent says
    };

    /// <summary>The finding the report carries: the agent's text in the title and details, filed under the AI agent detector.</summary>
    public static QaFinding Finding(AgentAction a, string window, QaSituation situation) =>
        new(QaDetector.AiAgent, window, situation with { Task = "agent" }, a.Category + ": " + a.Title, a.Details);

    /// <summary>
    /// Fixed layout: a headline, optional persona, window ("-" when empty), situation, optional
    /// details, then the signature. The result is capped at 3900 characters, not bytes.
    /// </summary>
    public static string Describe(AgentAction a, QaFinding f, string persona)
    {
        var sit = f.Situation;
        var sb = new StringBuilder();
        // Underscores in the category print as spaces, so "x_y" reads "x y".
        sb.Append("[Agent tester] ").Append(a.Category.Replace('_', ' ')).Append(": ").Append(a.Title).Append('\n');
        if (persona.Length > 0) sb.Append("Persona: ").Append(persona).Append('\n');
        sb.Append("Window: ").Append(f.Window.Length > 0 ? f.Window : "-").Append('\n');
        sb.Append("Situation: ").Append(sit.Docked ? "docked" : "in flight");
        // Port and system are each added only when non-empty, e.g. "docked at P, system S".
        if (sit.Port.Length > 0) sb.Append(" at ").Append(sit.Port);
        if (sit.System.Length > 0) sb.Append(", system ").Append(sit.System);
        sb.Append('\n');
        if (a.Details.Length > 0) sb.Append("Details: ").Append(a.Details).Append('\n');
        sb.Append("Signature: ").Append(QaText.ShortId(f.Signature))
          .Append(" (filed by an AI agent playing through the agent bridge, ADR 0133)");
        var text = sb.ToString();
        return text.Length <= 3900 ? text : text[..3900];
    }
}
