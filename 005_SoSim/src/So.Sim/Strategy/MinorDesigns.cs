using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.Fitting;
using So.Sim.History;

namespace So.Sim.Strategy;

/// <summary>One design a minor culture may fly: the hull frame off the body plan, the class and
/// tier off the ladder, the stage that unlocks it, the seeds it was drawn from, and its name.</summary>
public sealed record DesignSeed(int Species, string Frame, string Class, int Tier, string[] Traits, Stage Unlocks, ulong MakerSeed, ulong CultureSeed, string Name);

/// <summary>A design's stats: the stand-in model's spec with the traits and the budget scale applied.</summary>
public sealed record GeneratedHull(DesignSeed Seed, string StandInModel, double Mass, double Accel, double Turn, double VMax, double Shield, double Armour, double Hull, double Hold, double Detection, double BudgetScale);

/// <summary>
/// Builds minor cultures' ship designs and fits. Every result follows only from the species and the
/// galaxy seed, so the same inputs always give the same designs.
/// </summary>
public static class MinorDesigns
{
    /// <summary>
    /// This is XORed into the galaxy seed before every design seed is mixed. Changing it reshuffles
    /// every MakerSeed in every galaxy.
    /// </summary>
    private const ulong Salt = 5569068516809921351UL;

    /// <summary>
    /// Row order matters. Seeds index each kept row by its position in the list, and FitFor takes
    /// the first unlocked row of a class.
    /// </summary>
    private static readonly (Stage Unlock, string Class, int Tier)[] Ladder =
    {
        (Stage.Orbital, "courier", 1),
        (Stage.Orbital, "scout", 1),
        (Stage.Spacefaring, "gunship", 2),
        (Stage.Spacefaring, "medium_freighter", 3),
        (Stage.MinorPower, "destroyer", 4),
        (Stage.MinorPower, "heavy_industrial", 4)
    };

    /// <summary>The hull frame, named from the body plan, else from the habitat.</summary>
    public static string FrameOf(HistorySpecies sp)
    {
        // The first matching branch wins. Floating and Filtering bodies split on size, and other
        // plans fall back to the habitat.
        if (sp.Biology is Biology.Gliding or Biology.Basking)
            return "Sail Tender";
        if (sp.Biology == Biology.Colonial)
            return "Swarm Boat";
        if (sp.Biology is Biology.Lithic or Biology.Plated)
            return "Slab";
        if (sp.Biology is Biology.Burrowing or Biology.Tetrapod)
            return "Tug-and-Barge";
        if (sp.Biology is Biology.Floating or Biology.Filtering)
            return sp.Dna.Size == "large" ? "Comet Ark" : "Ring Hull";
        if (sp.Biology is Biology.Radial or Biology.Electric)
            return "Ring Hull";
        if (sp.Biology is Biology.Rooted or Biology.Serpentine)
            return "Spindle";
        return sp.Habitat is Habitat.Ocean or Habitat.Caverns ? "Pressure Hull" : "Orbital Skiff";
    }

