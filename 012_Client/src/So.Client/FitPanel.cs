/*
 * Draws the ship sheet once per frame and turns the player's clicks into requests. Draw returns at
 * most one (socket, module) change for the ship in hand. Every other intent goes into a settable
 * property that the caller reads: buy, map, make, layout, plan save, delete and fit. In plan mode,
 * set by ShowPlan, the panel ignores the fit it is handed and edits its own _planFit in place, so
 * no change is returned. Private fields carry the chosen socket, slot modes and last frame's hover
 * rectangles from one frame to the next. Stat rows come from FitStats, and the picker rows come
 * from PickGroups or PlanGroups.
 */
namespace So.Client;

using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

/// <summary>The ship sheet, which is also the fitting bench: a drawing of what the ship is right now, and the modules you may put in it. Pick a socket, pick a module, and the number the pointer sits on moves before you press anything.</summary>
internal sealed class FitPanel : IFullPanel
{
    /// <summary>The name the coach line is remembered under once the player has seen it.</summary>
    public const string CoachTopic = "guide_fit";

    /// <summary>
    /// The picker widget. It is reset whenever the chosen socket changes, so state built for one
    /// socket's list is not carried into another's.
    /// </summary>
    private readonly PickList _pick = new();
    /// <summary>
    /// The chosen socket or entry name, which may be a bay name or the name of a module mounted in
    /// a bay. Null means the list shows the pick-a-socket hint.
    /// </summary>
    private string? _socket;
    /// <summary>
    /// Save and delete modes exclude each other: each toggle clears the other, and any slot press
    /// clears both.
    /// </summary>
    private bool _saveMode;
    private bool _deleteMode;
    /// <summary>
    /// When set, the full stats take the stage and the hover overlay is suppressed.
    /// </summary>
    private bool _allStats;
    /// <summary>
    /// The module under the pointer in the picker this frame. It is cleared before the picker is
    /// drawn and tints every chip and stage mark that takes it.
    /// </summary>
    private ModuleDef? _hovered;
    /// <summary>
    /// Set together with _planFit by ShowPlan and cleared together by Show and EndPlan, so Planning
    /// implies _planFit is set.
    /// </summary>
    private string? _planHull;
    private Fit? _planFit;
    /// <summary>
    /// The plan slot last loaded or saved, marked with "&gt; " in the slot row; 0 means none.
    /// </summary>
    private int _planLoaded;
    /// <summary>
    /// On the ship in hand, switches the slot row from saved layouts to this hull type's plans.
    /// </summary>
    private bool _plansRow;
    /// <summary>
    /// The plan slot whose load-and-buy confirmation is shown. Draw drops it when stock has no plan
    /// in that slot.
    /// </summary>
    private int? _planAsk;
    /// <summary>
    /// A warning about plan entries dropped on load; empty means no note line.
    /// </summary>
    private string _planNote = "";
    /// <summary>
    /// Whether the stats overlay was open last frame. With _statsRect, it keeps the overlay open
    /// while the pointer moves from the strip onto it.
    /// </summary>
    private bool _statsHover;
    /// <summary>
    /// Both rectangles come from the previous frame, because the hover test at the start of Draw
    /// runs before this frame lays them out.
    /// </summary>
    private UiRect _stripRect;
    private UiRect _statsRect;
    /// <summary>A change to a void gun socket waiting for the player to confirm it.</summary>
    private (string Socket, string? Module)? _voidAsk;
    /// <summary>
    /// Once the coach line has appeared it keeps appearing for the life of the panel, even though
    /// its topic is then in _newlySeen.
    /// </summary>
    private bool _coachShowing;
    public ShipStage Stage { get; } = new();
    public ModuleInfoCard Info { get; } = new();

