#nullable enable
using System.Text.RegularExpressions;

namespace So.Assistant.Player;

/// <summary>
/// Sell-intent slice of <see cref="TradeSkill"/>: recognises a player's sell
/// command, capturing what to sell.
/// </summary>
public sealed partial class TradeSkill
{
    /// <summary>
    /// Matches "sell/dump/offload &lt;rest&gt;", optionally preceded by "please".
    /// </summary>
    [GeneratedRegex(@"^(?:please\s+)?(?:sell|dump|offload)\s+(?<rest>.+)$")]
    private static partial Regex SellCommandRegex();
}
