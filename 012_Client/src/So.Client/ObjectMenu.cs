using So.ClientCore;
using So.Contracts;
using So.Sim.Flight;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// What a right-click can say about a target without a network round
/// trip: which verbs make sense for its class, and what blocks each.
/// Pure function of what the client already knows, so the menu opens
/// the instant the button comes up. The server stays the authority;
/// this only stops the menu from offering what it would only refuse.
/// </summary>
public static class ObjectMenu
{
    /// <summary>The verbs that apply to a target, refusals attached;
    /// a null reason means the row is live.</summary>
    public static List<ObjectMenuItem> Build(FocusTarget t, in ObjectMenuState s)
    {
        // Rows appear in the order they are added here.
        var items = new List<ObjectMenuItem>();
        switch (t.Kind)
        {
            // A ship: where it is and what might be said about it.
            // Targeting what is already the target says so rather than
            // vanishing.
            case FocusKind.Ship:
                // Labels stay as untranslated keys; ObjectMenuView.Line passes them through Loc.T
                // when drawn. Reasons are translated here.
                items.Add(new(ObjectVerb.TravelTo, "Approach", Travel(in s, true)));
                // Common goes first, so being offline or docked outranks every reason specific to
                // the target.
                items.Add(new(ObjectVerb.Target, "Target",
                    Common(in s) ?? (!s.Live ? Loc.T("No live contact")
                        : s.IsTarget ? Loc.T("Already your target") : null)));
                items.Add(new(ObjectVerb.Follow, "Follow",
                    Common(in s) ?? (!s.Live ? Loc.T("No live contact") : s.FollowLocked)));
                AddScan(items, in s, needsLive: true);
                break;

            // A station is docked at; a shelter body is landed on.
            case FocusKind.Station:
                // Landing and docking share one verb; only the label differs.
                items.Add(new(ObjectVerb.Dock,
                    Shelters.IsShelterBody(t.Id) ? "Land" : "Dock", Dock(in s)));
                // When the ship can already dock here, travelling is refused with "You are here"
                // instead of offered.
                items.Add(new(ObjectVerb.TravelTo, "Travel to",
                    s.DockableHere ? Loc.T("You are here") : Travel(in s, false)));
                break;

            case FocusKind.Structure:
                items.Add(new(ObjectVerb.TravelTo, "Travel to", Travel(in s, false)));
                break;

            // A body is somewhere to go; one with a surface to come
            // down to also offers landing.
            case FocusKind.Body:
                // Only the Port landing class gets a Land row.
                if (s.Landing == LandingClass.Port)
                    items.Add(new(ObjectVerb.Dock, "Land", Dock(in s)));
                items.Add(new(ObjectVerb.TravelTo, "Travel to",
                    s.DockableHere ? Loc.T("You are here") : Travel(in s, false)));
                AddScan(items, in s, needsLive: false);
                items.Add(new(ObjectVerb.Sample, "Take sample", Sample(in s, needsLive: false)));
                break;

            // The asteroid itself: bring the laser on it. A mining
            // laser only.
            case FocusKind.Field:
                // Both labels carry the Mine verb. The checks run in order: connection and dock,
                // then the laser, then the contact.
                items.Add(new(ObjectVerb.Mine, s.AutoMine ? "Mine" : "Target to mine",
                    Common(in s) ?? (!s.MiningLaser ? Loc.T("Needs a mining laser")
                        : !s.Live ? Loc.T("No live contact") : null)));
                items.Add(new(ObjectVerb.TravelTo, "Approach", Travel(in s, true)));
                items.Add(new(ObjectVerb.Target, "Target",
                    Common(in s) ?? (!s.Live ? Loc.T("No live contact")
                        : s.IsTarget ? Loc.T("Already your target") : null)));
                AddScan(items, in s, needsLive: true);
                items.Add(new(ObjectVerb.Sample, "Take sample", Sample(in s, needsLive: true)));
                break;

            // A herd is a band of something living: somewhere to
            // go, and something to sample. There is no such thing as
            // scanning one.
            case FocusKind.Herd:
                items.Add(new(ObjectVerb.TravelTo, "Travel to", Travel(in s, false)));
                items.Add(new(ObjectVerb.Sample, "Take sample", Sample(in s, needsLive: false)));
                break;

            // A living thing: scan it or sample it. The thing itself
            // has nowhere to go.
            case FocusKind.Fauna:
                AddScan(items, in s, needsLive: true);
                items.Add(new(ObjectVerb.Sample, "Take sample", Sample(in s, needsLive: true)));
                break;

            // A phenomenon is scanned and sampled where it sits.
            case FocusKind.Site:
                AddScan(items, in s, needsLive: false);
                items.Add(new(ObjectVerb.Sample, "Take sample", Sample(in s, needsLive: false)));
                break;
        }
        return items;
    }