    /// <summary>
    /// Builds what the info card needs for the current Info.Module: the buttons it offers, a maker
    /// line, how many are on hand, a recipe, credits and, in a plan, a heading.
    /// </summary>
    private ModuleInfoContext InfoContext(Fit fit, FitStock? stock)
    {
        // Prefers an unlocked maker line for the module and falls back to a locked one, so the
        // card can still show a price.
        var line = stock?.Makers.FirstOrDefault(l => l.Module == Info.Module && l.Locked.Length == 0)
            ?? stock?.Makers.FirstOrDefault(l => l.Module == Info.Module);
        // A plan offers only Equip. The ship with stock offers Fit and Buy & fit, and the ship
        // without stock offers Fit alone.
        var acts = Planning ? ModuleInfoButtons.Equip : stock is not null ? ModuleInfoButtons.Fit | ModuleInfoButtons.BuyFit : ModuleInfoButtons.Fit;
        // With no stock to count from, the count is 1 on the ship and 0 in a plan; otherwise it is
        // the stock's available count, or 0 if the module is absent.
        int have = stock is null ? Planning ? 0 : 1 : stock.Available.GetValueOrDefault(Info.Module);
        return new(acts, line, have, stock?.Recipes.GetValueOrDefault(Info.Module), stock?.Credits,
            Planning ? Loc.F("IN THE PLAN ({0})", Loc.Name(fit.Hull.Name)) : null, 0d, 0d);
    }
    /// <summary>
    /// Keeps the stats overlay open whatever the pointer does, unless all stats are already shown.
    /// </summary>
    internal bool ForceStatsHover { get; set; }
    public bool Open { get; private set; }
    /// <summary>True while a hull type is being planned rather than the ship in hand.</summary>
    public bool Planning => Open && _planHull is not null;
    /// <summary>Which hull type the plan is for.</summary>
    public string? PlanHull => _planHull;
    /// <summary>The planned layout.</summary>
    public Fit? PlanFit => _planFit;
    /// <summary>A plan to save: (slot, name).</summary>
    public (int Slot, string Name)? PlanSaveRequest { get; set; }
    /// <summary>
    /// The plan slot the player asked to delete.
    /// </summary>
    public int? PlanDeleteRequest { get; set; }
    /// <summary>A plan to buy out and load: (slot, credit cap).</summary>
    public (int Slot, long Cap)? PlanFitRequest { get; set; }
    /// <summary>Opens the panel on a plan for a hull type, starting from the yard's fit of it.</summary>
    public void ShowPlan(string hullId)
    {
        // Show must run first, because it clears _planHull and _planFit; setting them before it
        // would leave plan mode off.
        Show();
        _planHull = hullId;
        var yard = HullCatalog.YardFitOf(hullId);
        // Without a skill set, the yard fit is planned as it stands.
        _planFit = Skills is { } skills ? yard.WithSkills(skills.Effects()) : yard;
        _planLoaded = 0;
        _planNote = "";
    }
    /// <summary>
    /// Leaves plan mode and closes the panel in one step.
    /// </summary>
    public void EndPlan()
    {
        _planHull = null;
        _planFit = null;
        Open = false;
    }
    /// <summary>
    /// Applies the change only when a plan is open and the layout accepts it; otherwise nothing
    /// happens.
    /// </summary>
    internal void EquipForSheet(string socket, string module) { if (_planFit is { } f && After(f, socket, module) is { } fit) _planFit = fit; }
    /// <summary>
    /// Does nothing outside a plan. Entries that no longer fit are dropped, and the count of
    /// dropped entries becomes the note.
    /// </summary>
    internal void LoadPlan(NamedLayout plan)
    {
        if (_planFit is not { } cur) return;
        // The yard fit, with the plan's current skills, is the fallback if even the kept entries
        // cannot form a fit.
        var (planned, dropped) = FromPlan(cur.Hull, plan.Modules, HullCatalog.YardFitOf(cur.Hull.Id).WithSkills(cur.Skills));
        _planFit = planned;
        _planLoaded = plan.Slot;
        _planNote = dropped > 0 ? Loc.F("{0} entries of this plan no longer fit and were left out.", dropped) : "";
    }
    /// <summary>
    /// The ask is drawn only on the ship in hand, not while planning, and only while stock still
    /// holds that slot.
    /// </summary>
    internal void AskPlanForSheet(int plan) { _plansRow = true; _planAsk = plan; }
    /// <summary>
    /// Rebuilds a layout one entry at a time, keeping an entry only if its module is known and the
    /// layout with it still forms a fit. For example, with five entries where the third names an
    /// unknown module and the fifth overfills its bay, three are kept and two are dropped. The
    /// result carries the fallback's skills, or is the fallback itself if the kept list fails.
    /// </summary>
    internal static (Fit Fit, int Dropped) FromPlan(HullDef hull, IEnumerable<FittedModule> modules, Fit fallback)
    {
        var entries = new List<LayoutEntry>(); int dropped = 0; Fit cand;
        foreach (var m in modules)
        {
            // A new list is built for each candidate, so a rejected entry leaves the kept list
            // untouched.
            var next = entries.Append(new(m.Socket, m.Module)).ToList();
            if (Modules.Find(m.Module) is not null && Fit.TryCreate(hull, next, out cand, out _) == FitError.None) entries = next; else dropped++;
        }
        // The last TryCreate rebuilds the fit from the kept entries, because cand from the loop
        // may belong to a rejected candidate.
        return Fit.TryCreate(hull, entries, out cand, out _) == FitError.None ? (cand.WithSkills(fallback.Skills), dropped) : (fallback, dropped);
    }
    internal void OpenInfoForSheet(string module, string? socket = null) => Info.Show(module, socket);
    /// <summary>A module to buy and fit: (module, socket, whether it has to be ordered).</summary>
    public (string Module, string Socket, bool Order)? BuyRequest { get; set; }
    /// <summary>A system to show on the galaxy map, where a known module is sold.</summary>
    public uint? MapRequest { get; set; }
    /// <summary>A recipe to open in the Workshop.</summary>
    public string? MakeRequest { get; set; }
    /// <summary>Open the designer on a specific socket, the way clicking its row does.</summary>
    internal void ChooseSocketForSheet(string socket)
    {
        // Unlike PickSocket, this always resets the picker, even when the socket is already
        // chosen.
        _socket = socket;
        _pick.Reset();
    }
    internal void OpenAllStatsForSheet()
    {
        _allStats = true;
    }
    /// <summary>Open the designer on the socket that module fits, so the numbers shown are the ones asked about.</summary>
    public void ShowFor(Fit fit, string module)
    {
        // Show resets the panel first, so it opens fresh even when the module is unknown or fits
        // no socket; in that case no socket is chosen.
        Show();
        var m = Modules.Find(module);
        if (m is null) return;
        var socket = OutfitterTab.SocketFor(fit, m);
        if (socket is null) return;
        // ResolveEntry's first item is the hull socket index, negative when the name matches none.
        var i = Fit.ResolveEntry(fit.Hull, socket).Item1;
        // For an outfit bay the bay itself is chosen, so the picker lists everything the bay takes
        // rather than one mounted entry.
        _socket = i >= 0 && fit.Hull.Sockets[i].IsOutfit ? fit.Hull.Sockets[i].Name : socket;
    }
    /// <summary>Whether this panel puts a single line of advice under its title the first time it is seen.</summary>
    public bool Coach { get; set; }
    /// <summary>The names the player has already seen, handed in by the game.</summary>
    public IReadOnlyCollection<string> Seen { get; set; } = [];
    /// <summary>Every name this panel saw itself for the first time while it was open, in the order it saw them: see <see cref="TakeSeen"/>.</summary>
    private readonly List<string> _newlySeen = [];
    /// <summary>What this panel saw for the first time while it was open, in order, for the game to write down.</summary>
    public IReadOnlyList<string> TakeSeen()
    {
        // Copies and then clears, so each name is handed to the game once.
        var seen = _newlySeen.ToArray();
        _newlySeen.Clear();
        return seen;
    }
    /// <summary>The sockets that hold a void gun: changing one asks first, because removing the gun destroys it.</summary>
    public IReadOnlyList<string> VoidGuns { get; set; } = [];
    public bool SkinsEnabled { get; set; }
    /// <summary>What this player has learned: a module whose skill gate is unmet cannot be chosen. Null is a player with nothing.</summary>
    public SkillSet? Skills { get; set; }
    /// <summary>True when the player asked for the ship's costume; the caller owns what that means.</summary>
    public bool SkinRequested { get; set; }
    /// <summary>A saved layout to write or apply: (true=save, slot).</summary>
    public (bool Save, int Slot)? LayoutRequest { get; private set; }
    /// <summary>
    /// The layout slot the player asked to delete.
    /// </summary>
    public int? DeleteRequest { get; set; }
    /// <summary>
    /// Resets selection, modes, plan state and the info card. It leaves request properties,
    /// _voidAsk, _planLoaded and _planNote as they were.
    /// </summary>
    public void Show() { Open = true; _socket = null; _saveMode = false; _deleteMode = false; _allStats = false; _planHull = null; _planFit = null; _plansRow = false; _planAsk = null; _pick.Reset(); Info.Close(); }
    /// <summary>
    /// Only hides the panel; socket choice and other state stay for the next Draw.
    /// </summary>
    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();
    /// <summary>Pretty prints a socket name the way a player says it: socket_engine_R as "Right engine". Names this list does not know stay as typed.</summary>
    internal static string Pretty(string socket)
    {
        // Bay names are handled first, because "socket_outfit_A" would otherwise fall through to
        // the numbered-name rule.
        var flat = OutfitName(socket);
        if (flat is not null) return flat;
        // For example, "socket_engine_R" becomes "engine R", which the switch maps to "Right
        // engine".
        var s = socket.Replace("socket_", "").Replace('_', ' ');
        return s switch
        {
            "weapon nose" => Loc.T("Nose (weapon)"),
            "hardpoint L" => Loc.T("Left hardpoint"),
            "hardpoint R" => Loc.T("Right hardpoint"),
            "engine L" => Loc.T("Left engine"),
            "engine R" => Loc.T("Right engine"),
            "utility dorsal" => Loc.T("Utility"),
            "cargo dorsal" => Loc.T("Cargo"),
            "light" => Loc.T("Light"),
            _ => NumberedSocket(s),
        };
    }
    /// <summary>The numbered classes, "weapon 2" to "Weapon 2"; other numbered names are capitalised.</summary>
    private static string NumberedSocket(string name)
    {
        // With no space, or a space at the start, or no number after the last space, the name is
        // returned unchanged, so "cargo" stays in lower case.
        var sp = name.LastIndexOf(' ');
        if (sp <= 0 || !int.TryParse(name.AsSpan(sp + 1), out int n)) return name;
        var root = name[..sp];
        // "weapon 2" has root "weapon" and n 2 and becomes "Weapon 2". An unknown root such as
        // "bay 3" has its first letter capitalised to "Bay 3"; root is never empty here because sp
        // is above zero.
        var word = root switch { "weapon" => Loc.F("Weapon {0}", n), "hardpoint" => Loc.F("Hardpoint {0}", n), "engine" => Loc.F("Engine {0}", n), "utility" => Loc.F("Utility {0}", n), "cargo" => Loc.F("Cargo {0}", n), _ => char.ToUpperInvariant(root[0]) + root[1..] + " " + n };
        return word;
    }
    /// <summary>The name of an outfit bay socket, "Internal A" or "Internal A · 2"; null for any other socket.</summary>
    internal static string? OutfitName(string socket)
    {
        // The prefix test is ordinal, so it does not depend on the culture.
        if (!socket.StartsWith("socket_outfit_", StringComparison.Ordinal)) return null;
        var rest = socket["socket_outfit_".Length..];
        var dot = rest.IndexOf('.');
        // Only the first dot splits. "socket_outfit_A.2" gives "Internal A · 2", and
        // "socket_outfit_B" gives "Internal B".
        return dot >= 0 ? Loc.F("Internal {0} · {1}", rest[..dot], rest[(dot + 1)..]) : Loc.F("Internal {0}", rest);
    }
    /// <summary>
    /// These members pass straight through to FitStats with no change.
    /// </summary>
    internal static string TargetEntry(Fit fit, string socket, ModuleDef module) => FitStats.TargetEntry(fit, socket, module);
    internal static (string Name, string Text, double Value, bool Bad)[] CalcineRows(Fit f) => FitStats.CalcineRows(f);
    internal static (string Name, string Text, double Value, bool Bad)[] OssariRows(Fit f) => FitStats.OssariRows(f);
    internal static (string Name, string Text, double Value, bool Bad)[] HoldRows(Fit f) => FitStats.HoldRows(f);
    internal static string ConcealmentText(Fit f) => FitStats.ConcealmentText(f);
    private static (string Name, string Text, double Value, bool Bad)[] Rows(Fit f) => FitStats.Rows(f);
    private static Fit? After(Fit fit, string socket, string? module) => FitStats.After(fit, socket, module);
    internal static (string Name, string Text, double Value, bool Bad, bool HigherBetter)[] Headline(Fit f) => FitStats.Headline(f);
    private static double MiningRate(Fit f) => FitStats.MiningRate(f);

