using So.Sim.Crafting;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// What a module slot's rig does to it, as shown on its fitting tile and appraisal
/// card: the pattern named, what it does, whether it wears, and that it is legal to
/// fly. A burnt-out module says that it does nothing.
/// </summary>
internal static class RigCard
{
    /// <summary>
    /// The card's lines with their colours; empty for a module that is neither rigged
    /// nor burnt out.
    /// </summary>
    public static IReadOnlyList<(string Text, uint Colour)> Lines(ModuleDef m)
    {
        var rigs = CraftingCatalog.Default.Rigs;
        var lines = new List<(string, uint)>();
        // Burnt is checked first and returns just its two lines. A burnt id never reaches the
        // pattern lookup.
        if (RigsDef.IsBurnt(m.Id))
        {
            // Names the plain module it was rigged from, or the module's own name if that is not
            // found.
            string plain = Modules.Find(RigsDef.PlainOf(m.Id))?.Name ?? m.Name;
            lines.Add((Loc.F("BURNT OUT  ·  {0}", Loc.Name(plain).ToUpperInvariant()), Theme.Hostile));
            lines.Add((Loc.T("It does nothing now. Re-rig it, or break it down for Repair Scrap."), Theme.TextDim));
            return lines;
        }
        // A module neither rigged nor burnt gives an empty list, and Draw then draws nothing.
        if (rigs.Pattern(m.Id) is not { } p) return lines;
        string name = Modules.Find(p.Plain)?.Name ?? m.Name;
        lines.Add((Loc.F("{0}  ·  {1}", p.Row.Kind == RigKind.Bodge ? Loc.T("BODGED") : Loc.T("RIGGED"),
            Loc.Name(name).ToUpperInvariant()), Theme.Accent));
        // A bodge names no pattern, only the effect line below.
        if (p.Row.Kind != RigKind.Bodge) lines.Add((Loc.T(p.Row.Name), Theme.Text));
        lines.Add((rigs.Describe(p), p.Row.Kind == RigKind.Bodge ? Theme.TextDim : Theme.Good));
        // Remaining wear is in the hostile colour only when the rig wears.
        lines.Add((p.Wears ? Loc.F("Wears out with use: {0} of flying left", Hours(p.SecondsLeft))
            : Loc.T("Never wears out."), p.Wears ? Theme.Hostile : Theme.TextDim));
        lines.Add((Loc.T("Legal to fly. Law-space markets will not buy it; insurance does not cover it."),
            Theme.TextDim));
        return lines;
    }

    /// <summary>
    /// One line of the same facts, for a fitted view's legend: what the module is
    /// rigged with, its effect and its wear; burnt out says it does nothing.
    /// </summary>
    public static string Short(string id)
    {
        var rigs = CraftingCatalog.Default.Rigs;
        if (RigsDef.IsBurnt(id)) return Loc.T("burnt out: does nothing");
        if (rigs.Pattern(id) is not { } p) return "";
        string what = p.Row.Kind == RigKind.Bodge ? Loc.T("bodged") : Loc.F("rigged: {0}", rigs.Describe(p));
        return p.Wears ? Loc.F("{0}  ·  {1} of use left", what, Hours(p.SecondsLeft)) : what;
    }

    /// <summary>Under an hour the wear counts in whole minutes, rounded up.</summary>
    public static string Hours(double seconds) => seconds >= 3600
        ? Loc.F("{0:0.#} h", seconds / 3600)
        : Loc.F("{0:0} min", Math.Ceiling(seconds / 60));

    public static void Draw(UiContext ui, UiFont small, ModuleDef m, float x, float y, float w)
    {
        foreach (var (text, colour) in Lines(m))
            foreach (var line in small.Wrap(text, w))
            {
                ui.Label(small, x, y, line, colour);
                // The step is per wrapped line, so one long card line takes several rows.
                y += small.LineHeight + 2 * ui.Scale;
            }
    }
}
