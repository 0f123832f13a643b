#nullable enable
using System.Text.RegularExpressions;

namespace So.Assistant.Player;

/// <summary>
/// Buy-intent slice of <see cref="TradeSkill"/>: recognises a player's buy
/// command, capturing what to buy and an optional price cap.
/// </summary>
public sealed partial class TradeSkill
{
    /// <summary>
    /// Matches "buy/purchase/get me/order/grab &lt;rest&gt;" with an optional
    /// "for/at/under/below/max/up to/no more than &lt;price&gt; [cr|credits]
    /// [each|a tonne|per tonne|per t|a ton|per ton]" suffix.
    /// </summary>
    [GeneratedRegex(@"^(?:please\s+)?(?:buy|purchase|get me|order|grab)\s+(?<rest>.+?)(?:\s+(?:for|at|under|below|max|up to|no more than)\s+(?<price>\d+(?:\.\d+)?)(?:\s*(?:cr|credits))?(?:\s+(?:each|a tonne|per tonne|per t|a ton|per ton))?)?$")]
    private static partial Regex BuyCommandRegex();
}