    /// <summary>Draws the panel; returns a fit change the player asked for: (socket, module), a null module empties the socket.</summary>
    public (string Socket, string? Module)? Draw(UiContext ui, UiFont title, UiFont body, UiFont small, Fit fit, string station, string status, uint statusColour, FitStock? stock = null, UiRect? area = null)
    {
        // LayoutRequest lives for one Draw call: it is cleared here even when the panel is closed.
        // The other request properties are not cleared here.
        LayoutRequest = null;
        if (!Open) return null;
        var plan = Planning;
        // In plan mode the fit argument is replaced by the plan, so everything below draws and
        // edits _planFit.
        if (plan) fit = _planFit!;
        Stage.Plan = plan;
        (string Socket, string? Module)? result = null;
        Fit? preview = null;
        ModuleDef? unique = null;
        var s = ui.Scale;
        var pad = 18f * s;
        using var window = ui.WindowScope();
        // The overlay is open when it is forced, when the strip is hovered, or when it was open
        // last frame and the pointer is on last frame's overlay rectangle. All stats mode turns it
        // off.
        var statsHover = !_allStats && (ForceStatsHover || ui.Hovered(_stripRect) || _statsHover && ui.Hovered(_statsRect));
        // A using declaration, so the mute lasts to the end of Draw. It is on only while the
        // pointer is on the open overlay and not on the strip.
        using var mute = ui.Mute(_statsHover && statsHover && ui.Hovered(_statsRect) && !ui.Hovered(_stripRect));

        UiRect r;
        float y;
        // A given area means the panel is embedded: it draws its own heading row and no window
        // chrome.
        if (area is { } given)
        {
            r = given;
            y = r.Y + 6f * s;
            var head = plan
                ? Loc.F("PLAN  ·  {0}, not owned: equip anything to see its numbers; save up to {1} plans for this hull type.", Loc.Name(fit.Hull.Name), stock?.MaxPlans ?? 8)
                : Loc.F("Your ship: {0}", Loc.Name(fit.Hull.Name));
            // The skin button is offered only for the ship in hand, never in a plan.
            var skin = SkinsEnabled && !plan;
            var skinW = Em.ButtonW(ui, body, Loc.T("Skin"), 90f, 20f);
            var rowH = Em.Row(ui, body, 28f, 1, 6f);
            if (skin && ui.Button("fit.skin", new UiRect(r.Right - pad - skinW, y, skinW, rowH), Loc.T("Skin"), body, 4f * s, true, null))
                SkinRequested = true;
            var headFont = plan ? small : body;
            // The heading is fitted to the width left over after the skin button and its 10-pixel
            // gap.
            ui.Label(headFont, r.X + pad, y + (rowH - headFont.LineHeight) / 2f, Hud.Fit(headFont, head, r.W - 2f * pad - (skin ? skinW + 10f * s : 0f)), plan ? Theme.Accent : Theme.Text);
            y += rowH + 8f * s;
        }
        else
        {
            var w = MathF.Min(980f * s, ui.Width - 32f * s);
            // The window is taller with stock, leaving room for the layouts row.
            var h = MathF.Min((stock is null ? 560 : 640) * s, ui.Height - 96f * s);
            r = HudChrome.FullPanel(ui, w, h, 60f * s);
            PanelChrome.BeginWindow(ui, "fit", ref r, title, pad);
            var head = PanelChrome.Begin(ui, r, title, body, Loc.F("{0}  ·  SHIP  ·  {1}", station.ToUpperInvariant(), Loc.Name(fit.Hull.Name)), "fit", pad, 8f, null);
            // Closing sets Open to false, but the rest of this frame still draws.
            if (head.Closed) Open = false;
            // The hint is pushed left of where the skin button sits when skins are on.
            PanelChrome.Hint(ui, ref head, small, null, head.TitleRight + (SkinsEnabled ? 100f * s : 0f), null);
            if (SkinsEnabled && ui.Button("fit.skin", new UiRect(head.ToolsRight - 90f * s, head.Top, 90f * s, 28f * s), Loc.T("Skin"), body, 4f * s, true, null))
                SkinRequested = true;
            y = head.Below + 12f * s;
        }

        // The coach line shows when coaching is on and the topic is either already showing or
        // unseen by both the game and this panel.
        var coach = Coach && (_coachShowing || !Seen.Contains(CoachTopic) && !_newlySeen.Contains(CoachTopic));
        if (coach && !_coachShowing)
        {
            // The topic is recorded once, on the first frame it shows, for TakeSeen to hand over.
            _coachShowing = true;
            _newlySeen.Add(CoachTopic);
        }
        if (coach)
        {
            ui.Label(small, r.X + pad, y, Hud.Fit(small, Loc.T("Coach: click a socket on the ship, then pick a module on the right. Hover one to see the numbers change."), r.W - 2f * pad), Theme.Accent);
            y += small.LineHeight + 6f * s;
        }
        var top = y;

        // An open info card replaces the whole body, and Draw returns right after it.
        if (Info.Open)
        {
            // The stats overlay is turned off while the card is open, so its rectangle is not kept
            // as hovered.
            _statsHover = false;
            if (Info.Draw(ui, title, body, small, new UiRect(r.X + pad, top, r.W - 2f * pad, r.Bottom - pad - top), fit, Skills, InfoContext(fit, stock)) is { } press)
            {
                switch (press.Action)
                {
                    case ModuleInfoButtons.Fit:
                        // Putting a different module into a void gun socket is parked for
                        // confirmation instead of being returned. The confirmation box draws on
                        // the next frame, once the card is closed.
                        if (VoidGuns.Contains(press.Socket) && fit.In(press.Socket) is { } inSocket && inSocket.Id != press.Module)
                            _voidAsk = (press.Socket, press.Module);
                        else
                            result = (press.Socket, press.Module);
                        break;
                    case ModuleInfoButtons.BuyFit:
                        // Order is true only when this port's maker line has negative stock,
                        // meaning a to-order line. A missing line compares null with 0, which is
                        // false.
                        BuyRequest = (press.Module, press.Socket, stock is not null && stock.Makers.FirstOrDefault(l => l.Module == press.Module)?.Stock < 0);
                        break;
                    // Equip presses are acted on only in plan mode; elsewhere they are ignored.
                    case ModuleInfoButtons.Equip when plan:
                        if (After(fit, press.Socket, press.Module) is { } planned) _planFit = planned;
                        break;
                }
                // The picker moves to the socket the card acted on before the card closes.
                PickSocket(press.Socket);
                Info.Close();
            }
            return result;
        }

        // The height of the layouts row: a label plus one button row, or zero without stock.
        var layoutsH = stock is null ? 0f : small.LineHeight + 4f * s + Em.Row(ui, small, 30f, 1, 10f) + 8f * s;
        // The lowest line the body may use, above the status line and the layouts row.
        var bottom = r.Bottom - pad - small.LineHeight - 6f * s - layoutsH;
        var cover = statsHover ? _statsRect : default;
        // Tests for a positive overlap with the overlay; a default cover has width 0 and covers
        // nothing. For example, a cover at x 0, width 200 and a rect at x 150, width 100 overlap
        // by 50 across, so if the rows also overlap, the rect is covered. Touching edges overlap
        // by 0 and are not covered.
        bool Covered(UiRect x) => cover.W > 0f && MathF.Min(x.Right, cover.Right) - MathF.Max(x.X, cover.X) > 0f && MathF.Min(x.Bottom, cover.Bottom) - MathF.Max(x.Y, cover.Y) > 0f;
        // The picker ends 6 scaled pixels above the overlay when one is open.
        var pickBottom = cover.W > 0f ? MathF.Min(bottom, cover.Y - 6f * s) : bottom;
        // The list is at least as wide as a measured column holding the longest empty label, and
        // otherwise 40% of the panel with a scaled 460 cap.
        var listW = MathF.Max(Em.Col(ui, small, 300f, [Loc.T("Empty (to storage)")], 120f), MathF.Min(r.W * 0.4f, 460f * s * Em.TextFactor(ui, small, 15f)));
        // The list never takes more than 48% of the panel, so the ship side keeps at least about
        // half.
        listW = MathF.Min(listW, r.W * 0.48f);
        var listX = r.Right - pad - listW;
        y = top;
        // Cleared every frame, so a module stops being hovered as soon as the pointer leaves the
        // list.
        _hovered = null;
        ui.Label(small, listX, y, Hud.Fit(small, _socket is null ? Loc.T("PICK A SOCKET") : Loc.F("FITS {0}", Pretty(_socket).ToUpperInvariant()), listW), Theme.TextDim);
        y += small.LineHeight + 4f * s;

        var socketName = _socket;
        var sockIndex = socketName is null ? -1 : Fit.ResolveEntry(fit.Hull, socketName).Item1;
        var sock = sockIndex >= 0 ? fit.Hull.Sockets[sockIndex] : null;
        if (socketName is not null && sock is not null)
        {
            // When the bay itself is chosen there is no single module to count as fitted, so the
            // fitted-now row and the Empty button are off.
            var currentId = sock.IsOutfit && socketName == sock.Name ? null : fit.In(socketName)?.Id;
            var emptyH = Em.Row(ui, small, 28f, 1, 8f);
            var groups = plan ? PlanGroups(fit, sock, currentId, stock) : PickGroups(fit, sock, socketName, currentId, stock);
            // The list is never shorter than one button row.
            var picked = _pick.Draw(ui, new UiRect(listX, y, listW, MathF.Max(emptyH, pickBottom - emptyH - 6f * s - y)), body, small, "fit.pick", groups, true);
            if (picked.Opened?.Icon is { } opened && Modules.Find(opened) is not null)
                Info.Show(opened, sock.IsOutfit ? sock.Name : socketName);
            if (picked.Hovered is { Tag: ModuleDef hovered } hoverRow)
            {
                _hovered = hovered;
                // A preview is built only for an enabled row holding something other than what is
                // fitted now.
                if (hoverRow.Enabled && hovered.Id != currentId) preview = After(fit, socketName, hovered.Id);
                if (hovered.Unique is not null) unique = hovered;
            }
            if (picked.Pressed is { } row)
            {
                // Row ids carry the action in their prefix. Rows prefixed "fit.why.", "fit.local."
                // or "fit.planned." match none of these branches and do nothing when pressed.
                if (row.Id.StartsWith("fit.equip.", StringComparison.Ordinal) && row.Tag is ModuleDef equip && After(fit, socketName, equip.Id) is { } planned)
                    _planFit = planned;
                else if (row.Id.StartsWith("fit.module.", StringComparison.Ordinal) && row.Tag is ModuleDef module)
                    result = (socketName, module.Id);
                else if (row.Id.StartsWith("fit.buy.", StringComparison.Ordinal) && row.Tag is ModuleDef bought)
                    BuyRequest = (bought.Id, sock.IsOutfit ? sock.Name : socketName, false);
                else if (row.Id.StartsWith("fit.order.", StringComparison.Ordinal) && row.Tag is ModuleDef ordered)
                    BuyRequest = (ordered.Id, sock.IsOutfit ? sock.Name : socketName, true);
                else if (row.Id.StartsWith("fit.map.", StringComparison.Ordinal) && row.Tag is KnownElsewhere.ModuleSale sale)
                    MapRequest = sale.SystemId;
                else if (row.Id.StartsWith("fit.make.", StringComparison.Ordinal) && row.Tag is ModuleDef made && stock?.Recipes.GetValueOrDefault(made.Id) is { } recipe)
                    MakeRequest = recipe;
            }
            var emptyText = stock is null || plan ? Loc.T("Empty") : Loc.T("Empty (to storage)");
            var emptyRect = new UiRect(listX, pickBottom - emptyH, Em.ButtonW(ui, small, emptyText, 140f, 24f), emptyH);
            // Enabled only when something is fitted in that socket.
            if (ui.Button("fit.empty", emptyRect, emptyText, small, 4f * s, currentId is not null, null))
            {
                // On the ship, emptying is returned as a change with a null module; in a plan it
                // edits _planFit directly.
                if (!plan) result = (socketName, null);
                else if (After(fit, socketName, null) is { } emptied) _planFit = emptied;
            }
            // Hovering the Empty button previews the ship without that module.
            if (currentId is not null && ui.Hovered(emptyRect)) preview = After(fit, socketName, null);
        }
        else
        {
            StationChrome.Empty(ui, small, small, listX, y + 4f * s, listW, Loc.T("Click a socket on the ship, or the label beside it, to see what fits it here."), null, "empty.action");
        }

        var left = r.X + pad;
        var leftW = listX - pad - left;
        // The notes below describe the previewed fit when there is one, so a warning appears
        // before the change is made.
        var shown = preview ?? fit;
        var notes = new List<(string Text, uint Colour)>();
        // A power factor below 1 means the modules draw more than the grid supplies.
        if (shown.PowerFactor < 1d)
            notes.Add((Loc.F("Over the grid: systems run in turn, at {0:0}% (engines {1:0}%). Take a module off to run everything at full.", shown.PowerFactor * 100d, shown.EnginePower * 100d), Theme.Hostile));
        if (shown.UniqueCount > 1)
            notes.Add((Loc.F("{0} uniques: each draws and weighs {1:0}% more.", shown.UniqueCount, (UniqueRules.Penalty(shown.UniqueCount) - 1d) * 100d), Theme.Hostile));
        if (plan)
        {
            // The plan is priced against the yard fit of its hull type. An empty count dictionary
            // goes where DrawPlanAsk passes the station's available stock.
            var quote = PlanQuote.Of(HullCatalog.YardFitOf(fit.Hull.Id), fit.Layout.Entries, new Dictionary<string, int>(), stock?.Makers ?? Array.Empty<MakerLine>(), Skills);
            notes.Add((PlanQuote.Summary(quote), Theme.TextDim));
            if (_planNote.Length > 0) notes.Add((_planNote, Theme.Warning));
        }
        var stripH = small.LineHeight + body.LineHeight + 8f * s;
        var notesH = notes.Count * (small.LineHeight + 2f * s);
        // The headline strip sits directly above the notes, which end at bottom.
        var stripY = bottom - notesH - stripH;
        // Saved for the next frame's hover test at the start of Draw.
        _stripRect = new UiRect(left, stripY, leftW, stripH);
        if (!Covered(_stripRect)) DrawHeadline(ui, body, small, fit, preview, left, stripY, leftW, stripH);
        var noteY = stripY + stripH;
        foreach (var (noteText, noteColour) in notes)
        {
            if (!Covered(new UiRect(left, noteY, leftW, small.LineHeight)))
                ui.Label(small, left, noteY, Hud.Fit(small, noteText, leftW), noteColour);
            noteY += small.LineHeight + 2f * s;
        }

        // Only light and outfit sockets become chips. Each bay is followed by one chip per module
        // mounted in it, and mounted chips are marked as not bays.
        var chips = new List<(string Socket, string Text, bool Bay)>();
        for (var si = 0; si < fit.Hull.Sockets.Count; si++)
        {
            var sd = fit.Hull.Sockets[si];
            if (sd.IsLight)
                chips.Add((sd.Name, Loc.F("Light: {0}", fit.In(sd.Name)?.Name ?? Loc.T("basic, free")), true));
            else if (sd.IsOutfit)
            {
                // For example, a bay with 3.5 SEU used of 8 reads "Internal A: 3.5/8 SEU".
                chips.Add((sd.Name, Loc.F("{0}: {1:0.#}/{2:0.#} SEU", Pretty(sd.Name), fit.OutfitUsed(si), sd.OutfitRoom), true));
                foreach (var mounted in fit.Modules.Where(m => m.SocketIndex == si))
                    chips.Add((mounted.Name, mounted.Module.Name, false));
            }
        }
        var chipH = Em.Row(ui, small, 26f, 1, 8f);
        var chipRows = new List<List<(string Socket, string Text, bool Bay, float W)>>();
        if (chips.Count > 0)
        {
            // Every chip row starts after the INTERNAL label's width.
            var labelW = small.Measure(Loc.T("INTERNAL")) + 12f * s;
            var rowW = labelW;
            chipRows.Add([]);
            foreach (var (chipSocket, chipText, bay) in chips)
            {
                // A chip is never wider than the row space after the label.
                var cw = MathF.Min(leftW - labelW, small.Measure(chipText) + 18f * s);
                // A full row starts a new one, but never while the current row is still empty, so
                // an oversized chip still gets a row of its own.
                if (rowW + cw > leftW && chipRows[^1].Count > 0)
                {
                    chipRows.Add([]);
                    rowW = labelW;
                }
                chipRows[^1].Add((chipSocket, chipText, bay, cw));
                rowW += cw + 6f * s;
            }
        }
        var chipsH = chipRows.Count * (chipH + 4f * s);
        // The chip block stacks upward from just above the headline strip.
        var chipY = stripY - 6f * s - chipsH;
        // The whole chip block is skipped if the overlay overlaps any part of it.
        if (chipRows.Count > 0 && !Covered(new UiRect(left, chipY, leftW, chipsH)))
        {
            ui.Label(small, left, chipY + (chipH - small.LineHeight) / 2f, Loc.T("INTERNAL"), Theme.TextDim);
            var labelW = small.Measure(Loc.T("INTERNAL")) + 12f * s;
            foreach (var chipRow in chipRows)
            {
                var cx = left + labelW;
                foreach (var (chipSocket, chipText, bay, cw) in chipRow)
                {
                    var chosen = _socket == chipSocket;
                    // Only bay and light chips are tinted as able to take the hovered module.
                    // Mounted-module chips are not, and their names are never looked up.
                    var takes = _hovered is not null && bay && fit.Hull.Sockets.First(k => k.Name == chipSocket).Takes(_hovered);
                    uint? tint = chosen ? Theme.Accent : takes ? Theme.Good : null;
                    // The button carries no text; the chip label is drawn over it next, so it can
                    // be fitted and coloured on its own.
                    if (ui.Named(Loc.F("Socket {0}", chipSocket)).Button("fit.socket." + chipSocket, new UiRect(cx, chipY, cw, chipH), "", small, 4f * s, true, tint))
                        PickSocket(chipSocket);
                    ui.Label(small, cx + 9f * s, chipY + (chipH - small.LineHeight) / 2f, Hud.Fit(small, chipText, cw - 18f * s), chosen ? Theme.Accent : bay ? Theme.TextDim : Theme.Text);
                    cx += cw + 6f * s;
                }
                chipY += chipH + 4f * s;
            }
        }

        // The stage fills the space between the content top and the chip block, with a 4-pixel gap
        // when chips exist, and is never negative.
        var stage = new UiRect(left, top, leftW, MathF.Max(0f, stripY - 6f * s - chipsH - (chipsH > 0f ? 4f * s : 0f) - top));
        // The stage is cut to end 6 scaled pixels above the overlay.
        if (Covered(stage)) stage = stage with { H = MathF.Max(0f, cover.Y - 6f * s - stage.Y) };
        var statsText = _allStats ? Loc.T("Hide stats") : Loc.T("All stats");
        var statsW = Em.ButtonW(ui, small, statsText + " v", 100f, 20f);
        if (unique is null && _socket is { } fittedSocket && fit.In(fittedSocket) is { Unique: not null } fittedUnique && _hovered is null)
            unique = fittedUnique;

        NamedLayout? asked = null;
        // The plan ask belongs only to the ship in hand.
        if (!plan && _planAsk is { } askPlan)
            asked = stock?.Plans.FirstOrDefault(p => p.Slot == askPlan);
        // A slot missing from stock clears the ask, so it does not come back when the slot is
        // saved again.
        if (!plan && asked is null) _planAsk = null;

        // The stage is drawn only when it is at least two chip rows tall.
        if (stage.H >= 2f * chipH)
        {
            // The stage shows one thing, in this order: plan ask, all stats, the hovered unique, a
            // rig card, then the ship drawing.
            if (asked is not null)
                DrawPlanAsk(ui, small, fit, asked, stock!, stage);
            else if (_allStats)
                DrawAllStats(ui, body, small, fit, preview, stage, 0, 26f);
            else if (unique is { } shownUnique && _hovered is not null)
            {
                ui.Panel(stage, 6f * s, null);
                DrawUnique(ui, small, shownUnique, stock?.Uniques.FirstOrDefault(u => u.Module == shownUnique.Id), stage.X + 12f * s, stage.Y + 10f * s, stage.W - 24f * s);
            }
            else
            {
                // A rig card is shown for a hovered rig module, or, when nothing is hovered, for a
                // rig fitted in the chosen socket.
                var rig = _hovered is { } hov && RigsDef.IsRigWork(hov.Id) ? hov
                    : _hovered is null && _socket is { } rigSocket && fit.In(rigSocket) is { } inRig && RigsDef.IsRigWork(inRig.Id) ? inRig
                    : null;
                if (rig is not null)
                {
                    ui.Panel(stage, 6f * s, null);
                    RigCard.Draw(ui, small, rig, stage.X + 12f * s, stage.Y + 10f * s, stage.W - 24f * s);
                }
                else
                {
                    var marks = new List<StageMark>();
                    foreach (var mark in fit.Hull.Sockets)
                    {
                        // Bays and lights are shown as chips, so they get no mark on the drawing.
                        if (mark.IsOutfit || mark.IsLight) continue;
                        var inMark = fit.In(mark.Name);
                        // A mark is highlighted as able to take the hovered module only when it is
                        // not the chosen socket.
                        marks.Add(new StageMark(mark.Name, Pretty(mark.Name), inMark?.Name ?? Loc.T("Empty"), inMark?.Id, _socket == mark.Name, _hovered is not null && _socket != mark.Name && mark.Takes(_hovered)));
                    }
                    if (Stage.Draw(ui, small, stage, fit, marks) is { } clicked) PickSocket(clicked);
                }
            }
        }

        if (!Covered(_stripRect))
        {
            var btnH = Em.Row(ui, small, 24f, 1, 8f);
            if (ui.Named(_allStats ? Loc.T("Hide the ship's full numbers") : Loc.T("Show all the ship's numbers"))
                .Button("fit.stats", new UiRect(left + leftW - statsW, stripY + (stripH - btnH) / 2f, statsW, btnH), statsText + (_allStats ? " ^" : " v"), small, 4f * s, true, _allStats ? Theme.Accent : null))
                _allStats = !_allStats;
        }

        // The whole slot row is skipped if the overlay overlaps it.
        if (stock is not null && !Covered(new UiRect(r.X + pad, bottom + 4f * s, r.W - 2f * pad, layoutsH - 4f * s)))
        {
            var ly = bottom + 4f * s;
            var btnH = Em.Row(ui, small, 30f, 1, 10f);
            var saveW = MathF.Max(Em.ButtonW(ui, small, Loc.T("Save…"), 80f, 20f), Em.ButtonW(ui, small, Loc.T("Cancel"), 80f, 20f));
            var deleteW = MathF.Max(Em.ButtonW(ui, small, Loc.T("Delete…"), 80f, 20f), Em.ButtonW(ui, small, Loc.T("Cancel"), 80f, 20f));
            var plansW = MathF.Max(Em.ButtonW(ui, small, Loc.T("Plans…"), 80f, 20f), Em.ButtonW(ui, small, Loc.T("Layouts…"), 80f, 20f));
            // The slot row lists plans in plan mode or when the plans row is on; otherwise it
            // lists layouts.
            var plans = plan || _plansRow;
            var label = plan
                ? _saveMode ? Loc.T("PLANS  ·  PICK A SLOT TO SAVE THIS PLAN") : _deleteMode ? Loc.T("PLANS  ·  PICK ONE TO DELETE") : Loc.T("PLANS  ·  PICK ONE TO LOAD IT HERE")
                : _plansRow ? Loc.T("PLANS FOR THIS HULL TYPE  ·  PICK ONE TO LOAD IT AND BUY WHAT IS MISSING HERE")
                : _saveMode ? Loc.T("LAYOUTS  ·  PICK A SLOT TO SAVE THIS FIT") : _deleteMode ? Loc.T("LAYOUTS  ·  PICK ONE TO DELETE") : Loc.T("LAYOUTS  ·  PICK ONE TO REFIT");
            ui.Label(small, r.X + pad, ly, Hud.Fit(small, label, r.W - 2f * pad), Theme.TextDim);
            ly += small.LineHeight + 4f * s;
            var bx = r.X + pad;
            // Slot and mode buttons are disabled while the stats overlay is open.
            var live = !statsHover;
            // In the plans row on the ship, save and delete are hidden; a plan there is only asked
            // about and loaded.
            if (!_plansRow)
            {
                if (ui.Button("fit.savemode", new UiRect(bx, ly, saveW, btnH), _saveMode ? Loc.T("Cancel") : Loc.T("Save…"), small, 4f * s, live, _saveMode ? Theme.Accent : null))
                {
                    _saveMode = !_saveMode;
                    _deleteMode = false;
                }
                bx += saveW + 8f * s;
                // Delete is enabled only when something is saved: plans in plan mode, layouts
                // otherwise.
                if (ui.Button("fit.deletemode", new UiRect(bx, ly, deleteW, btnH), _deleteMode ? Loc.T("Cancel") : Loc.T("Delete…"), small, 4f * s, live && (plan ? stock.Plans.Count : stock.Layouts.Count) > 0, _deleteMode ? Theme.Hostile : null))
                {
                    _deleteMode = !_deleteMode;
                    _saveMode = false;
                }
                bx += deleteW + 8f * s;
            }
            if (!plan)
            {
                if (ui.Named(_plansRow ? Loc.T("Show the saved layouts") : Loc.T("Show the saved plans for this hull type"))
                    .Button("fit.plansmode", new UiRect(bx, ly, plansW, btnH), _plansRow ? Loc.T("Layouts…") : Loc.T("Plans…"), small, 4f * s, live, _plansRow ? Theme.Accent : null))
                {
                    _plansRow = !_plansRow;
                    // Switching between layouts and plans drops both modes and any open ask.
                    _saveMode = _deleteMode = false;
                    _planAsk = null;
                }
                bx += plansW + 8f * s;
            }
            var slots = plans ? stock.MaxPlans : stock.MaxLayouts;
            // The remaining width is split evenly with 6-pixel gaps, and Math.Max keeps zero slots
            // from dividing by zero. For example, 500 pixels left with 4 slots at scale 1 gives
            // (500 − 18) / 4 = 120.5 each.
            var slotW = (r.Right - pad - bx - (slots - 1) * 6 * s) / Math.Max(1, slots);
            for (var slot = 1; slot <= slots; slot++)
            {
                string? name;
                if (!plans)
                {
                    // A miss returns the default tuple, whose first item is 0. Slots start at 1,
                    // so the check below tells a miss from a hit.
                    var found = stock.Layouts.FirstOrDefault(x => x.Item1 == slot);
                    name = found.Item1 == slot ? found.Item2 : null;
                }
                else
                    name = stock.Plans.FirstOrDefault(p => p.Slot == slot)?.Name;
                var slotText = name ?? Loc.F("{0} · empty", slot);
                if (plan && _planLoaded == slot && name is not null) slotText = "> " + slotText;
                var id = plans ? "fit.plan." + slot : "fit.layout." + slot;
                uint? tint = _saveMode ? Theme.Accent : _deleteMode ? Theme.Hostile : plan && _planLoaded == slot ? Theme.Accent : null;
                if (ui.Named(plans ? Loc.F("Plan {0}: {1}", slot, slotText) : slotText)
                    .Button(id, new UiRect(bx, ly, slotW, btnH), Hud.Fit(small, slotText, slotW - 10f * s), small, 4f * s, live && (_saveMode || name is not null), tint))
                {
                    if (plan)
                    {
                        if (_saveMode)
                        {
                            // Saving into an empty slot names the plan after its number, and the
                            // slot becomes the loaded one.
                            PlanSaveRequest = (slot, name ?? Loc.F("Plan {0}", slot));
                            _planLoaded = slot;
                        }
                        else if (_deleteMode) PlanDeleteRequest = slot;
                        else if (stock.Plans.FirstOrDefault(p => p.Slot == slot) is { } load) LoadPlan(load);
                    }
                    else if (_plansRow) _planAsk = slot;
                    else if (_deleteMode) DeleteRequest = slot;
                    else LayoutRequest = (_saveMode, slot);
                    // Any slot press ends save or delete mode.
                    _saveMode = _deleteMode = false;
                }
                bx += slotW + 6f * s;
            }
        }

        if (status.Length > 0 && !Covered(new UiRect(r.X + pad, r.Bottom - pad - small.LineHeight, r.W - 2f * pad, small.LineHeight)))
            ui.Label(small, r.X + pad, r.Bottom - pad - small.LineHeight, Hud.Fit(small, status, r.W - 2f * pad), statusColour);

        // Catches changes from the picker and the Empty button. Emptying a void gun socket, or
        // putting a different module in it, waits for confirmation instead of being returned.
        if (result is { } want && VoidGuns.Contains(want.Socket) && fit.In(want.Socket) is { } heldGun && heldGun.Id != want.Module)
        {
            _voidAsk = want;
            result = null;
        }
        if (_voidAsk is { } voidChange)
        {
            var btnH = 26f * s;
            // The confirmation box sits just above the status line.
            var box = new UiRect(r.X + pad, r.Bottom - pad - 2f * small.LineHeight - btnH - 12f * s, r.W - 2f * pad, small.LineHeight + btnH + 12f * s);
            ui.Panel(box, 4f * s, VoidCard.Edge);
            ui.Label(small, box.X + 8f * s, box.Y + 4f * s, Hud.Fit(small, Loc.T("This void gun is bound to the ship. Removing it destroys it. Remove?"), box.W - 16f * s), Theme.Text);
            var remove = Loc.T("Remove");
            var keep = Loc.T("Keep it");
            var by = box.Y + small.LineHeight + 8f * s;
            var removeW = small.Measure(remove) + 24f * s;
            if (ui.Button("fit.void.remove", new UiRect(box.X + 8f * s, by, removeW, btnH), remove, small, 4f * s, true, Theme.Hostile))
            {
                // Remove hands back the parked change as this frame's result.
                result = voidChange;
                _voidAsk = null;
            }
            else if (ui.Button("fit.void.keep", new UiRect(box.X + 16f * s + removeW, by, small.Measure(keep) + 24f * s, btnH), keep, small, 4f * s, true, null))
                _voidAsk = null;
        }
        _statsHover = statsHover;
        // The overlay is drawn last, so it lies over everything else in the panel.
        if (statsHover) DrawStatsHover(ui, body, small, fit, preview, r, pad);
        return result;
    }

