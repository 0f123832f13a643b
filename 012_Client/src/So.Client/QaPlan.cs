using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Client;

/// <summary>One menu screen the QA pass visits, and how long it watches it.</summary>
internal sealed record QaStep(string Id, string Window, QaWhere Where, double Seconds);

/// <summary>
/// The menu pass: what it walks and what it leaves alone. It runs behind its own flag (`--bot qa`). It only
/// drives things with a way back, and leaves anything that spends, quits or touches the account to a person.
/// </summary>
internal static class QaPlan
{
    /// <summary>How long the menu and each of its entries get.</summary>
    public const double PanelSeconds = 7;

    /// <summary>Long enough to reach a tab and read what it shows before the next one.</summary>
    public const double TabSeconds = 6;
    public const double ActionSeconds = 5;

    /// <summary>Exact ids the pass never clicks or times.</summary>
    public static readonly IReadOnlySet<string> Forbidden = new HashSet<string>(StringComparer.Ordinal)
    {
        // Menu entries that quit, spend or write something for the player.
        "open:gamemenu.store", "open:gamemenu.switch", "open:gamemenu.quit", "open:gamemenu.report",
        "open:gamemenu.resume", "open:gamemenu.startover",
        // The account screen: everything on it touches the account.
        "settings.tab.account",
        "jobs.accept", "jobs.abandon",
        "scan.ship", "fire"};

    /// <summary>A whole family of ids at once, for the rows whose ids are built at run time.</summary>
    public static readonly string[] ForbiddenPrefixes =
    {
        "store.", "startover", "account.", "keybind", "signout", "quit",
        "jobs.accept", "jobs.abandon",
        "market.sell-all"
    };

    /// <summary>The skill tabs, held here rather than read off the catalog.</summary>
    public static readonly string[] SkillTabs = { "weapons", "mining", "manufacturing", "leadership" };

    public static bool IsForbidden(string id) =>
        Forbidden.Contains(id) || ForbiddenPrefixes.Any(p => id.StartsWith(p, StringComparison.Ordinal));

    /// <summary>The steps of one pass, in order; forbidden ids and repeats are left out.</summary>
    public static IReadOnlyList<QaStep> Steps(IReadOnlyList<GameMenuItem> menu, bool docked, bool deskTab = false)
    {
        var steps = new List<QaStep>();
        var where = docked ? QaWhere.Docked : QaWhere.Flight;
        void Add(string id, string window, double seconds)
        {
            if (QaPlan.IsForbidden(id)) return;
            if (!steps.Any(x => x.Id == id)) steps.Add(new QaStep(id, window, where, seconds));
        }

        // Open a menu entry. The window is the title the entry's screen gives (`Window`), or the entry's label.
        void Entry(string id)
        {
            var m = menu.FirstOrDefault(i => i.Id == "gamemenu." + id);
            if (m == null) return;
            Add("open:" + m.Id, Window(m.Id) ?? m.Label, PanelSeconds);
        }

        Add("open:gamemenu", "Menu", PanelSeconds);
        if (docked)
        {
            Entry("market");
            Add("market.buy-small", "Market and broker / Trade tab (tiny buy)", ActionSeconds);
            Add("market.sell-back", "Market and broker / Trade tab (sell the test buy back)", ActionSeconds);
            Add("market.tab.broker", "Market and broker / Broker tab", TabSeconds);
            if (deskTab)
                Add("market.tab.desk", "Market and broker / Trade desk tab", TabSeconds);
            Add("market.tab.auctions", "Market and broker / Auctions tab", TabSeconds);
            Add("market.tab.alerts", "Market and broker / Alerts tab", TabSeconds);
            Entry("hangar");
            Add("hangar.tab.fleet", "Hangar / Fleet tab", TabSeconds);
            Add("hangar.tab.yard", "Hangar / Yard tab", TabSeconds);
            Add("hangar.tab.looks", "Hangar / Looks tab", TabSeconds);
            Entry("crafting");
            Add("journal.view.board", "Journal / Board", TabSeconds);
            Add("port.services", "Services", TabSeconds);
            Add("services.section.deliveries", "Services / Deliveries", TabSeconds);
            Add("port.repair", "Docking prompt (repair)", ActionSeconds);
            Add("port.refuel", "Docking prompt (refuel)", ActionSeconds);
        }
        foreach (var it in menu)
        {
            if (it.Group == 0) continue;
            Entry(it.Id[(it.Id.IndexOf('.') + 1)..]);
            switch (it.Id)
            {
                case "gamemenu.journal":
                    Add("journal.view.running", "Journal / Running", TabSeconds);
                    Add("journal.view.boards", "Journal / Boards", TabSeconds);
                    break;
                case "gamemenu.galaxy":
                    Add("galaxy.route", "Galaxy map (select a system, plan a route)", ActionSeconds);
                    break;
                case "gamemenu.you":
                    foreach (var tab in new[] { "standing", "records", "codex", "board", "racing" })
                        Add("you.tab." + tab, "You / " + char.ToUpperInvariant(tab[0]) + tab[1..] + " tab", TabSeconds);
                    break;
                case "gamemenu.skills":
                    foreach (var tab in SkillTabs)
                        Add("skills.tab." + tab, "Skills / " + char.ToUpperInvariant(tab[0]) + tab[1..] + " tab", TabSeconds);
                    break;
                case "gamemenu.market":
                    if (!docked)
                        Add("market.tab.alerts", "Market and broker / Alerts tab", TabSeconds);
                    break;
                case "gamemenu.settings":
                    foreach (var tab in new[] { "sound", "controls", "accessibility" })
                        Add("settings.tab." + tab, "Settings / " + char.ToUpperInvariant(tab[0]) + tab[1..] + " tab",
                            TabSeconds);
                    break;
            }
        }
        if (!docked)
        {
            // World-space steps, only in flight.
            Add("freelook", "Free look", ActionSeconds);
            Add("scan.body", "Scanning a body", ActionSeconds);
            Add("scan.rock", "Scanning a rock", ActionSeconds);
            Add("target.ship", "Targeting a ship", ActionSeconds);
            Add("objectmenu.body", "Object menu on a body", ActionSeconds);
        }
        return steps;
    }

