using System.Globalization;
using So.Contracts;
using So.Sim.Fitting;
using static So.UI.Loc;

namespace So.Client;

internal static class ModuleInfo
{
    /// <summary>
    /// Every socket of the held fit, with what would happen if the module were fitted there instead.
    /// </summary>
    internal static IReadOnlyList<ModuleSpot> Spots(Fit fit, ModuleDef m, So.Sim.Skills.SkillSet skills,
        MakerLine line = null)
    {
        // One entry per hull socket, in hull order, so an index here is also a socket index.
        var list = new List<ModuleSpot>();
        // A skill the pilot lacks is said before the maker line's own gate, on every socket that
        // would otherwise take the module.
        string skillWords = skills is null ? null
            : So.Sim.Fitting.ModuleGates.Unmet(m, skills) is (var need, var level) ? F("needs {0} {1}", Name(So.Sim.Skills.SkillCatalog.Default.Find(need)?.Name ?? need), level) : null;
        // A missing skill wins over the line's own gate, and an empty FitGate counts as no gate.
        string gate = skillWords ?? (line is { FitGate.Length: > 0 } ? line.FitGate : null);
        for (int i = 0; i < fit.Hull.Sockets.Count; i++)
        {
            var socket = fit.Hull.Sockets[i];
            string name = FitPanel.Pretty(socket.Name);
            // An outfit bay never counts as holding the module, so it never gets the "fitted here
            // now" entry.
            var held = socket.IsOutfit ? null : fit.In(socket.Name);

            // The socket already holds this module: it is marked Holds, and its preview is the
            // current fit itself.
            if (held is not null && held.Id == m.Id)
            {
                list.Add(new ModuleSpot(socket.Name, name, SpotVerdict.Ok, T("fitted here now"),
                    FitError.None, socket.Name, fit, Holds: true));
                continue;
            }

            // The entry the module would go in, which need not be the socket itself.
            string entry = FitStats.TargetEntry(fit, socket.Name, m) ?? socket.Name;
            // Whatever sits in the target entry is dropped and the module added last; every other
            // entry is kept as it is.
            var moved = fit.Layout.Entries
                .Where(e => e.Socket != entry)
                .Append(new LayoutEntry(entry, m.Id))
                .ToList();
            // Only a fit that would build gets a preview, carrying the current fit's skills; every
            // refusal has a null preview.
            var error = Fit.TryCreate(fit.Hull, moved, out var after, out _);
            var preview = error == FitError.None ? after.WithSkills(fit.Skills) : null;
            (SpotVerdict verdict, string words) = error switch
            {
                FitError.None when gate is not null =>
                    (SpotVerdict.Needs, gate),
                FitError.None =>
                    (SpotVerdict.Ok, OkWords(fit, socket, m, held, i)),
                FitError.NeedsAdapter =>
                    (SpotVerdict.Needs, T("needs a Technology Adapter with room for it")),
                FitError.OrganicOnly =>
                    (SpotVerdict.Never, m.RegrowOrgan
                        || (m.Standard == SocketStandard.Organic && fit.Hull.Standard != SocketStandard.Organic)
                            ? T("grows only in a living hull")
                            : T("a living hull takes only grown modules")),
                FitError.NotInternal =>
                    (SpotVerdict.Never, T("needs a mount: it cannot go in an outfit bay")),
                FitError.OutfitFull when OutfitSeu.Of(m.Type.Size) > socket.OutfitRoom =>
                    (SpotVerdict.Never,
                        F("too big for this bay ({0:0.#} SEU, room {1:0.#})",
                            OutfitSeu.Of(m.Type.Size), socket.OutfitRoom)),
                FitError.OutfitFull => (SpotVerdict.Never, T("bay full")),
                _ => (SpotVerdict.Never, KindWords(socket, m)),
            };
            // Entry can name a different socket from the one this row is for, when the module
            // would land elsewhere.
            list.Add(new ModuleSpot(socket.Name, name, verdict, words, error, entry, preview, Holds: false));
        }
        return list;
    }

    /// <summary>A socket that refuses the module for its kind says what it takes ("takes M weapon, S engine").</summary>
    private static string KindWords(SocketDef socket, ModuleDef m) =>
        F("takes {0}", string.Join(", ", socket.Accepts.Select(a => F("{0} {1}", a.Size, T(a.Kind.ToString().ToLowerInvariant())))));

    /// <summary>In an outfit bay, the room worry belongs in the words.</summary>
    private static string OkWords(Fit fit, SocketDef socket, ModuleDef m, ModuleDef held, int index)
    {
        if (socket.IsOutfit)
        {
            // Free room leaves out what this bay already uses, going by its socket index.
            string room = F("{0:0.#} of {1:0.#} SEU free",
                socket.OutfitRoom - fit.OutfitUsed(index), socket.OutfitRoom);
            // A hold-type module in a bay is shown at 75%, the same figure the header gives.
            return m.HoldType ? F("{0}  ·  takes it at {1:0}%", room, 75d) : room;
        }
        string collar = socket.ThroughCollar(m.Type) ? "  ·  " + T("through a collar") : "";
        return (held is null ? T("empty") : F("replaces {0}", held.Name)) + collar;
    }

