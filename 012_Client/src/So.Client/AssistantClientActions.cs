/*
 * Turns an action string from the assistant's reply into the matching GameClient command and
 * reports the outcome as a notice. Handles says which strings are recognised. Run checks four
 * fixed names first, then the two prefixed cancels, where the text after the colon names the
 * goods. An empty name matches every order. Run returns true only for the insurance action.
 */
using So.Assistant;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// The actions the assistant's reply can ask for: each becomes the same wire command the
/// player's own button sends.
/// </summary>
internal static class AssistantClientActions
{
    /// <summary>
    /// Acts only when exactly one open supply order matches. For example, two orders and an empty
    /// item give a count of 2, so only the "name the goods" notice is posted and no command is
    /// sent.
    /// </summary>
    static bool CancelSupply(GameClient online, string item, Action<NoticeLevel, string> say)
    {
        var open = (online.Mail?.SupplyOrders ?? [])
            .Where(o => item.Length == 0 || o.Item == item).ToList();
        if (open.Count == 0) { say(NoticeLevel.Info, Loc.T("You have no matching supply order")); return false; }
        if (open.Count > 1) { say(NoticeLevel.Info, Loc.T("More than one supply order matches: name the goods")); return false; }
        var order = open[0];
        // Removal echoes the order's own id, item and system back with Remove set.
        online.SetSupplyOrder(new SetSupplyOrder { Id = order.Id, Remove = true, Item = order.Item, SystemId = order.SystemId });
        say(NoticeLevel.Info, Loc.T("Supply order removed"));
        return false;
    }

    /// <summary>
    /// Withdraws the player's one matching buy order at the port the broker view shows.
    /// </summary>
    static bool CancelOrder(GameClient online, string item, Action<NoticeLevel, string> say)
    {
        var here = online.Broker;
        // With no broker view yet, this asks for one and tells the player to retry. A later
        // request can then find the orders.
        if (here == null)
        {
            online.QueryBroker();
            say(NoticeLevel.Info, Loc.T("Your buy orders here have not loaded yet; ask again in a moment"));
            return false;
        }
        // Only orders flagged Yours count, and the same empty-name rule applies as for supply
        // orders.
        var mine = here.Orders.Where(o => o.Yours && (item.Length == 0 || o.Item == item)).ToList();
        if (mine.Count == 0) { say(NoticeLevel.Info, Loc.T("You have no matching buy order at this port")); return false; }
        if (mine.Count > 1) { say(NoticeLevel.Info, Loc.T("More than one buy order matches: name the goods, or cancel it on the Broker card")); return false; }
        online.BrokerAction(new BrokerCommand
        { Kind = BrokerCommandCode.CancelBuy, SystemId = here.SystemId, BodyId = here.BodyId, TargetId = mine[0].Id });
        say(NoticeLevel.Info, Loc.T("Buy order withdrawn; the escrow goes back to your bank"));
        return false;
    }

    public static bool Handles(string action) => action is "insure" or "pay_fine" or "return_home" or "pod_status"
        || action.StartsWith("cancel_order:", StringComparison.Ordinal)
        || action.StartsWith("cancel_supply:", StringComparison.Ordinal);

    /// <summary>
    /// Carries out an action and posts the outcome as a notice; true for the insurance action.
    /// </summary>
    public static bool Run(GameClient online, string action, NoticeStack notices, double now, bool docked)
    {
        // Binds the notice stack and the shared timestamp, so the cancel helpers post through the
        // same call.
        void Say(NoticeLevel level, string text) => notices.Post(level, text, now);
        switch (action)
        {
            case "insure":
                // Changes nothing when details are missing, the hull cannot be covered, or cover
                // is already on. Otherwise it turns on keep-insured and carries over the current
                // PvP and replace flags. The quoted price is the PvP unit price when PvP cover is
                // set.
                var fly = online.FlownInsurance;
                if (fly == null) { Say(NoticeLevel.Info, Loc.T("Insurance details have not arrived yet; open Fleet to see the Keep insured toggle")); return true; }
                if (!fly.Coverable) { Say(NoticeLevel.Info, Loc.T("This hull cannot be insured")); return true; }
                if (fly.KeepInsured) { Say(NoticeLevel.Info, Loc.T("This ship is already kept insured")); return true; }
                online.SetInsurance(0, true, fly.PvpCover, fly.ReplaceIfUninsured);
                Say(NoticeLevel.Info, Loc.F("Keep insured turned on: one unit at about {0:N0} cr",
                    fly.PvpCover ? fly.PvpUnitPrice : fly.UnitPrice) + "  ·  " + Loc.T("Not covered: loss to a black hole."));
                return true;
            case "pay_fine":
                // With nothing Wanted, this refreshes standing. Otherwise it pays every listed
                // faction, but the notice shows only the largest fine: fines of 500 and 1200 show
                // "1,200 cr".
                var wanted = online.Standing?.Wanted ?? [];
                if (wanted.Length == 0)
                { online.QueryStanding(); Say(NoticeLevel.Info, Loc.T("You are not Wanted by anyone you know of")); return false; }
                if (!docked)
                { Say(NoticeLevel.Info, Loc.T("Dock at a station of the faction you are Wanted by, then pay the fine there")); return false; }
                foreach (var w in wanted) online.FactionAction(FactionCommandCode.PayFine, w.Faction);
                Say(NoticeLevel.Info, Loc.F("Paying the fine: {0:N0} cr", wanted.Max(w => w.Fine)));
                return false;
            case "return_home":
                // Only raises a flag for the UI to open the return-home view and posts no notice.
                online.ReturnHomeOpenRequested = true;
                return false;
            case "pod_status":
                // Inside the pod, the text becomes the destination and seconds left. The place is
                // "your hangar" when the system id is not in the galaxy, and PodText's level is
                // kept.
                var pod = online.LastPodNotice;
                if (pod == null) { Say(NoticeLevel.Info, Loc.T("You have no escape pod in flight")); return false; }
                var (podText, podLevel) = AlienComms.PodText(online, pod);
                string podWho = online.InPod
                    ? Loc.F("Escape pod: docking at {0} in {1} s",
                        online.Galaxy.Exists(pod.SystemId) ? online.PlaceName(pod.SystemId) : Loc.T("your hangar"),
                        online.PodSecondsLeft)
                    : podText;
                Say(podLevel, podWho);
                return false;
        }
        // from here: cancel_supply or cancel_order (the two composite prefixes)
        if (action.StartsWith("cancel_supply:", StringComparison.Ordinal))
            return CancelSupply(online, action["cancel_supply:".Length..], Say);
        // Any string reaching here is handled as cancel_order: and sliced by that prefix's length,
        // so callers should pass only strings Handles accepts.
        return CancelOrder(online, action["cancel_order:".Length..], Say);
    }
}
