using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

internal sealed partial class SkillsPanel : IFullPanel
{
    /// <summary>The path to settings.json, where the panel saves its settings.</summary>
    public string SettingsPath { get; set; }
    internal void ShowExplainer() { _explainer = true; }
    public bool Explained { get; set; }                 // explainer seen at least once

    /// <summary>Draws the route to the goal as a graph: one lane per tree, one column per step, each box
    /// marked for what is held, started, or the goal itself, with the ordered plan down the right.
    /// Arrows run from a prerequisite to what it opens.</summary>
    private string DrawRoute(UiContext ui, UiFont body, UiFont small, UiFont tiny, UiRect area,
                             SkillSet skills, ref string hoverText)
    {
        float s = ui.Scale;
        var c = skills.Catalog;
        var target = RouteTarget(skills);
        var goalDef = target == null ? null : c.Find(target);
        if (goalDef == null)
        {
            ui.Label(body, area.X, area.Y, T("Pick a goal with the search above."), Theme.TextDim);
            return null;
        }
        // The pinned rank counts only when the goal is this skill.
        int goalRank = Goal is { } g && g.MetaId == target ? g.Rank : 0;
        var (nodes, links, path) = RouteOf(skills, target, goalRank);
        // Trees the route touches.
        var touched = path.Steps.Select(p => p.Skill.Tree).Distinct().ToList();

        // ── the goal, as a rank then where it sits in the tree ──
        float bh = body.LineHeight + 16 * s;
        var strip = new UiRect(area.X, area.Y, area.W, bh);
        ui.Draw.RoundRect(strip, 6 * s, Theme.Mix(Theme.Button, Theme.Fuel, 0.08f));
        ui.Draw.RoundBorder(strip, 6 * s, MathF.Max(1, s), Theme.Fuel);
        float tx = strip.X + 14 * s;
        float ty = strip.Y + (bh - body.LineHeight) / 2;
        ui.Label(small, tx, strip.Y + (bh - small.LineHeight) / 2, T("GOAL"), Theme.Fuel);
        tx += small.Measure(T("GOAL")) + 14 * s;
        var head = $"{Loc.Name(skills.NameOf(goalDef))} {path.Rank}";
        ui.Label(body, tx, ty, head, Theme.Fuel);
        tx += body.Measure(head) + 12 * s;
        // Capital wins first, then the skill's own Level text, and otherwise the name for its
        // column.
        var where = $"{T(goalDef.Capital ? "Capital" : goalDef.Level.Length > 0 ? goalDef.Level : LevelNames[ColumnOf(goalDef)])} · {Loc.Name(c.Trees.First(t => t.Id == goalDef.Tree).Name)}";
        ui.Label(small, tx, strip.Y + (bh - small.LineHeight) / 2, where, Theme.TextDim);
        tx += small.Measure(where) + 20 * s;
        string aim;
        if (!path.Reached)
            aim = string.Format(T("{0} skills to train · in {1} trees · {2:N0} XP · about {3} at {4}"),
                path.Steps.Count, touched.Count, path.TotalXp,
                TimeWords(path.TotalXp / c.RatePerHour(Tier), T), TierWords(Tier, T));
        else
            aim = T("You have this rank.");
        // Part of the route may wait elsewhere: say where.
        if (path.Arrives > 0) aim += " · " + string.Format(T("part of it waits: {0}"), HomeText(path.Home, T));
        ui.Label(small, tx, strip.Y + (bh - small.LineHeight) / 2, Hud.Fit(small, aim, strip.Right - 14 * s - tx),
                 path.Arrives > 0 ? Theme.Warning : Theme.Text);

        // The graph on the left, the plan's steps on the right.
        float gy = strip.Bottom + 10 * s;
        // The plan takes 27% of the width, kept between 300*s and 420*s. For example, a width of
        // 1200 at scale 1 gives 324.
        float pw = MathF.Min(MathF.Max(300 * s, area.W * 0.27f), 420 * s);
        var graph = new UiRect(area.X, gy, area.W - pw - 12 * s, area.Bottom - gy);
        var plan = new UiRect(graph.Right + 12 * s, gy, pw, graph.H);
        ui.Draw.RoundRect(graph, 6 * s, Theme.WindowWell(110));
        ui.Draw.RoundRect(plan, 6 * s, Theme.WindowWell(110));

        // ── the whole route at once: one lane per tree, steps run left to right, the goal in glow.
        // Two trained skills on the same step sit on different rows, so every box names its own rank. ──
        var lanes = TabsOf(c).Select(t => t.Item1).Where(touched.Contains).ToList();
        // There is at least one column, so the width division below never divides by zero when
        // there are no nodes.
        int cols = nodes.Count == 0 ? 1 : nodes.Max(n => n.Column) + 1;
        var rowOf = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var lane in lanes)
            foreach (var col in nodes.Where(n => n.Skill.Tree == lane).GroupBy(n => n.Column))
            {
                int at = 0;
                // Within one column of a lane, plan steps take rows in plan order. Held
                // prerequisites have Step 0 and sort as int.MaxValue, so they always fall below
                // the steps still to train.
                foreach (var cell in col.OrderBy(n => n.Step == 0 ? int.MaxValue : n.Step)) cell.Row = at++;
                // A lane is as tall as its most crowded column. For example, columns holding 1, 3
                // and 2 boxes give the lane 3 rows.
                rowOf[lane] = Math.Max(rowOf.GetValueOrDefault(lane), at);
            }
        // The label width fits the widest uppercased short tree name plus 20*s, capped at 140*s.
        // DefaultIfEmpty keeps Max from throwing when there are no lanes.
        float laneLabelW = MathF.Min(140 * s, lanes.Select(l => small.Measure(Loc.Name(TabShort(
            c.Trees.First(t => t.Id == l).Name)).ToUpperInvariant())).DefaultIfEmpty(0).Max() + 20 * s);
        float step = tiny.LineHeight + 10 * s;
        // Columns share the graph's width but never go below 118*s. Past that point vw exceeds the
        // graph, and the view scrolls sideways.
        float colW = MathF.Max(118 * s, (graph.W - laneLabelW - 16 * s) / cols);
        float boxW = colW - 18 * s;
        float boxH = 2 * tiny.LineHeight + 12 * s;
        float pitch = boxH + 10 * s;
        var laneTop = new Dictionary<string, float>(StringComparer.Ordinal);
        float acc = step;
        // Lanes stack down from one header line, each taking its rows times the pitch plus a 14*s
        // gap. acc ends as the full content height, which the wheel, the clamp, the scroll bar and
        // the key's room check all read.
        foreach (var lane in lanes) { laneTop[lane] = acc; acc += rowOf[lane] * pitch + 14 * s; }
        float vw = laneLabelW + cols * colW + 8 * s;       // content, for the wheel's clamp
        // The wheel scrolls vertically only when the lanes overflow the graph's height. Otherwise
        // it pans sideways, so a wide but short route can still scroll.
        if (ui.Hovered(graph) && ui.Wheel != 0)        // vertical when the tree is tall, sideways when wide
        {
            if (acc > graph.H) _routeScroll.Y -= ui.Wheel * 90 * s;
            else _routeScroll.X -= ui.Wheel * 90 * s;
        }
        // The clamp runs every frame, not only on a wheel turn, so a route that shrank cannot
        // leave the view past its end. Max(0, …) keeps the range valid when the content is smaller
        // than the graph.
        _routeScroll = new Vector2(
            Math.Clamp(_routeScroll.X, 0, MathF.Max(0, vw - graph.W)),
            Math.Clamp(_routeScroll.Y, 0, MathF.Max(0, acc - graph.H)));
        // ToDictionary throws on a duplicate id, so each skill may appear in nodes only once. The
        // links below look up both of their ends here.
        var byId = nodes.ToDictionary(n => n.Skill.Id, StringComparer.Ordinal);
        // A node's box: its step's column, its lane's band and its row in it, scrolled.
        UiRect Box(RouteNode n) => new(graph.X + laneLabelW + n.Column * colW + 9 * s - _routeScroll.X,
            graph.Y + laneTop[n.Skill.Tree] + 8 * s + n.Row * pitch - _routeScroll.Y, boxW, boxH);
        ui.Draw.PushClip(graph);
        for (int col = 0; col < cols; col++)
        {
            float cx = graph.X + laneLabelW + col * colW + 9 * s - _routeScroll.X;
            ui.Label(tiny, cx, graph.Y + 4 * s, string.Format(T("STEP {0}"), col + 1), Theme.TextDim);
        }
        foreach (var lane in lanes)
        {
            float ly = graph.Y + laneTop[lane] - _routeScroll.Y;
            float lh = rowOf[lane] * pitch + 14 * s;
            ui.Draw.Rect(new UiRect(graph.X + 4 * s, ly + 4 * s, 3 * s, lh - 8 * s), TreeColour(lane));
            ui.Label(small, graph.X + 14 * s, ly + 8 * s,
                Hud.Fit(small, Loc.Name(TabShort(c.Trees.First(t => t.Id == lane).Name)).ToUpperInvariant(),
                        laneLabelW - 18 * s), TreeColour(lane));
            ui.Draw.Rect(new UiRect(graph.X + 4 * s, ly + lh - 2 * s, graph.W - 8 * s, MathF.Max(1, s)),
                         DrawList.WithAlpha(Theme.PanelEdge, 0.5f));
        }
        foreach (var (a, b) in links)
        {
            var na = byId[a];
            var nb = byId[b];
            var ar = Box(na);
            var br = Box(nb);
            // A link is gold only when both of its ends lie on the costliest chain.
            bool gold = na.Gold && nb.Gold;
            uint col = gold ? Theme.Fuel
                : na.Held ? DrawList.WithAlpha(Theme.Good, 0.55f) : DrawList.WithAlpha(Theme.Text, 0.4f);
            // Forward links run from a right edge to a left edge. A link to the same or an earlier
            // column leaves and enters on right edges, bowed out by 10*s so it runs clear of the
            // boxes between.
            if (na.Column < nb.Column)
                Curve(ui.Draw, new(ar.Right, ar.Y + ar.H / 2), new(br.X, br.Y + br.H / 2),
                      (gold ? 2.4f : 1.1f) * s, col, 0, 0, false);
            else
                Curve(ui.Draw, new(ar.Right, ar.Y + ar.H / 2), new(br.Right, br.Y + br.H / 2),
                      (gold ? 2.4f : 1.1f) * s, col, 0, 10 * s, false);
        }
        foreach (var n in nodes)
        {
            var box = Box(n);
            // Boxes wholly outside the graph are skipped, which also drops their hover and click
            // areas. The clip only hides drawing, not input.
            if (box.Right < graph.X || box.X > graph.Right || box.Bottom < graph.Y || box.Y > graph.Bottom)
                continue;
            bool isGoal = n.Skill.Id == target;
            uint edge = isGoal ? Theme.Fuel : n.Gold ? Theme.Fuel : n.Held ? Theme.Good : n.Started ? Theme.Accent : Theme.ButtonEdge;
            uint fill = n.Held ? Theme.Mix(Theme.Button, Theme.Good, 0.12f)
                : n.Gold ? Theme.Mix(Theme.Button, Theme.Fuel, 0.14f)
                : n.Started ? Theme.Mix(Theme.Button, Theme.Accent, 0.14f) : Theme.Button;
            ui.Draw.RoundRect(box, 4 * s, fill);
            ui.Draw.Rect(new UiRect(box.X, box.Y + 2 * s, 3 * s, box.H - 4 * s), TreeColour(n.Skill.Tree));
            ui.Draw.RoundBorder(box, 4 * s, (isGoal || n.Gold) ? 2 * s : 1 * s, edge);
            if (n.Skill.Class.Length > 0) ui.Draw.RoundBorder(
                new UiRect(box.X + 3 * s, box.Y + 3 * s, box.W - 6 * s, box.H - 6 * s),
                3 * s, 1.4f * s, DrawList.WithAlpha(LineColor(n.Skill.Class), 0.9f));
            var nm = Loc.Name(skills.NameOf(n.Skill));
            // Two lines at most, the rest sliced off by Fit.
            var wrap = tiny.Wrap(nm, box.W - 16 * s);
            // Past two lines, the remaining words join onto the second line and Fit trims them.
            if (wrap.Count > 2)
                wrap = [wrap[0], Hud.Fit(tiny, string.Join(" ", wrap.Skip(1)), box.W - 16 * s)];
            for (int l = 0; l < wrap.Count; l++)
                ui.Label(tiny, box.X + 8 * s, box.Y + 4 * s + l * tiny.LineHeight, wrap[l], isGoal || n.Gold ? Theme.Fuel : Theme.Text);
            // What practice will give: the rank it starts from and the rank it reaches.
            string next = n.Held ? "" : n.FromRank > 0 ? $"{n.FromRank}→{n.ToRank}" : string.Format(T("r{0}"), n.ToRank);
            // Held is a check, not a level token: the plan done marks itself.
            if (n.Held)
                Icons.Check(ui.Draw, new UiRect(box.Right - 14 * s, box.Bottom - 12 * s, 9 * s, 8 * s),
                    1.5f * s, Theme.Good);
            else ui.Label(tiny, box.Right - 6 * s - tiny.Measure(next), box.Bottom - tiny.LineHeight - 3 * s,
                          next, n.Started ? Theme.Accent : Theme.TextDim);
            string tip = n.Held
                ? string.Format(T("{0}: you have it."), nm)
                : string.Format(T("{0}: step {1} of the plan, rank {2}, {3:N0} XP. Click to see it in its tree."),
                                nm, n.Step, n.ToRank, n.Xp);
            // The graph must be hovered as well, because a scrolled box's rectangle can reach past
            // the clip into the strip or the plan.
            if (ui.Hovered(box) && ui.Hovered(graph)) hoverText = tip;
            // Click jumps to the skill's tree and panel, highlighted. Switches view modes too.
            if (ui.Named(tip).ClickArea("skills.route." + n.Skill.Id, box) && ui.Hovered(graph))
            {
                _routeMode = false;
                _tree = n.Skill.Tree;
                _selected = n.Skill.Id;
                _scrollToSelection = true;
            }
        }
        ui.Draw.PopClip();
        ScrollList.Bar(ui, graph, acc, _routeScroll.Y);

