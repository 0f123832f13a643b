/*
 * Draws the skills panel for one frame and returns a skill key to train, or null. The header holds
 * a help toggle, Tree/Route mode buttons, Simple/All and line toggles, a status line, and a grid
 * of tree tabs with badges. Route mode passes the body to DrawRoute and returns early. Otherwise
 * the body is the selected tree's graph: lanes of skill boxes in six level columns, with
 * requirement links, nodes for needs from other trees, "starts from" placeholders and a side panel
 * for the focused skill. Panel state persists in fields between frames, and the tooltip is drawn
 * last, from whichever hovered element set it last.
 */
using System.Globalization;
using System.Numerics;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

internal sealed partial class SkillsPanel
{
	/// <summary>
	/// Returns the pending key from _keyTrain unless DrawRoute or DrawSide gives one. Clicks change
	/// fields at once, so some of their effects show only on the next frame.
	/// </summary>
	public string? Draw(UiContext ui, UiFont title, UiFont body, UiFont small, SkillSet skills,
		IReadOnlyDictionary<string, string>? selected, UiFont? tiny = null)
	{
		// A closed panel returns before _keyTrain is read, so a pending key stays stored until the
		// panel opens.
		if (!Open) return null;
		EnsureSettings();
		tiny ??= small;
		// The pending key is taken and cleared so it is returned on one frame only.
		string? key = _keyTrain;
		_keyTrain = null;
		var catalog = skills.Catalog;
		float scale = ui.Scale;
		float margin = 16f * scale;
		float pad = 16f * scale;
		float top = HudChrome.PanelTop(scale);
		// The panel fills the screen below HudChrome.PanelTop with a 16-unit scaled margin on the
		// other sides. For example, at scale 1 on a 1920-wide screen, r.W is 1888.
		UiRect r = new(margin, top, ui.Width - 2f * margin, ui.Height - top - margin);
		using PanelWindow window = PanelChrome.Window(ui, "skills", ref r, title, pad);

		PanelHead head = PanelChrome.Begin(ui, r, title, body, T("Skills"), "skills", pad, 10f, null);
		if (head.Closed) Close();
		ui.Block(r);
		string? tip = null;
		float y = head.Top;
		float lineH = title.LineHeight;
		// The help button is a square with the title's line height as its side, placed 16 scaled
		// units right of the title.
		UiRect help = new(head.TitleRight + 16f * scale, y, lineH, lineH);
		if (ui.Named(T("How skills grow")).Button("skills.help", help, "?", body, 5f * scale, true,
			_explainer ? Theme.Accent : default(uint?)))
			_explainer = !_explainer;
		if (ui.Hovered(help))
			tip = T("How skills grow: click for the short explanation.");

		float x = help.Right + 14f * scale;
		// Each tuple pairs a mode flag with an id and a label. Tree is false and Route is true,
		// matching _routeMode.
		foreach ((bool route, string id, string label) in new[] { (false, "tree", T("Tree")), (true, "route", T("Route")) })
		{
			float w = small.Measure(label) + 26f * scale;
			UiRect button = new(x, y + (lineH - (small.LineHeight + 10f * scale)) / 2f, w, small.LineHeight + 10f * scale);
			// Clicking the mode already active does nothing. A real switch resets the route
			// scroll, and entering Route also clears _routeGoal.
			if (ui.Button("skills.mode." + id, button, label, small, 5f * scale, true,
				_routeMode == route ? Theme.Accent : default(uint?)) && _routeMode != route)
			{
				_routeMode = route;
				_routeScroll = Vector2.Zero;
				if (route) _routeGoal = null;
			}
			if (ui.Hovered(button))
				tip = route
					? T("Route: every skill a goal needs, from every tree, in the order to train them.")
					: T("Tree: one tree's families and levels.");
			x = button.Right + 6f * scale;
		}
		// The hint starts at x, just right of the mode buttons. Its text depends on the mode.
		PanelChrome.Hint(ui, ref head, small, GameAction.Skills, x, _routeMode
			? T("Click a step to see it in its tree · Esc to close")
			: string.Format(T("Tab tabs · arrows select · Enter train · {0} or Esc to close"), KeyBindings.Key(GameAction.Skills)));
		y = head.Below + 10f * scale;

		List<(string, string)> tabs = TabsOf(catalog);
		// If the remembered tab is no longer listed, the first tab is used. This expects TabsOf to
		// return at least one tab.
		if (!tabs.Any(t => t.Item1 == _tree)) _tree = tabs[0].Item1;
		// _reveal is a one-shot request to show the tree that owns the selected skill.
		if (_reveal)
		{
			_reveal = false;
			if (_selected != null && catalog.Find(_selected) is { } revealed) _tree = revealed.Tree;
		}
		// Falls back to the catalog's first tree when the tab id matches no tree.
		SkillTree tree = catalog.Trees.FirstOrDefault(t => t.Id == _tree) ?? catalog.Trees[0];
		// A non-empty pick in the caller's selected map for this tree wins. Otherwise the skill
		// set's own selection for the tree is used.
		string? next = selected != null && selected.TryGetValue(tree.Id, out string? pick) && pick.Length > 0
			? pick : skills.Selected(tree.Id)?.Id;
		SkillDef? nextSkill = next == null ? null : catalog.Find(next);
		// The tree is training only when its stored choice is the same skill as next.
		bool training = skills.Choices.TryGetValue(tree.Id, out string? choice) && choice == next;
		if (_selected != null && catalog.Find(_selected) == null) _selected = null;
		// Route mode aims at RouteTarget. Tree mode aims at the selected skill, or failing that at
		// next.
		string? target = _routeMode ? RouteTarget(skills) : _selected ?? next;
		// The goal's rank reaches PathOf only in route mode when the goal is the target. Every
		// other path is built with rank 0.
		int goalRank = _routeMode && Goal is { } goal && goal.Item1 == target ? goal.Item2 : 0;
		SkillPath? path = target == null ? null : PathOf(skills, target, goalRank);
		// Counts path steps per tree for the tab badges. For example, steps in trees A, A and B
		// give {A: 2, B: 1}. With no path the map is empty.
		Dictionary<string, int> stepsPerTree = path?.Steps.GroupBy(p => p.Skill.Tree)
			.ToDictionary(p => p.Key, p => p.Count(), StringComparer.Ordinal) ?? [];

		float rowH = small.LineHeight + 10f * scale;
		float right = r.Right - pad;
		// All sits at the right edge and Simple sits to its left. Both take the wider label's
		// width plus 24 scaled units.
		bool simple = Simple(skills);
		float toggleW = MathF.Max(small.Measure(T("All")), small.Measure(T("Simple"))) + 24f * scale;
		UiRect allButton = new(right - toggleW, y, toggleW, rowH);
		UiRect simpleButton = new(allButton.X - toggleW, y, toggleW, rowH);
		if (!_routeMode)
		{
			// Each view button calls SetSimple only when it changes the current view.
			if (ui.Named(T("Simple view: families you have not started fold to one line")).Button("skills.simple",
				simpleButton, T("Simple"), small, 5f * scale, true, simple ? Theme.Accent : default(uint?)) && !simple)
				SetSimple(true);
			if (ui.Named(T("All view: every family open")).Button("skills.all",
				allButton, T("All"), small, 5f * scale, true, simple ? default(uint?) : Theme.Accent) && simple)
				SetSimple(false);
			if (ui.Hovered(simpleButton))
				tip = T("Simple: a new pilot's view. Every skill is there; families you have not started fold to one line until you open them.");
			if (ui.Hovered(allButton))
				tip = T("All: every family of the tree open, every skill named.");
		}

		// left tracks the leftmost right-aligned control so the status line can take the rest of
		// the row. In route mode those buttons are skipped and left stays at right.
		float left = _routeMode ? right : simpleButton.X;
		int lineCount = Lines.Count(l => LineShown(l.Id));
		string linesLabel = lineCount > 0 ? string.Format(T("Show lines ({0})"), lineCount) : T("Show lines");
		float linesW = small.Measure(linesLabel) + 24f * scale;
		// The rect is computed in both modes because the lines menu is anchored under it.
		UiRect linesButton = new(left - 16f * scale - linesW, y, linesW, rowH);
		if (!_routeMode)
		{
			if (ui.Named(T("Colour the classes' links: piracy, hacking, machine and living")).Button("skills.lines",
				linesButton, linesLabel, small, 5f * scale, true, _linesMenu ? Theme.Accent : default(uint?)))
				_linesMenu = !_linesMenu;
			if (ui.Hovered(linesButton))
				tip = T("Classes of skills mixed into the trees, each in its own colour. Tick one to colour its links too.");
			left = linesButton.X;
		}

		// A goal whose skill still exists replaces the usual next-skill line with its summary.
		string? goalLine = Goal is { } shown && catalog.Find(shown.Item1) != null
			? GoalSummary(skills, shown, PathOf(skills, shown.Item1, shown.Item2), Tier, T, FollowGoal)
			: null;
		string status = goalLine ?? NextLine(skills, nextSkill, training, Tier, T, Loc.Name(tree.Name));
		float statusW = left - 16f * scale - (r.X + pad);
		string fitted = Hud.Fit(small, status, statusW);
		UiRect statusRect = new(r.X + pad, y, statusW, rowH);
		ui.Label(small, statusRect.X, y + (rowH - small.LineHeight) / 2f, fitted, Theme.Fuel);
		if (ui.Hovered(statusRect) && status.Length > 0)
			tip = Goal.HasValue ? status : NextTip();
		// A zero-size anchor under the lines button. The menu itself is drawn near the end of the
		// method.
		UiRect linesMenuAt = new(linesButton.X, linesButton.Bottom + 4f * scale, 0f, 0f);
		y += rowH + 8f * scale;

		float tabH = 34f * scale;
		// All tabs share one row unless some short label plus 24 scaled units of padding overflows
		// an equal share. Then they split into two rows. For example, 7 tabs give perRow 4 and
		// tabRows 2.
		int perRow = tabs.Count;
		if (tabs.Any(t => small.Measure(T(TabShort(t.Item2))) + 24f * scale > (r.W - 2f * pad) / tabs.Count))
			perRow = (tabs.Count + 1) / 2;
		int tabRows = (tabs.Count + perRow - 1) / perRow;
		float tabW = (r.W - 2f * pad) / perRow;
		List<SkillDef> found = Found(skills);
		// Icons appear only when every tab has room for its label plus a square the height of the
		// tab.
		bool icons = tabs.All(t => small.Measure(T(TabShort(t.Item2))) + tabH + 12f * scale <= tabW);
		for (int i = 0; i < tabs.Count; i++)
		{
			(string id, string name) = tabs[i];
			// Tabs fill row-major: column i % perRow, row i / perRow, with 4 scaled units between
			// rows.
			UiRect tab = new(r.X + pad + i % perRow * tabW, y + i / perRow * (tabH + 4f * scale), tabW - 6f * scale, tabH);
			bool current = id == _tree;
			// The "remote" and "science" tabs stay dimmed until TreeRanked is true for them.
			bool dim = id is "remote" or "science" && !TreeRanked(skills, id);
			// Choosing a tab clears the selection, resets scroll, asks to scroll to the selection
			// and leaves route mode.
			if (ui.Named(Loc.Name(name)).Button("skills.tree." + id, tab, "", body, 6f * scale, true,
				current ? Theme.Accent : default(uint?)))
			{
				_tree = id;
				_selected = null;
				_scroll = 0f;
				_scrollToSelection = true;
				if (_routeMode) _routeMode = false;
			}
			if (ui.Hovered(tab)) tip = TabTip(id);
			float icon = tab.H - 8f * scale;
			// iconW counts the icon only when ArtImages.Cover reports that it drew, so the label
			// centring below matches what is shown.
			float iconW = icons && ArtImages.Cover(ui.Draw, "icons", GameArt.SkillTreeIcon(id),
				new UiRect(tab.X + 4f * scale, tab.Y + 4f * scale, icon, icon), 128, 4f * scale, uint.MaxValue)
				? icon + 4f * scale : 0f;
			float badges = 0f;
			// Badges stack right to left from the tab's right edge. badges accumulates the width
			// they have used.
			void Badge(string text, uint color)
			{
				float badgeW = tiny.Measure(text) + 8f * scale;
				UiRect badge = new(tab.Right - 4f * scale - badges - badgeW, tab.Y + (tab.H - tiny.LineHeight - 2f * scale) / 2f,
					badgeW, tiny.LineHeight + 2f * scale);
				ui.Draw.RoundRect(badge, 3f * scale, DrawList.WithAlpha(color, 0.25f));
				ui.Label(tiny, badge.X + 4f * scale, badge.Y + 1f * scale, text, color);
				badges += badgeW + 4f * scale;
			}
			// The Fuel badge counts path steps in this tree. The Accent badge counts search hits
			// in it.
			if (stepsPerTree.TryGetValue(id, out int steps))
				Badge(steps.ToString(CultureInfo.InvariantCulture), Theme.Fuel);
			if (found.Count > 0)
			{
				int here = found.Count(f => f.Tree == id);
				if (here > 0) Badge(here.ToString(CultureInfo.InvariantCulture), Theme.Accent);
			}
			// The label is fitted and centred in the space between the icon and the badges.
			string tabLabel = Hud.Fit(small, T(TabShort(name)), tab.W - 12f * scale - iconW - badges);
			ui.Label(small, tab.X + iconW + (tab.W - iconW - badges - small.Measure(tabLabel)) / 2f,
				tab.Y + (tab.H - small.LineHeight) / 2f, tabLabel,
				current && !_routeMode ? Theme.Accent : dim ? Theme.TextDim : Theme.Text);
		}
		// Advances past the tab grid. For example, two rows at scale 1 take 68 + 4 + 8 = 80 units.
		y += tabRows * tabH + (tabRows - 1) * 4 * scale + 8f * scale;

		// Only the search area is reserved here. DrawSearch runs after the body in both modes.
		UiRect searchRect = new(r.X + pad, y, r.W - 2f * pad, small.LineHeight + 14f * scale);
		y = searchRect.Bottom + 8f * scale;
		// Route mode ends here. The graph, side panel and explainer are not drawn, and an open
		// lines menu is closed.
		if (_routeMode)
		{
			string? routeKey = DrawRoute(ui, body, small, tiny, new UiRect(r.X + pad, y, r.W - 2f * pad, r.Bottom - pad - y), skills, ref tip);
			if (routeKey != null) key = routeKey;
			DrawSearch(ui, small, tiny, searchRect, skills, found);
			if (_linesMenu) _linesMenu = false;
			if (tip != null) DrawTip(ui, small, tip);
			return key;
		}

		// The legend is right-aligned. Its returned width limits the auto-pick line beside it.
		float legendW = DrawClassLegend(ui, tiny, catalog, r.Right - pad, y + (small.LineHeight - tiny.LineHeight) / 2f, ref tip);
		string? autoPick = AutoPickLine(skills, tree, next);
		if (autoPick != null)
			ui.Label(small, r.X + pad, y, Hud.Fit(small, autoPick, r.W - 2f * pad - legendW - 16f * scale), Theme.TextDim);
		y += small.LineHeight + 6f * scale;

		// The layout is cached per tab. The fields remember which layout and tab were drawn last.
		TabLayout layout = LayoutCached(skills, _tree);
		_lastLayout = layout;
		_lastTab = _tree;
		// An empty selection defaults to next, then to the first skill in layout order. This is
		// skipped when the tab id matched no tree.
		if (tree.Id == _tree) _selected ??= next ?? layout.Order.FirstOrDefault();

		// The side panel takes 26% of the width once that reaches 330 scaled units. Otherwise it
		// takes 30% clamped to 250–330. For example, r.W 1000 at scale 1 gives 300, and r.W 1400
		// gives 364.
		float sideW = r.W * 0.26f >= 330f * scale ? r.W * 0.26f : Math.Clamp(r.W * 0.3f, 250f * scale, 330f * scale);
		// The graph takes the rest of the width after three pads: left, between and right.
		UiRect graph = new(r.X + pad, y, r.W - 3f * pad - sideW, r.Bottom - pad - y);
		UiRect side = new(graph.Right + pad, y, sideW, graph.H);
		uint well = Theme.WindowWell(110);
		ui.Draw.RoundRect(graph, 6f * scale, well);
		ui.Draw.RoundRect(side, 6f * scale, well);
		float headH = tiny.LineHeight + 8f * scale;

		// A level column counts as used if any placed skill sits in it. Column 0 also counts when
		// there are "starts from" placeholders, because they draw there.
		bool[] used = new bool[6];
		foreach (Place p in layout.Pos.Values) used[p.Col] = true;
		if (layout.StartsFrom.Count > 0) used[0] = true;
		// colX holds column left offsets as running sums. colX[6] is the total width.
		float[] colX = new float[7];
		int usedCount = used.Count(u => u);
		// Unused columns weigh 0.4 of a used one, but are never narrower than the widest level
		// name plus 16. Used columns split what is left. For example, a width of 900 with 4 used
		// columns gives even 187.5, narrow 75 and wide 187.5.
		float even = graph.W / (usedCount + 0.4f * (6 - usedCount));
		float narrow = MathF.Max(0.4f * even, LevelNames.Max(n => tiny.Measure(T(n).ToUpperInvariant())) + 16f * scale);
		float wide = usedCount > 0 ? (graph.W - (6 - usedCount) * narrow) / usedCount : even;
		for (int col = 0; col < 6; col++)
			colX[col + 1] = colX[col] + (used[col] ? wide : narrow);
		float ColWidth(int col) => colX[col + 1] - colX[col];
		for (int col = 0; col < 6; col++)
		{
			UiRect levelHead = new(graph.X + colX[col], graph.Y, ColWidth(col), headH);
			ui.Label(tiny, levelHead.X + 10f * scale, graph.Y + 4f * scale,
				Hud.Fit(tiny, T(LevelNames[col]).ToUpperInvariant(), ColWidth(col) - 12f * scale), Theme.TextDim);
			// Level tips need the pointer inside the graph as well, so a header scrolled or
			// clipped away never answers.
			if (ui.Hovered(levelHead) && ui.Hovered(graph)) tip = LevelTip(catalog, col);
		}
		// From here on, graph is the area below the level headers, and every box position is
		// relative to it.
		graph = new UiRect(graph.X, graph.Y + headH, graph.W, graph.H - headH);

		SkillDef? focus = _selected == null ? null : catalog.Find(_selected);
		// A focus that is not the target gets its own path, with no goal rank.
		if (focus != null && focus.Id != target) path = PathOf(skills, focus.Id, 0);
		HashSet<string> onPath = new(StringComparer.Ordinal);
		HashSet<string> unlocks = new(StringComparer.Ordinal);
		Dictionary<string, int> stepNo = new(StringComparer.Ordinal);
		// onPath starts with the focus and every path step. stepNo numbers the steps from 1, and
		// the first occurrence of a skill keeps its number.
		if (focus != null)
		{
			onPath.Add(focus.Id);
			for (int i = 0; i < path!.Steps.Count; i++)
			{
				onPath.Add(path.Steps[i].Skill.Id);
				stepNo.TryAdd(path.Steps[i].Skill.Id, i + 1);
			}
			// Adds, transitively, every prerequisite already at its required rank. Met branches
			// behind path skills light up too, while each skill is visited at most once.
			Stack<SkillDef> open = new(onPath.Select(id => catalog.Find(id)!).ToList());
			while (open.Count > 0)
				foreach (Requirement need in open.Pop().Needs)
					foreach ((string id, int rank) in need.AnyOf)
						if (skills.Rank(id) >= rank && onPath.Add(id))
							open.Push(catalog.Find(id)!);
			// Skills that the focus unlocks get a warning edge and warning links.
			foreach (SkillDef unlocked in catalog.Unlocks(focus.Id))
				unlocks.Add(unlocked.Id);
		}
		HashSet<string> foundIds = found.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);

