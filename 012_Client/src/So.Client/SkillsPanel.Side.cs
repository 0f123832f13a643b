/*
 * Holds the skill page's per-panel state and the static table of coloured skill lines, and draws
 * the detail column for one chosen skill. DrawSide stacks text top-down, threading one y cursor by
 * ref through Wrapped, which drops whatever would cross a bottom edge kept above a reserved button
 * strip. The column shows name and meta, a status and XP meter, the route to the path's rank, an
 * optional link button, a row per rank plus a tail row, then line and class notes. The pin and
 * train buttons are drawn in the strip. Clicking pin rewrites Goal and sets GoalChanged, clicking
 * the link stores _linkRequest and closes the panel, and a train click comes back as DrawSide's
 * return value.
 */
using So.ClientCore;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// The skill page: the tabbed tree map on one side, the chosen skill's ranked tiers and requirements on
/// the other.
/// </summary>
internal sealed partial class SkillsPanel : IFullPanel
{
    /// <summary>
    /// Starts on "flight", the first id in TabOrder.
    /// </summary>
    private string _tree = "flight";

    /// <summary>
    /// What the text box holds this frame.
    /// </summary>
    private string _query = "";

    /// <summary>
    /// The tab before this one.
    /// </summary>
    private string _lastTab = "";

    /// <summary>
    /// Which lines the map has folded away instead of simply scrolled past.
    /// </summary>
    private readonly HashSet<string> _lineTicks = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether the map is live: a dropped line offers no links, so the row says why.
    /// </summary>
    public bool Online { get; set; } = true;

