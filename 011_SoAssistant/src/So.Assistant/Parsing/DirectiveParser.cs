/*
 * Turns a typed fleet command into a ship reference, a canonical job name and an optional target,
 * returning null when the text does not fit the pattern.
 */
using System.Text.RegularExpressions;

namespace So.Assistant.Parsing;

internal sealed partial class DirectiveParser
{
    public (string ShipRef, string Job, string? TargetRef)? TryParse(string text)
    {
        var match = FleetOrderRegex().Match(text.Trim());
        if (!match.Success)
            return null;

        // Synonyms collapse to one job name, so "stay", "hold" and "protect" all yield
        // "guard_point".
        var job = match.Groups["job"].Value.ToLowerInvariant() switch
        {
            "mine" or "mining" => "mining",
            "guard" or "guarding" or "protect" or "stay" or "hold" or "wait" => "guard_point",
            "scout" or "scouting" or "explore" => "scout",
            _ => null
        };

        if (job is null)
            return null;

        var shipRef = match.Groups["ship"].Value.Trim();
        // The place clause is optional; a command without one gives a null target.
        var targetRef = match.Groups["where"].Success ? match.Groups["where"].Value.Trim() : null;

        return (shipRef, job, targetRef);
    }

    /// <summary>
    /// The lazy ship group takes the shortest text before a job word, so "send scout two to mine at
    /// the belt" gives ship "scout two", job "mine", target "belt".
    /// </summary>
    [GeneratedRegex(@"^(?:send|order|tell|have|set|put|assign|get)\s+(?<ship>.+?)\s+(?:to\s+)?(?<job>mine|mining|guard|guarding|protect|stay|hold|wait|scout|scouting|explore)(?:\s+(?:(?:at|in|on|near|around|over)\s+)?(?:the\s+)?(?<where>.+))?$")]
    private static partial Regex FleetOrderRegex();
}