		// A box holds two name lines of the small font plus one tiny row for pips and state, with
		// padding.
		float boxH = 5f * scale + 2f * small.LineHeight + tiny.LineHeight + 6f * scale;
		float nodeH = tiny.LineHeight + 8f * scale;
		float laneHead = small.LineHeight + 12f * scale;
		float vgap = 12f * scale;
		string fromOthers = T("FROM OTHER TREES");
		float stripStart = tiny.Measure(fromOthers) + 22f * scale;
		bool anyStarted = layout.Lanes.Any(l => l.Started);
		// A lane is kept open if it holds the selection, a path skill, a search hit or a trainable
		// skill. laneCells counts the placed skills in each lane.
		bool[] keepOpen = new bool[layout.Lanes.Count];
		int[] laneCells = new int[layout.Lanes.Count];
		foreach ((string id, Place p) in layout.Pos)
		{
			laneCells[p.Lane]++;
			if (!keepOpen[p.Lane])
				if (id == _selected || onPath.Contains(id) || foundIds.Contains(id) || skills.Trainable(catalog.Find(id)!))
					keepOpen[p.Lane] = true;
		}

		// A foreign node is wide enough for the tree tag, the "name rank" text and 36 scaled units
		// of padding.
		float NodeWidth(SkillDef need, int rank) =>
			tiny.Measure(TreeTag(catalog, need.Tree)) + tiny.Measure(Loc.Name(skills.NameOf(need)) + " " + rank) + 36f * scale;