    /// <summary>
    /// The line names whose links are legible, with the words shown for them.
    /// </summary>
    public Dictionary<string, string> LineStanding { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The query and skill set the search last ran against and what it found, reused while neither moved.
    /// </summary>
    private (string Query, SkillSet? Skills, List<ClientCore.SkillMatch> Found, List<SkillDef> Missing) _foundCache =
        ("", null, new List<ClientCore.SkillMatch>(), new List<SkillDef>());

    /// <summary>The translation function.</summary>
    public Func<string, string> T { get; init; } = Loc.Translator;

    private double _goalLineAt = double.NegativeInfinity;

    /// <summary>
    /// Each line the player has opened or shut on their own.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether a goal in another tree pulls the page to that tree.
    /// </summary>
    public bool FollowGoal { get; set; } = true;

    /// <summary>
    /// Lines the player has shut against the goal.
    /// </summary>
    private readonly HashSet<string> _followPaused = new(StringComparer.Ordinal);

    /// <summary>Each skill's path at each depth that was asked for, kept per depth because the goal's depth moves with the pinned rank.</summary>
    private readonly Dictionary<(string Skill, int Depth), SkillPath> _paths = new();

    /// <summary>
    /// When <see cref="_paths" /> was filled.
    /// </summary>
    private long _pathsAt = long.MinValue;

    private string _savedTree = "";

    internal static readonly string[] LevelNames = { "Basic", "Trained", "Advanced", "Expert", "Master", "Capital" };

    private static readonly string[] TabOrder =
        { "flight", "weapons", "mining", "commerce", "survey", "salvage", "manufacturing", "leadership", "remote", "science" };

    /// <summary>
    /// Four lines; hacking has empty unlock and standing texts, while the others' StandingText
    /// carries a {0} slot meant for string.Format.
    /// </summary>
    internal static readonly SkillLine[] Lines =
    {
        new("piracy", "Piracy",
            "Colour the piracy skills' links: dirty work, rigged gear, running from the law. They train with pirate standing.",
            "piracy missions and pirate standing",
            "You stand with the {0}: the piracy links are coloured by themselves."),
        new("hacking", "Hacking",
            "Colour the hacking skills' links: computers, stealth and intrusion. Every pilot may learn them.",
            "", ""),
        new("machine", "Machine",
            "Colour the machine line's links: Calcine technology, lattice and swarm. It opens for Calcine pilots, on a Calcine hull, or with the Calcine.",
            "Calcine origin, a Calcine hull, or Calcine membership or standing",
            "{0}: the machine line is open to you, and its links are coloured."),
        new("living", "Living",
            "Colour the living line's links: Ossari technology, grown and fed. It opens for Ossari pilots, on a grown hull, with the Ossari, or with living-hull science.",
            "Ossari origin, a grown hull, Ossari membership or standing, or living-hull science",
            "{0}: the living line is open to you, and its links are coloured."),
    };

    /// <summary>
    /// A coloured line of skills, with the text that says how it unlocks.
    /// </summary>
    internal sealed record SkillLine(string Id, string Label, string Tip, string UnlockText, string StandingText)
    {
        /// <summary>
        /// Translated on each call rather than stored, so the text follows whatever language T
        /// gives at draw time.
        /// </summary>
        public string Unlock(Func<string, string> t) => t(UnlockText);
    }

    internal sealed partial record Place(int Col, int Lane, int Sub);

    /// <summary>
    /// Draws the chosen skill's side of the page and returns the id of the skill to train, if the player
    /// asked for one.
    /// </summary>
    private string? DrawSide(UiContext ui, UiFont body, UiFont small, UiFont tiny, UiRect side, SkillSet skills,
        SkillDef def, SkillPath path, string targetId, ref string? hoverText)
    {
        // Layout keeps a strip at the bottom for the button row: at scale 1, pad is 12 and buttonH
        // 34, so text must end by side.Bottom - 12 - 34 - 8, i.e. 54 px above the edge.
        SkillCatalog catalog = skills.Catalog;
        float scale = ui.Scale;
        float pad = 12f * scale;
        float x = side.X + pad;
        float w = side.W - 2f * pad;
        float y = side.Y + pad;
        float buttonH = 34f * scale;
        float bottom = side.Bottom - pad - buttonH - 8f * scale;
        int rank = skills.Rank(def.Id);
        SkillLine? line = LineOf(def.Line);
        string? train = null;

        // The clip keeps wrapped text inside the column; it is popped before the buttons, which
        // sit below bottom anyway.
        ui.Draw.PushClip(side);
        // First throws if no catalog tree has def.Tree as its id, so every skill must name a tree
        // in its catalog.
        SkillTree tree = catalog.Trees.First(t => t.Id == def.Tree);
        Wrapped(ui, body, Loc.Name(skills.NameOf(def)), Theme.Accent, 0f, x, w, bottom, ref y);

        // Only the class part is lower-cased: "{0} class" with "Hacking" becomes "hacking class",
        // giving for example "<tree> · <level> · starter · hacking class".
        string meta = Loc.Name(tree.Name) + " · " + LevelWords(def)
            + (def.Starter ? " · " + T("starter") : "")
            + (LineOf(def.Class) is { } classLine
                ? " · " + string.Format(T("{0} class"), T(classLine.Label)).ToLowerInvariant()
                : "");
        // Taken before Wrapped moves y, and one tiny line tall, so only the first line of the meta
        // text reacts to hover with the level tip.
        var metaRect = new UiRect(x, y, w, tiny.LineHeight);
        Wrapped(ui, tiny, meta, Theme.TextDim, 0f, x, w, bottom, ref y);
        if (ui.Hovered(metaRect))
            hoverText = LevelTip(catalog, ColumnOf(def));
        y += 2f * scale;

        string summary = skills.SummaryOf(def);
        if (!string.IsNullOrEmpty(summary))
            Wrapped(ui, small, KeyBindings.Expand(summary), Theme.TextDim, 0f, x, w, bottom, ref y);
        y += 4f * scale;

        // The first matching case wins: an unreleased line skill is checked before unlocks, and
        // Maxed before the training target, so a maxed target reads "Learned". An unreleased line
        // skill with Arrives 30 or more reads "Coming later"; with 29 it names how the line
        // unlocks.
        string status;
        uint statusColor;
        if (line != null && !def.Live)
        {
            status = def.Arrives >= 30
                ? T("Coming later")
                : string.Format(T("Locked: unlocks through {0}"), line.Unlock(T));
            statusColor = Theme.TextDim;
        }
        else if (!skills.Unlocked(def))
        {
            status = string.Format(T("Locked: needs {0} pirate standing"), PirateLevelWord(def, T));
            statusColor = Theme.Warning;
        }
        else if (!def.Live)
        {
            status = HomeText(def.Home, T);
            statusColor = Theme.Warning;
        }
        else if (skills.Maxed(def))
        {
            status = T("Learned");
            statusColor = Theme.Good;
        }
        else if (def.Id == targetId)
        {
            status = T("Training: this tree's XP goes here");
            statusColor = Theme.Good;
        }
        else if (skills.Trainable(def))
        {
            status = T("Ready to train");
            statusColor = Theme.Text;
        }
        else
        {
            status = T("Needs the route below");
            statusColor = Theme.Warning;
        }
        Wrapped(ui, small, string.Format(T("Rank {0} of {1}"), rank, def.MaxRank) + " · " + status, statusColor, 0f,
            x, w, bottom, ref y);

        // Shown only for a live skill with ranks left; the meter fills by progress over the next
        // rank's cost, so 1,500 of 6,000 XP draws a quarter bar.
        if (def.Live && !skills.Maxed(def))
        {
            long cost = catalog.Cost(def, rank + 1);
            long progress = skills.Progress(def.Id);
            Wrapped(ui, small, string.Format(T("{0:N0} / {1:N0} XP to rank {2}"), progress, cost, rank + 1), Theme.Text, 0f,
                x, w, bottom, ref y);
            ui.Meter(new UiRect(x, y + 2f * scale, w, 5f * scale), (double)progress / cost, Theme.Accent);
            y += 10f * scale;
        }
        y += 4f * scale;

        if (path.Reached)
        {
            Wrapped(ui, small, T("You have this rank."), Theme.Good, 0f, x, w, bottom, ref y);
        }
        else
        {
            // Format slots are name, rank, total XP, then step count; the single-step text leaves
            // out {3} to read "1 skill".
            string routeFormat = path.Steps.Count == 1
                ? T("To get {0} {1}: train 1 skill, {2:N0} XP in all.")
                : T("To get {0} {1}: train {3} skills, {2:N0} XP in all.");
            string route = string.Format(routeFormat, Loc.Name(skills.NameOf(def)), path.Rank, path.TotalXp, path.Steps.Count);
            Wrapped(ui, small, route, path.Arrives > 0 ? Theme.Warning : Theme.Accent, 0f, x, w, bottom, ref y);

            // With nothing waiting on a later release, an hours estimate is total XP divided by
            // the catalog rate for the current Tier; otherwise the waiting part's home text
            // replaces the estimate.
            if (path.Arrives == 0)
                Wrapped(ui, tiny, string.Format(T("About {0} of play at {1}."),
                        TimeWords(path.TotalXp / catalog.RatePerHour(Tier), T), TierWords(Tier, T)),
                    Theme.TextDim, 0f, x, w, bottom, ref y);
            else
                Wrapped(ui, tiny, string.Format(T("Part of it waits: {0}."), HomeText(path.Home, T)), Theme.Warning, 0f,
                    x, w, bottom, ref y);

            // Before each step the loop checks room for two tiny lines, so the "and N more" note
            // itself still fits. N counts the step not drawn: with 7 steps and no room at step 5,
            // it reads "and 3 more".
            int number = 1;
            foreach (PathStep step in path.Steps)
            {
                if (y + 2f * tiny.LineHeight > bottom)
                {
                    Wrapped(ui, tiny, string.Format(T("and {0} more"), path.Steps.Count - number + 1), Theme.TextDim, 0f,
                        x, w, bottom, ref y);
                    break;
                }
                // The tree tag is added only for steps outside this skill's tree; First again
                // throws on an unknown tree id.
                string where = step.Skill.Tree != def.Tree
                    ? " (" + T(TreeShort(catalog.Trees.First(t => t.Id == step.Skill.Tree))) + ")"
                    : "";
                // A single rank prints alone, a span prints as a range: from 2 to 3 gives "3",
                // from 1 to 4 gives "2-4".
                string ranks = step.FromRank + 1 == step.ToRank ? $"{step.ToRank}" : $"{step.FromRank + 1}-{step.ToRank}";
                string label = $"{number}. {Loc.Name(skills.NameOf(step.Skill))}{where} {string.Format(T("rank {0}"), ranks)}";
                // A step not yet live shows where it comes from instead of its XP, and its label
                // turns to the warning colour.
                string stepCost = !step.Skill.Live
                    ? HomeTag(step.Skill.Home, T)
                    : string.Format(T("{0:N0} XP"), step.Xp);
                // The label is trimmed to leave the right-aligned cost plus a 10 px gap.
                ui.Label(tiny, x, y, Hud.Fit(tiny, label, w - tiny.Measure(stepCost) - 10f * scale),
                    step.Skill.Live ? Theme.Text : Theme.Warning);
                ui.Label(tiny, side.Right - pad - tiny.Measure(stepCost), y, stepCost, Theme.TextDim);
                y += tiny.LineHeight + 1f * scale;
                number++;
            }
        }
        y += 6f * scale;

        // A link button appears only when the skill has a non-default link and at least 28 scaled
        // px remain above bottom.
        SkillLink link = SkillLinks.Of(def);
        if (link != default && y + 28f * scale < bottom)
        {
            string? blocked = SkillLinks.Blocked(link, Online, Docked, T);
            string opens = string.Format(T("Opens: {0}"), SkillLinks.Label(link, T));
            var linkRect = new UiRect(x, y, w, small.LineHeight + 10f * scale);
            // The button is disabled while SkillLinks.Blocked gives a reason; the reason goes into
            // the accessible name and the hover text, not the caption.
            if (ui.Named(blocked == null ? opens : opens + ". " + blocked)
                .Button("skills.link." + def.Id, linkRect, Hud.Fit(small, opens, w - 12f * scale), small, 5f * scale,
                    blocked == null, null))
            {
                _linkRequest = link;
                Close();
            }
            if (blocked != null && ui.Hovered(linkRect))
                hoverText = blocked;
            y += linkRect.H + 6f * scale;
        }

        // One row per defined rank, stopping once y reaches bottom: "+" for ranks held, ">" for
        // the next one, blank after. A granted skill's rank 1 shows "granted" instead of a price.
        for (int r = 1; r <= def.Ranks.Count && y < bottom; r++)
        {
            bool have = r <= rank;
            bool next = r == rank + 1;
            string mark = have ? "+" : next ? ">" : " ";
            string price = r == 1 && def.Granted ? T("granted") : string.Format(T("{0:N0} XP"), catalog.Cost(def, r));
            ui.Label(tiny, x, y, mark + " " + string.Format(T("Rank {0}"), r),
                have ? Theme.Good : next ? Theme.Accent : Theme.TextDim);
            ui.Label(tiny, side.Right - pad - tiny.Measure(price), y, price, Theme.TextDim);
            y += tiny.LineHeight;
            Wrapped(ui, small, KeyBindings.Expand(T(def.Ranks[r - 1])), have || next ? Theme.Text : Theme.TextDim,
                14f * scale, x, w, bottom, ref y);
            y += 2f * scale;
        }

        // Ranks from TailFrom up to MaxRank share one row. Its price is the cost of the next rank
        // in that span: with TailFrom 6, rank 3 prices rank 6 and rank 7 prices rank 8, and at
        // MaxRank it reads "learned".
        if (def.TailFrom > 0 && y < bottom)
        {
            bool inTail = rank >= def.TailFrom;
            bool nextTail = rank + 1 >= def.TailFrom && rank < def.MaxRank;
            string range = string.Format(T("Ranks {0}-{1}"), def.TailFrom, def.MaxRank);
            string price = rank < def.MaxRank
                ? string.Format(T("{0:N0} XP"), catalog.Cost(def, Math.Max(def.TailFrom, rank + 1)))
                : T("learned");
            string mark = inTail ? "+" : nextTail ? ">" : " ";
            ui.Label(tiny, x, y, mark + " " + range, inTail ? Theme.Good : nextTail ? Theme.Accent : Theme.TextDim);
            ui.Label(tiny, side.Right - pad - tiny.Measure(price), y, price, Theme.TextDim);
            y += tiny.LineHeight;
            Wrapped(ui, small, TailText(catalog, def, rank), inTail || nextTail ? Theme.Text : Theme.TextDim,
                14f * scale, x, w, bottom, ref y);
            // The limit warning needs at least one rank, so an untrained skill never shows it.
            if (rank > 0 && TailAtLimit(skills, def))
                Wrapped(ui, small, T("Your total is at the limit: more ranks add nothing until it falls."), Theme.Warning,
                    14f * scale, x, w, bottom, ref y);
            y += 2f * scale;
        }

        // Gates lists what this skill is needed for, in dim text; Gate is a requirement sentence
        // shown as a warning.
        if (def.Gates.Length > 0)
            Wrapped(ui, tiny, T("Needed for") + ": " + T(def.Gates), Theme.TextDim, 0f, x, w, bottom, ref y);
        if (def.Gate.Length > 0)
            Wrapped(ui, tiny, T(def.Gate) + ".", Theme.Warning, 0f, x, w, bottom, ref y);

        // Class notes are tinted with the class's own line colour at 0.95 alpha.
        if (def.Class == HackingClass)
        {
            Wrapped(ui, tiny, def.IsPiracy
                    ? T("Hacking class: computers, stealth and intrusion. This one belongs to the piracy line too.")
                    : T("Hacking class: computers, stealth and intrusion. Every pilot may learn it."),
                DrawList.WithAlpha(LineColor(HackingClass), 0.95f), 0f, x, w, bottom, ref y);
        }
        if (def.Class == PiracyLine)
        {
            Wrapped(ui, tiny, T("Piracy class. Once trained it is yours, whatever your alignment."),
                DrawList.WithAlpha(LineColor(PiracyLine), 0.95f), 0f, x, w, bottom, ref y);
            // Only these three manufacturing ids add the note on where rigs are made.
            if (def.Id is "manufacturing.jury_rigging" or "manufacturing.cheap_substitutes" or "manufacturing.master_rigger")
                Wrapped(ui, tiny, T("Rigs are made at pirate bases or in your own hangar."),
                    DrawList.WithAlpha(LineColor(PiracyLine), 0.95f), 0f, x, w, bottom, ref y);
        }

        // Only one note family shows: piracy, when the skill is piracy and live, comes before tech
        // lines, which come before any other line.
        if (def.IsPiracy && def.Live)
        {
            Wrapped(ui, tiny, UnlockLine(def, T), skills.Unlocked(def) ? Theme.TextDim : Theme.Warning, 0f,
                x, w, bottom, ref y);
            if (skills.Unlocked(def) && rank == 0)
            {
                string? faction = PirateFaction;
                Wrapped(ui, tiny, faction != null
                        ? string.Format(T("Unlocked: you stand with the {0}."), faction)
                        : T("Unlocked."),
                    Theme.Good, 0f, x, w, bottom, ref y);
            }
        }
        else if (TechLines.IsTechLine(def.Line) && line != null)
        {
            uint lineColor = DrawList.WithAlpha(LineColor(def.Line), 0.95f);
            Wrapped(ui, tiny, string.Format(T("{0} line. Every pilot may learn it once it is relevant: {1}."),
                    T(line.Label), line.Unlock(T)),
                lineColor, 0f, x, w, bottom, ref y);
            // A non-null TechReason means the line is open and says why; the "not open" warning
            // appears only while no rank is held.
            string? reason = skills.TechReason(def.Line);
            if (reason != null)
                Wrapped(ui, tiny, string.Format(T("Unlocked: {0}."), TechReasonWords(def.Line, reason, T)), Theme.Good, 0f,
                    x, w, bottom, ref y);
            else if (rank == 0)
                Wrapped(ui, tiny, T("Not open to you yet."), Theme.Warning, 0f, x, w, bottom, ref y);
        }
        else if (line != null)
        {
            Wrapped(ui, tiny, string.Format(T("Unlocked by {0}."), line.Unlock(T)), Theme.TextDim, 0f, x, w, bottom, ref y);
        }

        // Always the last text line, if room remains above bottom.
        Wrapped(ui, tiny, T("Trained by") + ": " + T(TrainedBy(def.Tree)), Theme.TextDim, 0f, x, w, bottom, ref y);
        // Popped here so the buttons below, in the reserved strip, are not clipped.
        ui.Draw.PopClip();

        // Pinned only when the goal names this skill and the same rank as the path, so the same
        // skill at another depth counts as unpinned.
        bool pinned = Goal is { } goal && goal.Item1 == def.Id && goal.Item2 == path.Rank;
        // The pin button vanishes (width 0) once the rank is reached, unless it is the pinned
        // goal, which must stay unpinnable. Its width fits the longer of the two captions, so it
        // doesn't resize when toggled.
        float pinW = path.Reached && !pinned
            ? 0f
            : MathF.Max(small.Measure(T("Pin as goal")), small.Measure(T("Unpin"))) + 24f * scale;
        var pinRect = new UiRect(side.Right - pad - pinW, side.Bottom - pad - buttonH, pinW, buttonH);
        if (pinW > 0f
            && ui.Named(pinned ? T("Unpin the goal from the HUD") : T("Pin this route to the HUD as a goal"))
                .Button("skills.pin." + def.Id, pinRect, pinned ? T("Unpin") : T("Pin as goal"), small, 6f * scale, true,
                    pinned ? Theme.Good : (uint?)null))
        {
            // A click toggles between clearing the goal and pinning this skill at the path's rank;
            // GoalChanged marks the change for the code that reads it.
            Goal = pinned ? null : (def.Id, path.Rank);
            GoalChanged = true;
        }
        if (pinW > 0f && ui.Hovered(pinRect))
            hoverText = pinned ? T("Unpin the goal from the HUD.") : T("Shows this route and the XP left on your screen.");

        // The train button takes the width left after the pin button and an 8 px gap, or the full
        // width when pin is hidden.
        var trainRect = new UiRect(x, side.Bottom - pad - buttonH, w - (pinW > 0f ? pinW + 8f * scale : 0f), buttonH);
        // A skill that is already the training target and still trainable gets a bordered "In
        // training" label instead of a button, so nothing can be clicked.
        if (def.Id == targetId && skills.Trainable(def))
        {
            ui.Draw.RoundBorder(trainRect, 6f * scale, MathF.Max(1f, scale), Theme.Good);
            string inTraining = T("In training");
            ui.Label(small, trainRect.X + (trainRect.W - small.Measure(inTraining)) / 2f,
                trainRect.Y + (trainRect.H - small.LineHeight) / 2f, inTraining, Theme.Good);
        }
        else
        {
            // The skill to train is this one if it is trainable, else the first trainable skill
            // along the path in step order, else null.
            SkillDef? first = skills.Trainable(def)
                ? def
                : path.Steps.Select(p => p.Skill).FirstOrDefault(s => skills.Trainable(s));
            // With nothing trainable the caption explains why: learned, pirate standing still
            // needed, or one of three fallbacks. Otherwise it names this skill or the first path
            // step.
            string caption = first == null
                ? skills.Maxed(def)
                    ? T("Learned")
                    : def.IsPiracy && def.Live && !skills.Unlocked(def)
                        ? string.Format(T("Needs {0} pirate standing"), PirateLevelWord(def, T))
                        : T(def.IsPiracy ? "Unlocks through piracy" : line != null ? "Not trainable yet" : "Nothing to train yet")
                : first == def
                    ? T("Train this")
                    : string.Format(T("Train the first step: {0}"), Loc.Name(skills.NameOf(first)));
            // Disabled when first is null; the extra null test keeps the click from ever reaching
            // first.Id without a skill.
            if (ui.Button("skills.train." + def.Id, trainRect, Hud.Fit(small, caption, trainRect.W - 16f * scale), small,
                    6f * scale, first != null, null)
                && first != null)
            {
                train = first.Id;
            }
        }
        // Null unless the train button was clicked this frame.
        return train;
    }

    /// <summary>Text wrapped to the width less the indent, drawn line under line from y while it
    /// stays above the bottom.</summary>
    private static void Wrapped(UiContext ui, UiFont font, string text, uint colour, float indent,
                                float x, float w, float bottom, ref float y)
    {
        // Lines are drawn in order until one would cross bottom; it and everything after it are
        // dropped, and y moves only for lines drawn. The indent shrinks the wrap width and shifts
        // x by the same amount.
        foreach (var line in font.Wrap(text, w - indent))
        {
            if (y + font.LineHeight > bottom) return;
            ui.Label(font, x + indent, y, line, colour);
            y += font.LineHeight;
        }
    }
}
