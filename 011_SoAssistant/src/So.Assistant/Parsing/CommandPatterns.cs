/*
 * Supplies a generated regex that matches a whole request to pay off fines, bounty or wanted
 * status.
 */
using System.Text.RegularExpressions;

internal static partial class CommandPatterns
{
    /// <summary>
    /// Matching is case-sensitive and must span the entire string; an optional trailing with/to/for
    /// phrase allows one or two more words.
    /// </summary>
    [GeneratedRegex(
        @"^(?:please\s+)?(?:pay|clear|settle|pay off)\s+(?:off\s+)?(?:my\s+|the\s+|a\s+)?(?:fines?|bounty|wanted status)(?:\s+(?:with|to|for)\s+(?:the\s+)?\S+(?:\s+\S+)?)?$")]
    public static partial Regex PayFines();
}
