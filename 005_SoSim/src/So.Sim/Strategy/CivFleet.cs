using So.Sim.Fitting;
using So.Sim.History;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

/// <summary>
/// The fleet a Civ is built from.
/// </summary>
/// <remarks>
/// The people whose own hulls come first, the family it falls back on, and the highest rung it buys.
/// </remarks>
public readonly record struct CivFleet(string People, string Family, int Cap)
{
    public string Pick(CivRole role, int danger, ulong draw) => CivHulls.Pick(this, role, danger, draw);
}

/// <summary>
/// Hull families and the best dated hull a Civ can be bought.
/// </summary>
/// <remarks>
/// `History.HullBias` knows the settling histories; `Traffic.Muster` knows the ships that exist. This
/// is where the two meet.
///
/// <para>
/// Roles the muster knows read its classes; the others read the catalog's hull traits.
/// </para>
/// </remarks>
public static class CivHulls
{
    /// <summary>
    /// `FullLadder` is the top tier and the query limit when no cap applies. `MinorCap` also caps
    /// minor non-league civs that have no species record.
    /// </summary>
    public const int FullLadder = 6, MinorCap = 4;
    public static IReadOnlyList<string> ClassesOf(CivRole role) => role switch
    {
        CivRole.Hauler   => Muster.ClassesOf(NpcRole.Hauler),
        CivRole.Miner    => Muster.ClassesOf(NpcRole.Miner),
        CivRole.Police   => Muster.ClassesOf(NpcRole.Patrol),
        CivRole.Salvager => Muster.ClassesOf(NpcRole.Salvager),
        CivRole.Raider   => Muster.ClassesOf(NpcRole.Pirate),
        // A colony ship is a hull tagged both colony and light_industrial
        CivRole.Colony   => HullTraits.Current.Where("civ.colony", t => t.Contains("colony") && t.Contains("light_industrial")),
        CivRole.Warship  => HullTraits.Current.Where("civ.warship", t => t.Contains("line")),
        CivRole.Carrier  => HullTraits.Current.Where("civ.carrier", t => t.Contains("carrier")),
        CivRole.Explorer => HullTraits.Current.Where("civ.explorer", t => t.Contains("explorer")),
        CivRole.Tender   => HullTraits.Current.Where("civ.tender", t => t.Contains("mining_support")),
        _                => [],
    };

    /// <summary>
    /// Any npc role without a civ counterpart, haulers included, counts as a hauler.
    /// </summary>
    public static CivRole Of(NpcRole role) => role switch
    {
        NpcRole.Miner    => CivRole.Miner,
        NpcRole.Patrol   => CivRole.Police,
        NpcRole.Salvager => CivRole.Salvager,
        NpcRole.Pirate   => CivRole.Raider,
        _                => CivRole.Hauler,
    };

    /// <summary>
    /// The rung a role is bought at, from the order's danger.
    /// </summary>
    /// <remarks>
    /// Raiders read the pirate ladder, every other role the hauler one.
    /// </remarks>
    public static int Ceiling(CivRole role, int danger) =>
        Muster.Ceiling(role == CivRole.Raider ? NpcRole.Pirate : NpcRole.Hauler, danger);

    /// <summary>
    /// A settling species' ceiling by its stage: three for spacefarers, `MinorCap` for minor powers,
    /// one otherwise.
    /// </summary>
    public static int StageCap(Stage stage) => stage switch
    {
        Stage.Spacefaring => 3,
        Stage.MinorPower  => MinorCap,
        _                 => 1,
    };

    /// <summary>
    /// `StageCap` by the wire's stage number: the full ladder from `Colony` on, the stage's own cap
    /// from `Remnant` on, and nothing below.
    /// </summary>
    public static int? StageCapOf(int stage) => stage switch
    {
        >= CivIdentity.Full => FullLadder,
        >= (int)Stage.StoneAge => StageCap((Stage)System.Math.Min(stage, (int)Stage.MinorPower)),
        _ => null,
    };

    /// <summary>
    /// A style's hull family: sol for the human styles, the style itself for the catalog's own
    /// peoples, else the family `HistoricSites` stations it under.
    /// </summary>
    public static string Family(string style) => style switch
    {
        "sol" or "league" or "human" or "independent" => "sol",
        "ai" => "ai",
        "organic" => "organic",
        "glints" or "raptor" or "abyssal" or "tithers" or "hush" => style,
        _ => HistoricSites.StationFamily(style),
    };

