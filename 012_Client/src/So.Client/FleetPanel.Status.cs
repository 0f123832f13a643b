using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.World;
using So.UI;
using static So.Client.Em;

namespace So.Client;

/// <summary>
/// Every ship you own, what it is doing, and the orders that send it somewhere: to mine, to haul, to guard, to scout or to come home.
/// </summary>
internal sealed partial class FleetPanel : IFullPanel
{
    /// <summary>Every hangar berth the ship could be moved to: all of them but the one it is docked at, and none while the hangars are not known.</summary>
    internal static HangarBerthInfo[] RelocateTargets(HangarView hangars, FleetShipInfo ship) =>
        hangars is null ? [] : [.. hangars.Berths.Where(b => b.SystemId != ship.SystemId || b.BodyId != ship.BodyId)];

    /// <summary>Moves an idle, docked ship with an empty hold to another hangar berth. A move already under way is shown with its remaining time; otherwise the player steps through the berths, asks for a quote, and then confirms the move for the quoted fee.</summary>
    private float DrawRelocate(UiContext ui, UiFont small, IFleetControl online, FleetShipInfo ship, UiRect r, float y)
    {
        float s = ui.Scale;
        // A move is offered only for an idle ship docked at a body and not currently live; any
        // other ship adds no row and leaves y as it was.
        if (ship.Status != FleetStatusCode.Idle || ship.BodyId == 0 || ship.LiveShipId != 0) return y;
        // A move already under way for this ship comes from the mail's relocations and takes the
        // place of the quote and confirm controls.
        RelocationInfo moving = online.Mail?.Relocations.FirstOrDefault(m => m.FleetId == ship.FleetId);
        if (moving is not null)
        {
            y = Row(ui, small, r, y, "Move", out float cx);
            // Remaining time is floored to whole minutes plus one, and clamped at zero first, so a
            // passed arrival still reads 1 min. For example, 0 s gives 1, 59 s gives 1 and 60 s
            // gives 2.
            long minutes = Math.Max(0, moving.ArrivesUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 60 + 1;
            ui.Label(small, cx, y + 4 * s, Loc.F("Moving to {0}, about {1} min (protected)", online.SystemName(moving.ToSystem), minutes), Theme.Text);
            return y + Em.Row(ui, small, 24, 1, 4) + 8 * s;
        }
        HangarBerthInfo[] berths = RelocateTargets(online.Hangars, ship);
        if (berths.Length == 0) return y;
        y = Row(ui, small, r, y, "Move", out float x);
        // A hold under a millionth of a tonne counts as empty, so float residue from unloading
        // does not block the move.
        if (ship.CargoTonnes > 1e-6)
        {
            ui.Label(small, x, y + 4 * s, Loc.T("Empty the hold to move it to another berth."), Theme.TextDim);
            return y + Em.Row(ui, small, 24, 1, 4) + 8 * s;
        }
        // _moveTo is kept modulo the current berth count, so an index left over from a longer list
        // or another ship still lands on a real berth.
        HangarBerthInfo to = berths[_moveTo % berths.Length];
        if (berths.Length > 1 && ui.Named(Loc.T("Next berth")).Button("card.move.next", new UiRect(x, y, 26 * s, 24 * s), ">", small, 5 * s))
            to = berths[++_moveTo % berths.Length];
        string berth = Loc.F("{0}, {1}", to.Station, online.SystemName(to.SystemId));
        ui.Label(small, x + 34 * s, y + 4 * s, Hud.Fit(small, berth, 200 * s), Theme.Text);
        float bx = x + 240 * s;
        // A quote counts only if it is for this ship and for the berth now shown. Stepping to
        // another berth brings back the Quote button.
        RelocationInfo quoted = online.LastRelocation is { Quote: true } q && q.FleetId == ship.FleetId
            && q.ToSystem == to.SystemId && q.ToBody == to.BodyId ? q : null;
        if (quoted is null)
        {
            if (ui.Button("card.move.quote", new UiRect(bx, y, 110 * s, 24 * s), Loc.T("Quote move"), small, 5 * s))
                Act(online, online.RelocateShip(ship.FleetId, to.SystemId, to.BodyId, confirm: false), "move");
        }
        else
        {
            // This rounds up to whole minutes, at least one: 61 s gives 2 and 0 s or less gives 1.
            long minutes = Math.Max(1, (quoted.ArrivesUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 59) / 60);
            if (ui.Button("card.move.confirm", new UiRect(bx, y, 130 * s, 24 * s), Loc.F("Move {0:N0} Cr", quoted.Fee), small, 5 * s, online.Credits >= quoted.Fee))
                Act(online, online.RelocateShip(ship.FleetId, to.SystemId, to.BodyId, confirm: true), "move");
            ui.Label(small, bx + 140 * s, y + 4 * s, Loc.F("about {0} min, protected", minutes), Theme.TextDim);
        }
        return y + Em.Row(ui, small, 24, 1, 4) + 8 * s;
    }

    /// <summary>
    /// Draws a row's dim label and returns in x where its controls start: 110 scaled units in, or
    /// further when the translated label is wider. y is returned unchanged.
    /// </summary>
    private static float Row(UiContext ui, UiFont small, UiRect r, float y, string label, out float x)
    {
        ui.Label(small, r.X, y + 4 * ui.Scale, Loc.T(label), Theme.TextDim);
        x = r.X + MathF.Max(110 * ui.Scale, small.Measure(Loc.T(label).AsSpan()) + 12 * ui.Scale);
        return y;
    }

    /// <summary>A toggle button as wide as its label, highlighted while on; moves <paramref name="x"/> past it for the next one.</summary>
    private static bool Toggle(UiContext ui, UiFont small, string id, ref float x, float y, string label, bool on, bool enabled = true)
    {
        float s = ui.Scale;
        float w = small.Measure(label.AsSpan()) + 18 * s;
        bool tapped = ui.Button(id, new UiRect(x, y, w, Em.Row(ui, small, 24, 1, 4)), label, small, 5 * s, enabled, on ? Theme.Accent : null);
        x += w + 6 * s;
        return tapped;
    }

    /// <summary>
    /// Cycles an ordered list of systems with previous and next buttons: no fixed width, so long system names push the next button
    /// to the right instead of being cropped.
    /// </summary>
    private static float PickSystem(UiContext ui, UiFont small, UiRect r, float y, string label, uint[] choices, uint current, Action<uint> set)
    {
        float s = ui.Scale;
        Row(ui, small, r, y, label, out float x);
        if (choices.Length == 0)
        {
            ui.Label(small, x, y + 4 * s, Loc.T("(none known)"), Theme.TextDim);
            return y + Em.Row(ui, small, 24, 1, 4) + 8 * s;
        }
        // IndexOf gives -1 when the current system is not among the choices. The buttons then step
        // from the first choice, and the first choice is set as current below.
        int at = Array.IndexOf(choices, current);
        float row = Em.Row(ui, small, 24, 1, 4);
        // Previous wraps around: with four choices and the first shown, it picks the fourth, since
        // (0 + 4 - 1) % 4 = 3.
        if (ui.Named(Loc.F("Previous {0}", Loc.T(label))).Button("pick." + label + ".prev", new UiRect(x, y, 26 * s, row), "<", small, 5 * s)) set(choices[((at < 0 ? 0 : at) + choices.Length - 1) % choices.Length]);
        uint shown = at < 0 ? choices[0] : current;
        // The name is looked up first from _names, then from the galaxy, then shown as "?" so the
        // label is never empty.
        string name = _names?.SystemName(shown) ?? Galaxy.Launch.Find(shown)?.Name ?? "?";
        if (at < 0) set(choices[0]);
        StarSystem sys = Galaxy.Launch.Find(current);
        string systemLabel = sys is null ? name : Loc.F("{0}  (security {1:0.00})", name, sys.Security);
        // A minimum width keeps the Next button from shifting as short names change; long names
        // push it right.
        float w = MathF.Max(188 * s, small.Measure(systemLabel.AsSpan()) + 8 * s);
        ui.Label(small, x + 34 * s, y + (row - small.LineHeight) / 2, systemLabel, Theme.Text);
        if (ui.Named(Loc.F("Next {0}", Loc.T(label))).Button("pick." + label + ".next", new UiRect(x + 34 * s + w + 8 * s, y, 26 * s, row), ">", small, 5 * s)) set(choices[((at < 0 ? 0 : at) + 1) % choices.Length]);
        return y + row + 8 * s;
    }

    private static float PickBody(UiContext ui, UiFont small, UiRect r, float y, string label, uint system, uint current, bool market, Action<uint> set)
    {
        float s = ui.Scale;
        Row(ui, small, r, y, label, out float x);
        // With market set, only bodies that have a market in this system are offered. An unknown
        // system gives no bodies.
        SystemBody[] bodies = Galaxy.Launch.Find(system)?.Bodies.Where(b => !market || Markets.Any(m => m.SystemId == system && m.BodyId == b.Id)).ToArray() ?? [];
        float keep = x;
        float row = Em.Row(ui, small, 24, 1, 4);
        foreach (SystemBody b in bodies)
        {
            float w = small.Measure(b.Name.AsSpan()) + 18 * s;
            // The row wraps to a new line when a toggle would cross the right edge, but never
            // before the first toggle on a line, so an over-wide name still draws.
            if (x > keep && x + w > r.Right) { x = keep; y += row + 4 * s; }
            if (Toggle(ui, small, $"pick.{label}.{b.Id}", ref x, y, b.Name, b.Id == current)) set(b.Id);
        }
        if (bodies.Length == 0) ui.Label(small, x, y + 4 * s, Loc.T("(no station)"), Theme.TextDim);
        return y + row + 8 * s;
    }

    /// <summary>
    /// With a split chosen, the command goes to that split through CommandEscortAt with fleet 0;
    /// otherwise it goes to the fleet itself.
    /// </summary>
    private Guid EscortOrder(IFleetControl online, uint fleetId, EscortCommandCode command) =>
        _split != 0 ? online.CommandEscortAt(0, command, _split) : online.CommandEscort(fleetId, command);

    /// <summary>
    /// Both return 0 when the system or its market is unknown.
    /// </summary>
    private static uint FirstBody(uint system) => Galaxy.Launch.Find(system)?.Bodies.FirstOrDefault()?.Id ?? 0;
    private static uint FirstMarket(uint system) => Markets.FirstOrDefault(m => m.SystemId == system)?.BodyId ?? 0;

    /// <summary>A ship that was lost (<see cref="FleetStatusCode.Lost"/>) and one whose replacement is ready to be sent out again
    /// (<see cref="FleetStatusCode.Holding"/>) need the player, as does a waiting ship whose reason is not one of the two ordinary ones.</summary>
    internal static bool NeedsYou(FleetShipInfo s) => s.Status is FleetStatusCode.Lost or FleetStatusCode.Holding
        || s.Status == FleetStatusCode.Waiting && s.Waiting is not (FleetWaitCode.None or FleetWaitCode.NoOrders);

    public static string StatusText(IFleetControl online, FleetShipInfo s)
    {
        string where = online.SystemName(s.SystemId);
        string place = s.BodyId == 0 ? where : BodyShown(s.SystemId, Galaxy.Launch.Find(s.SystemId)?.Bodies.FirstOrDefault(b => b.Id == s.BodyId)?.Name) + ", " + where;
        // Hold share is capped at 100%, so 30 t in a 20 t hold reads 100%. It is left out when
        // usable cargo is zero, which also avoids dividing by zero.
        string cargo = s.UsableCargo > 0 ? Loc.F(" · hold {0:P0}", Math.Min(1, s.CargoTonnes / s.UsableCargo)) : "";
        // Order matters here: Lost, Holding and Waiting take precedence over being under attack,
        // and only the moving and working states are replaced by the attack line.
        string status = s.Status switch
        {
            FleetStatusCode.Lost => Loc.F("Lost in {0}", where),
            FleetStatusCode.Holding => Loc.F("Replacement ready at {0} · awaiting redeployment", place),
            FleetStatusCode.Waiting => Loc.F("Waiting at {0}: {1}", place, GameClient.WaitText(s.Waiting)),
            _ when s.Fighting => Loc.F("Under attack in {0}", where),
            _ => s.Status switch
            {
                FleetStatusCode.Outbound => Loc.F("Outbound · {0}{1}{2}", where, s.Destination != 0 ? " → " + online.SystemName(s.Destination) : "", cargo),
                FleetStatusCode.Working => s.Order.Job == FleetJobCode.EscortYou
                    ? Loc.F("Escorting you · {0}", where)
                    : Loc.F("Working · {0}{1}", place, cargo),
                FleetStatusCode.Returning => Loc.F("Returning · {0}{1}{2}", where, s.Destination != 0 ? " → " + online.SystemName(s.Destination) : "", cargo),
                _ => Loc.F("Holding at {0}", place),
            },
        };
        // Lost ships show no hull share.
        return status + (s.Status == FleetStatusCode.Lost ? "" : Loc.F(" · hull {0:P0}", s.HullShare));
    }

    /// <summary>One order in words: the job and where it runs, then how much risk the ship may take on it.</summary>
    public static string OrderText(IFleetControl online, FleetOrderInfo o)
    {
        string risk = o.Risk switch
        {
            AllowedRiskCode.SafeOnly => Loc.T("Safe only"),
            AllowedRiskCode.AlliedSpace => Loc.T("Allied space"),
            _ => Loc.T("Hostile permitted"),
        };
        string job = o.Job switch
        {
            FleetJobCode.Mine => Loc.F("Mine belt {0} in {1}", o.Belt + 1, online.SystemName(o.TargetSystem)),
            FleetJobCode.Haul => Loc.F("Haul {0} {1} → {2}", GameClient.ItemName(o.Item), Place(o.TargetSystem, o.TargetBody), Place(o.DestSystem, o.DestBody)),
            FleetJobCode.Scout => Loc.F("Scout {0}", string.Join(", ", o.Systems.Select(online.SystemName))),
            FleetJobCode.Guard => o.HelpSystem != 0 ? Loc.F("Guard {0}, helping at {1}", Place(o.TargetSystem, o.TargetBody), Place(o.HelpSystem, o.HelpBody))
                : o.RouteSystems.Length != 0 ? Loc.F("Patrol from {0} through {1} points", Place(o.TargetSystem, o.TargetBody), o.RouteSystems.Length)
                : Loc.F("Guard {0}", Place(o.TargetSystem, o.TargetBody)),
            FleetJobCode.EscortYou => Loc.T("Escort you"),
            FleetJobCode.Salvage => Loc.F("Salvage in {0}", online.SystemName(o.TargetSystem)),
            FleetJobCode.Supply => Loc.F("Supply {0:0} t {1} {2} → {3} (≤ {4:N0} Cr/t)", o.Tonnes, GameClient.ItemName(o.Item), Place(o.TargetSystem, o.TargetBody), Place(o.DestSystem, o.DestBody), o.MaxPrice),
            FleetJobCode.Escort => Loc.T("Guard a convoy"),
            _ => Loc.F("Stay at {0}", Place(o.TargetSystem, o.TargetBody)),
        };
        return job + " · " + risk;

        // A system, or a body in it, as the status line names it.
        string Place(uint system, uint body) => body == 0 ? online.SystemName(system)
            : BodyShown(system, Galaxy.Launch.Find(system)?.Bodies.FirstOrDefault(b => b.Id == body)?.Name) + ", " + online.SystemName(system);
    }

    /// <summary>The requirement rows the service reports for an offered hull the player cannot fly yet; none for a ready or untiered offer.</summary>
    private static IReadOnlyList<ReadyRow> RowsFor(IFleetControl online, ShipyardOffer o) => o.Ready || o.Tier <= 0 || Hulls.Find(o.HullId) is not { } hull
        ? (IReadOnlyList<ReadyRow>)[]
        : online.ReadyRows(hull);

    /// <summary>Where training for a hull family's tier is earned: the intro missions for tier one, the family's own kind of work above it.</summary>
    public static string TrainingSource(HullFamily family, int tier) => tier <= 1
        ? Loc.T("the intro missions grant it")
        : Loc.T(family switch
        {
            HullFamily.Warship => "combat, bounties, escort and defence contracts, Sol's training exercises",
            HullFamily.Industrial => "mining, salvage and colony deliveries",
            HullFamily.Freight => "trade runs, deliveries and hauling contracts, Sol's training runs",
            HullFamily.Explorer => "survey, first visits and hazard transits, Sol's training lessons",
            _ => "the family's own work",
        });

    /// <summary>The standing a hull's faction asks before its yard sells it, in that faction's own words; "Known" where the hull or
    /// its faction is not found.</summary>
    public static string YardStandingText(ShipyardOffer o)
    {
        HullDef hull = Hulls.Find(o.HullId);
        // MinStanding is parsed ignoring case. An unknown hull, faction or level falls back to the
        // word "Known".
        string req = hull is not null && Enum.TryParse(hull.MinStanding, true, out StandingLevel level)
            && Factions.Find(hull.Faction) is { } f ? Factions.LevelWordFor(f.Id, level) : "Known";
        return Loc.F("Sold at {0} standing", Loc.T(req));
    }

    public static string YardLicenceHint(ShipyardOffer o, IReadOnlyList<ReadyRow> rows = null)
    {
        IReadOnlyList<string> parts = YardLicenceRows(o, rows);
        return parts is not null && parts.Count > 0 ? Loc.F("Licence: {0}", string.Join(" · ", parts)) : "";
    }

    public static IReadOnlyList<string> YardLicenceRows(ShipyardOffer o, IReadOnlyList<ReadyRow> rows = null)
    {
        // No rows are listed for a ready or untiered offer, for an unknown hull, or while standing
        // is not met, since the standing chip speaks for that case.
        if (o.Ready || o.Tier <= 0 || !o.StandingOk || Hulls.Find(o.HullId) is not { } hull) return [];
        SkillCatalog catalog = SkillCatalog.Default;
        // When the service gave no rows, every requirement of the hull is listed as unmet.
        rows = rows is { Count: > 0 } ? rows : OfflineRows(hull);
        List<string> parts = [];
        // Unmet rows are ordered training, then papers, then the rest. OrderBy is stable, so rows
        // keep their service order within each group.
        foreach (ReadyRow row in rows.Where(r => !r.Met).OrderBy(r => r.Kind switch { ReadyRowKind.Training => 0, ReadyRowKind.Papers => 1, _ => 2 }))
            switch (row.Kind)
            {
                // A percentage is shown only when both need and have are positive; for example, 30
                // of 120 reads 25%.
                case ReadyRowKind.Training: parts.Add(row.Need > 0 && row.Have > 0
                    ? Loc.F("{0} training T{1} {2:P0} ({3})", Loc.T(hull.Family.ToString()), row.Tier, (double)row.Have / row.Need, TrainingSource(hull.Family, row.Tier))
                    : Loc.F("{0} training T{1} ({2})", Loc.T(hull.Family.ToString()), row.Tier, TrainingSource(hull.Family, row.Tier))); break;
                case ReadyRowKind.Papers:
                    // The papers wording follows the hull's tier: 2 Known, 3 Trusted, 4 Bonded.
                    // Any other tier is named by number alone.
                    string word = hull.Tier switch { 2 => Loc.T("Known"), 3 => Loc.T("Trusted"), 4 => Loc.T("Bonded"), _ => "" };
                    parts.Add(word.Length > 0 ? Loc.F("{0} standing with {1} for tier {2} papers", word, Loc.T(hull.Faction), hull.Tier) : Loc.F("tier {0} papers from {1}", hull.Tier, Loc.T(hull.Faction))); break;
                case ReadyRowKind.Language: parts.Add(Loc.F("{0} at Working", TongueName(row.Skill))); break;
                default: parts.Add(CellName(catalog, row.Skill, row.Rank)); break;
            }
        return parts;
    }

    /// <summary>How a skill cell names its skill, an Any-of cell being a choice and not a name.</summary>
    private static string CellName(SkillCatalog catalog, string id, int rank) => id == "commerce:depth1"
        ? Loc.T("any Basic Commerce skill")
        : Loc.F("{0} {1}", Loc.Name(catalog.Find(id)?.Name ?? id), rank);

    /// <summary>The rows to show before the service has answered: every requirement of the hull, each marked unmet.</summary>
    private static IReadOnlyList<ReadyRow> OfflineRows(HullDef hull) =>
        [.. Licensing.ReadyToFly(hull, new SkillSet(), new HullTraining(), null, null).Select(r => r with { Met = false })];

    /// <summary>The first unmet skill cell of an offered hull and the skill to train toward it: the cell itself where it can be
    /// trained now, otherwise the first trainable step on the cheapest path to it. For the any-Basic-Commerce cell the first trainable
    /// Basic Commerce skill stands in. Null where no skill cell is unmet.</summary>
    internal static (SkillDef cell, SkillDef next)? LicenceSkillToTrain(SkillSet skills, ShipyardOffer o, IReadOnlyList<ReadyRow> rows = null)
    {
        if (o.Ready || o.Tier <= 0 || Hulls.Find(o.HullId) is not { } hull) return null;
        // Without service rows, readiness is worked out locally from the player's own skills with
        // no hull training.
        rows ??= Licensing.ReadyToFly(hull, skills, new HullTraining(), null, null);
        foreach (ReadyRow row in rows)
        {
            // Only skill cells are considered; training, papers and language rows are skipped.
            if (row.Met || row.Kind is not (ReadyRowKind.Piloting or ReadyRowKind.Skill or ReadyRowKind.OtherSkill)) continue;
            // When no depth-one Commerce skill is trainable, the id is empty, the lookup below
            // fails, and the row is skipped.
            string id = row.Skill == "commerce:depth1"
                // Any Basic (depth one) Commerce skill that can be trained now meets this cell.
                ? skills.Catalog.InTree("commerce").Where(c => c.Depth == 1 && skills.Trainable(c)).Select(c => c.Id).FirstOrDefault() ?? ""
                : row.Skill;
            if (skills.Catalog.Find(id) is not { } cell) continue;
            skills.Encounter(cell.Id);
            // next is null when the cell cannot be trained now and no step on its cheapest path
            // can be either.
            SkillDef next = skills.Trainable(cell) ? cell
                : SkillPaths.Cheapest(skills, id).Steps.Select(p => p.Skill).FirstOrDefault(skills.Trainable);
            // Only the first unmet skill cell is answered; later ones wait until it is met.
            return (cell, next);
        }
        return null;
    }

    /// <summary>The language a people speaks: its family's, Even Protocol for machines, Brine for organics, Sol Standard otherwise.</summary>
    public static string TongueName(string people)
    {
        string family = Licensing.PeopleFamily(people);
        // The family name is used with its first letter upper-cased, so a non-empty family is
        // expected here.
        return family is not null ? Loc.F("the {0} peoples' language", Loc.Name(char.ToUpperInvariant(family[0]) + family[1..]))
            : people == "ai" ? Loc.T("Even Protocol") : people == "organic" ? Loc.T("Brine") : Loc.T("Sol Standard");
    }
}
