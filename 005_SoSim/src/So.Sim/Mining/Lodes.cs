using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>
/// One authored lode: a pocket of rocks sharing one ore and a band of grade.
/// The host asteroid field fixes the seed, `Generate` fixes which rocks are rich, and the rocks carry
/// the grade, so nothing here is saved and every player sees the same ground.
/// Whether a worked-out lode returns, and after how many days, is drawn off its own seed.
/// </summary>
public sealed record LodeSite(uint SystemId, int Field, int Number, ulong Seed, OreType Ore, Vec2 Centre,
                              uint[] RockIds, double StartTonnes, double MeanGrade, int RockCount,
                              bool Returns, int ReturnDays)
{
    /// <summary>Whether a rock is part of this band.</summary>
    public bool Holds(uint rockId) => Array.BinarySearch(RockIds, rockId) >= 0;

    /// <summary>Whether this band reads as worth basing a run on.</summary>
    public bool RichBand => MeanGrade >= 0.5;
}

/// <summary>The skill ranks that read a lode, and what each rank shows.</summary>
public sealed record LodeSkills(int Prospecting, int DepositSurvey, int LodeCutting, int LodeGrading,
                                int Cracking, int LodeWorkers, int Prospector)
{
    /// <summary>From a captain's live skill ranks.</summary>
    public static LodeSkills From(SkillSet skills) => new(
        Prospecting:    skills.LiveRank("mining.prospecting"),
        DepositSurvey:  skills.LiveRank("mining.ore_survey"),
        LodeCutting:    skills.LiveRank("mining.lode_cutting"),
        LodeGrading:    skills.LiveRank("survey.lode_grading"),
        Cracking:       skills.LiveRank("mining.cracking"),
        LodeWorkers:    skills.LiveRank("remote.lode_workers"),
        Prospector:     skills.LiveRank("remote.prospector")) { BeltRotation = skills.LiveRank("mining.belt_rotation") };

    /// <summary>Belt Rotation's rank. At three a run works both swarms of a lode pair, until then one.</summary>
    public int BeltRotation { get; init; }

    /// <summary>The captain has both swarms of the belt open.</summary>
    public bool BothSwarms => BeltRotation >= 3;

    /// <summary>Prospecting I: the ore mix of the system's ground, named and tonnaged.</summary>
    public bool OreMix => Prospecting >= 1;
    /// <summary>Prospecting II: each named ore's tonnage and its core.</summary>
    public bool TonnesAndCore => Prospecting >= 2;
    /// <summary>Prospecting III: the five richest rocks.</summary>
    public bool RichestFive => Prospecting >= 3;

    /// <summary>Deposit Survey I: the field's ore stock, one figure summed from its rocks, never shown per rock.</summary>
    public bool BeltStock => DepositSurvey >= 1;
    /// <summary>Deposit Survey II: the pockets read as named lodes, each one ore and a band of grade.</summary>
    public bool LodeBands => DepositSurvey >= 2;

    /// <summary>Lode Cutting I or Lode Grading I: the rocks that hold a vein, marked.</summary>
    public bool MarksLodeRocks => LodeCutting >= 1 || LodeGrading >= 1;

    /// <summary>Lode Cutting II: the band shown in order of grade.</summary>
    public bool GradeOrder => LodeCutting >= 2;

    /// <summary>Lode Cutting III: the whole pocket's tonnage, once its rocks are named.</summary>
    public bool LodeTonnage => LodeCutting >= 3;

    /// <summary>Lode Cutting V: every named lode in the system at once.</summary>
    public bool SystemLodes => LodeCutting >= 5;

    /// <summary>Lode Grading II: a band's richest rocks highlighted.</summary>
    public bool HighlightRich => LodeGrading >= 2;

    /// <summary>Deposit Survey III or Lode Grading III: when a worked-out lode will return.</summary>
    public bool ReturnForecast => DepositSurvey >= 3 || LodeGrading >= 3;

    /// <summary>Whether any reader of a lode needs the field swarm streamed as well as its rocks.</summary>
    public bool WantsStock => BeltStock || LodeTonnage || ReturnForecast || SystemLodes || BothSwarms;

    /// <summary>Whether a rock of this ore and grade counts as rich lode core.</summary>
    public static bool RicherCore(OreType ore, double grade) => Lodes.IsLodeRock(ore) && grade >= 0.5;

    /// <summary>No lode skills at all.</summary>
    public static LodeSkills None { get; } = new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// Mining with a chart: which of a field's rocks are lode rocks and how those group into bands,
/// the grade a rock is worth, a lode's return, the loss a crack takes, and what a core is worth.
/// `AsteroidField` holds the generative half.
/// </summary>
public static class Lodes
{
    /// <summary>The chance that a worked-out lode returns.</summary>
    public const double ReturnChance = 0.6;

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    public const int ReturnMinDays = 30;
    public const int ReturnMaxDays = 90;

    /// <summary>The grade at or above which a rock counts as high grade.</summary>
    public const double HighGrade = 0.55;

    /// <summary>Kilograms of core per second a cracking charge strips from a lode rock.</summary>
    public const double CrackRate = 1.5;

    /// <summary>The item ids of the charges that crack a lode rock's core.</summary>
    public const string CrackingCharge = "ammo.cracking_charge";

    public const string DissolvingCharge = "ammo.dissolving_charge";

    /// <summary>The reach of cracking.</summary>
    public const double CrackReach = 1500.0;

    /// <summary>The restoration stream's salt: its decisions are drawn off the lode's own seed rather than
    /// from the field as a whole, so each of a system's pockets is decided once, where it was found.</summary>
    private const ulong ReturnSalt = 0x52455455524E; // "RETURN"

    /// <summary>The lodes of a system, in field order, cached per system.</summary>
    public static IReadOnlyList<LodeSite> Of(StarSystem system) {
        // The lock covers only the lookup and the store. Generation runs outside it, so two
        // callers for one uncached system may each build the list, and the later store wins.
        lock (Cache) {
            if (Cache.TryGetValue(system.Id, out var hit)) return hit;
        }
        var specs = AsteroidFieldSpec.SectorFields(system);
        var sites = new List<LodeSite>();
        if (specs.Any(s => s.Lode)) {
            var body = new List<Asteroid>();
            var number = 0;
            for (var i = 0; i < specs.Count; i++) {
                // Each field's ids start at 16777216 plus the count of rocks generated so far, so
                // ids stay unique across the system's fields. That is why every field is
                // generated, lode or not.
                var rocks = AsteroidField.Generate(specs[i], (uint)(16777216 + body.Count), body);
                body.AddRange(rocks);
                // The skip comes after AddRange, so a non-lode field still advances the id base
                // for the fields after it.
                if (!specs[i].Lode || rocks.Length == 0) continue;
                // A lode carries one ore, so the first rock's ore names the whole site.
                var ore = rocks[0].Ore;
                var (returns, days) = Return(specs[i].Seed);
                // Number counts lode fields only and starts at 1, while Field is the index among
                // all fields.
                sites.Add(new LodeSite(system.Id, i, ++number, specs[i].Seed, ore, specs[i].Centre,
                                       rocks.Select(r => r.Id).ToArray(),
                                       rocks.Sum(r => r.StartTonnes), rocks.Average(r => r.Grade), rocks.Length,
                                       returns, days));
            }
        }
        // A system with no lode field still caches its empty array, so it is not looked up again.
        var result = sites.ToArray();
        // The size check runs before the insert, so the cache can hold 65 systems before it is
        // wiped whole.
        lock (Cache) { if (Cache.Count > MaxSystems) Cache.Clear(); Cache[system.Id] = result; }
        return result;
    }

    /// <summary>The lode a rock belongs to, or null for a loose rock.</summary>
    public static LodeSite SiteOf(StarSystem system, uint rockId) {
        // This scans every site of the system and returns the first one that holds the rock.
        foreach (var s in Of(system)) if (s.Holds(rockId)) return s;
        return null;
    }

    /// <summary>Whether an ore is a lode core.</summary>
    public static bool IsLodeRock(OreType ore) => Ores.Tier(ore) == 2;

    /// <summary>A lode's restoration, drawn off the lode's seed: whether it returns at all, and how many
    /// days the ground takes to grow back.</summary>
    public static (bool Returns, int Days) Return(ulong lodeSeed) {
        // Mixing in the salt starts this stream apart from the raw lode seed.
        var rng = new SplitMix(SplitMix.Mix(lodeSeed, ReturnSalt));
        var returns = rng.NextDouble() < ReturnChance;
        // Days are drawn even when the lode does not return, which keeps the draw order fixed.
        // Next() % 61 gives 0 to 60, so days fall between 30 and 90 inclusive.
        var days = ReturnMinDays + (int)(rng.Next() % (ulong)(ReturnMaxDays - ReturnMinDays + 1));
        return (returns, days);
    }

    /// <summary>Where a lode stands: untouched, worked out, or returned once its return clock has run
    /// since it was worked out.</summary>
    public static LodeRestore Restore(LodeSite site, bool saved, DateTimeOffset? workedOut, DateTimeOffset now) {
        // An unsaved lode reads whole, whatever workedOut holds.
        if (!saved) return LodeRestore.Whole;
        // With ReturnDays 30 and worked out at day 0, the lode reads Returned from day 30 on. A
        // saved lode with no workedOut time stays Saved.
        if (workedOut is { } at && site.Returns && now >= at.AddDays(site.ReturnDays)) return LodeRestore.Returned;
        return LodeRestore.Saved;
    }

    /// <summary>The share of core a crack loses: 5%, 4% from Cracking II, one point less from Lode Cutting IV.</summary>
    public static double CrackLoss(int cracking, int lodeCutting)
        => (cracking >= 2 ? 0.04 : 0.05) - (lodeCutting >= 4 ? 0.01 : 0.0);

    /// <summary>
    /// Cracking III raises this from 300 to 360.
    /// </summary>
    public static int CrackSeconds(int cracking) => cracking >= 3 ? 360 : 300;

    /// <summary>A rock's recorded grade, poor rocks reading 0.</summary>
    public static double Richness(Asteroid rock) => IsLodeRock(rock.Ore) ? rock.Grade : 0.0;

    /// <summary>What a lode core plus its barren matrix are worth at reference prices.</summary>
    public static double Value(OreType ore, double tonnes, double grade) => tonnes * (grade * Ores.ReferencePrice(ore) + (1.0 - grade) * Ores.ReferencePrice(Ores.Matrix(ore)));

    private const int MaxSystems = 64;

    private static readonly Dictionary<uint, LodeSite[]> Cache = [];
}
