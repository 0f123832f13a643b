using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>The territory texts other screens borrow: a holding's notice as one line, an assembly
/// clock, and a holding's defence platforms by tier.</summary>
internal sealed partial class TerritoryPanel : IFullPanel
{
    /// <summary>A duration as a short clock: "2 d 4 h", "3 h 20 min", "12 min", "40 s".</summary>
    public static string Clock(double seconds)
    {
        // Negative input clamps to zero, and a fraction rounds up so a countdown never shows zero
        // while time remains. For example, 93,784.3 s becomes 93,785 s, which reads "1 d 2 h"
        // because the 3 min are dropped.
        long t = (long)Math.Ceiling(Math.Max(0, seconds));
        // Hours and minutes come from the remainders of a day and of an hour, so h is always below
        // 24 and m below 60.
        long d = t / 86_400, h = t % 86_400 / 3600, m = t % 3600 / 60;
        // Only the two largest units are ever shown. The smaller one is cut off rather than
        // rounded, so 1 d 23 h 59 min reads "1 d 23 h".
        if (d > 0) return h > 0 ? Loc.F("{0} d {1} h", d, h) : Loc.F("{0} d", d);
        if (h > 0) return m > 0 ? Loc.F("{0} h {1} min", h, m) : Loc.F("{0} h", h);
        if (m > 0) return Loc.F("{0} min", m);
        // This is reached only when t is under 60, so the whole count is the seconds. An input of
        // zero reads "0 s".
        return Loc.F("{0} s", t);
    }

    /// <summary>The platforms by tier, highest first: "2 × T3, 1 × T1".</summary>
    public static string PlatformTierText(int[] tiers) =>
        string.Join(", ", tiers.GroupBy(t => t).OrderByDescending(g => g.Key)
            .Select(g => Loc.F("{0} × T{1}", g.Count(), g.Key)));

