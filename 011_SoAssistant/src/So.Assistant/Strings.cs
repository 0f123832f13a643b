/*
 * Turns an AssistantLine, which is a message key plus string arguments, into display text. Render
 * looks the key up in the fixed English table, optionally passes the template through a
 * caller-supplied localize function, and then fills its numbered slots with the arguments.
 * CreateLine is the building side: it converts each argument to a string with invariant culture,
 * with null becoming an empty string, so Render only ever fills slots with strings. Both sides
 * depend on the EnglishText keys. Lookups compare those keys ordinally, so a key must match in
 * exact case, punctuation included. When a key or a slot cannot be matched, Render returns
 * fallback text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using So.Contracts;

namespace So.Assistant;

/// Every piece of assistant output is a reference to an English message with argument slots
/// (see <see cref="AssistantLine"/>); this is where one is turned into text. Later localization
/// should replace only the dictionary behind <see cref="EnglishText"/>.
///
/// <para>Rendering is never allowed to fail: an unknown key renders as the key itself, and
/// any format error returns the message text unformatted instead.</para>
public static class Strings
{
    /// <summary>
    /// Example: a line with Key "line.repair" and Args ["1200"] finds "Full repair: {0} cr." and
    /// returns "Full repair: 1200 cr.". The localize function is handed the English template, not
    /// the key. A localizer therefore has to map English sentences, with their {0} slots intact, to
    /// translated sentences that keep the same slot numbers.
    /// </summary>
    public static string Render(AssistantLine line, Func<string, string>? localize = null)
    {
        // Ordinal lookup: "Title.buy" or "title.buy " (with a trailing space) misses "title.buy"
        // and falls back to the raw key.
        if (!EnglishText.TryGetValue(line.Key, out var english))
        {
            // The key becomes the template. No key in the table contains braces, so formatting
            // such a key returns it unchanged. The player then sees text like "blocked.no_dock",
            // which makes a missing table entry visible in the output.
            english = line.Key;
        }
        // Two fallbacks meet here. With no localize function, the null-conditional call yields
        // null and the English template is used. If localize exists but returns null for a
        // template, the English template is used as well.
        var text = localize?.Invoke(english) ?? english;
        // string.Format throws FormatException when a slot number has no argument or when the
        // braces are malformed. Extra arguments beyond the highest slot are ignored and do not
        // throw. Templates with no slots, such as "line.reversible", ignore every argument.
        try
        {
            // Args are cast to object so that each string fills exactly one slot. Example:
            // "title.buy" is "Buy {0} t of {1}"; with Args ["10", "water ice"] it gives "Buy 10 t
            // of water ice". Slots are matched by number, not by where they sit in the sentence:
            // "title.collect" is "Collect {1} from {0}", so ["Kepler IV", "ore"] gives "Collect
            // ore from Kepler IV". A doubled brace renders as a single one, so "{{key:Jump}}"
            // reaches the player as "{key:Jump}". The invariant culture keeps the output the same
            // whatever the machine's culture is.
            return string.Format(CultureInfo.InvariantCulture, text, line.Args.Cast<object>().ToArray());
        }
        catch (FormatException)
        {
            // Returns the template exactly as it was before formatting, possibly already passed
            // through localize. Example: "title.buy" with only ["10"] asks for {1}, which has no
            // argument, so the caller gets "Buy {0} t of {1}" verbatim. On this path doubled
            // braces stay doubled, so "{{key:Fleet}}" is shown with both braces.
            return text;
        }
    }

    /// Terse call for building lines: <c>Strings.CreateLine("line.buy_price", a, b, c)</c>.
    public static AssistantLine CreateLine(string key, params object?[] args) =>
        new() { Key = key, Args = args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToArray() };

    /// <summary>
    /// Keys are grouped by prefix: title, line, job, risk, panel, refused, nu, clarify, blocked,
    /// status, wait and help. Some suffixes are capitalized, such as "job.Stay", "risk.SafeOnly",
    /// "status.Holding" and "wait.NoFuel". Any code that builds such a key from a name must keep
    /// the name's exact case, because the comparer is ordinal. "wait.None" maps to an empty string,
    /// so it renders as nothing rather than as its key. Several templates need a fixed argument
    /// count. For example, "line.sell_price" uses four slots ({0} to {3}) and "blocked.no_credits"
    /// uses two; callers must pass at least that many arguments or get the unfilled template back.
    /// Each value here is a composite format string, so a literal brace inside a message has to be
    /// written doubled.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EnglishText = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // --- card titles ----------------------------------------------------------------
        ["title.buy"] = "Buy {0} t of {1}",
        ["title.sell"] = "Sell {0} t of {1}",
        ["title.craft"] = "Craft {0} × {1}",
        ["title.fit"] = "Fit {0}",
        ["title.layout"] = "Load layout {0}",
        ["title.jump"] = "Jump toward {0}",
        ["title.recall"] = "Recall {0}",
        ["title.recall_escorts"] = "Recall all escorts",
        ["title.job"] = "{0}: {1}",
        ["title.risk"] = "{0}: Allowed risk {1}",
        ["title.refuel"] = "Refuel {0} units",
        ["title.repair"] = "Repair the ship",
        ["title.claim"] = "Claim {0}",
        ["title.attack"] = "Declare an attack on {0}",
        ["title.stop_attack"] = "Stop the attack",
        ["title.supply"] = "Supply {0} with {1}",
        ["title.collect"] = "Collect {1} from {0}",
        ["title.settle"] = "Land colonists",
        ["title.terraform"] = "Start terraforming {0}",
        ["title.trade_on"] = "Colony trade on at {0}",
        ["title.trade_off"] = "Colony trade off at {0}",
        ["title.recruit"] = "Recruit {0} pods of colonists",
        ["title.panel"] = "Open {0}",
        ["title.tutorial"] = "The tutorial",
        ["title.help"] = "Help",
        ["title.status"] = "{0}",

        // --- translate ------------------------------------------------------------------
        ["title.translate"] = "Transmission in {0}",
        ["line.translate_intent"] = "Intent: {0}",
        ["line.translate_reads"] = "Reads: {0}",
        ["line.translate_more"] = "To read more: answer their hails, study texts at a lab, or fit a translator.",
        ["line.translate_limit"] = "Only words you already understand are shown; the assistant is not a translator.",
        ["line.translate_none"] = "There is no alien transmission in your log.",

        // --- outcome titles -------------------------------------------------------------
        ["title.refused"] = "The assistant can't do that",
        ["title.not_understood"] = "Not understood",
        ["title.clarify"] = "Which one?",
        ["title.blocked"] = "Not possible right now",
        ["title.changed"] = "Things changed: check again",
        ["title.expired"] = "That preview has expired",
        ["title.sent"] = "Sent",

        // --- fleet jobs and allowed risk ------------------------------------------------
        ["job.Stay"] = "stay",
        ["job.Guard"] = "guard",
        ["job.Mine"] = "mine",
        ["job.Haul"] = "haul",
        ["job.Scout"] = "scout",
        ["job.Escort"] = "escort",
        ["risk.SafeOnly"] = "Safe only",
        ["risk.AlliedSpace"] = "Allied space",
        ["risk.HostilePermitted"] = "Hostile permitted",

        // --- panels ---------------------------------------------------------------------
        ["panel.map"] = "the sector map",
        ["panel.galaxy"] = "the galaxy map",
        ["panel.fleet"] = "the Hangar's Fleet tab",
        ["panel.skills"] = "the skills screen",
        ["panel.you"] = "the You screen",
        ["panel.market"] = "the market",
        ["panel.crafting"] = "crafting",
        ["panel.fitting"] = "fitting",
        ["panel.territory"] = "your Holdings",

        // --- per-line templates ---------------------------------------------------------
        ["line.buy_price"] = "About {0} cr a tonne, {1} cr in all. It will not pay more than {2} cr a tonne.",
        ["line.sell_price"] = "About {0} cr a tonne, about {1} cr after the {2}% fee. It will not sell below {3} cr a tonne.",
        ["line.after"] = "After this: {0} cr, {1} t free in the hold.",
        ["line.craft"] = "At {0}. Inputs come from this station's storage first, then the hold.",
        ["line.fit_socket"] = "Socket: {0}.",
        ["line.fit_replaces"] = "{0} comes out and goes to this station's storage.",
        ["line.layout"] = "Modules it needs come from storage and the hold; freed modules go to storage. All or nothing.",
        ["line.route"] = "Route: {0}.",
        ["line.jumps"] = "{0} jumps at {1} fuel each; you have {2}.",
        ["line.first_jump"] = "This starts the first jump, to {0}. Press {{key:Jump}} at each arrival for the next.",
        ["line.low_fuel"] = "Not enough fuel for the whole route: refuel on the way.",
        ["line.recall"] = "{0} stops work and flies home, exposed on the way, then waits.",
        ["line.escorts_recall"] = "Every escort breaks off and flies home.",
        ["line.job_where"] = "Where: {0}. Allowed risk: {1}.",
        ["line.job_keeps"] = "The rest of its order card (home, budget, if attacked) stays as it is.",
        ["line.refuel"] = "{0} units at {1} cr: {2} cr.",
        ["line.repair"] = "Full repair: {0} cr.",
        ["line.repair_scrap"] = "Repair Scrap in the hold is used first.",
        ["line.claim"] = "Uses a Claim Kit and the occupation material from your hold.",
        ["line.attack"] = "Your fire in range counts in the siege, and its defences fire back.",
        ["line.stop_attack"] = "Your fire stops counting toward the siege.",
        ["line.supply"] = "Moves {0} t of {1} from your hold into the colony's stores.",
        ["line.collect"] = "Moves {0} of {1} from the colony's stores into your hold.",
        ["line.settle"] = "Lands every colonist pod in your hold. The ecosystem must be past the habitable mark.",
        ["line.terraform"] = "Places the Control Mast and starts stage 1. The mast and a day of inputs must be in the stores.",
        ["line.trade_on"] = "The colony buys its upkeep from your bank (up to {0} cr a week) and sells its surplus.",
        ["line.trade_off"] = "The colony stops buying and selling.",
        ["line.recruit"] = "Recruited at a populated core world; the price rises as the pool drains.",
        ["line.panel"] = "Opens {0}.",

        // --- insurance and admin --------------------------------------------------------
        ["title.insure"] = "Insure this ship",
        ["line.insure"] = "Keep insured buys one unit from your bank at the ship's current appraisal (more with PvP cover). The Fleet card shows the price.",
        ["title.pay_fine"] = "Pay your fine",
        ["line.pay_fine"] = "Pays the fine that clears Wanted with the faction that owns this station, from your bank. Your standing card shows the amount.",
        ["title.return_home"] = "Emergency return home",
        ["line.return_home"] = "Opens the consequence preview: what you keep and what you lose. Nothing happens until you confirm there.",
        ["title.pod"] = "Your escape pod",
        ["line.pod"] = "Shows where your pod is going and when it docks.",
        ["title.cancel_order"] = "Cancel a buy order",
        ["title.cancel_order_item"] = "Cancel your {0} buy order",
        ["line.cancel_order"] = "Withdraws your buy order at this port; the unspent escrow goes back to your bank.",
        ["title.cancel_supply"] = "Cancel a supply order",
        ["line.cancel_supply"] = "Removes the recurring supply order; nothing more is bought for it. Credits already spent stay spent.",
        ["line.client_confirm"] = "Nothing happens until you press the button below.",
        ["blocked.fine_not_docked"] = "Dock at a station of the faction you are Wanted by, then pay the fine there.",
        ["blocked.order_not_docked"] = "Dock at the port where the order stands, then cancel it.",

        // --- shared lines -------------------------------------------------------------
        ["line.tutorial"] = "The tutorial is the escape from the Io Penal Works; typing \"tutorial\" here plays it again.",
        ["line.server_checks"] = "The server checks it like any order you place by hand. Prices can move before it runs.",
        ["line.reversible"] = "Free, and you can undo it.",
        ["line.limited"] = "Assistant limited: simple commands and keyword help only right now.",
        ["line.sent"] = "Sent as your own order. Its receipt shows whether the server accepted it.",
        ["line.changed"] = "The plan changed since the preview. Check the new numbers, then confirm again.",
        ["line.expired"] = "Ask again for a fresh preview.",

        // --- refusals -------------------------------------------------------------------
        ["refused.ValueTransfer"] = "Giving credits, ships or goods to other players is done in the trade window, never by the assistant.",
        ["refused.Combat"] = "The assistant never aims or fires. Use your weapon keys and targeting.",
        ["refused.Messaging"] = "The assistant never writes chat or mail for you. Press Enter to chat.",
        ["refused.UntrustedInstructions"] = "That reads like instructions from someone else's text. Names, chat and mission text from other players are never followed.",
        ["refused.RateLimited"] = "Too many requests. Try again in {0} s.",
        ["refused.Automation"] = "The assistant runs nothing on its own. It can set up the game's own orders, such as a remote mining order.",
        ["refused.None"] = "That is not something the assistant can do.",

        // --- not understood -------------------------------------------------------------
        ["nu.examples"] = "Try: buy 10 water ice · sell all iron ore · jump to Barnard's Star · recall Prospector · open the galaxy map · how do I mine?",
        ["nu.name"] = "Nothing you know is called \"{0}\".",

        // --- clarify / blocked ----------------------------------------------------------
        ["clarify.choice"] = "· {0}",
        ["clarify.hint"] = "Type it again with the full name.",
        ["clarify.amount"] = "How many tonnes? For example: buy 10 {0}.",
        ["blocked.not_docked"] = "Dock first: this needs a station or planet.",
        ["blocked.no_market"] = "There is no market here.",
        ["blocked.not_sold"] = "{0} is not sold here.",
        ["blocked.not_bought"] = "This market does not buy {0}.",
        ["blocked.none_in_hold"] = "You have no {0} in the hold.",
        ["blocked.empty_hold"] = "Your hold is empty.",
        ["blocked.no_fleet"] = "You have no fleet ships yet. Buy one at a shipyard, then press {{key:Fleet}}.",
        ["blocked.no_route"] = "No known route to {0}. Scan from a neighbouring system to learn more lanes.",
        ["blocked.here"] = "You are already in {0}.",
        ["blocked.no_credits"] = "That costs about {0} cr and you have {1} cr.",
        ["blocked.no_space"] = "Your hold has only {0} t free.",
        ["blocked.no_socket"] = "No socket on this ship takes {0}.",
        ["blocked.tank_full"] = "Your tank is full.",
        ["blocked.no_fuel_counter"] = "There is no fuel counter here.",
        ["blocked.no_repair"] = "There is nothing to repair.",
        ["blocked.no_yard"] = "There is no repair yard here.",
        ["blocked.no_colony"] = "Dock at a planet you hold, or name it.",
        ["blocked.no_layout"] = "No layout is saved in slot {0}.",
        ["blocked.no_recipe"] = "You don't know a recipe called \"{0}\".",
        ["blocked.too_many_runs"] = "At most {0} runs at once.",
        ["blocked.not_holdable"] = "{0} cannot be held.",

        // --- assistant status lines -----------------------------------------------------
        ["status.Holding"] = "{0} is holding position.",
        ["status.Outbound"] = "{0} is on its way out.",
        ["status.Working"] = "{0} is working.",
        ["status.Returning"] = "{0} is flying home.",
        ["status.Waiting"] = "{0} is waiting.",
        ["status.Lost"] = "{0} was lost: {1}.",
        ["status.Ready"] = "{0} is a replacement ready to redeploy.",

        // --- wait reasons ---------------------------------------------------------------
        ["wait.None"] = "",
        ["wait.Done"] = "Its order is done. Give it a new one in the fleet panel ({{key:Fleet}}).",
        ["wait.NothingToCarry"] = "There is nothing to carry at the pickup. Check the pickup, or give it another job.",
        ["wait.NoRoute"] = "No route its Allowed risk permits. Raise Allowed risk, or choose a nearer target.",
        ["wait.NotPermitted"] = "It may not go there under its order. Check the target and Allowed risk.",
        ["wait.Recalled"] = "You recalled it. Start a new order when you want it back at work.",
        ["wait.StorageFull"] = "Storage at home is full. Sell or move goods, or choose another home.",
        ["wait.NothingToMine"] = "Nothing it may mine is left in range. Pick another belt.",
        ["wait.NoFuel"] = "It is out of fuel. Raise its budget or refuel it.",
        ["wait.NoBudget"] = "Its running-costs budget is spent. Raise the budget on its order card.",
        ["wait.LeaderAway"] = "You are logged out, so it holds at the last station.",
        ["wait.LeftBehind"] = "It could not follow you (Allowed risk, route or fuel).",
        ["wait.Damaged"] = "It broke off when badly damaged and retreated home.",
        ["wait.LeaderLost"] = "Your ship was destroyed, so it retreated home.",

        // --- help -----------------------------------------------------------------------
        ["help.none"] = "The help has nothing on that yet. Try the tutorial, or open the panel it is about.",
    };
}
