using So.Catalog;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace So.Assistant;

internal static partial class AssistantCommandPatterns
{
    // Captures an optional colonist count in the "n" group.
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:recruit|hire|buy|load|take on)\s+(?<n>\d+|a|an|one|two|three|four|five|six)?\s*(?:pods? of\s+)?(?:colonists?|colonist pods?|settlers)\b")]
    private static partial Regex RecruitColonistsRegex();

    // Captures the requested items in the "rest" group.
    [GeneratedRegex(@"^(?:collect|take|withdraw|pick up|load|get)\s+(?<rest>.+?)\s+(?:from|out of)\s+(?:the\s+|my\s+)?(?:colony|colony stores|stores|colony storage)$")]
    private static partial Regex CollectItemsRegex();
}
