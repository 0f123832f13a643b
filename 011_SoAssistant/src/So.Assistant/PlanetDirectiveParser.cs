using System.Text.RegularExpressions;

namespace So.Assistant;

/// <summary>
/// Recognises the multi-word directive verbs typed into chat to drive
/// the assistant.
///
/// directive reference:
///   attack X      → offensive mission against target X
///   siege Y       → same action, siege wording
///   recall Z      → recall ship Z
///   call back Z   → alias
///   bring back Z  → alias
///   bring home Z  → alias
///   send home Z   → alias
///   order home Z  → alias
///   Z come home   → reverse alias (target name left of suffix)
///   Z return home → reverse alias
///   Z return to base → reverse alias
///   Z go home     → reverse alias
///   Z rtb         → reverse alias ("return to base")
///
/// The patterns are anchored on the start and end of the message and
/// match case-sensitively.
/// </summary>
public static partial class PlanetDirectiveParser
{
    /* Planet-target directives */

    [GeneratedRegex(@"^(?:attack|siege|besiege|declare (?:an\s+)?attack on|start (?:a\s+)?siege (?:on|of))\s+(?:the\s+)?(?:garrison\s+(?:at|of|on)\s+)?(?:planet\s+|moon\s+)?(?<b>.+)$")]
    private static partial Regex AttackOrderRegex();

    /* Recall directives */ // "recall X" / "X come home" / "X rtb" / etc.

    [GeneratedRegex(@"^(?:recall|call back|bring back|bring home|send home|order home)\s+(?<ship>.+?)(?:\s+(?:home|back))?$")]
    private static partial Regex RecallOrderRegex();

    /// <summary>
    /// The ship name must be non-empty and separated from the suffix by whitespace, so a bare "rtb"
    /// does not match. Matching is case-sensitive, so "Alpha RTB" fails. The lazy group stops only
    /// where a suffix ends the message: "go home come home" captures ship "go home".
    /// </summary>
    [GeneratedRegex(@"^(?<ship>.+?)\s+(?:come home|return home|return to base|go home|rtb)$")]
    private static partial Regex ReturnHomeOrderRegex();
}
