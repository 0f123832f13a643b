using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.History;
using So.Sim.Secrets;
using So.Sim.World;

namespace So.Sim.Survey;

/// Unrecorded sites in their own id band (`HiddenSites.IdBase`), each concealed until a scan of the matching mode reads
/// deep enough and the player's skills clear a gate.

/// A player skill rank a reveal waits on: the first skill, or the alternative, at their ranks, and the additional skill
/// when one is named. Unlearned skills read zero.
public readonly record struct HiddenGate(string Skill, int Rank, string? OrSkill = null, int OrRank = 0, string? AndSkill = null, int AndRank = 0)
{
    /// True when `rank(skill)` — one player's skill ranks — meets the first skill or the alternative, and the
    /// additional skill when one is named.
    public bool Met(Func<string, int> rank) =>
        (rank(Skill) >= this.Rank || (OrSkill is { } o && rank(o) >= OrRank)) && (AndSkill is not { } a || rank(a) >= AndRank);
}

/// The hidden site: where it lies, how deep it is concealed, the scan and gate that reveal it, and the history site it
/// stands for (0 if none).
public sealed record HiddenSite(uint Id, HiddenKind Kind, uint System, uint Body, Vec2 Position, int Concealment, HiddenScan Scan, HiddenGate Gate, int HistorySite = 0)
{
    /// Whole-system concealment: the site is not tied to a body.
    public bool AtPoint => Body == 0;
}

/// Placement and reveal rules of hidden sites.
public static class HiddenSites
{
    /// The high id band's base: `SlotsPerSystem` slots per system. Far-field ids start at `FarBase`; `SystemOf`
    /// decodes either band back to its system.
    public const uint IdBase = 0x80000000u, FarBase = 0xC0000000u;
    public const int SlotsPerSystem = 8;

    /// At most this many hidden sites per system.
    public const int MaxPerSystem = 3;

    /// The long-discontinuity threshold: a fallen colony this many years ago is a buried site.
    public const int BuriedYears = 3000;

    /// The share of the living species that stays hidden, spread over the eligible under-ice peoples.
    public const double HiddenPeopleShare = 0.025;

    /// The chance a system carries a natural shelter on one of its shelter worlds, scaled by `BandFactor`.
    public const double NaturalShelterRate = 0.035;

    /// The chance a fallen colony or buried city on a shelter world leaves a hidden shelter.
    public const double HistoryShelterRate = 0.4;

    /// The gate ranks — player skill ids only.
    public const string PlanetarySurveyId = "survey.planetary_survey", HazardNavigationId = "flight.hazard_navigation", DeepScanningId = "survey.deep_scanning";

    /// Concealed clutter: a detection_factor at or below this reads one band coarser.
    public const double ClutterLimit = 0.6;

    /// A shelter's concealment by planet class: rock, desert, eyeball and ice 2; lava, iron, toxic greenhouse, carbon
    /// and shattered 3; 0 (no shelter) for every other class.
    public static int ShelterConcealment(PlanetClass c) => c switch
    {
        PlanetClass.Rock or PlanetClass.Desert or PlanetClass.Eyeball or PlanetClass.Ice => 2,
        PlanetClass.Lava or PlanetClass.Iron or PlanetClass.ToxicGreenhouse or PlanetClass.Carbon or
        PlanetClass.Shattered => 3,
        _ => 0
    };

    /// A shelterable body: terran or water world, of a concealing class.
    public static bool ShelterWorld(SystemBody b) =>
        b.Kind is BodyKind.TerranWorld or BodyKind.WaterWorld && ShelterConcealment(b.Class) > 0;

    /// Natural shelter density by security: high-security systems hide least, the frontier most.
    public static double BandFactor(StarSystem s) => s.Security >= 0.45 ? 0.5 :
                                                     s.Security >= 0.2 ? 1.0 : 1.5;

    /// Under concealed clutter (detection_factor at most `ClutterLimit`) a reading is the next band coarser.
    public static int ReadingBand(SensorBand band, double detectionFactor) =>
        Math.Max(0, (int)band - (detectionFactor <= ClutterLimit ? 1 : 0));