    /// <summary>A territory notice as the one line the notice stack shows.</summary>
    public static string NoticeText(TerritoryNotice n)
    {
        // An empty name falls back to a generic word. The test reads Length, so BodyName must not
        // be null.
        string body = n.BodyName.Length > 0 ? n.BodyName : Loc.T("your holding");
        // The other party gets the same treatment: an empty name reads as "someone".
        string other = n.OtherName.Length > 0 ? n.OtherName : Loc.T("someone");
        // Any code without an arm of its own falls to the last one, which prints the code's name
        // after the holding, so a new code still yields a line.
        return n.Kind switch
        {
            TerritoryNoticeCode.Claimed => Loc.F("{0} is yours.", body),
            TerritoryNoticeCode.UnderAttack => Loc.F("{0} is under attack by {1}.", body, other),
            TerritoryNoticeCode.DefenceFell => Loc.F("A defence at {0} fell.", body),
            TerritoryNoticeCode.DefencesDown => Loc.F("Every defence at {0} is down.", body),
            TerritoryNoticeCode.WindowOpened => Loc.F("{0} can be taken: the capture window is open for {1}.", body, Clock(n.Seconds)),
            TerritoryNoticeCode.Retaken => Loc.F("{0} is held again.", body),
            TerritoryNoticeCode.Captured => Loc.F("{0} was captured by {1}.", body, other),
            TerritoryNoticeCode.Evacuated => Loc.F("{0} was evacuated: {1} ships got away.", body, n.Ships),
            TerritoryNoticeCode.AccessLost => Loc.F("You lost access to {0}.", body),
            TerritoryNoticeCode.Readdressed => Loc.F("{0} now answers to {1}.", body, n.ToName),
            TerritoryNoticeCode.SaleOffered => Loc.F("{0} offers {1:N0} cr for {2}.", other, n.Credits, body),
            TerritoryNoticeCode.Sold => Loc.F("{0} was sold to {1} for {2:N0} cr.", body, n.ToName.Length > 0 ? n.ToName : other, n.Credits),
            TerritoryNoticeCode.SaleDeclined => Loc.F("The sale of {0} was declined.", body),
            TerritoryNoticeCode.SaleWithdrawn => Loc.F("The offer for {0} was withdrawn.", body),
            TerritoryNoticeCode.BudgetLow => Loc.F("{0}'s budget runs out in {1}.", body, Clock(n.Seconds)),
            TerritoryNoticeCode.Reinforced => Loc.F("{0} was reinforced.", body),
            TerritoryNoticeCode.UpkeepArrears => Loc.F("{0} is behind on upkeep: {1:N0} cr owed.", body, n.Credits),
            TerritoryNoticeCode.CustodyHeld => Loc.F("{0:0.#} t are held in custody at {1}.", n.Tonnes, body),
            TerritoryNoticeCode.CustodyWarning => Loc.F("Goods in custody at {0} go to auction in {1}.", body, Clock(n.Seconds)),
            TerritoryNoticeCode.DefencesFiring => Loc.F("The defences at {0} are firing on {1}.", body, other),
            TerritoryNoticeCode.ResearchMoved => Loc.F("Research at {0} moved to {1}.", body, n.ToName),
            TerritoryNoticeCode.Blighted => Loc.F("{0} is blighted.", body),
            TerritoryNoticeCode.BlightFlagged => Loc.F("{0} is flagged for blight.", body),
            TerritoryNoticeCode.PlatformsRepaired => Loc.F("The platforms at {0} are repaired.", body),
            TerritoryNoticeCode.FacilityBuilt => Loc.F("A facility was built at {0}.", body),
            TerritoryNoticeCode.FortUnderFire => Loc.F("The fort at {0} is under fire from {1}.", body, other),
            TerritoryNoticeCode.FortLayerFell => Loc.F("A layer of the fort at {0} fell.", body),
            TerritoryNoticeCode.FortWrecked => Loc.F("The fort at {0} is a wreck.", body),
            TerritoryNoticeCode.FortSiteAttacked => Loc.F("The fort site at {0} is under attack.", body),
            TerritoryNoticeCode.FortSiteDestroyed => Loc.F("The fort site at {0} was destroyed.", body),
            TerritoryNoticeCode.FortFinished => Loc.F("The fort at {0} is finished.", body),
            TerritoryNoticeCode.FortDark => Loc.F("The fort at {0} has gone dark.", body),
            TerritoryNoticeCode.FortWoke => Loc.F("The fort at {0} is awake again.", body),
            TerritoryNoticeCode.PicketLogged => Loc.F("The picket at {0} logged {1} ships.", body, n.Ships),
            TerritoryNoticeCode.Abandoned => Loc.F("{0} was abandoned.", body),
            TerritoryNoticeCode.Besieged => Loc.F("{0} is besieged by {1}.", body, other),
            TerritoryNoticeCode.Blockaded => Loc.F("{0} is under blockade.", body),
            TerritoryNoticeCode.CacheUpset => Loc.F("A cache at {0} was disturbed.", body),
            TerritoryNoticeCode.ColonyTrouble => Loc.F("Trouble at {0}.", body),
            TerritoryNoticeCode.Drought => Loc.F("{0} is still in drought.", body),
            TerritoryNoticeCode.DroughtBegan => Loc.F("A drought began at {0}.", body),
            TerritoryNoticeCode.DroughtEnded => Loc.F("The drought at {0} is over.", body),
            TerritoryNoticeCode.InnPaid => Loc.F("The inn at {0} paid {1:N0} cr.", body, n.Credits),
            TerritoryNoticeCode.NestCleared => Loc.F("A nest at {0} was cleared.", body),
            TerritoryNoticeCode.Quarrel => Loc.F("A quarrel at {0} with {1}.", body, other),
            TerritoryNoticeCode.Quiet => Loc.F("All quiet at {0}.", body),
            TerritoryNoticeCode.Raided => Loc.F("{0} was raided by {1}.", body, other),
            TerritoryNoticeCode.SearchReport => Loc.F("Search at {0}: {1} lines found.", body, n.Lines),
            TerritoryNoticeCode.Shortage => Loc.F("{0} is still short of goods.", body),
            TerritoryNoticeCode.ShortageBegan => Loc.F("A shortage began at {0}.", body),
            TerritoryNoticeCode.ShortageEnded => Loc.F("The shortage at {0} is over.", body),
            TerritoryNoticeCode.SiegeEnded => Loc.F("The siege of {0} ended.", body),
            TerritoryNoticeCode.SporeBegan => Loc.F("Spores took hold at {0}.", body),
            TerritoryNoticeCode.SurveyCache => Loc.F("A survey found a cache at {0}.", body),
            TerritoryNoticeCode.WitchBloom => Loc.F("A witch bloom at {0}.", body),
            _ => Loc.F("{0}: {1}", body, n.Kind),
        };
    }
}
