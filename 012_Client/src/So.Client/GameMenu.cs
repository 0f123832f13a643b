using System;
using System.Collections.Generic;
using System.Linq;
using So.UI;

namespace So.Client;

/// <summary>The Esc overlay toggles, kept together rather than as loose bools.</summary>
internal sealed record GameMenuOffer(
    bool InGame = true,
    bool Online = false,
    bool Docked = false,
    bool CraftingHere = true,
    string? Account = null, bool Bot = false, bool FrontEnd = false,
    string? Pilot = null, string? Server = null);

/// <summary>One menu row; <see cref="Key"/> is its shortcut, null where the row has none.</summary>
internal sealed record GameMenuItem(string Id, string Label, GameAction? Key, GameMenuAction Action, int Group);

/// <summary>The menu overlay, shown over the game or as the front-end menu.</summary>
internal sealed class GameMenu : IFullPanel
{
    public bool Open { get; private set; }
    public void Show() => Open = true;
    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>The assistant's panel:foo to what the key opens; anything unknown is
    /// <see cref="GameMenuAction.None"/>.</summary>
    public static GameMenuAction ForAssistant(string clientAction) => clientAction switch
    {
        "panel:galaxy" => GameMenuAction.GalaxyMap,
        "panel:map" => GameMenuAction.SectorMap,
        "panel:fleet" => GameMenuAction.Fleet,
        "panel:skills" => GameMenuAction.Skills,
        "panel:territory" => GameMenuAction.Territory,
        "panel:crew" => GameMenuAction.Crew,
        "panel:you" => GameMenuAction.You,
        "panel:market" => GameMenuAction.Market,
        "panel:crafting" => GameMenuAction.Crafting,
        "panel:fitting" => GameMenuAction.Ship,
        "panel:missions" => GameMenuAction.Missions,
        "panel:settings" => GameMenuAction.Settings,
        _ => GameMenuAction.None,
    };

    /// <summary>The sections a row is drawn in, top to bottom.</summary>
    internal const int GroupTop = 0, GroupFly = 1, GroupOwn = 2, GroupTrade = 3, GroupBottom = 4;

    /// <summary>Menu rows in the order built.</summary>
    public IReadOnlyList<GameMenuItem> Items(GameMenuOffer o)
    {
        // The front end returns its own list, with Play or Continue first in GroupTop, because
        // Draw always draws the first row as the lone accented button.
        if (o.FrontEnd)
        {
            var frontEnd = new List<GameMenuItem>
            {
                o.Pilot is { Length: > 0 } p
                    ? new("gamemenu.continue", string.Format(T("Continue: {0}"), p), null, GameMenuAction.Play, GroupTop)
                    : new("gamemenu.play", T("Play"), null, GameMenuAction.Play, GroupTop),
                new("gamemenu.server", o.Server is { Length: > 0 } s ? string.Format(T("Server: {0}"), s) : T("Server"),
                    null, GameMenuAction.Server, GroupBottom),
                new("gamemenu.settings", T("Settings"), GameAction.Settings, GameMenuAction.Settings, GroupBottom),
                new("gamemenu.credits", T("Credits"), null, GameMenuAction.Credits, GroupBottom),
                new("gamemenu.report", T("Bug report"), GameAction.BugReport, GameMenuAction.BugReport, GroupBottom),
            };
            // Any non-null account gets Switch account, even an empty one, while Draw's signed-in
            // line needs at least one character.
            if (o.Account is not null)
            {
                frontEnd.Add(new("gamemenu.switch", T("Switch account"), null,
                    GameMenuAction.SwitchAccount, GroupBottom));
            }
            // Start over takes the same test as Continue above, so the two rows only appear
            // together.
            if (o.Pilot is { Length: > 0 })
            {
                frontEnd.Add(new("gamemenu.startover", T("Start over"), null,
                    GameMenuAction.StartOver, GroupBottom));
            }

            frontEnd.Add(new("gamemenu.quit", T("Quit"), null, GameMenuAction.Quit, GroupBottom));
            return frontEnd;
        }

        // Resume must stay first: Draw reads items[0] as the primary, and the group loop never
        // draws GroupTop rows.
        var items = new List<GameMenuItem> { new("gamemenu.resume", T("Resume"), null, GameMenuAction.Resume, GroupTop) };
        // Outside a game only Resume, Settings, the account rows and Quit are offered.
        if (o.InGame)
        {
            // Panels split by what a player goes to the screen for: Fly with the stars, Own what you have or hold,
            // Trade at a station. Every row carries the key the client already binds, so voice and the menu say
            // the same word; a row's Id is its name behind the "gamemenu." prefix.
            Row(GroupFly, "galaxy", T("Galaxy map"), GameAction.GalaxyMap, GameMenuAction.GalaxyMap);
            Row(GroupFly, "sector", T("Sector map"), GameAction.SectorMap, GameMenuAction.SectorMap);
            Row(GroupFly, "skills", T("Skills"), GameAction.Skills, GameMenuAction.Skills);
            if (o.Online)
            {
                Row(GroupOwn, "you", T("You"), GameAction.You, GameMenuAction.You);
                Row(GroupOwn, "hangar", T("Hangar"), GameAction.Fleet, GameMenuAction.Fleet);
                Row(GroupOwn, "holdings", T("Holdings"), GameAction.Territory, GameMenuAction.Territory);
                Row(GroupOwn, "journal", T("Journal"), GameAction.Missions, GameMenuAction.Missions);
                Row(GroupTrade, "market", T("Market and broker"), GameAction.Broker, GameMenuAction.Market);
                // No key: the workshop is only offered while docked where crafting is available.
                if (o.Docked && o.CraftingHere) Row(GroupTrade, "crafting", T("Workshop"), null, GameMenuAction.Crafting);
                Row(GroupTrade, "store", T("Store"), null, GameMenuAction.Store);
                Row(GroupBottom, "assistant", T("Assistant"), GameAction.Assistant, GameMenuAction.Assistant);
            }

            Row(GroupBottom, "report", T("Bug report"), GameAction.BugReport, GameMenuAction.BugReport);
            if (o.Bot) Row(GroupBottom, "bot", T("Bot"), null, GameMenuAction.Bot);
        }

        // Settings is added outside both branches, so every list in game has it.
        items.Add(new("gamemenu.settings", T("Settings"), GameAction.Settings, GameMenuAction.Settings, GroupBottom));
        if (o.Online)
        {
            items.Add(new("gamemenu.startover", T("Start over"), null,
                GameMenuAction.StartOver, GroupBottom));
        }

        if (o.Account is not null)
        {
            items.Add(new("gamemenu.switch", T("Switch account"), null,
                GameMenuAction.SwitchAccount, GroupBottom));
        }

        // Quit is always the last row, at the end of GroupBottom.
        items.Add(new("gamemenu.quit", T("Quit"), null, GameMenuAction.Quit, GroupBottom));
        return items;

        void Row(int group, string id, string label, GameAction? key, GameMenuAction act) =>
            items.Add(new("gamemenu." + id, label, key, act, group));
    }