    /// A site is revealed when a scan of its mode reads at or above its concealment and its gate is met.
    public static bool Reveals(HiddenSite site, HiddenScan scan, int readingBand, Func<string, int> rank) =>
        site.Scan == scan && readingBand >= site.Concealment && site.Gate.Met(rank);

    /// The hidden peoples: living, unanchored under-ice species whose home lies in open space, each picked
    /// pseudo-randomly at a share of `HiddenPeopleShare` of the living species over the candidates (capped at all of
    /// them); every web of candidates keeps at least one hidden member.
    public static IReadOnlySet<int> HiddenPeoples(Galaxy galaxy, HistoryRecord history, ulong salt)
    {
        var living = history.Species.Where(s => s.Living && s.Status != SpeciesStatus.Extinct).ToArray();
        var least = living.Where(s => !s.Anchored && s.Habitat == Habitat.UnderIce && galaxy.IsOpenSpace((uint)s.Home)).ToArray();
        // No candidates returns an empty set. This also keeps the share below from dividing by
        // zero.
        if (least.Length == 0)
        {
            return new HashSet<int>();
        }
        // Integer counts times a double share, so the division is floating. Example: 200 living
        // over 4 candidates gives 1.25, capped to 1 so every candidate is hidden; 400 living over
        // 40 gives 0.25.
        var share = Math.Min(1, HiddenPeopleShare * living.Length / least.Length);
        var hidden = least.Where(s => SecretSeeds.Unit(SplitMix.Mix(salt, (ulong)s.Id, 16862u)) < share).Select(s => s.Id).ToHashSet();
        // This fallback can push the hidden count past the share: each web with candidates keeps
        // at least one member.
        foreach (var web in least.GroupBy(s => galaxy.WebOf((uint)s.Home)))
        {
            if (!web.Any(s => hidden.Contains(s.Id)))
            {
                // Same key as the draw above, so the fallback is deterministic for a salt; ties on
                // the mixed value fall back to species id.
                hidden.Add(web.OrderBy(s => SplitMix.Mix(salt, (ulong)s.Id, 16862u)).ThenBy(s => s.Id).First().Id);
            }
        }
        return hidden;
    }

    /// A system's hidden sites, ids in `IdBase` under its slot block: from the history sites in id order the homeworlds
    /// of hidden peoples, long-buried colonies and shelters left by fallen colonies, then a natural shelter. A body
    /// carries at most one shelter.
    public static IReadOnlyList<HiddenSite> Place(Galaxy galaxy, StarSystem system, IReadOnlyList<PlacedSite> history, IReadOnlySet<int> hiddenPeoples, ulong salt)
    {
        if (!galaxy.IsOpenSpace(system.Id))
        {
            return Array.Empty<HiddenSite>();
        }
        var list = new List<HiddenSite>(HiddenSites.MaxPerSystem);
        var shelterBodies = new HashSet<uint>();
        // Slots count up from the block's base in insertion order, so a system's ids are
        // consecutive. MaxPerSystem (3) stays under SlotsPerSystem (8), so a block never runs into
        // the next system's. Example: system 5's second site is IdBase + 40 + 1.
        uint NextId() => IdBase + system.Id * HiddenSites.SlotsPerSystem + (uint)list.Count;
        SystemBody? OnBody(uint id) => system.Bodies.FirstOrDefault(b => b.Id == id);
        // Id order makes placement reproducible, and the earliest history sites take the limited
        // slots first.
        foreach (var site in history.OrderBy(s => s.Id))
        {
            if (list.Count >= HiddenSites.MaxPerSystem)
            {
                break;
            }
            if (site.Kind == SiteKind.Homeworld && hiddenPeoples.Contains(site.Species))
            {
                list.Add(new HiddenSite(NextId(), HiddenKind.Homeworld, system.Id, site.BodyId, site.Position, 3, HiddenScan.Planetary, PeopleGate, site.Id));
            }
            else if (site.Kind is SiteKind.AbandonedColony or SiteKind.BuriedCity && site.FellYearsAgo >= HiddenSites.BuriedYears)
            {
                // Body 0 makes a buried site AtPoint, concealed system-wide rather than on a
                // world. Colonies this old never reach the shelter branch below.
                list.Add(new HiddenSite(NextId(), HiddenKind.BuriedSite, system.Id, 0, site.Position, 1, HiddenScan.Planetary, BuriedGate, site.Id));
            }
            else if (site.Kind is SiteKind.AbandonedColony or SiteKind.BuriedCity &&
                     OnBody(site.BodyId) is { } colonyBody && ShelterWorld(colonyBody) && !shelterBodies.Contains(colonyBody.Id) &&
                     SecretSeeds.Unit(SplitMix.Mix(salt, (ulong)site.Id, 1505u)) < HiddenSites.HistoryShelterRate)
            {
                // Recording the body stops later history sites and the natural shelter from
                // putting a second shelter on it.
                _ = shelterBodies.Add(colonyBody.Id);
                list.Add(Shelter(NextId(), system.Id, colonyBody, salt));
            }
        }
        // Only when a slot is left. Example: at security 0.1 the chance is 0.035 × 1.5 = 0.0525;
        // at 0.5 it is 0.0175.
        if (list.Count < HiddenSites.MaxPerSystem &&
            SecretSeeds.Unit(SplitMix.Mix(salt, system.Id, 1506u)) < HiddenSites.NaturalShelterRate * BandFactor(system))
        {
            // Sorted by id so the seeded index picks the same body each run.
            var eligible = system.Bodies.Where(b => ShelterWorld(b) && !shelterBodies.Contains(b.Id)).OrderBy(b => b.Id).ToArray();
            // A roll that passes with no free shelter world adds nothing.
            if (eligible.Length > 0)
            {
                list.Add(Shelter(NextId(), system.Id, eligible[SecretSeeds.Index(SplitMix.Mix(salt, system.Id, 1507u), eligible.Length)], salt));
            }
        }
        return list;
    }