        // ── what the colours and the marks mean ──
        float ly2 = graph.Bottom - tiny.LineHeight - 8 * s;
        // Only where the lanes leave room for it.
        if (acc + tiny.LineHeight + 16 * s < graph.H)
        {
            // The key names what the boxes can be marked with.
            float kx = graph.X + 14 * s;
            (string, uint)[] keys = [(T("held"), Theme.Good), (T("started"), Theme.Accent),
                                      (T("to train"), Theme.ButtonEdge), (T("longest chain: it sets the time"), Theme.Fuel)];
            foreach (var (kname, kcol) in keys)
            {
                ui.Draw.RoundBorder(new UiRect(kx, ly2 + 2 * s, 12 * s, tiny.LineHeight - 4 * s), 2 * s, MathF.Max(1, s), kcol);
                ui.Label(tiny, kx + 18 * s, ly2, kname, Theme.TextDim);
                kx += tiny.Measure(kname) + 36 * s;
            }
        }
        // ── the plan, on the right ──
        float px = plan.X + 12 * s;
        float py = plan.Y + 10 * s;
        ui.Label(small, px, py, T("PLAN · THE ORDER TO TRAIN"), Theme.Fuel);
        py += small.LineHeight + 4 * s;
        foreach (var line in tiny.Wrap(T("Each tree's XP goes to its next step here. Cheapest first, then what opens the most."), plan.W - 24 * s))
        {
            ui.Label(tiny, px, py, line, Theme.TextDim);
            py += tiny.LineHeight;
        }
        py += 6 * s;
        // Each step of the plan and what it is worth, in the order the plan puts it.
        float by = 34 * s;
        // ay is the floor of the step list: the space left above the summary row, the follow
        // checkbox and the button row, each with its gap.
        float ay = plan.Bottom - 12 * s - by - 10 * s - (small.LineHeight + 8 * s) - (small.LineHeight + 10 * s);
        float rh = small.LineHeight + 4 * s;                       // the row pitch of one step
        // At least one row is kept even in a short panel, so the overflow line still has a place.
        int room = Math.Max(1, (int)((ay - py) / rh));
        for (int i = 0; i < path.Steps.Count; i++)
        {
            // When there are more steps than rows, the last row becomes the count. For example,
            // room 8 and 12 steps shows 7 steps and "+ 5 more".
            if (i >= room - 1 && path.Steps.Count > room)    // keep a line for the clipped count
            {
                ui.Label(tiny, px + 24 * s, py, string.Format(T("+ {0} more"), path.Steps.Count - i), Theme.TextDim);
                py += rh;
                break;
            }
            var st = path.Steps[i];
            ui.Label(tiny, px + 18 * s - tiny.Measure($"{i + 1}"),
                     py + (small.LineHeight - tiny.LineHeight) / 2, $"{i + 1}", Theme.TextDim);
            // The tree it trains, in its own colour: a list of bare names cannot tell same-named skills apart.
            var tag = TreeTag(c, st.Skill.Tree);
            float tagW = tiny.Measure(tag) + 8 * s;
            var chip = new UiRect(px + 24 * s, py + 1 * s, tagW, small.LineHeight - 2 * s);
            ui.Draw.RoundRect(chip, 2 * s, DrawList.WithAlpha(TreeColour(st.Skill.Tree), 0.25f));
            ui.Label(tiny, chip.X + 4 * s, py + (small.LineHeight - tiny.LineHeight) / 2, tag, TreeColour(st.Skill.Tree));
            // A step that is not live shows where it waits instead of an XP figure, in the warning
            // colour.
            var worth = st.Skill.Live ? st.Xp.ToString("N0", CultureInfo.CurrentCulture) : HomeTag(st.Skill.Home, T);
            // Gold is read from the graph's node; a step with no node is drawn plain.
            bool isGold = byId.TryGetValue(st.Skill.Id, out var pn) && pn.Gold;
            var nm = $"{Loc.Name(skills.NameOf(st.Skill))} {st.ToRank}";
            ui.Label(small, chip.Right + 6 * s, py,
                     Hud.Fit(small, nm, plan.Right - 12 * s - tiny.Measure(worth) - 10 * s - chip.Right - 6 * s),
                     isGold ? Theme.Fuel : Theme.Text);
            ui.Label(tiny, plan.Right - 12 * s - tiny.Measure(worth), py + (small.LineHeight - tiny.LineHeight) / 2,
                     worth, st.Skill.Live ? Theme.TextDim : Theme.Warning);
            py += rh;
        }
        var summaryRow = new UiRect(px, ay + 4 * s, plan.W - 24 * s, small.LineHeight);
        ui.Label(small, px, summaryRow.Y,
            path.Steps.Count == 1 ? T("1 to train") : string.Format(T("{0} to train"), path.Steps.Count),
            Theme.TextDim);
        string sum = string.Format(T("{0:N0} XP · about {1}"), path.TotalXp, TimeWords(path.TotalXp / c.RatePerHour(Tier), T));
        ui.Label(small, plan.Right - 12 * s - small.Measure(sum), summaryRow.Y, sum, Theme.Fuel);