    /// <summary>Drawn last so it holds the top layer; <see cref="GameMenuAction.None"/> while open means
    /// keep it, nothing picked.</summary>
    public GameMenuAction Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameMenuOffer offer)
    {
        if (!Open) return GameMenuAction.None;
        float s = ui.Scale;
        float pad = 22f * s, gap = 8f * s;
        float rowH = 38f * s;
        float sectionGap = 14f * s; // bigger than gap, so the groups read as groups without a loud divider
        var items = Items(offer);
        string? who = offer.Account is { Length: > 0 } ? string.Format(T("Signed in as {0}"), offer.Account) : null;

        // Rows sit two to a line below the first one, so the widest row sets half the window.
        float fullRowW = items.Where(i => i.Group != GroupTop).Select(i =>
            body.Measure(i.Label.AsSpan()) + 2f * (Key(i).Length > 0 ? small.Measure(Key(i).AsSpan()) + 18f * s : 0f)
            + 24f * s).DefaultIfEmpty(0f).Max();
        // Width is the largest of 520 at scale 1, two of the widest cells plus gap and padding,
        // and the signed-in line. With s = 1 and a widest cell of 300, that is 2 × 300 + 8 + 44 =
        // 652.
        float width = MathF.Max(MathF.Max(520f * s, 2f * fullRowW + gap + 2f * pad),
            small.Measure((who ?? "").AsSpan()) + 2f * pad);
        // The screen clamp comes after the maximum, so a narrow screen wins over the content.
        width = MathF.Min(width, ui.Width - 32f * s);
        // There are two cells per line with one gap between them. For a width of 652: (652 − 44 −
        // 8) / 2 = 300.
        float cellW = (width - 2f * pad - gap) / 2f;
        float heading = small.LineHeight + 6f * s;

        // Shrink the rows once to fit a short screen rather than letting them run off the bottom.
        float Height(float b) => pad * 2f + title.LineHeight + 14f * s + (who == null ? 0f : small.LineHeight + 10f * s)
            + b + Groups.Where(g => OfferIn(g) > 0).Sum(g => sectionGap + (Wanted(g) ? heading : 0f) + OfferIn(g) * (b + gap) - gap);
        float cellH = rowH;
        // Fits leaves 32 at scale 1 of margin in total, the same margin the width clamp keeps.
        float height = Height(cellH), fits = ui.Height - 32f * s;
        if (height > fits)
        {
            // The row height b appears once for the primary and once per two-cell line, so cutting
            // b by overflow ÷ cells removes the whole overflow. For example, 700 tall with 600
            // fitting and 10 cells gives 38 − 10 = 28. The floor of one text line can still leave
            // it too tall.
            int cells = 1 + Groups.Sum(OfferIn);
            cellH = MathF.Max(body.LineHeight + 8f * s, cellH - (height - fits) / cells);
            height = Height(cellH);
        }

        // The front end sits lower, at 62% of the spare height, and the overlay at 40%. Either way
        // it is never nearer than 16 at scale 1 to the top.
        var rect = new UiRect(MathF.Round((ui.Width - width) / 2f),
            MathF.Round(MathF.Max(16f * s, (ui.Height - height) * (offer.FrontEnd ? 0.62f : 0.4f))),
            width, height);
        // Rect is passed by ref, so everything below draws into whatever rect the window call
        // leaves.
        using var window = PanelChrome.Window(ui, offer.FrontEnd ? "menu.front" : "menu", ref rect, title, pad);
        // The scrim darkens the game behind the overlay; the front end has no game under it.
        if (!offer.FrontEnd) ui.Scrim(true);
        ui.WindowPanel(rect, 10f * s);

        float y = rect.Y + pad;
        ui.Label(title, rect.X + pad, y, offer.FrontEnd ? T("Something Online") : T("Menu"), Theme.Text);
        string hint = offer.FrontEnd ? "" : T("Esc to resume");
        ui.Label(small, rect.Right - pad - small.Measure(hint.AsSpan()),
            y + (title.LineHeight - small.LineHeight) / 2f, hint, Theme.TextDim);
        y += title.LineHeight + 14f * s;
        if (who is not null)
        {
            ui.Label(small, rect.X + pad, y, who, Theme.TextDim);
            y += small.LineHeight + 10f * s;
        }

        // The first row is the standalone primary — not a grid cell — so the one right answer to the overlay
        // reads as such, while everything else sits where it belongs after it.
        var action = GameMenuAction.None;
        var resume = new UiRect(rect.X + pad, y, width - 2f * pad, cellH);
        // Items always has a first row, since both branches of Items start with one.
        if (Cell(items[0], resume, accent: true)) action = items[0].Action;
        y += cellH;

        // Height adds no heading on the front end. That matches here only because the front end
        // has rows in GroupBottom alone, whose label is blank there.
        foreach (var (group, label) in new[] { (GroupFly, T("Fly")), (GroupOwn, T("Own")), (GroupTrade, T("Trade")),
                (GroupBottom, offer.FrontEnd ? "" : T("Account")) })
        {
            var row = items.Where(i => i.Group == group).ToList();
            if (row.Count == 0) continue;
            y += sectionGap;
            if (label.Length > 0)
            {
                ui.Label(small, rect.X + pad, y, label, Theme.TextDim);
                y += heading;
            }

            for (int i = 0; i < row.Count; i++)
                if (Cell(row[i], new UiRect(rect.X + pad + (i % 2) * (cellW + gap), y + (i / 2) * (cellH + gap), cellW, cellH)))
                    action = row[i].Action;
            // Lines round up, so an odd count leaves the last right cell empty. Five rows take 3 ×
            // (cellH + gap) − gap.
            y += ((row.Count + 1) / 2) * (cellH + gap) - gap;
        }
        return action;

        // Lines of two cells a group takes.
        int OfferIn(int group) => (items.Count(i => i.Group == group) + 1) / 2;

        // Section headings are drawn everywhere but on the front end.
        bool Wanted(int group) => !offer.FrontEnd;

        // Accent names the one row that stands alone above the groups.
        bool Cell(GameMenuItem item, UiRect cell, bool accent = false)
        {
            bool hit = ui.Button(item.Id, cell, item.Label, body, pad: 6f * s, uppercase: true,
                background: accent ? Theme.Accent : null);
            string key = Key(item);
            if (key.Length > 0)
                ui.Label(small, cell.Right - 12f * s - small.Measure(key.AsSpan()),
                    cell.Y + (cell.H - small.LineHeight) / 2f, key, Theme.TextDim);
            return hit;
        }
    }

    /// <summary>Translates the menu's labels.</summary>
    public Func<string, string> T { get; init; } = Loc.Translator;

    /// <summary>
    /// GroupTop is left out because the primary row is sized and drawn apart from the groups.
    /// </summary>
    internal static readonly int[] Groups = { GroupFly, GroupOwn, GroupTrade, GroupBottom };

    /// <summary>Empty where the row has no shortcut, so the caller reads this one answer either way.</summary>
    internal static string Key(GameMenuItem i) => i.Key is { } key ? KeyBindings.PrimaryKey(key) : "";
}