    /// A shelter on `world`: a point on its rim at a seeded angle, rounded, concealment by class, the hazard gate on a
    /// lava world.
    private static HiddenSite Shelter(uint id, uint system, SystemBody world, ulong salt)
    {
        // Keyed by the site id, so the angle depends on the slot the shelter takes.
        var angle = SecretSeeds.Unit(SplitMix.Mix(salt, id, 1508u)) * (2 * Math.PI);
        // The offset has length world.Radius, so the point lies on the world's rim.
        var offset = new Vec2(Math.Cos(angle), Math.Sin(angle)) * world.Radius;
        var position = world.Position + offset;
        var concealment = HiddenSites.ShelterConcealment(world.Class);
        return new HiddenSite(id, HiddenKind.Shelter, system, world.Id, new Vec2(Math.Round(position.X), Math.Round(position.Y)),
            concealment, HiddenScan.Planetary, world.Class == PlanetClass.Lava ? HotShelterGate : ShelterGate);
    }

    /// True for ids in the hidden band.
    public static bool IsHiddenId(uint id) => id >= IdBase;

    /// The system a hidden id belongs to.
    public static uint SystemOf(uint id) => (id - (id >= FarBase ? FarBase : IdBase)) / SlotsPerSystem;

    /// <summary>
    /// Shelters and peoples share the same survey gate; a lava shelter also needs hazard navigation
    /// rank 2, and a buried site needs deep scanning instead.
    /// </summary>
    public static readonly HiddenGate BuriedGate = new(DeepScanningId, 4), ShelterGate = new(PlanetarySurveyId, 5),
        HotShelterGate = new(PlanetarySurveyId, 5, AndSkill: HazardNavigationId, AndRank: 2), PeopleGate = new(PlanetarySurveyId, 5);
}

/// Tracking a fleet's jump: the tracers and jammers of modules and skills, and the constants that size the chase.
public static class JumpTracking
{
    /// The seconds a watcher needs to fix a jumping fleet, and the seconds the tracers spend finding the jump exit.
    public const double WitnessSeconds = 60, TraceSeconds = 4;

    /// The seconds a trail is followed, and the strength a tracer or jammer has by skill alone.
    public const double FollowSeconds = 600, SkillOnlyStrength = 20;

    /// The seconds a jump's wake lasts.
    public const double WakeSeconds = 120;