    /// <summary>The confirmation for loading a plan on the ship: what it costs here, and a button to buy and fit it.</summary>
    private void DrawPlanAsk(UiContext ui, UiFont small, Fit fit, NamedLayout plan, FitStock stock, UiRect r)
    {
        var s = ui.Scale;
        ui.Draw.RoundRect(r, 6f * s, Theme.Backing(235));
        ui.Panel(r, 6f * s, Theme.Accent);
        // The ship's current fit is the fallback if the plan forms no fit on this hull.
        var loaded = FromPlan(fit.Hull, plan.Modules, fit).Fit;
        // Unlike the plan-mode quote, this one counts what the station already has available.
        var quote = PlanQuote.Of(fit, loaded.Layout.Entries, stock.Available, stock.Makers, Skills);
        var rowH = Em.Row(ui, small, 28f, 1, 8f);
        var x = r.X + 12f * s;
        var w = r.W - 24f * s;
        var y = r.Y + 10f * s;
        ui.Label(small, x, y, Hud.Fit(small, Loc.F("LOAD PLAN  ·  {0}", plan.Name.ToUpperInvariant()), w), Theme.Accent);
        y += small.LineHeight + 6f * s;
        foreach (var (text, colour) in PlanQuote.Lines(quote, plan.Name, stock.Credits))
        {
            foreach (var line in small.Wrap(text, w))
            {
                // The break ends only the current text's lines; the next text is still tried. Room
                // is always kept for the button row.
                if (y + small.LineHeight > r.Bottom - rowH - 16f * s) break;
                ui.Label(small, x, y, line, colour);
                y += small.LineHeight + 2f * s;
            }
        }
        // With nothing to pay, the button just fits the plan.
        var confirm = quote.Total > 0L ? Loc.F("Buy and fit  ·  {0:N0} Cr", quote.Total) : Loc.T("Fit this plan");
        var confirmW = Em.ButtonW(ui, small, confirm, 140f, 24f);
        var cancelW = Em.ButtonW(ui, small, Loc.T("Cancel"), 80f, 20f);
        var by = r.Bottom - rowH - 10f * s;
        if (ui.Named(Loc.F("Load plan {0} and buy what is missing for {1:N0} Cr", plan.Name, quote.Total))
            .Button("fit.plan.confirm", new UiRect(x, by, confirmW, rowH), confirm, small, 4f * s, quote.CanBuy(stock.Credits), Theme.Accent))
        {
            // The quoted total goes along as the credit cap. The return skips drawing Cancel for
            // this frame.
            PlanFitRequest = (plan.Slot, quote.Total);
            _planAsk = null;
            return;
        }
        if (ui.Button("fit.plan.cancel", new UiRect(x + confirmW + 8f * s, by, cancelW, rowH), Loc.T("Cancel"), small, 4f * s, true, null))
            _planAsk = null;
    }

