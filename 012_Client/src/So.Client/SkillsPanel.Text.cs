/*
 * Loads and saves the Skills panel's preferences in a JSON settings file, builds the panel's time,
 * tier, gate and rank text, and draws the first-run explainer card. EnsureSettings reads the file
 * once and fills the fields that SaveSettings later writes back; the explainer's close button sets
 * Explained and calls SaveSettings so the choice persists. The static text helpers all take a
 * translate function T and build on each other: NextLine uses TimeWords and TierWords, and
 * TailText uses RankText.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>The Skills panel: trees that fill with mining, combat, and flying.</summary>
internal sealed partial class SkillsPanel : IFullPanel
{
    private void EnsureSettings()
    {
        // The flag is set before any reading, so a missing path or an unreadable file is not tried
        // again on later calls.
        if (_settingsLoaded) return;
        _settingsLoaded = true;
        string? path = SettingsPath;
        if (path == null) return;
        try
        {
            // A missing file, or JSON whose root is not an object, leaves every field at its
            // default.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o)
                return;
            if (o["skillsExplained"] is JsonValue ex && ex.TryGetValue(out bool e))
                Explained = e;
            if (o["skillsSimple"] is JsonValue jSimple && jSimple.TryGetValue(out bool simple))
                _simpleChoice = simple;
            // An empty tree name is ignored. _savedTree is set along with _tree so SaveSettings
            // sees no change and does not rewrite the key.
            if (o["skillsTree"] is JsonValue jTree && jTree.TryGetValue(out string? tree)
                && tree.Length > 0)
                _savedTree = _tree = tree;
            if (o["skillGoalFollow"] is JsonValue jGoal && jGoal.TryGetValue(out bool goalFollow))
                FollowGoal = goalFollow;
            // The value is a comma list with blanks dropped and entries trimmed, so "a, ,b" adds
            // "a" and "b".
            if (o["skillsLines"] is JsonValue jLines && jLines.TryGetValue(out string? lines))
                foreach (string ticked in lines.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    _lineTicks.Add(ticked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        { /* Unreadable settings; the defaults stay. */ }
    }

    private void SaveSettings()
    {
        string? path = SettingsPath;
        if (path == null) return;
        SaveKey(path, "skillsExplained", Explained);
        // _simpleChoice is nullable and is written only once a choice exists, so an unset choice
        // leaves the key untouched.
        if (_simpleChoice is bool simple) SaveKey(path, "skillsSimple", simple);
        SaveKey(path, "skillGoalFollow", FollowGoal);
        // The tree key is written only when the tree changed since the load or the last save.
        if (_tree != _savedTree)
        {
            SaveKey(path, "skillsTree", _tree);
            _savedTree = _tree;
        }
        // Ticks are sorted ordinally so the saved string does not depend on collection order. An
        // empty set writes null for the key.
        SaveKey(path, "skillsLines", _lineTicks.Count == 0 ? null : string.Join(",", _lineTicks.Order(StringComparer.Ordinal)));
    }

    /// <summary>A span of hours said as minutes, then as rounded hours.</summary>
    internal static string TimeWords(double hours, Func<string, string> T)
    {
        // Worked cases: 0.02 h is 1.2 min, which gives "a minute". 0.25 h gives 15 minutes, kept
        // exact because it is under 20. 0.7 h is 42 min, which rounds to the nearest 5 as 40. 2.3
        // h rounds to the half hour as "2.5 hours". 14.6 h becomes "15 hours".
        double minutes = hours * 60;
        if (minutes < 1.5) return T("a minute");
        if (minutes < 90) return string.Format(T("{0} minutes"),
            Math.Round(minutes < 20 ? minutes : Math.Round(minutes / 5) * 5));
        return hours < 10 ? string.Format(T("{0:0.#} hours"), Math.Round(hours * 2) / 2)
                          : string.Format(T("{0:N0} hours"), Math.Round(hours));
    }

    /// <summary>A tier as the player means it: the starter ship is T0, a bigger hull T1 and up.</summary>
    internal static string TierWords(int tier, Func<string, string> T) =>
        tier > 0 ? string.Format(T("T{0} (your ship's tier)"), tier) : T("T0 (your starter ship)");

    /// <summary>The panel line for a tree's next skill: the XP still to go, plus an estimate from the
    /// earn rate at the given tier.</summary>
    internal static string NextLine(SkillSet skills, SkillDef? target, bool chosen, int tier,
                                    Func<string, string> T, string treeName)
    {
        if (target == null) return string.Format(T("{0}: nothing to train here yet."), treeName);
        SkillCatalog c = skills.Catalog;
        // The next rank is capped at MaxRank, so a maxed skill reports its top rank. Remaining XP
        // is clamped at zero when progress already exceeds the cost. Example: rank 2 of 5 targets
        // rank 3. A cost of 1200 with 300 progress leaves 900.
        int rank = Math.Min(target.MaxRank, skills.Rank(target.Id) + 1);
        long left = Math.Max(0L, c.Cost(target, rank) - skills.Progress(target.Id));
        // Hours are the remaining XP over the tier's hourly rate. For example, 900 XP at 600 per
        // hour is 1.5 h, which reads as "1.5 hours" because 90 minutes is not under 90.
        string when = TimeWords(left / c.RatePerHour(tier), T);
        return string.Format(T(chosen
            ? "In training: {0} rank {1}, {2:N0} XP to go, about {3} at {4}."
            : "Next: {0} rank {1}, {2:N0} XP to go, about {3} at {4}."),
            Loc.Name(skills.NameOf(target)), rank, left, when, TierWords(tier, T));
    }

    /// <summary>The name of the pirate faction whose tree is open, or null.</summary>
    internal static string? PirateFactionOf(Contracts.StandingView? standing)
    {
        // A standing row counts when the player is a member, or when its level reaches the level
        // PiracySkills needs for gate 1. The name falls back to "Tithers" when Find or its
        // ShortName gives null.
        Contracts.FactionStandingInfo? row = standing?.Factions.FirstOrDefault(f =>
            f.Faction == "tithers" && (f.Member || (So.Sim.Social.StandingLevel)f.Level >= So.Sim.Skills.PiracySkills.Needed(1)));
        return row == null ? null : Loc.Name(So.Sim.Social.Factions.Find("tithers")?.ShortName ?? "Tithers");
    }

    /// <summary>A pirate skill's gate by level: what standing opens it, for the panel and the detail box.</summary>
    internal static string PirateLevelWord(SkillDef def, Func<string, string> T) =>
        So.ClientCore.GameClient.LevelName((Contracts.StandingLevelCode)PiracySkills.Needed(PiracySkills.LevelOf(def)));

    /// <summary>
    /// Maps the skill's piracy level to a fixed sentence. Any level other than 1 to 4 falls to the
    /// Chartered line.
    /// </summary>
    internal static string UnlockLine(SkillDef def, Func<string, string> T) => PiracySkills.LevelOf(def) switch
    {
        1 => T("Unlocks at Known standing with a pirate faction, or by joining one."),
        2 => T("Unlocks at Trusted standing with a pirate faction, or Known as a member."),
        3 => T("Unlocks at Bonded standing with a pirate faction, or Trusted as a member."),
        4 => T("Unlocks at Sworn standing with a pirate faction, or Bonded as a member."),
        _ => T("Unlocks at Chartered standing with a pirate faction, or Sworn as a member.")
    };

    /// <summary>
    /// The tooltip text that explains the estimate shown by NextLine.
    /// </summary>
    private string NextTip() => T("About how long this takes. XP comes from what you do and nothing is spent; bigger ships earn it faster. T0 is the starter ship, T1 and up are bigger hulls.");

    private void DrawExplainer(UiContext ui, UiFont body, UiFont small, UiFont tiny, UiRect graph)
    {
        float scale = ui.Scale;
        float pad = 16 * scale;
        // Card width is 640 scaled, shrunk to leave 12 scaled units on each side of the graph. At
        // scale 1 with a graph 500 wide, the card is 476 wide and the text is 444 wide.
        float cardW = MathF.Min(640 * scale, graph.W - 24 * scale);
        float inner = cardW - 2 * pad;

        // The text, wrapped once here so the height measured and the height drawn are the same list.
        List<string> intro = small.Wrap(T("You earn experience (XP) by doing things: mining earns Mining XP, fighting earns Weapons XP. Each tree has one skill in training, and the XP you earn in that tree goes into it until the next rank lands. Nothing is spent and nothing is lost: switch the skill in training whenever you like and the progress you made stays where it was. If you do not choose, the game picks the cheapest next skill for you."), inner);
        List<string> dim = small.Wrap(T("Every skill is shown, so you can plan how you want to play. New pilots start in the Simple view, where families you have not started fold to one line; All opens them all."), inner);
        // Legend text wraps 90 units narrower because the sample glyphs take the column before the
        // text, which is drawn at x + 90.
        List<List<string>> legend = new[]
        {
            T("Squares show the ranks you have learned."),
            T("The orange diamond marks a quick skill for your first hours."),
            T("Small nodes under a family are the skills it needs from other trees. Click one to go there."),
            T("The gold Next tag is where your XP goes now.")
        }.Select(l => small.Wrap(l, inner - 90 * scale)).ToList();

        float buttonH = 34 * scale;
        // This sum must match the drawing steps below term for term. If a gap changes there but
        // not here, the button lands outside the card. Each legend row counts at least one line
        // plus 4 scaled units.
        float cardH = pad + body.LineHeight + 8 * scale
            + intro.Count * small.LineHeight + 8 * scale
            + legend.Sum(l => MathF.Max(l.Count * small.LineHeight, small.LineHeight + 4 * scale) + 6 * scale)
            + dim.Count * small.LineHeight + 10 * scale
            + buttonH + pad;
        UiRect card = new(
            MathF.Round(graph.X + (graph.W - cardW) / 2),
            MathF.Round(graph.Y + MathF.Max(8 * scale, (graph.H - cardH) / 3)),
            cardW, cardH);
        ui.Draw.RoundRect(card, 8 * scale, Theme.Backing(250));
        ui.Draw.RoundBorder(card, 8 * scale, 2 * scale, Theme.Accent);
        ui.Block(card); // a click inside stays on the card, not the tree behind

        float x = card.X + pad;
        float y = card.Y + pad;
        ui.Label(body, x, y, T("How skills grow"), Theme.Accent);
        y += body.LineHeight + 8 * scale;
        foreach (string line in intro)
        {
            ui.Label(small, x, y, line, Theme.Text);
            y += small.LineHeight;
        }
        y += 8 * scale;

        for (int row = 0; row < legend.Count; row++)
        {
            List<string> lines = legend[row];
            float rowH = MathF.Max(lines.Count * small.LineHeight, small.LineHeight + 4 * scale);
            Vector2 sample = new(x + 8 * scale, y + small.LineHeight / 2f);
            switch (row)
            {
                case 0: // four pips, two of them learned, drawn the way the tree does
                    for (int pip = 0; pip < 4; pip++)
                    {
                        UiRect sq = new(x + pip * 14 * scale, sample.Y - 4 * scale, 8 * scale, 8 * scale);
                        if (pip < 2) ui.Draw.Rect(sq, Theme.Accent);
                        else ui.Draw.Border(sq, MathF.Max(1, scale), Theme.TextDim);
                    }
                    break;
                case 1:
                    Icons.Diamond(ui.Draw, new(x + 12 * scale, sample.Y), 4 * scale, Theme.Warning, true);
                    break;
                case 2:
                    // A sample of the small cross-tree node, drawn with the same Chip call the
                    // tree uses.
                    Chip(ui, tiny, new(x, y, 78 * scale, tiny.LineHeight + 2 * scale),
                        T("SURV"), Theme.Warning, 1);
                    break;
                default: // the gold Next tag, drawn the way the tree's headers draw it
                    UiRect tag = new(x, y, 40 * scale, tiny.LineHeight + 2 * scale);
                    ui.Draw.RoundRect(tag, 3 * scale, DrawList.WithAlpha(Theme.Fuel, 0.22f));
                    ui.Draw.RoundBorder(tag, 3 * scale, MathF.Max(1, scale), Theme.Fuel);
                    ui.Label(tiny, tag.X + 4 * scale, tag.Y + 1 * scale, T("Next"), Theme.Fuel);
                    break;
            }
            foreach (string line in lines)
            {
                ui.Label(small, x + 90 * scale, y, line, Theme.TextDim);
                y += small.LineHeight;
            }
            // Short rows are padded up to rowH so a one-line row still leaves room for its sample,
            // then a 6-unit gap follows, as in the height sum.
            y += MathF.Max(0, rowH - lines.Count * small.LineHeight) + 6 * scale;
        }
        foreach (string line in dim)
        {
            ui.Label(small, x, y, line, Theme.TextDim);
            y += small.LineHeight;
        }
        y += 10 * scale;

        float buttonW = small.Measure(T("Got it")) + 40 * scale;
        // Closing hides the card and marks it explained. Saving at once keeps it hidden next
        // session.
        if (ui.Button("skills.explainer.close", new UiRect(card.Right - pad - buttonW, y, buttonW, buttonH), T("Got it"), small, 6 * scale, true, Theme.Accent))
        {
            _explainer = false;
            Explained = true;
            SaveSettings();
        }
        // The reopen hint is fitted into the width left of the button, so it never runs under it.
        ui.Label(tiny, x, y + (buttonH - tiny.LineHeight) / 2, Hud.Fit(tiny, T("Open this again with the ? button at the top."), card.W - 2 * pad - buttonW - 16 * scale), Theme.TextDim);
    }

    internal string TailText(SkillCatalog c, SkillDef def, int rank)
    {
        string perRank = string.Format(T("{0} each rank."), c.TailSteps(def));
        string capText = string.Format(T("At rank {0}: {1}"), def.MaxRank,
            KeyBindings.Expand(T(RankText(def, def.MaxRank))));
        // The "Now" part appears only for ranks inside the tail range. With TailFrom 4 and MaxRank
        // 10, rank 6 shows per-rank, now and cap text, while rank 3 or rank 10 shows only per-rank
        // and cap text.
        if (rank < def.TailFrom || rank >= def.MaxRank) return perRank + " " + capText;
        return perRank + " "
            + string.Format(T("Now: {0}"), KeyBindings.Expand(T(RankText(def, rank)))) + " "
            + capText;
    }

    /// <summary>A rank's line, its tokens filled at that rank: the authored line, or the tail line past the designed ranks.</summary>
    internal static string RankText(SkillDef def, int rank) =>
        SkillCatalog.FillTokens(rank >= 1 && rank <= def.Ranks.Count ? def.Ranks[rank - 1] : def.TailLine, def, rank);

    /// <summary>
    /// True when any effect that grows past the designed ranks (a nonzero Tail) feeds a stat the
    /// skill set reports as at its limit.
    /// </summary>
    internal static bool TailAtLimit(SkillSet skills, SkillDef def) =>
        def.Effects.Any(e => e.Tail != 0 && skills.AtLimit(e.Stat));

    /// <summary>A skill's level line: the family's own word where it has one, Basic for a granted
    /// skill, otherwise a word for its depth.</summary>
    private string LevelWords(SkillDef def) => T(def.Level.Length > 0 ? def.Level
        : def.Granted ? "Basic" : LevelNames[Math.Clamp(def.Depth, 1, 5) - 1]);
}