    /// <summary>
    /// The people a hull is acceptable from, in order.
    /// </summary>
    /// <remarks>
    /// Pirates fly the pirate families, rebels their own; any other faction its family, else its own
    /// name where the muster flies it, else nobody.
    /// </remarks>
    public static IReadOnlyList<string> PeoplesOfFaction(string faction) => faction switch
    {
        "pirate" => Muster.PirateFamilies(Social.PiratePowers.Tithers),
        "rebel"  => ["rebel"],
        _        => Family(faction) is { Length: > 0 } family ? [family]
                  : Muster.Flies(faction) ? [faction] : [],
    };

    /// <summary>
    /// The people of `species`' showcase hull, `""` if it has none or the muster does not fly it.
    /// </summary>
    public static string OwnPeople(HistorySpecies? species)
    {
        // No species, or a showcase ordinal of 0 or less, means no own people.
        if (species is not { Showcase: > 0 }) return "";
        // The first record with a matching ordinal decides, even when its slot is empty or
        // unflown.
        foreach (var r in ShowcaseRecords.Records)
            if (r.Ordinal == species.Showcase)
                return r.HullSlot is { Length: > 0 } slot && Muster.Flies(slot) ? slot : "";
        return "";
    }

    public static CivFleet Of(HistorySpecies species) => new(OwnPeople(species), Family(species.Dna.Style),
        StageCap(species.Stage));

    /// <summary>
    /// A bare style has no own people and no stage, hence the full ladder.
    /// </summary>
    public static CivFleet Of(string style) => new("", Family(style), FullLadder);

    /// <summary>
    /// The fleet a polity is built from.
    /// </summary>
    /// <remarks>
    /// Its own species' ladder first: a capital's record, else an ancestor's, up to sixteen parents back.
    /// </remarks>
    public static CivFleet Of(Civ civ, IReadOnlyList<Civ> civs, History.HistoryRecord? history)
    {
        // The civ's own species record comes first; a `SpeciesId` of 0 or less never looks one up.
        var history_ = civ.SpeciesId > 0 ? history?.SpeciesOf(civ.SpeciesId) : null;
        var family = Family(civ.Style);
        var at = civ;
        // At most 16 parents are walked, so a cycle of `Parent` links still ends. A negative or
        // out-of-range parent stops the walk, and `at` is left on the furthest ancestor reached.
        for (int best = 0; at.Parent >= 0 && at.Parent < civs.Count && best < 16; best++)
        {
            at = civs[at.Parent];
            if (family.Length == 0) family = Family(at.Style);
            // `??=` keeps the nearest record; an ancestor's only fills a gap.
            history_ ??= at.SpeciesId > 0 ? history?.SpeciesOf(at.SpeciesId) : null;
        }
        if (history_ is not null && family.Length == 0) family = Family(history_.Dna.Style);
        // The civ's own stage wins, else the species' stage. Failing both, the furthest ancestor
        // decides: a minor that is not league gets `MinorCap`, anything else the full ladder.
        var cap = StageCapOf(civ.Stage) ?? (history_ is not null ? StageCap(history_.Stage)
            : at.Kind == CivKind.Minor && at.Style != "league" ? MinorCap : FullLadder);
        var people = OwnPeople(history_);
        // A rebel of the sol family flies rebel ships.
        if (civ.Rebel && family == "sol") people = "rebel";
        return new CivFleet(people, family, cap);
    }

    /// <summary>
    /// Royal barges, the Sol yacht and the Sol racer: hulls kept for celebrity appearances.
    /// </summary>
    public static bool IsSetPiece(string model) =>
        model.EndsWith("_royal_barge", StringComparison.Ordinal) || model is "sol_39_yacht" or "sol_38_racer";

    /// <summary>
    /// The hulls this fleet has of a role, the peoples in order, set pieces left out.
    /// </summary>
    public static IReadOnlyList<Muster.Entry> Hulls(CivFleet fleet, CivRole role, int maxTier)
    {
        var wanted = ClassesOf(role);
        // The first people with any hull wins outright; the family is never mixed in when the own
        // people has one.
        foreach (var people in Peoples(fleet))
        {
            var found = Muster.QueryClasses(people, wanted, maxTier).Where(e => !IsSetPiece(e.Model)).ToList();
            if (found.Count > 0) return found;
        }
        return [];
    }

