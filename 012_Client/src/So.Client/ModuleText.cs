/*
 * Builds the one-line player text for a fitting module from its definition. FamilyOf tests the
 * module's fields in a fixed order, and the first match decides both the table key and the
 * formatted arguments. Line looks that key up in the JSON table embedded in the assembly, formats
 * it in the current culture and ends it with a full stop. When two fits are given, Line also swaps
 * the linked argument for the change in a fit figure and appends a tail for the relative
 * acceleration change. Every duration here is a tick count divided by the simulation tick rate to
 * show seconds.
 */
using System.Globalization;
using System.Text.Json;
using So.Sim.Crafting;
using So.Sim.Fitting;
using Loc = So.UI.Loc;
using System.Text;

namespace So.Client;

/// <summary>Turns a fitting module's typed fields into player prose. Each module falls into one family, a key into the embedded
/// `Text/module_lines.json` table, with the numbers that family's template formats; `Line` renders the template in the player's
/// language and, when comparing two fits, adds the bonus change and the whole-ship acceleration change.</summary>
internal static class ModuleText
{
    /// <summary>
    /// Ticks per second. For example, at 20 Hz a value of 60 ticks shows as "3".
    /// </summary>
    private const double Rate = Sim.SimConstants.SimulationTickHz;

    /// <summary>
    /// Item1 holds the line templates and Item2 the tails. Lazy's default mode runs Load once even
    /// under concurrent first use. It also caches an exception from Load, so a missing resource
    /// fails on every later access too.
    /// </summary>
    private static readonly Lazy<(Dictionary<string, string>, Dictionary<string, string>)> Table = new(Load);

    /// <summary>Reads the embedded line templates (`lines`) and their tails (`tails`).</summary>
    private static (Dictionary<string, string>, Dictionary<string, string>) Load()
    {
        // Keys compare ordinally, so they are case-sensitive. A JSON null becomes an empty string,
        // a non-string value makes GetString throw, and a duplicate name makes ToDictionary throw.
        static Dictionary<string, string> Read(JsonElement c) =>
            c.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.Ordinal);

