/*
 * Turns a fort snapshot into text rows and buttons inside a given rectangle, and returns at most
 * one chosen action for the caller to send on. Draw is the entry point: it keeps a running row
 * cursor and a left-to-right button cursor in local functions, then routes by whether a fort
 * exists and by its state to the placing rows, the site rows, the wreck rows or the standing rows,
 * followed by that state's buttons. A few values persist across frames in the instance: the
 * fund-or-credits toggle used when placing, and per-fort slot and module counters that Picks wraps
 * to the current counts. If more than one button reports a click, the one checked last sets the
 * returned action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Skills;
using So.Sim.Territory;
using So.UI;

namespace So.Client;

/// <summary>
/// Draws the fort card of a body panel: the site, the standing fort, the module fitting,
/// the launch rail and the target order.
/// </summary>
sealed partial class FortCard
{
    /// <summary>
    /// Whether placing pays from the fund instead of credits; only DrawNone flips it, and it is
    /// forced back to false whenever the fund is not positive.
    /// </summary>
    bool _fromFund;
    /// <summary>
    /// Per fort id, a counter that only grows; Picks takes it modulo the number of fitting modules
    /// in the hold, so with 3 modules a counter of 4 picks index 1.
    /// </summary>
    readonly Dictionary<uint, int> _modulePick = new();
    /// <summary>
    /// Per fort id, a growing slot counter, wrapped by Picks modulo the fort's slot count.
    /// </summary>
    readonly Dictionary<uint, int> _slotPick = new();

    /// <summary>How tall the type picker is, or the standing fort's lines.</summary>
    public static float Height(FortInfo? fort, bool mayPlace, UiFont small, float s)
    {
        // Nothing is drawn, so no space is reserved, when there is no fort and placing is not
        // allowed.
        if (fort is null && !mayPlace) return 0f;
        // Three text rows, the 26-unit button row Draw places below them, and 16 units of spacing,
        // all scaled by s.
        return small.LineHeight * 3 + 26 * s + 16 * s;
    }

    /// <summary>The name of a fort size.</summary>
    public static string SizeName(FortSizeCode size) => size switch
    {
        FortSizeCode.Watchpost => Loc.T("Watchpost"),
        FortSizeCode.Redoubt => Loc.T("Redoubt"),
        FortSizeCode.Bastion => Loc.T("Bastion"),
        FortSizeCode.Citadel => Loc.T("Citadel"),
        _ => Loc.T("Star fort"),
    };

    /// <summary>A layer's name as the fight report and the fort card say it: the outer one is the
    /// shield and the last one the hull, and everything between is armour, whatever it is made of.</summary>
    public static string LayerName(int index, int layers)
        => index == 0 ? Loc.T("shield") : index == layers - 1 ? Loc.T("hull") : Loc.T("armour");

    /// <summary>What a built fort is holding up: each layer's share, the dark flag, or how far the site is.</summary>
    public static string Status(FortInfo f)
    {
        string name = SizeName(f.Size);
        switch (f.State)
        {
            case FortStateCode.Site:
                return Loc.F("{0} site {1:P0} built, {2:P0} health", name, f.Done, f.SiteHealth);
            case FortStateCode.Restoring:
                return Loc.F("{0} restoring {1:P0}, {2:P0} health", name, f.Done, f.SiteHealth);
            case FortStateCode.Wreck:
                return Loc.F("{0} wreck", name);
            default:
                // Standing and not dark: every layer's share as a percentage, named shield, armour
                // or hull by position.
                if (!f.Dark)
                    return Loc.F("{0}: {1}", name, string.Join(", ", f.Layers.Select((share, i) => Loc.F("{0} {1:P0}", LayerName(i, f.Layers.Length), share))));
                // Dark forts show only the last layer; an empty layer array reads as 0 rather than
                // indexing past the end.
                return Loc.F("{0} dark: hull {1:P0}", name, f.Layers.Length == 0 ? 0d : f.Layers[^1]);
        }
    }

    /// <summary>Either side's rows for a standing fort: its status, and for its own side the
    /// modules and what they do.</summary>
    void DrawStanding(FortInfo f, Action<string, uint> line, bool stranger)
    {
        // True when a lit fort has any layer under full, with 0.999 as the cut so a full layer is
        // not flagged; it only picks the warning colour below.
        bool firing = !f.Dark && f.Layers.Any(l => l < 0.999d);
        // Arrears are shown in days as seconds over 86400, so 172800 seconds prints as 2 days.
        line(Loc.F("{0}  ·  {1}", Status(f),
            stranger ? Loc.F("held by {0}", f.OwnerName)
                     : Loc.F("upkeep {0:N0} cr a week", f.UpkeepPerWeek))
            + (f.ArrearsSeconds > 0d ? Loc.F("  ·  in arrears {0:0} days: dark at 30", f.ArrearsSeconds / 86400d) : ""),
            f.Dark || f.ArrearsSeconds > 0d || firing ? Theme.Warning : Theme.Text);
        // The other side sees the status, the holder's name and one hint, but no module rows.
        if (stranger)
        {
            line(Loc.T("A layer takes only so much a second, however many ships fire. Its guns answer whoever attacks."), Theme.TextDim);
            return;
        }
        string[] slotted;
        int at;
        // Picks gives the wrapped slot, the hold's modules that fit this size, and the wrapped
        // index into them, the same values DrawStandingActions uses for its buttons.
        var (slot, fitted, pick) = Picks(f);
        slotted = fitted;
        at = pick;
        string shown = f.YouOwn && slotted.Length > 0 ? Loc.F("  ·  aboard: {0}", ModuleName(slotted[at])) : "";
        // The slot is shown 1-based and only when there is more than one; a slot whose item string
        // is empty reads as empty.
        string slotLine = f.YouOwn && f.Slots > 1
            ? Loc.F("  ·  slot {0}: {1}", slot + 1, f.Modules.FirstOrDefault(m => m.Slot == slot)?.Item is { Length: > 0 } m
                ? ModuleName(m) : Loc.T("empty"))
            : "";
        // Module entries with an empty item string are empty slots and are left out of the count.
        var names = f.Modules.Where(m => m.Item.Length > 0).Select(m => ModuleName(m.Item)).ToArray();
        line(Loc.F("Modules {0}/{1}: {2}", names.Length, f.Slots, names.Length == 0 ? Loc.T("none") : string.Join(", ", names))
            + slotLine + shown, Theme.TextDim);

        var what = new List<string>();
        // An empty word means the fitted item is not a known function, and no function entry is
        // added.
        string? word = FunctionWord(f.Function);
        if (word is { Length: > 0 }) what.Add(Loc.F("function: {0}", word));
        if (f.PlatformCap > 0) what.Add(Loc.F("platforms up to {0}", f.PlatformCap));
        if (f.HasField) what.Add(f.FieldOn ? Loc.T("field running") : Loc.T("field ready"));
        if (f.Covers) what.Add(Loc.T("covers its side's holdings here"));
        if (f.Sensors) what.Add(f.Attackers > 0 ? Loc.F("{0} attackers, {1:N0} dps", f.Attackers, f.AttackerDps) : Loc.T("no attackers read"));
        line(string.Join("  ·  ", what), f.Attackers > 0 ? Theme.Warning : Theme.TextDim);
    }

    /// <summary>The slot on screen and the fitted module to fit, wrapped to what the hold has.</summary>
    (int slot, string[] fitted, int pick) Picks(FortInfo f)
    {
        // Keeps hold items that are fort modules of this fort's size, comparing after converting
        // the size code to the module size type.
        var fitted = f.HoldParts.Where(i =>
            FortModules.TryModule(i, out var size, out _, out _) && size == (FortSize)f.Size).ToArray();
        // Zero slots or zero fitting modules yield index 0, which keeps the modulo from dividing
        // by zero.
        return (f.Slots == 0 ? 0 : _slotPick.GetValueOrDefault(f.FortId) % f.Slots,
            fitted, fitted.Length == 0 ? 0 : _modulePick.GetValueOrDefault(f.FortId) % fitted.Length);
    }

    static string ModuleName(string item) => GameClient.ItemName(item);

    /// <summary>
    /// Unknown roles are shown as their raw string.
    /// </summary>
    static string RoleName(string role) => role switch
    {
        "frame" => Loc.T("frame"),
        "reactor" => Loc.T("reactor"),
        "shield" => Loc.T("shield emitter"),
        "guns" => Loc.T("gun mounts"),
        "function" => Loc.T("function module"),
        "armour" => Loc.T("armour shell"),
        "spine" => Loc.T("command spine"),
        "dock" => Loc.T("dock ring"),
        "mast" => Loc.T("sensor mast"),
        "battery" => Loc.T("capital battery"),
        "bulwark" => Loc.T("bulwark"),
        "stopper" => Loc.T("jump-stopper"),
        _ => role,
    };

    /// <summary>
    /// Any code other than the three listed reads as first in.
    /// </summary>
    static string TargetName(FortTargetCode t) => t switch
    {
        FortTargetCode.Largest => Loc.T("largest"),
        FortTargetCode.Smallest => Loc.T("smallest"),
        FortTargetCode.Weakest => Loc.T("weakest"),
        _ => Loc.T("first in"),
    };

    /// <summary>
    /// Returns an empty string for anything other than the three functions, which callers treat as
    /// no function.
    /// </summary>
    static string FunctionWord(string item) => FortModules.FunctionOf(item) switch
    {
        FortFunction.Refinery => Loc.T("refinery"),
        FortFunction.Depot => Loc.T("fuel depot"),
        FortFunction.Rail => Loc.T("launch rail"),
        _ => "",
    };

    /// <summary>The site: every part it wants, aboard or not, and how far along the assembly is.</summary>
    static void DrawSite(FortInfo f, string size, Action<string, uint> line)
    {
        // Parts already built in; delivered parts that are not yet fitted are not counted.
        int built = f.Parts.Count(p => p.Fitted);
        bool restoring = f.State == FortStateCode.Restoring;
        // Restoring shows no part count; a site with no part list drops the parts figure.
        line(restoring ? Loc.F("{0} restoring  ·  {1:P0} done  ·  site health {2:P0}", size, f.Done, f.SiteHealth)
            : f.Parts.Length > 0 ? Loc.F("{0} site  ·  {1} of {2} parts built in  ·  {3:P0} done  ·  site health {4:P0}",
                size, built, f.Parts.Length, f.Done, f.SiteHealth)
            : Loc.F("{0} site  ·  {1:P0} done  ·  site health {2:P0}", size, f.Done, f.SiteHealth),
            f.SiteHealth < 1d ? Theme.Warning : Theme.Text);
        // A site of the other side gets only its builder's name and a warning.
        if (!f.YourSide)
        {
            line(Loc.F("Built by {0}. Attacks stop the assembly.", f.OwnerName), Theme.TextDim);
            return;
        }
        // With no builder the assembly does not move, so that case is shown as a warning together
        // with what counts as a builder.
        line(f.Builders > 0
            ? Loc.F("{0} builders on site  ·  {1} of work left at this crew", f.Builders, TerritoryPanel.Clock(f.AssemblySeconds))
            : Loc.T("No builder on site, so nothing moves. A builder has Fortification Engineering 1 and a tender or a Construction Drone Rack; your tender on Guard here counts."),
            f.Builders > 0 ? Theme.Good : Theme.Warning);
        // A part that is fitted reads built in even if it is also marked delivered.
        line(restoring ? Loc.F("Needs: {0}", Bill(f.RestoreBill))
            : string.Join(", ", f.Parts.Select(p => Loc.F("{0}: {1}", RoleName(p.Role),
                p.Fitted ? Loc.T("built in") : p.Delivered ? Loc.T("delivered") : Loc.T("wanted")))),
            Theme.TextDim);
    }

    /// <summary>Draws the card for a body's fort, or the placing rows when there is none, and
    /// returns the action the player picked, if any.</summary>
    public FortAct? Draw(UiContext ui, UiFont small, UiRect area, FortInfo? fort, uint bodyId, uint gateId,
        bool mayPlace, SkillSet skills, long credits, long fund, FortSize cap = FortSize.Citadel)
    {
        float s = ui.Scale;
        ui.Draw.Rect(new UiRect(area.X, area.Y, area.W, MathF.Max(1f, s)), Theme.PanelEdge);
        float lineY = area.Y + 4 * s;
        float bh = 26 * s, by = area.Y + 8 * s + 3 * small.LineHeight, bx = area.X;
        // Key for button ids: the fort id, or for no fort the gate id with the top bit set, so a
        // fort and an empty gate with equal numbers get different ids.
        uint key = fort?.FortId ?? gateId + 0x80000000u;

        // Each call writes one row clipped to the area's width and moves the row cursor down one
        // line.
        void Line(string text, uint colour) { ui.Label(small, area.X, lineY, Hud.Fit(small, text, area.W), colour); lineY += small.LineHeight; }
        // Buttons run left to right from bx; one that would pass the right edge is neither drawn
        // nor clicked, and bx does not move, so a later narrower button may still fit.
        bool Btn(string id, string label, bool enabled = true, float width = 132f)
        {
            float w = width * s;
            if (bx + w > area.Right) return false;
            bool clicked = ui.Button($"fort-{id}-{key}-{bodyId}", new UiRect(bx, by, w, bh),
                Hud.Fit(small, label, w - 8 * s), small, enabled);
            bx += w + 6 * s;
            return clicked;
        }

        FortAct? act = null;
        // With no fort the placing rows take over, using the same row and button helpers.
        if (fort is null) return DrawNone(ui, small, area, bodyId, gateId, skills, credits, fund, Line, Btn, cap);

        bool theirs = !fort.YourSide;
        string size = SizeName(fort.Size);
        switch (fort.State)
        {
            case FortStateCode.Site:
            case FortStateCode.Restoring:
                DrawSite(fort, size, Line);
                break;
            case FortStateCode.Wreck:
                Line(Loc.F("{0}  ·  no guns, no shield; its salvage floated free. The title holder may restore it.", Status(fort)), Theme.Warning);
                Line(theirs ? Loc.F("Held by {0}.", fort.OwnerName.Length > 0 ? fort.OwnerName : Loc.T("nobody"))
                    : Loc.F("Restore: {0:N0} cr now, then {1}", fort.RestoreCredits, Bill(fort.RestoreBill)), Theme.TextDim);
                // Leaves a blank row after the two wreck rows.
                lineY += small.LineHeight;
                break;
            default:
                DrawStanding(fort, Line, theirs);
                break;
        }
        // A protected fort whose last layer, the hull, is at or below zero is shown as silenced.
        if (fort.Protected && fort.Layers.Length > 0 && fort.Layers[^1] <= 0d)
            Line(Loc.T("Silenced. It is never taken, and it restores when left alone."), Theme.Warning);
        else if (fort.Protected)
            Line(Loc.T("Never taken. It can be shot, and it restores when left alone. In law space that makes you Wanted."), Theme.TextDim);
        // Shown only while some anchors remain; the next one is numbered 1-based as cut plus one.
        if (fort.AnchorsTotal > 0 && fort.AnchorsCut < fort.AnchorsTotal)
            Line(Loc.F("Hull anchors {0} of {1} cut. Next: anchor {2}. It screens the fort until the last goes; they part only in order.",
                fort.AnchorsCut, fort.AnchorsTotal, fort.AnchorsCut + 1), Theme.Warning);
        if (fort.Warlord.Length > 0) Line(Loc.F("{0} sits here.", fort.Warlord), Theme.TextDim);

        // The other side gets only the attack or stand-down toggle, and none for a wreck.
        if (theirs)
        {
            if (fort.State != FortStateCode.Wreck
                && Btn("attack", fort.Attacking ? Loc.T("Stand down") : Loc.T("Attack")))
                act = new(fort.Attacking ? FortCommandCode.StandDown : FortCommandCode.Attack,
                    Loc.F("{0} the {1}", fort.Attacking ? Loc.T("Stand down at") : Loc.T("Attack"), size), fort.FortId);
            return act;
        }

        string[] parts = fort.HoldParts;
        switch (fort.State)
        {
            case FortStateCode.Site:
                var open = fort.Parts.Where(p => !p.Delivered).ToArray();
                // The first hold item that is a fort part whose role matches some part not yet
                // delivered.
                string? can = parts.FirstOrDefault(h => StarForts.TryPart(h, out _, out _, out string role)
                    && open.Any(p => p.Role == role));
                // The button is disabled when nothing matches, so the null-forgiving uses run only
                // when can was found.
                if (Btn("bring", can is null ? Loc.T("No part aboard") : Loc.F("Bring {0}", GameClient.ItemName(can)),
                    enabled: can is not null, width: 240f))
                    act = new(FortCommandCode.Deposit, Loc.F("Bring {0}", GameClient.ItemName(can!)), fort.FortId, Item: can!, Quantity: 1);
                if (fort.YouOwn && Btn("scuttle", Loc.T("Take apart"), width: 132f))
                    act = new(FortCommandCode.Scuttle, Loc.F("Take apart the {0} site", size), fort.FortId);
                break;
            case FortStateCode.Restoring:
                // Starts at the first bill line still short of its need, with 1e-6 of slack.
                int openBill = Array.FindIndex(fort.RestoreBill, b => b.Stock < b.Needed - 1e-6);
                // Moves on past lines the hold has none of, or that are already stocked;
                // RestoreHold runs parallel to RestoreBill. With bill lines A stocked, B and C
                // short, and hold amounts 0 for B and 5 for C, it stops at C.
                for (; openBill >= 0 && openBill < fort.RestoreBill.Length
                    && (openBill >= fort.RestoreHold.Length || fort.RestoreHold[openBill] <= 1e-9
                        || fort.RestoreBill[openBill].Stock >= fort.RestoreBill[openBill].Needed - 1e-6); openBill++) ;
                // A FindIndex result of -1, or running off the end, leaves nothing to deposit.
                var wanted = openBill >= 0 && openBill < fort.RestoreBill.Length ? fort.RestoreBill[openBill] : null;
                // The deposit carries the whole hold amount of that one line.
                if (Btn("deposit", wanted is null ? Loc.T("Nothing aboard the bill wants") : Loc.F("Deposit {0}", wanted.Name),
                    enabled: wanted is not null, width: 240f))
                    act = new(FortCommandCode.Deposit, Loc.F("Deposit {0}", wanted!.Name), fort.FortId,
                        Item: wanted.Item, Quantity: fort.RestoreHold[openBill]);
                if (fort.YouOwn && Btn("scuttle", Loc.T("Back to the wreck"), width: 170f))
                    act = new(FortCommandCode.Scuttle, Loc.F("Stop restoring the {0}", size), fort.FortId);
                break;
            case FortStateCode.Wreck:
                if (fort.YouOwn)
                {
                    // Enabled only when credits cover the price; the fund button is drawn only
                    // when the fund covers it.
                    if (Btn("restore", Loc.F("Restore ({0:N0} cr)", fort.RestoreCredits), enabled: credits >= fort.RestoreCredits, width: 240f))
                        act = new(FortCommandCode.Restore, Loc.F("Restore the {0}", size), fort.FortId);
                    if (fund >= fort.RestoreCredits && Btn("restore-fund", Loc.T("From the fund"))) act = new(FortCommandCode.Restore, Loc.F("Restore the {0} from the fund", size), fort.FortId, FromFund: true);
                    if (Btn("clear", Loc.T("Clear wreck"))) act = new(FortCommandCode.Scuttle, Loc.F("Clear the {0} wreck", size), fort.FortId);
                }
                break;
            case FortStateCode.Standing:
                // The standing buttons are handled separately and may return null.
                act = DrawStandingActions(fort, size, skills, Btn);
                break;
        }
        return act;
    }

    /// <summary>The placing rows for a body with no fort: one button per size this place and the cap allow,
    /// each open when the skills are held and the purse (credits, or the fund when chosen) covers it.</summary>
    FortAct? DrawNone(UiContext ui, UiFont small, UiRect area, uint bodyId, uint gateId, SkillSet skills, long credits, long fund,
        Action<string, uint> line, Func<string, string, bool, float, bool> btn, FortSize cap)
    {
        line(gateId == 0 ? Loc.T("No fort here. Place a site, then bring its parts and a builder to raise it.")
            : Loc.T("No fort at this gate. Place a site, then bring its parts and a builder to raise it."), Theme.TextDim);
        // At a gate only sizes marked for gates are offered, and never above the cap.
        var sizes = StarForts.Sizes.Where(d => Fits(d, gateId, cap)).ToArray();
        // Warns about the first offered size whose skill is missing, naming the skill and rank it
        // needs.
        if (sizes.FirstOrDefault(d => StarForts.Missing(d.Size, skills) is not null) is { } first
            && StarForts.Missing(first.Size, skills) is var (skill, rank))
            line(Loc.F("A {0} needs {1} {2}", Loc.T(first.Name), skill, rank), Theme.Warning);
        // The toggle appears only with a positive fund, and a click flips it for the following
        // frames.
        if (fund > 0 && btn("fund", _fromFund ? Loc.T("From the fund") : Loc.T("From your credits"), true, 150f))
            _fromFund = !_fromFund;
        if (fund <= 0) _fromFund = false;
        long purse = _fromFund ? fund : credits;
        FortAct? act = null;
        foreach (var d in sizes)
        {
            // A size opens only when no skill is missing and the chosen purse covers its price.
            bool can = StarForts.Missing(d.Size, skills) is null && purse >= d.Credits;
            if (btn($"place-{d.Letter}", Loc.F("{0} ({1:N0} cr)", Loc.T(d.Name), d.Credits), can, 200f))
                act = new(FortCommandCode.Place, Loc.F("Place a {0} site", Loc.T(d.Name)), 0, bodyId, gateId,
                    (FortSizeCode)d.Size, FromFund: _fromFund);
        }
        return act;
    }

    /// <summary>
    /// Gate id 0 means a body, where every size is allowed up to the cap.
    /// </summary>
    static bool Fits(FortSizeDef d, uint gateId, FortSize cap) => (gateId == 0 || d.AtGate) && d.Size <= cap;

    /// <summary>The owner's buttons for a standing fort: repair, module fitting, the launch rail
    /// and the engagement orders.</summary>
    FortAct? DrawStandingActions(FortInfo f, string size, SkillSet skills, Func<string, string, bool, float, bool> act)
    {
        FortAct? a = null;
        // Repair is offered to anyone on this side with a non-empty bill, before the owner check.
        if (f.RepairBill.Length > 0 && act("repair", Loc.T("Repair"), true, 80f))
            a = new FortAct(FortCommandCode.Repair, Loc.F("Repair the {0} ({1})", size,
                string.Join(", ", f.RepairBill.Select(b => $"{GameClient.ItemName(b.Commodity)} {b.Tonnes:0.#} t"))), f.FortId);
        // Only the owner gets module, rail and order buttons.
        if (!f.YouOwn) return a;
        var (slot, fitted, pick) = Picks(f);
        string slotted = f.Modules.FirstOrDefault(m => m.Slot == slot)?.Item ?? "";

        // A dark fort gets no fitting, rail or order buttons.
        if (f.Dark) return a;
        // Shows the current slot 1-based; the stored value is slot plus one, which Picks wraps.
        if (f.Slots > 1 && act("slot", Loc.F("Slot {0}", slot + 1), true, 70f))
            _slotPick[f.FortId] = slot + 1;
        if (fitted.Length > 1 && act("module", Loc.T("Next module"), true, 130f))
            _modulePick[f.FortId] = pick + 1;
        // Fitting over an occupied slot destroys the module in it, hence the longer label and
        // wider button.
        if (fitted.Length > 0
            && act("fit", slotted.Length > 0 ? Loc.T("Replace, destroying it") : Loc.T("Fit"), true, slotted.Length > 0 ? 220f : 70f))
                a = new FortAct(FortCommandCode.FitModule, Loc.F("Fit {0}", GameClient.ItemName(fitted[pick])), f.FortId,
                    Item: fitted[pick], Slot: slot);
        // Emptying a slot is offered only when the hold has no fitting module, and sends FitModule
        // with no item.
        if (fitted.Length == 0 && slotted.Length > 0
            && act("clear", Loc.T("Destroy this module"), true, 170f))
                a = new FortAct(FortCommandCode.FitModule, Loc.F("Destroy {0}", GameClient.ItemName(slotted)), f.FortId, Slot: slot);
        // The rail toggle is offered only for a rail-function fort that is not at a gate.
        if (FortModules.FunctionOf(f.Function) == FortFunction.Rail && f.GateId == 0
            && act("rail", f.RailOn ? Loc.T("Rail: on") : Loc.T("Rail: off"), true, 90f))
                a = new FortAct(FortCommandCode.SetRail, f.RailOn ? Loc.T("Stop the launch rail") : Loc.T("Start the launch rail"),
                    f.FortId, On: !f.RailOn);
        // Both order buttons are disabled below rank 1 in fortress command.
        bool leader = skills.LiveRank("leadership.fortress_command") >= 1;
        // Targets cycle through four codes, so 3 wraps to 0; the button shows the current one and
        // the action carries the next.
        var next = (FortTargetCode)(((int)f.Target + 1) % 4);
        if (act("target", Loc.F("Fire first: {0}", TargetName(f.Target)), leader, 170f))
            a = new FortAct(FortCommandCode.SetOrders, Loc.F("Fire first at the {0}", TargetName(next)), f.FortId, Target: next, HoldFire: f.HoldFire);
        // Toggling hold fire keeps the current target.
        if (act("hold", f.HoldFire ? Loc.T("Holding fire") : Loc.T("Firing"), leader, 100f))
            a = new FortAct(FortCommandCode.SetOrders, f.HoldFire ? Loc.T("Open fire") : Loc.T("Hold fire"), f.FortId,
                Target: f.Target, HoldFire: !f.HoldFire);
        return a;
    }

    /// <summary>
    /// Each bill line as its name with stock over need, such as a name followed by 40/100.
    /// </summary>
    static string Bill(GateLineInfo[] lines) => string.Join(", ", lines.Select(l => Loc.F("{0} {1:N0}/{2:N0}", l.Name, l.Stock, l.Needed)));
}
