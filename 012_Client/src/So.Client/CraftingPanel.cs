/*
 * Part of the crafting panel: it holds the panel's open state, the current section and the
 * selection layers (item, order, placed entry, info card), and formats names, amounts and
 * durations for display. Show resets everything to the Make section, and Asked passes the load
 * query on to the loading state. Back unwinds one selection layer per call and closes the panel
 * only when none is left. Topics first seen while the panel is open collect in a list until
 * TakeSeen hands them out. The rail builder combines OnHand, OrdersShown, ResearchShown and
 * BenchShown to decide which sections appear.
 */
using So.Sim.Economy;
using So.Sim.Crafting;
using So.UI;
using So.Contracts;
using So.Sim.Science;
using So.Sim.Skills;
using So.Sim.Augments;
using So.ClientCore;
using System.Linq;

namespace So.Client;

/// The crafting panel: what you can make here, what is being made, what is on hand,
/// research, the sampling bench and the rig, one section at a time.
internal sealed partial class CraftingPanel : IFullPanel
{
    public Func<string, IReadOnlyList<string>>? WhereToGet { get; set; }
    public Func<string, string>? LocalVariant { get; set; }
    /// <summary>
    /// Any pinned entry hides the Research section completely; see ResearchShown.
    /// </summary>
    public IReadOnlyList<string> Pinned { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Topics already seen before opening. MarkSeen and WasSeen check both this collection and
    /// _newlySeen, so each topic is recorded at most once.
    /// </summary>
    public IReadOnlyCollection<string> Seen { get; set; } = Array.Empty<string>();
    // Topics first seen while open, handed out once by TakeSeen.
    private readonly List<string> _newlySeen = new();
    private readonly ModuleInfoCard _card = new();
    private readonly HashSet<string> _looked = new(StringComparer.Ordinal);
    private string _filter = "";
    // Section-local scroll positions: each section scrolls on its own.
    private readonly ScrollList _makeList = new();
    private readonly So.UI.ScrollList _handList = new();
    private readonly So.UI.ScrollList _ordersList = new();
    private readonly So.UI.ScrollList _rigList = new();
    private string _origin = "sol";
    private int _labs = 1;
    private string _cargo = "";
    private readonly ListPicker _cargoPicker = new();
    public bool HoldsHere { get; set; }
    private readonly HashSet<string> _toggled = new(StringComparer.Ordinal);
    private readonly InfoFold _folds = new();
    public bool Offline { get; set; }
    public bool Coach { get; set; }
    public So.Sim.Fitting.Fit? OwnFit { get; set; }
    public bool Open { get; private set; }
    /// <summary>
    /// Both loading states get the same clock; a null clock is passed through unchanged.
    /// </summary>
    public CraftingPanel(Func<long>? clock = null) { _load = new LoadingState(clock); _previewLoad = new LoadingState(clock); }
    internal void OpenResearchStartForSheet(string project) { _section = WorkshopSection.Research; _startProject = project; }
    public bool MarketRequested { get; set; }
    /// <summary>
    /// Copies the list and then clears it, so each topic is returned by one call only; a second
    /// call straight after returns an empty list.
    /// </summary>
    public IReadOnlyList<string> TakeSeen() { var seen = _newlySeen.ToArray(); _newlySeen.Clear(); return seen; }
    private void MarkSeen(string topic)
    {
        if (Seen.Contains(topic) || _newlySeen.Contains(topic)) return;
        _newlySeen.Add(topic);
    }
    private bool WasSeen(string topic) => Seen.Contains(topic) || _newlySeen.Contains(topic);
    public void Show()
    {
        // Returns to the first page of Make and closes every fold. It does not touch either
        // loading state.
        Open = true; _page = 0; _order = null; _placed = null; _item = null;
        _section = WorkshopSection.Make; _startProject = null; _coachShowing = false;
        _folds.CloseAll();
    }

    public void Show(Guid query) { Show(); Asked(query); }
    /// <summary>
    /// Opens an order for one run of the recipe as a module and returns whatever OpenOrder returns.
    /// </summary>
    public CraftingRequest? ShowOrder(Guid query, string recipe) { Show(query); return OpenOrder(BuildKindCode.Module, recipe, 1, false); }
    public void Asked(Guid query) => _load.Asked(query);
    public static string LoadProblem(ReasonCode? refused, double waitedSeconds) =>
        LoadingState.Problem(refused, waitedSeconds, Loc.T("Couldn't load crafting here, try again."), LoadReason);
    /// <summary>
    /// Any reason code not listed falls back to the same generic message LoadProblem uses.
    /// </summary>
    private static string LoadReason(ReasonCode code) => code switch
    {
        ReasonCode.NotDocked => Loc.T("Dock at a port to use crafting."),
        ReasonCode.Forbidden => Loc.T("There is no crafting service here."),
        _ => Loc.T("Couldn't load crafting here, try again."),
    };

    public void Close() => Open = false;
    void IFullPanel.Close(UiContext u) => Close();
    /// <summary>
    /// Each Back undoes one layer, and the panel closes only when StepBack finds nothing left to
    /// undo.
    /// </summary>
    void IFullPanel.Back(UiContext u) { if (!StepBack()) Close(); }
    internal void OpenModuleInfoForSheet(string module) => _card.Show(module, null);

    private bool StepBack()
    {
        // Unwinds in this order: info card, then order, then placed entry, then item.
        if (_card.Open) { _card.Close(); return true; }
        // An order opened from the list, not from an item view, also clears the item, so Back
        // returns straight to the list.
        if (_order is not null) { _order = null; if (!_orderFromItem) _item = null; return true; }
        if (_placed is not null) { _placed = null; return true; }
        if (_item is not null) { _item = null; return true; }
        return false;
    }
    public void Resume() => Open = true;
    public WorkshopSection Section => _section;
    internal void ShowSection(int section)
    {
        // Unknown values, including 0, map to Make. For example, 3 selects Bench. The selection
        // and page are cleared so no detail from the previous section carries over.
        _section = section switch
        {
            1 => WorkshopSection.Research,
            2 => WorkshopSection.Orders,
            3 => WorkshopSection.Bench,
            4 => WorkshopSection.Hand,
            5 => WorkshopSection.Rig,
            _ => WorkshopSection.Make,
        };
        _startProject = null;
        _item = null;
        _order = null;
        _placed = null;
        _page = 0;
    }
    internal void OpenOrderForSheet(string recipe)
    {
        OpenOrder(BuildKindCode.Module, recipe, 1, false);
    }
    internal void OpenItemForSheet(string recipe) { _item = recipe; }
    internal void OpenDetailsForSheet() { _details = true; }

    /// <summary>The graft and cut-out buttons for a living hull, wrapping onto new rows;
    /// returns the y below them.</summary>
    private float DrawLiving(UiContext ui, UiFont small, UiRect r, float pad, float y, ScienceView sci, CraftingView view, ref CraftingRequest? request)
    {
        var living = sci.Living;
        // Hulls that are not organic, or where grafting isn't offered here, draw nothing and
        // return y unchanged.
        if (!living.Organic) return y;
        var s = ui.Scale;
        var catalog = ScienceCatalog.Default;
        if (!living.GraftHere) return y;
        var bh = Em.Row(ui, small, 24f, 1, 8f);
        var x = r.X + pad;
        var any = false;
        // Starts a new row only when the row already holds a button and the next one would pass
        // the right padding, so a single over-wide button stays on its row.
        void Wrap(float w)
        {
            if (x > r.X + pad && x + w > r.X + r.W - pad) { x = r.X + pad; y += bh + 4f * s; }
        }
        foreach (var hack in living.Biohacks)
        {
            var label = Loc.F("Cut out {0}", Loc.T(catalog.Biohack(hack)?.Name ?? hack));
            var w = Em.ButtonW(ui, small, label, 120f, 20f);
            Wrap(w);
            if (ui.Button("bench.bio.cut." + hack, new UiRect(x, y, w, bh), label, small, 3f * s, true, null))
                request = new CraftingRequest.RemoveBiohack(hack);
            x += w + 4f * s;
            any = true;
        }
        // A graft button appears for each catalog biohack whose item is in hold or storage.
        foreach (var def in catalog.Biohacks.Where(d => view.Hold.Concat(view.Storage).Any(i => i.Item == d.Item)))
        {
            var label = Loc.F("Graft {0}", Loc.T(def.Name));
            var w = Em.ButtonW(ui, small, label, 120f, 20f);
            Wrap(w);
            // Enabled only while installed hacks are fewer than slots: with 3 slots, 2 installed
            // leaves it enabled and 3 installed disables it.
            if (ui.Button("bench.bio.graft." + def.Id, new UiRect(x, y, w, bh), label, small, 3f * s, living.Biohacks.Length < living.Slots, null))
                request = new CraftingRequest.InstallBiohack(def.Item);
            x += w + 4f * s;
            any = true;
        }
        // Returns the y below the last row plus a scaled 6-unit gap, or the original y when no
        // button was drawn.
        return any ? y + bh + 6f * s : y;
    }

    /// <summary>
    /// Unlisted ids are shown raw.
    /// </summary>
    private static string ContaminationName(string id) => id switch
    {
        "graft_wasp" => Loc.T("a Graft Wasp brood"),
        "remora_tick" => Loc.T("Remora Ticks"),
        "contact_mark" => Loc.T("a quarantine contact mark"),
        _ => id,
    };

    /// <summary>Whether the recipe is known, its facility is here, and storage and hold
    /// together cover its inputs for the given runs.</summary>
    public static bool CanMake(RecipeDef rc, CraftingView view, int runs) =>
        view.Known.Contains(rc.Id) && view.Facilities.Contains(rc.Facility)
        && rc.Inputs.All(i => (view.Storage.FirstOrDefault(x => x.Item == i.Item1)?.Quantity ?? 0d)
            + (view.Hold.FirstOrDefault(x => x.Item == i.Item1)?.Quantity ?? 0d) + 1e-9 >= i.Item2 * runs);

    /// <summary>The name an id goes by: an item, a blueprint, an original or copy, copies, blueprints of a recipe, cargo, a recipe or project.</summary>
    internal static string Name(string id)
    {
        // Checks run in this order: item, blueprint, original or copy pattern, "c:" copies, "p:"
        // blueprints, then economy, recipe or project names, then the client's item name.
        var c = CraftingCatalog.Default;
        if (c.Item(id) is { } i) return Loc.Name(i.Name);
        if (c.Teaches(id) is { } b) return Loc.F("Blueprint: {0}", Loc.Name(b.Name));
        if (c.Originals.Pattern(c, id) is { } o)
        {
            var r = c.Recipe(o.Row.Recipe);
            if (r is not null)
            {
                if (!o.Copy) return Loc.F("Original: {0} ({1} uses, {2} copies)", Loc.Name(r.Name), o.Uses, o.Copies);
                return Loc.F("Copy: {0}", Loc.Name(r.Name));
            }
        }
        if (id.StartsWith("c:", StringComparison.Ordinal)
            && c.Recipe(id["c:".Length..]) is { } cop)
            return Loc.F("Copies of {0}", Loc.Name(cop.Name));
        if (id.StartsWith("p:", StringComparison.Ordinal)
            && c.Recipe(id["p:".Length..]) is { } pr)
            return Loc.F("Blueprints of {0}", Loc.Name(pr.Name));
        var name = EconomyCatalog.Default.Find(id)?.Name ?? c.Recipe(id)?.Name ?? c.Project(id)?.Name;
        return name is not null ? Loc.Name(name) : GameClient.ItemName(id);
    }

    /// <summary>How much to say: a module or blueprint is a count, a raw material a mass.</summary>
    private static string Amount(string id, double q)
    {
        // Unknown ids and materials that are neither blueprints nor patterns get a tonne suffix,
        // so 12.34 shows as "12.3 t" and a module count shows as "12.3".
        var item = CraftingCatalog.Default.Item(id);
        return (item is null || item.Kind == ItemKind.Material)
            && CraftingCatalog.Default.Teaches(id) is null
            && !CraftingCatalog.Default.Originals.Pattern(CraftingCatalog.Default, id).HasValue
            ? $"{q:0.#} t" : $"{q:0.#}";
    }

    /// <summary>
    /// For example, 89 shows as "89 s", 90 as "1.5 min" and 5400 as "1.5 h".
    /// </summary>
    private static string Duration(double seconds) => seconds < 90 ? Loc.F("{0:0} s", seconds)
        : seconds < 5400 ? Loc.F("{0:0.#} min", seconds / 60)
        : Loc.F("{0:0.#} h", seconds / 3600);

    /// <summary>
    /// Counts each item once, even when it is in both storage and hold. It keeps blueprints,
    /// originals (not copies) and augments.
    /// </summary>
    private static IEnumerable<string> OnHand(CraftingView view) => view.Storage.Concat(view.Hold)
        .Select(i => i.Item).Distinct().Where(item =>
    {
        var catalog = CraftingCatalog.Default;
        return catalog.Teaches(item) is not null
            || catalog.Originals.Pattern(catalog, item) is { Copy: false }
            || AugmentCatalog.Find(item) is not null;
    });

    /// <summary>
    /// Once the orders topic has been seen, the section stays shown even with no jobs.
    /// </summary>
    private bool OrdersShown(CraftingView view, IndustryView? industry) =>
        WasSeen(OrdersTopic)
        || (industry is not null && (industry.Jobs.Length != 0 || industry.Queue.Length != 0))
        || view.Jobs.Any(j => !j.Research);

    private bool ResearchShown(CraftingView view, long nowMs)
    {
        if (Pinned.Count > 0) return false;
        if (view.Jobs.Any(j => j.Research)) return true;
        // Takes the highest tier cap among the player's own labs. Labs with an unknown level count
        // as 0, and having no labs gives 0, so tier-0 projects still make the section show.
        var own = view.OwnLabs.Select(l => ResearchRules.Level(l.Level)?.TierCap ?? 0).DefaultIfEmpty(0).Max();
        return CraftingCatalog.Default.Research.Any(r => r.Tier <= own);
    }

    private bool BenchShown(CraftingView view)
    {
        var samples = ScienceCatalog.Default;
        // Any one of these shows the bench: a sample on board, field-sampling rank 1 or more, a
        // field lab, an owned station, or an organic hull.
        return view.Hold.Concat(view.Storage).Any(i => samples.Sample(i.Item) is not null)
            || (_skills?.LiveRank("science.field_sampling") ?? 0) >= 1
            || _science?.FieldLab > 0
            || _science?.Station?.Owner == true
            || _science?.Living?.Organic == true;
    }

    /// <summary>The rail's sections in order: whether each shows, whether it is lit, and a
    /// count to show beside it.</summary>
    private RailItem[] RailItems(CraftingView view, IndustryView? industry, long nowMs)
    {
        var hand = OnHand(view).Count();
        var making = industry?.Jobs.Length ?? view.Jobs.Count(j => !j.Research);
        // Lit when any job in the view has finished, research included, or when an industry job
        // with an empty order id has finished.
        var done = view.Jobs.Any(j => nowMs >= j.FinishesAtMs)
            || (industry is not null && industry.Jobs.Any(j => j.OrderId == Guid.Empty && nowMs >= j.FinishesAtMs));
        // Counts industry jobs when industry data exists and non-research view jobs otherwise,
        // then adds queued orders. For example, 2 jobs plus 3 queued shows "5".
        var queued = making + (industry?.QueueOrders ?? 0);
        // Research, Bench and Rig stay on the rail while they are the current section, so the rail
        // never drops the active section.
        return new[]
        {
            new RailItem("recipes", Loc.T("Make"), true, false, null),
            new RailItem("queue", Loc.T("Orders"), OrdersShown(view, industry), done, queued > 0 ? $"{queued}" : null),
            new RailItem("hand", Loc.T("On hand"), hand > 0, hand > 0, hand > 0 ? $"{hand}" : null),
            new RailItem("research", Loc.T("Research"), ResearchShown(view, nowMs) || _section == WorkshopSection.Research, false, null),
            new RailItem("bench", Loc.T("Bench"), BenchShown(view) || _section == WorkshopSection.Bench, false, null),
            new RailItem("rig", Loc.T("Rig"), RigShown(view) || _section == WorkshopSection.Rig, false, null),
        };
    }
}