        // Following the goal steers XP; the plan stands still while it is off.
        bool follow = FollowGoal;
        var followRect = new UiRect(px, plan.Bottom - 12 * s - by - 8 * s - (small.LineHeight + 10 * s), plan.W - 24 * s, small.LineHeight + 10 * s);
        if (ui.Named(T("Follow the goal: each tree's XP goes to its next step on the plan"))
              .Checkbox("skills.route.follow", followRect, T("Follow the goal"), small, ref follow))
        {
            FollowGoal = follow;
            SaveSettings();
        }
        if (ui.Hovered(followRect)) hoverText = T("On: the pinned goal steers training. Each tree's XP goes to its next step on the plan; training another skill by hand pauses that tree.");

        // This counts as pinned only when both the skill and the rank match, so a pin of this
        // skill at another rank reads as unpinned.
        bool pinned = Goal is { } gl && gl.MetaId == target && gl.Rank == path.Rank;
        // The bottom row has two buttons; the pin button gets a fixed width that fits either of its labels.
        float pinW = MathF.Max(small.Measure(T("Unpin")), small.Measure(T("Pin to HUD"))) + 24 * s;
        var goalRow = new UiRect(px, plan.Bottom - 12 * s - by, plan.W - 24 * s - pinW - 8 * s, by);
        var pinRow = new UiRect(goalRow.Right + 8 * s, goalRow.Y, pinW, by);
        string gtext = pinned && FollowGoal ? T("Every tree follows this plan") : T("Set every tree to this plan");
        // The button is disabled once the rank is held, or when this plan is already both pinned
        // and followed.
        if (ui.Named(T("Set every tree to this plan: pin it as the goal and follow it")).Button(
                "skills.route.set", goalRow, Hud.Fit(small, gtext, goalRow.W - 16 * s), small, 6 * s,
                !path.Reached && (!pinned || !FollowGoal), Theme.Fuel))
        {
            Goal = (target, path.Rank);
            GoalChanged = true;
            FollowGoal = true;
            // Clearing the paused set makes every tree follow the new plan, including trees paused
            // by hand.
            _followPaused.Clear();
            SaveSettings();
        }
        if (ui.Hovered(goalRow)) hoverText = T("Pins this goal and makes each tree's XP follow the plan: when a step reaches its rank, that tree moves to its next step.");
        // The button stays enabled while pinned, so the goal can be unpinned even after the rank
        // is reached.
        if (ui.Named(pinned ? T("Unpin the goal from the HUD") : T("Pin this route to the HUD as a goal"))
              .Button("skills.route.pin", pinRow, pinned ? T("Unpin") : T("Pin to HUD"), small, 6 * s,
                      pinned || !path.Reached))
        {
            Goal = pinned ? null : (target, path.Rank);
            GoalChanged = true;
        }

        // Every path returns null.
        return null;
    }

    /// <summary>One colour per tree, the base colour its boxes carry across lanes.</summary>
    internal static uint TreeColour(string tree) => tree switch
    {
        "flight" => Theme.Rgba(70, 150, 255),
        "weapons" => Theme.Rgba(235, 70, 60),
        "mining" => Theme.Rgba(240, 140, 40),
        "commerce" => Theme.Rgba(70, 200, 110),
        "survey" => Theme.Rgba(40, 200, 210),
        "salvage" => Theme.Rgba(190, 120, 70),
        "manufacturing" => Theme.Rgba(230, 70, 150),
        "leadership" => Theme.Rgba(220, 210, 50),
        "remote" => Theme.Rgba(80, 110, 255),
        "science" => Theme.Rgba(160, 100, 255),
        _ => Theme.TextDim,
    };
}
