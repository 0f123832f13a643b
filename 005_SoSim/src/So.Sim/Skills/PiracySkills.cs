using So.Sim.Flight;
using So.Sim.Social;
using static So.Sim.Social.Factions;
using So.Sim.World;

namespace So.Sim.Skills;

/// <summary>
/// The Piracy line's rank-resolved dials — every piracy skill in one place. Gate/site/survey judgements
/// RESOLVE a skill once per operation and carry the span's value; station ticks and movement plans read
/// <see cref="Of"/> off the freshest resolve.
/// </summary>
public static class PiracySkills
{
    /// <summary>The line's key.</summary>
    public const string Line = "piracy";
    public const string RunningDarkId = "flight.running_dark";
    public const string SlippingPatrolsId = "flight.patrol_slipping";
    public const string BoardingApproachId = "flight.boarding_approach";
    public const string GhostRunningId = "flight.ghost_running";
    public const string PatrolWatchId = "survey.patrol_watch";
    public const string TransponderSpoofingId = "survey.transponder_spoofing";
    public const string LawJammingId = "survey.law_jamming";
    public const string StrippingId = "salvage.stripping";
    public const string ChopShopId = "salvage.chop_shop";
    public const string BlackMarketId = "commerce.black_market";
    public const string LaunderingId = "commerce.laundering";
    public const string IntimidationId = "leadership.intimidation";
    public const double JammerFactor = 1.25;

    /// <summary>One skill's magnitude stat — the stat name is the constant's value.</summary>
    public const string CustomsConcealment = "customs_concealment";
    public const string HuntedJumpCharge = "hunted_jump_charge";
    public const string BoardTime = "board_time";
    public const string UnseenBoardingOdds = "boarding_odds_unseen";
    public const string GhostSeconds = "ghost_seconds";
    public const string PatrolDetection = "patrol_detection";
    public const string SpoofSeconds = "spoof_seconds";
    public const string StripTime = "strip_time";
    public const string StripIntact = "strip_intact";
    public const string RebuildMaterials = "rebuild_materials";
    public const string BlackMarketJumps = "black_market_jumps";
    public const string PirateSaleFee = "pirate_sale_fee";
    public const string Intimidation = "intimidation";
    public const string SpoofStrength = "spoof_strength";
    public const string GhostStrength = "ghost_strength";
    public const string LawCallJam = "law_call_jam";

    /// <summary>Every piracy skill's stat name.</summary>
    public static readonly string[] Stats =
    {
        CustomsConcealment, HuntedJumpCharge, BoardTime, UnseenBoardingOdds, GhostSeconds, PatrolDetection,
        SpoofSeconds, StripTime, StripIntact, RebuildMaterials, BlackMarketJumps, PirateSaleFee, Intimidation,
        SpoofStrength, GhostStrength, LawCallJam,
    };

    /// <summary>One skill's rank off its level name (<c>SkillDef.Level</c>, the authored spelling). A name
    /// outside the ladder rides its depth clamped.</summary>
    public static int LevelOf(SkillDef s) => s.Level switch
    {
        "Basic" => 1, "Trained" => 2, "Advanced" => 3, "Expert" => 4,
        "Master" or "Capital" => 5, _ => Math.Clamp(s.Depth, 1, 5),
    };

    /// <summary>The standing a skill level needs: four steps above the bottom plus the clamped level.</summary>
    public static StandingLevel Needed(int level) => (StandingLevel)(4 + Math.Clamp(level, 1, 5));

    /// <summary>One faction book's access rank: the standing's rank, a member one more, capped at five.
    /// The best of a pilot's pirate books is the day's access
    /// (<see cref="Access(IEnumerable{ValueTuple{string, StandingLevel, bool}})"/>).</summary>
    public static int Access(StandingLevel level, bool member) =>
        Math.Min(5, StandingRules.Rank(level) + (member ? 1 : 0));

    /// <summary>The day's access given every book's (faction, level, member) reading: the best pirate
    /// book's rank.</summary>
    public static int Access(IEnumerable<(string faction, StandingLevel level, bool member)> standing)
    {
        // Starting at 0 means a pilot with no pirate book has access 0. A reading from any other
        // faction never raises it.
        int best = 0;
        foreach (var (faction, level, member) in standing)
            if (IsPirateBook(faction)) best = Math.Max(best, Access(level, member));
        return best;
    }

    /// <summary>The day's access off a <see cref="StandingBook"/> reading straight.</summary>
    public static int Access(StandingBook book) => Access(Factions.All.Where(f => IsPirateBook(f.Id))
        .Select(f => (f.Id, book.LevelOf(f.Id), book.IsMember(f.Id))));

    /// <summary>The Piracy skill line's every dial of one resolved set, each stat held within its catalog
    /// cap.</summary>
    public static PiracyEffects Of(SkillSet set)
    {
        double Get(string stat)
        {
            double raw = set.Stat(stat);
            // The cap bounds the magnitude and keeps the sign. A raw −0.6 against a cap of 0.5
            // gives −0.5.
            if (set.Catalog.CapOf(stat) is { } cap && Math.Abs(raw) > cap.Item2)
                return Math.Sign(raw) * cap.Item2;
            return raw;
        }
        // This turns a delta into a multiplier that never falls below 0.1, so a time can shrink
        // but not vanish. A delta of −0.95 gives 0.1.
        static double Floored(double m) => Math.Max(0.1, 1 + m);
        // Cost multipliers may reach zero but never go negative. A delta of −1.2 gives 0.
        static double NotBelowZero(double m) => Math.Max(0, 1 + m);
        double spoof = Get(SpoofStrength);
        // Counts round half away from zero: 2.5 gives 3, and −2.5 gives −3.
        int boardOdds = (int)Math.Round(Get(UnseenBoardingOdds), MidpointRounding.AwayFromZero);
        int blackMarket = (int)Math.Round(Get(BlackMarketJumps), MidpointRounding.AwayFromZero);
        // Concealment adds 100 per stat point to spoofing only when spoof strength is positive. It
        // is read straight off the set rather than through Get. Patrol detection becomes 1 + delta
        // with no floor. The arguments are positional, so their order must follow PiracyEffects'
        // constructor.
        return new(Get(CustomsConcealment), Get(HuntedJumpCharge), Floored(Get(BoardTime)), boardOdds,
            Get(GhostSeconds), Get(GhostStrength), 1 + Get(PatrolDetection), set.LiveRank(PatrolWatchId) >= 2,
            Get(SpoofSeconds), spoof > 0 ? spoof + 100 * set.Stat("concealment") : 0, Get(LawCallJam),
            Floored(Get(StripTime)), Get(StripIntact), NotBelowZero(Get(RebuildMaterials)), blackMarket,
            NotBelowZero(Get(PirateSaleFee)), Get(Intimidation));
    }

    /// <summary>The jam a call is made with: ×1.25 with a jammer module fitted and the jamming skill
    /// trained. Zero is no emission at all.</summary>
    public static double JamStrength(double lawCallJam, double jammerModule, int jumpJammingRank)
        => lawCallJam > 0 ? lawCallJam * (jammerModule > 0 && jumpJammingRank >= 1 ? JammerFactor : 1) : 0;

    /// <summary>The ghosting on, under gear (never below one) — zero when the pilot has not the ability
    /// to be hidden.</summary>
    public static double GhostOn(double ghostStrength, double gearPoints)
        => ghostStrength > 0 ? Math.Max(1, ghostStrength + gearPoints) : 0;
}
