// The headline numbers a fitting screen puts where a player's eye goes, read
// off a solved <see cref="Fit"/>. One place, because the installed ship, the
// hangar preview, a prospective loadout, and the fitting dialog's tips all need
// the same rows and the same colour rule: red where a number is against you,
// so a fit that browns out is spotted before it is flown.

namespace So.Client;

using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;

internal static partial class FitStats
{
    // The socket a fitting click really means once a sockets-only pointer
    // meets a module that only fits inside a hard point (Calcine's pair, the
    // cab's singles): `socket` itself when it names an occupied entry other
    // than the point, else the hull's first free outfit entry. Fit.TryCreate
    // names the real problem; only a pointer that the rewrite cannot answer
    // still fails as SocketClosed.
    internal static string? TargetEntry(Fit fit, string socket, ModuleDef module)
    {
        // A negative index means the pointer names no entry on the hull. That case, and a socket
        // that is not an outfit point, pass through unchanged so that Fit.TryCreate reports the
        // real error.
        int host = Fit.ResolveEntry(fit.Hull, socket).Index;
        if (host < 0 || !fit.Hull.Sockets[host].IsOutfit) return socket;
        // An occupied entry inside the point keeps the click. The point's own name, or an empty
        // entry, falls to the first free outfit entry of the module's size, which can be null when
        // none is left.
        return socket != fit.Hull.Sockets[host].Name && fit.In(socket) != null
            ? socket : fit.FreeOutfitEntry(host, module.Type.Size);
    }

    // The cargo concealment the fit's modules carry, in the points a cargo scan must beat.
    internal static string ConcealmentText(Fit f) =>
        Stealth.GearPoints(f) > 0 ? Loc.F("{0:0} points against cargo scans", Stealth.GearPoints(f)) : Loc.T("none");

