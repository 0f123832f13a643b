using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.Skills;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal sealed partial class FleetPanel : IFullPanel
{
    /// <summary>
    /// Lists only unmet rows: piloting first, papers second, the rest after. OrderBy is stable, so
    /// rows within a group keep their server order.
    /// </summary>
    public static string LicenceText(So.Sim.Skills.SkillCatalog catalog, ReadyToFlyView ready)
    {
        string Line(ReadyRowInfo r) => r.Kind switch
        {
            ReadyRowCode.Piloting => Loc.F("{0} hull training, tier {1}: {2:P0}", r.Family, r.Tier, (double)r.Have / Math.Max(1L, r.Need)),
            ReadyRowCode.Papers => Loc.F("tier {0} papers from {1}", r.Tier, r.Faction),
            ReadyRowCode.Language => Loc.F("{0} at Working", TongueName(r.Skill)),
            _ => Loc.F("needs {0}", Rank(r.Skill, r.Rank)),
        };
        // A skill the catalog does not know is shown by its id.
        string Rank(string id, int rank) => (catalog.Find(id)?.Name ?? id) + " " + rank;
        var need = ready.Rows.Where(r => !r.Met).OrderBy(r => r.Kind == ReadyRowCode.Piloting ? 0 : r.Kind == ReadyRowCode.Papers ? 1 : 2).Select(Line);
        return Loc.F("not licensed: {0}", string.Join("; ", need));
    }

    /// <summary>
    /// Maps a refusal code to the line shown to the player. Any code not listed reads "not
    /// allowed".
    /// </summary>
    public static string Reason(ReasonCode r) => r switch
    {
        ReasonCode.NoFittedDock => Loc.T("that port has no berth of yours big enough for the hull: buy or upgrade one there first"),
        ReasonCode.RoleNeedsAutomation => Loc.T("you have not learned to automate that job (Remote Control and the role's deployment skill)"),
        ReasonCode.RoleCap => Loc.T("no more ships of that role allowed"),
        ReasonCode.RouteRisk => Loc.T("no route its Allowed risk permits, from what you know"),
        ReasonCode.RouteMissing => Loc.T("no known route there"),
        ReasonCode.HostileRcTooLow => Loc.T("Hostile permitted needs Remote Control rank 3"),
        ReasonCode.OutOfRange => Loc.T("out of range of its home"),
        ReasonCode.Lost => Loc.T("the ship is lost; replace it first"),
        ReasonCode.CaptureHeld => Loc.T("held for a capture: picked to be abandoned if it works"),
        ReasonCode.NothingToReplace => Loc.T("nothing to replace or redeploy"),
        ReasonCode.Funds => Loc.T("not enough credits"),
        ReasonCode.Docked => Loc.T("dock at a station first"),
        ReasonCode.NotMarket => Loc.T("home must be a station with a market"),
        ReasonCode.Busy => Loc.T("busy, try again"),
        ReasonCode.NotOwned => Loc.T("that ship is not one of your escorts"),
        ReasonCode.NoNpc => Loc.T("target a ship first"),
        ReasonCode.Unlicensed => Loc.T("you are not licensed to fly that hull"),
        ReasonCode.RefitHullSkill => Loc.T("it must be docked here and idle"),
        ReasonCode.LoadedToList => Loc.T("empty both holds first (Services: Store all); a job's freight leaves only when you hand the job in"),
        ReasonCode.DamageOverKit => Loc.T("repair both ships first"),
        _ => Loc.T("not allowed"),
    };

    // A Void-side ship's status wears its boon's name the way a ruin wears its kind: the boon
    // is what decides how the little ship works when the board catches, and "Void-touched:
    // Miraculous" says both halves.
    internal static string VoidTag(string boon)
    {
        string name = VoidCard.Boon(boon);
        // A boon with no name shows the plain tag.
        return string.IsNullOrEmpty(name) ? Loc.T("Void-touched") : Loc.F("Void-touched: {0}", name);
    }

    /// <summary>
    /// 31 is all five drone family bits set, the same bits as the filter row.
    /// </summary>
    private int _families = 31;
    private string _lastAction = "";

    private string _flyHull = "";

    private int _copyFrom = -1;
    private readonly ScrollList _yardList = new();
    private readonly LoadingState _load = new(null);
    private string _nameText = "";
    private readonly LoadingState _yardLoad = new(null);
    private readonly InfoFold _yardFolds = new();
    private string _compare = "";
    public FleetPanel() { }
}