		// Maps (lane, skill id) to the strip row, x offset and width of each foreign node.
		Dictionary<(int lane, string id), (int row, float at, float w)> nodeAt = [];
		int[] stripRows = new int[layout.Lanes.Count];
		for (int i = 0; i < layout.Lanes.Count; i++)
		{
			Lane lane = layout.Lanes[i];
			if (lane.Foreign.Count != 0)
			{
				int row = 0;
				float at = stripStart;
				foreach ((SkillDef need, int rank, _) in lane.Foreign)
				{
					float w = NodeWidth(need, rank);
					// Nodes flow right from the strip label and wrap when past the graph width
					// minus 16. The first node in a row always stays, so an over-wide node cannot
					// wrap forever.
					if (at > stripStart && at + w > graph.W - 16f * scale)
					{
						row++;
						at = stripStart;
					}
					nodeAt[(i, need.Id)] = (row, at, w);
					at += w + 8f * scale;
				}
				// stripRows counts the rows used. It stays 0 for lanes that need nothing from
				// other trees.
				stripRows[i] = row + 1;
			}
		}

		// A lane folds only in Simple view, only once some lane has started, and only when it is
		// non-empty, not kept open, unstarted and not expanded by the user.
		bool[] folds = Enumerable.Range(0, layout.Lanes.Count)
			.Select(i => simple && anyStarted && laneCells[i] > 0 && !keepOpen[i]
				&& !layout.Lanes[i].Started && !_expanded.Contains(layout.Lanes[i].Key))
			.ToArray();
		// A folded lane shows only its header plus 4 scaled units. An open lane adds its box rows
		// and strip rows.
		float LaneHeight(int i) => folds[i]
			? laneHead + 4f * scale
			: laneHead + layout.Lanes[i].Rows * (boxH + vgap) + stripRows[i] * (nodeH + 6f * scale);