    /// <summary>
    /// Which spot the pane lands on: the socket the module came out of, a hold, a socket it fits
    /// cleanly, one it needs something for, then any spot not refused for its kind, then the first.
    /// </summary>
    internal static int DefaultSpot(Fit fit, ModuleDef m, IReadOnlyList<ModuleSpot> spots)
    {
        // No sockets gives -1; callers must check before indexing.
        if (spots.Count == 0)
        {
            return -1;
        }
        string socket = OutfitterTab.SocketFor(fit, m);
        if (socket is not null)
        {
            int home = spots.ToList().FindIndex(s => s.Socket == socket);
            if (home >= 0)
            {
                return home;
            }
        }
        int hold = spots.ToList().FindIndex(s => s.Holds);
        if (hold >= 0)
        {
            return hold;
        }
        int clean = spots.ToList().FindIndex(s => s.Verdict == SpotVerdict.Ok);
        if (clean >= 0)
        {
            return clean;
        }
        int needs = spots.ToList().FindIndex(s => s.Verdict == SpotVerdict.Needs);
        if (needs >= 0)
        {
            return needs;
        }
        // Last resort: the first spot not refused for its kind. A kind refusal is known by
        // NotAccepted with a reason starting with the translated "takes ", the prefix KindWords
        // writes, so changing that wording changes this pick.
        int tight = spots.ToList().FindIndex(s =>
            s.Error != FitError.NotAccepted || !s.Reason.StartsWith(T("takes "), StringComparison.Ordinal));
        // With every spot refused for its kind, the first one is taken.
        return tight >= 0 ? tight : 0;
    }

    // ---- what would change --------------------------------------------------------------------

    /// <summary>True when a lower reading of this stat is the better thing.</summary>
    private static bool LowerBetter(string name) => name is "Mass" or "Power";

    /// <summary>
    /// The unit a stat is counted in, so a change reads "+240 kN" and not a bare sign. Empty for
    /// a reading that has no unit, null where the unit cannot be relied on -- and then "changed"
    /// says what there is to say.
    /// </summary>
    private static string Unit(string name) => name switch
    {
        "Thrust" => "kN",
        "Mass" or "Hold" => "t",
        "Power" => "PU",
        "Fuel" => "u",
        "Detection" => "km",
        "Mining" => "t/min",
        "Collectors" => "u/h",
        "Shield" or "Armour" or "Aboard" or "Hull" or "Sensor strength" or "Concealment" => "",
        _ => null,
    };

    /// <summary>
    /// Field by field between what is fitted and what the fit would be, in the same words the grid
    /// uses, with a sign and whether the change is for the better. Built from the two rows lists:
    /// the grid says what a stat is called and what it reads, and this says what buying would do to it.
    /// </summary>
    internal static IReadOnlyList<StatChange> Changes(Fit now, Fit after)
    {
        var was = FitStats.Rows(now);
        var becomes = FitStats.Rows(after);
        var list = new List<StatChange>();
        // A name only one side has, and a name both sides have: either way the other side gets a
        // none, so a sentence always reads A then B.
        foreach (string name in was.Select(r => r.Name).Concat(becomes.Select(r => r.Name)).Distinct().ToList())
        {
            // A name missing on one side comes back as the default row, whose Name is null.
            var a = was.FirstOrDefault(r => r.Name == name);
            var b = becomes.FirstOrDefault(r => r.Name == name);
            if (a.Name is null)
            {
                list.Add(new StatChange(name, T("none"), b.Value, T("gained"), 1, true, true));
                continue;
            }
            if (b.Name is null)
            {
                list.Add(new StatChange(name, a.Value, T("none"), T("lost"), -1, false, true));
                continue;
            }
            double delta = b.Score - a.Score;
            // "No change" needs the score flat within 1e-9, the same text and the same bad flag.
            // If only the text or the flag moves, the row still counts as changed, with sign 0.
            if (Math.Abs(delta) <= 1e-9 && a.Value == b.Value && a.Bad == b.Bad)
            {
                list.Add(new StatChange(name, a.Value, b.Value, T("no change"), 0, false, false));
                continue;
            }
            int sign = Math.Abs(delta) > 1e-9 ? Math.Sign(delta) : 0;
            // With a flat score, good follows whether the new reading is bad. Mass going up gives
            // sign +1, and since lower is better there, good is false.
            bool good = sign != 0 ? (sign > 0) == !LowerBetter(name) : !b.Bad;
            // Turning bad is never good, whichever way the score moved.
            if (b.Bad && !a.Bad) { good = false; }
            // Speed and acceleration only read as a percentage off a number that was worth
            // dividing by, which the one a hull without an engine is not.
            string change = name is "Top speed" or "Acceleration"
                ? (a.Score > 0
                    ? (delta >= 0 ? "+" : "-")
                        + Math.Abs(delta / a.Score * 100).ToString("0.#", CultureInfo.CurrentCulture) + "%"
                    : T("changed"))
                : Unit(name) is { } unit && sign != 0
                    ? (delta >= 0 ? "+" : "-") + ModuleText.Num(Math.Abs(delta)) + (unit.Length > 0 ? " " + unit : "")
                    : T("changed");
            // Top speed 200 to 250 reads "+25%". A zero starting speed, a stat with no known unit,
            // or a flat score reads "changed".
            list.Add(new StatChange(name, a.Value, b.Value, change, sign, good, true));
        }
        // Changes first, untouched rows after: the rows that moved tell the story, the rest is
        // every other reading of the fit and still worth seeing once the thing is chosen.
        var ordered = new List<StatChange>();
        // Where stable the order holds within each group, so the rows keep the grid's order.
        ordered.AddRange(list.Where(c => c.Changed));
        ordered.AddRange(list.Where(c => !c.Changed));
        return ordered;
    }

