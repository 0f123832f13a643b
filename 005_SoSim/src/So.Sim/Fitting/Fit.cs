/*
 * Computes everything a ship's hull, fitted modules and pilot skills add up to, as one immutable
 * object that is built once and never edited. The private constructor runs a fixed pipeline over
 * the mounted modules: foreign-standard penalties, skill and living modifiers, uniqueness and
 * outfit-bay cuts. From the result it derives the per-role module lists, the grid and draw, power
 * sharing, defences and flight stats. Each variant builder (light, starving, bias, burning, field,
 * extra grid, skills) calls the constructor again with the untouched module list, so no modifier
 * is ever applied twice. The static TryCreate and Create methods resolve a saved layout into
 * sockets and bays, check room, standards and adapters, and hand back the catalog's starter object
 * when the layout matches it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using So.Catalog;
using So.Sim.Combat;
using So.Sim.Crafting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Science;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Fitting;

/// <summary>What a ship is made of. A fit is a <em>layout</em>: the hull's sockets and the modules fitted into them.
/// Unfitted, it is the bare hull; the stats, long-jump reach, hold, power and defences are computed from the hull, the
/// modules and the pilot's skills, so everything that flies or fires goes through it.</summary>
public sealed partial class Fit
{
    /// <summary>
    /// Draw charged for the hull's own light when the light is on and no light module is fitted.
    /// </summary>
    public const double BasicLightDrawPu = 0.25;
    private readonly SkillEffects _skills;
    /// <summary>
    /// Upper bound on the summed HatchGuard of all modules; a fourth module adding 3 to a running 7
    /// still leaves 8.
    /// </summary>
    public const int HatchGuardCap = 8;
    /// <summary>
    /// Mass factor for organic modules on an AI-standard hull; a 10 t organic module counts as 14
    /// t.
    /// </summary>
    public const double WetFitMass = 1.4;
    /// <summary>
    /// Each foreign Sol-standard module on an AI hull cuts detection range by 5%, and
    /// ProtocolNoiseMax caps the cut at 20%. Three such modules cut 15%, and five or more cut 20%.
    /// </summary>
    public const double ProtocolNoisePerModule = 0.05;
    public const double ProtocolNoiseMax = 0.2;
    /// <summary>
    /// Output factor for foreign organic modules while starving, used only when the skills give no
    /// positive StarvedOutput of their own.
    /// </summary>
    public const double StarvedOutput = 0.7;
    public const double HandshakeSeconds = 1.5;
    public const int HandshakeTicks = 45;
    public const int EmpRebootTicks = 90;
    /// <summary>
    /// The module list exactly as passed to the constructor, before any stage rewrote it. Every
    /// builder that makes a variant passes this list back, so the pipeline starts again from raw
    /// modules.
    /// </summary>
    private readonly IReadOnlyList<Mounted> _unskilled;
    /// <summary>
    /// When thrust or engine power departs from the factory baseline, the speed share is clamped to
    /// [EngineSpeedMin, EngineSpeedMax]. A share of 0.3 still gives half the hull's top speed, and
    /// 1.4 gives 1.15 times.
    /// </summary>
    public const double EngineSpeedMin = 0.5;
    public const double EngineSpeedMax = 1.15;
    /// <summary>
    /// Largest reverse share verniers can add, however many are fitted.
    /// </summary>
    public const double RetroCap = 0.5;
    /// <summary>
    /// Share of their hold-type capacities that modules keep when mounted in an outfit bay (see
    /// InOutfit).
    /// </summary>
    public const double OutfitYield = 0.75;
    /// <summary>
    /// Reactor modules add at most half the hull's own grid: a hull with 100 PU and 80 PU of
    /// reactors reaches 150, not 180.
    /// </summary>
    public const double ReactorCap = 0.5;
    /// <summary>
    /// Distance and relative-speed limits checked by InHoseReach.
    /// </summary>
    public const double HoseReach = 300d;
    public const double HoseSpeed = 20d;
    /// <summary>
    /// Minimum long-jump skip granted to hulls of the deep_explorer class whatever their modules.
    /// </summary>
    public const int NativeLongJumpSkip = 2;
    /// <summary>
    /// Output factor for modules the skills mark as drilled.
    /// </summary>
    public const double DrilledOutput = 0.25;
    /// <summary>
    /// Base draw of an afterburner while burning; the constructor replaces the module's draw with
    /// this times BurnControl.BurningDraw.
    /// </summary>
    public const double AfterburnerNormalDrawPu = 2d;
    /// <summary>
    /// The burning variant of this fit, created on the first WhileBurning call and reused after it.
    /// </summary>
    private Fit? _burningFit;
    /// <summary>
    /// Set only on a burning variant made by WhileBurning, pointing back at the fit it came from,
    /// so Rested returns that same object.
    /// </summary>
    private Fit? _restedFit;
    /// <summary>
    /// Highest bay number an outfit bay entry may carry, such as "name.36"; the bay's own name
    /// counts as bay 1.
    /// </summary>
    public const int MaxPerOutfitBay = 36;

    public HullDef Hull { get; }
    /// <summary>
    /// Fixed after the outfit-yield stage. It does not see the full-arc widening from
    /// FrameSpecial.NoBlindArc or the extra interdiction draw, which only the lists and totals
    /// derived later include.
    /// </summary>
    public IReadOnlyList<Mounted> Modules { get; }
    /// <summary>
    /// This list and the role lists below are filtered from the modules after the arc widening, so
    /// their beams may show a wider HalfArc than the same module in Modules.
    /// </summary>
    public IReadOnlyList<Mounted> Lasers { get; }
    public IReadOnlyList<Mounted> Drivers { get; }
    public IReadOnlyList<Mounted> MiningLasers { get; }
    public IReadOnlyList<Mounted> Scoops { get; }
    public IReadOnlyList<Mounted> Tractors { get; }
    public IReadOnlyList<Mounted> SalvageScoops { get; }
    public IReadOnlyList<Mounted> OreScoops { get; }
    public IReadOnlyList<Mounted> Collectors { get; }
    public HazardResist Hazard { get; }
    /// <summary>
    /// The first module in socket order that carries light stats.
    /// </summary>
    public ModuleDef? FittedLight { get; }
    public bool LightOn { get; }

    /// <summary>
    /// The stats of the fitted light, or BasicLight when none is fitted.
    /// </summary>
    public LightStats Beam => FittedLight?.Light ?? BasicLight;

    /// <summary>
    /// Returns this fit unchanged when the light is already in the requested state; otherwise it
    /// rebuilds with every other setting carried over.
    /// </summary>
    public Fit WithLight(bool on) =>
        on != LightOn ? new Fit(Hull, _unskilled, Skills, Catalogs, Starving, Bias, Burning, FieldOn, ExtraGridPu, on) : this;

    /// <summary>
    /// The largest skip any single module gives, not a sum; raised to NativeLongJumpSkip for
    /// deep_explorer hulls.
    /// </summary>
    public int LongJumpSkip { get; }
    public int ChainJumps { get; }
    public HullStats Stats { get; }
    /// <summary>
    /// Total draw of non-light modules, plus the light's draw while it is on.
    /// </summary>
    public double DrawPu { get; }
    public double GridPu { get; }
    public double FuelCapacity { get; }

    /// <summary>
    /// Fractional jump count: 30 fuel at 4 per jump gives 7.5. A hull with no fuel cost per jump
    /// reports 0 rather than dividing by zero.
    /// </summary>
    public double Jumps => Hull.FuelPerJump > 0 ? FuelCapacity / Hull.FuelPerJump : 0;

    /// <summary>
    /// Sum of the cargo tonnes of modules flagged as ore-only.
    /// </summary>
    public double OreOnlyTonnes { get; }
    public double AmmoOnlyTonnes { get; }
    public double SacSteps { get; }
    public int ColonistPods { get; }
    public int EscortUnits { get; }
    /// <summary>
    /// The best single module's hose rate; rates from several modules are not added.
    /// </summary>
    public double HoseRate { get; }

    /// <summary>The hold left for goods, with the ore-only room that ore does not fill held back from it.</summary>
    public double GoodsRoom(double cargoMass, double oreMass) =>
        OreOnlyTonnes <= 0
            ? Stats.CargoCapacity - cargoMass
            : Stats.CargoCapacity - cargoMass - Math.Max(0, OreOnlyTonnes - oreMass);

    /// <summary>As above, with the ammunition-only room that ammunition does not fill held back as well.</summary>
    public double GoodsRoom(double cargoMass, double oreMass, double ammoMass) =>
        AmmoOnlyTonnes <= 0
            ? GoodsRoom(cargoMass, oreMass)
            : GoodsRoom(cargoMass, oreMass) - Math.Max(0, AmmoOnlyTonnes - ammoMass);

    /// <summary>
    /// Has a private setter because Share may overwrite the value the constructor first sets.
    /// </summary>
    public double PowerFactor { get; private set; }
    public double DetectionKm { get; }
    public double ThrustKn { get; }
    /// <summary>
    /// Count of foreign organic modules on a hull that is not AI-standard; Starve only rebuilds
    /// when this is non-zero.
    /// </summary>
    public int FeedingModules { get; }
    /// <summary>
    /// Foreign AI-standard modules; HandshakeWeapons counts those among them that carry a beam or
    /// driver.
    /// </summary>
    public int HandshakeModules { get; }
    public int HandshakeWeapons { get; }
    public bool Starving { get; }
    public IReadOnlyList<Mounted> PointDefences { get; }
    public bool HasGuided { get; }
    public IReadOnlyList<Mounted> Decoys { get; }
    public IReadOnlyList<Mounted> EmpProjectors { get; }
    public IReadOnlyList<Mounted> Dampeners { get; }
    public IReadOnlyList<Mounted> ShardScreens { get; }
    public bool HasFormation { get; }
    public double DampenerResist { get; }
    public DefenseStats Defenses { get; }
    public double EmpProtection { get; }
    public bool EmpRated { get; }
    public int BoardingPoints { get; }
    public int CapturePoints { get; }
    /// <summary>
    /// Modules that carry a Unique entry. With two or more, UniqueRules.Penalty scales the draw and
    /// mass of each of them.
    /// </summary>
    public int UniqueCount { get; }
    public double CapacitorPuS { get; }
    public double CapacitorRatePu { get; }
    public double SunVanePu { get; }
    public double MenderRate { get; }
    public IReadOnlyList<Mounted> RepairBeams { get; }
    /// <summary>
    /// Summed guard from all modules, capped at HatchGuardCap.
    /// </summary>
    public int HatchGuard { get; }
    public int Prisoners { get; }
    public double HiddenTonnes { get; }
    public bool DockAssist { get; }
    public double ExtraGridPu { get; }

    /// <summary>
    /// True when the fit stores capacitor charge or gathers power from sun vanes.
    /// </summary>
    public bool HasLivePower => CapacitorPuS > 0 || SunVanePu > 0;

    /// <summary>The strongest fitted scanner of the kind (the longer range breaks a tie), or null.</summary>
    public ScannerStats? Scanner(ScannerKind kind)
    {
        // A plain scan over Modules: when strength and range both tie, the module earlier in
        // socket order wins.
        ScannerStats? best = null;
        foreach (var m in Modules)
        {
            var scanner = m.Module.Scanner;
            if (scanner is null || scanner.Kind != kind) continue;
            // && binds tighter than ||, so range only decides between scanners of equal strength.
            if (best is null || scanner.Strength > best.Strength
                || scanner.Strength == best.Strength && scanner.Range > best.Range)
                best = scanner;
        }
        return best;
    }

    /// <summary>
    /// Grows by 28% per tier: tier 0 gives 20, tier 2 gives 32.768, tier 3 about 41.9.
    /// </summary>
    public static double BaseEmpProtection(HullDef hull) => 20 * Math.Pow(1.28, hull.Tier);

    /// <summary>
    /// True for foreign AI-standard modules, the same set the constructor counts in
    /// HandshakeModules.
    /// </summary>
    public bool Handshakes(Mounted m) => m.Module.Standard == SocketStandard.Ai && IsForeign(Hull, m.Module);

    /// <summary>
    /// The order of the stages below matters, because each factor multiplies the result of the one
    /// before. For example, a foreign organic module that is also starved keeps 0.7 × 0.85 = 0.595
    /// of its output. Each stage builds new arrays of records with `with`, so the list received
    /// stays as it was in _unskilled.
    /// </summary>
    private Fit(HullDef hull, IReadOnlyList<Mounted> modules, SkillEffects skills, So.Catalog.CatalogSet catalogs,
        bool starving = false, PowerBias bias = PowerBias.Auto, bool burning = false, bool fieldOn = false,
        double extraGridPu = 0, bool lightOn = false)
    {
        ExtraGridPu = extraGridPu;
        Hull = hull;
        _skills = skills;
        Catalogs = catalogs;
        _unskilled = modules;
        Starving = starving;
        Bias = bias;
        Burning = burning;
        FieldOn = fieldOn;

        // Counts foreign Sol-standard modules on an AI hull; used later to cut DetectionKm.
        var protocolNoise = 0;
        foreach (var m in modules)
        {
            // Only modules that are foreign by IsForeign (other standard, no adapter of their own,
            // not a light) are counted here.
            if (!IsForeign(hull, m.Module)) continue;
            if (m.Module.Standard == SocketStandard.Organic && hull.Standard != SocketStandard.Ai) FeedingModules++;
            if (m.Module.Standard == SocketStandard.Ai)
            {
                HandshakeModules++;
                if (m.Module.Beam != null || m.Module.Driver != null) HandshakeWeapons++;
            }
            if (m.Module.Standard == SocketStandard.Sol && hull.Standard == SocketStandard.Ai) protocolNoise++;
        }

        // On an AI hull with at least one foreign organic module, every organic module is made
        // heavier by WetFitMass, and the Select does not check IsForeign again.
        if (hull.Standard == SocketStandard.Ai
            && modules.Any(m => m.Module.Standard == SocketStandard.Organic && IsForeign(hull, m.Module)))
            modules = modules.Select(m => m.Module.Standard != SocketStandard.Organic
                ? m
                : m with { Module = m.Module with { MassTonnes = m.Module.MassTonnes * WetFitMass } }).ToArray();

        // Starving cuts only foreign organic modules, and only when the flag is set and such
        // modules exist; the factor comes from the skills when they give a positive one.
        if (starving && FeedingModules > 0)
            modules = modules.Select(m => m.Module.Standard != SocketStandard.Organic || !IsForeign(hull, m.Module)
                ? m
                : m with
                {
                    Module = Output(m.Module, skills.Living.StarvedOutput > 0 ? skills.Living.StarvedOutput : StarvedOutput)
                }).ToArray();

        // Adaptation penalties come after the wet-fit and starving stages and stack on their
        // results.
        if (modules.Any(m => IsForeign(hull, m.Module)))
            modules = modules.Select(m => IsForeign(hull, m.Module) ? m with { Module = Adapted(m.Module, skills) } : m)
                .ToArray();

        // Scales only the draw of modules that carry adapter capacity themselves; 1 means no
        // change.
        if (skills.AdapterDraw != 1)
            modules = modules.Select(m => m.Module.AdapterModules <= 0
                ? m
                : m with { Module = m.Module with { DrawPu = m.Module.DrawPu * skills.AdapterDraw } }).ToArray();

        // Per-module skill effects; skipped when the skill set is empty.
        if (!skills.IsNone)
            modules = modules.Select(m => m with { Module = Skilled(m.Module, skills) }).ToArray();

        // int.MaxValue is treated as "no override"; any other value replaces the OreAccess of
        // every mining module.
        if (skills.OreAccess != int.MaxValue)
            modules = modules.Select(m => m.Module.Mining is { } mining
                ? m with { Module = m.Module with { Mining = mining with { OreAccess = skills.OreAccess } } }
                : m).ToArray();

        // Living modifiers apply only on organic hulls; any other hull uses LivingMods.None, whose
        // neutral values skip the stages below.
        var living = hull.Standard == SocketStandard.Organic ? skills.Living : LivingMods.None;
        // Scarred organic modules, picked by socket name, have their output scaled by ScarOutput.
        if (living.Scarred.Length > 0)
            modules = modules.Select(m => m.Module.Standard != SocketStandard.Organic || !living.IsScarred(m.Name)
                ? m
                : m with { Module = Output(m.Module, living.ScarOutput) }).ToArray();

        // The living draw factor multiplies the draw of every module, organic or not.
        if (living.Draw != 1)
            modules = modules.Select(m => m with { Module = m.Module with { DrawPu = m.Module.DrawPu * living.Draw } })
                .ToArray();

        // Modules whose socket name the skills list as drilled keep a quarter of their output.
        if (skills.Drilled.Length > 0)
            modules = modules.Select(m => skills.IsDrilled(m.Name) ? m with { Module = Output(m.Module, DrilledOutput) } : m)
                .ToArray();

        // Void-touched guns named by the skills get 10% more damage (see VoidGun).
        if (skills.Void.Guns.Length > 0)
            modules = modules.Select(m => skills.Void.IsGun(m.Name) && VoidTouched.IsGun(m.Module)
                ? m with { Module = VoidGun(m.Module) }
                : m).ToArray();

        // With weapon bias and PowerManagement of 3 or more, beams and energy drivers draw 5%
        // less.
        if (bias == PowerBias.Weapons && skills.Combat.PowerManagement >= 3)
            modules = modules.Select(m => m.Module.Beam != null || m.Module.Driver is { Energy: true }
                ? m with { Module = m.Module with { DrawPu = m.Module.DrawPu * 0.95 } }
                : m).ToArray();

        // While burning, an afterburner's draw is replaced rather than scaled: 2 PU times the
        // burn-control factor for the skill level.
        if (burning)
            modules = modules.Select(m => m.Module.Afterburner
                ? m with
                {
                    Module = m.Module with
                    {
                        DrawPu = AfterburnerNormalDrawPu * So.Sim.Flight.BurnControl.BurningDraw(skills.BurnControl)
                    }
                }
                : m).ToArray();

        // Counted before the penalty, and the penalty needs at least two unique modules.
        UniqueCount = modules.Count(m => m.Module.Unique != null);
        if (UniqueCount > 1)
        {
            var penalty = UniqueRules.Penalty(UniqueCount);
            modules = modules.Select(m => m.Module.Unique == null
                ? m
                : m with
                {
                    Module = m.Module with
                    {
                        DrawPu = m.Module.DrawPu * penalty, MassTonnes = m.Module.MassTonnes * penalty
                    }
                }).ToArray();
        }

        // Hold-type modules in outfit bays lose a quarter of their capacities; the same modules in
        // their own sockets keep them whole.
        if (modules.Any(m => m.Socket.IsOutfit && m.Module.HoldType))
            modules = modules.Select(m => m.Socket.IsOutfit && m.Module.HoldType ? m with { Module = InOutfit(m.Module) } : m)
                .ToArray();

        Modules = modules;

        // Hulls with NoBlindArc give every beam a 180° half-arc, which is the full circle.
        if ((hull.Special & FrameSpecial.NoBlindArc) != 0)
            modules = modules.Select(m => m.Module.Beam is { } beam
                ? m with { Module = m.Module with { Beam = beam with { HalfArc = FixedAngle.FromDegrees(180) } } }
                : m).ToArray();

        Lasers = modules.Where(m => m.Module.Beam != null).ToArray();
        Drivers = modules.Where(m => m.Module.Driver != null).ToArray();
        MiningLasers = modules.Where(m => m.Module.Mining != null).ToArray();
        Scoops = modules.Where(m => m.Module.Scoop != null).ToArray();
        Tractors = modules.Where(m => m.Module.Tractor != null).ToArray();
        // Splits scoops by their Ore flag; with no scoops both lists reuse the empty Scoops list.
        SalvageScoops = Scoops.Count != 0 ? Scoops.Where(m => !m.Module.Scoop!.Ore).ToArray() : Scoops;
        OreScoops = Scoops.Count != 0 ? Scoops.Where(m => m.Module.Scoop!.Ore).ToArray() : Scoops;
        Collectors = modules.Where(m => m.Module.Collector != null).ToArray();
        PointDefences = modules.Where(m => m.Module.PointDefence != null).ToArray();
        HasGuided = Drivers.Any(m => m.Module.Driver!.Guided);
        Decoys = modules.Where(m => m.Module.Decoy != null).ToArray();
        EmpProjectors = modules.Where(m => m.Module.Emp != null).ToArray();
        Dampeners = modules.Where(m => m.Module.Dampener != null).ToArray();
        ShardScreens = modules.Where(m => m.Module.Screen != null).ToArray();
        HasFormation = Drivers.Any(m => m.Module.Driver!.FormationStep > 0);

        // Skill resistance plus the best single module's resistance; modules do not add up.
        DampenerResist = skills.Combat.DampenerResist;
        if (modules.Any(m => m.Module.DampenerResist > 0))
            DampenerResist = skills.Combat.DampenerResist + modules.Max(m => m.Module.DampenerResist);

        Hazard = CounterModules.Combined(skills.Hazard, modules.Select(m => m.Module));
        var classHazard = skills.Classes.Hazard(hull);
        if (!classHazard.IsNone) Hazard = Hazard.Times(classHazard);
        // Living hazard scales the first and third constructor values and Dust, leaving the second
        // at 1.
        if (living.Hazard != 1)
            Hazard = Hazard.Times(new HazardResist(living.Hazard, 1, living.Hazard) { Dust = living.Hazard });

        // Largest value over the modules; 0 with no modules, since Max throws on an empty
        // sequence.
        LongJumpSkip = modules.Count == 0 ? 0 : modules.Max(m => m.Module.LongJumpSkip);
        ChainJumps = modules.Count == 0 ? 0 : modules.Max(m => m.Module.ChainJumps);
        if (hull.ClassName == "deep_explorer") LongJumpSkip = Math.Max(LongJumpSkip, NativeLongJumpSkip);

        // Reactor output and extra fuel are summed over modules; the reactor sum is then capped by
        // ReactorCap.
        double reactors = 0, fuel = 0;
        foreach (var m in modules)
        {
            reactors += m.Module.GridPu;
            fuel += m.Module.FuelUnits;
        }
        // Grid order is cap, then unique gain, then extra. Hull 100 with 80 PU of reactors gives
        // 150, a 10% unique gain makes 165, and 5 extra PU makes 170.
        GridPu = reactors > 0 ? hull.GridPu + Math.Min(reactors, hull.GridPu * ReactorCap) : hull.GridPu;
        var gridGain = modules.Sum(m => m.Module.Unique?.GridGain ?? 0);
        if (gridGain > 0) GridPu *= 1 + gridGain;
        if (extraGridPu > 0) GridPu += extraGridPu;

        // The interdiction field draws a share of the full grid, extras included, which is why
        // this stage comes after GridPu is final.
        if (fieldOn)
        {
            // Only the first interdiction module draws its share of the grid.
            var grid = GridPu;
            var lit = false;
            // ToArray runs the Select once, in socket order, so the lit flag captured by the
            // lambda leaves later interdiction modules at their base draw.
            modules = modules.Select(m =>
            {
                if (m.Module.Interdiction is not { } field || lit) return m;
                lit = true;
                return m with { Module = m.Module with { DrawPu = m.Module.DrawPu + grid * field.GridShare } };
            }).ToArray();
        }

        // The hull's factory modules give the baseline against which thrust and mass changes are
        // measured.
        var fitted = Totals(modules.Select(m => m.Module));
        var factory = Totals(FactoryModules(hull, catalogs));
        FuelCapacity = fuel > 0 ? hull.FuelCapacity + fuel : hull.FuelCapacity;

        // Per-module sums, except for three bounded values: HoseRate keeps the maximum, SacSteps
        // stops at 2 and HatchGuard stops at HatchGuardCap.
        foreach (var m in modules)
        {
            var module = m.Module;
            if (module.OreOnly) OreOnlyTonnes += module.CargoTonnes;
            if (module.AmmoOnly) AmmoOnlyTonnes += module.CargoTonnes;
            // Each regrowing organ adds its outfit size, and the total stops at 2.
            if (module.RegrowOrgan) SacSteps = Math.Min(2.0, SacSteps + OutfitSeu.Of(module.Type.Size));
            ColonistPods += module.ColonistPods;
            EscortUnits += module.EscortUnits;
            HoseRate = Math.Max(HoseRate, module.HoseRate);
            CapacitorPuS += module.CapacitorPuS;
            CapacitorRatePu += module.CapacitorRatePu;
            SunVanePu += module.SunVanePu;
            HatchGuard = Math.Min(HatchGuardCap, HatchGuard + module.HatchGuard);
            Prisoners += module.Prisoners;
            HiddenTonnes += module.HiddenTonnes;
            DockAssist |= module.DockAssist;
        }

        RepairBeams = modules.Where(m => m.Module.RepairBeam != null).ToArray();

        // The best mender counts whole, the second best half, the rest not at all.
        double bestMender = 0, secondMender = 0;
        // Keeps the two highest rates seen. A rate equal to the best falls through to the second
        // slot, so two menders at 4 give 4 + 2 = 6, and rates 4, 3, 2 give 5.5.
        foreach (var m in modules)
        {
            var rate = m.Module.MenderRate;
            if (rate > bestMender)
            {
                secondMender = bestMender;
                bestMender = rate;
            }
            else if (rate > secondMender) secondMender = rate;
        }
        MenderRate = bestMender + secondMender * 0.5;

        LightOn = lightOn;
        FittedLight = modules.FirstOrDefault(m => m.Module.Light != null).Module;
        // Light off means no draw; light on draws the fitted light's DrawPu, or BasicLightDrawPu
        // without one. Totals leaves ModuleKind.Light modules out of the draw sum.
        var lightDraw = !lightOn ? 0 : FittedLight?.DrawPu ?? BasicLightDrawPu;
        DrawPu = fitted.Draw + lightDraw;
        // Uniform brown-out factor: draw 120 on a 90 PU grid gives 0.75. A grid that covers the
        // draw gives 1.
        PowerFactor = DrawPu > GridPu ? GridPu / DrawPu : 1;
        // All three groups start at the uniform factor; Share may then split them.
        WeaponPower = PowerFactor;
        ShieldPower = PowerFactor;
        EnginePower = PowerFactor;
        // Auto bias becomes weapon bias once PowerManagement reaches 2. Otherwise Auto makes Share
        // return at once and the uniform factor stays.
        if (PowerFactor < 1)
            Share(modules, GridPu,
                bias == PowerBias.Auto && skills.Combat.PowerManagement >= 2 ? PowerBias.Weapons : bias);

        // Raw module thrust, not scaled by power.
        ThrustKn = fitted.Thrust;
        // The hull's fitted thrust is scaled by fitted over factory module thrust; it is 0 when
        // the factory modules have no thrust.
        var thrust = factory.Thrust > 0 ? hull.FittedThrust * (fitted.Thrust / factory.Thrust) : 0;
        // Module detection is cut by PowerFactor first, then the protocol noise and skill factors
        // multiply the whole. Hull 50 plus modules 20 at power 0.75 gives 65, and two Sol modules
        // on an AI hull make that 58.5.
        DetectionKm = hull.DetectionKm + Scaled(fitted.Detection);
        if (protocolNoise > 0)
            DetectionKm *= 1 - Math.Min(ProtocolNoiseMax, ProtocolNoisePerModule * protocolNoise);
        if (skills.Detection != 1) DetectionKm *= skills.Detection;

        double shield = 0, shieldRegen = 0, armour = 0, hullBoost = 0, armourRegrowth = 0, poolRegrowth = 0, emp = 0;
        var boosted = false;
        foreach (var m in modules)
        {
            var module = m.Module;
            // Modules that add no shield, armour, hull, EMP or boarding value are skipped. If none
            // is left, boosted stays false and the hull's defences stay as they are.
            if (module.ShieldBoost == 0 && module.ShieldRegenBoost == 0 && module.ArmourBoost == 0 && module.HullBoost == 0
                && module.EmpProtection == 0 && !module.EmpRated && module.BoardingPoints == 0) continue;
            boosted = true;
            shield += module.ShieldBoost;
            shieldRegen += module.ShieldRegenBoost;
            armour += module.ArmourBoost;
            hullBoost += module.HullBoost;
            // Each module's armour regrowth is proportional to its own armour boost and scaled by
            // the regrowth skill.
            armourRegrowth += module.ArmourBoost * module.ArmourRegrowth * skills.Combat.RegrowthRate;
            // The pool fraction is the best single module's, later multiplied by the final
            // ArmourMax.
            poolRegrowth = Math.Max(poolRegrowth, module.PoolRegrowth * skills.Combat.RegrowthRate);
            emp += module.EmpProtection;
            EmpRated |= module.EmpRated;
            // The clamp skill adds only to modules that already have boarding points, and the best
            // module's total is kept.
            BoardingPoints = Math.Max(BoardingPoints,
                module.BoardingPoints == 0 ? 0 : module.BoardingPoints + skills.Combat.ClampPoints);
            CapturePoints = Math.Max(CapturePoints,
                module.CapturePoints == 0 ? 0 : module.CapturePoints + skills.Combat.ClampCapturePoints);
        }

        var defenses = hull.Defenses;
        if (boosted)
        {
            defenses.ShieldMax += shield;
            // Extra shield regeneration is cut by ShieldPower on a short grid; base hull
            // regeneration is not.
            defenses.ShieldRegenPerSecond += ShieldPower < 1 ? shieldRegen * ShieldPower : shieldRegen;
            defenses.ArmourMax += armour;
            defenses.HullMax += hullBoost;
            // Assigned rather than added: when modules boost defences, this replaces the hull's
            // armour regrowth rate.
            defenses.ArmourRegrowPerSecond = armourRegrowth + poolRegrowth * defenses.ArmourMax;
        }
        // Armour loss from unique modules is summed and capped at half.
        var armourLoss = modules.Sum(m => m.Module.Unique?.ArmourLoss ?? 0);
        if (armourLoss > 0) defenses.ArmourMax *= 1 - Math.Min(armourLoss, 0.5);
        // Lattice repair adds a fraction of ArmourMax per second, on AI hulls only.
        if (skills.Combat.LatticeRepair > 0 && hull.Standard == SocketStandard.Ai)
            defenses.ArmourRegrowPerSecond += defenses.ArmourMax * skills.Combat.LatticeRepair;
        // The delay cut is set only when the fit regrows armour at all.
        if (skills.Combat.RegrowthDelayCut != 0 && defenses.ArmourRegrowPerSecond > 0)
            defenses.RegrowthDelayCut = skills.Combat.RegrowthDelayCut;
        // Living factors stack on top of everything above; the regrowth delay keeps the larger of
        // the two cuts.
        if (living.Armour != 1 || living.Regrowth != 1 || living.RegrowthDelayTicks != 0)
        {
            defenses.ArmourMax *= living.Armour;
            defenses.RegrowthPerSecond *= living.Regrowth;
            defenses.ArmourRegrowPerSecond *= living.Regrowth;
            defenses.RegrowthDelayCut = Math.Max(defenses.RegrowthDelayCut, living.RegrowthDelayTicks);
        }
        if (skills.Void.Shield != 1 || skills.Void.Armour != 1)
        {
            defenses.ShieldMax *= skills.Void.Shield;
            defenses.ArmourMax *= skills.Void.Armour;
        }
        Defenses = defenses;

        // A tier 2 hull with 10 from modules gives 32.768 + 10 = 42.768; an organic hull makes
        // that 64.152, before the flat skill bonus.
        EmpProtection = (BaseEmpProtection(hull) + emp) * (hull.Standard == SocketStandard.Organic ? 1.5 : 1)
                        + skills.Combat.EmpProtectionBonus;

        var spool = SpoolOf(modules.Select(m => m.Module));
        // Thrust ratio times engine power. It is 1 when the factory modules have no thrust, which
        // leaves top speed at the hull's value.
        var engineShare = factory.Thrust > 0 ? fitted.Thrust / factory.Thrust * (EnginePower < 1 ? EnginePower : 1) : 1;
        // Only an exact share of 1 skips the clamp. Factory 100 kN, fitted 60 kN and engine power
        // 0.5 give 0.3, clamped to 0.5 of top speed.
        var maxSpeed = engineShare == 1
            ? hull.MaxSpeed
            : hull.MaxSpeed * Math.Clamp(engineShare, EngineSpeedMin, EngineSpeedMax);
        var holdLoss = modules.Sum(m => m.Module.Unique?.HoldLoss ?? 0);
        var hold = hull.HoldTonnes + fitted.Cargo;
        if (holdLoss > 0) hold *= 1 - Math.Min(holdLoss, 0.5);

        // Mass is the hull's fitted mass plus how far the module mass departs from the factory
        // modules. Drag comes from the hull's own figures, so refitting does not change it.
        Stats = new HullStats(hull.Id, hull.FittedMass + (fitted.Mass - factory.Mass),
            EnginePower < 1 ? thrust * EnginePower : thrust, hull.TurnTorque, maxSpeed, hold)
        {
            MaxTurnDegrees = hull.MaxTurnDegrees,
            TurnStopFactor = hull.TurnStopFactor,
            BrakeThrust = hull.BrakeThrust,
            Drag = hull.MaxSpeed > 0 ? hull.FittedThrust / hull.MaxSpeed : 0,
            SpoolUpSeconds = spool.Up,
            SpoolDownSeconds = spool.Down,
        };
        // Any afterburner grants 150 burn ticks plus the skill, and a 450-tick cooldown minus the
        // skill cuts; fighter hulls get a further cut.
        if (modules.Any(m => m.Module.Afterburner))
            Stats = Stats with
            {
                AfterburnerTicks = 150 + skills.AfterburnerExtraBurn,
                AfterburnerCooldownTicks = 450 - skills.AfterburnerCooldownCut
                                           - (hull.Has("fighter") ? skills.FighterAfterburnerCut : 0),
                BurnControl = skills.BurnControl,
            };

        double turnShare = 0, reverseShare = 0;
        var surge = false;
        foreach (var m in modules)
        {
            // A vernier's share is weighted by its size against the hull's largest engine socket,
            // so a module with half that socket's size counts half its share.
            if (m.Module.TurnShare > 0)
                turnShare += m.Module.TurnShare * HullCatalog.Seu(m.Module.Type.Size) / EngineSocketSeu(hull, m.Module);
            if (m.Module.ReverseShare > 0)
                reverseShare += m.Module.ReverseShare * HullCatalog.Seu(m.Module.Type.Size) / EngineSocketSeu(hull, m.Module);
            surge |= m.Module.Surge;
        }
        if (turnShare > 0)
        {
            // The combined turn share is capped by hull tier and multiplies both the turn rate and
            // the torque.
            VernierTurn = Math.Min(turnShare, VernierCap(hull.Tier));
            Stats = Stats with
            {
                MaxTurnDegrees = Stats.MaxTurnDegrees * (1 + VernierTurn), TurnTorque = Stats.TurnTorque * (1 + VernierTurn)
            };
        }
        if (reverseShare > 0) Stats = Stats with { ReverseShare = Math.Min(reverseShare, RetroCap) };
        if (surge) Stats = Stats with { SurgeTicks = 300 };
        if (DockAssist) Stats = Stats with { DockSpeed = 45 };
        if (skills.Classes.UndockPushFactor != 1 || skills.Classes.ClampFactor != 1 || skills.Classes.LaunchHeadingShare != 0)
            Stats = Stats with
            {
                UndockPushFactor = skills.Classes.UndockPushFactor,
                ClampFactor = skills.Classes.ClampFactor,
                LaunchHeadingShare = skills.Classes.LaunchHeadingShare,
            };
        if (skills.SlingshotGain != 1 || skills.SlingshotEase != 1)
            Stats = Stats with { SlingshotGain = skills.SlingshotGain, OverCapEase = skills.SlingshotEase };
        // Skill turn factors multiply after the verniers, so they scale the vernier gain as well.
        var turn = skills.TurnRateFor(hull) * skills.Classes.TurnFactor(hull);
        if (turn != 1)
            Stats = Stats with { MaxTurnDegrees = Stats.MaxTurnDegrees * turn, TurnTorque = Stats.TurnTorque * turn };
        var cargoShare = skills.Classes.CargoShare(hull);
        if (cargoShare != 1) Stats = Stats with { CargoShare = cargoShare };
        var loadedTurn = skills.Classes.LoadedTurn(hull);
        if (loadedTurn != 1) Stats = Stats with { LoadedTurn = loadedTurn };
        if (living.Turn != 1)
            Stats = Stats with
            {
                MaxTurnDegrees = Stats.MaxTurnDegrees * living.Turn, TurnTorque = Stats.TurnTorque * living.Turn
            };
        if (living.TopSpeed != 1) Stats = Stats with { MaxSpeed = Stats.MaxSpeed * living.TopSpeed };

        // Turn loss from unique modules is summed, capped at half and applied last, after every
        // turn multiplier.
        var turnLoss = modules.Sum(m => m.Module.Unique?.TurnLoss ?? 0);
        if (turnLoss > 0)
        {
            var keep = 1 - Math.Min(turnLoss, 0.5);
            Stats = Stats with { MaxTurnDegrees = Stats.MaxTurnDegrees * keep, TurnTorque = Stats.TurnTorque * keep };
        }
    }

    /// <summary>How far verniers may raise the turn rate, by hull tier.</summary>
    public static double VernierCap(int tier) => tier switch
    {
        <= 3 => 0.5,
        4 => 0.65,
        5 => 0.8,
        _ => 1,
    };

    /// <summary>The size of the hull's largest engine socket, or the module's own size when the hull has none.</summary>
    public static double EngineSocketSeu(HullDef hull, ModuleDef module)
    {
        var largest = 0.0;
        // Only the first accepted module type of each non-outfit socket decides whether it counts
        // as an engine socket.
        foreach (var socket in hull.Sockets)
            if (!socket.IsOutfit && socket.Accepts.Count > 0 && socket.Accepts[0].Kind == ModuleKind.Engine)
                largest = Math.Max(largest, HullCatalog.Seu(socket.Accepts[0].Size));
        return largest > 0 ? largest : HullCatalog.Seu(module.Type.Size);
    }

    public double VernierTurn { get; }

    /// <summary>A hold-type module in an outfit bay yields only part of what it holds in its own socket.</summary>
    public static ModuleDef InOutfit(ModuleDef m) => m with
    {
        CargoTonnes = m.CargoTonnes * OutfitYield,
        ColdTonnes = m.ColdTonnes * OutfitYield,
        FuelUnits = m.FuelUnits * OutfitYield,
        Berths = m.Berths > 0 ? Math.Max(1, (int)Math.Floor(m.Berths * OutfitYield)) : 0,
        ColonistPods = m.ColonistPods > 0 ? Math.Max(1, (int)Math.Floor(m.ColonistPods * OutfitYield)) : 0,
        Prisoners = m.Prisoners > 0 ? Math.Max(1, (int)Math.Floor(m.Prisoners * OutfitYield)) : 0,
    };

    /// <summary>
    /// `edge` is taken off the distance before the 300 m check; the relative speed must also be 20
    /// or less.
    /// </summary>
    public static bool InHoseReach(Vec2 offset, Vec2 relativeVelocity, double edge = 0) =>
        offset.Length - edge <= HoseReach && relativeVelocity.Length <= HoseSpeed;

    /// <summary>An organic hull takes only organic modules (lights excepted), and a regrowing organ goes only into an
    /// organic hull.</summary>
    public static bool NativeOnlyAllows(HullDef hull, ModuleDef module)
    {
        // Lights are the only non-organic modules an organic hull accepts.
        if (hull.Standard == SocketStandard.Organic && module.Standard != SocketStandard.Organic
            && module.Type.Kind != ModuleKind.Light) return false;
        return !module.RegrowOrgan || hull.Standard == SocketStandard.Organic;
    }

    /// <summary>
    /// Only damage changes: beam DPS and driver damage, 10% each.
    /// </summary>
    private static ModuleDef VoidGun(ModuleDef m)
    {
        if (m.Beam is { } beam) m = m with { Beam = beam with { Dps = beam.Dps * 1.1 } };
        if (m.Driver is { } driver) m = m with { Driver = driver with { Damage = driver.Damage * 1.1 } };
        return m;
    }

    /// <summary>
    /// Scales everything the module produces but not its draw or mass, so a weakened module costs
    /// as much power as before.
    /// </summary>
    private static ModuleDef Output(ModuleDef m, double factor)
    {
        m = m with { ThrustKn = m.ThrustKn * factor, DetectionKm = m.DetectionKm * factor, GridPu = m.GridPu * factor };
        if (m.Beam is { } beam) m = m with { Beam = beam with { Dps = beam.Dps * factor } };
        if (m.Driver is { } driver) m = m with { Driver = driver with { Damage = driver.Damage * factor } };
        if (m.Mining is { } mining) m = m with { Mining = mining with { TonnesPerMinute = mining.TonnesPerMinute * factor } };
        return Defensive(m, factor);
    }

    /// <summary>
    /// Shared by Output and Adapted to scale defensive and utility values. Dampener and tether
    /// values hold the fraction left after the effect, so the factor scales the reduction: TopSpeed
    /// 0.6 at factor 0.5 becomes 0.8.
    /// </summary>
    private static ModuleDef Defensive(ModuleDef m, double factor)
    {
        if (m.ShieldBoost != 0 || m.ShieldRegenBoost != 0 || m.ArmourBoost != 0 || m.HullBoost != 0 || m.EmpProtection != 0)
            m = m with
            {
                ShieldBoost = m.ShieldBoost * factor,
                ShieldRegenBoost = m.ShieldRegenBoost * factor,
                ArmourBoost = m.ArmourBoost * factor,
                HullBoost = m.HullBoost * factor,
                EmpProtection = m.EmpProtection * factor,
            };
        if (m.Emp is { } emp) m = m with { Emp = emp with { Strength = emp.Strength * factor } };
        if (m.Dampener is { } dampener)
            m = m with
            {
                Dampener = dampener with
                {
                    TopSpeed = 1 - (1 - dampener.TopSpeed) * factor, Thrust = 1 - (1 - dampener.Thrust) * factor
                }
            };
        if (m.DampenerResist != 0) m = m with { DampenerResist = m.DampenerResist * factor };
        if (m.Screen is { } screen) m = m with { Screen = screen with { Points = screen.Points * factor } };
        if (m.Driver is { TetherTicks: > 0 } tether)
            m = m with { Driver = tether with { TetherTop = 1 - (1 - tether.TetherTop) * factor } };
        if (m.PointDefence is { } pointDefence)
            m = m with
            {
                PointDefence = pointDefence with
                {
                    InterceptsPerSecond = pointDefence.InterceptsPerSecond * factor,
                    DroneDps = pointDefence.DroneDps * factor,
                }
            };
        if (m.RepairBeam is { } repairBeam)
            m = m with { RepairBeam = repairBeam with { PointsPerSecond = repairBeam.PointsPerSecond * factor } };
        // The capacitor charge rate is scaled only inside this block, that is, when the module has
        // a mender rate, sun vane or stored charge.
        if (m.MenderRate != 0 || m.SunVanePu != 0 || m.CapacitorPuS != 0)
            m = m with
            {
                MenderRate = m.MenderRate * factor,
                SunVanePu = m.SunVanePu * factor,
                CapacitorPuS = m.CapacitorPuS * factor,
                CapacitorRatePu = m.CapacitorRatePu * factor,
            };
        if (m.Beam is { BurnDps: > 0 } burner) m = m with { Beam = burner with { BurnDps = burner.BurnDps * factor } };
        if (m.TurnShare != 0 || m.ReverseShare != 0)
            m = m with { TurnShare = m.TurnShare * factor, ReverseShare = m.ReverseShare * factor };
        return m;
    }

    /// <summary>
    /// Rebuilds only when the state changes and there are foreign organic modules that starving
    /// would affect.
    /// </summary>
    public Fit Starve(bool starving) =>
        starving != Starving && FeedingModules != 0
            ? new Fit(Hull, _unskilled, Skills, Catalogs, starving, Bias, Burning, FieldOn, ExtraGridPu, LightOn)
            : this;

    /// <summary>True when the module is built to another standard than the hull and carries no adapter of its own.
    /// Lights fit anywhere.</summary>
    public static bool IsForeign(HullDef hull, ModuleDef module) =>
        module.Standard != hull.Standard && module.AdapterModules == 0 && module.Type.Kind != ModuleKind.Light;

    /// <summary>
    /// Without comprehension, output drops to 85% and draw rises to 125%; the cut shrinks both
    /// gaps. A cut of 0.6 gives output 1 - 0.15 × 0.4 = 0.94 and draw 1.1.
    /// </summary>
    private static ModuleDef Adapted(ModuleDef m, SkillEffects s)
    {
        var comprehension = s.ComprehensionCut(m.Standard);
        var output = comprehension == 0 ? 0.85 : 1 - 0.15 * (1 - comprehension);
        var draw = comprehension == 0 ? 1.25 : 1 + 0.25 * (1 - comprehension);
        var weapon = m.Beam != null || m.Driver != null;
        m = m with
        {
            DrawPu = m.DrawPu * draw * (weapon ? s.ForeignWeaponDraw : 1),
            ThrustKn = m.ThrustKn * output,
            DetectionKm = m.DetectionKm * output,
            GridPu = m.GridPu * output,
        };
        if (m.Beam is { } beam)
            m = m with
            {
                Beam = beam with
                {
                    Dps = beam.Dps * output,
                    TrackPerTick = s.ForeignTracking
                        ? beam.TrackPerTick
                        : Math.Max(1, (int)Math.Round(beam.TrackPerTick * output, MidpointRounding.AwayFromZero)),
                }
            };
        if (m.Driver is { } driver) m = m with { Driver = driver with { Damage = driver.Damage * output } };
        if (m.Mining is { } mining) m = m with { Mining = mining with { TonnesPerMinute = mining.TonnesPerMinute * output } };
        return Defensive(m, output);
    }

    /// <summary>The id of the first foreign module (largest first) that no fitted adapter has room for, or null when
    /// every foreign module is covered. Nothing adapts an XXL module.</summary>
    public static string? AdapterShortfall(HullDef hull, IReadOnlyList<Mounted> mounted)
    {
        // Checks greedily, largest foreign module first, each taking one place in the smallest
        // adapter that accepts its size.
        var foreign = mounted.Where(m => IsForeign(hull, m.Module)).ToArray();
        if (foreign.Length == 0) return null;
        // Sorted by ascending max size so FindIndex finds the smallest adapter that fits and keeps
        // larger adapters free for larger modules.
        var adapters = mounted.Where(m => m.Module.AdapterModules > 0)
            .Select(m => (MaxSize: m.Module.AdapterMaxSize, Room: m.Module.AdapterModules))
            .OrderBy(a => a.MaxSize)
            .ToArray();
        foreach (var m in foreign.OrderByDescending(m => m.Module.Type.Size))
        {
            var size = m.Module.Type.Size;
            var index = size == ModuleSize.XXL ? -1 : Array.FindIndex(adapters, a => a.MaxSize >= size && a.Room > 0);
            if (index < 0) return m.Module.Id;
            // The array holds value tuples, so this decrements the room in the array element
            // itself.
            adapters[index].Room--;
        }
        return null;
    }

    private static ModuleDef Skilled(ModuleDef m, SkillEffects s)
    {
        // Drivers that need two or more intercepts to stop get their lock time scaled.
        if (m.Driver is { InterceptsNeeded: >= 2 } torpedo && s.Combat.TorpedoLock != 1)
            m = m with { Driver = torpedo with { LockTicks = (int)Math.Round(torpedo.LockTicks * s.Combat.TorpedoLock) } };

        if (m.Mining is { } mining)
        {
            var size = m.Type.Size;
            // For rigged modules the mining rate is capped at (1 + MiningCap) / rig, with 0.25
            // when the skills give no finite cap. A rig of 1.25 then allows a rate of 1.0;
            // unrigged modules have no cap.
            var rig = RigsDef.IsRigged(m.Id) ? CraftingCatalog.Default.Rigs.CutFactor(m.Id) : 1;
            var cap = rig > 1 ? (1 + (double.IsFinite(s.MiningCap) ? s.MiningCap : 0.25)) / rig : double.PositiveInfinity;
            var rate = Math.Min(s.MiningRateFor(size), cap);
            if (rate != 1) mining = mining with { TonnesPerMinute = mining.TonnesPerMinute * rate };
            double[]? oreFactors = null;
            // All 22 ore types are checked. The per-ore factors are stored relative to the general
            // rate and allocated only if some ore differs: base 1.2 and ore 1.5 give a factor of
            // 1.25.
            for (var ore = 0; ore < 22; ore++)
            {
                var oreRate = Math.Min(s.MiningRateFor(size, (OreType)ore), cap);
                if (oreRate == rate) continue;
                oreFactors ??= Enumerable.Repeat(1.0, 22).ToArray();
                oreFactors[ore] = oreRate / rate;
            }
            if (oreFactors != null) mining = mining with { OreFactors = oreFactors };
            if (s.UnderGrade != 0 || s.HardMetalUnderGradeBonus != 0)
            {
                // A skill under-grade replaces the module's own. The hard-metal value adds the
                // bonus on top, capped at 0.75.
                var underGrade = s.UnderGrade != 0 ? s.UnderGrade : mining.UnderGrade;
                mining = mining with
                {
                    UnderGrade = underGrade, HardMetalUnderGrade = Math.Min(0.75, underGrade + s.HardMetalUnderGradeBonus)
                };
            }
            if (s.HeatKeep != 0) mining = mining with { HeatKeep = s.HeatKeep };
            if (s.SulphurCool) mining = mining with { SulphurCool = true };
            if (s.RareEarthFracture != 0) mining = mining with { RareEarthFracture = s.RareEarthFracture };
            if (s.QuartzFracture != 0) mining = mining with { QuartzFracture = s.QuartzFracture };
            if (mining.Drill && s.DrillOperation)
                mining = mining with { SoftRock = 1.5, SaltIsSoft = s.SaltIsSoft, Range = s.DrillReach ? 300 : mining.Range };
            // Only medium and large mining lasers receive the size-specific draw and reach skills.
            var (laserDraw, laserReach) = size switch
            {
                ModuleSize.M => (s.MediumLaserDraw, s.MediumLaserReach),
                ModuleSize.L => (s.LargeLaserDraw, s.LargeLaserReach),
                _ => (0.0, 0.0),
            };
            if (laserReach != 0) mining = mining with { Range = mining.Range * (1 + laserReach) };
            if (laserDraw != 0) m = m with { DrawPu = m.DrawPu * (1 + laserDraw) };
            // `with` always makes a new record, so a reference change shows some step above
            // altered the mining stats.
            if (!ReferenceEquals(mining, m.Mining)) m = m with { Mining = mining };
        }

        if (m.Beam is { } beam)
        {
            if (s.BeamDraw != 1) m = m with { DrawPu = m.DrawPu * s.BeamDraw };
            var small = m.Type.Size == ModuleSize.S;
            // The tracking bonuses add before the turret-turn multiplier. Turret tracking 1.1, a
            // size bonus of 0.05 and turn 1 give 1.15, so 10 ticks become 11.5, rounded to 12.
            var sizeTracking = small ? s.EnergyTrackingS - 1 : s.Combat.EnergyTracking(m.Type.Size) - 1;
            var tracking = (s.TurretTracking + sizeTracking) * s.Combat.TurretTurn;
            if (tracking != 1)
                beam = beam with
                {
                    TrackPerTick = (int)Math.Round(beam.TrackPerTick * tracking, MidpointRounding.AwayFromZero)
                };
            if (small && s.EnergyRangeS != 1) beam = beam with { Range = beam.Range * s.EnergyRangeS };
            if (!small)
            {
                var range = s.Combat.EnergyRange(m.Type.Size);
                if (range != 1) beam = beam with { Range = beam.Range * range };
            }
            // The arc bonus is added in degrees and capped at the full 180° half-arc.
            if (s.Combat.TurretArcDegrees != 0)
                beam = beam with
                {
                    HalfArc = Math.Min(FixedAngle.FromDegrees(180),
                        beam.HalfArc + FixedAngle.FromDegrees(s.Combat.TurretArcDegrees))
                };
            if (s.BeamVsShield != 0) beam = beam with { VsShield = beam.VsShield + s.BeamVsShield };
            // The armour bonus also raises damage against hull.
            if (s.BeamVsArmour != 0)
                beam = beam with { VsArmour = beam.VsArmour + s.BeamVsArmour, VsHull = beam.VsHull + s.BeamVsArmour };
            if (!ReferenceEquals(beam, m.Beam)) m = m with { Beam = beam };
        }

        // Ore scoops return here, so the combat and thrust skills below never touch them.
        if (m.Scoop is { Ore: true } oreScoop)
            return s.OreScoopRate != 1
                ? m with { Scoop = oreScoop with { TonnesPerMinute = oreScoop.TonnesPerMinute * s.OreScoopRate } }
                : m;

        if (m.Scoop is { } smallScoop && m.Type.Size == ModuleSize.S)
        {
            if (s.ScoopRateS != 1) smallScoop = smallScoop with { TonnesPerMinute = smallScoop.TonnesPerMinute * s.ScoopRateS };
            if (s.ScoopReachS != 1) smallScoop = smallScoop with { Range = smallScoop.Range * s.ScoopReachS };
            if (!ReferenceEquals(smallScoop, m.Scoop)) m = m with { Scoop = smallScoop };
            if (s.ScoopDrawS != 1) m = m with { DrawPu = m.DrawPu * s.ScoopDrawS };
        }

        // Medium and large scoops need their skill: at level 0 they collect nothing. Level 2 cuts
        // draw by 10%, and level 3 adds 10% range; large scoops take their rate from their level.
        if (m.Scoop is { } scoop && m.Type.Size is ModuleSize.M or ModuleSize.L)
        {
            var medium = m.Type.Size == ModuleSize.M;
            var level = medium ? s.MediumScoops : s.LargeScoops;
            var scoopRate = medium
                ? s.ScoopRateM
                : s.LargeScoops switch { >= 3 => 1.1, 2 => 1.07, 1 => 1.04, _ => 1.0 };
            if (level <= 0) m = m with { Scoop = scoop with { TonnesPerMinute = 0 } };
            else
            {
                scoop = scoop with
                {
                    TonnesPerMinute = scoop.TonnesPerMinute * scoopRate,
                    Range = level >= 3 ? scoop.Range * 1.1 : scoop.Range,
                };
                m = m with { Scoop = scoop, DrawPu = level >= 2 ? m.DrawPu * 0.9 : m.DrawPu };
            }
        }

        if (m.Dampener is { } dampener && s.Combat.DampenerReach != 1)
            m = m with { Dampener = dampener with { Range = dampener.Range * s.Combat.DampenerReach } };

        // Medium or large tractors without skill hold nothing. Medium ones gain 5% range from
        // level 1, 10% pull at level 2 and a LockRange of 1.15 at level 3; large ones gain pull
        // only at level 3.
        if (m.Tractor is { } tractor && m.Type.Size is ModuleSize.M or ModuleSize.L)
        {
            var medium = m.Type.Size == ModuleSize.M;
            var level = medium ? s.MediumTractors : s.LargeTractors;
            if (level <= 0) m = m with { Tractor = tractor with { Holds = 0 } };
            else if (medium)
                m = m with
                {
                    Tractor = tractor with
                    {
                        Range = tractor.Range * 1.05,
                        PullKn = level >= 2 ? tractor.PullKn * 1.1 : tractor.PullKn,
                        LockRange = level >= 3 ? 1.15 : 1,
                    }
                };
            else if (level >= 3) m = m with { Tractor = tractor with { PullKn = tractor.PullKn * 1.1 } };
        }

        if (m.Tractor is { } smallTractor && m.Type.Size == ModuleSize.S)
        {
            if (s.TractorReachS != 1) smallTractor = smallTractor with { Range = smallTractor.Range * s.TractorReachS };
            if (s.TractorPullS != 1) smallTractor = smallTractor with { PullKn = smallTractor.PullKn * s.TractorPullS };
            // The skill's hold count only raises a small tractor's holds, never lowers them.
            if (s.TractorHolds > smallTractor.Holds) smallTractor = smallTractor with { Holds = s.TractorHolds };
            if (!ReferenceEquals(smallTractor, m.Tractor)) m = m with { Tractor = smallTractor };
        }

        // CombatSkills.None is compared by reference, so combat effects are skipped only for that
        // exact instance.
        if (!ReferenceEquals(s.Combat, CombatSkills.None)) m = SkilledCombat(m, s.Combat);

        if (m.ThrustKn > 0)
        {
            // Any size other than S, M or L, XL included, uses the XL thrust skill.
            var thrust = m.Type.Size switch
            {
                ModuleSize.S => s.ThrustS,
                ModuleSize.M => s.ThrustM,
                ModuleSize.L => s.ThrustL,
                _ => s.ThrustXL,
            };
            if (thrust != 1) m = m with { ThrustKn = m.ThrustKn * thrust };
        }
        return m;
    }

    private static ModuleDef SkilledCombat(ModuleDef m, CombatSkills c)
    {
        var size = m.Type.Size;
        if (m.Driver is { } driver)
        {
            var original = driver;
            // Per-kind effects come first; the size-based projectile factors and the general
            // cooldown factors after the switch stack on them multiplicatively.
            switch (driver.Kind)
            {
                case ShotKind.Rocket:
                    driver = driver with
                    {
                        CooldownTicks = ScaledTicks(driver.CooldownTicks, c.RocketCooldown),
                        VsArmour = driver.VsArmour + c.RocketVsArmour,
                        Speed = driver.Speed * c.RocketSpeed,
                        Range = driver.Range * c.RocketReach,
                    };
                    break;
                case ShotKind.Missile:
                    driver = driver with
                    {
                        CooldownTicks = ScaledTicks(driver.CooldownTicks, c.MissileCooldown),
                        Range = driver.Range * c.MissileReach,
                        LockTicks = ScaledTicks(driver.LockTicks, c.LockTime),
                    };
                    break;
                case ShotKind.Bolt:
                    driver = driver with
                    {
                        AimHalfArc = c.PulseHalfArc > 0 ? FixedAngle.FromDegrees(c.PulseHalfArc) : driver.AimHalfArc,
                        Speed = driver.Speed * c.PulseSpeed * c.FixedSpeed,
                    };
                    break;
                case ShotKind.Slug:
                    if (CombatSkills.MassDriverFamily(m))
                        driver = driver with
                        {
                            VsArmour = driver.VsArmour + c.SlugVsArmour,
                            VsShield = driver.VsShield + c.SlugVsShield,
                            Speed = driver.Speed * c.SlugSpeed,
                        };
                    if (driver.FalloffFrom > 0 && (c.ShardReach != 1 || c.ShardFalloff != 1)
                        && CombatSkills.ShardCannonFamily(m))
                        driver = driver with
                        {
                            Range = driver.Range * c.ShardReach, FalloffFrom = driver.FalloffFrom * c.ShardFalloff
                        };
                    // Every slug gets the fixed-weapon speed factor, whichever family it belongs
                    // to.
                    driver = driver with { Speed = driver.Speed * c.FixedSpeed };
                    break;
            }
            if (driver.Kind is ShotKind.Slug or ShotKind.Rocket)
            {
                // Size-based speed, reach and cooldown factors apply to slugs and rockets that
                // ModuleGates.IsProjectile accepts.
                var (speed, reach, cooldown) = c.Projectile(size);
                if ((speed != 1 || reach != 1 || cooldown != 1) && ModuleGates.IsProjectile(m))
                    driver = driver with
                    {
                        Speed = driver.Speed * speed,
                        Range = driver.Range * reach,
                        CooldownTicks = ScaledTicks(driver.CooldownTicks, cooldown),
                    };
            }
            // Each cooldown factor rounds through ScaledTicks separately, so the order of the
            // steps can shift the result by a tick.
            if (c.FixedCooldown != 1)
                driver = driver with { CooldownTicks = ScaledTicks(driver.CooldownTicks, c.FixedCooldown) };
            if (c.HeavyCooldown != 1 && size >= ModuleSize.XL && m.Type.Kind == ModuleKind.Weapon)
                driver = driver with { CooldownTicks = ScaledTicks(driver.CooldownTicks, c.HeavyCooldown) };
            if (c.WeaponCooldown != 1 && size <= ModuleSize.L && m.Type.Kind == ModuleKind.Weapon)
                driver = driver with { CooldownTicks = ScaledTicks(driver.CooldownTicks, c.WeaponCooldown) };
            if (driver != original) m = m with { Driver = driver };
        }

        // Beams have no cooldown, so the cooldown factor divides their DPS instead: 0.9 gives
        // about 11% more damage per second.
        if (m.Beam is { } lightBeam && c.WeaponCooldown != 1 && c.WeaponCooldown > 0 && size <= ModuleSize.L
            && m.Type.Kind == ModuleKind.Weapon)
            m = m with { Beam = lightBeam with { Dps = lightBeam.Dps / c.WeaponCooldown } };
        if (m.Beam is { } heavyBeam && c.HeavyCooldown != 1 && size >= ModuleSize.XL && m.Type.Kind == ModuleKind.Weapon)
            m = m with { Beam = heavyBeam with { Dps = heavyBeam.Dps / c.HeavyCooldown } };

        if (m.Emp is { } emp)
            m = m with
            {
                Emp = emp with
                {
                    Strength = emp.Strength * c.EmpStrength * (size is ModuleSize.L or ModuleSize.XL ? c.EmpStrengthHeavy : 1),
                    Range = emp.Range * c.EmpReach,
                    RechargeTicks = c.EmpRechargeTicks > 0 ? Math.Min(emp.RechargeTicks, c.EmpRechargeTicks) : emp.RechargeTicks,
                }
            };

        if (m.PointDefence is { } pointDefence && (c.PdIntercepts != 1 || c.PdReach != 1 || c.PdDroneDps != 1))
            m = m with
            {
                PointDefence = pointDefence with
                {
                    InterceptsPerSecond = pointDefence.InterceptsPerSecond * c.PdIntercepts,
                    Range = pointDefence.Range * c.PdReach,
                    DroneDps = pointDefence.DroneDps * c.PdDroneDps,
                }
            };

        // Decoy intervals take the shorter of module and skill, and PerShot the larger.
        if (m.Decoy is { } decoy && (c.DecoyIntervalTicks > 0 || c.DecoyReach != 1 || c.DecoyPerShot > decoy.PerShot))
            m = m with
            {
                Decoy = decoy with
                {
                    IntervalTicks = c.DecoyIntervalTicks > 0
                        ? Math.Min(decoy.IntervalTicks, c.DecoyIntervalTicks)
                        : decoy.IntervalTicks,
                    Reach = decoy.Reach * c.DecoyReach,
                    PerShot = Math.Max(decoy.PerShot, c.DecoyPerShot),
                }
            };

        // Large shields gain capacity and regeneration; extra-large ones only regeneration.
        if (m.ShieldBoost > 0 && size >= ModuleSize.L)
            m = size == ModuleSize.L
                ? m with
                {
                    ShieldBoost = m.ShieldBoost * c.ShieldCapacityL, ShieldRegenBoost = m.ShieldRegenBoost * c.ShieldRegenL
                }
                : m with { ShieldRegenBoost = m.ShieldRegenBoost * c.ShieldRegenXL };

        if ((m.ArmourBoost > 0 || m.HullBoost > 0) && size >= ModuleSize.M)
        {
            var (armour, bracing, plateMass) = size switch
            {
                ModuleSize.M => (c.ArmourM, c.BracingM, c.PlateMassM),
                ModuleSize.L => (c.ArmourL, c.BracingL, c.PlateMassL),
                _ => (c.ArmourXL, c.BracingXL, c.PlateMassXL),
            };
            // Armour, bracing and plate-mass factors come by module size, and are applied only if
            // any of them differs from 1.
            if (armour != 1 || bracing != 1 || plateMass != 1)
                m = m with
                {
                    ArmourBoost = m.ArmourBoost * armour,
                    HullBoost = m.HullBoost * bracing,
                    MassTonnes = m.MassTonnes * plateMass,
                };
        }
        return m;
    }

    /// <summary>The same layout under other skills. An unskilled, unbiased fit with the starter's layout is the starter.</summary>
    public Fit WithSkills(SkillEffects skills)
    {
        // Equal skills return this fit as is.
        if (skills == Skills) return this;
        // An unskilled, unbiased fit with no ore-access override collapses to the catalog's
        // starter object when its layout matches.
        if (skills.IsNone && skills.OreAccess == int.MaxValue && Bias == PowerBias.Auto)
        {
            var starter = StarterOf(Catalogs);
            if (starter != null && SameLayout(starter)) return starter;
        }
        // The new fit starts with burning, field, extra grid and light all reset to off or zero;
        // only starving and bias carry over.
        return new Fit(Hull, _unskilled, skills, Catalogs, Starving, Bias, false, false, 0, false);
    }

    public double Scaled(double output) => PowerFactor < 1 ? output * PowerFactor : output;

    public double WeaponScaled(double output) => WeaponPower < 1 ? output * WeaponPower : output;

    /// <summary>
    /// Cooldowns stretch by the inverse of weapon power and round up: 30 ticks at 0.75 become 40,
    /// and at 0.7 become 43.
    /// </summary>
    public int Cooldown(DriverStats driver) =>
        WeaponPower < 1 ? (int)Math.Ceiling(driver.CooldownTicks / WeaponPower) : driver.CooldownTicks;

    public PowerBias Bias { get; }
    public double WeaponPower { get; private set; } = 1;
    public double ShieldPower { get; private set; } = 1;
    public double EnginePower { get; private set; } = 1;

    /// <summary>
    /// Same as WithLight: this when the bias is unchanged, otherwise a full rebuild.
    /// </summary>
    public Fit WithBias(PowerBias bias) =>
        bias != Bias ? new Fit(Hull, _unskilled, Skills, Catalogs, Starving, bias, Burning, FieldOn, ExtraGridPu, LightOn) : this;

    public bool Burning { get; }

    /// <summary>This fit with its afterburners lit, made once and kept.</summary>
    public Fit WhileBurning()
    {
        // Returns the cached variant after the first call. That variant points back at this fit,
        // so Rested on it returns this exact object.
        if (Burning) return this;
        return _burningFit ??=
            new Fit(Hull, _unskilled, Skills, Catalogs, Starving, Bias, true, FieldOn, ExtraGridPu, LightOn) { _restedFit = this };
    }

    /// <summary>
    /// A burning fit made other than through WhileBurning has no back link, so a new unburning fit
    /// is built each time.
    /// </summary>
    public Fit Rested =>
        _restedFit ?? (Burning
            ? new Fit(Hull, _unskilled, Skills, Catalogs, Starving, Bias, false, FieldOn, ExtraGridPu, LightOn)
            : this);

    public bool FieldOn { get; }

    public Fit WithField(bool on) =>
        on != FieldOn ? new Fit(Hull, _unskilled, Skills, Catalogs, Starving, Bias, Burning, on, ExtraGridPu, LightOn) : this;

    public Fit WithExtraGrid(double pu) =>
        pu != ExtraGridPu ? new Fit(Hull, _unskilled, Skills, Catalogs, Starving, Bias, Burning, FieldOn, pu, LightOn) : this;

    private static PowerGroup GroupOf(ModuleDef m)
    {
        // Checks run in order, so a module with both a weapon part and a shield boost counts as a
        // weapon.
        if (m.Beam != null || m.Driver != null || m.Emp != null || m.PointDefence != null) return PowerGroup.Weapons;
        if (m.ShieldBoost > 0 || m.Screen != null) return PowerGroup.Shields;
        return m.ThrustKn > 0 ? PowerGroup.Engines : PowerGroup.Other;
    }

    /// <summary>On a short grid, the favoured group is powered first and the rest share what is left.</summary>
    private void Share(IReadOnlyList<Mounted> modules, double grid, PowerBias bias)
    {
        // Auto keeps the uniform PowerFactor set by the constructor for every group.
        if (bias == PowerBias.Auto) return;
        var favoured = bias switch
        {
            PowerBias.Weapons => PowerGroup.Weapons,
            PowerBias.Shields => PowerGroup.Shields,
            _ => PowerGroup.Engines,
        };
        double favouredDraw = 0, otherDraw = 0;
        foreach (var m in modules)
        {
            if (GroupOf(m.Module) == favoured) favouredDraw += m.Module.DrawPu;
            else otherDraw += m.Module.DrawPu;
        }
        // The favoured group is powered as far as the grid allows, and the rest share what is
        // left. With grid 90, favoured draw 50 and other draw 70, the favoured group gets 1 and
        // the others (90 - 50) / 70 ≈ 0.571.
        var favouredPower = favouredDraw > 0 ? Math.Min(1, grid / favouredDraw) : 1;
        var otherPower = otherDraw > 0 ? Math.Clamp((grid - favouredDraw * favouredPower) / otherDraw, 0, 1) : 1;
        // PowerFactor becomes the non-favoured share, so Scaled outputs such as detection follow
        // the groups that are not favoured.
        PowerFactor = otherPower;
        WeaponPower = favoured == PowerGroup.Weapons ? favouredPower : otherPower;
        ShieldPower = favoured == PowerGroup.Shields ? favouredPower : otherPower;
        EnginePower = favoured == PowerGroup.Engines ? favouredPower : otherPower;
    }

    private static IEnumerable<ModuleDef> FactoryModules(HullDef hull, So.Catalog.CatalogSet catalogs)
    {
        // Factory modules come out in the hull's socket order; entries naming a module the
        // catalogs do not know are skipped.
        foreach (var socket in hull.Sockets)
            foreach (var entry in hull.Factory)
                if (entry.Socket == socket.Name && So.Sim.Fitting.Modules.Find(entry.Module, catalogs) is { } module)
                    yield return module;
    }

    /// <summary>The engines' spool times: the shared one when every engine spools alike, else the thrust-weighted mean.</summary>
    private static EngineSpool SpoolOf(IEnumerable<ModuleDef> inSocketOrder)
    {
        // Engines of 100 kN spooling up in 2 s and 50 kN in 5 s are mixed and give (200 + 250) /
        // 150 = 3 s. With no thrust at all the default spool is returned.
        double thrust = 0, up = 0, down = 0;
        EngineSpool? first = null;
        var mixed = false;
        foreach (var m in inSocketOrder)
        {
            if (m.ThrustKn <= 0) continue;
            thrust += m.ThrustKn;
            up += m.ThrustKn * m.Spool.Up;
            down += m.ThrustKn * m.Spool.Down;
            if (first == null) first = m.Spool;
            else if (first != m.Spool) mixed = true;
        }
        if (thrust <= 0) return default;
        return mixed ? new EngineSpool(up / thrust, down / thrust) : first!.Value;
    }

    private static (double Thrust, double Mass, double Draw, double Cargo, double Detection) Totals(
        IEnumerable<ModuleDef> inSocketOrder)
    {
        double thrust = 0, mass = 0, draw = 0, cargo = 0, detection = 0;
        foreach (var m in inSocketOrder)
        {
            thrust += m.ThrustKn;
            mass += m.MassTonnes;
            // Light draw is left out here; the constructor adds it separately, depending on
            // whether the light is on.
            if (m.Type.Kind != ModuleKind.Light) draw += m.DrawPu;
            cargo += m.CargoTonnes;
            detection += m.DetectionKm;
        }
        return (thrust, mass, draw, cargo, detection);
    }

    public So.Catalog.CatalogSet Catalogs { get; }

    /// <summary>The unfitted starter: the <c>fits</c> part's <c>starter</c>, built from <see cref="ShipLayout.Starter"/>.</summary>
    public static Fit Starter =>
        So.Catalog.CatalogSet.Current.Get(Part).Starter;

    /// <summary>
    /// Null when the catalog set has no fits part.
    /// </summary>
    private static Fit? StarterOf(So.Catalog.CatalogSet set)
        => set.Has(Part) ? set.Get(Part).Starter : null;

    /// <summary>
    /// The fits part of a catalog set is built once per set, and its starter is built from
    /// ShipLayout.Starter by Create.
    /// </summary>
    public static readonly So.Catalog.CatalogPart<SetFits> Part =
        new("fits", _ => new SetFits(Create(ShipLayout.Starter)));
    public sealed class SetFits
    {
        /// <summary>
        /// Both dictionaries compare keys ordinally and can be used from several threads.
        /// </summary>
        public SetFits(Fit starter)
        {
            Starter = starter;
            Factory = new(StringComparer.Ordinal);
            Npc = new(StringComparer.Ordinal);
        }
        public Fit Starter { get; }

        internal ConcurrentDictionary<string, Fit> Factory { get; }
        internal ConcurrentDictionary<string, Fit> Npc { get; }
    }

    /// <summary>
    /// Each module is listed by its entry name in socket-then-bay order, the order TryCreate puts
    /// them in.
    /// </summary>
    public ShipLayout Layout =>
        new(Hull.Id, Modules.Select(m => new LayoutEntry(m.Name, m.Module.Id)).ToArray());

    /// <summary>Builds a fit from a saved layout: each listed module, in list order, into its named socket; sockets left out are
    /// left empty. An unknown hull, an unknown socket, an unknown module, a module into a socket that does not accept it, a
    /// second module into a socket, a full outfit bay, a module the hull's standard forbids (<see cref="NativeOnlyAllows"/>) or
    /// a foreign module without an adapter each throw.</summary>
    public static Fit Create(ShipLayout layout)
    {
        var error = TryCreate(layout, out var fit, out var detail);
        if (error != FitError.None) throw new FitException(error, detail);
        return fit!;
    }

    /// <summary>The gate side of <see cref="Create(ShipLayout)"/>: the same resolution, but every refusal it can raise is an
    /// ordinary result with the offending name in <paramref name="detail"/> instead of an exception.</summary>
    public static FitError TryCreate(ShipLayout layout, out Fit? fit, out string detail)
    {
        // Both outputs are set first so that every early return leaves them assigned.
        fit = null; detail = "";
        var hull = Hulls.Find(layout.HullId);
        if (hull == null) { detail = layout.HullId; return FitError.UnknownHull; }
        return TryCreate(hull, layout.Entries, out fit, out detail);
    }

    /// <summary>The same for a hull already in hand.</summary>
    public static Fit Create(HullDef hull, IReadOnlyList<LayoutEntry> entries)
    {
        var error = TryCreate(hull, entries, out var fit, out var detail);
        if (error != FitError.None) throw new FitException(error, detail);
        return fit!;
    }

    /// <summary>The resolution both sides share: a socket and its modules against a hull, and the fit that results. Entries resolve
    /// per <see cref="ResolveEntry"/> — a name, or a name with a bay index.</summary>
    public static FitError TryCreate(HullDef hull, IReadOnlyList<LayoutEntry> entries, out Fit? fit, out string detail)
    {
        fit = null; detail = "";
        // Each pair keeps its bay number so that modules in the same socket are ordered by bay,
        // not by entry order.
        var pairs = new List<(int Entry, Mounted D)>(entries.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var used = new double[hull.Sockets.Count];
        foreach (var entry in entries)
        {
            // The socket name is the error detail by default; only an unknown module reports the
            // module id instead.
            detail = entry.Socket;
            var (socketIndex, bay) = ResolveEntry(hull, entry.Socket);
            if (socketIndex < 0) return FitError.UnknownSocket;
            // Duplicates are detected by entry name, so an outfit bay can hold several modules
            // under distinct numbered names.
            if (!seen.Add(entry.Socket)) return FitError.SocketUsedTwice;
            var module = So.Sim.Fitting.Modules.Find(entry.Module);
            if (module == null) { detail = entry.Module; return FitError.UnknownModule; }
            var def = hull.Sockets[socketIndex];
            if (def.IsOutfit)
            {
                // The bay's room, summed as the entries arrive.
                if (!module.InternalOk) return FitError.NotInternal;
                // Bay room is summed as entries arrive; the 1e-9 slack absorbs floating-point
                // error, so modules that fill the bay exactly still fit.
                used[socketIndex] += OutfitSeu.Of(module.Type.Size);
                if (used[socketIndex] > def.OutfitRoom + 1e-9) return FitError.OutfitFull;
            }
            else if (!def.Takes(module)) return FitError.NotAccepted;
            if (!NativeOnlyAllows(hull, module)) return FitError.OrganicOnly;
            pairs.Add((bay, new Mounted(socketIndex, def, module, bay == 1 ? null : entry.Socket)));
        }
        detail = "";
        // Sorted by socket index, then bay, so two layouts listing the same entries in different
        // orders give identical Modules and compare equal in SameLayout.
        var modules = pairs.OrderBy(p => p.D.SocketIndex).ThenBy(p => p.Entry).Select(p => p.D).ToArray();
        // The adapter check needs the whole module list, so it runs only after every entry has
        // resolved.
        if (AdapterShortfall(hull, modules) is { } shortfall)
        { detail = shortfall; return FitError.NeedsAdapter; }
        var set = So.Catalog.CatalogSet.Current;
        // Layouts always build an unskilled fit with default settings; skills and the other states
        // are added later through the With methods.
        fit = new Fit(hull, modules, SkillEffects.None, set);
        // The stock fit is one object per catalog: an unskilled fit with the starter's layout is the starter itself.
        var starter = StarterOf(set);
        // A fit with the starter's layout becomes the starter object itself, so it can be compared
        // by reference.
        if (starter is not null && fit.SameLayout(starter)) fit = starter;
        return FitError.None;
    }

    /// <summary>Resolves a layout entry's name to its socket and bay index: a socket under its own name is bay 1, and an
    /// outfit bay's further occupants are named by its name, a dot and a number from two to <see cref="MaxPerOutfitBay"/>.
    /// Index -1 when the name is no socket of the hull.</summary>
    public static (int Index, int Bay) ResolveEntry(HullDef hull, string name)
    {
        // "bay" resolves to (index, 1) and "bay.3" to (index, 3). "bay.03", "bay.1", "bay.37",
        // "bay.+3" and ".3" all give -1.
        var index = hull.SocketIndex(name);
        if (index >= 0) return (index, 1);
        var cut = name.LastIndexOf('.');
        // NumberStyles.None rejects signs and spaces, and the round-trip string check rejects
        // leading zeros, so each bay has exactly one spelling.
        if (cut <= 0 || !int.TryParse(name.AsSpan(cut + 1),
                NumberStyles.None, CultureInfo.InvariantCulture, out var bay)
            || bay is < 2 or > MaxPerOutfitBay
            || name[(cut + 1)..] != bay.ToString(CultureInfo.InvariantCulture)) return (-1, 0);
        index = hull.SocketIndex(name[..cut]);
        // Numbered names are valid only on outfit sockets.
        if (index < 0 || !hull.Sockets[index].IsOutfit) return (-1, 0);
        return (index, bay);
    }

    /// <summary>What an outfit bay has filled: the sum over its occupants, however many.</summary>
    public double OutfitUsed(int socketIndex)
    {
        var used = 0.0;
        foreach (var m in Modules)
            if (m.SocketIndex == socketIndex && m.Socket.IsOutfit)
                used += OutfitSeu.Of(m.Module.Type.Size);
        return used;
    }

    /// <summary>The name under which the next module of this size goes into the outfit bay: the bay's own name while it is
    /// free, then the first free numbered name up to <see cref="MaxPerOutfitBay"/> — else null, the bay being no outfit bay
    /// or too full for it.</summary>
    public string? FreeOutfitEntry(int socketIndex, ModuleSize size)
    {
        var def = Hull.Sockets[socketIndex];
        // Checks room before looking for a free name, so a full bay returns null even when
        // numbered names remain.
        if (!def.IsOutfit || OutfitUsed(socketIndex) + OutfitSeu.Of(size) > def.OutfitRoom + 1e-9) return null;
        for (var bay = 1; bay <= MaxPerOutfitBay; bay++)
        {
            var name = bay == 1 ? def.Name : def.Name + "." + bay.ToString(CultureInfo.InvariantCulture);
            // Bays are tried in order, so a freed lower number is reused: with the bay's own name
            // and "name.2" taken, the next entry is "name.3".
            if (In(name) == null) return name;
        }
        return null;
    }

    /// <summary>True when both fits put the same module under the same name in the same socket of the same hull, in the same
    /// order.</summary>
    public bool SameLayout(Fit other)
    {
        // Order matters, because Zip pairs the modules position by position after the counts
        // match.
        return Hull == other.Hull && Modules.Count == other.Modules.Count
               && Modules.Zip(other.Modules).All(p => p.First.SocketIndex == p.Second.SocketIndex
                   && p.First.Name == p.Second.Name && p.First.Module.Id == p.Second.Module.Id);
    }

    /// <summary>The module fitted under the given socket name, or null.</summary>
    public ModuleDef? In(string socket)
    {
        // Returns the first module whose entry name matches.
        foreach (var m in Modules)
            if (m.Name == socket) return m.Module;
        return null;
    }

    // The light of a ship without a fitted light.
    public static readonly LightStats BasicLight = new(800d, 30d, 1.15);

    /// <summary>
    /// A factor of exactly 1 keeps the ticks. Otherwise the result rounds half away from zero and
    /// is at least 1: 45 × 0.9 = 40.5 becomes 41.
    /// </summary>
    internal static int ScaledTicks(int t, double k) =>
        k == 1.0 ? t : Math.Max(1, (int)Math.Round(t * k, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Groups used by GroupOf and Share; Other never wins the bias and always takes the remaining
    /// share.
    /// </summary>
    private enum PowerGroup
    {
        Weapons,
        Shields,
        Engines,
        Other,
    }
}