        using Stream stream = typeof(ModuleText).Assembly.GetManifestResourceStream("So.Client.Text.module_lines.json")
            ?? throw new InvalidOperationException("the client has no Text/module_lines.json");
        using JsonDocument doc = JsonDocument.Parse(stream);
        // Both "lines" and "tails" must sit at the root, or GetProperty throws. The dictionaries
        // hold their own strings, so they outlive the document's disposal at the end of this
        // method.
        return (Read(doc.RootElement.GetProperty("lines")), Read(doc.RootElement.GetProperty("tails")));
    }

    /// <summary>Every line key the table knows.</summary>
    internal static IReadOnlyCollection<string> Keys => Table.Value.Item1.Keys;

    /// <summary>A number in the player's culture: whole above 100, one decimal above 10, two below.</summary>
    internal static string Num(double x)
    {
        // The thresholds use the magnitude and are inclusive, so negative changes format like
        // positive ones and exactly 100 or 10 takes the coarser format.
        double a = Math.Abs(x);
        // Only "N0" adds group separators. For example, 1234.5 gives "1,235" in en-US, 12.34 gives
        // "12.3", 3.456 gives "3.46" and 2.0 gives "2".
        return x.ToString(a >= 100.0 ? "N0" : a >= 10.0 ? "0.#" : "0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Scales a fraction to a percentage number and adds no percent sign. For example, 0.125 gives
    /// "12.5".
    /// </summary>
    private static string Pct(double share) => Num(share * 100.0);

    /// <summary>
    /// Damage per second is damage divided by the cooldown in seconds. For example, at 30 Hz, 40
    /// damage every 15 ticks is 40 / 0.5 = 80.
    /// </summary>
    private static double DriverDps(DriverStats d)
    {
        // A zero or negative cooldown returns the per-shot damage instead of dividing by zero,
        // which would give infinity.
        if (d.CooldownTicks <= 0) return d.Damage;
        return d.Damage / (d.CooldownTicks / Rate);
    }

    /// <summary>One line's family and its numbers. `Num` gives the strings. A bundle's `Linked` is the fit figure the module feeds,
    /// and `LinkedArg` the argument that shows it; when comparing two fits that argument becomes the change in the figure.</summary>
    internal readonly record struct Family(string Key, object[] Args, Func<Fit, double>? Linked = null, int LinkedArg = 0);

    /// <summary>The module's bundle; its key is empty when no line describes the module.</summary>
    internal static Family FamilyOf(ModuleDef m)
    {
        // Burnt rigs take priority over every other field and show only their mass. The rest of
        // the method returns on its first match, so a module carrying a beam and a hold gets only
        // the beam line.
        if (RigsDef.IsBurnt(m.Id)) return new Family("burnt", new object[] { Num(m.MassTonnes) });

        // one line per armament
        if (m.Beam is { } beam)
        {
            // Beam variants are tested in this order, so a beam with both burn and warmup reads as
            // "beam.burn". Argument order differs between families ("beam.burn" puts range first),
            // and each template's placeholders must follow its own family's order.
            if (beam.BurnDps > 0)
                return new Family("beam.burn", new object[] { Num(beam.Range), Num(beam.Dps), Num(beam.BurnDps),
                    Num(beam.BurnTicks / Rate) });
            if (beam.PastShields > 0)
                return new Family("beam.maw", new object[] { Num(beam.Dps), Num(beam.Range), Pct(beam.PastShields),
                    Pct(beam.FeedShare) });
            if (beam.CorrodeTicks > 0)
                return new Family("beam.corrode", new object[] { Num(beam.Dps), Num(beam.Range), Num(beam.CorrodeTicks / Rate) });
            if (beam.WarmupTicks > 0)
                return new Family("beam.lance", new object[] { Num(beam.WarmupTicks / Rate), Num(beam.Dps), Num(beam.Range) });
            if (beam.MarkTicks > 0)
                return new Family("beam.mark", new object[] { Num(beam.MarkTicks / Rate), Num(beam.Dps), Num(beam.Range) });
            return new Family("beam", new object[] { Num(beam.Dps), Num(beam.Range) });
        }
        if (m.Driver is { } d)
        {
            // Computed once for every branch, though only some driver families use it.
            string cycle = Num(d.CooldownTicks / Rate);
            if (d.TetherTicks > 0) return new Family("driver.tether", new object[] { Num(DriverDps(d)), Num(d.Range),
                Num(d.TetherTicks / Rate), Pct(d.TetherTop) });
            if (d.BlindTicks > 0) return new Family("driver.blind", new object[] { Num(d.Damage), Num(d.Range),
                Num(d.Blast), Num(d.BlindTicks / Rate) });
            // Counts such as BroodCount are passed unformatted rather than through Num. Line picks
            // the singular ".one" template only when the first argument is a boxed int equal to 1.
            if (d.BroodCount > 0) return new Family("driver.brood", new object[] { d.BroodCount, cycle, Num(d.Range) });
            if (d.SplitInto > 1) return new Family("driver.split", new object[] { Num(d.Damage), cycle, Num(d.Range), d.SplitInto });
            if (d.FormationStep > 0) return new Family("driver.formation", new object[] { Num(DriverDps(d)), Num(d.Range),
                Pct(d.FormationStep), Pct(d.FormationCap) });
            if (d.HitsAll) return new Family("driver.airburst", new object[] { Num(d.Damage), cycle, Num(d.Range), Num(d.Blast) });
            // Tested before Kind, so a mine or missile needing two or more intercepts reads as a
            // torpedo.
            if (d.InterceptsNeeded >= 2) return new Family("driver.torpedo", new object[] { Num(d.Damage), cycle, Num(d.Range) });
            if (d.Kind == ShotKind.Mine) return new Family("driver.mine", new object[] { Num(d.Damage), Num(d.MineReach), d.MaxOut });
            if (d.VenomTicks > 0) return new Family("driver.venom", new object[] { Num(DriverDps(d)), Num(d.Range), Num(d.VenomTicks / Rate) });
            // FalloffFrom is consulted only for kinds other than Missile, Rocket and Bolt, which
            // all match first.
            return d.Kind switch
            {
                ShotKind.Missile => new Family("driver.missile", new object[] { Num(d.Damage), cycle, Num(d.Range) }),
                ShotKind.Rocket => new Family("driver.rocket", new object[] { Num(d.Damage), cycle, Num(d.Range) }),
                ShotKind.Bolt => new Family("driver.bolt", new object[] { Num(DriverDps(d)), Num(d.Range) }),
                _ when d.FalloffFrom > 0 => new Family("driver.shard", new object[] { Num(DriverDps(d)), Num(d.FalloffFrom), Num(d.Range) }),
                _ => new Family("driver.slug", new object[] { Num(DriverDps(d)), Num(d.Range) }),
            };
        }
        // A drill shows its rate scaled by SoftRock. Plain mining shows the raw rate plus the
        // grade, unformatted.
        if (m.Mining is { } mn)
            return mn.Drill
                ? new Family("drill", new object[] { Num(mn.TonnesPerMinute * mn.SoftRock), Num(mn.Range) })
                : new Family("mining", new object[] { Num(mn.TonnesPerMinute), Num(mn.Range), mn.Grade });
        if (m.Scoop is { } sc)
            return new Family(sc.Ore ? "scoop.ore" : "scoop", new object[] { Num(sc.TonnesPerMinute), Num(sc.Range) });
        if (m.Tractor is { } tr) return new Family("tractor", new object[] { Num(tr.PullKn), Num(tr.Range) });
        if (m.Collector is { } co) return new Family("collector", new object[] { Num(co.UnitsPerHour) });
        if (m.PointDefence is { } pd) return new Family("pointdefence", new object[] { Num(pd.InterceptsPerSecond), Num(pd.Range) });
        if (m.Decoy is { } dc) return new Family("decoy", new object[] { Num(dc.IntervalTicks / Rate) });
        if (m.Emp is { } emp) return new Family("emp", new object[] { Num(emp.Strength), Num(emp.Range), Num(emp.RechargeTicks / Rate) });
        // The stored range is shown divided by 1000, as is IntrusionRange further down.
        if (m.Interdiction is { } jam) return new Family("interdiction", new object[] { Num(jam.Range / 1000.0) });
        if (m.Dampener is { } da) return new Family("dampener", new object[] { Num(da.Range), Pct(da.TopSpeed), Pct(da.Thrust) });
        if (m.Screen is { } scr) return new Family("screen", new object[] { Num(scr.Points), Num(scr.UpTicks / Rate), Num(scr.CooldownTicks / Rate) });
        if (m.RepairBeam is { } rb) return new Family("repairbeam", new object[] { Num(rb.PointsPerSecond), Num(rb.Range) });
        if (m.Bay is { } bay)
            return new Family("bay", new object[] { bay.CraftPoints });
        if (m.Light is { } torch)
            return new Family(torch.AllRound ? "light.round" : "light", new object[] { Num(torch.RangeM), Num(torch.ConeDeg) });
        if (m.Scanner is { } sense)
            return sense.Kind switch
            {
                ScannerKind.Cargo => new Family("scanner.cargo", new object[] { Num(sense.Range), Num(sense.Strength) }),
                ScannerKind.Outfit => new Family("scanner.outfit", new object[] { Num(sense.Range), Num(sense.Strength) }),
                _ => new Family("scanner.tactical", new object[] { Num(sense.Range) }),
            };

        // jump drives and boosts
        if (m.ChainJumps > 0) return new Family("drive.chain", new object[] { m.ChainJumps });
        if (m.LongJumpSkip > 0) return new Family("drive.longjump", new object[] { m.LongJumpSkip });
        // Families with no arguments need templates without placeholders, since string.Format
        // throws FormatException when a placeholder has no argument.
        if (m.Afterburner) return new Family("afterburner", Array.Empty<object>());
        if (m.Surge) return new Family("surge", Array.Empty<object>());

        // movement plates
        if (m.ThrustKn > 0) return new Family("engine", new object[] { Num(m.ThrustKn) }, f => f.ThrustKn);
        // Among the movement families only "engine" links a fit figure (ThrustKn). With LinkedArg
        // left at 0, its thrust argument is the one replaced in comparisons.
        if (m.TurnShare > 0) return new Family("vernier", new object[] { Pct(m.TurnShare) });
        if (m.ReverseShare > 0) return new Family("retro", new object[] { Pct(m.ReverseShare) });
        if (m.DockAssist) return new Family("dockassist", Array.Empty<object>());

        // holds
        if (m.HiddenTonnes > 0) return new Family("cargo.hidden", new object[] { Num(m.CargoTonnes), Num(m.HiddenTonnes) },
            f => f.Stats.CargoCapacity);
        // Each hold family links Stats.CargoCapacity at argument 0. In a comparison the hold's own
        // tonnes become the change in total capacity, while the hidden or cold tonnes stay the
        // module's own figure. A hold that is ore-only or ammo-only but has no cargo tonnes falls
        // through to the checks below.
        if (m.ColdTonnes > 0) return new Family("cargo.cold", new object[] { Num(m.CargoTonnes), Num(m.ColdTonnes) },
            f => f.Stats.CargoCapacity);
        if (m.OreOnly && m.CargoTonnes > 0) return new Family("cargo.ore", new object[] { Num(m.CargoTonnes) }, f => f.Stats.CargoCapacity);
        if (m.AmmoOnly && m.CargoTonnes > 0) return new Family("cargo.ammo", new object[] { Num(m.CargoTonnes) }, f => f.Stats.CargoCapacity);
        if (m.CargoTonnes > 0) return new Family("cargo", new object[] { Num(m.CargoTonnes) }, f => f.Stats.CargoCapacity);

        // the crew's kit
        if (m.RegrowOrgan) return new Family("regrow", Array.Empty<object>());
        // Crew counts go in raw, so a count of exactly 1 can select a ".one" template.
        if (m.Berths > 0) return new Family("berths", new object[] { m.Berths });
        if (m.ColonistPods > 0) return new Family("colonists", new object[] { m.ColonistPods });
        if (m.EscortUnits > 0) return new Family("escort", new object[] { m.EscortUnits });
        if (m.Prisoners > 0) return new Family("prisoners", new object[] { m.Prisoners });
        if (m.Beds > 0) return new Family("beds", new object[] { m.Beds });
        if (m.Specimens > 0) return new Family("specimens", new object[] { m.Specimens });
        // A LabSize of 1 gives "s", 2 gives "m" and any other positive size gives "l". These are
        // strings, so no ".one" template applies.
        if (m.LabSize > 0) return new Family("lab", new object[] { m.LabSize == 1 ? "s" : m.LabSize == 2 ? "m" : "l" });

        // tank, power, boost-on-demand
        if (m.FuelUnits > 0) return new Family("fuel", new object[] { Num(m.FuelUnits) }, f => f.FuelCapacity);
        if (m.GridPu > 0) return new Family("reactor", new object[] { Num(m.GridPu) }, f => f.GridPu);
        // Unlike fuel and reactor just above, the capacitor has no linked figure, so its numbers
        // stay the module's own in comparisons.
        if (m.CapacitorPuS > 0) return new Family("capacitor", new object[] { Num(m.CapacitorPuS), Num(m.CapacitorRatePu) });
        if (m.SunVanePu > 0) return new Family("sunvane", new object[] { Num(m.SunVanePu) });
        if (m.HoseRate > 0) return new Family("hose", new object[] { Num(m.HoseRate) });
        if (m.FuelScoop > 0) return new Family("fuelscoop", new object[] { Num(m.FuelScoop) });
        if (m.FieldRefineryTph > 0) return new Family("refinery", new object[] { Num(m.FieldRefineryTph) });

        // defences
        if (m.ShieldBoost > 0) return new Family(m.EmpRated ? "shield.emp" : "shield",
            new object[] { Num(m.ShieldBoost), Num(m.ShieldRegenBoost) }, f => f.Defenses.ShieldMax);
        // Armour shows the larger of its two regrowth shares. For example, 0.02 and 0.05 give "5".
        // Both armour families link ArmourMax.
        if (m.ArmourBoost > 0)
        {
            bool regrows = m.ArmourRegrowth > 0 || m.PoolRegrowth > 0;
            return new Family(regrows ? "armour.regrow" : "armour",
                regrows ? new object[] { Num(m.ArmourBoost), Pct(Math.Max(m.ArmourRegrowth, m.PoolRegrowth)) }
                    : new object[] { Num(m.ArmourBoost) }, f => f.Defenses.ArmourMax);
        }
        if (m.HullBoost > 0) return new Family("hull", new object[] { Num(m.HullBoost) }, f => f.Defenses.HullMax);
        if (m.EmpProtection > 0) return new Family("empshield", new object[] { Num(m.EmpProtection) });
        if (m.MenderRate > 0) return new Family("mender", new object[] { Pct(m.MenderRate) });
        if (m.DampenerResist > 0) return new Family("stabiliser", new object[] { Pct(m.DampenerResist) });
        if (m.Counter is { } ward) return new Family("counter", new object[] { FitStats.Counters(ward) });

        // tactics and office
        if (m.BoardingPoints > 0 || m.CapturePoints > 0) return new Family("boarding", new object[] { m.BoardingPoints, m.CapturePoints });
        if (m.HatchGuard > 0) return new Family("hatch", new object[] { m.HatchGuard });
        if (m.CloakStrength > 0) return new Family("cloak", new object[] { Num(m.CloakStrength) });
        // Scaled by 100 directly, which gives the same result as Pct.
        if (m.Concealment > 0) return new Family("baffle", new object[] { Num(m.Concealment * 100.0) });
        if (m.TrackerStrength > 0) return new Family("tracker", new object[] { Num(m.TrackerStrength) });
        if (m.JammerStrength > 0) return new Family("jammer", new object[] { Num(m.JammerStrength) });
        if (m.IntrusionRange > 0) return new Family("intrusion", new object[] { Num(m.IntrusionRange / 1000.0) });
        if (m.FirewallPoints > 0) return new Family("firewall", new object[] { Num(m.FirewallPoints) });
        if (m.TranslatorCap > 0) return new Family("translator", new object[] { Num(m.TranslatorCap) });
        // The last family that links a fit figure (DetectionKm).
        if (m.DetectionKm > 0) return new Family("detection", new object[] { Num(m.DetectionKm) }, f => f.DetectionKm);

        // the adapter: how many modules it takes and the largest size it accepts
        if (m.AdapterModules > 0) return new Family("adapter", new object[] { m.AdapterModules, m.AdapterMaxSize.ToString().ToLowerInvariant() });
        // the broker link has a fixed line without numbers
        if (m.RootId.Contains("broker_link", StringComparison.Ordinal)) return new Family("broker", Array.Empty<object>());

        // the unique slot: the line is its effect alone
        if (m.Unique is { Strength: { Length: > 0 } strength })
            return new Family("unique", new object[] { Loc.T(strength).TrimEnd('.', ' ') });
        // An empty key makes Line return null, so the module gets no text.
        return new Family("", Array.Empty<object>());
    }

    /// <summary>One module's one-liner given rendered numbers, and `now`/`after` when comparing two fits, which adds the change
    /// in the linked figure and in the ship's acceleration. Null when there is no line to say.</summary>
    internal static string? Line(ModuleDef m, Fit? now = null, Fit? after = null)
    {
        Family f = FamilyOf(m);
        // A family key absent from the table also yields null rather than an error.
        if (f.Key.Length == 0 || !Table.Value.Item1.TryGetValue(f.Key, out string? template)) return null;
        // For example, ChainJumps of 1 uses "drive.chain.one" when the table has it. Num-formatted
        // arguments are strings and never trigger this.
        if (f.Args is [ int n, .. ] && n == 1 && Table.Value.Item1.TryGetValue(f.Key + ".one", out string? one)) template = one;
        // Works on a copy, so the Family's own array keeps the module's figures.
        object[] args = f.Args.ToArray();
        // the figure the module feeds -- its change between the two fits, when comparing
        if (now is not null && after is not null && f.Linked is { } probe
            && Math.Abs(probe(after) - probe(now)) > 1e-9) args[f.LinkedArg] = Num(probe(after) - probe(now));
        // The template is translated before formatting, so the translated text must use no
        // placeholder index beyond the family's arguments.
        string text = string.Format(CultureInfo.CurrentCulture, Loc.T(template), args);
        if (now is not null && after is not null)
        {
            // the relative change in the whole ship's acceleration between the two fits
            double was = now.Stats.Acceleration(0), speed = was > 0 ? (after.Stats.Acceleration(0) - was) / was : 0;
            // Changes under 0.05% add no tail. The indexer throws if the chosen tail key is
            // missing from "tails".
            if (Math.Abs(speed) >= 0.0005)
                text += string.Format(CultureInfo.CurrentCulture, Loc.T(Table.Value.Item2[speed < 0 ? "accel.down" : "accel.up"]),
                    (Math.Abs(speed) * 100.0).ToString("0.#", CultureInfo.CurrentCulture));
        }
        // Every line ends with this full stop, even after a tail. That is why the unique slot's
        // translated strength has its trailing dots and spaces trimmed.
        return text + ".";
    }
}