    /// <summary>
    /// The casts truncate toward zero to whole ticks.
    /// </summary>
    public static long WitnessTicks => (long)(WitnessSeconds * SimConstants.SimulationTickHz);
    public static long FollowTicks => (long)(FollowSeconds * SimConstants.SimulationTickHz);
    /// <summary>
    /// From rank 2 the trace is 0.8 as long: 3.2 seconds instead of 4, rounded to whole ticks.
    /// </summary>
    public static long TraceTicks(int rank) => (long)Math.Round(TraceSeconds * (rank >= 2 ? 0.8 : 1) * SimConstants.SimulationTickHz);
    /// <summary>
    /// Rank 0 gives no legs, ranks 1–2 one, rank 3 two, rank 4 and up three.
    /// </summary>
    public static int Legs(int rank) => rank >= 4 ? 3 : rank >= 3 ? 2 : rank >= 1 ? 1 : 0;

    /// The tracer and jammer classes by skill rank; a tracer beats a jammer of a lower class.
    public static int TracerClass(int ftlRank) => ftlRank >= 5 ? 2 : ftlRank >= 1 ? 1 : 0;
    /// <summary>
    /// Only class 0 or 1. A class-2 tracer (FTL rank 5) beats every jammer, and a class-1 tracer
    /// loses only to counter rank 5.
    /// </summary>
    public static int JammerClass(int counterRank) => counterRank >= 5 ? 1 : 0;
    /// <summary>
    /// Strictly greater: equal classes go to the jammer.
    /// </summary>
    public static bool Beats(int tracer, int jammer) => tracer > jammer;

    /// The wake a jump leaves, in ticks.
    public static long WakeTicks => (long)(WakeSeconds * SimConstants.SimulationTickHz);

    /// The best tracker module a fit carries, scaled by the fit.
    public static double TrackerModule(So.Sim.Fitting.Fit fit)
    {
        // Starting at zero, a fit with no tracker modules scales a strength of 0.
        var best = 0.0;
        foreach (var m in fit.Modules)
        {
            best = Math.Max(best, m.Module.TrackerStrength);
        }
        return fit.Scaled(best);
    }

    /// The best jammer module a fit carries, scaled by the fit.
    public static double JammerModule(So.Sim.Fitting.Fit fit)
    {
        var best = 0.0;
        foreach (var m in fit.Modules)
        {
            best = Math.Max(best, m.Module.JammerStrength);
        }
        return fit.Scaled(best);
    }

    /// A pilot's tracker bid: his best tracker module's strength, or `SkillOnlyStrength` by skill alone, raised a
    /// quarter at rank 5. Zero below rank 1.
    public static double TracerStrength(int ftlRank, double trackerModule) =>
        ftlRank >= 1 ? Math.Max(trackerModule, SkillOnlyStrength) * (ftlRank >= 5 ? 1.25 : 1) : 0;

    /// A pilot's jammer bid: his best jammer module's strength from jamming rank 1 (a tenth more from rank 2), or
    /// `SkillOnlyStrength` by counter-jamming skill from rank 5, whichever is higher.
    public static double JammerStrength(int counterRank, int jammingRank, double jammerModule) =>
        Math.Max(jammingRank >= 1 ? jammerModule * (jammingRank >= 2 ? 1.1 : 1) : 0, counterRank >= 5 ? SkillOnlyStrength : 0);

    /// <summary>
    /// Ties go to the jammer. Example: FTL rank 5 with no module bids 20 × 1.25 = 25; a 20-strength
    /// jammer module at jamming rank 2 bids 22, so the tracer wins.
    /// </summary>
    public static bool Beats(double tracer, double jammer) => tracer > jammer;

    /// True when the trail is scrambled at `at`: inside a well's proximity zone, or where the worst star body reading
    /// is nonzero.
    public static bool Scrambled(StarSystem system, Vec2 at) =>
        system.Wells.Any(w => (at - w.Centre).Length < w.ProximityRadius) ||
        StarBody.Worst(StarBody.Of(system), at).Item1 != 0;

    /// True when a watcher with `detection`-unit reach picks the jump up at `at`.
    public static bool Witnessed(Vec2 observer, double detection, Vec2 at) => (observer - at).Length <= detection;
}