    /// <summary>All the ship's numbers, laid over the panel under the headline strip while the pointer is on it.</summary>
    private void DrawStatsHover(UiContext ui, UiFont body, UiFont small, Fit fit, Fit? preview, UiRect r, float pad)
    {
        var s = ui.Scale;
        var rows = Rows(fit);
        var width = r.W - 2f * pad;
        var after = preview is null ? null : Rows(preview);
        var top = _stripRect.Bottom + 2f * s;
        // The overlay must end inside both the screen and the panel.
        var limit = MathF.Min(ui.Height, r.Bottom) - 6f * s;
        var nameW = rows.Max(x => small.Measure(Loc.T(x.Name))) + 16f * s;

        (UiFont Font, int Columns, float Height, float RowPx) Layout(UiFont font, float rowPx)
        {
            // A changed value reads as the first word of the old text, an arrow and the new text,
            // so "120 m/s" going to 140 reads "120 → 140 m/s". The rows of the two fits are
            // matched by index.
            var valueW = rows.Select((x, i) => font.Measure(after is not null && Math.Abs(after[i].Value - x.Value) > 1e-9 ? x.Text.Split(' ')[0] + " → " + after[i].Text : x.Text)).Max() + 8f * s;
            var cellW = MathF.Min(width - 24f * s, nameW + valueW);
            // Counts how many cells fit across, with 16-pixel gutters and at least one. For
            // example, at scale 1 a width of 800 and a cell of 250 gives 792 / 266, which is 2
            // columns.
            var columns = Math.Max(1, (int)((width - 24f * s + 16f * s) / (cellW + 16f * s)));
            // The height comes from the rows per column, rounded up. For example, 13 rows in 2
            // columns take 7 row heights plus 16 pixels of padding.
            return (font, columns, (rows.Length + columns - 1) / columns * Em.Row(ui, font, rowPx, 1, 4f) + 16f * s, rowPx);
        }

        // Tries the body font, then the small font, then the small font with the smallest row; if
        // it still does not fit, the box is moved up.
        var layout = Layout(body, 20f);
        if (top + layout.Height > limit) layout = Layout(small, 20f);
        if (top + layout.Height > limit) layout = Layout(small, 0f);
        if (top + layout.Height > limit) top = MathF.Max(4f * s, limit - layout.Height);
        var box = new UiRect(r.X + pad, top, width, MathF.Min(layout.Height, limit - top));
        // Stored for the next frame's hover test, which keeps the overlay open while the pointer
        // is on it.
        _statsRect = box;
        ui.Draw.RoundRect(box, 6f * s, Theme.Backing(255));
        // The block covers the overlay's area; it is drawn after everything else in the panel.
        ui.Block(box);
        DrawAllStats(ui, layout.Font, small, fit, preview, box, layout.Columns, layout.RowPx);
    }

