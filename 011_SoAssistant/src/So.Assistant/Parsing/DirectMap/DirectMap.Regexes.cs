using System.Text.RegularExpressions;

namespace So.Assistant.Parsing.DirectMap;

/// <summary>
/// Source-generated regex surface for <see cref="DirectMapMatcher"/>. Phrase patterns
/// for route queries, stuck-ship questions and attack intents live here.
/// </summary>
public partial class DirectMapMatcher
{
    // ==================================================================
    // Phrase patterns
    // ==================================================================

    /// <summary>Route query ("how do i get to X", "route to X", "plot a course to X"); captures the target in <c>sys</c>.</summary>
    internal const string RouteQueryPattern = @"^(?:how (?:do|can) i (?:get|go|fly|travel) to|whats the (?:route|way) to|route to|plot a (?:route|course) to)\s+(?<sys>.+)$";

    /// <summary>"Why" / "what" question about a ship that is waiting, stopped, stuck, idle or not mining.</summary>
    internal const string StuckQueryPattern = @"\b(?:why|what)\b.*\b(?:wait|waiting|waits|stopped|stop|stuck|idle|doing|not working|not mining|sitting)\b";

    /// <summary>Attack verbs ("shoot", "fire at", "open fire", "ram", ...).</summary>
    internal const string AttackIntentPattern = @"\b(?:shoot|fire at|fire on|open fire|kill|aim at|blow up|ram)\b";

    // ==================================================================
    // Source-generated regex instances
    // ==================================================================

    [GeneratedRegex(RouteQueryPattern, RegexOptions.None)]
    private static partial Regex RouteQueryRegex();

    /// <summary>
    /// RegexOptions.None keeps matching case-sensitive, and these patterns are all lowercase, so
    /// "Why is it stuck" fails unless the input is lowercased first. The pattern is unanchored and
    /// "." stops at a newline, so the verb must follow "why"/"what" on the same line.
    /// </summary>
    [GeneratedRegex(StuckQueryPattern, RegexOptions.None)]
    private static partial Regex StuckQueryRegex();

    /// <summary>
    /// The \b on both sides keeps "ram" from matching inside "program" and "kill" from matching
    /// inside "skill".
    /// </summary>
    [GeneratedRegex(AttackIntentPattern, RegexOptions.None)]
    private static partial Regex AttackIntentRegex();
}