		// laneTop holds each lane's offset within the scrolled content. total ends as the content
		// height.
		float[] laneTop = new float[layout.Lanes.Count];
		float total = 6f * scale;
		for (int i = 0; i < layout.Lanes.Count; i++)
		{
			laneTop[i] = total;
			total += LaneHeight(i);
		}
		total += 4f * scale;

		// The wheel scrolls 90 scaled units per step, and only while the pointer is over the
		// graph.
		if (ui.Hovered(graph) && ui.Wheel != 0f)
			_scroll -= ui.Wheel * 90f * scale;
		// A one-shot scroll brings the selection into view, about a third of the way down. The
		// flag stays set while the selection is missing or its lane is folded.
		if (_scrollToSelection && _selected != null && layout.Pos.TryGetValue(_selected, out Place sel) && !folds[sel.Lane])
		{
			float at = laneTop[sel.Lane] + laneHead + sel.Sub * (boxH + vgap);
			if (at - _scroll < 0f || at + boxH - _scroll > graph.H)
				_scroll = at - graph.H / 3f;
			_scrollToSelection = false;
		}
		// Scroll is clamped to 0 through the overflow. It stays 0 when the content fits.
		_scroll = Math.Clamp(_scroll, 0f, MathF.Max(0f, total - graph.H));

