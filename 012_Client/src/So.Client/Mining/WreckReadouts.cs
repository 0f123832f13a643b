using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client.Mining;

/// <summary>
/// The salvage ability's readouts, shared by the pilot's own instrument and the
/// crew's salvage screen.
/// </summary>
internal static class WreckReadouts
{
    /// <summary>The colour wrecks are marked in, everywhere the sensors are read.</summary>
    public static readonly uint WreckColour = Theme.Rgba(205, 170, 120);

    /// <summary>How near a wreck must be for its card to show.</summary>
    public const double CardReach = 1500.0;

    /// <summary>What the instrument says about the wreck the pilot is near: its
    /// salvageable contents, cut by what her salvage skills can read. Null when she is
    /// not near a whole wreck, her skills don't read contents yet, or no appraisal is
    /// available.</summary>
    public static (string Title, List<(string Text, uint Colour)> Lines)? Card(GameClient c, Vec2 own)
    {
        var skills = c.SalvageSkills;
        if (!skills.ShowsContents) return null;     // the tool says nothing until she learns to read it
        var wreck = c.NearestWreck(own, CardReach);
        if (wreck is not { IsFragment: false }) return null;
        c.Appraise(wreck.Value.Id);
        var appraisal = c.Appraisal;
        if (appraisal is null) return null;

        var title = appraisal.Hull.Length > 0
                  ? Loc.F("Wreck: {0} (T{1})", Loc.Name(appraisal.Hull), appraisal.Tier) : Loc.T("Wreck");
        var lines = new List<(string Text, uint Colour)>();
        for (var i = 0; i < appraisal.Ores.Length && i < 22; i++)
            if (appraisal.Ores[i] >= 0.05)
                lines.Add((Loc.F("{0}: {1:0.0} t", Loc.Name(Ores.Name((OreType)i)), appraisal.Ores[i]), Theme.Text));
        if (lines.Count == 0)
            lines.Add((Loc.T("No loose material left"), Theme.TextDim));
        if (skills.ShowsValue)
            lines.Add((Loc.F("Worth about {0:N0} cr at market", appraisal.Value), Theme.Accent));
        if (skills.ShowsSystems)
        {
            foreach (var system in appraisal.Systems.Take(4))                // up to four named components
                lines.Add((Loc.F("Component: {0}", GameClient.ItemName(system)), Theme.Accent));
            if (appraisal.Systems.Length == 0 && !appraisal.UnreadContents)
                lines.Add((Loc.T("No whole system survived"), Theme.TextDim));
            if (appraisal.Aboard.Length != 0)
                lines.Add((Loc.F("Still aboard the hulk: {0} modules", appraisal.Aboard.Length), Theme.TextDim));
        }
        if (appraisal.UnreadContents)
            lines.Add((Loc.T("Unread contents: better sensors or Wreck Appraisal would read more"), Theme.Warning));
        if (appraisal.HasHulk)
            lines.Add((Loc.T("A hulk to tow or dismantle"), Theme.TextDim));
        if (appraisal.Fuel > 0)
            lines.Add((Loc.F("Fuel left in its tanks: {0:0.#} units (a hose pumps it out)", appraisal.Fuel), Theme.Good));
        if (appraisal.Amber > 0)
            lines.Add((Loc.F("Green Amber in its grown systems: {0:0.###} units (recycle them)", appraisal.Amber), Theme.Good));
        if (appraisal.Resin > 0)
            lines.Add((Loc.F("Amber Resin in its grown systems: {0:0.###} units (recycle them)", appraisal.Resin), Theme.Good));
        return (title, lines);
    }

    /// <summary>Places a marker for every remembered wreck that is no longer in the
    /// feed, when the pilot's salvage skills keep markers.</summary>
    public static void Marks(GameClient c, Func<Vec2, Vector2> toScreen, List<(Vector2 At, float Behind, uint Colour, string Name)> marks)
    {
        if (!c.SalvageSkills.KeepsMarkers) return;
        foreach (var (at, _) in c.WreckMarks)
        {
            if (c.NearestWreck(at, 300.0) is not null) continue;   // still in feed: its marker already shows
            marks.Add((toScreen(at), 4f, WreckColour, Loc.T("wreck")));
        }
    }
}