    /// <summary>
    /// The header under the title: the tier, size and kind, then the standard, the mass and the
    /// draw, and whether it may also go internal or is unique.
    /// </summary>
    internal static (string Kind, string Facts) Header(ModuleDef m)
    {
        int tier = ModuleTier.Of(m);
        string kind = F("T{0}  ·  size {1}  ·  {2}", tier, m.Type.Size.ToString().ToLowerInvariant(),
                OutfitterTab.KindWord(m.Type.Kind))
            + (m.AltKind is { } alt ? F(" or {0}", OutfitterTab.KindWord(alt)) : "");
        string system = m.Standard switch
        {
            SocketStandard.Ai => T("Calcine protocol standard"),
            SocketStandard.Organic => T("grown (organic) standard"),
            _ => T("Sol standard"),
        };
        string facts = F("{0}  ·  {1:0.#} t  ·  {2:0.#} PU", system, m.MassTonnes, m.DrawPu);
        // Internal placement is shown at 75% for a hold-type module, matching the outfit-bay
        // figure.
        if (m.InternalOk)
            facts += "  ·  " + (m.HoldType ? F("also internal ({0:0}%)", 75d) : T("also internal"));
        if (m.Unique is not null) { facts += "  ·  " + T("unique"); }
        return (kind, facts);
    }

    /// <summary>
    /// What still wants saying before anyone buys: cargo over a smaller hold, and fuel over a
    /// smaller tank once the change lands.
    /// </summary>
    internal static IReadOnlyList<string> Warnings(Fit now, Fit after, double cargoTonnes, double fuelUnits)
    {
        var list = new List<string>();
        // A null after means the fit would not build, so there is nothing to warn about.
        if (after is null)
        {
            return list;
        }
        // Both must hold: the hold shrinks and the cargo is over the new size. Going from a 40 t
        // to a 30 t hold warns with 35 t aboard but not with 25 t.
        if (after.Stats.CargoCapacity + 1e-9 < now.Stats.CargoCapacity && cargoTonnes > after.Stats.CargoCapacity + 1e-9)
        {
            list.Add(F("Your {0:0.#} t of cargo would not fit the {1:0.#} t hold: unload first.",
                cargoTonnes, after.Stats.CargoCapacity));
        }
        // The same rule for fuel: the tank shrinks and the fuel aboard is over the new capacity.
        if (after.FuelCapacity + 1e-9 < now.FuelCapacity && fuelUnits > after.FuelCapacity + 1e-9)
        {
            list.Add(F("The tank would hold {0:0.#} u, less than the {1:0.#} u aboard: burn or transfer fuel first.",
                after.FuelCapacity, fuelUnits));
        }
        return list;
    }

    /// <summary>A module size as the panes write it.</summary>
    internal static string SizeWord(ModuleSize s) => s.ToString().ToLowerInvariant();
}

/// <summary>
/// Everything a module pane points at besides the module's own data: the buttons, what is in
/// hand, and the context the pane was opened from.
/// </summary>
internal sealed record ModuleInfoContext(
    ModuleInfoButtons Buttons,
    So.Contracts.MakerLine Line = null,
    int Have = 0,
    string Recipe = null,
    long? Credits = null,
    string Against = null,
    double CargoTonnes = 0,
    double FuelUnits = 0);

/// <summary>What was pressed in the module pane, as the client tab reads it back.</summary>
internal readonly record struct ModuleInfoPress(
    ModuleInfoButtons Action, string Module, string Socket);