		float BoxWidth(int col) => ColWidth(col) - 12f * scale;
		bool Shown(Place p) => !folds[p.Lane];
		// Maps a Place to screen: column offset plus a 6-unit inset, then lane top, lane header
		// and row (Sub) height, minus scroll.
		UiRect Box(Place p) => new(graph.X + colX[p.Col] + 6f * scale,
			graph.Y + laneTop[p.Lane] + laneHead + p.Sub * (boxH + vgap) - _scroll, BoxWidth(p.Col), boxH);
		// Foreign nodes sit below the lane's box rows, one strip row after another.
		UiRect Node(int lane, string id)
		{
			(int row, float at, float w) = nodeAt[(lane, id)];
			return new UiRect(graph.X + at,
				graph.Y + laneTop[lane] + laneHead + layout.Lanes[lane].Rows * (boxH + vgap) + row * (nodeH + 6f * scale) - _scroll,
				w, nodeH);
		}
		// Jumps to a skill in its own tree and asks for it to be scrolled into view on the next
		// frame.
		void GoTo(SkillDef skill)
		{
			_tree = skill.Tree;
			_selected = skill.Id;
			_scroll = 0f;
			_scrollToSelection = true;
		}

		// Everything up to PopClip is clipped to the graph area.
		ui.Draw.PushClip(graph);
		// Lane labels are deferred and drawn after the links, so lines never cover them.
		List<Action> laneHeads = [];
		for (int i = 0; i < layout.Lanes.Count; i++)
		{
			Lane lane = layout.Lanes[i];
			float ly = graph.Y + laneTop[i] - _scroll;
			// Skips lanes lying wholly outside the visible part of the graph.
			if (ly > graph.Bottom || ly + LaneHeight(i) < graph.Y) continue;
			bool lineLane = lane.Line.Length > 0;
			uint rule = lineLane ? DrawList.WithAlpha(LineColor(lane.Line), 0.45f) : DrawList.WithAlpha(Theme.PanelEdge, 0.5f);
			ui.Draw.Rect(new UiRect(graph.X + 6f * scale, ly + laneHead - 4f * scale, graph.W - 12f * scale, MathF.Max(1f, scale)), rule);
			float labelX = graph.X + 10f * scale;
			float glyphX = labelX;
			if (lineLane) labelX += 14f * scale;
			string laneName = Hud.Fit(small, lane.Name.ToUpperInvariant(), graph.W * 0.6f);
			bool folded = folds[i];
			laneHeads.Add(() =>
			{
				if (lineLane)
					ui.Draw.RoundRect(new UiRect(glyphX, ly + (laneHead - 14f * scale) / 2f, 10f * scale, 10f * scale), 5f * scale, LineColor(lane.Line));
				ui.Label(small, labelX, ly + (laneHead - 4f * scale - small.LineHeight) / 2f, laneName, folded ? Theme.TextDim : Theme.Text);
			});
			UiRect nameRect = new(graph.X, ly, small.Measure(laneName) + (labelX - graph.X) + 12f * scale, laneHead);
			if (ui.Hovered(nameRect) && ui.Hovered(graph))
				tip = LaneTip(lane, skills, layout, i);
			float end = graph.Right - 16f * scale;
			// The button shows on folded lanes, or in Simple view on unstarted lanes the user
			// expanded, so they can be folded again. Clicks need the pointer inside the graph, and
			// the change shows on the next frame.
			if (folded || simple && _expanded.Contains(lane.Key) && !lane.Started)
			{
				string label = folded ? T("Show") : T("Fold");
				float w = small.Measure(label) + 18f * scale;
				UiRect fold = new(end - w, ly + 1f * scale, w, small.LineHeight + 6f * scale);
				if (ui.Named(folded ? string.Format(T("Show the {0} family"), lane.Name) : string.Format(T("Fold the {0} family"), lane.Name))
					.Button($"skills.family.{i}", fold, label, small, 4f * scale, true, null) && ui.Hovered(graph))
				{
					if (folded) _expanded.Add(lane.Key);
					else _expanded.Remove(lane.Key);
				}
				end = fold.X - 10f * scale;
			}
			// The "more coming" note is right-aligned against the fold button, or against the edge
			// when there is none.
			if (lane.Hidden > 0)
			{
				string more = lane.Hidden == 1 ? T("1 more coming") : string.Format(T("{0} more coming"), lane.Hidden);
				float w = tiny.Measure(more);
				UiRect moreRect = new(end - w, ly + 2f * scale, w + 8f * scale, laneHead - 4f * scale);
				ui.Label(tiny, moreRect.X, ly + 4f * scale, more, Theme.TextDim);
				if (ui.Hovered(moreRect) && ui.Hovered(graph))
					tip = T("Skills for systems that are not in the game yet.");
			}
			if (!folded && stripRows[i] > 0)
			{
				float strip = graph.Y + laneTop[i] + laneHead + lane.Rows * (boxH + vgap) - _scroll;
				ui.Label(tiny, graph.X + 12f * scale, strip + (nodeH - tiny.LineHeight) / 2f, fromOthers, Theme.TextDim);
			}
		}