    /// <summary>The designs a species may fly from its stage on: the ladder up to one stage
    /// ahead, and on a Dominant a flagship in place of the scout.</summary>
    public static IReadOnlyList<DesignSeed> Seeds(HistorySpecies sp, ulong galaxySeed)
    {
        // A pre-Orbital species gets no designs, so Valid fails for it because it has fewer than
        // two seeds.
        if (sp.Stage < Stage.Orbital)
            return Array.Empty<DesignSeed>();
        var frame = FrameOf(sp);
        // Their own traits, never crude.
        var traits = ShipDesignLibrary.Traits(sp).Where(t => t != "crude").Distinct().ToArray();
        // Orbital reaches Spacefaring and Spacefaring reaches MinorPower. MinorPower and above
        // stay capped at MinorPower, so an Orbital species gets four rows and a Spacefaring one
        // gets all six.
        var horizon = (Stage)Math.Min((byte)Stage.MinorPower, (byte)sp.Stage + 1); // reasoning one stage on
        var list = new List<DesignSeed>();
        foreach (var (unlock, cls, tier) in Ladder)
        {
            if (unlock > horizon) continue;
            // From MinorPower on, the scout is dropped and the flagship below takes its place:
            // five ladder rows plus one flagship makes six.
            if (sp.Stage >= Stage.MinorPower && cls == "scout") continue;
            // The index is the position among kept rows, not among ladder rows. Dropping the scout
            // shifts the seeds of every later class.
            var seed = SplitMix.Mix(galaxySeed ^ Salt, (ulong)sp.Id, (ulong)list.Count);
            list.Add(new DesignSeed(sp.Id, frame, cls, tier, traits, unlock, seed, sp.CultureSeed, NameOf(sp, frame, cls)));
        }
        if (sp.Stage >= Stage.MinorPower) // the flagship: a battleship or a capital work ship
        {
            // Substring tests are case-sensitive, so any trait containing "armour" or "precision"
            // makes the flagship a battleship.
            var massive = traits.Any(t => t.Contains("armour") || t.Contains("precision"));
            var cls = massive ? "battleship" : "capital_industrial";
            // The fixed index 99 keeps the flagship's seed apart from the ladder indices 0 to 5.
            list.Add(new DesignSeed(sp.Id, frame, cls, 5, traits, Stage.MinorPower,
                SplitMix.Mix(galaxySeed ^ Salt, (ulong)sp.Id, 99UL), sp.CultureSeed, NameOf(sp, frame, cls)));
        }
        return list;
    }

    /// <summary>The kit a species may fly right now.</summary>
    public static IEnumerable<DesignSeed> Unlocked(HistorySpecies sp, ulong galaxySeed) =>
        Seeds(sp, galaxySeed).Where(s => s.Unlocks <= sp.Stage);

    /// <summary>The seeds THIS species unlocks at exactly that stage.</summary>
    public static IEnumerable<DesignSeed> UnlockedAt(HistorySpecies sp, ulong galaxySeed, Stage stage) =>
        Seeds(sp, galaxySeed).Where(s => s.Unlocks == stage);

    /// <summary>A deterministic check of (species, galaxy seed): two to six seeds, and no
    /// unlocked design above the stage's hull cap bar a single tier-5 flagship on a Dominant.</summary>
    public static bool Valid(HistorySpecies sp, ulong galaxySeed)
    {
        var unlocked = Unlocked(sp, galaxySeed).ToList();
        var all = Seeds(sp, galaxySeed).Count;
        if (all < 2 || all > 6) return false;
        // Only unlocked designs are held to the cap. Seeds one stage ahead may exceed it.
        var oversized = unlocked.Where(s => s.Tier > CivHulls.StageCap(sp.Stage)).ToList();
        return oversized.Count == 0 || (sp.Stage >= Stage.MinorPower && oversized.Count == 1 && oversized[0].Tier == 5);
    }

    public static string NameOf(HistorySpecies sp, string frame, string cls)
    {
        // Drops a leading "the " in any case, so "The Vorn" becomes "Vorn".
        var nick = sp.Nickname.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ? sp.Nickname[4..] : sp.Nickname;
        // Drops one trailing lowercase 's' only on names longer than three characters, so "Oss"
        // stays as it is.
        if (nick.EndsWith('s') && nick.Length > 3) nick = nick[..^1];
        // Trim removes the leading space an empty nickname would leave.
        return $"{nick} {frame} {Word(cls)}".Trim();
    }

    /// <summary>
    /// Other classes are capitalised with underscores turned to spaces, so "gunship" becomes
    /// "Gunship". The class must not be empty.
    /// </summary>
    private static string Word(string cls) => cls switch
    {
        "medium_freighter" => "Freighter",
        "heavy_industrial" => "Heavy Worker",
        "capital_industrial" => "Ark Worker",
        _ => char.ToUpperInvariant(cls[0]) + cls[1..].Replace('_', ' ')
    };

    // Fits per hull spec and (species, stage, galaxy seed): built once, then reused.
    private static readonly ConditionalWeakTable<HullSpec, ConcurrentDictionary<(int, Stage, ulong), Fit>> Fits = new();