    /// <summary>The headline numbers in one strip, each showing where the previewed change takes it.</summary>
    private static void DrawHeadline(UiContext ui, UiFont body, UiFont small, Fit fit, Fit? preview, float x, float y, float w, float cellH)
    {
        var s = ui.Scale;
        var now = Headline(fit);
        var then = preview is null ? null : Headline(preview);
        // Width is kept for the stats button at its widest label, plus a 10-pixel gap.
        var buttonW = Em.ButtonW(ui, small, Loc.T("Hide stats") + " ^", 100f, 20f) + 10f * s;
        var texts = new string[now.Length];
        var colours = new uint[now.Length];
        var widths = new float[now.Length];
        for (var i = 0; i < now.Length; i++)
        {
            var (name, text, value, bad, higherBetter) = now[i];
            texts[i] = text;
            colours[i] = bad ? Theme.Hostile : Theme.Text;
            if (then is not null && Math.Abs(then[i].Value - value) > 1e-9)
            {
                texts[i] = text.Split(' ')[0] + " → " + then[i].Text;
                // A bad new value is always red. Otherwise the change is green when its direction
                // matches HigherBetter: with higher better, 100 to 120 is green and 100 to 80 is
                // red.
                colours[i] = then[i].Bad ? Theme.Hostile : then[i].Value > value == higherBetter ? Theme.Good : Theme.Hostile;
            }
            // Each cell is as wide as the wider of its name and its value, plus 12 pixels.
            widths[i] = MathF.Max(small.Measure(name), body.Measure(texts[i])) + 12f * s;
        }
        var room = w - buttonW;
        var total = widths.Sum();
        var cx = x;
        for (var i = 0; i < now.Length; i++)
        {
            // Spare room is shared evenly; too little room scales every cell in proportion. For
            // example, widths 100 and 200 in a room of 600 become 250 and 350, and in a room of
            // 150 become 50 and 100.
            var cw = total <= room ? widths[i] + (room - total) / now.Length : room * widths[i] / total;
            ui.Label(small, cx, y + 2f * s, Hud.Fit(small, now[i].Name, cw - 8f * s), Theme.TextDim);
            ui.Label(body, cx, y + 4f * s + small.LineHeight, Hud.Fit(body, texts[i], cw - 8f * s), colours[i]);
            cx += cw;
        }
    }

    private static void DrawAllStats(UiContext ui, UiFont body, UiFont small, Fit fit, Fit? preview, UiRect r, int columns = 0, float rowPx = 26f)
    {
        var s = ui.Scale;
        ui.Panel(r, 6f * s, null);
        var now = Rows(fit);
        var then = preview is null ? null : Rows(preview);
        var rowH = Em.Row(ui, body, rowPx, 1, 4f);
        // A fixed column count sets rows per column by rounding up; otherwise the rows that fit
        // the height decide it. For example, 20 rows at 8 per column give 3 columns.
        var perColumn = columns > 0 ? (now.Length + columns - 1) / columns : Math.Max(1, (int)((r.H - 16f * s) / rowH));
        var cols = (now.Length + perColumn - 1) / perColumn;
        var colW = (r.W - 24f * s - (cols - 1) * 16 * s) / Math.Max(1, cols);
        var nameW = MathF.Min(Em.Col(ui, small, 70f, now.Select(n => Loc.T(n.Name)), 12f), columns > 0 ? colW - 40f * s : colW * 0.45f);
        for (var i = 0; i < now.Length; i++)
        {
            var (name, text, value, bad) = now[i];
            var x = r.X + 12f * s + i / perColumn * (colW + 16f * s);
            var y = r.Y + 8f * s + i % perColumn * rowH;
            // Rows that would spill past the bottom are skipped rather than clipped.
            if (y + rowH > r.Bottom) continue;
            var shown = text;
            var colour = bad ? Theme.Hostile : Theme.Text;
            if (then is not null && Math.Abs(then[i].Value - value) > 1e-9)
            {
                shown = text.Split(' ')[0] + " → " + then[i].Text;
                // Unlike the headline, any change that is not bad is shown in the accent colour,
                // whatever its direction.
                colour = then[i].Bad ? Theme.Hostile : Theme.Accent;
            }
            ui.Label(small, x, y + (rowH - small.LineHeight) / 2f, Hud.Fit(small, Loc.T(name), nameW - 8f * s), Theme.TextDim);
            var fitted = Hud.Fit(body, shown, colW - nameW);
            // Values are right-aligned against the column's edge.
            ui.Label(body, x + colW - body.Measure(fitted), y + (rowH - body.LineHeight) / 2f, fitted, colour);
        }
    }