		// Draws requirement links between boxes in this tab. Alternatives whose source is not
		// placed here, or sits in a folded lane, get no line.
		foreach ((string id, Place to) in layout.Pos)
		{
			if (!Shown(to)) continue;
			SkillDef skill = catalog.Find(id)!;
			UiRect toBox = Box(to);
			foreach (Requirement need in skill.Needs)
			{
				bool either = need.AnyOf.Count > 1;
				foreach ((string source, int rank) in need.AnyOf)
				{
					if (!layout.Pos.TryGetValue(source, out Place at) || !Shown(at)) continue;
					UiRect fromBox = Box(at);
					bool met = skills.Rank(source) >= rank;
					// A link is lit when both ends are on the path, or when it runs from the focus
					// to a skill it unlocks. It is Fuel for path links and Warning for unlock
					// links.
					bool lit = focus != null && (onPath.Contains(source) && onPath.Contains(skill.Id) || source == focus.Id && unlocks.Contains(skill.Id));
					bool classed = !lit && ClassLinked(skill);
					uint color = lit ? onPath.Contains(skill.Id) ? Theme.Fuel : Theme.Warning
						: classed ? DrawList.WithAlpha(LineColor(skill.Class), met ? 0.95f : 0.75f)
						: met ? DrawList.WithAlpha(Theme.Text, 0.5f) : DrawList.WithAlpha(Theme.TextDim, 0.55f);
					float width = (lit ? 2.4f : classed ? 1.7f : 1.1f) * scale;
					Vector2 p0, p1;
					// A need within the same column and lane is a straight vertical line near the
					// boxes' right edge. It is dashed when the need has alternatives.
					if (at.Col == to.Col && at.Lane == to.Lane)
					{
						float lx = toBox.Right - 18f * scale;
						bool above = fromBox.Y < toBox.Y;
						p0 = new Vector2(lx, above ? fromBox.Bottom : fromBox.Y);
						p1 = new Vector2(lx, above ? toBox.Y : toBox.Bottom);
						if (either) Dashed(ui.Draw, [p0, p1], width, color, 6f * scale);
						else ui.Draw.Line(p0, p1, width, color);
					}
					else
					{
						// Forward links run right edge to left edge. Same-column links in another
						// lane run right to right, bulging by half a box width. Backward links run
						// left to right.
						if (at.Col < to.Col)
						{
							p0 = new Vector2(fromBox.Right, fromBox.Y + fromBox.H / 2f);
							p1 = new Vector2(toBox.X, toBox.Y + toBox.H / 2f);
						}
						else if (at.Col == to.Col)
						{
							p0 = new Vector2(fromBox.Right, fromBox.Y + fromBox.H / 2f);
							p1 = new Vector2(toBox.Right, toBox.Y + toBox.H / 2f);
						}
						else
						{
							p0 = new Vector2(fromBox.X, fromBox.Y + fromBox.H / 2f);
							p1 = new Vector2(toBox.Right, toBox.Y + toBox.H / 2f);
						}
						Curve(ui.Draw, p0, p1, width, color, either ? 6f * scale : 0f,
							at.Col == to.Col ? BoxWidth(at.Col) * 0.5f : 0f, false);
					}
					string mark = either ? string.Format(T("or {0}"), rank) : rank.ToString(CultureInfo.InvariantCulture);
					// A rank label near the arrival point appears only for ranks above 1 or for
					// alternatives, which read "or N".
					if (rank > 1 || either)
						ui.Label(tiny, p1.X - tiny.Measure(mark) - 3f * scale, p1.Y - tiny.LineHeight - 1f * scale, mark, color);
				}
			}
		}

		// Draws curves from each foreign node's top centre to the bottom-left of each user's box,
		// dashed while unmet. The cull margin is wide because the curves reach far beyond the
		// node.
		for (int i = 0; i < layout.Lanes.Count; i++)
		{
			if (folds[i]) continue;
			foreach ((SkillDef need, int rank, List<string> users) in layout.Lanes[i].Foreign)
			{
				UiRect node = Node(i, need.Id);
				if (node.Y > graph.Bottom + boxH * 4f || node.Bottom < graph.Y - boxH * 8f) continue;
				bool met = skills.Rank(need.Id) >= rank;
				foreach (string user in users)
				{
					if (!layout.Pos.TryGetValue(user, out Place at)) continue;
					UiRect box = Box(at);
					bool lit = onPath.Contains(need.Id) && onPath.Contains(user);
					SkillDef userSkill = catalog.Find(user)!;
					bool classed = !lit && ClassLinked(userSkill);
					uint color = lit ? Theme.Fuel
						: classed ? DrawList.WithAlpha(LineColor(userSkill.Class), 0.85f)
						: met ? DrawList.WithAlpha(Theme.Good, 0.6f) : DrawList.WithAlpha(Theme.Warning, 0.6f);
					Curve(ui.Draw, new Vector2(node.X + node.W / 2f, node.Y), new Vector2(box.X + 14f * scale, box.Bottom),
						(lit ? 2.2f : classed ? 1.7f : 1.1f) * scale, color, met ? 0f : 5f * scale, 0f, true);
				}
			}
		}

		// Lane labels are drawn now, above the links.
		foreach (Action drawHead in laneHeads)
			drawHead();