    /// <summary>A minor ship's fit: HullCatalog's NPC overlay of the model's spec with the stats
    /// of the matching unlocked design.</summary>
    public static Fit FitFor(HistorySpecies sp, ulong galaxySeed, string model)
    {
        if (sp.Stage < Stage.Orbital) return null;
        var spec = HullCatalog.SpecForModel(model);
        if (spec == null) return null;
        // Null results are cached as well and not retried. The key holds only id, stage and galaxy
        // seed, so traits, style and nickname must stay fixed while those do. GetOrAdd may run the
        // factory more than once under contention, and one result is kept.
        return Fits.GetOrCreateValue(spec).GetOrAdd((sp.Id, sp.Stage, galaxySeed), _ =>
        {
            // The requested model's class picks the design, so a model whose class is not unlocked
            // yields null.
            var fitted = Unlocked(sp, galaxySeed).FirstOrDefault(s => s.Class == spec.ClassName);
            if (fitted == null || Stats(fitted, sp) is not { } stats) return null;
            return HullCatalog.NpcFitOverlay(spec with
            {
                Mass = stats.Mass,
                Accel = stats.Accel,
                Turn = stats.Turn,
                VMax = stats.VMax,
                Shield = stats.Shield,
                Armour = stats.Armour,
                Hull = stats.Hull,
                Hold = stats.Hold,
                Detection = stats.Detection
            });
        });
    }

    /// <summary>The design's stats: the family's with the class baked, the traits applied,
    /// and a discount while both the design and its owner are at the first navy stage.</summary>
    public static GeneratedHull Stats(DesignSeed seed, HistorySpecies sp)
    {
        var family = CivHulls.Family(sp.Dna.Style);
        var model = CivHulls.OfClass(
            new CivFleet("", family.Length > 0 ? family : "sol", 6), seed.Class);
        var spec = HullCatalog.SpecForModel(model);
        if (spec == null) return null;
        double mass = spec.Mass, accel = spec.Accel, turn = spec.Turn, vmax = spec.VMax;
        double shield = spec.Shield, armour = spec.Armour, hull = spec.Hull, hold = spec.Hold, det = spec.Detection;
        foreach (var trait in seed.Traits)
        {
            if (trait.Contains("heavy armour")) { armour *= 1.25; accel *= 0.85; vmax *= 0.9; }
            else if (trait.Contains("strong sensors")) { det *= 1.3; shield *= 0.9; }
            else if (trait.Contains("speed with fragility")) { accel *= 1.2; vmax *= 1.1; armour *= 0.8; hull *= 0.85; }
            else if (trait.Contains("builds larger")) { mass *= 1.2; hold *= 1.25; accel *= 0.85; turn *= 0.85; }
            else if (trait.Contains("big holds")) { hold *= 1.3; shield *= 0.9; }
            else if (trait.Contains("builds smaller")) { mass *= 0.85; turn *= 1.15; hold *= 0.85; }
            else if (trait.Contains("precision")) { turn *= 1.15; armour *= 0.95; hold *= 0.9; }
            else if (trait.Contains("volume")) { hold *= 1.1; shield *= 0.95; armour *= 0.95; }
            else if (trait.Contains("regenerating")) { hull *= 1.1; shield *= 0.9; }
            else if (trait.Contains("energy-rich")) { shield *= 1.2; armour *= 0.9; }
        }
        // Since Seeds requires Orbital, this applies only to Orbital designs on an Orbital
        // species. It scales accel, turn, vmax, shield, armour and hull, but not mass, hold or
        // detection, so an accel of 10 becomes 8.5.
        var prelife = seed.Unlocks <= Stage.Orbital && sp.Stage <= Stage.Orbital ? 0.85 : 1.0;
        return new GeneratedHull(seed, model, Math.Round(mass, 1), Math.Round(accel * prelife, 1), Math.Round(turn * prelife, 1),
            Math.Round(vmax * prelife, 1), Math.Round(shield * prelife, 1), Math.Round(armour * prelife, 1),
            Math.Round(hull * prelife, 1), Math.Round(hold, 1), Math.Round(det, 2), prelife);
    }
}