    /// <summary>The local recipe for each module a recipe known at this port makes, for "Make one": empty when the view is for another port.</summary>
    internal static IReadOnlyDictionary<string, string> RecipesFrom(CraftingView? view, uint system, uint body, string origin)
    {
        var recipes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Returns an empty map when there is no view or the view is for another system or body.
        if (view is null || view.SystemId != system || view.BodyId != body) return recipes;
        foreach (var r in CraftingPanel.KnownHere(view, origin))
        {
            // Recipes that need a hull or that recycle are not offered as a way to make a module.
            if (r.Hull.Length != 0 || r.Recycle) continue;
            // TryAdd keeps the first recipe found for each module, and only known modules are
            // added.
            foreach (var (item, _) in r.Outputs) if (Modules.Find(item) is not null) recipes.TryAdd(item, r.Id);
        }
        return recipes;
    }
    /// <summary>
    /// The picker is reset only when the socket actually changes.
    /// </summary>
    private void PickSocket(string socket) { if (_socket != socket) _pick.Reset(); _socket = socket; }

    /// <summary>A module's key number, or how it changes that of the module fitted now.</summary>
    internal static (string Text, uint Colour)? DeltaOf(ModuleDef m, ModuleDef? current)
    {
        // A module with no key stat shows no number.
        var (stat, value) = OutfitterTab.KeyStat(m);
        if (stat.Length == 0) return null;
        if (current is not null)
        {
            var (currentStat, currentValue) = OutfitterTab.KeyStat(current);
            // When both modules share a key stat, the difference is shown; otherwise the new
            // module's own value is shown.
            if (currentStat == stat) return StationChrome.Delta(value - currentValue, stat, true, "0.#");
        }
        return (Loc.F("{0:0.#} {1}", value, stat), Theme.Text);
    }
    /// <summary>
    /// The sort key for the pickers: the gain over the fitted module when both share a key stat,
    /// otherwise the raw value, even though that compares different units.
    /// </summary>
    private static double Better(ModuleDef m, ModuleDef? current)
    {
        var (stat, value) = OutfitterTab.KeyStat(m);
        if (current is not null)
        {
            var (currentStat, currentValue) = OutfitterTab.KeyStat(current);
            if (currentStat == stat) return value - currentValue;
        }
        return value;
    }
    /// <summary>The skill a module still needs, as words; null when nothing stands in the way.</summary>
    private string? Gate(ModuleDef m)
    {
        // With no skill set, no gate is reported.
        if (Skills is not { } skills || ModuleGates.Unmet(m, skills) is not { } unmet) return null;
        // Falls back to the skill id when the catalogue does not know the skill.
        return Loc.F("needs {0} {1}", Loc.Name(SkillCatalog.Default.Find(unmet.Item1)?.Name ?? unmet.Item1), unmet.Item2);
    }

    /// <summary>The modules the socket takes, grouped by where the player can get them.</summary>
    internal IReadOnlyList<PickGroup> PickGroups(Fit fit, SocketDef def, string socket, string? currentId, FitStock? stock)
    {
        var current = currentId is null ? null : Modules.Find(currentId);
        // Bay sockets show whether a module fits internally; for other sockets the internal note
        // appears only when the module could also go internal.
        string Detail(ModuleDef m) => Loc.F("{0:0.#} PU · {1:0.#} t", m.DrawPu, m.MassTonnes)
            + (def.IsOutfit ? "  ·  " + (m.HoldType ? Loc.T("internal, 75%") : Loc.T("internal")) : m.InternalOk ? "  ·  " + Loc.T("also internal") : "");
        // The fitted module is left out here and shown once as the disabled head row.
        var takes = Modules.All.Where(m => def.Takes(m) && m.Id != currentId).ToList();
        PickRow? fitted = null;
        if (current is not null)
            fitted = new PickRow("fit.module." + current.Id, current.Name, current.Id, Loc.F("{0}  ·  {1}", Loc.T("fitted now"), Detail(current)), null, Loc.T("Fitted"), false, null, null) { Tag = current };
        var head = fitted is not null ? new[] { fitted } : Array.Empty<PickRow>();

        // Without stock, everything the socket takes is listed under one heading, and rows are
        // enabled only when no skill gate stands in the way. A count of 0 keeps adapted and unique
        // modules out.
        if (stock is null)
        {
            var all = head.Concat(takes.Where(m => Listable(m, 0)).Select(m =>
                new PickRow("fit.module." + m.Id, m.Name, m.Id, Detail(m), DeltaOf(m, current), Loc.T("Fit"), Gate(m) is null, null, Loc.F("Fit {0}", m.Name)) { Tag = m })).ToList();
            return [new PickGroup("all", Loc.T("MODULES"), all, Loc.T("No module fits this socket."))];
        }

        PickRow MineRow(ModuleDef m)
        {
            var gate = Gate(m);
            if (gate is null)
                return new PickRow("fit.module." + m.Id, m.Name, m.Id, Loc.F("x{0}  ·  {1}", stock.Available[m.Id], Detail(m)), DeltaOf(m, current), Loc.T("Fit"), true, null, Loc.F("Fit {0}", m.Name)) { Tag = m };
            return new PickRow("fit.module." + m.Id, m.Name, m.Id, Loc.F("x{0}  ·  {1}", stock.Available[m.Id], gate), DeltaOf(m, current), Loc.T("Fit"), false, null, null) { Tag = m };
        }
        // Unknown credits count as unaffordable. Price plus gate cost must be covered: 1000 plus
        // 200 against 1150 credits fails.
        bool Affordable(MakerLine l) => stock.Credits is { } credits && credits >= l.Price + l.GateCost;
        PickRow MakerRow(MakerLine l, ModuleDef m)
        {
            // Checks run in order: a fit gate and then a skill gate give an info-only row; a stock
            // line gives Buy & fit; anything else gives Order.
            if (l.FitGate.Length > 0)
                return new PickRow("fit.why." + m.Id, m.Name, m.Id, PriceLine(l), DeltaOf(m, current), null, true, Loc.F("{0}. Buy it from the Market's Modules tab; it waits in storage until you can fit it.", l.FitGate), null) { Tag = m };
            if (Gate(m) is { } gate)
                return new PickRow("fit.why." + m.Id, m.Name, m.Id, PriceLine(l), DeltaOf(m, current), null, true, Loc.F("You {0} to fit it (Skills).", gate), null) { Tag = m };
            if (l.Stock >= 0)
                return new PickRow("fit.buy." + m.Id, m.Name, m.Id, PriceLine(l), DeltaOf(m, current), Loc.T("Buy & fit"), Affordable(l) && l.Stock > 0, null, Loc.F("Buy and fit {0}", m.Name)) { Tag = m };
            return new PickRow("fit.order." + m.Id, m.Name, m.Id, PriceLine(l), DeltaOf(m, current), Loc.T("Order"), Affordable(l), null, Loc.F("Order {0}, built for you here", m.Name)) { Tag = m };
        }

        // Your own modules come first, best gain first and then by name, after the fitted-now row.
        var mine = head.Concat(takes
            .Where(m => stock.Available.GetValueOrDefault(m.Id) > 0 && Listable(m, stock.Available.GetValueOrDefault(m.Id)))
            .OrderByDescending(m => Better(m, current))
            .ThenBy(m => m.Name, StringComparer.Ordinal)
            .Select(MineRow)).ToList();
        // Maker lines at this port for modules the socket takes, minus the fitted one.
        var here = stock.Makers.Select(l => (Line: l, Module: Modules.Find(l.Module)))
            .Where(x => x.Module is { } m && def.Takes(m) && m.Id != currentId).ToList();
        var open = here.Where(x => x.Line.Locked.Length == 0).ToList();
        // Affordable unlocked lines are sorted by gain and then by price; costly ones by price
        // alone; locked ones by tier.
        var buy = open.Where(x => Affordable(x.Line)).OrderByDescending(x => Better(x.Module!, current)).ThenBy(x => x.Line.Price)
            .Select(x => MakerRow(x.Line, x.Module!)).ToList();
        var costly = open.Where(x => !Affordable(x.Line)).OrderBy(x => x.Line.Price)
            .Select(x => MakerRow(x.Line, x.Module!)).ToList();
        var locked = here.Where(x => x.Line.Locked.Length > 0).OrderBy(x => x.Line.Tier)
            .Select(x => new PickRow("fit.why." + x.Module!.Id, x.Module.Name, x.Module.Id, PriceLine(x.Line), DeltaOf(x.Module, current), null, true, x.Line.Locked, null) { Tag = x.Module }).ToList();
        // A module sold here in any form, even locked, is left out of the known-elsewhere list.
        var hereIds = here.Select(x => x.Line.Module).ToHashSet(StringComparer.Ordinal);
        var away = stock.Elsewhere
            .Where(e => !hereIds.Contains(e.Module) && Modules.Find(e.Module) is { } m && def.Takes(m) && m.Id != currentId)
            .Select(e => new PickRow("fit.map." + e.Module, Modules.Find(e.Module)!.Name, e.Module, Loc.F("{0}  ·  {1} jumps  ·  last known {2:N0} Cr", e.Port, e.Jumps, e.Price), DeltaOf(Modules.Find(e.Module)!, current), Loc.T("Map"), true, null, Loc.F("Show {0} on the map", e.Port)) { Tag = e })
            .ToList();

        var groups = new List<PickGroup>
        {
            new("mine", Loc.T("YOURS HERE"), mine, Loc.T("None of yours here (storage and hold).")),
            new("buy", Loc.T("BUY HERE"),
                stock.Local.Select(l => new PickRow("fit.local." + l.Commodity, Loc.F("Local specialty: {0}", l.Variant), l.Commodity, l.Standout, null, null, true, l.Standout, null)).Concat(buy).ToList(),
                stock.Makers.Count == 0 ? Loc.T("No maker sells modules at this port.") : away.Count > 0 ? Loc.F("None for sale here. {0} known elsewhere below.", away.Count) : Loc.T("None for sale here."))
            {
                Folds = [("costly", Loc.T("Too costly"), costly), ("locked", Loc.T("Info: locked"), locked)],
            },
        };
        // Lists modules with a known local recipe, excluding adapted and unique ones.
        var make = takes
            .Where(m => stock.Recipes.ContainsKey(m.Id) && Listable(m, 0))
            .OrderByDescending(m => Better(m, current))
            .ThenBy(m => m.Name, StringComparer.Ordinal)
            .Select(m => new PickRow("fit.make." + m.Id, m.Name, m.Id, Loc.F("{0}  ·  {1}", Loc.T("a recipe you know"), Detail(m)), DeltaOf(m, current), Loc.T("Make one"), true, null, Loc.F("Make {0} in the Workshop", m.Name)) { Tag = m })
            .ToList();
        // The make and elsewhere groups are added only when they have rows.
        if (make.Count > 0) groups.Add(new PickGroup("make", Loc.T("MAKE HERE"), make, null) { Limit = 5 });
        if (away.Count > 0) groups.Add(new PickGroup("away", Loc.T("KNOWN ELSEWHERE"), away, null) { Limit = 5 });
        return groups;
    }