		foreach ((string id, Place p) in layout.Pos)
		{
			if (!Shown(p)) continue;
			SkillDef skill = catalog.Find(id)!;
			UiRect box = Box(p);
			// Culls boxes more than 40 scaled units outside the view.
			if (box.Bottom < graph.Y - 40f * scale || box.Y > graph.Bottom + 40f * scale) continue;
			bool classed = skill.Class.Length > 0;
			uint classColor = classed ? LineColor(skill.Class) : Theme.Accent;
			int rank = skills.Rank(skill.Id);
			bool maxed = skills.Maxed(skill);
			bool trainable = skills.Trainable(skill);
			uint fill, edge;
			// The fill and edge follow one order: class colour, then maxed, ranked, trainable and
			// disabled.
			if (classed)
			{
				fill = Theme.Mix(Theme.Button, classColor, rank > 0 ? 0.22f : 0.1f);
				edge = DrawList.WithAlpha(classColor, 0.8f);
			}
			else if (maxed)
			{
				fill = Theme.Mix(Theme.Button, Theme.Good, 0.18f);
				edge = Theme.Good;
			}
			else if (rank > 0)
			{
				fill = Theme.Mix(Theme.Button, Theme.Accent, 0.18f);
				edge = Theme.Accent;
			}
			else if (trainable)
			{
				fill = Theme.Button;
				edge = Theme.ButtonEdge;
			}
			else
			{
				fill = Theme.ButtonDisabled;
				edge = Theme.ButtonEdge;
			}
			bool stepped = stepNo.ContainsKey(skill.Id);
			// Path steps other than the selection get a Fuel tint. After that, unlock and
			// search-hit edges override in turn.
			if (stepped && skill.Id != _selected)
			{
				fill = Theme.Mix(fill, Theme.Fuel, 0.14f);
				edge = Theme.Fuel;
			}
			if (focus != null && unlocks.Contains(skill.Id) && !onPath.Contains(skill.Id))
				edge = Theme.Warning;
			if (foundIds.Contains(skill.Id))
				edge = Theme.Accent;
			ui.Draw.RoundRect(box, 5f * scale, fill);
			bool isSelected = skill.Id == _selected;
			bool isNext = skill.Id == next;
			// The border thickens for the selected, next, step and search-hit boxes. Its colour
			// follows the same order.
			ui.Draw.RoundBorder(box, 5f * scale, (isSelected || isNext || stepped || foundIds.Contains(skill.Id) ? 2.2f : 1f) * scale,
				isSelected ? Theme.Text : isNext ? Theme.Fuel : edge);
			if (classed)
				ui.Draw.RoundBorder(new UiRect(box.X + 3f * scale, box.Y + 3f * scale, box.W - 6f * scale, box.H - 6f * scale),
					3f * scale, 1.4f * scale, DrawList.WithAlpha(classColor, 0.9f));
			// A click selects only when the pointer is inside the graph, so clipped boxes ignore
			// clicks.
			if (ui.Named(Loc.Name(skills.NameOf(skill))).ClickArea("skills.cell." + skill.Id, box) && ui.Hovered(graph))
				_selected = skill.Id;
			// A null BoxTip keeps any tip set earlier.
			if (ui.Hovered(box) && ui.Hovered(graph))
				tip = BoxTip(skills, skill) ?? tip;

			// The step number sits in a disc straddling the top-left corner, offset by a third of
			// its diameter.
			if (stepped)
			{
				string step = stepNo[skill.Id].ToString(CultureInfo.InvariantCulture);
				float d = MathF.Max(tiny.LineHeight + 2f * scale, tiny.Measure(step) + 8f * scale);
				UiRect dot = new(box.X - d / 3f, box.Y - d / 3f, d, d);
				ui.Draw.RoundRect(dot, d / 2f, Theme.Fuel);
				ui.Label(tiny, dot.X + (d - tiny.Measure(step)) / 2f, dot.Y + (d - tiny.LineHeight) / 2f, step, Theme.Backing(255));
			}
			// Text shifts right on stepped boxes to clear the disc.
			float textX = box.X + 8f * scale + (stepped ? 6f * scale : 0f);
			float textRight = box.Right - 8f * scale;
			// The Next or Training flag straddles the top edge. An opaque backing goes under the
			// tint so lines do not show through.
			if (isNext)
			{
				string badge = training ? T("Training") : T("Next");
				float badgeW = tiny.Measure(badge) + 8f * scale;
				UiRect flag = new(box.Right - 6f * scale - badgeW, box.Y - (tiny.LineHeight + 2f * scale) / 2f, badgeW, tiny.LineHeight + 2f * scale);
				ui.Draw.RoundRect(flag, 3f * scale, Theme.Backing(250));
				ui.Draw.RoundRect(flag, 3f * scale, DrawList.WithAlpha(Theme.Fuel, 0.25f));
				ui.Draw.RoundBorder(flag, 3f * scale, MathF.Max(1f, scale), Theme.Fuel);
				ui.Label(tiny, flag.X + 4f * scale, flag.Y + 1f * scale, badge, Theme.Fuel);
			}
			// The starter diamond takes the top-right corner and narrows the text by 12 scaled
			// units.
			if (skill.Starter)
			{
				Icons.Diamond(ui.Draw, new Vector2(textRight - 4f * scale, box.Y + 5f * scale + tiny.LineHeight / 2f), 4f * scale, Theme.Warning, true);
				textRight -= 12f * scale;
			}
			// The class tag sits on the top edge, moved right of the step disc when one is
			// present.
			if (classed)
				ClassTag(ui, tiny, skill.Class,
					box.X + (stepped ? MathF.Max(tiny.LineHeight + 2f * scale, 16f * scale) : 8f * scale),
					box.Y - (tiny.LineHeight + 2f * scale) / 2f);

			float textW = textRight - textX;
			uint nameColor = isNext || stepped ? Theme.Fuel : Theme.Text;
			string name = Loc.Name(skills.NameOf(skill));
			UiFont font = NameFont(small, tiny, name, textW);
			List<string> lines = font.Wrap(name, textW);
			float textY = classed ? box.Y + (tiny.LineHeight + 2f * scale) / 2f + 2f * scale : box.Y + 4f * scale;
			// Classed boxes start their text lower and allow one or two lines, depending on room
			// above the pip row. Other boxes always allow two.
			int maxLines = classed
				? Math.Clamp((int)((box.Y + box.H - tiny.LineHeight - 5f * scale - textY) / font.LineHeight), 1, 2)
				: 2;
			// On overflow, the second line takes the rest of the name, fitted. With only one line
			// allowed, the whole name is fitted.
			if (lines.Count > maxLines)
			{
				if (maxLines != 1)
					lines = [lines[0], Hud.Fit(font, string.Join(" ", lines.Skip(1)), textW)];
				else
					lines = [Hud.Fit(font, name, textW)];
			}
			for (int i = 0; i < lines.Count; i++)
				ui.Label(font, textX, textY + i * font.LineHeight, lines[i], nameColor);

			float pipY = box.Y + box.H - tiny.LineHeight - 5f * scale;
			float pipX = box.X + 8f * scale;
			// With TailFrom set, smaller pips show ranks below TailFrom and a bar covers the rest.
			// For example, TailFrom 4 with MaxRank 10 gives 3 pips and a bar for ranks 4–10. At
			// most 8 pips are drawn.
			float pip = (skill.TailFrom > 0 ? 5 : 7) * scale;
			float pipGap = (skill.TailFrom > 0 ? 2 : 3) * scale;
			int pips = Math.Min(skill.TailFrom > 0 ? skill.TailFrom - 1 : skill.MaxRank, 8);
			uint pipColor = maxed ? Theme.Good : classed ? classColor : Theme.Accent;
			for (int i = 0; i < pips; i++)
			{
				UiRect cell = new(pipX + i * (pip + pipGap), pipY + (tiny.LineHeight - pip) / 2f, pip, pip);
				if (i < rank) ui.Draw.Rect(cell, pipColor);
				else ui.Draw.Border(cell, MathF.Max(1f, scale), Theme.TextDim);
			}
			float after = pipX + pips * (pip + pipGap) + 4f * scale;
			if (skill.TailFrom > 0)
			{
				UiRect tail = new(pipX + pips * (pip + pipGap), pipY + (tiny.LineHeight - 3f * scale) / 2f, 16f * scale, 3f * scale);
				ui.Draw.Rect(tail, DrawList.WithAlpha(Theme.TextDim, 0.35f));
				// The bar fills by ranks past the pips. For example, rank 6 fills (6 - 3) / (10 -
				// 3), about 43%, and rank 2 clamps to 0.
				float filled = Math.Clamp((float)(rank - (skill.TailFrom - 1)) / (skill.MaxRank - (skill.TailFrom - 1)), 0f, 1f);
				if (filled > 0f)
					ui.Draw.Rect(tail with { W = tail.W * filled }, pipColor);
				after = tail.Right + 4f * scale;
			}
			(string[] states, uint stateColor) = BoxState(skills, skill, rank, maxed, trainable, isNext, training);
			// Unranked but trainable path steps show their state in Fuel.
			if (stepped && rank == 0 && trainable)
				stateColor = Theme.Fuel;
			float room = box.Right - 8f * scale - after;
			string state = states.FirstOrDefault(t => tiny.Measure(t) <= room) ?? "";
			if (state.Length > 0)
				ui.Label(tiny, box.Right - 8f * scale - tiny.Measure(state), pipY, state, stateColor);
		}

