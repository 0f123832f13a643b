using System;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>Blasting's numbers: what a round breaks loose and how risky it is, the packages it sets free, fragment settlement, cracks and the claim window.</summary>
public static class Blasting
{
    /// <summary>Break credited per damage point already scaled to BREAK HP. A battery's sixteen points break 1.07 at midrange rock.</summary>
    public const double BreakK = 1d / 15;
    /// <summary>Mining Beam's break factor (Unity MiningBeam.ore_break).</summary>
    public const double BeamBreak = 0.6;
    /// <summary>Blast Charge's break factor; a class-matched round breaks 2.3 at midrange rock and takes the field down in two.</summary>
    public const double RocketBreak = 2.5;
    /// <summary>Blast Charge's loss factor (Unity BlastMissile.loss).</summary>
    public const double RocketLoss = 1.2;
    /// <summary>OreBuster Torpedo's break factor, the patent round Unity never shipped.</summary>
    public const double OreBusterSlugBreak = 1.5;
    /// <summary>OreBuster Torpedo's loss factor; kept: today's ore still reaches the cargo.</summary>
    public const double OreBusterSlugLoss = 0.7;
    /// <summary>OreBuster Rocket's break factor, the charge rebuilt around the same casing.</summary>
    public const double OreBusterRocketBreak = 3d;
    /// <summary>OreBuster Rocket's loss factor; loses less than today's charge.</summary>
    public const double OreBusterRocketLoss = 0.8;
    /// <summary>OreBuster Rocket's drift radius, the field's one gift: two round diameters. Unity's cap is eight.</summary>
    public const double OreBusterRocketBlast = 20;
    /// <summary>Share of OreBuster Rocket's rock that becomes packages by default; to the skill and a cracked rock's caster it is all.</summary>
    public const double OreBusterShipShare = 0.5;
    /// <summary>Per-module break factor for a round at least two classes too small for the rock; only Crumbler rounds ever break out of class.</summary>
    public const double UnderClassBreak = 0.5;
    /// <summary>Per-module loss factor for a round more than one class too small: a half-worked charge loses most of what it scattered.</summary>
    public const double UnderClassLoss = 1.6;
    /// <summary>Per-module loss factor for a round more than one class too big: over-refined, over-blasted, nothing finer.</summary>
    public const double OverClassLoss = 0.9;
    /// <summary>What crystal costs a round with a working lease before precision helps: half of Collapse Charge's.</summary>
    public const double CrystalLoss = 0.1;
    /// <summary>The eat-it-once chance a round's caster shatters a rock, before the grade lerp.</summary>
    public const double ShatterChance = 0.04;
    /// <summary>The same chance when the round strikes the rock dead centre; Duplex Charge and OreBuster Rocket.</summary>
    public const double CentreBonus = 0.1;
    /// <summary>Tonnes a package is made in.</summary>
    public const double ChunkTonnes = 2d;
    /// <summary>Most packages one settlement makes per material: a field never dumps more than six on you.</summary>
    public const int MaxChunks = 6;
    /// <summary>Most packages one round makes between both materials, so thirteen can never arrive on one strike.</summary>
    public const int MaxChunksPerHit = 8;
    /// <summary>The ore a fragment settles as before exact mining; the crystals read as ore.</summary>
    public const OreType UnknownOre = OreType.Iron;
    /// <summary>Most rock one shatter holds: Duplex Charge's charge, twice Collapse Charge's.</summary>
    public const double ShatterTonnes = 2d;
    /// <summary>Slowest and fastest a fragment can settle: living rock drifts slower than settled rock, the belt's anchor binds it at up to fifteen.</summary>
    public const double MinSpeed = 3, MaxSpeed = 15;
    /// <summary>Seconds a fragment lasts before it is gone; the wreck's would-be lifetime (15 minutes).</summary>
    public const int FragmentLifeTicks = 15 * 600;
    /// <summary>Fragments a sector holds at once, the oldest displaced; the table is where the bound binds.</summary>
    public const int SectorFragmentCap = 120;
    /// <summary>Fragments one shooter owns at once; its next round ages its oldest out.</summary>
    public const int ShooterFragmentCap = 20;
    /// <summary>One step of the skill's claim bonus.</summary>
    public const int ClaimSeconds = 30, ClaimSecondsPrecise = 45;
    /// <summary>Seconds a fractured fragment holds its softened grain.</summary>
    public const int FractureSeconds = 10 * 60;
    /// <summary>The hardness divisor a fractured fragment carries.</summary>
    public const double FractureRate = 1.75;
    /// <summary>The cap on the combined rate a fragment comes apart at.</summary>
    public const double CombinedCap = 2.5;

    public const string PrecisionBlastingId = "mining.precision_blasting", BlastSalvageId = "mining.blast_salvage", BlastAndGrabId = "mining.blast_and_grab";

    /// <summary>The precision a rank of Precision Blasting gives: full at five, nothing below two.</summary>
    public static double PrecisionFor(int rank) => rank switch { >= 5 => 1, 4 => OreBusterRocketLoss, 3 => BeamBreak, 2 => 0.35, _ => 0 };

    /// <summary>A lode's half of every per-round fraction: the same rock is hard the instant a seam gets through, and what a grant pulls out is the same.</summary>
    public const double LodeBreak = .25;

    /// <summary>The seconds a rock stays yours after the shot, orbit folded in: Precision Blasting's 30 or 45, Blast and Grab's shares.</summary>
    public static int ClaimTicks(int precisionRank, int grabRank) =>
        ((precisionRank >= 4 ? ClaimSecondsPrecise : ClaimSeconds)
         + (grabRank >= 2 ? ClaimSeconds : grabRank >= 1 ? ClaimSeconds / 2 : 0)) * SimConstants.SimulationTickHz;

