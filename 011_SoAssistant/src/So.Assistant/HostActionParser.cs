/*
 * Generated regexes parse whole-line, case-sensitive delivery and supply commands.
 */
using System.Text.RegularExpressions;

namespace So.Assistant;

public static partial class HostActionParser
{
    /// <summary>
    /// Lazy rest ends where the remaining text names colony storage.
    /// </summary>
    [GeneratedRegex(@"^(?:deliver|unload|put|move|deposit|drop off|transfer)\s+(?<rest>.+?)\s+(?:in|into|to|at)\s+(?:the\s+|my\s+)?(?:colony|colony stores|stores|colony storage)$")]
    private static partial Regex DeliveryCommandRegex();

    /// <summary>
    /// "stock the depot with ore" gives b "depot", rest "ore".
    /// </summary>
    [GeneratedRegex(@"^(?:supply|stock|resupply|restock)\s+(?:the\s+)?(?<b>.+?)(?:\s+with\s+(?<rest>.+))?$")]
    private static partial Regex SupplyCommandRegex();
}