		// Foreign nodes are drawn over the boxes. Lit unmet needs are Fuel, met needs Good and
		// other needs Warning.
		for (int i = 0; i < layout.Lanes.Count; i++)
		{
			if (folds[i]) continue;
			foreach ((SkillDef need, int rank, List<string> users) in layout.Lanes[i].Foreign)
			{
				UiRect node = Node(i, need.Id);
				if (node.Bottom < graph.Y - 4f * scale || node.Y > graph.Bottom + 4f * scale) continue;
				bool met = skills.Rank(need.Id) >= rank;
				bool lit = onPath.Contains(need.Id);
				uint color = lit && !met ? Theme.Fuel : met ? Theme.Good : Theme.Warning;
				ui.Draw.RoundRect(node, 4f * scale, Theme.Button);
				ui.Draw.RoundBorder(node, 4f * scale, (lit ? 1.8f : 1f) * scale, color);
				string treeTag = TreeTag(catalog, need.Tree);
				float tagW = tiny.Measure(treeTag) + 8f * scale;
				UiRect tag = new(node.X + 4f * scale, node.Y + 3f * scale, tagW, node.H - 6f * scale);
				ui.Draw.RoundRect(tag, 2f * scale, DrawList.WithAlpha(color, 0.22f));
				ui.Label(tiny, tag.X + 4f * scale, node.Y + (node.H - tiny.LineHeight) / 2f, treeTag, color);
				string label = Loc.Name(skills.NameOf(need)) + " " + rank;
				ui.Label(tiny, tag.Right + 6f * scale, node.Y + (node.H - tiny.LineHeight) / 2f,
					Hud.Fit(tiny, label, node.Right - 18f * scale - tag.Right - 6f * scale), Theme.Text);
				if (met)
					Icons.Check(ui.Draw, new UiRect(node.Right - 14f * scale, node.Y + node.H / 2f - 4f * scale, 9f * scale, 8f * scale), 1.5f * scale, Theme.Good);
				else
					ui.Draw.RoundRect(new UiRect(node.Right - 12f * scale, node.Y + node.H / 2f - 3f * scale, 6f * scale, 6f * scale), 3f * scale, color);
				string treeName = Loc.Name(catalog.Trees.First(t => t.Id == need.Tree).Name);
				// The tooltip names only users that the catalog can still find.
				string neededBy = string.Join(", ", users.Where(u => catalog.Find(u) != null)
					.Select(u => Loc.Name(skills.NameOf(catalog.Find(u)!))));
				string what = string.Format(met
						? T("{0} {1} ({2}): you have it. Needed by {3}. Click to go there.")
						: T("{0} {1} ({2}): needed by {3}. Click to go there."),
					Loc.Name(skills.NameOf(need)), rank, treeName, neededBy);
				if (ui.Hovered(node) && ui.Hovered(graph))
					tip = what;
				// Clicking a node jumps to that skill in its own tree.
				if (ui.Named(what).ClickArea($"skills.need.{i}.{need.Id}", node) && ui.Hovered(graph))
					GoTo(need);
			}
		}

		// Each placeholder fills column 0, row 0 of its lane with a dashed outline. It lists up to
		// two sources, coloured Good when met, and clicking one jumps to it.
		foreach ((int lane, string root) in layout.StartsFrom)
		{
			if (folds[lane]) continue;
			UiRect box = Box(new Place(0, lane, 0));
			if (box.Bottom < graph.Y - 40f * scale || box.Y > graph.Bottom + 40f * scale) continue;
			ui.Draw.RoundRect(box, 5f * scale, Theme.WindowWell(170));
			Dashed(ui.Draw,
				[new Vector2(box.X, box.Y), new Vector2(box.Right, box.Y), new Vector2(box.Right, box.Bottom), new Vector2(box.X, box.Bottom), new Vector2(box.X, box.Y)],
				MathF.Max(1f, scale), DrawList.WithAlpha(Theme.TextDim, 0.7f), 5f * scale);
			ui.Label(tiny, box.X + 8f * scale, box.Y + 4f * scale,
				Hud.Fit(tiny, T("Starts from").ToUpperInvariant(), box.W - 16f * scale), Theme.TextDim);
			var refs = StartsFromRefs(skills, root);
			float rowY = box.Y + 4f * scale + tiny.LineHeight;
			foreach ((SkillDef source, int rank, string label) in refs.Take(2))
			{
				UiRect row = new(box.X + 4f * scale, rowY, box.W - 8f * scale, small.LineHeight);
				bool met = skills.Rank(source.Id) >= rank;
				ui.Label(small, row.X + 4f * scale, row.Y, Hud.Fit(small, label, row.W - 8f * scale), met ? Theme.Good : Theme.Accent);
				string grows = string.Format(T("This row grows from {0}. Click to go there."), label);
				if (ui.Hovered(row) && ui.Hovered(graph))
					tip = grows;
				if (ui.Named(grows).ClickArea($"skills.starts.{lane}.{source.Id}", row) && ui.Hovered(graph))
					GoTo(source);
				rowY += small.LineHeight;
			}
		}

		// The scrollbar is drawn outside the clip, with the total content height.
		ui.Draw.PopClip();
		ScrollList.Bar(ui, graph, total, _scroll);
		// A side panel key replaces the pending one.
		if (focus != null)
		{
			string? sideKey = DrawSide(ui, body, small, tiny, side, skills, focus, path, next, ref tip);
			if (sideKey != null) key = sideKey;
		}
		// Overlays are drawn after the graph, and the tooltip last, so each sits above what came
		// before.
		DrawSearch(ui, small, tiny, searchRect, skills, found);
		if (_linesMenu)
			DrawLinesMenu(ui, small, linesMenuAt, catalog, ref tip);
		if (_explainer)
			DrawExplainer(ui, body, small, tiny, graph);
		if (tip != null)
			DrawTip(ui, small, tip);
		return key;
	}
}