    /// <summary>The title of the window a menu entry opens, which is how the step is named and checked.</summary>
    public static string? Window(string menuId) => menuId switch
    {
        "gamemenu.galaxy"   => "Galaxy map",
        "gamemenu.sector"   => "Sector map",
        "gamemenu.skills"   => "Skills",
        "gamemenu.you"      => "You",
        "gamemenu.hangar"   => "Hangar",
        "gamemenu.holdings" => "Holdings",
        "gamemenu.journal"  => "Journal",
        "gamemenu.market"   => "Market and broker",
        "gamemenu.assistant" => "Assistant",
        "gamemenu.settings" => "Settings",
        "gamemenu.crafting" => "Workshop",
        _ => null
    };

    public static bool IsModeName(string arg) => string.Equals(arg, "qa", StringComparison.OrdinalIgnoreCase);

    public static bool Wanted(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if ((args[i].Equals("--bot", StringComparison.OrdinalIgnoreCase) ||
                 args[i].Equals("--bot-mode", StringComparison.OrdinalIgnoreCase)) &&
                IsModeName(args[i + 1]))
                return true;
        return false;
    }
}

/// <summary>What running a step gave: why it was skipped, or what to watch for.</summary>
internal readonly record struct QaGo(string? Skip = null, System.Func<bool>? Showing = null,
    System.Func<bool>? Answered = null, System.Guid Command = default)
{
    public static QaGo Skipped(string why) => new(Skip: why);
}

/// <summary>The pass's ways onto the screen.</summary>
internal sealed class QaHands
{
    /// <summary>Run the step on the lead process's own overlay states, and say why it was skipped or
    /// what to watch for.</summary>
    public required System.Func<QaStep, So.ClientCore.GameClient, QaGo> Run { get; init; }

    /// <summary>Close whatever a step left open.</summary>
    public required System.Action CloseAll { get; init; }

    /// <summary>Whether anything is open at all.</summary>
    public required System.Func<bool> AnyOpen { get; init; }

    /// <summary>The open window's name.</summary>
    public required System.Func<string> OpenWindow { get; init; }

    /// <summary>The live menu, re-read per pass.</summary>
    public required System.Func<IReadOnlyList<GameMenuItem>> Menu { get; init; }

    /// <summary>Whether the market's trade desk tab is there.</summary>
    public System.Func<bool> DeskTab { get; init; } = () => false;
}