    /// <summary>The modules a planned socket takes, split by whether this port sells them.</summary>
    internal IReadOnlyList<PickGroup> PlanGroups(Fit fit, SocketDef def, string? currentId, FitStock? stock)
    {
        var current = currentId is null ? null : Modules.Find(currentId);
        var makers = stock?.Makers ?? Array.Empty<MakerLine>();
        string Detail(ModuleDef m) => Loc.F("{0:0.#} PU · {1:0.#} t", m.DrawPu, m.MassTonnes)
            + (def.IsOutfit ? "  ·  " + (m.HoldType ? Loc.T("internal, 75%") : Loc.T("internal")) : "");
        // Counts a line as sold here when it is a stock line, even a sold-out one, and unlocked;
        // to-order lines do not count.
        MakerLine? SoldHere(ModuleDef m) => makers.FirstOrDefault(l => l.Module == m.Id && l.Stock >= 0 && l.Locked.Length == 0);
        string Note(ModuleDef m, MakerLine? line)
        {
            var parts = new List<string> { line is not null ? Loc.F("here {0:N0} Cr", line.Price) : Loc.T("(x) not sold here") };
            if (Gate(m) is { } gate) parts.Add("(!) " + gate);
            if (m.Unique is not null) parts.Add(Loc.T("(*) unique"));
            return string.Join("  ·  ", parts);
        }
        PickRow EquipRow(ModuleDef m) => new PickRow("fit.equip." + m.Id, m.Name, m.Id, Detail(m) + "  ·  " + Note(m, SoldHere(m)), DeltaOf(m, current), Loc.T("Equip"), true, null, Loc.F("Equip {0} in the plan", m.Name)) { Tag = m };

        // Adapted modules are never offered in a plan.
        var takes = Modules.All
            .Where(m => def.Takes(m) && m.Id != currentId && !m.AdaptedFrom.HasValue)
            .OrderByDescending(m => Better(m, current))
            .ThenBy(m => m.Name, StringComparer.Ordinal)
            .ToList();
        PickRow? planned = null;
        if (current is not null)
            planned = new PickRow("fit.planned." + current.Id, current.Name, current.Id, Loc.F("{0}  ·  {1}", Loc.T("in the plan now"), Note(current, SoldHere(current))), null, Loc.T("Planned"), false, null, null) { Tag = current };
        // The planned row joins the group that matches whether its module is sold here.
        var sold = current is not null && SoldHere(current) is not null;
        var here = (planned is not null && sold ? new[] { planned } : Array.Empty<PickRow>())
            .Concat(takes.Where(m => SoldHere(m) is not null).Select(EquipRow)).ToList();
        var away = (planned is not null && !sold ? new[] { planned } : Array.Empty<PickRow>())
            .Concat(takes.Where(m => SoldHere(m) is null).Select(EquipRow)).ToList();
        return
        [
            new PickGroup("plan.here", Loc.T("SOLD HERE"), here, makers.Count == 0 ? Loc.T("No maker sells modules at this port.") : Loc.T("None of these is sold here.")),
            new PickGroup("plan.away", Loc.T("NOT SOLD HERE"), away, Loc.T("Everything this socket takes is sold here.")) { Limit = 8 },
        ];
    }

    private static void DrawUnique(UiContext ui, UiFont small, ModuleDef m, UniqueInfo? info, float x, float y, float w)
    {
        // Assumes a unique module; the caller only draws this for a module whose Unique is set.
        var stats = m.Unique!;
        var lines = new List<(string Text, uint Colour)> { (Loc.F("UNIQUE  ·  {0}", Loc.Name(m.Name).ToUpperInvariant()), Theme.Accent) };
        if (info is not null)
        {
            // A positive number adds the run size, such as "No. 3 of 10, found by …"; otherwise
            // only the finder is shown.
            var found = info.Number > 0 ? Loc.F("No. {0} of {1}, found by {2}", info.Number, info.Run, info.Finder) : Loc.F("Found by {0}", info.Finder);
            lines.Add((info.Kills > 0 ? Loc.F("{0} · {1} kills", found, info.Kills) : found, Theme.Text));
        }
        foreach (var line in small.Wrap(Loc.F("Better: {0}", Loc.T(stats.Strength)), w)) lines.Add((line, Theme.Good));
        foreach (var line in small.Wrap(Loc.F("Cost: {0}", Loc.T(stats.Cost)), w)) lines.Add((line, Theme.Hostile));
        if (info is not null && info.Damaged)
            lines.Add((Loc.F("Damaged: fitting it repairs it for {0:N0} cr.", info.RepairCost), Theme.Hostile));
        // Only the last history entry is shown, wrapped to the width.
        if (info?.History.LastOrDefault() is { } last)
            foreach (var line in small.Wrap(last, w)) lines.Add((line, Theme.TextDim));
        foreach (var (text, colour) in lines)
        {
            ui.Label(small, x, y, text, colour);
            y += small.LineHeight + 2f * ui.Scale;
        }
    }

    /// <summary>The status line for a fit the client refused.</summary>
    public static (string Text, uint Colour) Status(FitError error) => error switch
    {
        FitError.None => ("", Theme.TextDim),
        FitError.NotAccepted => (Loc.T("That socket does not take that kind of module."), Theme.Hostile),
        FitError.OrganicOnly => (Loc.T("A grown hull takes only grown modules; a Quiver Sac grows only in a grown hull."), Theme.Hostile),
        FitError.NotInternal => (Loc.T("That module needs a mount: it cannot go in an outfit bay."), Theme.Hostile),
        FitError.OutfitFull => (Loc.T("That outfit bay has no room for it."), Theme.Hostile),
        _ => (Loc.T("Refused."), Theme.Hostile),
    };

    /// <summary>The status line for a fit the station refused.</summary>
    public static (string Text, uint Colour) Status(ReasonCode reason, IReadOnlyList<string>? p = null) => reason switch
    {
        ReasonCode.None => ("", Theme.TextDim),
        ReasonCode.WrongSocket => (Loc.T("That socket does not take that kind of module."), Theme.Hostile),
        ReasonCode.AlreadyEmpty => (Loc.T("That socket is already empty."), Theme.Hostile),
        ReasonCode.NoModule => (Loc.T("None of that module here: build one, or bring it in the hold."), Theme.Hostile),
        ReasonCode.CargoWontFit => (Loc.T("Your cargo would not fit the hold: unload first."), Theme.Hostile),
        ReasonCode.EmptySlot => (Loc.T("Nothing is saved in that slot."), Theme.Hostile),
        ReasonCode.NotDocked => (Loc.T("Dock at a station to refit."), Theme.Hostile),
        ReasonCode.NoFittingService => (Loc.T("This port has no fitting service."), Theme.Hostile),
        ReasonCode.Busy => (Loc.T("Still saving the last change; try again."), Theme.Hostile),
        ReasonCode.InvalidFit => (Loc.T("That fit is not valid."), Theme.Hostile),
        ReasonCode.NeedsAdapter => (Loc.T("A foreign module needs a Technology Adapter with room for it."), Theme.Hostile),
        ReasonCode.SkillMissing => (p is { Count: > 0 } && ReasonText.Skill(p) is { Length: > 0 } skill
            ? Loc.F("You need {0} to fit that.", skill)
            : Loc.T("You have not learned to fit that module yet."), Theme.Hostile),
        ReasonCode.NeedsMount => (Loc.T("That module needs a mount: it cannot go in an outfit bay."), Theme.Hostile),
        ReasonCode.OutfitFull => (Loc.T("That outfit bay has no room for it."), Theme.Hostile),
        ReasonCode.TankHoldsFuel => (Loc.T("That tank holds fuel you carry: burn or transfer fuel first."), Theme.Hostile),
        _ => (ReasonText.Of(reason, p), Theme.Hostile),
    };

    /// <summary>Adapted and unique modules are listed only when the player has one.</summary>
    internal static bool Listable(ModuleDef m, int have) => (!m.AdaptedFrom.HasValue || have > 0) && (m.Unique is null || have > 0);

    /// <summary>A maker's price, with its stock or order time.</summary>
    internal static string PriceLine(MakerLine l)
    {
        // A stock of zero or more is a stock line and zero reads as sold out; a negative stock is
        // a to-order line with its hours.
        if (l.Stock >= 0)
            return l.Stock != 0 ? Loc.F("{0:N0} Cr  ·  {1} in stock", l.Price, l.Stock) : Loc.F("{0:N0} Cr  ·  sold out", l.Price);
        return Loc.F("{0:N0} Cr  ·  to order, {1:0} h", l.Price, l.Hours);
    }
}
