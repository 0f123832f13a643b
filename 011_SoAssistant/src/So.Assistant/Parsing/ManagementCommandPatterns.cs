/*
 * Supplies a generated regex that recognizes requests to cancel an order and captures the item and
 * the order kind.
 */
using System.Text.RegularExpressions;

static partial class ManagementCommandPatterns
{
    /// <summary>
    /// The lazy item group stays empty when the kind follows directly, as in "cancel buy orders";
    /// otherwise it keeps a trailing space, as in "ore ".
    /// </summary>
    [GeneratedRegex(@"^(?:please\s+)?(?:cancel|withdraw|pull|remove|delete|close|stop)\s+(?:my\s+|the\s+)?(?<item>.+?\s+)??(?<kind>buy order|purchase order|order|supply order|keep stocked order|keep stocked)s?$")]
    internal static partial Regex CancelOrder();
}