    private static string? Common(in ObjectMenuState s)
    {
        // Being offline outranks being docked; an online, docked ship must launch first.
        if (s.Online) return s.Docked ? Loc.T("Launch first") : null;
        return Loc.T("Offline");
    }

    private static string? Travel(in ObjectMenuState s, bool needsLive)
    {
        var reason = Common(in s);
        if (reason != null) return reason;
        if (needsLive && !s.Live) return Loc.T("No live contact");
        return s.TravelLocked;
    }

    private static string? Dock(in ObjectMenuState s)
    {
        var reason = Common(in s);
        if (reason != null) return reason;
        if (s.DockableHere) return null;
        // A positive gap means the target's edge is still ahead. At zero or less the ship is close
        // enough but not dockable, so the reason is speed.
        return s.Gap > 0 ? Loc.T("Too far: travel there first") : Loc.T("Slow down to dock");
    }

    private static string? Sample(in ObjectMenuState s, bool needsLive)
    {
        var reason = Common(in s);
        if (reason != null) return reason;
        if (needsLive && !s.Live) return Loc.T("No live contact");
        return s.SampleLocked;
    }

    /// <summary>The scan row, left out when the offer says there is
    /// nothing to scan.</summary>
    private static void AddScan(List<ObjectMenuItem> items, in ObjectMenuState s,
        bool needsLive)
    {
        // A complete scan drops the row entirely instead of showing it disabled.
        if (s.Offer == ScanOffer.Complete) return;
        items.Add(new(ObjectVerb.Scan,
            s.Offer == ScanOffer.Again ? "Scan again" : "Scan",
            Scan(in s, needsLive)));
    }

    private static string? Scan(in ObjectMenuState s, bool needsLive)
    {
        var reason = Common(in s);
        if (reason != null) return reason;
        if (needsLive && !s.Live) return Loc.T("No live contact");
        // No scanner is checked before range, so a zero range never reads as "out of range (0.0
        // km)".
        if (s.ScanRange <= 0) return Loc.T("No scanner fitted");
        // A gap exactly equal to the range still passes.
        if (s.Gap > s.ScanRange)
            return Loc.F("Out of scan range ({0:0.0} km)", s.ScanRange / 1000);
        return null;
    }

    /// <summary>What a target means on the scanner's wire. A field is
    /// asked for by its own id, a body by its id, and a phenomenon by
    /// its place in the table.</summary>
    public static (ScanKindCode Kind, uint Serial)? ScanTarget(FocusTarget t, GameClient c)
    {
        switch (t.Kind)
        {
            case FocusKind.Field:
                // A field with id 0 has no scan target.
                if (t.Id != 0) return (ScanKindCode.AsteroidField, t.Id);
                break;
            case FocusKind.Body:
                return (ScanKindCode.Body, t.Id);
            case FocusKind.Site:
                // A site is found by exact position equality among the current system's sites. An
                // unknown system or no match gives null.
                var site = c.Galaxy.Find(c.SystemId)?.Sites.FirstOrDefault(
                    s => s.Position == t.Position);
                if (site != null)
                {
                    var index = GameClient.PhenomenonIndex(site.Phenomenon);
                    // A negative index means the phenomenon is not in the table, so there is no
                    // scan target.
                    if (index >= 0) return (ScanKindCode.Phenomenon, (uint)index);
                }
                break;
        }
        return null;
    }

    internal static string? Locked(GameClient c, AssistMode mode)
    {
        // An unlocked mode has no reason to show.
        if (FlightAssistPilot.Unlocked(c, mode)) return null;
        var (skill, rank) = FlightAssist.CellOf(mode);
        return Needs(c, skill, rank);
    }

    private static string Needs(GameClient c, string skill, int rank)
    {
        // Building the reason is not pure: each call reports the skill to Skills.Encounter.
        c.Skills.Encounter(skill);
        // A skill missing from the catalogue is shown by its raw id.
        var name = c.Skills.Catalog.Find(skill)?.Name ?? skill;
        return Loc.F("Needs {0} {1}", Loc.Name(name), rank);
    }

    /// <summary>How far off a focus should stop when the click is a
    /// travel: a station or body at half its radius, anything else 300
    /// beyond its edge.</summary>
    public static double TravelStop(FocusTarget t) =>
        t.Kind is FocusKind.Station or FocusKind.Body
            ? t.Radius * 0.5
            : t.Radius + 300;
}