    /// <summary>
    /// Own people, then family, each only if non-empty. The family is skipped when it equals the
    /// people, so no people is queried twice.
    /// </summary>
    static IEnumerable<string> Peoples(CivFleet fleet)
    {
        if (fleet.People.Length > 0) yield return fleet.People;
        if (fleet.Family.Length > 0 && fleet.Family != fleet.People) yield return fleet.Family;
    }

    /// <summary>
    /// The hull a polity buys for a role at a danger.
    /// </summary>
    /// <remarks>
    /// One drawn from the role's hulls up to the lower of the danger's ceiling and the fleet's cap.
    /// Failing that, tenders get nothing; single-rung fleets try their light classes; and else the
    /// cheapest rung of the role's hulls on the full ladder, the draw within.
    /// </remarks>
    public static string Pick(CivFleet fleet, CivRole role, int danger, ulong draw)
    {
        // A danger whose ceiling is 5, in a fleet capped at 3, buys at tier 3 or below.
        var found = Hulls(fleet, role, Math.Min(Ceiling(role, danger), fleet.Cap));
        if (Muster.PickFrom(found, draw) is { } hull) return hull.Model;
        // Tenders get neither the light-class nor the cheapest-rung fallback.
        if (role == CivRole.Tender) return "";

        // Only single-rung fleets try light classes, and they stay within their cap.
        if (fleet.Cap <= 1)
        {
            foreach (var people in Peoples(fleet))
                foreach (var cls in LightClasses(role))
                    if (Muster.PickFrom([.. Muster.QueryClasses(people, [cls], fleet.Cap).Where(x => !IsSetPiece(x.Model))], draw) is { } light)
                        return light.Model;
        }

        // The cheapest rung anyone makes, the draw within
        var available = Hulls(fleet, role, FullLadder);
        if (available.Count == 0) return "";
        // This pass ignores the cap, so a fleet can get a hull above it when the role's cheapest
        // rung is higher.
        var smallest = available.Min(x => x.Tier);
        return Muster.PickFrom([.. available.Where(x => x.Tier == smallest)], draw)!.Value.Model;
    }

    /// <summary>
    /// This relies on `CivRole` order: the Colony-to-Explorer range covers whatever lies between
    /// them, so reordering the enum changes which roles get the fighter list.
    /// </summary>
    static string[] LightClasses(CivRole role) =>
        role is CivRole.Police or >= CivRole.Colony and <= CivRole.Explorer
            ? new[] { "light_fighter", "interceptor", "scout", "starter" }
            : new[] { "light_miner", "courier", "light_hauler", "scout", "starter", "light_fighter" };

    /// <summary>
    /// The family's first hull of the classes, in order, set pieces left out.
    /// </summary>
    /// <remarks>
    /// Tried under `maxTier` first, then on the full ladder. Ending "", the caller's cue to drop the
    /// spawn and never to invent a class name.
    /// </remarks>
    public static string FirstOfClasses(string family, IReadOnlyList<string> classes, int maxTier = FullLadder)
    {
        // The capped pass runs only below the full ladder, where the second pass would repeat it.
        if (maxTier < FullLadder)
            foreach (var cls in classes)
                foreach (var pick in Muster.QueryClasses(family, [cls], maxTier))
                    if (!IsSetPiece(pick.Model)) return pick.Model;
        // Classes are retried in order without the cap, so a capped miss on every class can still
        // return a hull above `maxTier`.
        foreach (var cls in classes)
            foreach (var pick in Muster.QueryClasses(family, [cls], FullLadder))
                if (!IsSetPiece(pick.Model)) return pick.Model;
        return "";
    }

    public static string OfClass(CivFleet fleet, string cls)
    {
        foreach (var people in Peoples(fleet))
            foreach (var pick in Muster.QueryClasses(people, [cls], FullLadder))
                if (!IsSetPiece(pick.Model)) return pick.Model;
        return StandIns.GetValueOrDefault(cls) ?? "";
    }

    /// <summary>
    /// A family's light carrier: Sol's is named outright, the others are looked up by class.
    /// </summary>
    public static string CarrierOf(string family) =>
        family == "sol" ? "sol_12_light_carrier" : FirstOfClasses(family, ["light_carrier"]);

    /// <remarks>
    /// The hull `OfClass` falls back on for a class no people of the fleet flies.
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, string> StandIns = new Dictionary<string, string>
    {
        ["battleship"] = "sol_14_battleship",
        ["mining_cutter"] = "sol_19_cutter",
    };
}