    // Calcine's module effects: the beam warm-up, the designator mark, the
    // formation bonus, the splitting missile and the shard screen. Nothing
    // when the fit carries none of them.
    internal static (string Name, string Value, double Score, bool Bad)[]
        CalcineRows(Fit f)
    {
        var rows = new List<(string, string, double, bool)>();
        var beams = f.Lasers.Select(m => m.Module.Beam).ToArray();
        var drivers = f.Drivers.Select(m => m.Module.Driver).ToArray();
        // A weapon group with no module carrying the effect yields null here, and the row is left
        // out.
        var whole = beams.FirstOrDefault(b => b.WarmupTicks > 0);
        // Ticks are divided by 30 to give seconds, so 90 ticks read as 3.0 s. Only the first beam
        // with a warm-up is described, and others are not summed.
        if (whole is not null) rows.Add(("Sighting Lance",
            Loc.F("{0:0.0} s to warm up, {1:0}% inside {2:0} m",
                whole.WarmupTicks / 30.0,
                whole.NearFactor * 100, whole.Range * whole.NearShare),
            whole.Range, false));
        var mark = beams.FirstOrDefault(b => b.MarkTicks > 0);
        // The party bonuses are fixed figures in the text and are not read from the beam.
        if (mark is not null) rows.Add(("Designator", Loc.F(
            "marks {0:0} s: party +{1:0}% damage, +{2:0}% tracking",
            mark.MarkTicks / 30.0,
            5.0,
            10.0),
            mark.Range, false));
        var wing = drivers.FirstOrDefault(d => d.FormationStep > 0);
        if (wing is not null) rows.Add(("Formation", Loc.F(
            "+{0:0}% a hull firing with you, to +{1:0}%, within {2:0} m",
            wing.FormationStep * 100, wing.FormationCap * 100,
            800.0), wing.FormationCap, false));
        var proof = drivers.FirstOrDefault(d => d.SplitInto > 1);
        if (proof is not null) rows.Add(("Proof Missile",
            Loc.F("splits into {0} at {1:0} m", proof.SplitInto, proof.SplitAt),
            proof.SplitInto, false));
        if (f.ShardScreens.Count > 0)
        {
            // Uptime and reform time come from the first screen. The damage figure is the largest
            // among all fitted screens.
            var screen = f.ShardScreens[0].Module.Screen;
            rows.Add(("Shard Screen", Loc.F(
                "{0:0} shot damage for {1:0} s, reforms in {2:0} s; beams go through",
                f.ShardScreens.Max(m => m.Module.Screen.Points),
                screen.UpTicks / 30.0,
                screen.CooldownTicks / 30.0),
                screen.Points, false));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Ossari module effects: the tether, spores, brood, corrosion, burn, torpedo, airburst and
    /// maw. Each row appears only when the fit carries the effect, and each describes the first
    /// module that has it.
    /// </summary>
    internal static (string Name, string Value, double Score, bool Bad)[]
        OssariRows(Fit f)
    {
        var rows = new List<(string, string, double, bool)>();
        var beams = f.Lasers.Select(m => m.Module.Beam).ToArray();
        var drivers = f.Drivers.Select(m => m.Module.Driver).ToArray();
        var tendril = drivers.FirstOrDefault(d => d.TetherTicks > 0);
        if (tendril is not null) rows.Add(("Barbed Tendril",
            Loc.F(
                "holds your target {0:0} s: top speed {1:0}%, jump paused; parts past {2:0} m",
                tendril.TetherTicks / 30.0,
                tendril.TetherTop * 100, tendril.TetherBreak),
            tendril.TetherBreak, false));
        var spores = drivers.FirstOrDefault(d => d.BlindTicks > 0);
        if (spores is not null) rows.Add(("Blinding Spores",
            Loc.F("{0:0} m cloud: sight {1:0}%, no missile lock, {2:0} s",
                spores.Blast, spores.BlindSight * 100, spores.BlindTicks / 30.0),
            spores.BlindTicks / 30.0, false));
        var brood = drivers.FirstOrDefault(d => d.BroodCount > 0);
        if (brood is not null) rows.Add(("Swarm",
            Loc.F("{0} broodlings a launch; {1:0}% of the damage latches, past shields, over {2:0} s",
                brood.BroodCount, brood.LatchShare * 100, brood.LatchTicks / 30.0),
            brood.BroodCount, false));
        var corrode = beams.FirstOrDefault(b => b.CorrodeTicks > 0);
        // The +10% is fixed text and is not read from the beam.
        if (corrode is not null) rows.Add(("Corroding Lance", Loc.F(
            "armour takes +10% from everyone, {0:0} s; shields stop it",
            corrode.CorrodeTicks / 30.0), corrode.CorrodeTicks / 30.0, false));
        var burn = beams.FirstOrDefault(b => b.BurnDps > 0);
        if (burn is not null) rows.Add(("Cinder Thrower", Loc.F(
            "{0:0} m stream; sets a hull alight, {1:0.#} DPS to armour and hull for {2:0} s; burns {3:0.##} of a jump's fuel a second",
            burn.Range, burn.BurnDps, burn.BurnTicks / 30.0, burn.FuelJumpsPerSecond),
            burn.BurnDps, false));
        // A torpedo is recognised by needing at least two intercepts, so a driver needing one
        // never gets this row.
        var torpedo = drivers.FirstOrDefault(d => d.InterceptsNeeded >= 2);
        if (torpedo is not null) rows.Add(("Torpedo", Loc.F(
            "{0:0} a torpedo every {1:0} s, {2:0} m; point defence needs {3} intercepts",
            torpedo.Damage, torpedo.CooldownTicks / 30.0,
            torpedo.Range, torpedo.InterceptsNeeded), torpedo.Damage, false));
        var burst = drivers.FirstOrDefault(d => d.HitsAll);
        if (burst is not null) rows.Add(("Airburst", Loc.F(
            "hits every hull within {0:0} m, friends too; refused in protected space",
            burst.Blast), burst.Blast, false));
        var maw = beams.FirstOrDefault(b => b.PastShields > 0);
        if (maw is not null) rows.Add(("Maw Crusher", Loc.F(
            "bites at {0:0} m: {1:0}% past shields, {2:0}% regrows your armour",
            maw.Range, maw.PastShields * 100, maw.FeedShare * 100), maw.Range, false));
        return rows.ToArray();
    }

    // The fit's hold on a target and against one: the dampener's cut, the
    // interdiction field, the tractor, and how much of a dampener's cut the
    // ship shrugs off. Lines only on the fits that carry them.
    internal static (string Name, string Value, double Score, bool Bad)[]
        HoldRows(Fit f)
    {
        var rows = new List<(string, string, double, bool)>();
        // The row is skipped when Best finds no dampener on the fit.
        if (So.Sim.Combat.Dampening.Best(f) is { } d)
            rows.Add(("Dampener", Loc.F("top speed {0:0}%, thrust {1:0}%, within {2:0} m",
                d.TopSpeed * 100, d.Thrust * 100, d.Range), d.Range, false));
        // The row is skipped both when there is no field rule and when the best rule has no
        // interdiction.
        if (So.Sim.Combat.FieldRule.Best(f)?.Interdiction is { } field)
            rows.Add(("Interdiction Field", Loc.F("holds jumps within {0:0} m, hulls to class {1}, {2:0} s on; shows you within {3:0.#} km",
                field.Range, field.MaxSizeClass, field.OnTicks / 30.0, field.RevealRange / 1000), field.Range, false));
        if (f.Tractors.Count > 0)
        {
            // Only the first tractor is described. The null-forgiving operator assumes every
            // module counted as a tractor carries tractor data.
            var t = f.Tractors[0].Module.Tractor!;
            rows.Add(("Tractor", Loc.F("{0:0} kN pull within {1:0} m", t.PullKn, t.Range), t.PullKn, false));
        }
        if (f.DampenerResist > 0)
            rows.Add(("Drive hardening", Loc.F("shrugs off {0:0}% of a dampener's cut", f.DampenerResist * 100),
                f.DampenerResist, false));
        return rows.ToArray();
    }

    // The ore a ship of this fit brings home per Sim-minute of jumps: the
    // mining cut it carries, with the same brownout the jump itself runs at.
    internal static double MiningRate(Fit f) =>
        f.MiningLasers.Sum(m => m.Module.Mining.TonnesPerMinute)
        * (f.PowerFactor < 1.0 ? f.PowerFactor : 1.0); // what the jump itself runs at

    // Rows as (Name, Value, Score, Bad): the bare number for sorting and for
    // the red tint, the text the player reads. A screen-left legend pairs with
    // a right-aligned, fixed-width value column.
    internal static (string Name, string Value, double Score, bool Bad)[] Rows(Fit f)
    {
        var rows = new List<(string, string, double, bool)>
        {
            ("Thrust", $"{f.ThrustKn:0} kN", f.ThrustKn, false),
            ("Mass", $"{f.Stats.HullMass:0.0} t", f.Stats.HullMass, false),
            ("Top speed", $"{f.Stats.MaxSpeed:0} m/s", f.Stats.MaxSpeed, false),
            ("Acceleration", $"{f.Stats.Acceleration(0):0.0} m/s²",
                f.Stats.Acceleration(0), false),
            ("Shield", $"{f.Defenses.ShieldMax:0}", f.Defenses.ShieldMax, false),
            ("Armour", $"{f.Defenses.ArmourMax:0}", f.Defenses.ArmourMax, false),
            ("Hull", $"{f.Defenses.HullMax:0}", f.Defenses.HullMax, false),
            ("Hold", HoldText(f), f.Stats.CargoCapacity, false),
            ("Power", $"{f.DrawPu:0.0} / {f.GridPu:0} PU", f.DrawPu - f.GridPu,
                f.PowerFactor < 1.0),
            ("Fuel", f.HoseRate > 0
                ? Loc.F("{0:0.#} u, {1:0.#} jumps, hose {2:0.##} u/s",
                    f.FuelCapacity, f.Jumps, f.HoseRate)
                : Loc.F("{0:0.#} u, {1:0.#} jumps", f.FuelCapacity, f.Jumps),
                f.FuelCapacity, false),
            ("Aboard", Aboard(f), f.Modules.Sum(m => m.Module.Berths)
                                  + f.ColonistPods + f.EscortUnits, false),
            ("Detection", $"{f.DetectionKm:0} km", f.DetectionKm, false),
            ("Sensor strength", $"{Sensors.Strength(f):0.#}", Sensors.Strength(f), false),
        };
        // How the cargo stands up to what space does to it, and what a jump
        // itself would do — the same residuals the actions apply. Lines only
        // on the fits that carry the answer.
        rows.AddRange(HoldRows(f));
        // Faction rows follow the hold rows, so the fixed rows above keep their positions on every
        // fit.
        rows.AddRange(CalcineRows(f));
        rows.AddRange(OssariRows(f));
        rows.Add(("Concealment", ConcealmentText(f), Stealth.GearPoints(f), false));
        rows.Add(("Weapons",
            Loc.F("{0} laser, {1} driver", f.Lasers.Count, f.Drivers.Count),
            f.Lasers.Count * 100 + f.Drivers.Count, false));
        rows.Add(("Mining",
                Loc.F("{0} laser, {1:0.#} t/min", f.MiningLasers.Count, MiningRate(f)),
                MiningRate(f), false));
        rows.Add(("Collectors",
                Loc.F("{0}, {1:0.#} u/h", f.Collectors.Count,
                    f.Collectors.Sum(m => m.Module.Collector.UnitsPerHour)),
                f.Collectors.Sum(m => m.Module.Collector.UnitsPerHour), false));
        // The text lists every resisted hazard. The score only orders the column.
        rows.Add(("Hazard counters", Counters(f.Hazard),
            CounterScore(f.Hazard), false));
        return rows.ToArray();
    }

    // The hold line, with the cold share broken out when there is one, the
    // ore-only and rounds-only tonnes, and the size of the field lab.
    private static string HoldText(Fit f)
    {
        // Cold tanks sit inside the hold; the line shows how much of it is.
        double cold = f.Modules.Sum(m => m.Module.ColdTonnes);
        // DefaultIfEmpty keeps Max from throwing on a fit with no modules. Sizes 1 and 2 read "s"
        // and "m", and any larger size reads "l".
        int lab = f.Modules.Select(m => m.Module.LabSize).DefaultIfEmpty(0).Max();
        string text = cold > 0
            ? Loc.F("{0:0.#} t ({1:0.#} t cold)", f.Stats.CargoCapacity, cold)
            : $"{f.Stats.CargoCapacity:0.#} t";
        if (f.OreOnlyTonnes > 0)
            text += Loc.F(", {0:0.#} t ore only", f.OreOnlyTonnes);
        if (f.AmmoOnlyTonnes > 0)
            text += Loc.F(", {0:0.#} t rounds only", f.AmmoOnlyTonnes);
        return lab > 0 ? Loc.F("{0}, Field Lab ({1})", text,
            lab == 1 ? "s" : lab == 2 ? "m" : "l") : text;
    }

    // Cabin berths, colonist pods and escort units as a joined phrase for the
    // Aboard row.
    private static string Aboard(Fit f)
    {
        var parts = new List<string>();
        int berths = f.Modules.Sum(m => m.Module.Berths);
        if (berths > 0) parts.Add(Loc.F("{0} cabin berths", berths));
        if (f.ColonistPods > 0)
            parts.Add(Loc.F("{0} colonist pods", f.ColonistPods));
        if (f.EscortUnits > 0)
            parts.Add(Loc.F("{0} escort units", f.EscortUnits));
        // A fit with nothing aboard reads "none" rather than an empty cell.
        return parts.Count == 0 ? Loc.T("none") : string.Join(", ", parts);
    }

    // The same residuals Actions applies on the pilot, for the same reason
    // everything here is shared: the screen shows what the hull deals with
    // before it is flown.
    internal static string Counters(HazardResist r)
    {
        var parts = new List<string>();
        void add(string what, double keep)
        {
            // The 1e-9 margin keeps a keep of 1, or rounding noise just below it, off the line.
            // Values at or above 1 are never listed. A keep of 0.75 reads "−25%".
            if (keep < 1 - 1e-9)
            {
                parts.Add(Loc.F("{0} −{1:0}%", what, (1 - keep) * 100));
            }
        }
        add(Loc.T("radiation"), r.Radiation);
        add(Loc.T("drain"), r.Drain);
        add(Loc.T("pushes"), r.Push);
        add(Loc.T("gravity"), r.Gravity);
        add(Loc.T("tidal"), r.Tidal);
        add(Loc.T("clutter"), r.Clutter);
        add(Loc.T("heat"), r.Heat);
        add(Loc.T("dust"), r.Dust);
        add(Loc.T("misjumps"), r.Misjump);
        add(Loc.T("tail drag"), r.Drag);
        add(Loc.T("corrosion"), r.Corrosion);
        return parts.Count == 0 ? Loc.T("none") : string.Join(", ", parts);
    }

    // Higher keeps more against the hazards. Only the ordering matters: it is
    // the column's sort score.
    private static double CounterScore(HazardResist r) =>
        7 - r.Radiation - r.Drain - r.Push - r.Gravity - r.Clutter - r.Heat
          - r.Misjump - r.Corrosion;

    // The fit the player would have after one edit - new (or removed)
    // `module` into `socket` - or null when the result cannot be solved (the
    // socket has nowhere legal to go). No module: a straight removal.
    internal static Fit? After(Fit fit, string socket, string? module)
    {
        if (module is not null)
        {
            // The click may name a point that only holds the source of the
            // edit; the entry to displace is the one that fits the module, so
            // a legal edit never projects as the dead SocketClosed.
            var def = Modules.Find(module);
            // A module name missing from the catalogue keeps the socket as clicked and leaves the
            // verdict to Fit.TryCreate.
            if (def is not null)
            {
                // A null target means no entry can take the module, so the edit projects as no fit
                // at all rather than a closed socket.
                if (TargetEntry(fit, socket, def) is not { } target) return null;
                socket = target;
            }
        }
        // Dropping every entry at the socket first makes an add a replacement rather than a second
        // entry. With no module, this step is the whole removal.
        var entries = fit.Layout.Entries.Where(e => e.Socket != socket).ToList();
        if (module is not null) entries.Add(new LayoutEntry(socket, module));
        // The solved fit is rebuilt from hull and layout alone, so the pilot's skills are carried
        // over to keep the projection comparable with the current fit.
        return Fit.TryCreate(fit.Hull, entries, out var modified, out _) != FitError.None
            ? null : modified.WithSkills(fit.Skills);
    }

    // The headline numbers with their good/bad signs, for the fitting dialog's
    // gauges: power is draw against grid (red when the jump browns out), mass
    // reads neutral, and the last slot shows mining rate on a mining hull,
    // guns otherwise, detection when there are neither.
    internal static (string Name, string Value, double Score, bool Bad, bool GoodWhenHigher)[]
        Headline(Fit f) => new[]
        {
            (Loc.T("Power (PU)"), $"{f.DrawPu:0.0}/{f.GridPu:0}", f.DrawPu - f.GridPu,
                f.PowerFactor < 1.0, false),
            (Loc.T("Mass"), $"{f.Stats.HullMass:0.0} t", f.Stats.HullMass, false, false),
            (Loc.T("Hold"), $"{f.Stats.CargoCapacity:0} t", f.Stats.CargoCapacity,
                false, true),
            (Loc.T("Fuel"), Loc.F("{0:0.#} jumps", f.Jumps), f.Jumps, false, true),
            f.MiningLasers.Count > 0
                ? (Loc.T("Mining"), Loc.F("{0:0.#} t/min", MiningRate(f)),
                    MiningRate(f), false, true)
                : f.Lasers.Count + f.Drivers.Count > 0
                    ? (Loc.T("Weapons"),
                        Loc.F("{0} laser, {1} driver", f.Lasers.Count, f.Drivers.Count),
                        f.Lasers.Count * 100 + f.Drivers.Count, false, true)
                    : (Loc.T("Detection"), $"{f.DetectionKm:0} km", f.DetectionKm,
                        false, true),
        };
}