    /// <summary>True for a matrix: anything Unity set at Hardness 1.0 took neither crystal nor lode, and nothing from one casts.</summary>
    public static bool IsSoft(OreType ore) => Ores.Hardness(ore) > 1.0;

    /// <summary>The class a round's charge or beam is named for: the ore's tier, or -1 for a matrix, which any class fits.</summary>
    public static int ClassNeeded(OreType ore) => IsSoft(ore) ? -1 : Ores.Tier(ore);

    /// <summary>How many sizes a round's charge or beam is from what it would be on: 0 fits, negative is too small.</summary>
    public static int ClassGap(ModuleSize size, OreType ore) => ClassNeeded(ore) is var need && need >= 0 ? Math.Clamp((int)size - need, -2, 1) : 0;

    /// <summary>Per-round cap and floor: Unity's battery band for what stands clear of their rock, its plasma band for the crystal a matrix carries, Mining
    /// Beam's for lode ore, and the rock's own band for a matrix, which runs between its tier's and one class a step above it.</summary>
    public static (double Cap, double Floor) Band(OreType ore)
    {
        // Any ore with Hardness above 1.0 takes this band whatever its tier, so the tier switch
        // below only ever sees ores at or under 1.0.
        if (IsSoft(ore)) return (LodeBreak, .1);
        // Tier 1 spans .4 down to .14. Tier 2 reuses BeamBreak and LodeBreak as its cap and floor
        // (.6 and .25). Every other tier, 0 and 3 and up alike, gets .2 and .06.
        return Ores.Tier(ore) switch { 1 => (.4, .14), 2 => (BeamBreak, LodeBreak), _ => (.2, .06) };
    }

    /// <summary>Loss one round's options leave at this precision, by the ore's cap and floor and its charge's class gap; the round's own scales a surcharge of its own.</summary>
    public static double Loss(OreType ore, double precision, int classGap, double roundLoss = 1)
    {
        (double cap, double floor) = Band(ore);
        // Precision slides linearly from the cap at 0 to the floor at 1, and is clamped to 0..1
        // first. Tier 1 at precision .35 gives .14 + .26 × .65 = .309.
        double mul = floor + (cap - floor) * (1 - Math.Clamp(precision, 0, 1));
        // The gap from ClassGap is already held to -2..1. Every negative gap pays the same 1.6 and
        // the positive gap pays 0.9.
        mul *= classGap < 0 ? UnderClassLoss : classGap > 0 ? OverClassLoss : 1;
        // The round's factor multiplies after the class factor. Blast Charge's 1.2 on an
        // under-class tier 1 round at zero precision gives .4 × 1.6 × 1.2 = .768.
        mul *= roundLoss;
        // The crystal surcharge is added after every multiplier, so precision, class and round
        // factors never scale it.
        if (Ores.IsCrystal(ore)) mul += CrystalLoss;
        // Factors above 1, plus the crystal surcharge, can push the sum past 1. The clamp keeps
        // the result a fraction in 0..1.
        return Math.Clamp(mul, 0, 1);
    }

    /// <summary>A grain's own hardness: the ore's at grade 1, a mix of the ore's and its matrix's by the grade it carries of it, the harmonic where halves add.</summary>
    public static double HardnessOf(OreType ore, double grade = 1) =>
        grade >= 1 ? Ores.Hardness(ore) : 1 / ((grade / Ores.Hardness(ore)) + (1 - grade) / Ores.Hardness(Ores.Matrix(ore)));

    /// <summary>Break one round adds: the damage point's credit scaled by the grain's hardness (a matrix grain, or a half-matrix and half-ore from grade,
    /// breaks at the matrix's own hardness) and by the round's own factor, the matrix's own grain at its own tier's hardness.
    /// An under-class round breaks at half credit: its minimum line clears without breaking.</summary>
    public static double Broken(double damage, OreType ore, double grade, int classGap, double breakFactor = 1) =>
        damage <= 0 || classGap <= -2 ? 0 : damage * BreakK * HardnessOf(ore, grade) * breakFactor * (Ores.Tier(ore) == 2 ? LodeBreak : 1) * (classGap < 0 ? .5 : 1);

    /// <summary>Packages holding <paramref name="tonnes"/>: two tonnes each (Unity's mineral size), rounded up, at most six, nothing for none left.</summary>
    public static int Chunks(double tonnes) =>
        tonnes <= 1e-6 ? 0 : Math.Clamp((int)Math.Ceiling(tonnes / ChunkTonnes), 1, MaxChunks);

    /// <summary>Both materials' packages cut to the wire's eight per round: the matrix, rarer and the reason the round was fired, keeps all six and ore gives up the rest.</summary>
    public static (int Ore, int Matrix) HitChunks(double ore, double matrix)
    {
        // Chunks already caps each material at six. It returns 0 for a millionth of a tonne or
        // less, so floating residue makes no package.
        int o = Chunks(ore), m = Chunks(matrix);
        // Matrix is counted first and never cut, and ore takes what is left of eight. That is at
        // least two, since matrix tops out at six. Twelve tonnes of ore and five of matrix give 6
        // and 3, and ore is cut to 5.
        o = Math.Min(o, MaxChunksPerHit - m);
        return (o, m);
    }

    /// <summary>The rate a round's damage is quoted at: a fracture's and an OreBuster Torpedo crack's factors together, capped.</summary>
    public static double CombinedRate(bool fractured, bool cracked) =>
        Math.Min((fractured ? FractureRate : 1) * (cracked ? OreBusterSlugBreak : 1), CombinedCap);
}
